/*
 * Drives the updater end to end against a fake device: each test gets a fresh copy of
 * stubs/aparato, a stub adb found first on PATH, and calls into the program's own entry point or
 * its Nucleo, Info, Casilla and Sistema types. The constructor sets up process-wide environment
 * variables before every test, and the helpers Enchufar and Tarjeta then act on that same copied
 * device directory. Tests check exit codes, log text, files left on the fake SD card or in the
 * backup folder, and screenshots written to temporary folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The tests share the environment (PATH, the device's state) and the program's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyteRel.Pruebas
{
    public class Pruebas
    {
        /// <summary>
        /// Four levels up from the test binary folder is taken as the repository root, so stubs/
        /// must sit there.
        /// </summary>
        static readonly string Repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        static readonly string Stubs = Path.Combine(Repo, "stubs");
        const string Chip = "507c1c550c4428000000000000000000";
        string estado;

        // Cada prueba con el adb de stubs/ y una copia nueva del aparato de muestra.
        public Pruebas()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            // xUnit builds a new instance per test, so the StartsWith check keeps the stubs folder
            // from being prepended again on every test.
            if (!path.StartsWith(Stubs)) Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + path);
            estado = Temporal();
            foreach (string f in Directory.GetFiles(Path.Combine(Stubs, "aparato"), "*", SearchOption.AllDirectories))
            {
                // The substring keeps the leading separator of the relative part: for example
                // Stubs/aparato/sd/beldera/version.txt becomes estado/sd/beldera/version.txt.
                string destino = estado + f.Substring(Path.Combine(Stubs, "aparato").Length);
                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                File.Copy(f, destino);
            }
            Environment.SetEnvironmentVariable("BELDERA_APARATO", estado);
            // A second fresh directory, so nothing written under XDG_DATA_HOME carries over from
            // one test to the next.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temporal());
        }

        static string Temporal()
        {
            string d = Path.Combine(Path.GetTempPath(), "melrotia_prueba_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static int Main(params string[] args)
        {
            // The program's Main is non-public, so it is reached by reflection and its return
            // value is unboxed as the exit code.
            return (int)typeof(ProgramaUpdater).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args });
        }

        void Enchufar(bool si)
        {
            string marca = Path.Combine(estado, "enchufado");
            // The device counts as plugged in only while the marker file exists; File.Delete does
            // not throw when it is already gone.
            if (si) File.WriteAllText(marca, ""); else File.Delete(marca);
        }

        string Tarjeta(string ruta) { return Path.Combine(estado, "sd", "beldera", ruta); }

        [Fact]
        public void VistaEscribeLasCapturas()
        {
            string dir = Temporal();
            // Without an output path the screenshot mode exits with 1; with a file or a folder it
            // exits with 0.
            Assert.Equal(1, Main("--vista", "actualizacion"));
            Assert.Equal(0, Main("--vista", "actualizacion", Path.Combine(dir, "una.png")));
            Assert.Equal(0, Main("--vista", "todos", dir));
            Assert.Equal(VentanaUpdater.Estados.Length + 1, Directory.GetFiles(dir, "*.png").Length);
            using (System.Drawing.Image i = System.Drawing.Image.FromFile(Path.Combine(dir, "updater_dialogo_restaurar.png")))
                Assert.True(i.Width > 0);
        }

        [Fact]
        public void ComprobarInformaDelAparato()
        {
            Assert.Equal(0, Main("--comprobar"));
            string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updater_ultimo.log"));
            Assert.Contains("NO es un Beldera PRO original registrado", log);
            Assert.Contains("Actualización disponible: Beldera PRO", log);
            Enchufar(false);
            // With the marker removed no device is found and --comprobar exits with 2.
            Assert.Equal(2, Main("--comprobar"));
        }

        [Fact]
        public void BuscarActualizacionDescargaElKitNuevo()
        {
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            // Binding to port 0 and stopping at once yields a port that was free just now for the
            // python server to take.
            libre.Stop();
            using (Process servidor = Process.Start(new ProcessStartInfo("python3", "-m http.server " + puerto + " --bind 127.0.0.1 -d " + Path.Combine(Stubs, "servidor")) { UseShellExecute = false, RedirectStandardError = true }))
            {
                try
                {
                    string url = "http://127.0.0.1:" + puerto + "/";
                    for (int i = 0; i < 50; i++)
                        try { new WebClient().DownloadString(url + "version.txt"); break; } catch { System.Threading.Thread.Sleep(100); }
                    Nucleo n = new Nucleo(true);
                    string kit = n.Kit;
                    n.Version["servidor"] = url;
                    Assert.StartsWith("Descargado", n.BuscarActualizacion());
                    Assert.Equal("1.2.30", n.V("beldera_pro"));
                    Assert.True(File.Exists(Path.Combine(n.Kit, "sd", "beldera", "bd.bin")));
                    // A successful download replaces Kit with a new folder, which BorrarTemporal
                    // then removes.
                    Assert.NotEqual(kit, n.Kit);
                    n.BorrarTemporal();
                    Assert.False(Directory.Exists(n.Kit));

                    Nucleo sin = new Nucleo(true);
                    // Port 1 on loopback refuses the connection, so the check fails and Kit and
                    // the known version stay as before.
                    sin.Version["servidor"] = "http://127.0.0.1:1/";
                    Assert.StartsWith("Sin conexión", sin.BuscarActualizacion());
                    Assert.Equal(kit, sin.Kit);
                    Assert.Equal("1.2.27", sin.V("beldera_pro"));
                }
                finally { servidor.Kill(); }
            }
        }

        [Fact]
        public void LeerAparatoDaSusDatos()
        {
            Nucleo n = new Nucleo(true);
            Info a = n.LeerAparato();
            Assert.Equal(new[] { Chip, "20261012", "rx85st", "si", "si", "si", "vfat", "15558144", "1.2.9", "no" },
                         new[] { a.Chip, a.Version, a.Hardware, a.Root, a.Beldera, a.Gps, a.Sd, a.SdTotal, a.Instalada, a.Legal });
            // Free space is only checked to be below the total, since the copy's real content
            // decides it.
            Assert.True(long.Parse(a.SdLibre) < 15558144);
            Enchufar(false);
            Assert.Null(n.LeerAparato());
        }

        [Fact]
        public void FlashearInstalaConCopiaYApaga()
        {
            Nucleo n = new Nucleo(true);
            List<int> pasos = new List<int>();
            n.AlPaso = (p, t) => pasos.Add(p);
            n.Flashear(n.LeerAparato(), true);
            // AlPaso is called once per step, in order 1 to 5; the device is off afterwards, hence
            // the null read and the new Enchufar(true).
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, pasos);
            Assert.Null(n.LeerAparato());
            Enchufar(true);
            Info a = n.LeerAparato();
            Assert.Equal("1.2.27", a.Instalada);
            Assert.Equal(0, n.Comprobar(a));
            // Single() requires exactly one backup folder named after the chip, holding the
            // pre-flash files with version 1.2.9.
            string copia = Directory.GetDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelroTia", "copias"), Chip + "_*").Single();
            Assert.Contains("beldera_pro=1.2.9", File.ReadAllText(Path.Combine(copia, "beldera", "version.txt")));
            Assert.True(File.Exists(Path.Combine(copia, "beldera", "radares.bin")));
        }

        [Fact]
        public void ModoLegalSeMantieneYReactivarLoRestaura()
        {
            File.Delete(Tarjeta("radares.bin"));
            // Legal mode is set up by removing radares.bin and leaving a modo_legal marker on the
            // card.
            File.WriteAllText(Tarjeta("modo_legal"), "");
            Nucleo n = new Nucleo(true);
            n.Flashear(n.LeerAparato(), false);
            Enchufar(true);
            Info a = n.LeerAparato();
            Assert.Equal("si", a.Legal);
            Assert.False(File.Exists(Tarjeta("radares.bin")));
            Assert.Equal(0, n.Comprobar(a));

            // Reactivar is turned off again after use because it is state on this Nucleo that
            // would change its later flashes.
            n.Reactivar = true;
            n.Flashear(a, false);
            Enchufar(true);
            n.Reactivar = false;
            a = n.LeerAparato();
            Assert.Equal("no", a.Legal);
            Assert.True(File.Exists(Tarjeta("radares.bin")));
            Assert.Equal(0, n.Comprobar(a));
        }

        [Fact]
        public void CasillaPintaSuMarca()
        {
            string dir = Temporal();
            // The form sits far off-screen so it can be shown and captured without appearing to
            // the user.
            using (Form f = new Form { ClientSize = new System.Drawing.Size(240, 40), StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-20000, -20000) })
            {
                Casilla c = new Casilla("Hacer una copia") { Width = 220 };
                f.Controls.Add(c);
                f.Show();
                Sistema.Capturar(f, g => g.Clear(Estilo.Tarjeta), Path.Combine(dir, "no.png"));
                c.Checked = true;
                Sistema.Capturar(f, g => g.Clear(Estilo.Tarjeta), Path.Combine(dir, "si.png"));
            }
            // The capture must change once the box is checked; the bytes are compared, not the
            // pixels.
            Assert.NotEqual(File.ReadAllBytes(Path.Combine(dir, "no.png")), File.ReadAllBytes(Path.Combine(dir, "si.png")));
        }

        [Fact]
        public void CompararVersionPorNumeros()
        {
            // Versions compare by number per part: 9 is below 27 even though "9" sorts after "27"
            // as text.
            Assert.True(Nucleo.CompararVersion("1.2.9", "1.2.27") < 0);
            Assert.True(Nucleo.CompararVersion("1.3.0", "1.2.27") > 0);
            Assert.Equal(0, Nucleo.CompararVersion("1.2.27", "1.2.27"));
            // An empty version ranks below any real one and equals another empty one.
            Assert.True(Nucleo.CompararVersion("", "0.0.1") < 0);
            Assert.Equal(0, Nucleo.CompararVersion("", ""));
        }

        [Fact]
        public void RequisitosYOriginal()
        {
            Nucleo n = new Nucleo(true);
            Assert.StartsWith("falta la tarjeta", n.Requisitos(new Info { Sd = "no" }));
            Assert.Null(n.Requisitos(new Info { Sd = "vfat" }));
            Assert.False(n.Original(new Info { Chip = Chip }));
        }

        [Fact]
        public void ResumenSegunCliente()
        {
            Info a = new Info { Chip = "c1", Version = "20261012", Hardware = "rx85st", Sd = "vfat", SdTotal = "x", SdLibre = "1048576", Legal = "si" };
            Info.Cliente = false;
            // A SdLibre of 1048576 is shown as 1.0 GB, one unit of 1048576, and the unreadable
            // SdTotal "x" as "?".
            Assert.Equal("chip c1 · firmware 20261012 (rx85st) · SD vfat, 1.0 GB libres de ? · MODO LEGAL (solo GPS)", a.Resumen());
            Info.Cliente = true;
            a.Sd = "no";
            // With Cliente true and no card, the SD part collapses to "sin SD"; Cliente is static,
            // which is one reason the tests do not run in parallel.
            Assert.Equal("chip c1 · sin SD · MODO LEGAL (solo GPS)", a.Resumen());
        }
    }
}
