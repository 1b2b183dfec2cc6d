/*
 * Drives the adb, scrcpy and console calls of Local as the window uses them, and checks the exact
 * text, exit code or file each call leaves. The constructor gives every test its own state folder
 * through RMTCTRL_ESTADO, puts stubs/bin at the front of PATH, points Config.Scrcpy at
 * stubs/scrcpy, and opens a listener on port 5555 so that connecting to the test address succeeds.
 * Tests read what the processes write into that folder (scrcpy.log, consola.log). They poll with
 * Esperar because the logs can appear after the call returns. Dispose stops the listener, restores
 * the two Config values the tests change and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace ElvaVex
{
    // Local (adb, scrcpy, consola) como lo llama la ventana, contra stubs/scrcpy y stubs/bin.
    // El equipo de prueba es 127.0.0.9: su "adbd" es un oyente TCP de esta clase.
    public class AdbTests : IDisposable
    {
        /// <summary>
        /// Ip has a listener on 5555 and Nadie has none, so every connection to Nadie is refused;
        /// the failure-path tests rely on that.
        /// </summary>
        const string Ip = "127.0.0.9", Nadie = "127.0.0.8";
        /// <summary>
        /// Static, so the folder search runs once for the class rather than once per test instance.
        /// </summary>
        static readonly string Raiz = BuscarRaiz();
        /// <summary>
        /// A new GUID for each test instance gives each test a separate state folder.
        /// </summary>
        readonly string _estado = Path.Combine(Path.GetTempPath(), "rmtctrl-adb-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Binding to the single test address, not to any address, leaves Nadie refused on the same
        /// port.
        /// </summary>
        readonly TcpListener _adbd = new TcpListener(IPAddress.Parse(Ip), 5555);
        /// <summary>
        /// Config is static and shared, so these originals are captured here for Dispose to put
        /// back.
        /// </summary>
        readonly string _scrcpy = Config.Scrcpy;
        readonly int _perfil = Config.Perfil;

        public AdbTests()
        {
            // Child processes inherit the environment, so whatever the tests start sees this
            // test's folder.
            Environment.SetEnvironmentVariable("RMTCTRL_ESTADO", _estado);
            string bin = Path.Combine(Raiz, "stubs", "bin"), path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // The environment is process-wide and persists between test instances; checking the
            // split entries keeps stubs/bin from being prepended again each time. Putting it first
            // makes names looked up through PATH resolve there before any other directory.
            if (!path.Split(Path.PathSeparator).Contains(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
            Config.Scrcpy = Path.Combine(Raiz, "stubs", "scrcpy");
            _adbd.Start();
            // Accepting and closing at once is enough for a TCP connect to succeed. The loop ends
            // through the exception raised when Dispose stops the listener, and IsBackground keeps
            // the thread from holding the process open.
            new Thread(() => { try { while (true) _adbd.AcceptTcpClient().Close(); } catch { } }) { IsBackground = true }.Start();
            // A null return means no error, so every test starts with the device connected.
            Assert.Null(Local.ConectarCaja(Ip));
        }

        public void Dispose()
        {
            // Stopping the listener first is what ends the accept thread.
            _adbd.Stop();
            Config.Scrcpy = _scrcpy;
            Config.Perfil = _perfil;
            // Deletion errors are swallowed so that a file still held open cannot fail an
            // otherwise passing test.
            try { Directory.Delete(_estado, true); } catch { }
        }

        static string BuscarRaiz()
        {
            // Walks up from the output directory, one parent at a time, until a directory
            // containing stubs is found.
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs"))) d = d.Parent;
            return d.FullName;
        }

        static string Adb() { return Local.RutaAdb(); }
        /// <summary>
        /// Sends a raw adb command to the device as ip:5555 with a 30-second limit; used to set up
        /// and inspect the device outside the code under test.
        /// </summary>
        static Local.Resultado Orden(string args) { return Local.Correr(Adb(), "-s " + Ip + ":5555 " + args, 30); }
        static bool Esperar(Func<bool> listo, int segundos)
        {
            // Checks every 100 ms, so segundos*10 tries: for 10 seconds that is 100 checks. One
            // more check after the loop counts a condition that became true during the last sleep.
            for (int i = 0; i < segundos * 10; i++) { if (listo()) return true; Thread.Sleep(100); }
            return listo();
        }
        /// <summary>
        /// A missing file reads as empty, so a condition such as Length &gt; 0 stays false until
        /// the file exists.
        /// </summary>
        string Leer(string archivo) { string r = Path.Combine(_estado, archivo); return File.Exists(r) ? File.ReadAllText(r) : ""; }
        static string Apk(string paquete, int version)
        {
            // The path contains spaces, so every command that passes it has to quote it.
            string f = Path.Combine(Path.GetTempPath(), "rmtctrl prueba " + paquete + ".apk");
            File.WriteAllText(f, "PK\npackage=" + paquete + "\nversionCode=" + version + "\n");
            return f;
        }

        [Fact]
        public void Conectar_y_rechazo()
        {
            Assert.Null(Local.ConectarCaja(Ip));
            Assert.Contains("failed to connect to " + Nadie + ":5555: Connection refused", Local.ConectarCaja(Nadie));
        }

        [Fact]
        public void Scrcpy_con_titulo_y_calidad()
        {
            // With Perfil 0 the expected scrcpy arguments are max size 1024, video bit rate 2M and
            // max fps 30, recorded after the window title.
            Config.Perfil = 0;
            Local.LanzarScrcpy(Ip, "ELD-0009 - Caja 1");
            Assert.True(Esperar(() => Leer("scrcpy.log").Length > 0, 10));
            Assert.Contains("[\"-s\", \"" + Ip + ":5555\", \"--window-title\", \"ELD-0009 - Caja 1\", \"--max-size\", \"1024\", \"--video-bit-rate\", \"2M\", \"--max-fps\", \"30\"]", Leer("scrcpy.log"));
        }

        [Fact]
        public void Scrcpy_con_respaldo_da_el_motivo()
        {
            // The callback can arrive after LanzarScrcpyConRespaldo returns, so it stores the
            // reason and signals the event; the wait allows up to 15 seconds.
            string motivo = null;
            var listo = new ManualResetEventSlim();
            Local.LanzarScrcpyConRespaldo(Nadie, "X", m => { motivo = m; listo.Set(); });
            Assert.True(listo.Wait(15000));
            // The reason is the two ERROR lines joined by a newline, as scrcpy printed them.
            Assert.Equal("ERROR: Could not connect to " + Nadie + ":5555\nERROR: Server connection failed", motivo);
        }

        [Fact]
        public void Sin_scrcpy_no_hay_carpeta_ni_descarga()
        {
            // With an empty scrcpy setting there is no folder, the adb path falls back to the bare
            // name adb.exe, and the download gives null in under 30 seconds.
            Config.Scrcpy = "";
            Assert.Null(Local.CarpetaScrcpy());
            Assert.Equal("adb.exe", Local.RutaAdb());
            var t = DateTime.Now;
            Assert.Null(Local.DescargarScrcpy());
            Assert.True((DateTime.Now - t).TotalSeconds < 30);
        }

        [Fact]
        public void Captura_deja_un_png()
        {
            string png = Path.Combine(_estado, "captura.png");
            Assert.True(Local.Captura(Adb(), Ip, png));
            // Only the first four bytes are compared, the start of the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(png).Take(4));
        }

        [Fact]
        public void Apps_lista_abrir_y_desinstalar()
        {
            // Apps returns readable text with the version next to each package. ListaPaquetes
            // returns bare names, compared here in this exact order.
            Assert.Contains("com.netflix.ninja   (version 71021)", Local.Apps(Adb(), Ip));
            Assert.Equal(new[] { "com.cyderix.rmtctrl", "com.google.android.youtube.tv", "com.netflix.ninja" }, Local.ListaPaquetes(Adb(), Ip));
            // AbrirApp returns "0" on success. The uninstall is then confirmed by listing the
            // packages again on the device.
            Assert.Equal("0", Local.AbrirApp(Adb(), Ip, "com.netflix.ninja"));
            Assert.Equal("Success", Local.Desinstalar(Adb(), Ip, "com.netflix.ninja"));
            Assert.DoesNotContain("com.netflix.ninja", Local.ListaPaquetes(Adb(), Ip));
        }

        [Fact]
        public void Consola_instala_y_envia()
        {
            // b is the quoted adb path plus the device selector, repeated as the prefix of every
            // command in the line.
            string b = "\"" + Adb() + "\" -s " + Ip + ":5555 ", apk = Apk("com.prueba.consola", 1);
            // The command uses cmd syntax. The install runs in the background on the device under
            // nohup and writes its log; the host waits one second and then prints that log. The
            // last steps are joined with & rather than &&, so "Fin." is printed even when an
            // earlier step fails.
            Local.Consola("Instalando en " + Ip, b + "push \"" + apk + "\" /data/local/tmp/rmtctrl-instalar.apk && " + b
                + "shell \"nohup sh -c 'pm install -r /data/local/tmp/rmtctrl-instalar.apk > /data/local/tmp/rmtctrl-instalar.log 2>&1; rm -f /data/local/tmp/rmtctrl-instalar.apk' >/dev/null 2>&1 &\" && echo. && echo Copiado."
                + " && timeout /t 1 /nobreak >nul & " + b + "shell cat /data/local/tmp/rmtctrl-instalar.log & echo. & echo Fin.");
            // The log text is the assertion message, so a timeout shows what the console printed.
            Assert.True(Esperar(() => Leer("consola.log").Contains("Fin."), 20), Leer("consola.log"));
            Assert.Contains("==== Instalando en " + Ip + " ====", Leer("consola.log"));
            // "Copiado." followed by Success shows that the install log was read after the
            // background install had finished.
            Assert.Contains("Copiado.\nSuccess\n", Leer("consola.log"));
            Assert.Contains("com.prueba.consola", Local.ListaPaquetes(Adb(), Ip));
            Local.Consola("Enviando a " + Ip, b + "push \"" + apk + "\" /sdcard/Download/");
            // consola.log accumulates both runs, so two "1 file pushed" lines mean the install
            // push and this send both completed.
            Assert.True(Esperar(() => Regex.Matches(Leer("consola.log"), "1 file pushed").Count == 2, 20));
            // Reads the sent file back from the device and compares it with the trimmed local
            // text. The inner quotes keep the file name, with its spaces, as one argument.
            Assert.Equal(File.ReadAllText(apk).Trim(), Orden("shell \"cat '/sdcard/Download/" + Path.GetFileName(apk) + "'\"").Salida);
        }

        [Fact]
        public void Reiniciar_mira_el_puerto_y_reinicia()
        {
            // The port property reads 5555, and reboot exits with 0; after that, connecting
            // returns an error.
            Assert.Equal("5555", Local.Correr(Adb(), "-s " + Ip + ":5555 shell getprop persist.adb.tcp.port", 10).Salida);
            Assert.Equal(0, Local.Correr(Adb(), "-s " + Ip + ":5555 reboot", 10).Codigo);
            Assert.NotNull(Local.ConectarCaja(Ip));   // se esta reiniciando
        }

        [Fact]
        public void Reloj_y_zona()
        {
            // Sets the device clock through su to a fixed value, giving ArreglarReloj something to
            // correct; its output must end with the current UTC year.
            Orden("shell \"su -c 'date -u 010100002000.00'\"");
            var r = Local.ArreglarReloj(Adb(), Ip);
            Assert.Equal(0, r.Codigo);
            Assert.EndsWith(DateTime.UtcNow.Year.ToString(), r.Salida);
            Assert.Equal("America/New_York", Local.ZonaActual(Adb(), Ip));
            Assert.True(Local.ZonaValida("America/Chicago") && Local.ZonaValida("UTC"));
            // ZonaValida rejects a name carrying a second shell command and a plain label with a
            // space.
            Assert.False(Local.ZonaValida("America/Chicago; reboot") || Local.ZonaValida("Hora local"));
            // PonerZona's output begins with the new zone and ends with the date in CST or CDT,
            // whichever applies, followed by the year.
            var l = Local.PonerZona(Adb(), Ip, "America/Chicago").Salida.Split('\n');
            Assert.Equal("America/Chicago", l[0]);
            Assert.Matches(" C[SD]T " + DateTime.UtcNow.Year + "$", l[l.Length - 1]);
            Assert.Equal("America/Chicago", Local.ZonaActual(Adb(), Ip));
        }

        [Fact]
        public void Velocidad_e_info()
        {
            // Expected format: the rate with one decimal in Mbps, then 10.0 MB and the elapsed
            // seconds in parentheses.
            Assert.Matches(@"^\d+\.\d Mbps  \(10\.0 MB .* \d+\.\d s\)$", Local.VelocidadInternet(Adb(), Ip));
            string info = Local.Info(Adb(), Ip);
            Assert.Contains("Generic TV Box", info);
            Assert.Contains("Android: 10 (SDK 29)", info);
            Assert.Contains("wlan0: 192.168.1.109/24", info);
            Assert.Contains("WiFi: \"Casa-5G\" · -55 dBm · 72 Mbps · 5180 MHz", info);
        }

        [Fact]
        public void Terminar_migracion_pone_la_vpn_y_reinicia()
        {
            // The migration exits with 0, and the device is unreachable while it reboots. It must
            // connect again within 10 seconds, after which the always-on VPN setting names
            // com.cyderix.rmtctrl.
            Assert.Equal(0, Local.TerminarMigracion(Adb(), Ip).Codigo);
            Assert.NotNull(Local.ConectarCaja(Ip));
            Assert.True(Esperar(() => Local.ConectarCaja(Ip) == null, 10));
            Assert.Equal("com.cyderix.rmtctrl", Orden("shell settings get secure always_on_vpn_app").Salida);
        }

        [Fact]
        public void Pasar_al_agente_nuevo()
        {
            // El equipo con el agente viejo como VPN
            Orden("install -r \"" + Apk("com.elvavex.agente", 140) + "\"");
            Orden("uninstall com.cyderix.rmtctrl");
            Orden("shell settings put secure always_on_vpn_app com.elvavex.agente");
            // Starting from the old package as VPN, MigrarPaquete installs the new APK and moves
            // the VPN setting to it. The old package can take a while to disappear, hence the
            // poll.
            Assert.Equal("Success", Local.MigrarPaquete(Adb(), Ip, Apk("com.cyderix.rmtctrl", 150)));
            Assert.Equal("com.cyderix.rmtctrl", Orden("shell settings get secure always_on_vpn_app").Salida);
            Assert.True(Esperar(() => !Local.ListaPaquetes(Adb(), Ip).Contains("com.elvavex.agente"), 10));
            Assert.Contains("com.cyderix.rmtctrl", Local.ListaPaquetes(Adb(), Ip));
        }

        [Fact]
        public void Autorizar_app()
        {
            // Null means success; a failure returns the device's own message.
            Assert.Null(Local.AutorizarApp(Adb(), Ip, "com.cyderix.rmtctrl"));
            Assert.Contains("Unknown package: com.no.esta", Local.AutorizarApp(Adb(), Ip, "com.no.esta"));
        }

        [Fact]
        public void Errores_del_equipo_llegan_al_tecnico()
        {
            // Device errors come back word for word, whether from monkey, the uninstall or the
            // install.
            Assert.Equal("** No activities found to run, monkey aborted.", Local.AbrirApp(Adb(), Ip, "com.no.esta"));
            Assert.Equal("Failure [DELETE_FAILED_INTERNAL_ERROR]", Local.Desinstalar(Adb(), Ip, "com.android.settings"));
            // Version 1 is lower than the installed one, so the install fails as a downgrade.
            Assert.Contains("Failure [INSTALL_FAILED_VERSION_DOWNGRADE", Local.MigrarPaquete(Adb(), Ip, Apk("com.cyderix.rmtctrl", 1)));
            Orden("uninstall com.cyderix.rmtctrl");   // otro APK: el equipo se quedaria sin agente
            // With no agent installed, an APK for another package is refused with a message naming
            // the agent package, and the VPN setting stays null.
            Assert.Contains("com.cyderix.rmtctrl", Local.MigrarPaquete(Adb(), Ip, Apk("com.otra.app", 1)));
            Assert.Equal("null", Orden("shell settings get secure always_on_vpn_app").Salida);
            // A package name carrying "; reboot" does not succeed, and the device must still be
            // connectable afterwards.
            Assert.NotEqual("Success", Local.Desinstalar(Adb(), Ip, "x; reboot"));
            Assert.Null(Local.ConectarCaja(Ip));   // no se reinicio
        }

        [Fact]
        public void Sin_equipo_cada_herramienta_dice_el_error()
        {
            // Every tool is pointed at an address adb has no device for. The text results carry
            // adb's not-found error, the package list is empty, the zone is empty and the capture
            // reports false.
            string no = "error: device '" + Nadie + ":5555' not found";
            Assert.Contains(no, Local.Apps(Adb(), Nadie));
            Assert.Empty(Local.ListaPaquetes(Adb(), Nadie));
            Assert.Contains(no, Local.Info(Adb(), Nadie));
            Assert.Equal(no, Local.AbrirApp(Adb(), Nadie, "com.netflix.ninja"));
            Assert.Contains(no, Local.VelocidadInternet(Adb(), Nadie));
            Assert.Equal("", Local.ZonaActual(Adb(), Nadie));
            Assert.False(Local.Captura(Adb(), Nadie, Path.Combine(_estado, "no.png")));
        }
    }
}
