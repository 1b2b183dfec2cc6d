/*
 * Tests sign-in, session storage, the main window and the Caja, Config and T classes against the
 * panel at Comun.Panel. Config and Api are static, so the constructor resets the panel address,
 * the language and the first-run tunnel question before each test, and the tests sign in or out
 * before checking the session. The window tests open forms through Comun.EnVentana, reach private
 * fields with Comun.Campo, call protected methods with Comun.Llamar, and assert on the Spanish
 * texts word for word. Tests that change the panel address, settings or codes put them back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ElvaVex
{
    // Arranque, entrada, ventana principal y las clases base (Caja, Config, T).
    public class BaseTests
    {
        /// <summary>
        /// Credentials of the technician account the sign-in tests use.
        /// </summary>
        const string Tecnico = "tecnico@rmtctrl.test", ClaveTecnico = "Tecnico2026!";

        public BaseTests()
        {
            Config.Panel = Comun.Panel;
            // Spanish is set because the asserted messages are the Spanish texts.
            Config.Idioma = "es";
            Config.NoOfrecerTunel = true;   // sin la pregunta de la primera vez: la prueba no la contesta
        }

        /// <summary>
        /// Clicks the form's AcceptButton, the same action as pressing Enter in the form.
        /// </summary>
        static void Pulsar(Form f) { ((Button)f.AcceptButton).PerformClick(); }

        [Fact]
        public void EntrarConCorreoYClave()
        {
            // Signing out first makes the later HaySesion check depend only on this sign-in.
            Api.Salir();
            Comun.EnVentana(() => new VentanaEntrar(), f =>
            {
                // Text boxes are taken in control order: the first is the email, the second the
                // password.
                TextBox[] c = f.Controls.OfType<TextBox>().ToArray();
                c[0].Text = Tecnico; c[1].Text = ClaveTecnico;
                Pulsar(f);
                // An OK DialogResult is what lets the dialog close as signed in.
                Assert.Equal(DialogResult.OK, f.DialogResult);
            });
            Assert.True(Api.HaySesion);
            Assert.Equal(Tecnico, Api.Correo);
        }

        [Fact]
        public void EntradaConCampoVacioOClaveMalaDaSuMensajeYSigueAbierta()
        {
            Api.Salir();
            Comun.EnVentana(() => new VentanaEntrar(), f =>
            {
                TextBox[] c = f.Controls.OfType<TextBox>().ToArray();
                Label err = Comun.Campo<Label>(f, "_err");
                // An empty password gives the fill-in message. A wrong one gives the
                // incorrect-credentials message, and DialogResult stays None, so the form remains
                // open with no session.
                c[0].Text = Tecnico; c[1].Text = "";
                Pulsar(f);
                Assert.Equal("Escribe tu correo y tu contrasena.", err.Text);
                c[1].Text = "no-es-la-clave";
                Pulsar(f);
                Assert.StartsWith("Correo o contrasena incorrectos", err.Text);
                Assert.Equal(DialogResult.None, f.DialogResult);
            });
            Assert.False(Api.HaySesion);
        }

        [Fact]
        public void AlVolverAAbrirLaSesionSeRecuperaYSalirLaOlvida()
        {
            Comun.Entrar(Tecnico, ClaveTecnico);
            // Un arranque nuevo: nada en memoria, solo sesion.dat en Config.Carpeta.
            typeof(Api).GetField("_token", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Assert.False(Api.HaySesion);
            Api.CargarSesion();
            Assert.True(Api.HaySesion);
            Assert.Equal(Tecnico, Api.Correo);

            // After Salir, CargarSesion finds nothing, so Salir removes what CargarSesion reads.
            Api.Salir();
            Api.CargarSesion();
            Assert.False(Api.HaySesion);
        }

        [Fact]
        public void VentanaPrincipalListaBuscaFiltraYMuestraElDetalle()
        {
            // A second account whose list includes both ELD and NOR devices.
            Comun.Entrar("super@rmtctrl.test", "Super2026!");
            // Starts empty, so the later assert shows the click is what set it.
            Config.UltimaCaja = "";
            Comun.EnVentana(() => new VentanaPrincipal(), f =>
            {
                Panel lista = Comun.Campo<Panel>(f, "_lista");
                // Rereads the list on each call, because searching and filtering change the items
                // it holds.
                Func<List<Caja>> cajas = () => lista.Controls.OfType<CajaItem>().Select(i => i.Caja).ToList();
                Assert.Contains(cajas(), c => c.IdSoporte == "ELD-0001");
                Assert.Contains(cajas(), c => c.IdSoporte == "NOR-0001");
                // One unused code at first; the F5 step adds a second.
                Assert.Contains(lista.Controls.OfType<Label>(), l => l.Text.Contains("CODIGOS DE INSTALACION SIN USAR  1"));

                // el aviso de los activos sin senal (ELD-0003, 3 h sin reportar; umbral 60 min)
                Panel aviso = Comun.Campo<Panel>(f, "_aviso");
                Assert.True(aviso.Visible);
                Assert.Contains(aviso.Controls.OfType<BotonPlano>(), b => b.Text.StartsWith("ELD-0003"));

                // buscar
                Comun.Campo<TextBox>(f, "_buscar").Text = "luna";
                // "luna" matches only ELD-0002; clearing the search brings the full list back.
                Assert.Equal(new[] { "ELD-0002" }, cajas().Select(c => c.IdSoporte).ToArray());
                Comun.Campo<TextBox>(f, "_buscar").Text = "";

                // chips de estado y de organizacion
                FlowLayoutPanel chips = Comun.Campo<FlowLayoutPanel>(f, "_chips");
                // The "por aprobar" chip keeps only pendiente devices, and "todas" undoes it. The
                // NOR chip keeps only that organization's OrgId, and "Todas" undoes it.
                chips.Controls.OfType<BotonPlano>().First(b => (string)b.Tag == "por aprobar").PerformClick();
                Assert.NotEmpty(cajas());
                Assert.All(cajas(), c => Assert.Equal("pendiente", c.Estado));
                chips.Controls.OfType<BotonPlano>().First(b => (string)b.Tag == "todas").PerformClick();
                chips.Controls.OfType<BotonPlano>().First(b => b.Text.StartsWith("NOR ")).PerformClick();
                Assert.NotEmpty(cajas());
                Assert.All(cajas(), c => Assert.Equal(Api.Orgs.Find(o => o.Prefijo == "NOR").Id, c.OrgId));
                chips.Controls.OfType<BotonPlano>().First(b => b.Text.StartsWith("Todas")).PerformClick();

                // el detalle: tarjetas del reporte, datos, diagnostico y ultimas sesiones
                CajaItem item = lista.Controls.OfType<CajaItem>().First(i => i.Caja.IdSoporte == "ELD-0001");
                // Clicking an item shows its detail and saves its Id as the last device.
                Comun.Llamar(item, "OnClick", EventArgs.Empty);
                Assert.Equal(item.Caja.Id, Config.UltimaCaja);
                string[] textos = Comun.Todos(Comun.Campo<Panel>(f, "_detalle")).Select(c => c.Text).ToArray();
                Assert.Contains(item.Caja.Titulo, textos);
                Assert.Contains("ULTIMAS SESIONES", textos);
                Assert.Contains("DIAGNOSTICO DEL AGENTE", textos);
                // "Accesible ahora": el hilo de fondo contesta aunque la tarjeta aun no estuviera en pantalla
                Func<bool> responde = () => Comun.Todos(Comun.Campo<Panel>(f, "_detalle")).Any(c => c.Text == "Si, responde por el tunel");
                // Polls for up to 10 seconds in 20 ms steps, pumping messages so the background
                // check can update the card.
                for (DateTime fin = DateTime.Now.AddSeconds(10); !responde() && DateTime.Now < fin; System.Threading.Thread.Sleep(20)) Application.DoEvents();
                Assert.True(responde());

                // F5 recarga: un codigo nuevo aparece en la lista
                Api.InsertarUno("codigos_instalacion", new Dictionary<string, object> { { "cliente", "Prueba F5" } });
                Comun.Llamar(f, "OnKeyDown", new KeyEventArgs(Keys.F5));
                Assert.Contains(lista.Controls.OfType<Label>(), l => l.Text.Contains("CODIGOS DE INSTALACION SIN USAR  2"));
                Api.BorrarCodigo(Convert.ToString(Api.CodigosPendientes().First(k => Convert.ToString(k["cliente"]) == "Prueba F5")["codigo"]));

                // el selector de calidad de scrcpy queda en Config
                Control seg = Comun.Todos(Comun.Campo<Panel>(f, "_detalle")).First(c => c.Cursor == Cursors.Hand && c.Height == 30 && !(c is Button));
                Comun.Llamar(seg, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, seg.Width - 5, 10, 0));
                Assert.Equal(2, Config.Perfil);

                // el refresco de cada minuto, sin panel: el aviso de la falta de conexion
                Config.Panel = "http://127.0.0.1:1";
                Comun.Llamar(f, "Cargar", true);
                Assert.StartsWith("Sin conexion con el panel", (string)aviso.Tag);
            });
            // The panel address is put back after the window closes, for the tests that follow.
            Config.Panel = Comun.Panel;
        }

        [Fact]
        public void LosAjustesSeGuardanYSeLeenAlArrancar()
        {
            // Saves values other than the defaults, overwrites them in memory, and reads them back
            // from the file; afterwards T.En is true, so T.L returns the English text.
            Config.Idioma = "en"; Config.TemaOscuro = true; Config.Perfil = 0; Config.Scrcpy = "/opt/scrcpy";
            Config.Guardar();
            Config.Idioma = "es"; Config.TemaOscuro = false; Config.Perfil = 1; Config.Scrcpy = "";
            Config.Leer();
            Assert.True(T.En);
            Assert.Equal("Devices", T.L("Dispositivos", "Devices"));
            Assert.True(Config.TemaOscuro);
            Assert.Equal(0, Config.Perfil);
            Assert.Equal("/opt/scrcpy", Config.Scrcpy);
            // Writes defaults back so the saved file does not carry English or the dark theme into
            // later runs.
            Config.Idioma = "es"; Config.TemaOscuro = false; Config.Scrcpy = ""; Config.Guardar();
        }

        internal static Dictionary<string, object> Fila(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // Arguments must come in key/value pairs: an even index is a key and the next index
            // its value.
            for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        [Fact]
        public void CajaLeeLaFilaYElReporteDelAgente()
        {
            // The nested diagnostico row carries the agent's report. "8787:tok" is split into the
            // port and the token, and root false becomes Raiz false.
            Caja c = Caja.De(Fila("id", "1", "id_soporte", "ELD-0009", "cliente", "Farmacia", "nombre_dispositivo", null,
                "version_agente", "1.4.7", "ultimo_contacto", DateTime.UtcNow.AddMinutes(-5).ToString("o"),
                "diagnostico", Fila("via", "app", "root", false, "visor", "8787:tok", "canal", "play", "ajustes", true, "paquete", "com.elvavex.agente")));
            // A null nombre_dispositivo reads as empty, so Titulo falls back to the client name. A
            // contact 5 minutes ago gives 4 to 5 minutes and counts as online.
            Assert.Equal("", c.NombreDispositivo);
            Assert.Equal("Farmacia", c.Titulo);
            Assert.InRange(c.MinutosDesdeContacto, 4, 5);
            Assert.True(c.EnLinea);
            Assert.True(c.TieneAgente);
            Assert.Equal(false, c.Raiz);
            Assert.True(c.Autorizada);
            Assert.Equal(8787, c.VisorPuerto);
            Assert.Equal("tok", c.VisorToken);
            Assert.Equal("play", c.Origen);
            // A report from the com.elvavex.agente package marks the device as carrying the old
            // package.
            Assert.True(c.PaqueteViejo);
        }

        [Fact]
        public void CajaSinReporteNiContactoQuedaSinSenal()
        {
            Caja c = Caja.De(Fila("id", "2", "id_soporte", "ELD-0010", "cliente", "", "ultimo_contacto",
                DateTime.UtcNow.AddMinutes(-90).ToString("o"), "diagnostico", null));
            // With an empty client, Titulo falls back to id_soporte. A null diagnostico means no
            // agent, Raiz unknown (null) and port 0.
            Assert.Equal("ELD-0010", c.Titulo);
            Assert.False(c.EnLinea);
            Assert.False(c.TieneAgente);
            Assert.Null(c.Raiz);
            Assert.Equal(0, c.VisorPuerto);
            Assert.False(c.PaqueteViejo);
            // 90 minutes is shown as "hace 1 h"; a row with no contact at all is shown as "nunca".
            Assert.Equal("hace 1 h", Caja.HaceCuanto(c.UltimoContacto));
            Assert.Equal("nunca", Caja.HaceCuanto(Caja.De(Fila("id", "3")).UltimoContacto));
        }
    }
}
