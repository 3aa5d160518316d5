/*
 * Holds the local settings for the price-check display and the Item record that catalog rows are
 * parsed into. Load starts from the field defaults and then overlays key=value lines from the ini
 * in the given directory. Save writes the current values back in the same format, so a saved file
 * reloads to equivalent settings. Two keys set static Lic values instead of fields on the returned
 * object.
 */
using System;
using System.IO;
using System.Text;
using System.Globalization;

namespace PritaRex
{
    public sealed class AppCfg
    {
        public string Dir = ".";
        public string Tienda = "MI TIENDA";
        public string Subtitle = "Consulta de Precio";
        public string Slogan = "EL MEJOR PRECIO PARA TI";
        /// <summary>
        /// After Load this holds only 1.0 or 0.85, because accepted values pass through SnapScale.
        /// </summary>
        public double FontScale = 1.0;          // 1.0 / 0.85
        public string WkWeb = "http://127.0.0.1:81";
        public string Token = "MI TIENDA";
        /// <summary>
        /// Load always copies Token into this. Data reads TokenRo ?? Token, so a null here falls
        /// back to Token.
        /// </summary>
        public string TokenRo; // token used for catalog, price and photo queries
        public string LogoPath = "";
        /// <summary>
        /// The threshold is 0.93. For example, 0.9 snaps to 0.85, while 0.95 and 1.4 both snap to
        /// 1.0.
        /// </summary>
        public static double SnapScale(double v) { return v >= 0.93 ? 1.0 : 0.85; }
        public bool DualPrice = true;           // show both store prices A/B (or single)
        public bool AutoStart;

        public string IniPath { get { return Path.Combine(Dir, "welnovio.ini"); } }

        public string BaseUrl()
        {
            string s = (WkWeb ?? "").Trim().TrimEnd('/');
            return s.Length == 0 ? "http://127.0.0.1:81" : s;
        }

        public static AppCfg Load(string dir)
        {
            AppCfg c = new AppCfg();
            c.Dir = dir;
            try
            {
                // With no file, the defaults stay. A read error is swallowed by the empty catch,
                // which keeps whatever keys were already applied.
                if (File.Exists(c.IniPath))
                {
                    foreach (string raw in File.ReadAllLines(c.IniPath, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        // Lines starting with # or ; are comments. Lines with no '=' or a leading
                        // '=' are skipped.
                        if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                        int p = line.IndexOf('=');
                        if (p <= 0) continue;
                        // Keys are matched case-insensitively and unknown keys are ignored. If a
                        // key repeats, the last occurrence wins.
                        string k = line.Substring(0, p).Trim().ToLowerInvariant();
                        string v = line.Substring(p + 1).Trim();
                        switch (k)
                        {
                            case "tienda": c.Tienda = v; break;
                            case "subtitle": c.Subtitle = v; break;
                            case "slogan": c.Slogan = v; break;
                            case "fontscale":
                            {
                                double d;
                                // The value is parsed with the invariant culture, so "0,9" fails
                                // and keeps the current scale. Only values strictly between 0.3
                                // and 3.0 are accepted.
                                if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                                    && d > 0.3 && d < 3.0) c.FontScale = SnapScale(d);
                                break;
                            }
                            // "server" is an alias for "wkweb" and writes the same field.
                            case "server":
                            case "wkweb": c.WkWeb = v; break;
                            case "token": c.Token = v; break;
                            case "logo": c.LogoPath = v; break;
                            case "autostart": c.AutoStart = (v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase)); break;
                            // Any value except "0" enables the gate, including an empty one.
                            case "gate": Lic.GateEnabled = (v.Trim() != "0"); break;
                            case "activ_url": if (v.Trim().Length > 0) { Lic.ActivUrl = v.Trim(); } break;
                            // "1", "single" or "unico" select single-price mode. Anything else,
                            // including the "dual" that Save writes, keeps DualPrice true.
                            case "pricemode": c.DualPrice = !(v == "1" || v.Equals("single", StringComparison.OrdinalIgnoreCase) || v.Equals("unico", StringComparison.OrdinalIgnoreCase)); break;
                        }
                    }
                }
            }
            catch { }
            // queries use the configured token
            c.TokenRo = c.Token;
            return c;
        }

        /// <summary>
        /// Writes every setting except gate. wkweb goes through BaseUrl, so an empty address is
        /// saved as the default. The file is UTF-8 without a BOM. Returns false instead of throwing
        /// on any failure.
        /// </summary>
        public bool Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# Gartelor Precio (Win7) - ajustes locales");
                sb.AppendLine("tienda=" + Tienda);
                sb.AppendLine("subtitle=" + Subtitle);
                sb.AppendLine("slogan=" + Slogan);
                sb.AppendLine("fontscale=" + FontScale.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("wkweb=" + BaseUrl());
                sb.AppendLine("token=" + Token);
                sb.AppendLine("activ_url=" + Lic.ActivUrl);
                sb.AppendLine("logo=" + LogoPath);
                sb.AppendLine("autostart=" + (AutoStart ? "1" : "0"));
                sb.AppendLine("pricemode=" + (DualPrice ? "dual" : "single"));
                File.WriteAllText(IniPath, sb.ToString(), new UTF8Encoding(false));
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// One catalog row, filled by Data.ParseTsv from tab-separated columns. TieneFoto is derived
    /// from DibujoId, and Clase is never set by that parser.
    /// </summary>
    public sealed class Item
    {
        public string Id = "";
        public string Barra = "";
        public string NombreES = "";
        public string NombreCN = "";
        public string Clase = "";
        public decimal Detalle;
        public decimal Mayor;         // unit price when wholesale qty is reached
        public bool TieneFoto;
        public string DibujoId = "";
        public decimal MayoreoQty;    // wholesale min quantity (0=none)
        public string Unidad = "";    // 個/盒/只.../瓶
    }
}
