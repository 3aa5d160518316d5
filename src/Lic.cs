/*
 * Gates program start behind an offline, per-machine license check, with an online fallback and a
 * seven-day trial. A machine code is built from the Windows MachineGuid, or from the machine name
 * if that cannot be read. A token is accepted only if its ECDSA P-256 signature verifies against
 * the embedded public key and its signed payload names this machine and an unexpired date. Ensure
 * runs the checks in order: the cached token file, then a silent online poll, then the RegForm
 * dialog, whose buttons call Verify, PollActiv and Save directly. Accepted tokens are cached in a
 * file beside the executable, and the trial start date is kept both in an HKCU registry value and
 * in a second file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;

/// 一码一机授权 (离线, ECDSA P-256 公钥校验)。
///   机器码: PRICE:<MachineGuid>  标准化(大写去"-"/去空格)
///   授权码: ZC1.base64url(L).base64url(DER) ; L 为三段 "机器码|...|到期YYYYMMDD"
/// 公钥仅硬编码于此 (无密钥文件)。GateEnabled=false 关闭授权。
namespace PritaRex {
    public static class Lic {
        // 公钥 SPKI ECDSA P-256
        const string PUB_SPKI_B64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMJrhjbc8n5ndhpRYNzVj25qltw97HJ5KRdTgjAGmcdUoaDHkZZAPrpNKk1wOXAKmloJcr/N5Bs5HSmLNpMHozg==";

        /// <summary>
        /// Set as a side effect by OpenHklm64 when the native 64-bit registry read succeeds; Guid
        /// clears it before each read so a stale value is never returned.
        /// </summary>
        static string _guid64;
        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint="RegOpenKeyEx", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int RegOpenKeyEx(UIntPtr hKey, string sub, int opt, int sam, out UIntPtr res);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint="RegQueryValueEx", CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int RegQueryValueEx(UIntPtr hKey, string name, IntPtr res, out int type, System.Text.StringBuilder data, ref int len);
        [System.Runtime.InteropServices.DllImport("advapi32.dll", EntryPoint="RegCloseKey")]
        static extern int RegCloseKey(UIntPtr hKey);

        /// 可执行文件所在目录
        static string BaseDir {
            // Falls back to the AppDomain base directory if the executable path cannot be
            // obtained, so the cache and trial files always resolve to some folder.
            get { try { return Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath); } catch { return AppDomain.CurrentDomain.BaseDirectory; } }
        }
        static string CachePath { get { return Path.Combine(BaseDir, "welnovio_license.dat"); } }
        static string TrialFile { get { return Path.Combine(BaseDir, "welnovio_trial.dat"); } }

        /// 机器码: PRICE:<MachineGuid> 标准化。MachineGuid 经 KEY_WOW64_64KEY(0x100) 从 64 位注册表视图读取。
        public static string MachineCode() {
            // Any failure reading the GUID leaves g empty, and the machine name is used instead;
            // e.g. a GUID "ab-cd" gives "PRICE:ABCD".
            string g = ""; try { g = Guid(); } catch { }
            if (string.IsNullOrEmpty(g)) g = Environment.MachineName;
            return Norm("PRICE:" + g);
        }
        /// <summary>
        /// Both the displayed machine code and the one inside a token pass through this, so they
        /// match regardless of case, hyphens or spaces; null becomes empty.
        /// </summary>
        public static string Norm(string m) { return (m ?? "").ToUpperInvariant().Replace("-", "").Replace(" ", ""); }

        /// <summary>
        /// Tries the native call first so even a 32-bit process reads the 64-bit view. On success
        /// the value lands in _guid64 and null is returned; otherwise the managed HKLM key in the
        /// process's own view is returned for the caller to read and dispose.
        /// </summary>
        static Microsoft.Win32.RegistryKey OpenHklm64(string sub) {
            try { UIntPtr h; if (RegOpenKeyEx(new UIntPtr(0x80000002u), sub, 0, 0x20119, out h) == 0) { // LOCAL_MACHINE, KEY_READ|KEY_WOW64_64KEY
                try {
                    var sb = new System.Text.StringBuilder(256); int len = 512, type;
                    // len is the buffer size in bytes (256 UTF-16 chars); an empty result counts
                    // as failure so the managed fallback is tried.
                    if (RegQueryValueEx(h, "MachineGuid", IntPtr.Zero, out type, sb, ref len) == 0 && sb.Length > 0) _guid64 = sb.ToString();
                } finally { RegCloseKey(h); } } } catch { }
            return _guid64 == null ? Microsoft.Win32.Registry.LocalMachine.OpenSubKey(sub) : null;
        }
        static string Guid() {
            _guid64 = null;
            var k = OpenHklm64(@"SOFTWARE\Microsoft\Cryptography");
            if (_guid64 != null) return _guid64;
            if (k == null) return "";
            // Reached only when the native read failed; a missing value gives an empty string,
            // which MachineCode replaces with the machine name.
            using (k) return Convert.ToString(k.GetValue("MachineGuid")) ?? "";
        }

        /// <summary>
        /// Checks in order: non-blank token, three dot-separated parts starting with ZC1, signature
        /// over the raw payload bytes, a three-field payload, machine match, then expiry. The first
        /// failing step sets err and returns false, and any exception (bad base64, malformed DER)
        /// is also reported through err.
        /// </summary>
        public static bool Verify(string token, string machine, out string exp, out string err) {
            exp = ""; err = "";
            try {
                if (string.IsNullOrEmpty(token) || token.Trim().Length == 0) { err = "空注册码"; return false; }
                var p = token.Trim().Split('.'); if (p.Length != 3 || p[0] != "ZC1") { err = "格式不对"; return false; }
                // The signature arrives DER-encoded, but ECDsaCng expects the fixed-width r||s
                // form, so it is converted to 64 bytes first.
                byte[] l = UnB64u(p[1]), sig = DerToP1363(UnB64u(p[2]), 32);
                byte[] spki = Convert.FromBase64String(PUB_SPKI_B64);
                // Builds a CNG public key blob: an 8-byte header of two little-endian ints
                // followed by the X and Y coordinates, taken as the last 64 bytes of the SPKI
                // encoding.
                byte[] raw = new byte[72];
                BitConverter.GetBytes(827540293).CopyTo(raw, 0); BitConverter.GetBytes(32).CopyTo(raw, 4);
                Array.Copy(spki, spki.Length - 64, raw, 8, 64);
                using (var key = CngKey.Import(raw, CngKeyBlobFormat.EccPublicBlob))
                using (var ec = new ECDsaCng(key)) { ec.HashAlgorithm = CngAlgorithm.Sha256; if (!ec.VerifyData(l, sig)) { err = "签名无效"; return false; } }
                // The payload must have exactly three fields, machine|…|expiry; the middle field
                // is not read here.
                var f = System.Text.Encoding.UTF8.GetString(l).Split('|'); if (f.Length != 3) { err = "内容不对"; return false; }
                if (Norm(f[0]) != Norm(machine)) { err = "不是本机的注册码"; return false; }
                exp = (f[2] ?? "").Trim();
                // yyyyMMdd strings sort like dates, so an ordinal comparison is enough: an expiry
                // equal to today still passes, and one a day earlier fails. An empty expiry never
                // expires.
                if (exp != "" && string.CompareOrdinal(exp, DateTime.Now.ToString("yyyyMMdd")) < 0) { err = "已过期 (" + exp + ")"; return false; }
                return true;
            } catch (Exception ex) { err = ex.Message; return false; }
        }
        public static bool IsActivated(out string exp) {
            exp = "";
            // The cached token is re-verified on every call against the current machine code, so a
            // cache copied from another machine or a passed expiry gives false; read errors also
            // give false.
            try { if (File.Exists(CachePath)) { string t = File.ReadAllText(CachePath, System.Text.Encoding.UTF8).Trim(); string e; if (t != "" && Verify(t, MachineCode(), out exp, out e)) return true; } } catch { }
            return false;
        }
        /// <summary>
        /// Writes UTF-8 without a BOM; write failures are swallowed, so callers that need certainty
        /// re-check with IsActivated.
        /// </summary>
        public static void Save(string token) { try { File.WriteAllText(CachePath, (token ?? "").Trim(), new System.Text.UTF8Encoding(false)); } catch { } }

        /// 在线激活 (https 不通时退回 http)。
        /// 返回 "OK" 表示已通过(授权码写入 token); "WAIT" 已提交待开通; "REVOKE" 停用; 其它=网络/异常。
        public static string PollActiv(out string token) {
            token = "";
            // Allows TLS 1.0 and 1.2 for the requests below; failure to set this is ignored.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls12; } catch { }
            string lastErr = "";
            // The second entry is the same URL over http, or null when ActivUrl is not https. Only
            // an exception moves on to it: any reply from the first URL, even an unexpected one,
            // is returned immediately.
            foreach (var one in new string[] { ActivUrl, ActivUrl.StartsWith("https://") ? "http://" + ActivUrl.Substring(8) : null }) {
                if (one == null) continue;
                try {
                    // Appends the machine code as the sn query parameter, using & if the URL
                    // already has a query.
                    string u = one + (one.IndexOf('?') >= 0 ? "&" : "?") + "sn=" + Uri.EscapeDataString(MachineCode());
                    string s;
                    using (var c = new WebClient()) { c.Proxy = null; c.Encoding = System.Text.Encoding.UTF8; s = (c.DownloadString(u) ?? "").Trim(); }
                    if (s.StartsWith("OK|")) { token = s.Substring(3).Trim(); return "OK"; }
                    if (s == "WAIT") return "WAIT";
                    if (s == "REVOKE") return "REVOKE";
                    // Unrecognised replies come back prefixed with ? and cut to 40 characters,
                    // which RegForm shows as an unexpected response.
                    return "?" + s.Substring(0, Math.Min(40, s.Length));
                } catch (Exception ex) { lastErr = "ERR:" + ex.Message; }
            }
            // Reached only when every attempt threw; it holds the last error prefixed with ERR:,
            // which RegForm strips off before showing the message.
            return lastErr;
        }

        /// GateEnabled=false 关闭授权。
        public static string ActivUrl = "https://license.example/ract.asp";
        public static bool GateEnabled = true;

        /// 7 日试用 (注册表 HKCU 主 + 文件备份, 取较早起始日)。
        public const int TrialDays = 7;
        /// <summary>
        /// Accepts only eight-digit strings within a fixed year range, so malformed stored values
        /// are ignored rather than parsed.
        /// </summary>
        static bool DateOk(string d) { int x; return !string.IsNullOrEmpty(d) && d.Trim().Length == 8 && int.TryParse(d.Trim(), out x) && x >= 20200101 && x <= 20991231; }
        static string ReadReg() { try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\FenveNix")) return k != null ? (Convert.ToString(k.GetValue("t")) ?? "") : ""; } catch { return ""; } }
        static void WriteReg(string d) { try { using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\FenveNix")) k.SetValue("t", d); } catch { } }
        static string ReadFile() { try { return File.Exists(TrialFile) ? File.ReadAllText(TrialFile).Trim() : ""; } catch { return ""; } }
        static void WriteFile(string d) { try { File.WriteAllText(TrialFile, d); } catch { } }
        /// <summary>
        /// Keeps the earlier valid start date of the two stores, writes it back to whichever store
        /// differs, and counts whole days from it. E.g. registry says five days ago and the file
        /// says three days ago: the start is five days ago, used 5, left 2.
        /// </summary>
        public static int TrialDaysLeft() {
            try {
                string r = ReadReg().Trim(), f = ReadFile().Trim(), i = "";
                if (DateOk(r)) i = r;
                if (DateOk(f) && (i == "" || string.CompareOrdinal(f, i) < 0)) i = f;
                // With no valid stored date, the trial starts today and both stores are written.
                if (i == "") i = DateTime.Now.ToString("yyyyMMdd");
                if (r != i) WriteReg(i);
                if (f != i) WriteFile(i);
                DateTime s = DateTime.ParseExact(i, "yyyyMMdd", null);
                // A start date in the future is clamped to zero used days, giving the full seven;
                // any exception gives zero days left.
                int used = (int)(DateTime.Today - s.Date).TotalDays; if (used < 0) used = 0;
                int left = TrialDays - used; return left < 0 ? 0 : left;
            } catch { return 0; }
        }

        /// 启动门控: 已激活即放行; 否则静默在线查询; 仍无效 → 弹授权窗 (展示机器码 SN + 粘贴注册码校验)。返回 true 才放行。
        public static bool Ensure(out string status) {
            status = "";
            if (!GateEnabled) return true;        // 授权开关关闭: 永久放行
            string exp;
            if (IsActivated(out exp)) return true; // 已授权公钥码, 放行
            // 静默在线查询: 已开通即放行
            string act, tk, pe;
            // A token from the silent poll is verified locally before being cached, so a server
            // reply alone never unlocks the program; a network failure just falls through to the
            // dialog.
            if (PollActiv(out act) == "OK" && Verify(act, MachineCode(), out pe, out tk)) { Save(act); return true; }
            // 无授权码/授权码无效: 显示 7 日试用余额, 可继续使用 或 退出
            int left = TrialDaysLeft();
            bool expired = left <= 0;
            // With no days left the form is built in expired mode, which has no continue-trial
            // option.
            using (var f = new RegForm(expired, left)) {
                DialogResult dr = f.ShowDialog();
                // Activation is judged by re-reading the cache file rather than by the dialog
                // result, so a token that verified but failed to save does not count.
                if (IsActivated(out exp)) return true;                          // 刚激活
                // Ignore comes only from the continue-trial button, which exists only while the
                // trial is running.
                if (!expired && dr == DialogResult.Ignore) {
                    status = "Prueba: " + left + " días (试用剩 " + left + " 天)"; // 选 继续试用
                    return true;
                }
                return false;                       // 过期 / 关闭试用窗 → 不放行
            }
        }

        /// base64url(无填充)→DER ECDSA 签名转 IEEE P1363 (r||s, 各 n 字节)
        static byte[] UnB64u(string s) { s = (s ?? "").Replace('-', '+').Replace('_', '/'); while (s.Length % 4 != 0) s += "="; return Convert.FromBase64String(s); }
        static byte[] DerToP1363(byte[] der, int n) {
            int i = 0;
            if (der[i++] != 0x30) throw new Exception("DER");
            int l = der[i++]; if ((l & 0x80) != 0) i += (l & 0x7F);
            byte[] r = ReadInt(der, ref i), s = ReadInt(der, ref i);
            byte[] o = new byte[n * 2]; Place(r, o, 0, n); Place(s, o, n, n);
            return o;
        }
        static byte[] ReadInt(byte[] d, ref int i) {
            if (d[i++] != 0x02) throw new Exception("DER int");
            int len = d[i++];
            if ((len & 0x80) != 0) { int nl = len & 0x7F; len = 0; for (int k = 0; k < nl; k++) len = (len << 8) | d[i++]; }
            byte[] o = new byte[len]; Array.Copy(d, i, o, 0, len); i += len; return o;
        }
        static void Place(byte[] src, byte[] dst, int off, int n) {
            int s = 0; while (s < src.Length - 1 && src[s] == 0) s++;
            int len = src.Length - s;
            if (len > n) { s = src.Length - n; len = n; }
            Array.Copy(src, s, dst, off + (n - len), len);
        }
    }

    /// 授权码输入窗 (西中双语; 展示本机机器码 SN → 粘贴注册码 → 校验 → 一码一机)。
    public sealed class RegForm : Form {
        readonly TextBox _sn = new TextBox(), _code = new TextBox();
        readonly Label _msg = new Label();
        /// <summary>
        /// Without a trial count, a non-expired form shows the plain header and a Close button
        /// instead of continue-trial.
        /// </summary>
        public RegForm(bool expired) : this(expired, 0) {}
        public RegForm(bool expired, int trialLeft) {
            Text = "Gartelor Precio · Registro (注册)"; Width = 580; Height = 350;
            StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; TopMost = true;
            BackColor = Color.FromArgb(245, 247, 250); Font = new Font("Segoe UI", 10F);
            var head = new Label { Text = expired ? "Prueba terminada - ingrese el código de registro (试用已结束，请输入注册码)" : "Registro / 注册 (一码一机)" }; head.SetBounds(20, 16, 530, 24);
            head.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold); head.ForeColor = Color.FromArgb(180, 30, 40);
            var lblSn = new Label { Text = "Código de máquina (本机机器码)" }; lblSn.SetBounds(20, 52, 400, 20);
            // Shows the same normalised machine code that Verify and the server use; it is
            // read-only so it can only be copied.
            _sn.SetBounds(20, 72, 420, 28); _sn.ReadOnly = true; _sn.Text = Lic.MachineCode(); _sn.Font = new Font("Consolas", 10F);
            var copy = new Button { Text = "Copiar (复制)" }; copy.SetBounds(450, 71, 100, 29);
            copy.Click += delegate { try { Clipboard.SetText(_sn.Text); _msg.Text = "Copiado (已复制)"; } catch {} };
            var lblCode = new Label { Text = "Código de registro (注册码)" }; lblCode.SetBounds(20, 112, 500, 20);
            _code.SetBounds(20, 134, 530, 60); _code.Multiline = true; _code.ScrollBars = ScrollBars.Vertical; _code.Font = new Font("Consolas", 9F);
            _msg.SetBounds(20, 204, 530, 22); _msg.ForeColor = Color.FromArgb(90, 100, 115);
            var online = new Button { Text = "En línea (在线激活)" }; online.SetBounds(20, 240, 150, 40); online.Click += delegate { Online(); };
            var apply = new Button { Text = "Activar (激活)" }; apply.SetBounds(180, 240, 140, 40); apply.Click += delegate { Apply(); };
            var bExit = new Button { Text = expired ? "Salir (退出)" : "Cerrar (关闭)" }; bExit.SetBounds(350, 240, 200, 40);
            // When the button carries DialogResult.Ignore, WinForms closes the form with that
            // result itself; otherwise the handler closes it as Cancel. As CancelButton, the
            // button also handles Escape.
            bExit.Click += delegate { if (bExit.DialogResult != DialogResult.Ignore) { DialogResult = DialogResult.Cancel; Close(); } };
            if (!expired && trialLeft > 0) {
                head.Text = "Sin registro - prueba: " + trialLeft + " días (未注册, 试用剩 " + trialLeft + " 天)";
                bExit.Text = "Continuar prueba (继续试用)"; bExit.DialogResult = DialogResult.Ignore;
            }
            Controls.AddRange(new Control[] { head, lblSn, _sn, copy, lblCode, _code, _msg, online, apply, bExit });
            AcceptButton = apply; CancelButton = bExit;
        }
        /// <summary>
        /// Setting DialogResult to OK ends the modal dialog and returns control to Ensure, which
        /// then checks the cache.
        /// </summary>
        void Ok(string m) { _msg.ForeColor = Color.FromArgb(20, 130, 60); _msg.Text = m; MessageBox.Show(this, "Registro exitoso (注册成功)", "Gartelor Precio", MessageBoxButtons.OK, MessageBoxIcon.Information); DialogResult = DialogResult.OK; Close(); }
        void Bad(string m) { _msg.ForeColor = Color.FromArgb(190, 40, 40); _msg.Text = m; }
        /// <summary>
        /// Saves only after local verification succeeds, checking against a freshly computed
        /// machine code rather than the text in the box.
        /// </summary>
        void Apply() { string exp, err, t = _code.Text.Trim(); if (Lic.Verify(t, Lic.MachineCode(), out exp, out err)) { Lic.Save(t); Ok("OK"); } else Bad("Código inválido (无效注册码): " + err); }
        void Online() {
            _msg.ForeColor = Color.FromArgb(90, 100, 115); _msg.Text = "...";
            // Repaints the status before the network call, which runs synchronously on the UI
            // thread and blocks the form until it returns.
            _msg.Refresh();
            string tk, exp, err;
            // An OK reply whose token fails verification falls through to the last branch and is
            // shown as an unexpected response.
            string rr = Lic.PollActiv(out tk);
            if (rr == "OK" && Lic.Verify(tk, Lic.MachineCode(), out exp, out err)) { Lic.Save(tk); Ok("OK"); }
            else if (rr == "WAIT") { _msg.ForeColor = Color.FromArgb(90,100,115); _msg.Text = "Enviado, esperando aprobación (已提交，等待开通)"; }
            else if (rr == "REVOKE") Bad("Máquina desactivada (已停用)");
            else if (rr.StartsWith("ERR:")) Bad("Sin conexión al servidor de activación, revise internet (连不上激活服务器, 请检查外网) - " + rr.Substring(4));
            else Bad("Respuesta inesperada (激活服务器返回异常): " + rr);
        }
    }
}
