/*
 * Tests the paths that reach a device through its agent. CajaSuplente runs stubs/caja/caja.py with
 * python3 for one root device and one app device (address, port, token), waits until the port
 * answers, and reads back what the script recorded through the /estado request. AgenteTests gets a
 * single CajaSuplente through IClassFixture, so the script and its recorded state last across all
 * tests in the class; a test that stops it starts it again. The viewer tests open VentanaVisor
 * through Comun.EnVentana, feed it input by invoking its protected handlers through reflection,
 * and compare the script's log, text and tap position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace ElvaVex
{
    // Un caja.py propio (stubs/caja) en IPs de prueba: un equipo por root y uno por app.
    public sealed class CajaSuplente : IDisposable
    {
        /// <summary>
        /// The command line passes IpRoot as the root device and Ip:Puerto:Token as the app device.
        /// </summary>
        public const string Ip = "127.0.0.13", IpRoot = "127.0.0.12", Token = "tok-prueba";
        public const int Puerto = 8788;
        Process _p;

        public CajaSuplente() { Arrancar(); }

        public void Arrancar()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "stubs", "caja", "caja.py"))) dir = Path.GetDirectoryName(dir);
            Assert.NotNull(dir);
            _p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(dir, "stubs", "caja", "caja.py") + "\" --root "
                + IpRoot + " --app " + Ip + ":" + Puerto + ":" + Token) { UseShellExecute = false, RedirectStandardOutput = true });
            // Waits up to 100 × 100 ms = 10 s for the port and carries on either way, so a slow
            // start shows up in the test that needs it.
            for (int i = 0; i < 100 && !Local.Alcanzable(Ip, Puerto); i++) Thread.Sleep(100);
        }

        /// <summary>
        /// Errors are ignored so Parar can run on a process that has already exited, as when
        /// Dispose follows a test that stopped it.
        /// </summary>
        public void Parar() { try { _p.Kill(); _p.WaitForExit(5000); } catch { } }
        public void Dispose() { Parar(); }

        internal Dictionary<string, object> Estado()
        {
            bool ok;
            // ok false fails with the response body as the message.
            string s = Local.PedirAlAgente(Ip, Puerto, Token, "/estado", out ok);
            Assert.True(ok, s);
            // JavaScriptSerializer turns JSON arrays into ArrayList and small whole numbers into
            // int, which is why the tests cast to those types.
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s);
        }
    }

    public class AgenteTests : IClassFixture<CajaSuplente>
    {
        const string Ip = CajaSuplente.Ip, Token = CajaSuplente.Token;
        const int Puerto = CajaSuplente.Puerto;
        readonly CajaSuplente _caja;
        public AgenteTests(CajaSuplente caja) { _caja = caja; }

        /// <summary>
        /// The viewer's title is built from these fields, which is why "ELD-0099 - Caja prueba" is
        /// expected.
        /// </summary>
        static readonly Caja Equipo = new Caja { IdSoporte = "ELD-0099", NombreDispositivo = "Caja prueba", Via = "app" };

        // Espera en el hilo de la ventana, dejando correr sus mensajes.
        static void Esperar(Func<bool> cond, string que)
        {
            // Checks every 50 ms until a 10-second deadline; the assert evaluates the condition
            // once more so that it reports the final state.
            var fin = DateTime.Now.AddSeconds(10);
            while (!cond() && DateTime.Now < fin) { Application.DoEvents(); Thread.Sleep(50); }
            Assert.True(cond(), "no paso: " + que);
        }

        // Llama a un metodo protegido (OnMouseDown...): el mismo camino que un evento de verdad.
        static void Llamar(object o, string metodo, params object[] args)
        {
            // NonPublic is included so protected overrides such as OnMouseDown and ProcessCmdKey
            // can be found and invoked.
            o.GetType().GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
        }

        static void Clic(Control c, MouseButtons b, int x1, int y1, int x2, int y2)
        {
            // Press at one point and release at another: the same point makes a tap, different
            // points make a drag.
            Llamar(c, "OnMouseDown", new MouseEventArgs(b, 1, x1, y1, 0));
            Llamar(c, "OnMouseUp", new MouseEventArgs(b, 1, x2, y2, 0));
        }

        /// <summary>
        /// Joins the recorded log entries with "|" so a test can search them and compare positions
        /// in one string.
        /// </summary>
        static string Log(Dictionary<string, object> e) { return string.Join("|", ((System.Collections.ArrayList)e["log"]).ToArray()); }

        [Fact]
        public void Visor_MuestraPantalla_YMandaRatonYTeclado()
        {
            Comun.EnVentana(() => new VentanaVisor(Equipo, Ip, Puerto, Token), f =>
            {
                Assert.Equal("ELD-0099 - Caja prueba", f.Text);
                var pic = (PictureBox)f.Controls.Find("pantalla", true)[0];
                // Waits until a frame 480 pixels wide is shown, which also means the viewer has
                // its image size for scaling.
                Esperar(() => pic.Image != null && pic.Image.Width == 480, "un cuadro en la ventana");
                Application.DoEvents();
                // La imagen 480x270 llena la pantalla (o va centrada a escala): el centro es (240,135).
                int cx = pic.ClientSize.Width / 2, cy = pic.ClientSize.Height / 2;
                // A tap at the center, then a 200-pixel horizontal drag, then a right click, which
                // is expected to be logged as the back key.
                Clic(pic, MouseButtons.Left, cx, cy, cx, cy);
                Clic(pic, MouseButtons.Left, cx - 100, cy, cx + 100, cy);
                Clic(pic, MouseButtons.Right, cx, cy, cx, cy);
                // The typed text includes ñ, checking that characters outside ASCII reach the
                // device unchanged.
                foreach (char ch in "holañ") Llamar(f, "OnKeyPress", new KeyPressEventArgs(ch));
                // Enter goes through ProcessCmdKey with an empty Message, as a key the form
                // handles before KeyPress would.
                Llamar(f, "ProcessCmdKey", new Message(), Keys.Enter);
                // Enter is sent last, so once it is logged all the earlier input has arrived.
                Esperar(() => Log(_caja.Estado()).Contains("tecla enter"), "la tecla Enter llego");
                var e = _caja.Estado();
                Assert.Equal("holañ", e["texto"]);
                var t = (System.Collections.ArrayList)e["toque"];
                // Allows ±2 pixels around (240,135) for rounding when mapping control coordinates
                // to the image.
                Assert.InRange((int)t[0], 238, 242);
                Assert.InRange((int)t[1], 133, 137);
                string log = Log(e);
                Assert.Contains("deslizar ", log);
                Assert.Contains("tecla atras", log);
                // The text must be logged before Enter, in the order typed.
                Assert.True(log.IndexOf("texto h") < log.IndexOf("texto a") && log.IndexOf("texto a") < log.IndexOf("tecla enter"), log);
            });
            // Cerrada la ventana, ya no pide cuadros.
            Thread.Sleep(500);
            // Reads the frame counter, waits one second and reads it again; an unchanged count
            // means the closed viewer no longer asks for frames.
            int antes = (int)_caja.Estado()["cuadros"];
            Thread.Sleep(1000);
            Assert.Equal(antes, (int)_caja.Estado()["cuadros"]);
        }

        [Fact]
        public void AbrirYCerrarAdb_ElRecuerdoSeRenueva()
        {
            bool ok;
            // Opens adb through the agent for 30 minutes; the reply repeats the minutes.
            string r = Local.PedirAlAgente(Ip, Puerto, Token, "/adb?on=1&min=30", out ok);
            Assert.True(ok, r);
            Assert.Equal("adb abierto 30 min", r);
            // After forgetting, the memory is null (unknown). A probe finds adb open and stores
            // true.
            Local.OlvidarAdb(Ip);
            Assert.Null(Local.AdbAbiertoEnMemoria(Ip));
            Assert.True(Local.ProbarAdbAbierto(Ip));
            Assert.Equal(true, Local.AdbAbiertoEnMemoria(Ip));

            r = Local.PedirAlAgente(Ip, Puerto, Token, "/adb?on=0", out ok);
            Assert.True(ok, r);
            Assert.Equal("adb cerrado", r);
            Assert.Equal(true, Local.AdbAbiertoEnMemoria(Ip));     // recordado: no se vuelve a preguntar
            Assert.True(Local.ProbarAdbAbierto(Ip));
            // Once forgotten again, the probe asks the device, finds adb closed and remembers
            // false.
            Local.OlvidarAdb(Ip);
            Assert.False(Local.ProbarAdbAbierto(Ip));
            Assert.Equal(false, Local.AdbAbiertoEnMemoria(Ip));
        }

        [Fact]
        public void BuscarAdb_SiEnRoot_NoEnAppCerrada()
        {
            // The root device answers adb with no request to its agent. The app device, with adb
            // closed and its memory cleared, reports false.
            Local.OlvidarAdb(CajaSuplente.IpRoot);
            Assert.True(Local.ProbarAdbAbierto(CajaSuplente.IpRoot));
            bool ok;
            Local.PedirAlAgente(Ip, Puerto, Token, "/adb?on=0", out ok);
            Local.OlvidarAdb(Ip);
            Assert.False(Local.ProbarAdbAbierto(Ip));
        }

        [Fact]
        public void AceptarActualizacion_ContestaAbierto()
        {
            bool ok;
            string r = Local.PedirAlAgente(Ip, Puerto, Token, "/actualizar?ya=1", out ok);
            Assert.True(ok, r);
            Assert.StartsWith("abierto", r);
        }

        [Fact]
        public void Alcanzable_SiYNo()
        {
            Assert.True(Local.Alcanzable(Ip, Puerto));
            Assert.False(Local.Alcanzable("127.0.0.4", 8787));
        }

        [Fact]
        public void Errores_TokenMalo_Y_AgenteApagado()
        {
            bool ok;
            // A wrong token gives ok false and a reply with the 401 status and "token incorrecto".
            // An unreachable agent gives a message in the current language.
            string r = Local.PedirAlAgente(Ip, Puerto, "otro", "/actualizar?ya=1", out ok);
            Assert.False(ok);
            Assert.Contains("401", r);
            Assert.Contains("token incorrecto", r);
            r = Local.PedirAlAgente("127.0.0.4", 8787, "x", "/adb?on=0", out ok);
            Assert.False(ok);
            Assert.Contains(T.L("no responde", "doesn't respond"), r);
        }

        [Fact]
        public void Visor_DiceQueElAgenteNoResponde_YReintenta()
        {
            Comun.EnVentana(() => new VentanaVisor(Equipo, Ip, Puerto, Token), f =>
            {
                var pic = (PictureBox)f.Controls.Find("pantalla", true)[0];
                var estado = f.Controls.Find("estado", true)[0];
                Esperar(() => pic.Image != null, "un cuadro");
                // With the script stopped, the status line must say the agent does not respond.
                // Once Arrancar starts a new process, it must return to Live, which shows the
                // viewer keeps retrying.
                _caja.Parar();
                Esperar(() => estado.Text.Contains(T.L("no responde", "doesn't respond")), "el aviso de que no responde");
                _caja.Arrancar();
                Esperar(() => estado.Text.StartsWith(T.L("En vivo", "Live")), "vuelve a verse");
            });
            // A viewer opened with the wrong token shows the 401 in its status line.
            Comun.EnVentana(() => new VentanaVisor(Equipo, Ip, Puerto, "otro"), f =>
            {
                var estado = f.Controls.Find("estado", true)[0];
                Esperar(() => estado.Text.Contains("401"), "el token rechazado");
            });
        }
    }
}
