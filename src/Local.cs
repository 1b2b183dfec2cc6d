using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ElvaVex
{
    // Lo que corre en esta PC contra un dispositivo: ADB y scrcpy (scrcpy trae su adb.exe).
    // Cada herramienta es la orden de adb que un tecnico escribiria, con -s IP:5555.
    internal static partial class Local
    {
        public class Resultado { public int Codigo; public string Salida = ""; }

        // La version oficial de scrcpy para Windows que se descarga si no hay ninguna.
        const string VersionScrcpy = "v3.3.4";
        const string UrlScrcpy = "https://github.com/Genymobile/scrcpy/releases/download/" + VersionScrcpy + "/scrcpy-win64-" + VersionScrcpy + ".zip";
        // Donde DescargarScrcpy deja scrcpy.exe y adb.exe.
        static readonly string CarpetaDescarga = Path.Combine(Config.Carpeta, "scrcpy");
        // Paquetes del agente anterior al de Cyderix (Caja.PaqueteNuevo).
        static readonly string[] PaquetesViejos = { "com.elvavex.agente" };
        // Archivo de prueba para medir la bajada (10 MB, sin TLS: lo baja hasta el wget de busybox).
        const string UrlVelocidad = "http://speedtest.tele2.net/10MB.zip";

        public static string RutaAdb()
        {
            string c = CarpetaScrcpy();
            return c != null && File.Exists(Path.Combine(c, "adb.exe")) ? Path.Combine(c, "adb.exe") : "adb.exe";
        }

        public static string CarpetaScrcpy()
        {
            if (!string.IsNullOrEmpty(Config.Scrcpy) && File.Exists(Path.Combine(Config.Scrcpy, "scrcpy.exe"))) return Config.Scrcpy;
            if (File.Exists(Path.Combine(CarpetaDescarga, "scrcpy.exe"))) return CarpetaDescarga;
            return null;
        }

        // Baja el zip oficial, lo abre en CarpetaDescarga y lo guarda en Config. null si algo falla.
        public static string DescargarScrcpy()
        {
            string zip = Path.Combine(Path.GetTempPath(), "rmtctrl-scrcpy.zip");
            string temporal = CarpetaDescarga + ".nuevo";
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) })
                using (var corte = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    // 20 s para que conteste; la bajada en si puede tardar mas.
                    var r = http.GetAsync(UrlScrcpy, HttpCompletionOption.ResponseHeadersRead, corte.Token).Result;
                    if (!r.IsSuccessStatusCode) return null;
                    using (var archivo = File.Create(zip))
                        if (!r.Content.CopyToAsync(archivo).Wait(TimeSpan.FromMinutes(3))) return null;
                }
                if (Directory.Exists(temporal)) Directory.Delete(temporal, true);
                ZipFile.ExtractToDirectory(zip, temporal);
                // El zip trae una carpeta scrcpy-win64-vX adentro
                string exe = Directory.GetFiles(temporal, "scrcpy.exe", SearchOption.AllDirectories).FirstOrDefault();
                if (exe == null) return null;
                if (Directory.Exists(CarpetaDescarga)) Directory.Delete(CarpetaDescarga, true);
                Directory.Move(Path.GetDirectoryName(exe), CarpetaDescarga);
                Config.Scrcpy = CarpetaDescarga;
                Config.Guardar();
                return CarpetaDescarga;
            }
            catch { return null; }
            finally
            {
                try { File.Delete(zip); } catch { }
                try { if (Directory.Exists(temporal)) Directory.Delete(temporal, true); } catch { }
            }
        }

        // adb connect IP:5555. null si quedo conectado; si no, el mensaje para el tecnico.
        public static string ConectarCaja(string ip)
        {
            var r = Correr(RutaAdb(), "connect " + ip + ":5555", 20);
            string s = SinAvisos(r.Salida);
            if (s.Contains("connected to")) return null;   // "connected to" / "already connected to"
            return T.L("No se pudo conectar por ADB a ", "Couldn't connect by ADB to ") + ip + ":5555\n\n"
                + (s.Length > 0 ? s : T.L("adb no dijo nada (codigo ", "adb said nothing (code ") + r.Codigo + ")");
        }

        // Los argumentos de scrcpy: equipo, titulo de la ventana y la calidad elegida (Config.Perfil).
        static Process IniciarScrcpy(string ip, string titulo, bool leerSalida)
        {
            string carpeta = CarpetaScrcpy();
            if (carpeta == null) return null;
            string calidad = Config.Perfil == 0 ? "--max-size 1024 --video-bit-rate 2M --max-fps 30"
                           : Config.Perfil == 2 ? "--video-bit-rate 16M"
                           : "--max-size 1600 --video-bit-rate 8M";
            var psi = new ProcessStartInfo(Path.Combine(carpeta, "scrcpy.exe"),
                "-s " + ip + ":5555 --window-title \"" + (titulo ?? "").Replace("\"", "'") + "\" " + calidad)
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = carpeta,
                RedirectStandardOutput = leerSalida, RedirectStandardError = leerSalida,
            };
            try { return Process.Start(psi); }
            catch { return null; }
        }

        public static void LanzarScrcpy(string ip, string titulo)
        {
            var p = IniciarScrcpy(ip, titulo, false);
            if (p != null) p.Dispose();
        }

        // Igual que LanzarScrcpy, pero si scrcpy se cierra con error en los primeros 10 s, avisa el motivo.
        public static void LanzarScrcpyConRespaldo(string ip, string titulo, Action<string> motivo)
        {
            var p = IniciarScrcpy(ip, titulo, true);
            if (p == null) { motivo(T.L("No se pudo abrir scrcpy.exe.", "Couldn't start scrcpy.exe.")); return; }
            var lineas = new List<string>();
            DataReceivedEventHandler anotar = (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                lock (lineas) { lineas.Add(e.Data.Trim()); if (lineas.Count > 200) lineas.RemoveAt(0); }
            };
            // Se lee la salida mientras scrcpy viva: si nadie la lee, scrcpy se traba al llenarse.
            p.OutputDataReceived += anotar;
            p.ErrorDataReceived += anotar;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            var hilo = new Thread(() =>
            {
                using (p)
                {
                    bool pronto = p.WaitForExit(10000);
                    p.WaitForExit();   // hasta que se cierre, para seguir leyendo su salida
                    if (!pronto) return;
                    if (p.ExitCode == 0) return;
                    string[] todas;
                    lock (lineas) todas = lineas.ToArray();
                    var errores = todas.Where(l => l.Contains("ERROR")).ToArray();
                    if (errores.Length == 0) errores = todas.Skip(Math.Max(0, todas.Length - 5)).ToArray();
                    motivo(errores.Length > 0 ? string.Join("\n", errores)
                        : T.L("scrcpy se cerro con el codigo ", "scrcpy exited with code ") + p.ExitCode);
                }
            });
            hilo.IsBackground = true;
            hilo.Start();
        }

        // Una consola de Windows que corre la orden y queda abierta.
        // La orden va en una variable de entorno: cmd la expande antes de leer &&, & y comillas,
        // asi no hay que escapar nada en la linea de /k.
        public static void Consola(string titulo, string comando)
        {
            string t = Regex.Replace(titulo ?? "", "[\"&|<>^%()]", "");
            var psi = new ProcessStartInfo("cmd.exe", "/k \"title " + t + " & %RMTCTRL_ORDEN%\"")
            {
                UseShellExecute = false, CreateNoWindow = false,
            };
            psi.EnvironmentVariables["RMTCTRL_ORDEN"] = comando;
            try { using (Process.Start(psi)) { } } catch { }
        }

        // ---------- herramientas ----------

        // adb -s IP:5555 <args>, sin los avisos del servidor de adb ("* daemon ...").
        static Resultado Adb(string adb, string ip, string args, int segundos)
        {
            var r = Correr(adb, "-s " + ip + ":5555 " + args, segundos);
            r.Salida = SinAvisos(r.Salida);
            return r;
        }

        static string SinAvisos(string s)
        {
            return string.Join("\n", (s ?? "").Replace("\r", "").Split('\n').Where(l => !l.StartsWith("* daemon"))).Trim();
        }

        static string[] Lineas(string s) { return s.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray(); }

        // Nombre de paquete de Android (se manda dentro de una orden de shell)
        static bool PaqueteValido(string p) { return p != null && Regex.IsMatch(p, @"^[A-Za-z][A-Za-z0-9_]*(\.[A-Za-z0-9_]+)+$"); }

        static List<string> Paquetes(string adb, string ip, string opciones)
        {
            var r = Adb(adb, ip, "shell pm list packages " + opciones, 30);
            var l = Lineas(r.Salida).Where(x => x.StartsWith("package:")).Select(x => x.Substring(8).Trim()).ToList();
            l.Sort(StringComparer.Ordinal);
            return l;
        }

        public static string Apps(string adb, string ip)
        {
            var r = Adb(adb, ip, "shell pm list packages -3 --show-versioncode", 30);
            var l = Lineas(r.Salida).Where(x => x.StartsWith("package:")).ToList();
            if (l.Count == 0)   // Android viejo: sin --show-versioncode
            {
                r = Adb(adb, ip, "shell pm list packages -3", 30);
                l = Lineas(r.Salida).Where(x => x.StartsWith("package:")).ToList();
            }
            if (l.Count == 0)
                return r.Codigo == 0 && r.Salida.Length == 0 ? T.L("No hay apps de terceros.", "No third-party apps.")
                    : T.L("No se pudo leer la lista: ", "Couldn't read the list: ") + r.Salida;
            var filas = l.Select(x =>
            {
                var m = Regex.Match(x, @"^package:(\S+)(?:\s+versionCode:(\d+))?");
                return m.Groups[2].Success ? m.Groups[1].Value + "   (" + "version " + m.Groups[2].Value + ")" : m.Groups[1].Value;
            }).OrderBy(x => x, StringComparer.Ordinal);
            return l.Count + T.L(" apps de terceros:", " third-party apps:") + "\r\n\r\n" + string.Join("\r\n", filas);
        }

        public static string Info(string adb, string ip)
        {
            var r = Adb(adb, ip, "shell \"getprop ro.product.manufacturer; getprop ro.product.model; getprop ro.build.version.release; "
                + "getprop ro.build.version.sdk; echo ==; ip -4 addr show; echo ==; dumpsys wifi | grep -m 1 mWifiInfo\"", 30);
            // Tres bloques separados por "==": propiedades, direcciones, wifi
            var partes = new List<string> { "" };
            foreach (string l in r.Salida.Split('\n'))
                if (l.Trim() == "==") partes.Add(""); else partes[partes.Count - 1] += l + "\n";
            var p = partes[0].Split('\n');
            if (r.Codigo != 0 || partes.Count < 3 || p.Length < 4)
                return T.L("No se pudo leer la informacion: ", "Couldn't read the info: ") + r.Salida;
            var t = new List<string>
            {
                T.L("Equipo: ", "Device: ") + (p[0].Trim() + " " + p[1].Trim()).Trim(),
                "Android: " + p[2].Trim() + " (SDK " + p[3].Trim() + ")",
            };
            // "    inet 192.168.1.50/24 brd ... scope global wlan0"
            foreach (Match m in Regex.Matches(partes[1], @"inet (\S+).*?(\S+)\s*$", RegexOptions.Multiline))
                if (!m.Groups[1].Value.StartsWith("127.")) t.Add(T.L("Red ", "Network ") + m.Groups[2].Value + ": " + m.Groups[1].Value);
            string wifi = partes[2];
            var ssid = Regex.Match(wifi, @"(?<!B)SSID: ([^,]*)");
            if (ssid.Success && !ssid.Groups[1].Value.Contains("<unknown ssid>"))
            {
                var rssi = Regex.Match(wifi, @"RSSI: (-?\d+)");
                var vel = Regex.Match(wifi, @"Link speed: (\d+)");
                var fr = Regex.Match(wifi, @"Frequency: (\d+)");
                t.Add("WiFi: " + ssid.Groups[1].Value.Trim()
                    + (rssi.Success ? " · " + rssi.Groups[1].Value + " dBm" : "")
                    + (vel.Success ? " · " + vel.Groups[1].Value + " Mbps" : "")
                    + (fr.Success ? " · " + fr.Groups[1].Value + " MHz" : ""));
            }
            else t.Add(T.L("WiFi: sin conexion (puede estar por cable)", "WiFi: not connected (may be on cable)"));
            return string.Join("\r\n", t);
        }

        public static string[] ListaPaquetes(string adb, string ip)
        {
            return Paquetes(adb, ip, "-3").ToArray();
        }

        // "0" si se abrio; si no, lo que dijo el equipo.
        public static string AbrirApp(string adb, string ip, string paquete)
        {
            if (!PaqueteValido(paquete)) return T.L("paquete no valido", "invalid package");
            var r = Adb(adb, ip, "shell monkey -p " + paquete + " -c android.intent.category.LAUNCHER 1", 30);
            if (r.Salida.Contains("Events injected: 1")) return "0";
            var l = Lineas(r.Salida);
            return l.FirstOrDefault(x => x.StartsWith("**") || x.StartsWith("error")) ?? (l.Length > 0 ? l[l.Length - 1] : "");
        }

        // "Success" o el error.
        public static string Desinstalar(string adb, string ip, string paquete)
        {
            if (!PaqueteValido(paquete)) return T.L("paquete no valido", "invalid package");
            var r = Adb(adb, ip, "uninstall " + paquete, 60);
            return Lineas(r.Salida).Contains("Success") ? "Success" : (r.Salida.Length > 0 ? r.Salida : T.L("codigo ", "code ") + r.Codigo);
        }

        // El equipo baja un archivo de prueba y dice cuantos bytes y en que momentos (ns); aqui se saca la velocidad.
        public static string VelocidadInternet(string adb, string ip)
        {
            string bajar = "wget -q -O - " + UrlVelocidad + " || curl -s " + UrlVelocidad + " || busybox wget -q -O - " + UrlVelocidad;
            var r = Adb(adb, ip, "shell \"s=$(date +%s%N); b=$(timeout 30 sh -c '" + bajar + "' 2>/dev/null | wc -c); e=$(date +%s%N); echo $b $s $e\"", 60);
            var m = Regex.Match(r.Salida, @"^\s*(\d+) (\d+) (\d+)\s*$", RegexOptions.Multiline);
            long bytes, ini, fin;
            if (!m.Success || !long.TryParse(m.Groups[1].Value, out bytes) || !long.TryParse(m.Groups[2].Value, out ini)
                || !long.TryParse(m.Groups[3].Value, out fin) || fin <= ini)
                return T.L("No se pudo medir: ", "Couldn't measure: ") + r.Salida;
            if (bytes == 0) return T.L("El equipo no pudo bajar nada (sin internet, o sin wget/curl).", "The device couldn't download anything (no internet, or no wget/curl).");
            double seg = (fin - ini) / 1e9, mbps = bytes * 8 / seg / 1e6;
            var ci = CultureInfo.InvariantCulture;
            return mbps.ToString("0.0", ci) + " Mbps  (" + (bytes / 1048576.0).ToString("0.0", ci) + " MB " + T.L("en ", "in ") + seg.ToString("0.0", ci) + " s)";
        }

        // Pone el reloj del equipo con la hora UTC de esta PC (hace falta root). Salida: la hora del equipo ahora.
        public static Resultado ArreglarReloj(string adb, string ip)
        {
            string sello = DateTime.UtcNow.ToString("MMddHHmmyyyy.ss", CultureInfo.InvariantCulture);
            var poner = Adb(adb, ip, "shell \"su -c 'date -u " + sello + "'\"", 20);
            var hora = Adb(adb, ip, "shell date", 10);
            var r = new Resultado { Codigo = poner.Codigo != 0 ? poner.Codigo : hora.Codigo, Salida = hora.Salida };
            if (poner.Codigo != 0) r.Salida = hora.Salida + "  (" + T.L("no se pudo poner: ", "couldn't set it: ") + poner.Salida + ")";
            return r;
        }

        public static string ZonaActual(string adb, string ip)
        {
            var r = Adb(adb, ip, "shell getprop persist.sys.timezone", 10);
            return r.Codigo == 0 ? r.Salida : "";
        }

        // Una zona como America/Chicago (o UTC); va dentro de una orden de shell.
        public static bool ZonaValida(string zona)
        {
            return zona != null && zona.Length <= 64 && (zona == "UTC" || Regex.IsMatch(zona, @"^[A-Za-z]+(/[A-Za-z0-9_+\-]+)+$"));
        }

        // Salida: la primera linea es la zona que quedo puesta y la ultima la hora del equipo.
        public static Resultado PonerZona(string adb, string ip, string zona)
        {
            if (!ZonaValida(zona)) return new Resultado { Codigo = 1, Salida = T.L("zona no valida", "invalid zone") };
            return Adb(adb, ip, "shell \"su -c 'setprop persist.sys.timezone " + zona + "; service call alarm 3 s16 " + zona
                + "' >/dev/null 2>&1; getprop persist.sys.timezone; date\"", 20);
        }

        // Captura de pantalla al png; true si quedo un PNG.
        public static bool Captura(string adb, string ip, string png)
        {
            const string enEquipo = "/sdcard/rmtctrl-captura.png";
            try { File.Delete(png); } catch { return false; }
            var r = Adb(adb, ip, "shell screencap -p " + enEquipo, 30);
            if (r.Codigo != 0) return false;
            Adb(adb, ip, "pull " + enEquipo + " \"" + png + "\"", 60);
            Adb(adb, ip, "shell rm -f " + enEquipo, 10);
            try
            {
                var firma = new byte[8];
                using (var f = File.OpenRead(png))
                    if (f.Read(firma, 0, 8) != 8) return false;
                return firma.SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            }
            catch { return false; }
        }

        // VPN siempre activa al agente y reinicio.
        public static Resultado TerminarMigracion(string adb, string ip)
        {
            var hay = Paquetes(adb, ip, "");
            string agente = hay.Contains(Caja.PaqueteNuevo) ? Caja.PaqueteNuevo : PaquetesViejos.FirstOrDefault(hay.Contains);
            if (agente == null) return new Resultado { Codigo = 1, Salida = T.L("El equipo no tiene el agente instalado.", "The device doesn't have the agent installed.") };
            var r = Adb(adb, ip, "shell settings put secure always_on_vpn_app " + agente, 15);
            if (r.Codigo != 0) return r;
            return Adb(adb, ip, "reboot", 15);
        }

        // Instala el agente nuevo; si queda, le pasa la VPN, quita el viejo y reinicia. "Success" o el error de la instalacion.
        public static string MigrarPaquete(string adb, string ip, string apk)
        {
            var r = Adb(adb, ip, "install -r \"" + apk + "\"", 300);
            if (!Lineas(r.Salida).Contains("Success")) return r.Salida.Length > 0 ? r.Salida : T.L("codigo ", "code ") + r.Codigo;
            // Si el APK no era el del agente nuevo, no se toca nada mas (el equipo se quedaria sin agente).
            var hay = Paquetes(adb, ip, "");
            if (!hay.Contains(Caja.PaqueteNuevo))
                return T.L("El APK no es el del agente nuevo (", "The APK isn't the new agent (") + Caja.PaqueteNuevo + ").";
            // El viejo: el que hoy es la VPN siempre activa, o un paquete del agente anterior.
            string vpn = Adb(adb, ip, "shell settings get secure always_on_vpn_app", 15).Salida;
            var viejos = hay.Where(p => p != Caja.PaqueteNuevo && (p == vpn || PaquetesViejos.Contains(p))).ToList();
            Adb(adb, ip, "shell settings put secure always_on_vpn_app " + Caja.PaqueteNuevo, 15);
            // Lo demas corre solo en el equipo: al quitar el viejo se cae el tunel por el que habla adb.
            // La espera deja que Android guarde la lista de paquetes antes de reiniciar.
            string quitar = string.Concat(viejos.Select(p => "pm uninstall " + p + "; "));
            Adb(adb, ip, "shell \"nohup sh -c 'sleep 2; " + quitar + "sleep 18; reboot' >/dev/null 2>&1 &\"", 15);
            return "Success";
        }

        // Le da a la app el permiso de escribir ajustes seguros. null si quedo; si no, el error.
        public static string AutorizarApp(string adb, string ip, string paquete)
        {
            if (!PaqueteValido(paquete)) return T.L("paquete no valido", "invalid package");
            var r = Adb(adb, ip, "shell pm grant " + paquete + " android.permission.WRITE_SECURE_SETTINGS", 20);
            if (r.Codigo == 0 && r.Salida.Length == 0) return null;
            return r.Salida.Length > 0 ? r.Salida : T.L("codigo ", "code ") + r.Codigo;
        }

        // Corre un programa escondido, con tiempo maximo (y, si llega, "entrada" en su entrada: wg pubkey);
        // Salida es lo que escribio (salida y errores), recortado.
        public static Resultado Correr(string exe, string args, int segundos, string entrada = null)
        {
            var r = new Resultado();
            try
            {
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardInput = entrada != null, RedirectStandardOutput = true, RedirectStandardError = true,
                };
                using (Process p = Process.Start(psi))
                {
                    Task<string> salida = p.StandardOutput.ReadToEndAsync(), errores = p.StandardError.ReadToEndAsync();
                    if (entrada != null) { p.StandardInput.Write(entrada); p.StandardInput.Close(); }
                    if (!p.WaitForExit(segundos * 1000))
                    {
                        try { p.Kill(); } catch { }
                        r.Codigo = -1;
                    }
                    else r.Codigo = p.ExitCode;
                    Task.WaitAll(new Task[] { salida, errores }, 2000);
                    r.Salida = ((salida.IsCompleted ? salida.Result : "") + (errores.IsCompleted ? errores.Result : "")).Trim();
                    if (r.Codigo == -1 && r.Salida.Length == 0) r.Salida = T.L("No contesto a tiempo.", "Timed out.");
                }
            }
            catch (Exception ex) { r.Codigo = -1; r.Salida = ex.Message; }
            return r;
        }
    }
}
