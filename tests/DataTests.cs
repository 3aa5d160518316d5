using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using PritaRex;
using Xunit;

public class DataTests : IDisposable
{
    readonly Stand _stand = new Stand();

    public DataTests() { _stand.Use(); }
    public void Dispose() { _stand.Dispose(); }

    [Fact]
    public void SearchByBarcodeGivesTheArticleWithItsColumns()
    {
        Item it = Assert.Single(Data.Search("7501000000011"));
        // The catalogue columns map onto the Item fields in this order. The 18.50 and 16.00 prices
        // become decimals.
        Assert.Equal(new object[] { "1", "Jabón de barra 400g", "洗衣皂", 18.50m, 16.00m, 12m, "個", true, "1" },
            new object[] { it.Id, it.NombreES, it.NombreCN, it.Detalle, it.Mayor, it.MayoreoQty, it.Unidad, it.TieneFoto, it.DibujoId });
        Item soap = Assert.Single(Data.Search("7501000000035"));
        Assert.Equal(24m, soap.MayoreoQty);   // column 10 when column 9 is 0
        Assert.False(soap.TieneFoto);
    }

    [Fact]
    public void SearchTriesExactCodeThenPartialCodeThenName()
    {
        Assert.Equal("4", Assert.Single(Data.Search("4")).Id);
        Assert.Equal("4", Assert.Single(Data.Search("000004")).Id);
        // A name search works in both Spanish and Chinese. The two result sets are joined and
        // sorted, so the check does not depend on which search found which id or on the order of
        // the results.
        Assert.Equal(new[] { "3", "4", "5" }, Data.Search("galletas").Concat(Data.Search("香皂")).Select(i => i.Id).OrderBy(i => i));
    }

    [Fact]
    public void SearchWithNoMatchOrBlankGivesNothing()
    {
        Assert.Empty(Data.Search("zzz"));
        // A query of only spaces counts as blank and gives no results, not every article.
        Assert.Empty(Data.Search("   "));
    }

    [Fact]
    public void GetImageGivesTheServedPhotoOrNull()
    {
        Assert.Equal(File.ReadAllBytes(Path.Combine(Stand.Dir, "data", "photos", "2.png")), Data.GetImage("2"));
        Assert.Null(Data.GetImage("77"));
    }

    [Fact]
    public void GetPriceCfgReadsTheStoreSettings()
    {
        Dictionary<string, string> kv = Data.GetPriceCfg();
        Assert.Equal("ABARROTES LA ESPERANZA", kv["tienda"]);
        Assert.Equal("CALIDAD AL MEJOR PRECIO", kv["slogan"]);
    }

    [Fact]
    public void TestConnectionCountsTheCatalogue()
    {
        string info;
        Assert.Equal(10, Data.TestConnection(Data.Cfg, out info));
        Assert.Equal("10 articulos", info);
    }

    [Fact]
    public void TestConnectionExplainsAClosedPortAndAWrongToken()
    {
        string info;
        // FreePort gives back a port that it has just released, so nothing listens there. The
        // probe then gets -1 and a message that the server does not respond.
        Data.Cfg.WkWeb = "http://127.0.0.1:" + Stand.FreePort();
        Assert.Equal(-1, Data.TestConnection(Data.Cfg, out info));
        Assert.StartsWith("El servidor no responde", info);
        // This second server requires the token OTRO while the config still sends the default, so
        // it answers 401, which the probe reports as a wrong token.
        using (Stand other = new Stand(token: "OTRO"))
        {
            Data.Cfg.WkWeb = other.Url;
            Assert.Equal(-1, Data.TestConnection(Data.Cfg, out info));
            Assert.StartsWith("Acceso denegado, Token incorrecto", info);
        }
    }

    [Fact]
    public void ProbarConexionLeavesTheProgramsServerAlone()
    {
        AppCfg cfg = Data.Cfg;
        TcpListener mute = new TcpListener(IPAddress.Loopback, 0);   // takes the connection, never answers
        mute.Start();
        using (new TrialTests())   // Ajustes shows the trial days, which starts a trial
        using (SettingsForm s = new SettingsForm(cfg))
        {
            s.Show();
            MainFormTests.All(s).OfType<TextBox>().First(b => b.Text == _stand.Url).Text = "http://" + mute.LocalEndpoint;
            MainFormTests.Click(s, "Probar conexión");
            Thread.Sleep(500);
            // After the probe has had half a second to start, Data.Cfg must still be the very same
            // object, so the dialog's test must not put its edited copy in place of the live
            // config.
            Assert.Same(cfg, Data.Cfg);
        }
        mute.Stop();
    }
}
