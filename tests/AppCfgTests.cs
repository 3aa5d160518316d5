/*
 * Tests how AppCfg reads and writes welnovio.ini in a fresh temporary folder that Dispose deletes.
 * LoadIni writes the given lines as the whole file and loads it back. The assembly attribute below
 * runs every test in the assembly one at a time, because Data.Cfg, Lic.ActivUrl, the trial
 * registry value and PATH are shared by the whole process. The round-trip test also shows that
 * Save writes Lic.ActivUrl and Load sets it again.
 */
using System;
using System.IO;
using PritaRex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class AppCfgTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "pritarex-cfg-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Save and Load change the static Lic.ActivUrl, so it is kept here and put back in Dispose
    /// before the next test reads it.
    /// </summary>
    readonly string _activ = Lic.ActivUrl;

    public AppCfgTests() { Directory.CreateDirectory(_dir); }
    public void Dispose() { Lic.ActivUrl = _activ; Directory.Delete(_dir, true); }

    AppCfg LoadIni(params string[] lines)
    {
        File.WriteAllLines(Path.Combine(_dir, "welnovio.ini"), lines);
        return AppCfg.Load(_dir);
    }

    [Fact]
    public void LoadReadsKeysAndSkipsComments()
    {
        // Lines that start with # or ; are skipped, so tienda=NO never applies. "Tienda = La
        // Esperanza" shows that key case and spaces around = are ignored, and "sin igual", which
        // has no =, is passed over without an error.
        AppCfg c = LoadIni("# comentario", "; tienda=NO", "Tienda = La Esperanza", "subtitle=Precios",
            "slogan=Barato", "server=http://10.0.0.5:81/", "token=SECRETO", "logo=/tmp/l.png", "autostart=true", "sin igual");
        Assert.Equal("La Esperanza", c.Tienda);
        Assert.Equal("Precios", c.Subtitle);
        Assert.Equal("Barato", c.Slogan);
        // BaseUrl drops the trailing slash of the server value.
        Assert.Equal("http://10.0.0.5:81", c.BaseUrl());
        Assert.Equal("SECRETO", c.TokenRo);
        Assert.Equal("/tmp/l.png", c.LogoPath);
        Assert.True(c.AutoStart);
    }

    /// <summary>
    /// 0.9 snaps down to 0.85 and 0.95 goes to 1.0. Values too small or too large, and text that is
    /// not a number, fall back to 1.0.
    /// </summary>
    [Theory]
    [InlineData("0.9", 0.85)]
    [InlineData("0.95", 1.0)]
    [InlineData("0.2", 1.0)]
    [InlineData("3.5", 1.0)]
    [InlineData("grande", 1.0)]
    public void FontScaleIsSnappedAndBoundsChecked(string v, double expected)
    {
        Assert.Equal(expected, LoadIni("fontscale=" + v).FontScale);
    }

    /// <summary>
    /// Only "dual" gives two prices. Any other value, including an unknown one, gives a single
    /// price.
    /// </summary>
    [Theory]
    [InlineData("single", false)]
    [InlineData("Unico", false)]
    [InlineData("1", false)]
    [InlineData("dual", true)]
    public void PriceModeChoosesSingleOrDual(string v, bool dual)
    {
        Assert.Equal(dual, LoadIni("pricemode=" + v).DualPrice);
    }

    [Fact]
    public void SaveThenLoadKeepsWhatTheDialogEdits()
    {
        AppCfg c = AppCfg.Load(_dir);
        c.Tienda = "Tienda Uno"; c.Subtitle = "Sub"; c.Slogan = "Lema"; c.FontScale = 0.85;
        c.WkWeb = "http://127.0.0.1:9/"; c.LogoPath = "/x/logo.png"; c.AutoStart = true; c.DualPrice = false;
        // ActivUrl is set just before Save so that it is written to the file. It is reset before
        // Load, so the final check proves Load read it back from the file and did not keep it in
        // memory.
        c.Token = "SECRETO"; Lic.ActivUrl = "http://127.0.0.1:9/ract.asp";
        c.Save();
        Lic.ActivUrl = _activ;
        AppCfg r = AppCfg.Load(_dir);
        // Comparing two object arrays checks every field in one assertion and shows all the
        // differences at once.
        Assert.Equal(new object[] { "Tienda Uno", "Sub", "Lema", 0.85, "http://127.0.0.1:9", "/x/logo.png", true, false, "SECRETO", "http://127.0.0.1:9/ract.asp" },
            new object[] { r.Tienda, r.Subtitle, r.Slogan, r.FontScale, r.BaseUrl(), r.LogoPath, r.AutoStart, r.DualPrice, r.TokenRo, Lic.ActivUrl });
    }
}
