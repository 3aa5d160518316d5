using System;
using System.IO;
using System.Security.Cryptography;
using PritaRex;
using Xunit;

public class UpdaterTests : IDisposable
{
    readonly string _data = Path.Combine(Path.GetTempPath(), "pritarex-upd-" + Guid.NewGuid().ToString("N"));
    static readonly string ExeDir = Path.GetDirectoryName(typeof(Updater).Assembly.Location);   // may be a shadow copy
    /// <summary>
    /// Dispose deletes this staged file even when a test fails, so it never carries over into the
    /// next test.
    /// </summary>
    readonly string _newExe = Path.Combine(ExeDir, "PritaRex.new.exe");

    public void Dispose() { if (Directory.Exists(_data)) Directory.Delete(_data, true); File.Delete(_newExe); }

    void Publish(byte[] build, string sha)
    {
        Directory.CreateDirectory(Path.Combine(_data, "welnovio", "win7"));
        File.WriteAllBytes(Path.Combine(_data, "welnovio", "win7", "new.exe"), build);
        File.WriteAllText(Path.Combine(_data, "welnovio", "win7", "pritarex.json"),
            "{ \"version\": \"9.1.0.0\", \"file\": \"new.exe\", \"sha256\": \"" + sha + "\" }");
    }

    /// <summary>
    /// Upper-case hex with the dashes removed; the bytes 0xAB 0x01 give "AB01".
    /// </summary>
    static string Sha(byte[] b) { using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", ""); }

    [Fact]
    public void CheckFallsBackToTheWkwebManifest()
    {
        using (Stand stand = new Stand())
        {
            string notes, src;
            Assert.Equal(new Version(1, 0, 0, 0), Updater.Check(stand.Url, out notes, out src));
            Assert.Equal("Versión inicial", notes);
            Assert.Equal(stand.Url.Substring(7) + "/welnovio/win7", src);
        }
    }

    [Fact]
    public void CheckWithoutManifestSaysNothingIsPublished()
    {
        // The empty data folder has no manifest, so Check fails with a message instead of
        // returning a version.
        Directory.CreateDirectory(_data);
        using (Stand stand = new Stand(_data))
        {
            string notes, src;
            Exception e = Assert.Throws<Exception>(() => Updater.Check(stand.Url, out notes, out src));
            Assert.StartsWith("No hay versión publicada", e.Message);
        }
    }

    [Fact]
    public void DownloadRefusesWhatIsNotABuildOrDoesNotMatchItsHash()
    {
        // Both buffers are 60 KiB, but only build starts with the MZ bytes.
        byte[] text = new byte[60 * 1024];
        byte[] build = new byte[60 * 1024]; build[0] = (byte)'M'; build[1] = (byte)'Z';
        using (Stand stand = new Stand(_data))
        {
            string notes, src;
            // The all-zero file is refused for lacking MZ before its empty hash is even looked at.
            Publish(text, "");
            Updater.Check(stand.Url, out notes, out src);
            Assert.StartsWith("Archivo descargado no válido", Assert.Throws<Exception>(() => Updater.DownloadAndStage()).Message);
            // The MZ file passes the first check but is published with the hash of the other
            // buffer, so the hash check refuses it.
            Publish(build, Sha(text));
            Updater.Check(stand.Url, out notes, out src);
            Assert.StartsWith("SHA-256 no coincide", Assert.Throws<Exception>(() => Updater.DownloadAndStage()).Message);
            // Neither refusal may leave a staged file behind.
            Assert.False(File.Exists(_newExe));
        }
    }

    [Fact]
    public void DownloadStagesTheBuildAndStartsTheSwapScript()
    {
        string log = Path.Combine(Stand.Stubs, "cmd.exe.log"), bat = Path.Combine(ExeDir, "wk_update.bat");
        // The test assembly's own bytes serve as a real build that passes both checks.
        byte[] build = File.ReadAllBytes(typeof(Updater).Assembly.Location);
        string path = Environment.GetEnvironmentVariable("PATH");
        File.Delete(log);
        Environment.SetEnvironmentVariable("PATH", Stand.Stubs + Path.PathSeparator + path);
        try
        {
            using (Stand stand = new Stand(_data))
            {
                string notes, src;
                Publish(build, Sha(build));
                Updater.Check(stand.Url, out notes, out src);
                Updater.DownloadAndStage();
            }
            Assert.Equal(build, File.ReadAllBytes(_newExe));
            // The generated script must move the staged file into place with move /y.
            Assert.Contains("move /y \"" + _newExe + "\"", File.ReadAllText(bat));
            // The script is started in another process, so the test waits up to about five seconds
            // for the stub's log to appear.
            for (int i = 0; i < 100 && !File.Exists(log); i++) System.Threading.Thread.Sleep(50);
            Assert.Contains("wk_update.bat", File.ReadAllText(log));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); File.Delete(bat); File.Delete(log); }
    }
}
