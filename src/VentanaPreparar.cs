/*
 * A dialog with one row each for WireGuard, the running tunnel and its IP, the technician's
 * networks, scrcpy, adb and the ADB key, plus a button that runs Local.PrepararAcceso. Refrescar
 * fills every row on the UI thread. Lookups wrapped in Probar have their failures caught, so they
 * read as absent instead of throwing. Preparar disables its button and runs PrepararAcceso on a
 * background thread. Each step text and the final result come back through EnVentana, which posts
 * to the window with BeginInvoke. Once the result arrives, the rows are refreshed and the button
 * is enabled again.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ElvaVex
{
    // "Preparar esta PC": muestra lo que esta PC tiene para llegar a las cajas (WireGuard,
    // el tunel y su IP, las redes, scrcpy, adb y su llave) y lo deja listo con Local.PrepararAcceso.
    internal class VentanaPreparar : Form
    {
        private readonly Label _wireguard, _tunel, _redes, _scrcpy, _adb, _llave, _resultado;
        private readonly TextBox _pasos;
        private readonly Button _preparar;

        public VentanaPreparar()
        {
            Text = T.L("Preparar esta PC", "Set up this PC");
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tema.Fondo; Font = Tema.Normal; ClientSize = new Size(560, 464);

            Controls.Add(Tema.TituloSeccion(T.L("Estado de esta PC", "This PC's state"), 18, 16));
            int y = 40;
            // Fila moves y down 28 per row, so the six rows start at 40 and the last ends near 40
            // + 5*28 + 22 = 202, above the Steps heading at 220.
            _wireguard = Fila("wireguard", "WireGuard", ref y);
            _tunel = Fila("tunel", T.L("Tunel", "Tunnel"), ref y);
            _redes = Fila("redes", T.L("Redes", "Networks"), ref y);
            _scrcpy = Fila("scrcpy", "scrcpy", ref y);
            _adb = Fila("adb", "adb", ref y);
            _llave = Fila("llave", T.L("Llave ADB", "ADB key"), ref y);

            Controls.Add(Tema.TituloSeccion(T.L("Pasos", "Steps"), 18, 220));
            _pasos = new TextBox
            {
                Name = "pasos", Location = new Point(18, 240), Size = new Size(524, 120), Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical, TabStop = false,
            };
            Tema.EstiloCaja(_pasos);
            _resultado = new Label { Name = "resultado", Location = new Point(18, 368), Size = new Size(524, 38), Font = Tema.Subtitulo, ForeColor = Tema.TextoTenue,
                Text = T.L("Deja listo el tunel y la llave ADB de esta PC. Windows te pedira permiso de administrador.",
                    "Sets up this PC's tunnel and ADB key. Windows will ask for administrator permission.") };

            _preparar = new Button { Name = "preparar", Text = T.L("Preparar esta PC", "Set up this PC"), Size = new Size(160, 34), Location = new Point(382, 412) };
            Tema.EstiloBoton(_preparar, true); _preparar.Click += delegate { Preparar(); };
            Button cerrar = new Button { Name = "cerrar", Text = T.L("Cerrar", "Close"), Size = new Size(100, 34), Location = new Point(274, 412), DialogResult = DialogResult.Cancel };
            Tema.EstiloBoton(cerrar, false);
            Controls.AddRange(new Control[] { _pasos, _resultado, _preparar, cerrar });
            CancelButton = cerrar;
            // Runs in the constructor so the rows have values before the window first shows; its
            // Api and Local calls are made synchronously on the UI thread.
            Refrescar();
        }

        // Una fila del estado: el nombre a la izquierda, el valor (con su color) a la derecha.
        private Label Fila(string nombre, string etiqueta, ref int y)
        {
            Controls.Add(new Label { Text = etiqueta, Location = new Point(18, y + 2), Size = new Size(120, 20), ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo });
            Label valor = new Label { Name = nombre, Location = new Point(140, y), Size = new Size(402, 22), AutoEllipsis = true, ForeColor = Tema.Texto };
            Controls.Add(valor);
            y += 28;
            return valor;
        }

        private static void Poner(Label l, string texto, Color color) { l.Text = texto; l.ForeColor = color; }

        // Lo que haya en esta PC, o null si no esta (o no se pudo saber).
        private static string Probar(Func<string> f)
        {
            // A thrown exception and an empty string both become null, so each caller needs a
            // single check for "not found".
            try { string s = f(); return string.IsNullOrEmpty(s) ? null : s; } catch { return null; }
        }

        private void Refrescar()
        {
            // WireGuard counts as installed only when Tunel.Listo finds both wireguard.exe and
            // wg.exe; with only one of them the row still says not installed.
            string wireguard = Tunel.Listo ? Tunel.WireGuard : null;
            Poner(_wireguard, wireguard != null ? T.L("Instalado", "Installed") + " · " + wireguard : T.L("No instalado", "Not installed"),
                wireguard != null ? Tema.Ok : Tema.Mal);

            bool arriba = Local.TunelArriba();
            string ip = Probar(delegate
            {
                var peer = Api.MiPeer();
                // A null peer, or one without an ip_tunel key, shows the no-IP text; an exception
                // from Api.MiPeer is swallowed by Probar with the same result.
                return peer != null && peer.ContainsKey("ip_tunel") ? Convert.ToString(peer["ip_tunel"]) : null;
            });
            Poner(_tunel, (arriba ? T.L("Conectado", "Connected") : T.L("Apagado", "Off")) + " · "
                + (ip != null ? "IP " + ip : T.L("esta PC aun no tiene IP de tunel", "this PC has no tunnel IP yet")),
                arriba ? Tema.Ok : Tema.Mal);

            string redes = Api.RedTecnico();
            Poner(_redes, redes ?? T.L("Ninguna: no perteneces a una organizacion", "None: you don't belong to an organization"),
                redes != null ? Tema.Texto : Tema.Advert);

            // For adb, the path from Local.RutaAdb is shown if that file exists; otherwise the
            // same string is tried against each PATH folder through Tunel.EnPath, so a bare file
            // name can still be found.
            string scrcpy = Probar(Local.CarpetaScrcpy), adb = Probar(delegate { string r = Local.RutaAdb(); return System.IO.File.Exists(r) ? r : Tunel.EnPath(r); });
            Poner(_scrcpy, scrcpy ?? T.L("No encontrado", "Not found"), scrcpy != null ? Tema.Texto : Tema.Advert);
            Poner(_adb, adb ?? T.L("No encontrado", "Not found"), adb != null ? Tema.Texto : Tema.Advert);

            bool llave = Local.LlaveAdb(false) != null;
            Poner(_llave, llave ? T.L("Lista", "Present") + " · " + Local.ArchivoLlaveAdb : T.L("Falta (se crea al preparar esta PC)", "Missing (made when setting up this PC)"),
                llave ? Tema.Ok : Tema.Advert);
        }

        private void Preparar()
        {
            // The button stays disabled until the final EnVentana callback runs, so a second
            // PrepararAcceso cannot start while one is in progress.
            _preparar.Enabled = false;
            _pasos.Clear();
            Poner(_resultado, T.L("Preparando...", "Setting up..."), Tema.TextoTenue);
            var hilo = new Thread(delegate()
            {
                // PrepararAcceso reports each step through this callback; a non-null return is
                // shown in red as what is missing, and null counts as done.
                string falta = Local.PrepararAcceso(delegate(string paso)
                {
                    EnVentana(delegate { _pasos.AppendText(paso + Environment.NewLine); });
                });
                EnVentana(delegate
                {
                    if (falta != null) Poner(_resultado, falta, Tema.Mal);
                    else Poner(_resultado, T.L("Listo: esta PC ya tiene su acceso.", "Done: this PC has its access."), Tema.Ok);
                    Refrescar();
                    _preparar.Enabled = true;
                });
            });
            // The apartment state must be set before Start; IsBackground lets the program exit
            // even if setup is still running.
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.IsBackground = true;
            hilo.Start();
        }

        // Desde el hilo de fondo: si la ventana ya se cerro, no hay a quien contarle.
        private void EnVentana(MethodInvoker a)
        {
            // After the window is closed, IsDisposed skips the post, and a BeginInvoke that throws
            // because the handle is gone is swallowed, so late steps are simply dropped.
            try { if (!IsDisposed) BeginInvoke(a); } catch { }
        }
    }
}
