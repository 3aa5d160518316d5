using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PritaRex;
using Xunit;

public class MainFormTests
{
    /// <summary>
    /// Lists each child followed by all of its descendants. The enumeration is lazy, so each use
    /// sees the controls as they are at that moment.
    /// </summary>
    internal static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

    static void Pump(Func<bool> done, int rounds = 500)
    {
        // Stops as soon as done() is true, and at the latest after rounds × 20 ms, about ten
        // seconds with the default. It does not fail by itself; the caller's assertion afterwards
        // does.
        for (int i = 0; i < rounds && !done(); i++) { Application.DoEvents(); Thread.Sleep(20); }
    }

    // Answers the next open form that matches, from a timer as a user would; a form that the answer
    // leaves open is closed, so a broken job fails instead of hanging in its modal loop.
    internal static System.Windows.Forms.Timer OnOpen(Func<Form, bool> match, Action<Form> answer)
    {
        System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 100 };
        t.Tick += delegate {
            Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && match(x));
            if (f == null) return;
            // The timer stops before answering, so a dialog that the answer opens or keeps open is
            // not answered twice.
            t.Stop();
            // Errors from the answer are swallowed so that the close below still runs. The test's
            // own assertions then show what went wrong.
            try { answer(f); } catch { }
            if (!f.IsDisposed && f.Visible) f.Close();
        };
        t.Start();
        return t;
    }

    /// <summary>
    /// First throws when no button has exactly this text.
    /// </summary>
    internal static void Click(Form f, string text) { All(f).OfType<Button>().First(b => b.Text == text).PerformClick(); }

    static void Raise(Control c, string on, EventArgs e)
    {
        // The handler is found by the exact type of e, so a KeyEventArgs reaches
        // OnKeyDown(KeyEventArgs) even though that method is protected.
        c.GetType().GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { e.GetType() }, null).Invoke(c, new object[] { e });
    }

    [Fact]
    public void RemoteSettingsReachTheTitleAndASearchDrawsItsCard()
    {
        using (Stand stand = new Stand())
        using (MainForm f = new MainForm(stand.Use()))
        {
            f.Show();
            // The title changes only once the remote store settings have arrived, so the test
            // waits for it before searching.
            Pump(() => f.Text == "ABARROTES LA ESPERANZA · Consulta de Precio");
            Assert.Equal("ABARROTES LA ESPERANZA · Consulta de Precio", f.Text);
            TextBox box = All(f).OfType<TextBox>().Single();
            box.Text = "7501000000011";
            // Pressing Return in the query box starts the search for the barcode.
            Raise(box, "OnKeyDown", new KeyEventArgs(Keys.Return));
            Pump(() => All(f).Any(c => c.Text == "Jabón de barra 400g"));
            Pump(() => false, 50);   // the fitting passes and the freeing of the old fonts run here
            Assert.Contains(All(f), c => c.Text == "Jabón de barra 400g");
        }
    }

    [Fact]
    public void F10SettingsSaveWritesTheIniAndRetitles()
    {
        string dir = Path.Combine(Path.GetTempPath(), "pritarex-set-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        using (new TrialTests())   // Ajustes shows the trial days, which starts a trial; this puts it back
        using (Stand stand = new Stand())
        using (MainForm f = new MainForm(stand.Use()))
        {
            // Set after Use built the config, so Save writes welnovio.ini into this temporary
            // folder.
            Data.Cfg.Dir = dir;
            f.Show();
            Pump(() => f.Text == "ABARROTES LA ESPERANZA · Consulta de Precio");
            using (OnOpen(x => x is SettingsForm, s => {
                TextBox[] boxes = All(s).OfType<TextBox>().ToArray();
                // The store name is blanked. The saved ini and the new title show that a blank
                // name is stored and shown as MI TIENDA.
                boxes.First(b => b.Text == "ABARROTES LA ESPERANZA").Text = "";
                boxes.First(b => b.Text == "CALIDAD AL MEJOR PRECIO").Text = "TODO A MITAD";
                Click(s, "Guardar");
            }))
                typeof(MainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(f, new object[] { new Message(), Keys.F10 });
            string[] ini = File.ReadAllLines(Path.Combine(dir, "welnovio.ini"));
            Assert.Contains("tienda=MI TIENDA", ini);
            Assert.Contains("slogan=TODO A MITAD", ini);
            Assert.Equal("MI TIENDA · Consulta de Precio", f.Text);
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void MousePressOnTheQueryBoxStartsTheTouchKeyboard()
    {
        string log = Path.Combine(Stand.Stubs, "osk.exe.log"), path = Environment.GetEnvironmentVariable("PATH");
        File.Delete(log);
        // The stubs folder goes first on PATH, so its osk.exe, which writes a log, is started
        // instead of any real one.
        Environment.SetEnvironmentVariable("PATH", Stand.Stubs + Path.PathSeparator + path);
        try
        {
            using (Stand stand = new Stand())
            using (MainForm f = new MainForm(stand.Use()))
            {
                f.Show();
                Raise(All(f).OfType<TextBox>().Single(), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
                // Waits up to about two seconds for the stub to write its log.
                Pump(() => File.Exists(log), 100);
            }
            Assert.Contains("osk.exe", File.ReadAllText(log));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); File.Delete(log); }
    }

    [Fact]
    public void EscapeAsksAndOnlyYesCloses()
    {
        using (Stand stand = new Stand())
        using (MainForm f = new MainForm(stand.Use()))
        {
            f.Show();
            // The confirmation dialog is matched by its title. Answering No first must leave the
            // form visible, and only the later Yes must close it.
            foreach (string answer in new[] { "No", "Yes" })
                using (OnOpen(x => x.Text == "Gartelor POS", q => Click(q, answer)))
                {
                    Raise(f, "OnKeyDown", new KeyEventArgs(Keys.Escape));
                    Assert.Equal(answer == "No", f.Visible);
                }
        }
    }
}
