/*
 * Tests setting up this PC's tunnel, with a WireGuard stub directory placed first on PATH and a
 * scrcpy stub folder in Config.Scrcpy. RMTCTRL_ESTADO points at a fresh temp path for each test,
 * and the constructor signs in as the technician. Dispose restores PATH, RMTCTRL_ESTADO, TunelConf
 * and Scrcpy, saves Config and deletes the folder. Results are checked through Local and Api and
 * by reading the written .conf back with LeerConf. ConPanelQueRechaza swaps in a local HTTP
 * listener to test refusal messages, and the last test drives VentanaPreparar on its own UI thread
 * via Comun.EnVentana.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ElvaVex
{
    // El tunel de esta PC por Local y VentanaPreparar, como los llama el programa, con los
    // sustitutos de WireGuard (stubs/wireguard en el PATH) y el panel (stubs/panel).
    public class TunelTests : IDisposable
    {
        /// <summary>
        /// Resolved once by walking up from the test binaries to the folder that holds
        /// stubs/wireguard.
        /// </summary>
        static readonly string Raiz = BuscarRaiz();
        /// <summary>
        /// The values from before the test, restored in Dispose.
        /// </summary>
        readonly string _path = Environment.GetEnvironmentVariable("PATH"), _estadoAntes = Environment.GetEnvironmentVariable("RMTCTRL_ESTADO");
        /// <summary>
        /// Only a path; the folder is created by whatever needs it and deleted in Dispose.
        /// </summary>
        readonly string _estado = Path.Combine(Path.GetTempPath(), "rmtctrl-tunel-" + Guid.NewGuid().ToString("N"));
        readonly string _scrcpyAntes = Config.Scrcpy;

        public TunelTests()
        {
            Environment.SetEnvironmentVariable("RMTCTRL_ESTADO", _estado);
            // Prepending puts the stub directory ahead of any WireGuard installed elsewhere on
            // PATH.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Raiz, "stubs", "wireguard") + Path.PathSeparator + _path);
            Config.Idioma = "es";
            // Empty means no prepared tunnel, the state every test starts from.
            Config.TunelConf = "";
            Config.Scrcpy = Path.Combine(Raiz, "stubs", "scrcpy");   // su adb.exe hace la llave ADB
            Comun.Entrar("tecnico@rmtctrl.test", "Tecnico2026!");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", _path);
            Environment.SetEnvironmentVariable("RMTCTRL_ESTADO", _estadoAntes);
            // Saving makes the restored TunelConf and Scrcpy replace what PrepararAcceso wrote to
            // config.txt.
            Config.TunelConf = ""; Config.Scrcpy = _scrcpyAntes; Config.Guardar();
            // A failure to delete the folder is ignored.
            try { Directory.Delete(_estado, true); } catch { }
        }

        static string BuscarRaiz()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "stubs", "wireguard"))) return d.FullName;
            // Reached only when no ancestor folder contains stubs/wireguard.
            throw new Exception("no encuentro stubs/wireguard");
        }

        // La .conf como la lee WireGuard: "seccion.clave" -> valor.
        static Dictionary<string, string> LeerConf(string ruta)
        {
            // Keys are the section plus the name. For example, "PrivateKey = abc=" under
            // [Interface] becomes Interface.PrivateKey -> "abc=". The name is the text before the
            // first '=' and the value is everything after it, so base64 padding is kept.
            var d = new Dictionary<string, string>(); string sec = "";
            foreach (string l in File.ReadAllLines(ruta).Select(x => x.Trim()).Where(x => x.Length > 0))
                if (l.StartsWith("[")) sec = l.Trim('[', ']');
                else d[sec + "." + l.Split('=')[0].Trim()] = l.Substring(l.IndexOf('=') + 1).Trim();
            return d;
        }

        /// <summary>
        /// A WireGuard key decodes from base64 to 32 bytes; invalid base64 throws instead of
        /// returning false.
        /// </summary>
        static bool Llave(string s) { return Convert.FromBase64String(s).Length == 32; }

        [Fact]
        public void PrepararAccesoDejaElTunelArribaConSuConfYLaLlaveAdb()
        {
            var pasos = new List<string>();
            // Null means success; each progress line is appended to pasos.
            Assert.Null(Local.PrepararAcceso(pasos.Add));
            Assert.Contains(pasos, p => p.StartsWith("Registrando esta PC"));
            Assert.True(Local.TunelArriba());

            // The .conf is written in Config.Carpeta, and its path is saved to config.txt.
            Assert.Equal(Path.Combine(Config.Carpeta, "rmtctrl.conf"), Config.TunelConf);
            Assert.Contains("TunelConf=" + Config.TunelConf, File.ReadAllLines(Path.Combine(Config.Carpeta, "config.txt")));
            var conf = LeerConf(Config.TunelConf);
            var peer = Api.MiPeer();
            string pub = Local.Correr(Tunel.Wg, "show rmtctrl", 10).Salida;
            Assert.True(Llave(conf["Interface.PrivateKey"]));
            Assert.Contains("public key: " + peer["wg_pub"], pub);      // la publica que tiene el panel es la de esta .conf
            // The address is the tunnel IP the panel assigned, as a /32.
            Assert.Equal(peer["ip_tunel"] + "/32", conf["Interface.Address"]);
            Assert.StartsWith("10.8.255.", Convert.ToString(peer["ip_tunel"]));
            // The Peer section must use the server values from the panel config: the public key,
            // the technician's routes, the endpoint and a 25-second keepalive.
            Assert.Equal(Api.LeerConfig("wg_server_pub"), conf["Peer.PublicKey"]);
            Assert.Contains("10.8.1.0/24", Api.RedTecnico());          // la red de ELD
            Assert.Equal(Api.RedTecnico(), conf["Peer.AllowedIPs"]);
            Assert.Equal(Api.LeerConfig("wg_endpoint"), conf["Peer.Endpoint"]);
            Assert.Equal("25", conf["Peer.PersistentKeepalive"]);

            // The resulting ADB key must be registered in every org the technician belongs to.
            string llave = Local.LlaveAdb(false);
            Assert.NotNull(llave);
            Assert.NotEmpty(Api.Orgs);
            foreach (Api.Org o in Api.Orgs)
                Assert.Contains(llave, Api.Lista("/rest/v1/llaves_adb?select=llave&org_id=eq." + o.Id).Select(f => Convert.ToString(f["llave"])));
        }

        [Fact]
        public void DesconectarApagaYConectarPrendeOtraVez()
        {
            Assert.Null(Local.PrepararAcceso(null));
            // Disconnecting returns true only when there was a tunnel to take down; the second
            // call returns false.
            Assert.True(Local.TunelDesconectar());
            Assert.False(Local.TunelArriba());
            Assert.False(Local.TunelDesconectar());         // ya no hay servicio que quitar
            // A null reason means the tunnel was brought up.
            Assert.Null(Local.TunelConectarMotivo());
            Assert.True(Local.TunelArriba());
        }

        [Fact]
        public void PrepararOtraVezConElTunelArribaLoDejaArribaConLaConfNueva()
        {
            Assert.Null(Local.PrepararAcceso(null));
            string primera = File.ReadAllText(Config.TunelConf);
            Assert.Null(Local.PrepararAcceso(null));     // WireGuard no instala sobre un tunel que corre
            Assert.True(Local.TunelArriba());
            // The second preparation writes a new .conf, and the running tunnel must now show its
            // public key.
            Assert.NotEqual(primera, File.ReadAllText(Config.TunelConf));
            Assert.Contains("public key: " + Api.MiPeer()["wg_pub"], Local.Correr(Tunel.Wg, "show rmtctrl", 10).Salida);
        }

        [Fact]
        public void SinWireGuardDiceQueFalta()
        {
            // Drops every PATH directory that contains wireguard.exe, including the stub
            // directory, so Tunel.Listo becomes false.
            Environment.SetEnvironmentVariable("PATH", string.Join(Path.PathSeparator.ToString(),
                _path.Split(Path.PathSeparator).Where(d => !File.Exists(Path.Combine(d, "wireguard.exe")))));
            Assert.False(Tunel.Listo);
            Assert.StartsWith("WireGuard no esta instalado", Local.PrepararAcceso(null));
            Assert.StartsWith("WireGuard no esta instalado", Local.TunelConectarMotivo());
            Assert.False(Local.TunelArriba());
            Assert.False(Local.TunelDesconectar());
        }

        [Fact]
        public void SinConfOConfMalaDiceElMotivo()
        {
            // TunelConf is empty here and is then pointed at a missing file; both cases ask the
            // user to prepare the PC.
            Assert.Contains("Preparar esta PC", Local.TunelConectarMotivo());
            Config.TunelConf = Path.Combine(_estado, "no-esta.conf");
            Assert.Contains("Preparar esta PC", Local.TunelConectarMotivo());

            Directory.CreateDirectory(_estado);
            Config.TunelConf = Path.Combine(_estado, "malo.conf");
            // A valid private key from the stub's genkey with an address whose octet is 300, so
            // bringing the tunnel up fails and the reason quotes that address.
            File.WriteAllText(Config.TunelConf, "[Interface]\nPrivateKey = " + Local.Correr(Tunel.Wg, "genkey", 10).Salida
                + "\nAddress = 10.8.300.2/32\n");
            string motivo = Local.TunelConectarMotivo();
            Assert.StartsWith("WireGuard no prendio el tunel", motivo);
            Assert.Contains("10.8.300.2/32", motivo);
            Assert.False(Local.TunelArriba());
        }

        // Un panel que contesta 'contexto' y rechaza todo lo demas con un 403, como su RLS.
        static void ConPanelQueRechaza(string contexto, Action prueba)
        {
            // Binding to port 0 lets the OS choose a free port; the listener is stopped so
            // HttpListener can take that port.
            var t = new TcpListener(IPAddress.Loopback, 0); t.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)t.LocalEndpoint).Port; t.Stop();
            var http = new HttpListener(); http.Prefixes.Add(url + "/"); http.Start();
            new Thread(() =>
            {
                try
                {
                    // Serves requests until http.Stop makes GetContext throw, which ends the
                    // background thread through the empty catch.
                    while (true)
                    {
                        var c = http.GetContext();
                        // Only the contexto RPC gets a 200 with the given JSON; every other
                        // request gets a 403 with a row-level security message.
                        bool ctx = c.Request.Url.AbsolutePath == "/rest/v1/rpc/contexto";
                        c.Response.StatusCode = ctx ? 200 : 403;
                        byte[] b = Encoding.UTF8.GetBytes(ctx ? contexto : "{\"message\":\"new row violates row-level security policy\"}");
                        c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            // Config.Panel points at this listener only while prueba runs, and is restored even if
            // prueba throws.
            string antes = Config.Panel; Config.Panel = url;
            try { prueba(); } finally { Config.Panel = antes; http.Stop(); }
        }

        [Fact]
        public void PanelQueRechazaOSinOrganizacion()
        {
            // With one org, registration is attempted, and the 403 text must appear in the
            // returned reason.
            ConPanelQueRechaza("{\"superadmin\":false,\"orgs\":[{\"id\":\"x\",\"nombre\":\"X\",\"prefijo\":\"X\",\"rol\":\"tecnico\",\"red\":7}]}", () =>
            {
                string falta = Local.PrepararAcceso(null);
                Assert.StartsWith("El panel no acepto esta PC", falta);
                Assert.Contains("row-level security", falta);
            });
            // With no orgs, preparation must stop before registering and say why.
            ConPanelQueRechaza("{\"superadmin\":false,\"orgs\":[]}", () =>
                Assert.StartsWith("Tu usuario no pertenece a ninguna organizacion", Local.PrepararAcceso(null)));
            // Neither refusal may write a .conf or bring the tunnel up.
            Assert.Equal("", Config.TunelConf);
            Assert.False(Local.TunelArriba());
        }

        [Fact]
        public void VentanaPrepararMuestraElEstadoYPrepara()
        {
            Comun.EnVentana(() => new VentanaPreparar(), f =>
            {
                // Looks up controls by Name anywhere in the form; Single fails if a name is
                // missing or repeated.
                Func<string, string> texto = n => f.Controls.Find(n, true).Single().Text;
                Assert.StartsWith("Instalado", texto("wireguard"));
                Assert.StartsWith("Apagado", texto("tunel"));
                Assert.Equal(Api.RedTecnico(), texto("redes"));

                var boton = (Button)f.Controls.Find("preparar", true).Single();
                // The button stays disabled while preparation runs; the loop pumps messages every
                // 20 ms for up to 60 s until the button is enabled again.
                boton.PerformClick();
                Assert.False(boton.Enabled);
                for (DateTime fin = DateTime.Now.AddSeconds(60); !boton.Enabled && DateTime.Now < fin; Thread.Sleep(20)) Application.DoEvents();
                Assert.True(boton.Enabled);

                Assert.StartsWith("Listo", texto("resultado"));
                Assert.Contains("Registrando esta PC en el panel", texto("pasos"));
                // The tunnel label must show the IP the panel assigned.
                Assert.Equal("Conectado · IP " + Api.MiPeer()["ip_tunel"], texto("tunel"));
                Assert.StartsWith("Lista", texto("llave"));
            });
            // The tunnel stays up after the form closes.
            Assert.True(Local.TunelArriba());

            Config.Scrcpy = "";   // sin scrcpy no hay adb.exe
            Comun.EnVentana(() => new VentanaPreparar(), f => Assert.Equal("No encontrado", f.Controls.Find("adb", true).Single().Text));
        }
    }
}
