using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SyteRel
{
    /// <summary>
    /// Exit codes: 0 for success, 1 for an error, 2 when --comprobar finds no device.
    /// </summary>
    internal static class ProgramaUpdater
    {
        [STAThread]
        private static int Main(string[] args)
        {
            Sistema.NombreApp = "MelroTia";
            // Runs before any window or text measurement is made.
            Sistema.PrepararDpi();
            // --vista only counts as the first argument. It returns before any Nucleo is created.
            if (args.Length > 0 && args[0] == "--vista")
                return VentanaUpdater.Vistas(args);

            // The finally closes adb and removes temporary files on every path, including the
            // early returns below.
            Nucleo n = new Nucleo(true);
            try
            {
                if (args.Contains("--comprobar"))
                {
                    // Each --comprobar run overwrites this log beside the executable.
                    n.RegistroArchivo = Path.Combine(n.DirExe, "updater_ultimo.log");
                    File.WriteAllText(n.RegistroArchivo, "");
                    try
                    {
                        n.Log(n.BuscarActualizacion());
                        Info a = n.LeerAparato();
                        if (a == null) { n.Log("No hay ningún dispositivo conectado"); return 2; }
                        n.Log(a.Resumen());
                        n.Log(n.Original(a) ? "Beldera PRO original registrado" : "NO es un Beldera PRO original registrado");
                        // A device newer than the bundled version is reported and left alone.
                        // Comprobar is not called and the exit code is 0.
                        if (Nucleo.CompararVersion(a.Instalada, n.V("beldera_pro")) > 0)
                        {
                            n.Log("El dispositivo tiene Beldera PRO " + a.Instalada + ", más nuevo que el de este programa (" + n.V("beldera_pro") + "): no se toca");
                            return 0;
                        }
                        int c = n.Comprobar(a);
                        n.Log(c == 0 ? "Al día: Beldera PRO " + n.V("beldera_pro") : "Actualización disponible: Beldera PRO " + n.V("beldera_pro") + " (" + c + " cambios)");
                        return 0;
                    }
                    catch (Exception e) { n.Log("ERROR: " + e.Message); return 1; }
                }

                // These two calls must come before any window is created.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new VentanaUpdater(n, false));
                return 0;
            }
            finally
            {
                n.CerrarAdb();
                n.BorrarTemporal();
            }
        }
    }

    internal enum Tono { Info, Trabajo, Ok, Aviso, Error }

    internal class VentanaUpdater : Form
    {
        private const string Ayuda = "soporte@ayuda.example";
        private const string TituloRestaurar = "¿Restaurar el detector?";
        private const string TextoRestaurar = "Vuelve a activar el detector de radar y láser. En España y en otros países está prohibido llevar y usar detectores de radar: hazlo solo si vas a usar el dispositivo donde sea legal.";
        private const string TextoEmpezar = "Tardará unos minutos. No desconectes el cable hasta que termine.";

        /// <summary>
        /// Pintar maps paso onto these four names.
        /// </summary>
        private static readonly string[] NombresPasos = new string[] { "Copia de seguridad", "Instalación", "Comprobación", "Reinicio" };
        /// <summary>
        /// State names accepted by --vista. Each needs a case in PonerVista, or a dialog branch in
        /// Vistas. An unmatched name keeps the initial "searching" state.
        /// </summary>
        public static readonly string[] Estados = new string[] {
            "buscando", "conecta", "sin_internet", "comprobando", "actualizacion", "actualizacion_legal", "al_dia", "al_dia_legal",
            "actualizando", "reiniciar", "arrancando", "listo", "antiguo", "no_original", "sin_tarjeta", "error", "faltan_archivos",
            "dialogo_restaurar", "dialogo_empezar" };

        private readonly Nucleo n;
        private readonly bool vista;
        private readonly Boton bActualizar;
        private readonly Boton bRestaurar;
        private readonly System.Windows.Forms.Timer giro;
        private System.Windows.Forms.Timer reloj;

        private Info info;
        private string revisado;
        private bool trabajando;
        private bool sondeando;
        private bool esperandoVuelta;
        private bool restaurando;

        private int paso;
        private RectangleF rIcono;
        private Tono tono = Tono.Trabajo;
        private string titulo = "";
        private string detalle = "";
        private string nota = "";
        private string textoPaso = "";
        private float angulo = 300f;

        public VentanaUpdater(Nucleo nucleo, bool vista)
        {
            n = nucleo;
            this.vista = vista;
            Text = "MelroTia";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Estilo.Fondo;
            ForeColor = Estilo.Texto;
            DoubleBuffered = true;
            Font = Estilo.Letra(15);
            ClientSize = new Size(Estilo.E(720), Estilo.E(426));
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            bActualizar = new Boton("Actualizar", true) { Visible = false, Enabled = false };
            bActualizar.Click += delegate { Instalar(false); };
            bRestaurar = new Boton("Restaurar el detector", false) { Visible = false, Enabled = false };
            bRestaurar.Click += delegate { Instalar(true); };
            Controls.Add(bActualizar);
            Controls.Add(bRestaurar);

            giro = new System.Windows.Forms.Timer { Interval = 33 };
            // One tick every 33 ms adding 8 degrees gives about 240 degrees per second. Only the
            // icon rectangle plus 2 pixels is repainted.
            giro.Tick += delegate { angulo = (angulo + 8) % 360; Invalidate(Rectangle.Inflate(Rectangle.Ceiling(rIcono), 2, 2)); };
            // Runs on the worker thread and hands off to the UI thread. It is dropped before a
            // handle exists, and once trabajando is false, so a late report cannot overwrite the
            // final state.
            n.AlPaso = delegate(int p, string t)
            {
                if (IsHandleCreated)
                    BeginInvoke(new Action(delegate { if (trabajando) Progreso(p); }));
            };

            // If the folder can't be created, RegistroArchivo stays unset and the window still
            // opens.
            if (!vista)
            {
                try
                {
                    string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelroTia");
                    Directory.CreateDirectory(carpeta);
                    n.RegistroArchivo = Path.Combine(carpeta, "updater.log");
                }
                catch { }
            }
            Estado(Tono.Trabajo, "Buscando actualizaciones", "Un momento...");
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Sistema.BarraOscura(this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Preview mode never searches, polls or flashes.
            if (!vista) Arrancar();
        }

        private void Arrancar()
        {
            // Without the kit's version.txt, the error is shown and no polling timer is created.
            if (n.Kit == null || !File.Exists(Path.Combine(n.Kit, "version.txt")))
            {
                FaltanArchivos();
                return;
            }
            reloj = new System.Windows.Forms.Timer { Interval = 2000 };
            reloj.Tick += Sondear;
            // The polling timer starts only after the update lookup returns, so Sondear never
            // overlaps it.
            Task.Factory.StartNew(delegate
            {
                string texto = n.BuscarActualizacion();
                BeginInvoke(new Action(delegate
                {
                    n.Log(texto);
                    // This depends on BuscarActualizacion's message starting with this exact text.
                    if (texto.StartsWith("Sin conexión"))
                        SinInternet();
                    EsperarDispositivo();
                    reloj.Start();
                }));
            });
        }

        private void Estado(Tono t, string tit, string det)
        {
            tono = t;
            titulo = tit;
            detalle = det;
            // The spinner runs only for the working tone, and never in preview mode, where one
            // still frame is captured.
            giro.Enabled = t == Tono.Trabajo && !vista;
            AccessibleDescription = tit + ". " + det;
            Invalidate();
        }

        private void FaltanArchivos()
        {
            Estado(Tono.Error, "Faltan archivos del programa", "Vuelve a descargar MelroTia desde la web de Beldera.");
        }

        private void SinInternet()
        {
            nota = "Sin internet: se usa la versión que trae el programa.";
        }

        private void EsperarDispositivo()
        {
            Estado(Tono.Info, "Conecta tu Beldera PRO", "Con un cable USB-C de datos (no uno solo de carga) y con la tarjeta de memoria puesta. Lo detectará solo.");
        }

        private void Comprobando()
        {
            Estado(Tono.Trabajo, "Comprobando tu Beldera PRO", "Un momento: se mira que sea original y si está al día.");
        }

        private void Botones(bool actualizar, bool restaurar)
        {
            bActualizar.Visible = bActualizar.Enabled = actualizar;
            bRestaurar.Visible = bRestaurar.Enabled = restaurar;
            // Buttons are placed left to right. The restore button moves right when the update
            // button is shown. Only the update button answers Enter.
            Point sitio = Estilo.SitioBotones(RTarjeta());
            int x = sitio.X, y = sitio.Y;
            if (actualizar)
            {
                bActualizar.Bounds = new Rectangle(x, y, bActualizar.AnchoIdeal(), Estilo.E(48));
                x = bActualizar.Right + Estilo.E(12);
            }
            if (restaurar)
                bRestaurar.Bounds = new Rectangle(x, y, bRestaurar.AnchoIdeal(), Estilo.E(48));
            AcceptButton = actualizar ? bActualizar : null;
        }

        private void Progreso(int p)
        {
            paso = p;
            // p at most 1 is backup, 2–3 install, 4 check, anything higher reboot.
            textoPaso = p <= 1 ? "Haciendo una copia de seguridad del dispositivo..." :
                        p <= 3 ? (restaurando ? "Restaurando el detector..." : "Instalando la actualización...") :
                        p == 4 ? "Comprobando la instalación..." : "Reiniciando el dispositivo...";
            Invalidate();
        }

        private string Novedades()
        {
            try
            {
                string arch = Path.Combine(n.Kit, "sd", "beldera", "bd.bin");
                using (FileStream f = File.OpenRead(arch))
                {
                    // A file shorter than the 28-byte header gives no suffix.
                    byte[] cab = new byte[28];
                    if (f.Read(cab, 0, 28) < 28) return "";
                    string v = BitConverter.ToUInt32(cab, 24).ToString();
                    // An eight-digit value is read as year, month, day and shown as
                    // day-month-year; 12345678 gives "78-56-1234". Any other length, or any
                    // failure, gives an empty string.
                    return v.Length == 8 ? ", con la Beldera DB del " + v.Substring(6, 2) + "-" + v.Substring(4, 2) + "-" + v.Substring(0, 4) : "";
                }
            }
            catch { return ""; }
        }

        // Pone en mayúscula la primera letra del texto del aparato y lo termina en punto.
        private static string Frase(string s)
        {
            // Null becomes empty and empty stays empty. "falta algo" becomes "Falta algo.".
            s = (s ?? "").Trim();
            if (s == "") return s;
            s = char.ToUpper(s[0]) + s.Substring(1);
            return s.EndsWith(".") ? s : s + ".";
        }

        private void Sondear(object s, EventArgs e)
        {
            // Skips the tick during an install or while a poll is still running. sondeando is
            // cleared only on the UI thread, so at most one poll runs at a time.
            if (trabajando || sondeando) return;
            sondeando = true;
            Task.Factory.StartNew(delegate
            {
                Info a = null;
                string error = null;
                bool original = false;
                int cambios = -1;
                try
                {
                    a = n.LeerAparato();
                    // The full check runs only for a chip not yet checked, and never while waiting
                    // for the reboot. cambios stays -1 when not computed.
                    if (a != null && !esperandoVuelta && a.Chip != revisado)
                    {
                        // paso 6 is the finished screen. It is left in place instead of switching
                        // to "checking".
                        BeginInvoke(new Action(delegate { if (!trabajando && paso != 6) { Botones(false, false); Comprobando(); } }));
                        error = n.Requisitos(a);
                        if (error == null)
                        {
                            original = n.Original(a);
                            if (original)
                            {
                                // Trabajando sets Reactivar for a restore. It is cleared here
                                // before Comprobar runs.
                                n.Reactivar = false;
                                cambios = n.Comprobar(a);
                            }
                        }
                    }
                }
                catch (Exception ex) { error = ex.Message; }
                BeginInvoke(new Action(delegate { sondeando = false; Mostrar(a, error, original, cambios); }));
            });
        }

        private void Mostrar(Info a, string error, bool original, int cambios)
        {
            // Poll results that arrive during an install are ignored.
            if (trabajando) return;
            if (a == null)
            {
                info = null;
                // Clearing revisado makes a reconnected device, even the same one, get checked
                // again.
                revisado = null;
                if (!esperandoVuelta) { paso = 0; textoPaso = ""; }
                Botones(false, false);
                if (esperandoVuelta)
                    Estado(Tono.Info, "Desenchufa y vuelve a enchufar", "Desenchufa el cable del Beldera PRO y vuelve a enchufarlo para terminar.");
                else
                    EsperarDispositivo();
                return;
            }
            if (esperandoVuelta)
            {
                // After flashing, the run counts as finished only when the device reports Gps
                // "si". Until then it shows as booting.
                if (a.Gps == "si")
                {
                    esperandoVuelta = false;
                    revisado = null;
                    paso = 6;
                    textoPaso = "Terminado";
                    Estado(Tono.Ok, "Listo", "Tu Beldera PRO está actualizado y funcionando. Ya puedes desconectarlo.");
                }
                else
                    Estado(Tono.Trabajo, "Arrancando tu Beldera PRO", "Un momento...");
                return;
            }
            // A chip already shown is not checked or redrawn again.
            if (a.Chip == revisado) return;
            info = a;
            revisado = a.Chip;
            // Keeps the finished progress bar when the device is rechecked after an update.
            if (textoPaso != "Terminado") { paso = 0; textoPaso = ""; }
            Botones(false, false);
            if (error != null)
            {
                Estado(Tono.Error, "No se puede actualizar", Frase(error));
                return;
            }
            if (!original)
            {
                Estado(Tono.Error, "No es un Beldera PRO original", "Este dispositivo no es un Beldera PRO original registrado. Escríbenos a " + Ayuda + ".");
                return;
            }
            // A device newer than the bundled version gets no buttons.
            if (Nucleo.CompararVersion(a.Instalada, n.V("beldera_pro")) > 0)
            {
                Estado(Tono.Info, "Descarga el MelroTia más reciente",
                    "Tu Beldera PRO tiene la versión " + a.Instalada + ", más nueva que la de este programa (" + n.V("beldera_pro") + "). Descarga el último MelroTia desde la web de Beldera.");
                return;
            }
            // Restore is offered only in legal mode. Update is offered only when cambios is above
            // 0.
            bool legal = a.Legal == "si";
            if (cambios > 0)
            {
                Estado(Tono.Info, "Hay una actualización", "Beldera PRO " + n.V("beldera_pro") + Novedades() + "." + (legal ? " El detector está borrado (modo legal) y seguirá borrado." : ""));
                Botones(true, legal);
            }
            else
            {
                Estado(Tono.Ok, "Tu Beldera PRO está al día", "Tiene Beldera PRO " + n.V("beldera_pro") + Novedades() + "." + (legal ? " El detector está borrado (modo legal)." : ""));
                Botones(false, legal);
            }
        }

        private void Instalar(bool restaurar)
        {
            Info a = info;
            if (a == null) return;
            // A restore needs two confirmations. Cancelling at either one leaves everything as it
            // was.
            if (restaurar && !Dialogo.Preguntar(this, TituloRestaurar, TextoRestaurar, "Restaurar", "Cancelar", Tono.Aviso)) return;
            if (!Dialogo.Preguntar(this, restaurar ? "Restaurar el detector" : "Actualizar tu Beldera PRO",
                                   TextoEmpezar, "Empezar", "Cancelar", Tono.Info)) return;

            // Reactivar is set only when restoring a device in legal mode.
            Trabajando(restaurar && a.Legal == "si");
            Task.Factory.StartNew(delegate
            {
                string error = null;
                // Any exception from Flashear becomes the error passed to Terminar.
                try { n.Flashear(a, true); }
                catch (Exception e) { error = e.Message; n.Log("ERROR: " + error); }
                BeginInvoke(new Action(delegate { Terminar(error); }));
            });
        }

        private void Trabajando(bool reactivar)
        {
            trabajando = true;
            Botones(false, false);
            n.Reactivar = reactivar;
            restaurando = n.Reactivar;
            Estado(Tono.Trabajo, restaurando ? "Restaurando el detector" : "Actualizando", "No desconectes el cable. Tardará unos minutos.");
            Progreso(1);
        }

        private void Terminar(string error)
        {
            trabajando = false;
            if (error == null)
            {
                // Success waits for the device to come back. Mostrar ends the wait when a device
                // reports Gps "si".
                esperandoVuelta = true;
                paso = 5;
                textoPaso = "Esperando a que vuelva a arrancar...";
                Estado(Tono.Info, "Desenchufa y vuelve a enchufar",
                    (restaurando ? "El detector está restaurado." : "La actualización está instalada.") +
                    " Cuando se apague la pantalla del Beldera PRO, desenchufa el cable y vuelve a enchufarlo.");
            }
            else
            {
                // Clearing revisado makes the next poll recheck the device.
                revisado = null;
                paso = 0;
                textoPaso = "";
                Estado(Tono.Error, "No se ha podido completar", "Vuelve a intentarlo. Si sigue fallando, escríbenos a " + Ayuda + ".");
            }
        }

        private RectangleF RTarjeta()
        {
            // Botones places its buttons from this rectangle, so the buttons follow any change to
            // it.
            return new RectangleF(Estilo.F(40), Estilo.F(96), ClientSize.Width - Estilo.F(80), Estilo.F(252));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Pintar(e.Graphics);
        }

        public void Pintar(Graphics g)
        {
            Estilo.Preparar(g);
            g.Clear(Estilo.Fondo);
            float margen = Estilo.F(40);
            float ancho = ClientSize.Width;
            Estilo.Cabecera(g, ancho, "Updater", "Beldera PRO " + n.V("beldera_pro") + " · " + n.V("fecha"));

            RectangleF t = RTarjeta();
            rIcono = Estilo.TarjetaEstado(g, t, tono, angulo, titulo, detalle, paso > 0 || bActualizar.Enabled || bRestaurar.Enabled);
            if (paso > 0 && !bActualizar.Enabled && !bRestaurar.Enabled)
            {
                // paso 6 or more gives 5, past the last of the four steps. The fraction is paso /
                // 5, so paso 4 fills 0.8.
                int num = paso >= 6 ? NombresPasos.Length + 1 : paso <= 1 ? 1 : paso <= 3 ? 2 : paso == 4 ? 3 : 4;
                Estilo.Progreso(g, t, NombresPasos, num, paso >= 6 ? 1 : paso / 5f, textoPaso, false);
            }

            float y = t.Bottom + Estilo.F(22);
            Font letra = Estilo.Letra(14);
            // The note's width leaves 270 on the right: 260 for the help text plus a 10 gap.
            Estilo.Escribir(g, nota, letra, Estilo.Texto2, margen, y, ancho - 2 * margen - Estilo.F(270), StringAlignment.Near);
            Estilo.Escribir(g, "Ayuda: " + Ayuda, letra, Estilo.Texto2, ancho - margen - Estilo.F(260), y, Estilo.F(260), StringAlignment.Far);
        }

        // --vista <estado|todos> <png|carpeta> [escala]
        public static int Vistas(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("MelroTia.exe --vista <estado|todos> <png|carpeta> [escala]");
                return 1;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Sistema.EscalaDeArgumentos(args);
            bool todas = args[1] == "todos";
            // A scale of 1.5 adds "_150" to the file name. A scale within 0.01 of 1 adds nothing.
            string sufijo = Math.Abs(Estilo.Escala - 1) < 0.01 ? "" : "_" + (int)Math.Round(Estilo.Escala * 100);

            foreach (string estado in todas ? Estados : new string[] { args[1] })
            {
                string png = todas ? Path.Combine(args[2], "updater_" + estado + sufijo + ".png") : args[2];
                if (estado == "dialogo_restaurar")
                    Dialogo.Capturar(TituloRestaurar, TextoRestaurar, "Restaurar", "Cancelar", Tono.Aviso, png);
                else if (estado == "dialogo_empezar")
                    Dialogo.Capturar("Actualizar tu Beldera PRO", TextoEmpezar, "Empezar", "Cancelar", Tono.Info, png);
                else
                {
                    // A new Nucleo for each capture stops state from carrying over between images.
                    Nucleo n = new Nucleo(true);
                    Muestra(n);
                    using (VentanaUpdater f = new VentanaUpdater(n, true))
                    {
                        f.StartPosition = FormStartPosition.Manual;
                        f.Location = new Point(-20000, -20000);
                        f.ShowInTaskbar = false;
                        f.Show();
                        f.PonerVista(estado);
                        Application.DoEvents();
                        Sistema.Capturar(f, f.Pintar, png);
                    }
                }
            }
            return 0;
        }

        private static void Muestra(Nucleo n)
        {
            // Fills versions only when none are known ("?"). Lines without '=', or starting with
            // it, are skipped. A repeated key keeps its last value.
            if (n.V("beldera_pro") != "?") return;
            string kit = Path.GetFullPath(Path.Combine(n.DirExe, "..", "kit_beldera_pro"));
            if (File.Exists(Path.Combine(kit, "version.txt")))
            {
                n.Kit = kit;
                foreach (string l in File.ReadAllLines(Path.Combine(kit, "version.txt")))
                {
                    int i = l.IndexOf('=');
                    if (i > 0) n.Version[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
                }
            }
            else
            {
                // Fixed sample values, used when the kit folder is missing.
                n.Version["beldera_pro"] = "1.2.27";
                n.Version["fecha"] = "10-11-2026";
            }
        }

        /// <summary>
        /// Drives the real state methods with a sample device, so previews follow the same code
        /// paths.
        /// </summary>
        private void PonerVista(string estado)
        {
            Info a = new Info
            {
                Root = "si", Version = "20261012", Hardware = "rx85st",
                Chip = "507c1c550c4428000000000000000000",
                Beldera = "si", Gps = "si", Sd = "vfat", SdTotal = "15558144", SdLibre = "14100000",
                Legal = "no", Instalada = n.V("beldera_pro")
            };
            switch (estado)
            {
                case "buscando": Estado(Tono.Trabajo, "Buscando actualizaciones", "Un momento..."); break;
                case "conecta": EsperarDispositivo(); break;
                case "sin_internet": SinInternet(); EsperarDispositivo(); break;
                case "comprobando": Comprobando(); break;
                case "actualizacion": Mostrar(a, null, true, 3); break;
                case "actualizacion_legal": a.Legal = "si"; Mostrar(a, null, true, 3); break;
                case "al_dia": Mostrar(a, null, true, 0); break;
                case "al_dia_legal": a.Legal = "si"; Mostrar(a, null, true, 0); break;
                case "actualizando":
                    info = a; Trabajando(false); Progreso(2);
                    break;
                case "reiniciar":
                    info = a; Trabajando(false); Terminar(null);
                    break;
                case "arrancando":
                    esperandoVuelta = true; paso = 5; textoPaso = "Esperando a que vuelva a arrancar...";
                    // Gps "no" keeps the booting message while esperandoVuelta is set.
                    a.Gps = "no"; Mostrar(a, null, true, 0);
                    break;
                case "listo":
                    esperandoVuelta = true; Mostrar(a, null, true, 0);
                    break;
                // This reaches the newer-than-bundled message only if CompararVersion ranks 1.3.0
                // above V("beldera_pro").
                case "antiguo": a.Instalada = "1.3.0"; Mostrar(a, null, true, 0); break;
                case "no_original": Mostrar(a, null, false, -1); break;
                case "sin_tarjeta": Mostrar(a, "falta la tarjeta de memoria. Desenchufa el dispositivo, pon la tarjeta y vuelve a enchufarlo.", false, -1); break;
                case "error":
                    // Terminar shows a fixed message, so the "prueba" text never appears.
                    info = a; Trabajando(false); Progreso(3); Terminar("prueba");
                    break;
                case "faltan_archivos": FaltanArchivos(); break;
            }
        }
    }
}
