/*
 * Checks for and installs newer builds of the application, starts it, and provides its settings
 * dialog. Program.Main loads the config from the executable's folder, publishes it to Data.Cfg,
 * lets Lic.Ensure decide whether startup continues, and then opens the main form. SettingsForm
 * edits that same AppCfg instance, writes it back and then calls Data.Invalidate. Its update
 * button first calls Updater.Check, which stores the manifest's base URL, file name, hash and size
 * in static fields. DownloadAndStage reads those fields, so it works only after a successful Check
 * in the same process. Staging downloads the new build and starts a batch script that swaps the
 * executable once this process exits, then relaunches it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
namespace PritaRex
{
    // Manual updater: polls the update hosts (then the local data server) for a newer build.
    public static class Updater
    {
        /// <summary>
        /// Check tries these in order, before the optional local server. Check copies the list, so
        /// appending the local base never changes this array.
        /// </summary>
        public static readonly string[] Hosts = new string[] { "https://updates.example", "https://www.updates.example",
            "https://updates.example" };
        /// <summary>
        /// Static constructor: it runs before any Updater member is first used, so every request
        /// from Check and DownloadAndStage gets these protocol settings. If the combined flags are
        /// rejected it falls back to TLS 1.2 alone; if that also fails, the process default stays.
        /// </summary>
        static Updater()
        {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12; }
            catch { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { } }
        }
        /// <summary>
        /// WebClient that applies TimeoutMs to each request it creates. GetWebRequest reads the
        /// field per request, so set TimeoutMs before calling a download method.
        /// </summary>
        sealed class TimedWebClient : WebClient
        {
            /// <summary>
            /// In milliseconds. Fifteen seconds is used for the small manifest; DownloadAndStage
            /// raises it to 120000 for the executable.
            /// </summary>
            public int TimeoutMs = 15000;
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest w = base.GetWebRequest(address);
                // Timeout only bounds the wait for the response. ReadWriteTimeout below bounds
                // each read of the body, so a transfer that stalls midway also fails.
                w.Timeout = TimeoutMs;
                HttpWebRequest h = w as HttpWebRequest;
                if (h != null)
                {
                    h.ReadWriteTimeout = TimeoutMs;
                    // With a null proxy the request goes direct and skips any system proxy.
                    h.Proxy = null;
                    h.UserAgent = "FenveNix/" + Current;
                }
                return w;
            }
        }
        /// <summary>
        /// Assembly version of the running executable; it is compared with the manifest version to
        /// decide whether an update exists.
        /// </summary>
        public static Version Current { get { return Assembly.GetExecutingAssembly().GetName().Version; } }
        /// <summary>
        /// Looks up a JSON field by regex rather than a parser. It finds the first "key": followed
        /// by either a quoted string (group 2, escapes allowed) or a bare run of digits and dots
        /// (group 3), and returns "" when the key is absent. E.g. {"version":"1.2.3"} with key
        /// version gives 1.2.3, and {"size":123456} with key size gives 123456.
        /// </summary>
        static string JsonValue(string json, string key)
        {
            // The key is placed into the pattern unescaped; the callers here only pass plain
            // words.
            Match m = Regex.Match(json, "\"" + key + "\"\\s*:\\s*(\"((?:[^\"\\\\]|\\\\.)*)\"|([0-9.]+))");
            if (!m.Success) return "";
            // An empty quoted string leaves group 2 empty and group 3 unmatched, so the result is
            // "" either way. Regex.Unescape turns sequences such as \" back into plain characters.
            return Regex.Unescape(m.Groups[2].Success && m.Groups[2].Length > 0 ? m.Groups[2].Value : m.Groups[3].Value);
        }
        /// <summary>
        /// State handed from Check to DownloadAndStage: the manifest's directory URL, the file
        /// name, the SHA-256 as upper-case hex, and the size. _okBase stays null until a Check
        /// succeeds.
        /// </summary>
        static string _okBase, _file, _sha; static long _size;
        // Returns latest version; notes optional; Source = which host worked.
        public static Version Check(string localBaseUrl, out string notes, out string source)
        {
            // update hosts first, then the local data server fallback.
            List<string> bases = new List<string>(Hosts);
            if (!string.IsNullOrEmpty(localBaseUrl))
                bases.Add(localBaseUrl.Trim().TrimEnd('/') + "/welnovio/win7");
            // These flags sort the failures for the final message. saw404 means some host answered
            // "not found"; sawServer means some host answered at all, either with an HTTP error or
            // with a body that could not be used.
            Exception last = null; bool saw404 = false, sawServer = false;
            // The first base whose manifest downloads and parses wins, and later bases are not
            // tried. Any exception moves on to the next base.
            foreach (string b in bases)
            {
                try
                {
                    // Update hosts keep the manifest under /update/; the local server serves it
                    // directly under the welnovio path.
                    string manifestUrl = (b.Contains("/welnovio/") ? b + "/pritarex.json" : b + "/update/pritarex.json");
                    string json;
                    using (TimedWebClient wc = new TimedWebClient()) { wc.Encoding = Encoding.UTF8;
                        // The ticks in the query string make each URL unique, so caches don't
                        // return an older manifest.
                        json = wc.DownloadString(manifestUrl + "?t=" + DateTime.Now.Ticks); }
                    // A missing or malformed version, the empty string included, throws here and
                    // sends this host to the catch.
                    Version ver = new Version(JsonValue(json, "version"));
                    // Upper-cased so it matches the hex that DownloadAndStage builds from
                    // BitConverter.
                    _file = JsonValue(json, "file"); _sha = JsonValue(json, "sha256").ToUpperInvariant();
                    // _size stays 0 when the field is absent or not a number.
                    long.TryParse(JsonValue(json, "size"), out _size);
                    // A manifest with no file name counts as a bad answer from that host, not as
                    // "no update".
                    if (_file.Length == 0) throw new Exception("manifest sin file");
                    notes = JsonValue(json, "notes");
                    _okBase = manifestUrl.Substring(0, manifestUrl.LastIndexOf('/') + 1);
                    // Host label for display, with the scheme removed.
                    source = b.Replace("https://", "").Replace("http://", "");
                    return ver;
                }
                catch (Exception e)
                {
                    last = e;
                    // A WebException that carries an HTTP response means the server was reached.
                    // One without a response (name lookup, timeout, refused connection) means it
                    // was not.
                    WebException we = e as WebException;
                    HttpWebResponse r = we == null ? null : we.Response as HttpWebResponse;
                    // Any non-web exception means a host returned a body that could not be used,
                    // so it also counts as the server answering.
                    if (r != null) { sawServer = true; if (r.StatusCode == HttpStatusCode.NotFound) saw404 = true; }
                    else if (we == null) sawServer = true; // 返回了正文但格式不对 = 更新服务器
                }
            }
            // 区分三种情况，讲清楚谁出了问题
            if (saw404)
                throw new Exception("No hay versión publicada en updates.example (网站上还没有发布新版本)");
            // No host answered at all: the message reports a connectivity problem. For a
            // WebException it also adds the first line of Data.Explain's text for the first host.
            if (!sawServer)
                throw new Exception("Sin internet o updates.example no responde (连不上 updates.example, 请检查外网)"
                    + (last is WebException ? " - " + Data.Explain((WebException)last, Hosts[0]).Split('\r')[0] : ""));
            // Some host answered but returned nothing usable, so the last exception's message is
            // shown.
            throw new Exception("Respuesta del servidor no válida (更新服务器返回异常): "
                + (last == null ? "" : last.Message));
        }
        // Downloads the new build next to the exe (.new.exe) and swaps it in, then
        // relaunches. Restart-delay-only approach avoids the move-while-running file lock.
        // Fires the update right after a successful check (Ajustes "Actualizar").
        public static void DownloadAndStage()
        {
            // Needs a prior successful Check in this process, because the file name and base URL
            // come from that manifest.
            if (_okBase == null) throw new Exception("Primero buscar versión");
            DownloadAndStage(_okBase + Uri.EscapeDataString(_file));
        }
        /// <summary>
        /// Downloads to "&lt;name&gt;.new.exe" beside the running executable and validates it. It
        /// then writes and starts a batch script that finishes the swap after this process exits.
        /// The caller must exit right away; DoUpdate calls Environment.Exit(0).
        /// </summary>
        static void DownloadAndStage(string fileUrl)
        {
            string exe = Assembly.GetExecutingAssembly().Location;
            string dir = Path.GetDirectoryName(exe);
            string newF = Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".new.exe");
            // Removes a leftover from an earlier attempt.
            if (File.Exists(newF)) File.Delete(newF);
            // Uses a 120-second timeout for the larger file; the ticks suffix bypasses caches, as
            // for the manifest.
            using (TimedWebClient wc = new TimedWebClient()) { wc.TimeoutMs = 120000; wc.DownloadFile(fileUrl + "?t=" + DateTime.Now.Ticks, newF); }
            FileInfo fi = new FileInfo(newF);
            // Reads the first two bytes for the check below. The stream is closed before hashing
            // and before the script moves the file.
            byte[] m = new byte[2]; using (FileStream s = File.OpenRead(newF)) s.Read(m, 0, 2);
            // Rejects files under 50 KB, or files that don't start with "MZ", the Windows
            // executable signature. This catches error pages saved in place of the program. The
            // file is deleted before the exception is thrown.
            if (fi.Length < 50 * 1024 || m[0] != 0x4D || m[1] != 0x5A)
            { try { File.Delete(newF); } catch { } throw new Exception("Archivo descargado no válido (" + fi.Length + " bytes)"); }
            // The hash is compared only when the manifest supplied one; otherwise the size and
            // signature tests are the only checks.
            if (!string.IsNullOrEmpty(_sha))
            {
                // BitConverter gives "AB-CD-..." in upper case; removing the dashes gives the same
                // form as _sha.
                string hx; using (FileStream s = File.OpenRead(newF))
                using (var sha = SHA256.Create()) hx = BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "");
                if (hx != _sha) { try { File.Delete(newF); } catch { } throw new Exception("SHA-256 no coincide (descarga dañada)"); }
            }
            // helper bat waits for this process to exit, swaps, relaunches
            int pid = Process.GetCurrentProcess().Id;
            // The current executable is kept as .old.exe, so the script can put it back if the
            // swap fails.
            string old = Path.Combine(dir, Path.GetFileNameWithoutExtension(exe) + ".old.exe");
            // The script goes in the program folder and deletes itself as its last step.
            string bat = Path.Combine(dir, "wk_update.bat");
            StringBuilder b = new StringBuilder();
            b.AppendLine("@echo off");
            b.AppendLine(":wait");
            // While tasklist still lists this PID, the script waits about a second (two pings to
            // loopback) and checks again. The moves therefore run only once the executable is no
            // longer locked.
            b.AppendLine("tasklist /FI \"PID eq " + pid + "\" 2>nul | find \"" + pid + "\" >nul && (ping -n 2 127.0.0.1 >nul & goto wait)");
            // Removes the backup from the previous update so the next move can use its name.
            b.AppendLine("del /f /q \"" + old + "\" 2>nul");
            b.AppendLine("move /y \"" + exe + "\" \"" + old + "\" >nul");
            b.AppendLine("move /y \"" + newF + "\" \"" + exe + "\" >nul");
            // If the new file could not be moved into place, the old executable is restored so the
            // program still starts.
            b.AppendLine("if not exist \"" + exe + "\" move /y \"" + old + "\" \"" + exe + "\" >nul");
            // The empty quoted argument is needed because start takes the first quoted argument as
            // the window title; /d sets the program folder as the working directory.
            b.AppendLine("start \"\" /d \"" + dir + "\" \"" + exe + "\"");
            // %~f0 expands to the script's own full path.
            b.AppendLine("del \"%~f0\"");
            File.WriteAllText(bat, b.ToString(), Encoding.Default);
            // Started hidden through cmd /c. The extra outer quotes keep a path with spaces
            // intact, because cmd strips the outermost pair.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"\"" + bat + "\"\"") { CreateNoWindow = true,
                UseShellExecute = false, WorkingDirectory = dir, WindowStyle = ProcessWindowStyle.Hidden });
        }
    }
}
namespace PritaRex
{
    // Main (UI thread)
    static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread in a single-threaded apartment for common dialogs and
        /// similar COM-based features.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Falls back to the AppDomain base directory if the executable path can't be read, and
            // to "." if the result is still empty.
            string dir; try { dir = Path.GetDirectoryName(Application.ExecutablePath); }
                        catch { dir = AppDomain.CurrentDomain.BaseDirectory; }
            if (string.IsNullOrEmpty(dir)) dir = ".";
            // The same config instance goes to Data.Cfg and to MainForm, so later changes made
            // through it are shared.
            AppCfg cfg = AppCfg.Load(dir);
            Data.Cfg = cfg;
            string licMsg;
            // When the license check fails, the method returns before any window opens. A
            // non-empty message on success is only logged.
            if (!Lic.Ensure(out licMsg)) return;
            if (licMsg.Length > 0) Data.Log("license: " + licMsg);
            Application.Run(new MainForm(cfg));
        }
    }
}
namespace PritaRex
{
    // Ajustes
    public sealed class SettingsForm : Form
    {
        /// <summary>
        /// The shared config object. Only Save copies the form's values into it, which is why
        /// Cancel and Restore leave it unchanged.
        /// </summary>
        readonly AppCfg _cfg;
        TextBox _tienda; TextBox _subtitle; TextBox _slogan; TextBox _wkweb;
        ComboBox _font; ComboBox _price; Label _updMsg;
        /// <summary>
        /// Font-size entry: the combo shows Text through ToString, and Val is the scale Save stores
        /// in FontScale.
        /// </summary>
        sealed class FsItem { public readonly string Text; public readonly double Val;
            public FsItem(string t, double v) { Text = t; Val = v; } public override string ToString() { return Text; } }
        PictureBox _prev; Label _testMsg;
        /// <summary>
        /// Path chosen in PickLogo, kept until Save copies it; null means keep the current logo.
        /// </summary>
        string _pickedLogo;
        CheckBox _auto;
        /// <summary>
        /// Shows "registered" in green, with the expiry when there is one. Otherwise it shows the
        /// trial days left in red, or "unregistered" once the count is zero or below.
        /// </summary>
        static void ShowLic(Label l)
        {
            string exp;
            if (Lic.IsActivated(out exp))
            {
                l.ForeColor = Color.FromArgb(30, 130, 60);
                l.Text = "Registrado (已注册)" + (exp.Length > 0 ? " - vence " + exp : "");
            }
            else
            {
                int d = Lic.TrialDaysLeft();
                l.ForeColor = Color.FromArgb(181, 18, 27);
                l.Text = d > 0 ? "Prueba: " + d + " días (试用剩 " + d + " 天)" : "Sin registro (未注册)";
            }
        }
        /// <summary>
        /// Runs on the UI thread: Check, version comparison, user prompt, then download, staging
        /// and exit. The Refresh calls make the status text paint before each blocking network
        /// call. Errors from any step land in _updMsg, and finally re-enables the button.
        /// </summary>
        void DoUpdate(Button b)
        {
            // Uses the address typed in the field, even if not yet saved, and falls back to the
            // saved config when it is blank.
            string baseUrl = (_wkweb.Text ?? "").Trim(); if (baseUrl.Length == 0) baseUrl = _cfg.BaseUrl();
            if (!baseUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)) baseUrl = "http://" + baseUrl;
            b.Enabled = false; Cursor = Cursors.WaitCursor;
            _updMsg.ForeColor = Color.Gray; _updMsg.Text = "Buscando... (检查中)"; _updMsg.Refresh();
            try
            {
                string notes, src;
                Version latest = Updater.Check(baseUrl, out notes, out src);
                Version cur = Updater.Current;
                // Equal or older counts as up to date; src shows which host answered.
                if (latest <= cur)
                {
                    _updMsg.ForeColor = Color.FromArgb(30, 130, 60);
                    _updMsg.Text = "Ya es la última versión " + cur + " (已是最新版) - " + src; return;
                }
                string msg = "Nueva versión (新版本): " + latest + "\nVersión actual (当前): " + cur +
                    (notes.Length > 0 ? "\n\n" + notes : "") + "\n\n¿Actualizar ahora? (立即更新?)";
                // Declining changes nothing; pressing the button again repeats the Check.
                if (MessageBox.Show(this, msg, "Actualizar", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes)
                { _updMsg.Text = "Versión actual: " + cur + "  (nueva: " + latest + ")"; return; }
                _updMsg.Text = "Descargando... (下载中)"; _updMsg.Refresh();
                // download + swap + exit; the helper bat relaunches the new build
                Updater.DownloadAndStage();
                // Ends the process at once, so the batch script's wait loop sees the PID disappear
                // and can replace the executable.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                _updMsg.ForeColor = Color.FromArgb(181, 18, 27); _updMsg.Text = ex.Message;
                // Limits the label width to the space left beside the button, at least 120 px, so
                // a long error wraps instead of running off the row. A height of 0 means no height
                // limit.
                int avail = _updMsg.Parent == null ? 200 : _updMsg.Parent.ClientSize.Width - b.Width - 20;
                _updMsg.MaximumSize = new Size(Math.Max(120, avail), 0);
            }
            finally { b.Enabled = true; Cursor = Cursors.Default; }
        }
        /// <summary>
        /// Builds a two-column table of caption/value rows in the order they are added, with the
        /// button bar docked at the bottom.
        /// </summary>
        public SettingsForm(AppCfg cfg)
        {
            _cfg = cfg;
            Text = "Ajustes · 设置";
            // fit the working area of the screen under the cursor
            Rectangle wa;
            // Sizes the form to the screen under the cursor, or to the primary screen if that
            // lookup fails.
            try { wa = Screen.FromPoint(Cursor.Position).WorkingArea; }
            catch { wa = Screen.PrimaryScreen.WorkingArea; }
            // Width is kept within 420–600 and height within 380–720, both trimmed to the working
            // area, e.g. a 1366×728 area gives 600×708.
            Width = Math.Max(420, Math.Min(600, wa.Width - 30));
            Height = Math.Max(380, Math.Min(720, wa.Height - 20));
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            AutoScroll = true; TopMost = true;
            BackColor = Color.White; Font = new Font("Segoe UI", 10f);
            TableLayoutPanel t = new TableLayoutPanel();
            t.Dock = DockStyle.Fill; t.ColumnCount = 2; t.Padding = new Padding(18, 16, 18, 12);
            t.AutoScroll = true;
            // The caption column is a fixed 200 px; the value column takes the rest.
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _tienda = Tb(cfg.Tienda); _subtitle = Tb(cfg.Subtitle); _slogan = Tb(cfg.Slogan);
            // logo picker with live preview
            Panel logoRow = new Panel(); logoRow.Dock = DockStyle.Fill; logoRow.Height = 66;
            _prev = new PictureBox(); _prev.Left = 0; _prev.Top = 2; _prev.Width = 60; _prev.Height = 60;
            _prev.SizeMode = PictureBoxSizeMode.Zoom;
            _prev.BorderStyle = BorderStyle.FixedSingle; _prev.BackColor = Color.White;
            Button pick = new Button(); pick.Left = 72; pick.Top = 16; pick.Width = 180; pick.Height = 34;
            pick.Text = "Elegir imagen…";
            pick.Click += delegate { PickLogo(); };
            logoRow.Controls.Add(_prev); logoRow.Controls.Add(pick);
            LoadPreview();
            _font = new ComboBox(); _font.Dock = DockStyle.Fill; _font.DropDownStyle = ComboBoxStyle.DropDownList;
            _font.Items.Add(new FsItem("Grande (大)", 1.0));
            _font.Items.Add(new FsItem("Pequeño (小)", 0.85));
            // The stored scale is snapped so it can match one of the two items; SelectFont picks
            // the first item if none matches.
            SelectFont(AppCfg.SnapScale(cfg.FontScale));
            _price = new ComboBox(); _price.Dock = DockStyle.Fill; _price.DropDownStyle = ComboBoxStyle.DropDownList;
            _price.Items.Add("Doble precio: Mayoreo + Menudeo (双价格)");
            _price.Items.Add("Precio único (单价格)");
            // Index 0 is dual price and index 1 is single price; Save reads the index back the
            // same way.
            _price.SelectedIndex = cfg.DualPrice ? 0 : 1;
            _auto = new CheckBox(); _auto.Text = "Iniciar con Windows (开机自动启动)"; _auto.AutoSize = true;
            _auto.Checked = cfg.AutoStart; _auto.Padding = new Padding(0, 6, 0, 0);
            // The registry state replaces the saved flag when it can be read, so the box shows
            // what actually happens at sign-in.
            try { _auto.Checked = AutoStartOn(); } catch { }
            _wkweb = Tb(cfg.BaseUrl());
            Add(t, "Logo de tienda (商标)", logoRow);
            Add(t, "Nombre de tienda", _tienda); Add(t, "Título", _subtitle); Add(t, "Lema", _slogan);
            Add(t, "Tamaño de letra", _font);
            Add(t, "Precios (价格显示)", _price);
            Add(t, "Iniciar con Windows (开机自动启动)", _auto);
            Label srv = new Label(); srv.Text = "Servidor GARTELOR (consulta de precios)";
            srv.AutoSize = true; srv.ForeColor = Color.FromArgb(181, 18, 27);
            srv.Padding = new Padding(0, 12, 0, 0);
            srv.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            AddSection(t, srv);            // section header, not a label/value pair
            Add(t, "Dirección (ej. http://192.168.100.75:81)", _wkweb);
            FlowLayoutPanel tr = new FlowLayoutPanel();
            tr.Dock = DockStyle.Fill; tr.AutoSize = true; tr.WrapContents = false;
            Button test = new Button(); test.Width = 150; test.Height = 32; test.Text = "Probar conexión";
            test.Click += delegate { TestConn(); };
            _testMsg = new Label(); _testMsg.AutoSize = true; _testMsg.ForeColor = Color.Gray;
            _testMsg.Padding = new Padding(8, 7, 0, 0);
            tr.Controls.Add(test); tr.Controls.Add(_testMsg);
            Add(t, "", tr);
            // ---- version + manual update ----
            FlowLayoutPanel upRow = new FlowLayoutPanel();
            upRow.Dock = DockStyle.Fill; upRow.AutoSize = true; upRow.WrapContents = false;
            Button btnUpd = new Button(); btnUpd.Width = 190; btnUpd.Height = 32;
            btnUpd.Text = "Actualizar (版本更新)";
            btnUpd.Click += delegate { DoUpdate(btnUpd); };
            _updMsg = new Label(); _updMsg.AutoSize = true; _updMsg.ForeColor = Color.Gray;
            _updMsg.Padding = new Padding(8, 7, 0, 0);
            _updMsg.Text = "Versión actual: " + Updater.Current;
            upRow.Controls.Add(btnUpd); upRow.Controls.Add(_updMsg);
            Add(t, "Versión (版本)", upRow);
            // ---- registration ----
            FlowLayoutPanel regRow = new FlowLayoutPanel();
            regRow.Dock = DockStyle.Fill; regRow.AutoSize = true; regRow.WrapContents = false;
            Button btnReg = new Button(); btnReg.Width = 190; btnReg.Height = 32;
            btnReg.Text = "Registro (注册)";
            Label regMsg = new Label(); regMsg.AutoSize = true;
            regMsg.Padding = new Padding(8, 7, 0, 0);
            ShowLic(regMsg);
            // Refreshes the label after the registration dialog closes, because the dialog may
            // have changed the license state.
            btnReg.Click += delegate { using (RegForm r = new RegForm(false)) r.ShowDialog(this); ShowLic(regMsg); };
            regRow.Controls.Add(btnReg); regRow.Controls.Add(regMsg);
            Add(t, "Registro (注册)", regRow);
            FlowLayoutPanel btns = new FlowLayoutPanel();
            btns.Dock = DockStyle.Bottom; btns.FlowDirection = FlowDirection.RightToLeft;
            btns.Height = 54; btns.Padding = new Padding(0, 8, 0, 0);
            Button save = new Button(); save.Text = "Guardar"; save.Width = 110; save.Height = 36;
            save.BackColor = Color.FromArgb(181, 18, 27); save.ForeColor = Color.White;
            save.FlatStyle = FlatStyle.Flat; save.FlatAppearance.BorderSize = 0;
            save.Click += delegate { Save(); };
            Button cancel = new Button(); cancel.Text = "Cancelar"; cancel.Width = 100; cancel.Height = 36;
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
            Button restore = new Button(); restore.Text = "Restaurar"; restore.Width = 100; restore.Height = 36;
            restore.Click += delegate { Restore(); };
            // With RightToLeft flow, Save sits at the far right, followed by Cancel and Restore.
            btns.Controls.Add(save); btns.Controls.Add(cancel); btns.Controls.Add(restore);
            Controls.Add(t); Controls.Add(btns);
            // Pressing Enter triggers Save.
            AcceptButton = save;
        }
        /// <summary>
        /// Each text box gets the form's font explicitly.
        /// </summary>
        TextBox Tb(string v) { return new TextBox { Dock = DockStyle.Fill, Text = v, Font = Font }; }
        void Add(TableLayoutPanel t, string label, Control c)
        {
            // Each call appends one auto-sized row, so rows appear in the order of the calls.
            int row = t.RowCount; t.RowCount = row + 1; t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Label l = new Label(); l.Text = label; l.AutoSize = true;
            l.Padding = new Padding(0, 9, 0, 0); l.ForeColor = Color.FromArgb(71, 85, 105);
            t.Controls.Add(l, 0, row); t.Controls.Add(c, 1, row);
        }
        // Full-width section caption (does not occupy the right-hand value column).
        void AddSection(TableLayoutPanel t, Control c)
        {
            int row = t.RowCount; t.RowCount = row + 1; t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.Controls.Add(c, 0, row); t.SetColumnSpan(c, 2);
        }
        /// <summary>
        /// Selects the item whose value is within 0.001 of val, which allows for floating-point
        /// error; otherwise it selects the first item.
        /// </summary>
        void SelectFont(double val)
        {
            for (int i = 0; i < _font.Items.Count; i++)
                if (Math.Abs(((FsItem)_font.Items[i]).Val - val) < 0.001) { _font.SelectedIndex = i; return; }
            _font.SelectedIndex = 0;
        }
        // Current logo file (custom path, else store.png in the config folder)
        void LoadPreview()
        {
            // Any failure, such as a missing or unreadable file, leaves the preview empty.
            try
            {
                string p = _cfg.LogoPath;
                if (string.IsNullOrEmpty(p)) p = Path.Combine(_cfg.Dir, "store.png");
                if (!string.IsNullOrEmpty(p) && File.Exists(p))
                    using (Image im = Image.FromStream(new MemoryStream(File.ReadAllBytes(p))))
                        _prev.Image = new Bitmap(im);    // copy so the file isn't locked
            }
            catch { }
        }
        /// <summary>
        /// Only previews the chosen image; Save copies it. _pickedLogo is set even if the preview
        /// fails to decode.
        /// </summary>
        void PickLogo()
        {
            OpenFileDialog d = new OpenFileDialog();
            d.Filter = "Imagen (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp|Todos|*.*";
            if (d.ShowDialog(this) == DialogResult.OK)
            {
                _pickedLogo = d.FileName;
                try
                {
                    using (Image im = Image.FromStream(new MemoryStream(File.ReadAllBytes(d.FileName))))
                        _prev.Image = new Bitmap(im);
                }
                catch { }
            }
        }
        /// <summary>
        /// Runs the test on a background thread so the dialog stays responsive, then hands the
        /// result back to the UI thread with BeginInvoke. IsBackground lets the process exit
        /// without waiting for the thread.
        /// </summary>
        void TestConn()
        {
            _testMsg.ForeColor = Color.Gray; _testMsg.Text = "Probando…";
            new Thread(delegate ()
            {
                string res;
                try
                {
                    // Build a throwaway config from the form fields (address + ro token)
                    // and test it; the Data layer's own config is left alone.
                    AppCfg tmp = new AppCfg();
                    tmp.WkWeb = _wkweb.Text.Trim();
                    tmp.Token = _cfg.TokenRo;
                    string web; int cnt = Data.TestConnection(tmp, out web);
                    // A count of zero or more means success; a negative count returns the error
                    // text in web.
                    res = cnt >= 0 ? "OK · " + web : "Error: " + web;
                }
                catch (Exception ex) { res = "Error: " + ex.Message; }
                // BeginInvoke can throw if the form has already closed; the exception is swallowed
                // and the result dropped.
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        bool ok = res.StartsWith("OK");
                        _testMsg.ForeColor = ok ? Color.FromArgb(26, 127, 55) : Color.FromArgb(192, 57, 43);
                        _testMsg.Text = res;
                    });
                }
                catch { }
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// Resets the fields to the same defaults Save uses for blanks; nothing is stored until
        /// Save. A stored logo file stays on disk; only the preview and the pending pick are
        /// cleared.
        /// </summary>
        void Restore()
        {
            _tienda.Text = "MI TIENDA"; _subtitle.Text = "Consulta de Precio"; _slogan.Text = "EL MEJOR PRECIO PARA TI";
            SelectFont(1.0); _price.SelectedIndex = 0; _wkweb.Text = "http://127.0.0.1:81";
            _pickedLogo = null; _prev.Image = null;
        }
        // Auto-start via the per-user Run key (no WindowsIdentity/admin needed)
        static string RunKey() { return @"Software\Microsoft\Windows\CurrentVersion\Run"; }
        /// <summary>
        /// The value name in the Run key is the executable's name without extension, with a fixed
        /// fallback if the path can't be read.
        /// </summary>
        static string RunName() { try { return Path.GetFileNameWithoutExtension(Application.ExecutablePath); } catch { return "GartelorPrecio"; } }
        /// <summary>
        /// Reports on only when the Run key holds a value under that name; any error reads as off.
        /// </summary>
        static bool AutoStartOn()
        {
            try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey(), false)) return k != null && k.GetValue(RunName()) != null; }
            catch { return false; }
        }
        /// <summary>
        /// Stores the quoted executable path so that paths with spaces still start. DeleteValue
        /// with false does nothing when the value is absent. Errors are ignored.
        /// </summary>
        static void SetAutoStart(bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey()))
                {
                    if (k == null) return;
                    if (on) k.SetValue(RunName(), "\"" + Application.ExecutablePath + "\"", RegistryValueKind.String);
                    else k.DeleteValue(RunName(), false);
                }
            }
            catch { }
        }
        /// <summary>
        /// Copies the fields into the shared config, using defaults for blank text. It then updates
        /// the Run key, stores the logo, writes the file and calls Data.Invalidate.
        /// </summary>
        void Save()
        {
            // Whitespace-only input counts as empty after Trim.
            _cfg.Tienda = string.IsNullOrEmpty(_tienda.Text.Trim()) ? "MI TIENDA" : _tienda.Text.Trim();
            _cfg.Subtitle = string.IsNullOrEmpty(_subtitle.Text.Trim()) ? "Consulta de Precio" : _subtitle.Text.Trim();
            _cfg.Slogan = string.IsNullOrEmpty(_slogan.Text.Trim()) ? "EL MEJOR PRECIO PARA TI" : _slogan.Text.Trim();
            _cfg.FontScale = ((FsItem)_font.SelectedItem).Val;
            // Any index other than 1 means dual price.
            _cfg.DualPrice = (_price.SelectedIndex != 1);
            _cfg.WkWeb = _wkweb.Text.Trim();
            _cfg.AutoStart = _auto.Checked;
            try { SetAutoStart(_auto.Checked); } catch { }
            if (_pickedLogo != null)
            {
                // The picked image is copied over store.png in the config folder, whatever its
                // format, and LogoPath is cleared so LoadPreview's default path applies.
                try { File.Copy(_pickedLogo, Path.Combine(_cfg.Dir, "store.png"), true); _cfg.LogoPath = ""; }
                catch (Exception ex) { MessageBox.Show(this, "No se pudo guardar el logo (商标未保存)\n" + ex.Message, "Ajustes", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
            if (!_cfg.Save())
                MessageBox.Show(this, "No se pudo guardar " + _cfg.IniPath + " (设置未保存)", "Ajustes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // Reassigns Data.Cfg only when it is already set; Data.Invalidate is called in every
            // case once the save has been attempted.
            if (Data.Cfg != null) Data.Cfg = _cfg;
            Data.Invalidate();
            DialogResult = DialogResult.OK; Close();
        }
    }
}
