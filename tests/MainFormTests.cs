using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PritaRex;
using Xunit;

public class MainFormTests
{
    static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

    static void Pump(Func<bool> done, int rounds = 500)
    {
        for (int i = 0; i < rounds && !done(); i++) { Application.DoEvents(); Thread.Sleep(20); }
    }

    [Fact]
    public void RemoteSettingsReachTheTitleAndASearchDrawsItsCard()
    {
        using (Stand stand = new Stand())
        using (MainForm f = new MainForm(stand.Use()))
        {
            f.Show();
            Pump(() => f.Text == "ABARROTES LA ESPERANZA · Consulta de Precio");
            Assert.Equal("ABARROTES LA ESPERANZA · Consulta de Precio", f.Text);
            TextBox box = All(f).OfType<TextBox>().Single();
            box.Text = "7501000000011";
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(box, new object[] { new KeyEventArgs(Keys.Return) });
            Pump(() => All(f).Any(c => c.Text == "Jabón de barra 400g"));
            Pump(() => false, 50);   // the fitting passes and the freeing of the old fonts run here
            Assert.Contains(All(f), c => c.Text == "Jabón de barra 400g");
        }
    }
}
