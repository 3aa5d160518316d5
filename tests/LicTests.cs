/*
 * Tests the licence code checks, the trial clock and the activation poll. Lic.Verify must refuse
 * blank, badly shaped and unsigned codes with a message, and Norm normalises user input.
 * TrialTests keeps the trial start in two places, the registry value HKCU\Software\FenveNix\t and
 * welnovio_trial.dat beside the executable. It saves both in its constructor and restores them in
 * Dispose, so other test classes also use a new TrialTests as a guard. The trial tests show seven
 * days counted from the earlier valid start date, and the Ensure gate offering to continue only
 * while days remain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using PritaRex;
using Xunit;

public class LicTests
{
    [Fact]
    public void VerifyRefusesEmptyMalformedAndUnsignedCodes()
    {
        string exp, err;
        Assert.False(Lic.Verify("  ", "PRICE:X", out exp, out err));
        Assert.Equal("空注册码", err);
        // The wrong prefix and the code with only two dot-separated parts both give the same
        // format message.
        Assert.False(Lic.Verify("ZC2.abc.def", "PRICE:X", out exp, out err));
        Assert.Equal("格式不对", err);
        Assert.False(Lic.Verify("ZC1.abc", "PRICE:X", out exp, out err));
        Assert.Equal("格式不对", err);
        // well formed, but signed by nobody
        string payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("PRICE:X||")).TrimEnd('=');
        byte[] der = new byte[70]; der[0] = 0x30; der[1] = 68; der[2] = 2; der[3] = 32; der[4] = 1; der[36] = 2; der[37] = 32; der[38] = 1;
        // This code gets past the shape checks. The test asks only that it be refused with some
        // message, not a particular one.
        Assert.False(Lic.Verify("ZC1." + payload + "." + Convert.ToBase64String(der).TrimEnd('='), "PRICE:X", out exp, out err));
        Assert.NotEqual("", err);
    }

    [Fact]
    public void NormUppercasesAndDropsDashesAndSpaces()
    {
        // "price:ab-cd 12" becomes "PRICE:ABCD12": upper-cased, with the dash and the space
        // removed.
        Assert.Equal("PRICE:ABCD12", Lic.Norm("price:ab-cd 12"));
        Assert.Equal("", Lic.Norm(null));
    }
}

public class TrialTests : IDisposable
{
    static readonly string TrialFile = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "welnovio_trial.dat");
    /// <summary>
    /// A null snapshot means that the value or file did not exist, and Dispose then deletes it
    /// instead of writing it back.
    /// </summary>
    readonly string _reg, _file, _url = Lic.ActivUrl;

    public TrialTests()
    {
        _reg = ReadReg();
        _file = File.Exists(TrialFile) ? File.ReadAllText(TrialFile) : null;
    }

    public void Dispose()
    {
        Lic.ActivUrl = _url;
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\FenveNix"))
            if (_reg == null) k.DeleteValue("t", false); else k.SetValue("t", _reg);
        if (_file == null) File.Delete(TrialFile); else File.WriteAllText(TrialFile, _file);
    }

    static string ReadReg()
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\FenveNix"))
            return k == null ? null : k.GetValue("t") as string;
    }

    /// <summary>
    /// Gives the date that many days from today as eight digits, yyyyMMdd.
    /// </summary>
    static string Day(int offset) { return DateTime.Today.AddDays(offset).ToString("yyyyMMdd"); }

    /// <summary>
    /// Writes the same start date to both stores, or two different ones, then asks Lic how many
    /// trial days are left.
    /// </summary>
    static int Left(string reg, string file)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\FenveNix")) k.SetValue("t", reg);
        File.WriteAllText(TrialFile, file);
        return Lic.TrialDaysLeft();
    }

    [Fact]
    public void StartedTwoDaysAgoLeavesFive() { Assert.Equal(5, Left(Day(-2), Day(-2))); }

    [Fact]
    public void EarlierOfRegistryAndFileWinsAndIsWrittenToBoth()
    {
        // The file's start four days back is earlier than the registry's one day back, so 7 - 4 =
        // 3, and the registry is rewritten to the file's date. The next call reverses the roles: 7
        // - 6 = 1, and the file is rewritten.
        Assert.Equal(3, Left(Day(-1), Day(-4)));
        Assert.Equal(Day(-4), ReadReg());
        Assert.Equal(1, Left(Day(-6), Day(-2)));
        Assert.Equal(Day(-6), File.ReadAllText(TrialFile));
    }

    /// <summary>
    /// A start five days ahead would give minus five used days. That is raised to zero, so all 7
    /// days remain.
    /// </summary>
    [Fact]
    public void FutureStartClampsUsedDaysAtZero() { Assert.Equal(7, Left(Day(5), Day(5))); }

    /// <summary>
    /// Thirty used days give 0, not a negative count.
    /// </summary>
    [Fact]
    public void ExpiredStartGivesZero() { Assert.Equal(0, Left(Day(-30), Day(-30))); }

    [Fact]
    public void GateLetsTheTrialContinueAndAnExpiredTrialOnlyExit()
    {
        string status;
        List<string> buttons = new List<string>();
        using (Stand stand = new Stand())
        {
            Lic.ActivUrl = stand.Url + "/ract.asp";   // answers REVOKE
            Left(Day(-2), Day(-2));
            using (MainFormTests.OnOpen(f => f is RegForm, f => MainFormTests.Click(f, "Continuar prueba (继续试用)")))
                Assert.True(Lic.Ensure(out status));
            Assert.StartsWith("Prueba: 5 días", status);
            Left(Day(-30), Day(-30));
            // With the trial expired, the button texts are collected before Salir is pressed, to
            // prove that the continue button was not offered.
            using (MainFormTests.OnOpen(f => f is RegForm, f => {
                buttons.AddRange(MainFormTests.All(f).OfType<Button>().Select(b => b.Text));
                MainFormTests.Click(f, "Salir (退出)");
            }))
                Assert.False(Lic.Ensure(out status));
            Assert.Contains("Salir (退出)", buttons);
            Assert.DoesNotContain("Continuar prueba (继续试用)", buttons);
        }
    }

    [Fact]
    public void InvalidStoredValueCountsAsAbsent()
    {
        // The registry value with dashes is not in yyyyMMdd form and counts as absent. The file's
        // start three days back is used, giving 4, and it is copied into the registry.
        Assert.Equal(4, Left("2026-01-01", Day(-3)));
        Assert.Equal(Day(-3), ReadReg());
        // Neither stored value is taken here, so a fresh trial with all seven days starts.
        Assert.Equal(7, Left("19990101", "abc"));
    }
}

/// <summary>
/// Points Lic.ActivUrl at test servers and restores the original value in Dispose.
/// </summary>
public class PollActivTests : IDisposable
{
    readonly string _url = Lic.ActivUrl;
    public void Dispose() { Lic.ActivUrl = _url; }

    [Fact]
    public void PollActivGetsRevokeFromTheStandIn()
    {
        using (Stand stand = new Stand())
        {
            string token;
            Lic.ActivUrl = stand.Url + "/ract.asp";
            Assert.Equal("REVOKE", Lic.PollActiv(out token));
            // A REVOKE answer carries no token, so the out value is empty.
            Assert.Equal("", token);
        }
    }

    [Fact]
    public void PollActivReportsAClosedPortAsError()
    {
        string token;
        Lic.ActivUrl = "http://127.0.0.1:" + Stand.FreePort() + "/ract.asp";
        // A refused connection comes back as text starting with ERR:, not as an exception.
        Assert.StartsWith("ERR:", Lic.PollActiv(out token));
    }
}
