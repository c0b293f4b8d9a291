using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SyteRel
{
    // Lo que depende de Windows (ppp, barra de título oscura) y las capturas de --vista.
    internal static class Sistema
    {
        public static string NombreApp = "";

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int atributo, ref int valor, int tamaño);

        /// <summary>
        /// Where user32 does not exist (Mono) the process simply stays as it is. The scale is then
        /// read from the screen's DPI either way.
        /// </summary>
        public static void PrepararDpi()
        {
            try { SetProcessDPIAware(); } catch { }
            try
            {
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                    Estilo.Escala = g.DpiX / 96f;
            }
            catch { }
        }

        /// <summary>
        /// Attribute 20 is DWMWA_USE_IMMERSIVE_DARK_MODE on Windows 10 and 11. Without dwmapi
        /// nothing changes.
        /// </summary>
        public static void BarraOscura(Form f)
        {
            try { int si = 1; DwmSetWindowAttribute(f.Handle, 20, ref si, 4); } catch { }
        }

        // --vista <estado|todos> <png|carpeta> [escala]: la escala es el cuarto argumento.
        public static void EscalaDeArgumentos(string[] args)
        {
            float escala;
            if (args.Length > 3 && float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out escala))
                Estilo.Escala = escala;
        }

        /// <summary>
        /// Paints the client area through pintar, then each visible child control on top at its
        /// place. Each child is drawn into its own bitmap first, so its painting starts at 0,0.
        /// </summary>
        public static void Capturar(Control f, Action<Graphics> pintar, string png)
        {
            using (Bitmap bm = new Bitmap(f.ClientSize.Width, f.ClientSize.Height))
            {
                using (Graphics g = Graphics.FromImage(bm))
                {
                    pintar(g);
                    foreach (Control c in f.Controls)
                    {
                        if (!c.Visible) continue;
                        using (Bitmap hijo = new Bitmap(c.Width, c.Height))
                        {
                            c.DrawToBitmap(hijo, new Rectangle(0, 0, c.Width, c.Height));
                            g.DrawImage(hijo, c.Location);
                        }
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(png)));
                bm.Save(png, ImageFormat.Png);
            }
        }
    }
}
