using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace SyteRel
{
    // El trabajo de verdad: el kit, la búsqueda de actualizaciones y el aparato por adb.
    internal class Nucleo
    {
        /// <summary>
        /// Where the device mounts its memory card. The kit's sd/ and detector/ folders are copied
        /// below it.
        /// </summary>
        private const string Tarjeta = "/mnt/sdcard";
        private const string VersionAparato = Tarjeta + "/beldera/version.txt";
        /// <summary>
        /// Present on the card while the device is in legal mode, with the detector erased.
        /// </summary>
        private const string MarcaLegal = Tarjeta + "/beldera/modo_legal";

        public string DirExe = AppDomain.CurrentDomain.BaseDirectory;
        public string Kit;
        public Dictionary<string, string> Version = new Dictionary<string, string>();
        public string RegistroArchivo;
        public bool Reactivar;
        /// <summary>
        /// Called with each step of Flashear (1 backup, 2–3 install, 4 check, 5 power off).
        /// </summary>
        public Action<int, string> AlPaso;

        private string temporal;
        private bool adbUsado;
        private readonly object cerrojo = new object();

        public Nucleo(bool cliente)
        {
            Info.Cliente = cliente;
            string kit = Path.Combine(DirExe, "kit_beldera_pro");
            if (!Directory.Exists(kit)) return;
            Kit = kit;
            // A kit without version.txt keeps Version empty; Arrancar then reports the missing files.
            if (File.Exists(Path.Combine(kit, "version.txt")))
                Version = LeerVersion(kit);
        }

        public string V(string clave)
        {
            string v;
            return Version.TryGetValue(clave, out v) ? v : "?";
        }

        public void Log(string texto)
        {
            string linea = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texto;
            lock (cerrojo)
            {
                Console.WriteLine(linea);
                if (RegistroArchivo != null) File.AppendAllText(RegistroArchivo, linea + Environment.NewLine);
            }
        }

        // key=value por línea; las líneas sin '=', o que empiezan por él, no cuentan.
        private static Dictionary<string, string> Valores(IEnumerable<string> lineas)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (string l in lineas)
            {
                int i = l.IndexOf('=');
                if (i > 0) d[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
            }
            return d;
        }

        private static Dictionary<string, string> LeerVersion(string kit)
        {
            return Valores(File.ReadAllLines(Path.Combine(kit, "version.txt")));
        }

        /// <summary>
        /// Compares number by number, so 1.2.9 &lt; 1.2.27 &lt; 1.3.0. A part that is not a number
        /// counts as 0, so "" (nothing installed) is below any version.
        /// </summary>
        public static int CompararVersion(string a, string b)
        {
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p, q;
                int.TryParse(i < x.Length ? x[i] : "0", out p);
                int.TryParse(i < y.Length ? y[i] : "0", out q);
                if (p != q) return p.CompareTo(q);
            }
            return 0;
        }

        /// <summary>
        /// Every failure returns a line starting "Sin conexión", which Arrancar looks for, and the
        /// kit in use stays as it was.
        /// </summary>
        public string BuscarActualizacion()
        {
            try
            {
                Uri servidor = new Uri(Version["servidor"]);
                using (WebClient w = new WebClient())
                {
                    string nueva = Valores(w.DownloadString(new Uri(servidor, "version.txt")).Split('\n'))["beldera_pro"];
                    if (CompararVersion(nueva, V("beldera_pro")) <= 0)
                        return "No hay nada más nuevo en el servidor: Beldera PRO " + V("beldera_pro") + " es la última versión";
                    BorrarTemporal();
                    temporal = Path.Combine(Path.GetTempPath(), "MelroTia_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(temporal);
                    string zip = Path.Combine(temporal, "kit_beldera_pro.zip"), kit = Path.Combine(temporal, "kit_beldera_pro");
                    w.DownloadFile(new Uri(servidor, "kit_beldera_pro.zip"), zip);
                    ZipFile.ExtractToDirectory(zip, kit);
                    Version = LeerVersion(kit);
                    Kit = kit;
                    return "Descargado del servidor: Beldera PRO " + V("beldera_pro") + " (" + V("fecha") + ")";
                }
            }
            catch (Exception e)
            {
                return "Sin conexión con el servidor (" + e.Message + "): se usa Beldera PRO " + V("beldera_pro") + ", el que trae el programa";
            }
        }

        public void BorrarTemporal()
        {
            if (temporal != null && Directory.Exists(temporal)) Directory.Delete(temporal, true);
        }

        /// <summary>
        /// adb.exe beside the program when there is one, else adb on PATH. A non-zero exit throws
        /// with what adb said, unless tolerar is set (md5sum and cat of files that may be missing).
        /// </summary>
        private string Adb(string argumentos, bool tolerar = false)
        {
            string exe = Path.Combine(DirExe, "adb.exe");
            ProcessStartInfo psi = new ProcessStartInfo(File.Exists(exe) ? exe : "adb", argumentos)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            adbUsado = true;
            using (Process p = Process.Start(psi))
            {
                Task<string> error = p.StandardError.ReadToEndAsync();
                string salida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0 && !tolerar) throw new Exception("adb " + argumentos + ": " + (error.Result + salida).Trim());
                return salida;
            }
        }

        public void CerrarAdb()
        {
            if (adbUsado) try { Adb("kill-server", true); } catch { }
        }

        public Info LeerAparato()
        {
            if (!Adb("devices").Split('\n').Any(l => l.Trim().EndsWith("\tdevice"))) return null;
            // getprop prints "[key]: [value]" lines.
            Dictionary<string, string> prop = new Dictionary<string, string>();
            foreach (string l in Adb("shell getprop").Split('\n'))
            {
                int i = l.IndexOf("]: [");
                if (l.StartsWith("[") && i > 0) prop[l.Substring(1, i - 1)] = l.Substring(i + 4).TrimEnd('\r', ']');
            }
            Func<string, string> P = k => prop.ContainsKey(k) ? prop[k] : "";
            Info a = new Info
            {
                Chip = P("ro.serialno"), Version = P("ro.build.version.incremental"), Hardware = P("ro.hardware"),
                // ro.secure 0 means adb's shell runs as root.
                Root = P("ro.secure") == "0" ? "si" : "no",
                Beldera = P("ro.product.brand") == "beldera" ? "si" : "no",
                Gps = P("sys.boot_completed") == "1" && P("init.svc.gpsd") == "running" ? "si" : "no",
                Sd = "no"
            };
            // mount prints "device mountpoint type options ...".
            string[] montaje = Adb("shell mount").Split('\n').Select(l => l.Trim().Split(' ')).FirstOrDefault(c => c.Length > 2 && c[1] == Tarjeta);
            if (montaje == null) return a;
            a.Sd = montaje[2];
            // The second line of df -k: filesystem, size, used, available (KB).
            string[] df = Adb("shell df -k " + Tarjeta).Split('\n')[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            a.SdTotal = df[1];
            a.SdLibre = df[3];
            string instalada;
            a.Instalada = Valores(Adb("shell cat " + VersionAparato, true).Split('\n')).TryGetValue("beldera_pro", out instalada) ? instalada : "";
            a.Legal = Md5Aparato(new[] { MarcaLegal }).Count > 0 ? "si" : "no";
            return a;
        }

        public string Requisitos(Info a)
        {
            return a.Sd == "no" ? "falta la tarjeta de memoria. Desenchufa el dispositivo, pon la tarjeta y vuelve a enchufarlo." : null;
        }

        /// <summary>
        /// Licence check: only a chip whose SHA-256 (hex) is listed in the kit's registrados.txt
        /// is an original.
        /// </summary>
        public bool Original(Info a)
        {
            string lista = Kit == null ? null : Path.Combine(Kit, "registrados.txt");
            if (lista == null || !File.Exists(lista)) return false;
            string huella;
            using (SHA256 sha = SHA256.Create())
                huella = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(a.Chip)));
            return File.ReadAllLines(lista).Any(l => l.Trim().ToLowerInvariant() == huella);
        }

        private static string Hex(byte[] b)
        {
            return string.Concat(b.Select(x => x.ToString("x2")));
        }

        /// <summary>
        /// Pairs of (kit file, path on the device): sd/ and, unless the detector stays erased,
        /// detector/ go onto the card; version.txt goes last, so it is written last.
        /// </summary>
        private List<string[]> Archivos(Info a)
        {
            List<string[]> lista = new List<string[]>();
            foreach (string carpeta in (a.Legal == "si" && !Reactivar) ? new[] { "sd" } : new[] { "sd", "detector" })
            {
                string raiz = Path.Combine(Kit, carpeta);
                if (!Directory.Exists(raiz)) continue;
                foreach (string f in Directory.GetFiles(raiz, "*", SearchOption.AllDirectories).OrderBy(f => f))
                    lista.Add(new[] { f, Tarjeta + f.Substring(raiz.Length).Replace('\\', '/') });
            }
            lista.Add(new[] { Path.Combine(Kit, "version.txt"), VersionAparato });
            return lista;
        }

        // md5sum en el aparato: ruta → huella, solo de los archivos que existen.
        private Dictionary<string, string> Md5Aparato(IEnumerable<string> rutas)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (string l in Adb("shell md5sum " + string.Join(" ", rutas), true).Split('\n'))
            {
                string[] c = l.Trim().Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (c.Length == 2 && c[0].Length == 32) d[c[1].Trim()] = c[0];
            }
            return d;
        }

        private static List<string[]> Diferentes(List<string[]> archivos, Dictionary<string, string> enAparato)
        {
            using (MD5 md5 = MD5.Create())
                return archivos.Where(x => !enAparato.ContainsKey(x[1]) || enAparato[x[1]] != Hex(md5.ComputeHash(File.ReadAllBytes(x[0])))).ToList();
        }

        // Cuántos archivos del kit faltan o son distintos en el aparato; 0 es al día.
        public int Comprobar(Info a)
        {
            List<string[]> archivos = Archivos(a);
            return Diferentes(archivos, Md5Aparato(archivos.Select(x => x[1]))).Count;
        }

        private void Paso(int paso, string texto)
        {
            Log(texto);
            if (AlPaso != null) AlPaso(paso, texto);
        }

        public void Flashear(Info a, bool copia)
        {
            List<string[]> archivos = Archivos(a);
            Dictionary<string, string> enAparato = Md5Aparato(archivos.Select(x => x[1]));
            List<string[]> cambios = Diferentes(archivos, enAparato);
            Paso(1, "Copia de seguridad de " + cambios.Count(x => enAparato.ContainsKey(x[1])) + " archivos");
            if (copia)
            {
                string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                              "MelroTia", "copias", a.Chip + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                foreach (string[] x in cambios.Where(x => enAparato.ContainsKey(x[1])))
                {
                    string destino = Path.Combine(carpeta, x[1].Substring(Tarjeta.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    Adb("pull " + x[1] + " \"" + destino + "\"");
                }
            }
            Paso(2, "Instalando " + cambios.Count + " archivos");
            foreach (string[] x in cambios.Where(x => x[1] != VersionAparato))
                Adb("push \"" + x[0] + "\" " + x[1]);
            Paso(3, Reactivar ? "Restaurando el detector y escribiendo la versión" : "Escribiendo la versión");
            if (Reactivar) Adb("shell rm -f " + MarcaLegal);
            Adb("push \"" + Path.Combine(Kit, "version.txt") + "\" " + VersionAparato);
            Paso(4, "Comprobando la instalación");
            int quedan = Comprobar(a);
            if (quedan > 0) throw new Exception("tras instalar, " + quedan + " archivos siguen distintos");
            Paso(5, "Apagando el dispositivo");
            Adb("shell reboot -p", true);
        }
    }
}
