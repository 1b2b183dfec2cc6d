using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Threading;

namespace ElvaVex
{
    // =====================================
    // LocalTunel
    // El tunel de WireGuard de esta PC, como lo maneja WireGuard para Windows:
    // "wireguard.exe /installtunnelservice <conf>" lo instala como servicio y lo prende,
    // "wireguard.exe /uninstalltunnelservice <nombre>" lo quita, "wg.exe show <nombre>" lo consulta.
    // =====================================
    internal static partial class Local
    {
        static string SinWireGuard()
        {
            return T.L("WireGuard no esta instalado en esta PC. Instalalo desde https://www.wireguard.com/install/ y vuelve a intentar.",
                "WireGuard is not installed on this PC. Install it from https://www.wireguard.com/install/ and try again.");
        }

        // Arriba = el servicio del tunel corre: wg.exe lo encuentra.
        public static bool TunelArriba()
        {
            string wg = Tunel.Wg;
            return wg != null && Correr(wg, "show " + Tunel.Nombre, 10).Codigo == 0;
        }

        // Prende el tunel con la .conf guardada. null = listo; si no, por que no.
        public static string TunelConectarMotivo()
        {
            if (!Tunel.Listo) return SinWireGuard();
            if (string.IsNullOrEmpty(Config.TunelConf) || !File.Exists(Config.TunelConf))
                return T.L("Esta PC aun no tiene la configuracion del tunel. Usa \"Preparar esta PC\" (en el menu de tu usuario).",
                    "This PC doesn't have the tunnel configuration yet. Use \"Set up this PC\" (in your user menu).");
            Resultado r = CorrerAdmin(Tunel.WireGuard, "/installtunnelservice \"" + Config.TunelConf + "\"", 120);
            if (r.Codigo != 0)
                return T.L("WireGuard no prendio el tunel: ", "WireGuard didn't start the tunnel: ") + r.Salida;
            return null;
        }

        // Apaga el tunel: quita su servicio. True si WireGuard lo quito.
        public static bool TunelDesconectar()
        {
            if (!Tunel.Listo) return false;
            if (CorrerAdmin(Tunel.WireGuard, "/uninstalltunnelservice " + Tunel.Nombre, 120).Codigo != 0) return false;
            EsperarTunel(false, 10);   // el servicio tarda un momento en bajar
            return true;
        }

        // Espera (hasta 'segundos') a que el tunel quede como se pide; devuelve como quedo.
        static bool EsperarTunel(bool arriba, int segundos)
        {
            DateTime fin = DateTime.Now.AddSeconds(segundos);
            while (TunelArriba() != arriba)
            {
                if (DateTime.Now >= fin) return !arriba;
                Thread.Sleep(500);
            }
            return arriba;
        }

        // =================================================================
        // Preparar esta PC: llaves, peer en el panel, .conf, servicio del tunel y llave ADB.
        // Corre en un hilo de fondo; cuenta cada paso. null = listo; si no, lo que falta.
        // =================================================================
        public static string PrepararAcceso(Action<string> paso)
        {
            Action<string> decir = delegate(string s) { try { if (paso != null) paso(s); } catch { } };

            decir(T.L("Buscando WireGuard...", "Looking for WireGuard..."));
            if (!Tunel.Listo) return SinWireGuard();

            decir(T.L("Leyendo tus organizaciones...", "Reading your organizations..."));
            if (!Api.CargarContexto())
                return T.L("No se pudo leer tus organizaciones del panel. Revisa tu conexion e intenta de nuevo.",
                    "Couldn't read your organizations from the panel. Check your connection and try again.");
            string redes = Api.RedTecnico();
            if (redes == null)
                return T.L("Tu usuario no pertenece a ninguna organizacion. Pide a tu admin que te agregue y vuelve a intentar.",
                    "Your user doesn't belong to any organization. Ask your admin to add you and try again.");

            decir(T.L("Creando las llaves del tunel...", "Creating the tunnel keys..."));
            string privada = LlaveDe(Correr(Tunel.Wg, "genkey", 15).Salida);
            string publica = privada == null ? null : LlaveDe(Correr(Tunel.Wg, "pubkey", 15, privada + "\n").Salida);
            if (publica == null)
                return T.L("WireGuard no pudo crear las llaves del tunel (wg.exe genkey/pubkey). Reinstala WireGuard y vuelve a intentar.",
                    "WireGuard couldn't create the tunnel keys (wg.exe genkey/pubkey). Reinstall WireGuard and try again.");

            decir(T.L("Registrando esta PC en el panel...", "Registering this PC in the panel..."));
            string ip, servidor, endpoint;
            try
            {
                Dictionary<string, object> peer = Api.GuardarMiPeer(publica, Environment.MachineName);
                ip = peer != null && peer.ContainsKey("ip_tunel") ? Convert.ToString(peer["ip_tunel"]) : "";
            }
            catch (Exception ex)
            {
                return T.L("El panel no acepto esta PC: ", "The panel didn't accept this PC: ") + ex.Message;
            }

            decir(T.L("Leyendo el servidor del tunel...", "Reading the tunnel server..."));
            try
            {
                servidor = Api.LeerConfig("wg_server_pub");
                endpoint = Api.LeerConfig("wg_endpoint");
            }
            catch (Exception ex)
            {
                return T.L("No se pudo leer el servidor del tunel del panel: ", "Couldn't read the tunnel server from the panel: ") + ex.Message;
            }
            if (!IPAddress.TryParse(ip ?? "", out _))
                return T.L("El panel no le dio una IP de tunel a esta PC. Avisale a tu admin.",
                    "The panel didn't give this PC a tunnel IP. Tell your admin.");
            if (LlaveDe(servidor) == null || string.IsNullOrEmpty(endpoint))
                return T.L("El panel no tiene configurado el servidor del tunel (wg_server_pub, wg_endpoint). Avisale al superadmin.",
                    "The panel doesn't have the tunnel server configured (wg_server_pub, wg_endpoint). Tell the superadmin.");

            decir(T.L("Guardando la configuracion del tunel...", "Saving the tunnel configuration..."));
            string conf = Tunel.RutaConf;
            try
            {
                File.WriteAllLines(conf, new[]
                {
                    "[Interface]",
                    "PrivateKey = " + privada,
                    "Address = " + ip + "/32",
                    "",
                    "[Peer]",
                    "PublicKey = " + servidor.Trim(),
                    "AllowedIPs = " + redes,
                    "Endpoint = " + endpoint.Trim(),
                    "PersistentKeepalive = 25",
                });
                Config.TunelConf = conf;
                Config.Guardar();
            }
            catch (Exception ex)
            {
                return T.L("No se pudo guardar la configuracion del tunel: ", "Couldn't save the tunnel configuration: ") + ex.Message;
            }

            decir(T.L("Instalando el tunel (Windows te pedira permiso de administrador)...", "Installing the tunnel (Windows will ask for administrator permission)..."));
            if (TunelArriba()) TunelDesconectar();   // WireGuard no reemplaza un tunel que corre
            string motivo = TunelConectarMotivo();
            if (motivo != null) return motivo;
            if (!EsperarTunel(true, 20))
                return T.L("El servicio del tunel no arranco. Prueba prenderlo con un clic en el estado del tunel, o reinicia la PC.",
                    "The tunnel service didn't start. Try turning it on by clicking the tunnel status, or restart the PC.");

            decir(T.L("Registrando la llave ADB de esta PC...", "Registering this PC's ADB key..."));
            string llave = LlaveAdb(true);
            if (llave == null)
                return T.L("Falta la llave ADB de esta PC (", "This PC's ADB key is missing (") + ArchivoLlaveAdb
                    + T.L("). Revisa que adb este disponible (viene con scrcpy) y vuelve a intentar.", "). Check that adb is available (it comes with scrcpy) and try again.");
            try
            {
                foreach (Api.Org o in Api.Orgs) Api.AgregarLlaveAdb(o.Id, llave);
            }
            catch (Exception ex)
            {
                return T.L("El panel no acepto la llave ADB de esta PC: ", "The panel didn't accept this PC's ADB key: ") + ex.Message;
            }

            decir(T.L("Listo: esta PC ya tiene su acceso.", "Done: this PC has its access."));
            return null;
        }

        // La llave publica de adb de esta PC (la que las cajas autorizan).
        public static string ArchivoLlaveAdb
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".android", "adbkey.pub"); }
        }

        // El texto de adbkey.pub, o null. Con 'crear', si falta la hace adb al arrancar su servidor
        // (o, si ya corria uno que no la escribe aqui, "adb keygen": el par adbkey y adbkey.pub).
        public static string LlaveAdb(bool crear)
        {
            if (!File.Exists(ArchivoLlaveAdb) && crear)
            {
                string adb = null;
                try { adb = RutaAdb(); } catch { }
                if (!string.IsNullOrEmpty(adb)) Correr(adb, "start-server", 30);
                if (!string.IsNullOrEmpty(adb) && !File.Exists(ArchivoLlaveAdb))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ArchivoLlaveAdb));
                    Correr(adb, "keygen \"" + ArchivoLlaveAdb.Substring(0, ArchivoLlaveAdb.Length - 4) + "\"", 30);
                }
            }
            try
            {
                string s = File.Exists(ArchivoLlaveAdb) ? File.ReadAllText(ArchivoLlaveAdb).Trim() : "";
                return s.Length > 0 ? s : null;
            }
            catch { return null; }
        }

        // La llave de WireGuard que haya en el texto (base64 de 32 bytes), o null.
        static string LlaveDe(string texto)
        {
            foreach (string linea in (texto ?? "").Split('\n'))
            {
                string s = linea.Trim();
                try { if (s.Length == 44 && Convert.FromBase64String(s).Length == 32) return s; } catch { }
            }
            return null;
        }

        // wireguard.exe instala y quita servicios: necesita permiso de administrador. Si RMTCTRL
        // ya corre como administrador se corre como siempre (y se lee su error); si no, se le pide
        // a Windows que lo corra elevado (la ventana de permiso); entonces solo se sabe su codigo.
        static Resultado CorrerAdmin(string exe, string args, int segundos)
        {
            bool admin = false;
            try { using (WindowsIdentity yo = WindowsIdentity.GetCurrent()) admin = new WindowsPrincipal(yo).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { }
            if (admin) return Correr(exe, args, segundos);

            var r = new Resultado();
            try
            {
                var psi = new ProcessStartInfo(exe, args) { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
                using (Process p = Process.Start(psi))
                {
                    if (!p.WaitForExit(segundos * 1000))
                    {
                        try { p.Kill(); } catch { }
                        r.Codigo = -1; r.Salida = T.L("No contesto a tiempo.", "Timed out.");
                    }
                    else
                    {
                        r.Codigo = p.ExitCode;
                        if (r.Codigo != 0) r.Salida = T.L("termino con el codigo ", "exited with code ") + r.Codigo + ".";
                    }
                }
            }
            catch (Win32Exception ex)
            {
                r.Codigo = -1;
                r.Salida = ex.NativeErrorCode == 1223   // ERROR_CANCELLED: dijeron que no en la ventana de permiso
                    ? T.L("no se dio el permiso de administrador.", "administrator permission was not given.") : ex.Message;
            }
            catch (Exception ex) { r.Codigo = -1; r.Salida = ex.Message; }
            return r;
        }
    }
}
