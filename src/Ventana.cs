/*
 * Main window of a desktop control panel for remote Android devices ("cajas"): it loads the device
 * list and pending install codes from a REST API, filters them, and shows a detail pane with
 * actions for the selected device. Cargar is the central refresh path. It rebuilds _cajas and
 * _codigos, then PintarLista, PintarChips and, when needed, MostrarDetalle rebuild their controls
 * from that shared state, and RevisarCaidas compares the offline set with the previous pass. Most
 * device actions first call Preparar, which checks the tunnel IP and connects through Local, and
 * then run adb helpers. Three timers drive the window: a one-minute silent reload, a resize
 * debounce and a post-activation poll. Background threads post their results back to the UI thread
 * with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace ElvaVex
{
    class VentanaPrincipal : Form
    {
        /// <summary>
        /// Search box. Its Text holds either the user's query or the placeholder _cue. Filtradas
        /// and PintarLista treat text equal to the cue (case-insensitive) as an empty query.
        /// </summary>
        readonly TextBox _buscar;
        readonly string _cue;                           // texto del placeholder del buscador
        /// <summary>
        /// Clickable pill that shows the tunnel state. AjustarTunel resizes it to fit its text, and
        /// ColocarDerecha keeps it pinned to the right of the header.
        /// </summary>
        readonly Panel _tunel;
        /// <summary>
        /// Last value read from Local.TunelArriba. The pill's Paint handler reads it, and it is
        /// refreshed at the end of each Cargar, on both the success and the error path.
        /// </summary>
        bool _tunelArriba;
        /// <summary>
        /// Strip of filter chips, cleared and rebuilt from scratch by PintarChips on every change
        /// of data or filter.
        /// </summary>
        readonly FlowLayoutPanel _chips;
        /// <summary>
        /// Scrollable device list. PintarLista disposes all its children and rebuilds them on every
        /// search keystroke and every reload.
        /// </summary>
        readonly Panel _lista;
        /// <summary>
        /// Right-hand pane. Its content is either the welcome panel or one container built by
        /// MostrarDetalle.
        /// </summary>
        readonly Panel _detalle;
        /// <summary>
        /// Banner under the header. Its text lives in Tag and is drawn by its Paint handler.
        /// MostrarFalla (network and progress messages) and RevisarCaidas (offline devices) both
        /// write to it, so whichever runs last decides what it shows.
        /// </summary>
        readonly Panel _aviso;
        /// <summary>
        /// Offline threshold in minutes. It defaults to 60 and RevisarCaidas replaces it once with
        /// the server value if that value parses as a positive integer.
        /// </summary>
        int _alertaMinutos = 60;
        /// <summary>
        /// Ids that were offline at the previous RevisarCaidas. It stays null until the first
        /// check, so that pass records the set without raising a balloon.
        /// </summary>
        HashSet<string> _caidas;
        NotifyIcon _bandeja;
        /// <summary>
        /// Ticks every 60000 ms. The handler skips the reload while the window is minimized.
        /// </summary>
        readonly Timer _reloj;                          // refresca "hace Xmin" y el tunel
        /// <summary>
        /// Whether the window was minimized at the previous Resize. It lets the Resize handler
        /// detect a restore and reload.
        /// </summary>
        bool _minimizada;
        /// <summary>
        /// Replaced on each EsperarConexion. MostrarDetalle reads its Enabled flag to decide
        /// whether to show the "connecting" note.
        /// </summary>
        Timer _espera;                                 // sondeo tras conectar por primera vez una caja
        /// <summary>
        /// Order is avatar, language button, tunnel pill. ColocarDerecha walks it from the header's
        /// right edge, so the first entry ends up rightmost.
        /// </summary>
        Control[] _derecha;                            // estado del tunel, avatar e idioma (alineados a la derecha)
        /// <summary>
        /// One shared ToolTip for every hint in the window. Controls that are rebuilt just get new
        /// registrations on it.
        /// </summary>
        readonly ToolTip _tips = new ToolTip();
        /// <summary>
        /// Reentrancy guard. While one Cargar runs, another call returns at once. This matters
        /// because the modal dialogs shown from inside Cargar pump messages, and the timers can
        /// fire during them.
        /// </summary>
        bool _cargando;

        // Header: controles que se reparten segun el ancho disponible (ColocarDerecha)
        Control _hMarca, _hMarcaSub, _hBusq;
        /// <summary>
        /// Header buttons that ColocarDerecha may shorten or hide when the header is narrow.
        /// </summary>
        BotonPlano _hAct, _hCod;
        /// <summary>
        /// Long and short labels of the install-code button. ColocarDerecha switches to the short
        /// one before hiding anything else.
        /// </summary>
        string _hCodLargo, _hCodCorto;

        /// <summary>
        /// Full device list from the last successful load, in the order the query asks for (by
        /// client).
        /// </summary>
        readonly List<Caja> _cajas = new List<Caja>();
        /// <summary>
        /// Pending install codes as raw row dictionaries, read with Txt. A failed fetch leaves the
        /// list empty.
        /// </summary>
        readonly List<Dictionary<string, object>> _codigos = new List<Dictionary<string, object>>();
        /// <summary>
        /// Selected device. After each reload it is swapped for the freshly loaded instance with
        /// the same Id, so the detail pane never keeps stale fields.
        /// </summary>
        Caja _sel;
        /// <summary>
        /// Status filter: one of "todas", "en linea", "sin senal", "por aprobar", "play",
        /// "directo". PintarChips resets it to "todas" when its chip disappears.
        /// </summary>
        string _filtro = "todas";
        string _filtroOrg = "";                         // "" todas, "sin" sin org, o id de organizacion
        /// <summary>
        /// Static, so every rebuild of the detail pane reuses one Font instead of creating a new
        /// one.
        /// </summary>
        static readonly Font FuenteConectar = new Font("Segoe UI Semibold", 11.5f);

        /// <summary>
        /// Set before the first read attempt, so the threshold query runs at most once per window
        /// even if it fails.
        /// </summary>
        bool _umbralLeido;
        /// <summary>
        /// True while PrepararAcceso's worker thread runs. It stops a second setup from starting
        /// from the prompt or the tunnel pill.
        /// </summary>
        bool _preparando;

        // ---- construccion ----
        static void Vaciar(Control padre)
        {
            while (padre.Controls.Count > 0) padre.Controls[0].Dispose();
        }

        // El tunel se reparte ancho segun su texto
        void AjustarTunel()
        {
            // The text must match the one the Paint handler draws, or the measured width will not
            // fit.
            string txt = _tunelArriba ? T.L("Tunel conectado", "Tunnel connected") : T.L("Tunel apagado", "Tunnel off");
            // The text is drawn from x=28 (after the status dot), so 44 leaves 28 px on the left
            // and 16 px on the right. For example, 120 px of text gives a 164 px pill.
            int w = TextRenderer.MeasureText(txt, Tema.Fuerte).Width + 44;
            // The header is relaid out only when the width actually changes. ColocarDerecha
            // positions right to left, so a wider pill moves everything to its left.
            if (_tunel.Width != w)
            {
                _tunel.Width = w;
                if (_tunel.Parent != null) ColocarDerecha(_tunel.Parent);
            }
            _tunel.Invalidate();
        }

        // Coloca estado del tunel, avatar e idioma pegados a la derecha del header
        void ColocarDerecha(Control header)
        {
            // In the constructor this runs before the right-hand group exists. Until then there is
            // nothing to place.
            if (_derecha == null) return;
            // Start 18 px in from the right edge, put each control to the left of the previous
            // one, centre it vertically and leave 10 px between them. For example, with a 1180 px
            // header the 36 px avatar lands at x=1126, and the 64 px language button at 1052.
            int x = header.Width - 18;
            foreach (Control c in _derecha)
            {
                x -= c.Width;
                c.Location = new Point(x, (header.Height - c.Height) / 2);
                x -= 10;
            }
            // Without the search panel only the right-hand group is arranged.
            if (_hBusq == null) { header.Invalidate(true); return; }

            // Width a header button needs for a given label: text width plus 28 px of padding.
            Func<string, int> anchoPast = (s) => TextRenderer.MeasureText(s, Tema.Fuerte).Width + 28;
            // Left limit of the middle area: 18 px past whichever brand label ends further right.
            int inicio = Math.Max(_hMarca.Right, _hMarcaSub.Right) + 18;

            // Se decide cuanto sobra de verdad y que se esconde en vez de apretarse.
            string codTxt = _hCodLargo;
            // Things give way in a fixed order when space is short: long code label, then the
            // refresh button, then search, then the brand, and finally the code button itself.
            bool mostrarAct = true, mostrarBusq = true, mostrarCod = true, mostrarMarca = true;
            int izq = inicio, libre = x - izq;
            // Each test subtracts the code button, its 8 px gap, the refresh button and its 12 px
            // gap, and requires 150 px left for search. For example, libre=600, code 180, refresh
            // 110 leaves 290, so the long label stays.
            if (libre - anchoPast(codTxt) - 8 - _hAct.Width - 12 < 150) codTxt = _hCodCorto;
            if (libre - anchoPast(codTxt) - 8 - _hAct.Width - 12 < 150) mostrarAct = false;
            // With refresh hidden, search needs only 90 px beside the code button.
            if (libre - anchoPast(codTxt) - 12 < 90) mostrarBusq = false;
            // Hiding the brand also lets the middle area start at the brand's left edge instead of
            // after its text, so libre grows.
            if (libre - anchoPast(codTxt) < 0) { mostrarMarca = false; izq = _hMarca.Left; libre = x - izq; }
            if (libre - anchoPast(codTxt) < 0) mostrarCod = false;

            _hMarca.Visible = mostrarMarca; _hMarcaSub.Visible = mostrarMarca;
            _hCod.Visible = mostrarCod;
            if (mostrarCod)
            {
                // Text and width are touched only when the label changes. This avoids a relayout
                // of the button on every header resize.
                if (_hCod.Text != codTxt) { _hCod.Text = codTxt; _hCod.Width = anchoPast(codTxt); }
                // Continues leftward from where the right-hand group stopped, 8 px before the
                // refresh button.
                x -= _hCod.Width;
                _hCod.Location = new Point(x, (header.Height - _hCod.Height) / 2);
                x -= 8;
            }
            _hAct.Visible = mostrarAct;
            if (mostrarAct)
            {
                x -= _hAct.Width;
                _hAct.Location = new Point(x, (header.Height - _hAct.Height) / 2);
                x -= 12;
            }
            else x -= 4;

            // El buscador llena lo que queda: de 90 a 420 px
            _hBusq.Visible = mostrarBusq;
            if (mostrarBusq)
            {
                // Search takes what is left, clamped to 90–420 px. For example, 500 px free gives
                // 420, and 60 px gives 90.
                int bw = Math.Max(90, Math.Min(420, x - izq));
                _hBusq.SetBounds(izq, (header.Height - _hBusq.Height) / 2, bw, _hBusq.Height);
                // The inner TextBox starts at x=34, after the magnifier glyph, so it is 46 px
                // narrower than its panel and never below 40 px.
                _buscar.Width = Math.Max(40, bw - 46);
            }
            // Passing true repaints the children too, so moved and resized header controls redraw.
            header.Invalidate(true);
        }

        /// <summary>
        /// Builds the header, the left list column, the detail pane, the alert banner and the tray
        /// icon, then wires the timers and the first load on Shown. Docked controls are added in
        /// the order that gives header on top, banner under it, list on the left and detail filling
        /// the rest.
        /// </summary>
        public VentanaPrincipal()
        {
            Text = "RMTCTRL Control Panel";
            Icon = Tema.IconoTrebol();
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1180, 720);

            // El minimo se ajusta a la pantalla y a la escala de Windows (laptops a 1366x768 y 125-150%).
            float dpi = 1f;
            // Scale factor from the form's horizontal DPI, never below 1. If creating Graphics
            // fails, the factor stays 1.
            try { using (Graphics g = CreateGraphics()) dpi = Math.Max(1f, g.DpiX / 96f); } catch { }
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            // The 940×560 minimum is scaled by DPI and then capped to the working area. For
            // example, at 150% the width would be 1410 but is capped at the screen's usable width.
            MinimumSize = new Size(Math.Min((int)(940 * dpi), area.Width), Math.Min((int)(560 * dpi), area.Height));
            BackColor = Tema.Fondo;
            Font = Tema.Normal;

            // ---------------- Header ----------------
            var header = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Tema.Panel };
            // Draws a one-pixel border along the header's bottom edge on every paint.
            header.Paint += (s, e) => LineaAbajo(e, header);

            var logo = Tema.Trebol(36, Tema.Panel);
            logo.Location = new Point(18, 14);

            var marca = new Label
            {
                Text = "RMTCTRL", AutoSize = true, Location = new Point(62, 11),
                Font = new Font("Segoe UI Semibold", 13f), ForeColor = Tema.Texto, BackColor = Tema.Panel,
            };
            var marcaSub = new Label
            {
                Text = "CONTROL PANEL", AutoSize = true, Location = new Point(63, 35),
                Font = Tema.Seccion, ForeColor = Tema.TextoDebil, BackColor = Tema.Panel,
            };

            // The search panel paints its own rounded background and magnifier. The borderless
            // TextBox sits inside it with a matching background colour.
            var busq = new Panel { Location = new Point(196, 14), Size = new Size(320, 36), BackColor = Tema.Panel };
            busq.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var gp = CajaItem.Redondo(new Rectangle(0, 0, busq.Width - 1, busq.Height - 1), 10))
                {
                    using (var b = new SolidBrush(Tema.Panel2)) e.Graphics.FillPath(b, gp);
                    using (var p = new Pen(Tema.Borde)) e.Graphics.DrawPath(p, gp);
                }
                // Magnifier glyph, centred in a 22 px column at x=10, to the left of the text box.
                TextRenderer.DrawText(e.Graphics, "\u2315", Tema.Lupa, new Rectangle(10, 0, 22, busq.Height), Tema.TextoDebil,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            _buscar = new TextBox
            {
                Location = new Point(34, 8), Size = new Size(274, 22),
                Font = Tema.Normal, BorderStyle = BorderStyle.None, BackColor = Tema.Panel2, ForeColor = Tema.Texto,
            };
            _cue = T.L("Buscar cliente, dispositivo, ID, Merchant...", "Search client, device, ID, Merchant...");
            // The placeholder is set before TextChanged is wired. Setting it afterwards would call
            // PintarLista while _lista is still null.
            CuePlaceholder(_buscar, _cue);
            // Every keystroke rebuilds the list. Filtradas and the pending-code filter both read
            // the box directly.
            _buscar.TextChanged += (s, e) => PintarLista();
            busq.Controls.Add(_buscar);

            var actualizar = Tema.Boton(T.L("Actualizar", "Refresh"), false, 0);
            actualizar.Icono = "\u21bb";
            // 18 extra pixels make room for the refresh icon beside the label.
            actualizar.Width += 18;
            // Initial positions only. ColocarDerecha overwrites them whenever the header is laid
            // out.
            actualizar.Location = new Point(528, 14);
            actualizar.Click += (s, e) => Cargar();

            var codigo = Tema.Boton(T.L("+ Codigo de instalacion", "+ Install code"), true, 0);
            codigo.Location = new Point(actualizar.Right + 8, 14);
            codigo.Click += (s, e) => GenerarCodigo();

            // ---------------- Estado del tunel + avatar + idioma ----------------
            _tunel = new Panel { Size = new Size(200, 32), Cursor = Cursors.Hand, BackColor = Tema.Panel };
            _tunel.Paint += (s, e) =>
            {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                Color c = _tunelArriba ? Tema.Ok : Tema.Mal;
                string txt = _tunelArriba ? T.L("Tunel conectado", "Tunnel connected") : T.L("Tunel apagado", "Tunnel off");
                int w = _tunel.Width;
                using (var gp = CajaItem.Redondo(new Rectangle(0, 0, w - 1, _tunel.Height - 1), 16))
                using (var b = new SolidBrush(Color.FromArgb(Tema.Oscuro ? 50 : 28, c))) g.FillPath(b, gp);
                // Solid status dot at x=13. The text begins at x=28, just after it.
                using (var b = new SolidBrush(c)) g.FillEllipse(b, 13, 12, 8, 8);
                TextRenderer.DrawText(g, txt, Tema.Fuerte, new Rectangle(28, 0, w - 28, _tunel.Height), c,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            };
            _tunel.Resize += (s, e) => _tunel.Invalidate();
            _tunel.Click += (s, e) => AlternarTunel();
            _tips.SetToolTip(_tunel, T.L("Clic para prender o apagar tu tunel de WireGuard", "Click to turn your WireGuard tunnel on or off"));

            var avatar = new Panel { Size = new Size(36, 36), Cursor = Cursors.Hand, BackColor = Tema.Panel };
            avatar.Paint += (s, e) =>
            {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var b = new SolidBrush(Tema.Acento)) g.FillEllipse(b, 0, 0, 35, 35);
                // Shows the first letter of the signed-in email, or "?" when there is none.
                TextRenderer.DrawText(g, Iniciales(Api.Correo), Tema.Fuerte, new Rectangle(0, 0, 36, 36), Tema.SobreAcento,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            avatar.Click += (s, e) => MenuUsuario(avatar);

            // The button shows the current language. The menu it opens restarts the app on a
            // change.
            var idioma = Tema.Boton(T.En ? "EN  \u25be" : "ES  \u25be", false, 0);
            idioma.Sutil = true; idioma.Width = 64;
            idioma.Click += (s, e) => MenuIdioma(idioma);

            header.Controls.AddRange(new Control[] { logo, marca, marcaSub, busq, actualizar, codigo, _tunel, idioma, avatar });
            // Rightmost first; ColocarDerecha depends on this order.
            _derecha = new Control[] { avatar, idioma, _tunel };
            _hMarca = marca; _hMarcaSub = marcaSub; _hBusq = busq;
            _hAct = actualizar; _hCod = codigo;
            // Keeps the long label exactly as the button was created, so ColocarDerecha can
            // restore it when space returns.
            _hCodLargo = codigo.Text;
            _hCodCorto = T.L("+ Codigo", "+ Code");
            _tips.SetToolTip(codigo, T.L("Codigo para que el cliente instale RMTCTRL", "Code for the client to install RMTCTRL"));

            // KeyPreview lets F5 reach the form even when a child, such as the search box, has
            // focus.
            KeyPreview = true;
            KeyDown += (s, e) => { if (e.KeyCode == Keys.F5) { e.Handled = true; Cargar(); } };
            header.Resize += (s, e) => ColocarDerecha(header);
            // AjustarTunel already relays out when the width changes. The explicit ColocarDerecha
            // covers the case where the width did not change.
            AjustarTunel();
            ColocarDerecha(header);

            // ---------------- Panel izquierdo: lista ----------------
            var izq = new Panel { Dock = DockStyle.Left, Width = 392, BackColor = Tema.Panel };
            izq.Paint += (s, e) => LineaDerecha(e, izq);

            _chips = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 10, 10, 4),
                BackColor = Tema.Panel, WrapContents = true,
            };
            _lista = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Tema.Panel };

            // The Fill list is added before the Top chip strip, so the strip is docked first and
            // keeps its height while the list takes the rest.
            izq.Controls.Add(_lista);
            izq.Controls.Add(_chips);
            // First pass with _cajas empty: only the "todas" chip with count 0 and the other
            // always-shown chips appear.
            PintarChips();

            // ---------------- Panel derecho: detalle ----------------
            _detalle = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Tema.Fondo };

            // Starts hidden with height 0, so docking leaves no gap until there is something to
            // show.
            _aviso = new Panel { Dock = DockStyle.Top, Height = 0, BackColor = Tema.Panel, Visible = false };
            _aviso.Paint += (s, e) =>
            {
                using (var b = new SolidBrush(Color.FromArgb(Tema.Oscuro ? 60 : 26, Tema.Mal)))
                    e.Graphics.FillRectangle(b, 0, 0, _aviso.Width, _aviso.Height);
                using (var p = new Pen(Tema.Borde)) e.Graphics.DrawLine(p, 0, _aviso.Height - 1, _aviso.Width, _aviso.Height - 1);
                // Text is limited to 520 px with an ellipsis. RevisarCaidas places its buttons
                // just after the measured text.
                TextRenderer.DrawText(e.Graphics, (string)(_aviso.Tag ?? ""), Tema.Fuerte, new Rectangle(18, 0, 520, _aviso.Height),
                    Tema.Mal, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            };

            // ---------------- Bandeja del sistema ----------------
            _bandeja = new NotifyIcon { Icon = Tema.IconoTrebol(), Text = "RMTCTRL Control Panel", Visible = true };
            // Clicking the balloon brings the window forward and switches the list to the offline
            // filter.
            _bandeja.BalloonTipClicked += (s, e) => { Activate(); _filtro = "sin senal"; PintarChips(); PintarLista(); };
            // Hides and disposes the tray icon when the form closes, so it does not stay in the
            // tray.
            FormClosed += (s, e) => { _bandeja.Visible = false; _bandeja.Dispose(); };

            // Added in reverse of docking priority: the header, added last, docks first and ends
            // up on top.
            Controls.Add(_detalle);
            Controls.Add(izq);
            Controls.Add(_aviso);
            Controls.Add(header);

            // Placeholder in the detail pane until a device is chosen.
            MostrarBienvenida();

            // Cada minuto: refresca el reporte y mueve "hace Xmin"; al volver de minimizada tambien recarga.
            _reloj = new Timer { Interval = 60000 };
            // Silent reload, so errors go to the banner. It is skipped while minimized.
            _reloj.Tick += (s, e) => { if (WindowState != FormWindowState.Minimized) Cargar(true); };
            Resize += (s, e) =>
            {
                // The flag is tested before it is updated, so only a change from minimized to
                // another state triggers the reload.
                if (WindowState != FormWindowState.Minimized && _minimizada) Cargar(true);
                _minimizada = WindowState == FormWindowState.Minimized;
            };

            // El detalle se recalcula al terminar de estirar: evita el parpadeo de re-layout en cada pixel.
            var reDibujo = new Timer { Interval = 120 };
            // One-shot: it stops itself and rebuilds the selected device's detail with the new
            // width.
            reDibujo.Tick += (s, e) => { reDibujo.Stop(); if (_sel != null) MostrarDetalle(_sel); };
            // Every Resize restarts the 120 ms countdown. The detail is rebuilt once, 120 ms after
            // the last resize event.
            Resize += (s, e) => { reDibujo.Stop(); reDibujo.Start(); };

            Shown += (s, e) =>
            {
                // The first load runs after the window is visible, so any error dialog has a shown
                // owner.
                Cargar();
                _reloj.Start();
                // Instalacion sobre la marcha: la primera vez en esta PC ofrecemos preparar el acceso solos
                if (string.IsNullOrEmpty(Config.TunelConf) && !Config.NoOfrecerTunel)
                {
                    DialogResult r = Dialogos.Aviso(this, T.L(
                        "Parece tu primera vez en esta PC. Dejo listo tu acceso ahora? Windows te pedira permiso de administrador; no tienes que configurar nada.",
                        "Looks like your first time on this PC. Set up your access now? Windows will ask for administrator permission; there's nothing for you to configure."),
                        "RMTCTRL", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        T.L("No volver a mostrar este mensaje", "Don't show this message again"));
                    // The "don't show again" choice is saved even when the user answers No.
                    if (Dialogos.UltimoCheck) { Config.NoOfrecerTunel = true; Config.Guardar(); }
                    if (r == DialogResult.Yes) PrepararAcceso();
                }
            };
        }

        void Cargar() { Cargar(false); }
        /// <summary>
        /// Reloads all data. With silencioso=true (timer, restore, polling) errors go to the banner
        /// and the detail is rebuilt only if the selected device changed. Otherwise errors open a
        /// dialog and the detail is always rebuilt.
        /// </summary>
        void Cargar(bool silencioso)
        {
            if (_cargando) return;
            _cargando = true;
            Cursor = Cursors.WaitCursor;
            try
            {
                Api.CargarContexto();                   // contexto ANTES de las consultas
                // Requests every device row ordered by client. If this throws, _cajas is left as
                // it was, because Clear runs only after it returns.
                var rows = Api.Lista("/rest/v1/cajas?select=*&order=cliente");
                _cajas.Clear();
                foreach (var r in rows) _cajas.Add(Caja.De(r));

                bool cambioSel = false;
                if (_sel != null)
                {
                    // Finds the selected device in the new data by Id. If it is gone, _sel keeps
                    // the old object.
                    var re = _cajas.Find(cx => cx.Id == _sel.Id);
                    if (re != null)
                    {
                        // En reportes silenciosos solo repintamos el detalle si la caja cambio de verdad
                        cambioSel = !silencioso || re.UltimoContacto != _sel.UltimoContacto
                            || re.Estado != _sel.Estado || re.IpTunel != _sel.IpTunel;
                        _sel = re;
                    }
                }

                _codigos.Clear();
                // A failed code fetch is ignored; the list is drawn without the pending-codes
                // section.
                try { _codigos.AddRange(Api.CodigosPendientes()); } catch { }

                PintarLista();
                if (cambioSel && _sel != null) MostrarDetalle(_sel);
                // With no selection, for example on the first load, the device saved by Elegir in
                // a previous session is reselected if it still exists.
                if (_sel == null && !string.IsNullOrEmpty(Config.UltimaCaja))
                {
                    var prev = _cajas.Find(cx => cx.Id == Config.UltimaCaja);
                    if (prev != null) Elegir(prev);
                }
            }
            catch (Exception ex)
            {
                // Silent failures replace the banner with a message truncated by MostrarFalla.
                // Interactive ones open a modal warning.
                if (silencioso) MostrarFalla(T.L("Sin conexion con el panel: ", "No connection to the panel: ") + ex.Message);
                else Dialogos.Aviso(this, T.L("No se pudo leer el panel:\n", "Could not read the panel:\n") + ex.Message,
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The error path still refreshes the tunnel pill, because a tunnel that is off is
                // a common cause of the failure. It also clears the guard so the next attempt can
                // run.
                _tunelArriba = Local.TunelArriba();
                AjustarTunel();
                Cursor = Cursors.Default;
                _cargando = false;
                return;
            }
            // The success path reads the tunnel state, rebuilds the chips with the new counts and
            // then updates the offline banner.
            _tunelArriba = Local.TunelArriba();
            AjustarTunel();
            PintarChips();

            RevisarCaidas();
            Cursor = Cursors.Default;
            _cargando = false;
        }

        // Aviso de red en la zona de avisos
        void MostrarFalla(string texto)
        {
            // Removes the offline buttons RevisarCaidas may have placed. Null hides the banner
            // entirely.
            Vaciar(_aviso);
            if (texto == null) { _aviso.Tag = null; _aviso.Visible = false; return; }
            // Long messages are cut to 140 characters plus "..." before being stored for painting.
            _aviso.Tag = texto.Length > 140 ? texto.Substring(0, 140) + "..." : texto;
            _aviso.Height = 46;
            _aviso.Visible = true;
            _aviso.Invalidate();
        }

        // Cajas ACTIVAS sin senal por mas del umbral: aviso suave dentro del panel (presencia) y balloon
        // de Windows solo para las que cayeron desde la ultima revision (atencion), sin spam repetido.
        void RevisarCaidas()
        {
            if (!_umbralLeido)
            {
                _umbralLeido = true;
                try
                {
                    var rs = Api.Lista("/rest/v1/alertas_config?select=valor&clave=eq.minutos");
                    int n;
                    // Only the first row counts, and only if its value parses as a positive
                    // integer. Otherwise the default of 60 stays.
                    if (rs.Count > 0 && int.TryParse(Convert.ToString(rs[0]["valor"]), out n) && n > 0) _alertaMinutos = n;
                }
                catch { }
            }
            // An offline device is one that is active, has reported at least once and has been
            // silent longer than the threshold. For example, with 60 min, a box last seen 75 min
            // ago qualifies and one seen 45 min ago does not. The list is sorted most-silent
            // first.
            var caidos = _cajas.Where(cx => cx.Estado == "activa" && cx.UltimoContacto != null
                && cx.MinutosDesdeContacto > _alertaMinutos)
                .OrderByDescending(cx => cx.MinutosDesdeContacto).ToList();

            var nuevo = new HashSet<string>(caidos.Select(cx => cx.Id));
            // A balloon is raised only for ids that were not offline at the previous pass. A
            // device that recovers and later drops again therefore triggers a new balloon.
            if (_caidas != null)
            {
                var recien = caidos.Where(cx => !_caidas.Contains(cx.Id)).ToList();
                if (recien.Count > 0)
                {
                    // The balloon lists at most four devices, one per line, with support id, title
                    // and time since contact.
                    string txt = string.Join("\n", recien.Take(4).Select(cx => cx.IdSoporte + "  " + cx.Titulo
                        + "  (" + Caja.HaceCuanto(cx.UltimoContacto) + ")"));
                    try
                    {
                        // The title is singular for one device and shows the count otherwise. The
                        // balloon timeout is 8000 ms.
                        _bandeja.ShowBalloonTip(8000, recien.Count == 1
                            ? T.L("Dispositivo sin senal", "Device offline")
                            : recien.Count + T.L(" dispositivos sin senal", " devices offline"),
                            txt, ToolTipIcon.Warning);
                    }
                    catch { }
                }
            }
            // The current set becomes the baseline for the next comparison, whether or not a
            // balloon was shown.
            _caidas = nuevo;

            Vaciar(_aviso);
            // With nothing offline the banner is hidden and collapsed. This also clears a failure
            // message from an earlier MostrarFalla.
            if (caidos.Count == 0) { _aviso.Visible = false; _aviso.Height = 0; return; }

            // Summary text with the count and the threshold in minutes. It is stored in Tag and
            // drawn by the banner's Paint handler.
            _aviso.Tag = (caidos.Count == 1
                ? T.L("1 dispositivo activo sin senal desde hace mas de ", "1 active device offline for more than ")
                : caidos.Count + T.L(" dispositivos activos sin senal desde hace mas de ", " active devices offline for more than "))
                + _alertaMinutos + " min:";
            // The device buttons start 10 px after the measured summary text, which itself starts
            // at x=18.
            int innerX = 18 + TextRenderer.MeasureText((string)_aviso.Tag, Tema.Fuerte).Width + 10;
            // At most six buttons, each as wide as its text plus 22 px and 6 px apart. Buttons
            // that pass the banner's width are cut off.
            foreach (var cx in caidos.Take(6))
            {
                var b = Tema.Boton(cx.IdSoporte + " · " + cx.Titulo + " · " + Caja.HaceCuanto(cx.UltimoContacto), false, 0);
                b.Height = 28; b.Radio = 14; b.Font = Tema.Subtitulo;
                b.Width = TextRenderer.MeasureText(b.Text, Tema.Subtitulo).Width + 22;
                b.Location = new Point(innerX, 9);
                // Each button selects the device it names.
                b.Click += (s, e) => Elegir(cx);
                _aviso.Controls.Add(b);
                innerX += b.Width + 6;
            }
            _aviso.Height = 46;
            _aviso.Visible = true;
            _aviso.Invalidate();
        }

        IEnumerable<Caja> Filtradas()
        {
            // Trimmed and lowercased. The placeholder text counts as an empty query.
            string q = _buscar.Text.Trim().ToLower();
            if (q == _cue.ToLower()) q = "";
            foreach (var c in _cajas)
            {
                // Status and origin filters. "sin senal" also drops devices without an agent,
                // which matches the count PintarChips shows on that chip.
                if (_filtro == "en linea" && !c.EnLinea) continue;
                if (_filtro == "sin senal" && (c.EnLinea || !c.TieneAgente)) continue;
                if (_filtro == "por aprobar" && c.Estado != "pendiente") continue;
                if (_filtro == "play" && c.Origen != "play") continue;
                // Organization filter: "sin" keeps only devices with no OrgId. Any other non-empty
                // value keeps only that organization.
                if (_filtroOrg == "sin" && !string.IsNullOrEmpty(c.OrgId)) continue;
                if (_filtroOrg.Length > 0 && _filtroOrg != "sin" && c.OrgId != _filtroOrg) continue;
                if (_filtro == "directo" && c.Origen != "directo") continue;
                if (q.Length > 0)
                {
                    // The query is matched as a substring anywhere in one lowercase string made of
                    // the searchable fields, so "caf" finds it in the client, the location or the
                    // merchant name alike.
                    string blob = (c.Cliente + " " + c.NombreDispositivo + " " + c.Ubicacion + " " + c.IdSoporte + " "
                        + c.IpTunel + " " + c.MerchantId + " " + c.MerchantNombre + " " + c.Contacto + " "
                        + c.Telefono + " " + Caja.TipoTxt(c.Tipo)).ToLower();
                    if (!blob.Contains(q)) continue;
                }
                yield return c;
            }
        }

        void PintarLista()
        {
            // Layout is suspended while every child is disposed and re-added, so docking runs once
            // at ResumeLayout.
            _lista.SuspendLayout();
            Vaciar(_lista);

            var filtradas = Filtradas().ToList();

            // Same placeholder handling as Filtradas, repeated here for the pending-code search.
            string q2 = _buscar.Text.Trim().ToLower();
            if (q2 == _cue.ToLower()) q2 = "";

            // Codigos pendientes: el cliente aun no escribe el codigo en su dispositivo
            var pend = _codigos.Where(k =>
                _filtro == "todas" && (q2.Length == 0
                    || (Txt(k, "cliente") + " " + Txt(k, "ubicacion") + " " + Txt(k, "codigo")).ToLower().Contains(q2)))
                .ToList();

            if (pend.Count > 0)
            {
                // Reversed because each later Top-docked control stacks above the earlier ones.
                // This keeps the codes in their original order, and the section label, added after
                // them, sits on top.
                pend.Reverse();
                foreach (var k in pend) _lista.Controls.Add(FilaCodigo(k));

                var lblP = new Label
                {
                    Dock = DockStyle.Top, Height = 34, Text = "   " + T.L("CODIGOS DE INSTALACION SIN USAR", "UNUSED INSTALL CODES") + "  " + pend.Count,
                    TextAlign = ContentAlignment.BottomLeft, ForeColor = Tema.TextoDebil, Font = Tema.Seccion,
                    Padding = new Padding(8, 0, 0, 6),
                };
                _lista.Controls.Add(lblP);
            }

            // Construimos de fondo hacia arriba: el primero de la lista queda arriba.
            filtradas.Reverse();
            foreach (var caja in filtradas)
            {
                // 4 px narrower than the list's client area, so items fit beside the scrollbar.
                var item = new CajaItem(caja) { Width = _lista.ClientSize.Width - 4 };
                // Marks the item matching the current selection by Id, since _sel may be a
                // different instance than the one the item holds.
                item.Seleccionado = _sel != null && _sel.Id == caja.Id;
                item.Elegido += (s, e) => Elegir(((CajaItem)s).Caja);
                // Doble clic = conectar directo. No se conecta con el clic simple porque el doble
                // clic dispararia dos veces (y el segundo mataria la primera sesion).
                item.DoubleClick += (s, e) => { if (BotonConectarListo()) Conectar(); };
                _lista.Controls.Add(item);
            }

            // The empty message tells "no devices at all" apart from "filter or search matched
            // nothing".
            if (filtradas.Count == 0 && pend.Count == 0)
            {
                var vacio = new Label
                {
                    Dock = DockStyle.Top, Height = 90,
                    Text = _cajas.Count == 0
                        ? T.L("Aun no hay dispositivos.\nGenera un codigo de instalacion para dar de alta el primero.", "No devices yet.\nGenerate an install code to enroll the first one.")
                        : T.L("Sin resultados con ese filtro", "No results for that filter"),
                    TextAlign = ContentAlignment.MiddleCenter, ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo,
                };
                _lista.Controls.Add(vacio);
            }
            _lista.ResumeLayout();
        }

        static string Txt(Dictionary<string, object> d, string k)
        {
            // Missing keys and null values both come back as "", so callers can concatenate
            // without checks.
            return d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k]) : "";
        }

        Control FilaCodigo(Dictionary<string, object> k)
        {
            // Client name, plus " · device name" only when a device name is present.
            string cliente = Txt(k, "cliente") + (Txt(k, "nombre_dispositivo").Length > 0 ? " · " + Txt(k, "nombre_dispositivo") : "");
            string ubic = Txt(k, "ubicacion");
            string cod = Txt(k, "codigo");
            DateTime dt;
            // Expiry shown in local time as day/month hour:minute. It is empty if the value does
            // not parse.
            string vence = DateTime.TryParse(Txt(k, "expira"), out dt) ? dt.ToLocalTime().ToString("dd/MM HH:mm") : "";

            var p = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Tema.Panel, Cursor = Cursors.Hand };
            // Captured by the Paint and mouse handlers. Entering or leaving the row flips it and
            // repaints.
            bool hover = false;
            p.Paint += (s, e) =>
            {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                if (hover)
                {
                    using (var gp = CajaItem.Redondo(new Rectangle(8, 2, p.Width - 16, p.Height - 4), 9))
                    using (var b = new SolidBrush(Tema.Panel2)) g.FillPath(b, gp);
                }
                // 36 px dashed rounded square with "#", vertically centred, marking the row as an
                // unused code.
                var ic = new Rectangle(20, (p.Height - 36) / 2, 36, 36);
                using (var gp = CajaItem.Redondo(ic, 9))
                using (var pen = new Pen(Tema.Borde, 1.5f) { DashStyle = DashStyle.Dash }) g.DrawPath(pen, gp);
                TextRenderer.DrawText(g, "#", Tema.Almohadilla, ic, Tema.TextoDebil, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

                // Right column ends at Width-48 to leave room for the cancel button. Code and
                // expiry are right-aligned there, and the left text gets what remains minus a 12
                // px gap. For example, width 388, code 90 px, expiry 110 px: anchoTxt =
                // 340-110-12-68 = 150.
                int tx = 68, rx = p.Width - 48;
                var szCod = TextRenderer.MeasureText(cod, Tema.Mono);
                TextRenderer.DrawText(g, cod, Tema.Mono, new Point(rx - szCod.Width, 9), Tema.Senal);
                string vt = T.L("vence ", "expires ") + vence;
                var szV = TextRenderer.MeasureText(vt, Tema.Subtitulo);
                TextRenderer.DrawText(g, vt, Tema.Subtitulo, new Point(rx - szV.Width, 31), Tema.TextoDebil);
                int anchoTxt = rx - Math.Max(szCod.Width, szV.Width) - 12 - tx;
                TextRenderer.DrawText(g, cliente, Tema.Fuerte, new Rectangle(tx, 8, anchoTxt, 20), Tema.Texto,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(g, (ubic.Length > 0 ? ubic + "  ·  " : "") + T.L("esperando que el cliente escriba el codigo", "waiting for the client to enter the code"),
                    Tema.Subtitulo, new Rectangle(tx, 30, anchoTxt, 18), Tema.TextoTenue,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            };
            p.MouseEnter += (s, e) => { hover = true; p.Invalidate(); };
            p.MouseLeave += (s, e) => { hover = false; p.Invalidate(); };
            // The code is still unused, so clicking the row shows it again with the same
            // instructions.
            p.Click += (s, e) =>
            {
                // El cliente todavia no ha escrito el codigo: lo podemos volver a mostrar
                Dialogos.MostrarCodigo(this, cliente, cod, vence, MensajeCodigo(cod, vence));
            };

            // La X cancela el codigo sin usar
            var canc = new BotonPlano
            {
                Text = "\u2715", Sutil = true, Size = new Size(28, 28), Font = Tema.Subtitulo, Radio = 14,
                Location = new Point(p.Width - 40, 15),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            _tips.SetToolTip(canc, T.L("Cancelar este codigo", "Cancel this code"));
            canc.Click += (s, e) =>
            {
                if (Dialogos.Aviso(this, T.L("Cancelar el codigo ", "Cancel code ") + cod + T.L(" de ", "for ") + cliente + "?",
                    "RMTCTRL", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Deletes the code on the server and reloads, which rebuilds the list without the
                // row.
                try { Api.BorrarCodigo(cod); Cargar(); }
                catch (Exception ex) { Dialogos.Aviso(this, T.L("No se pudo cancelar: ", "Could not cancel: ") + ex.Message, "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            p.Controls.Add(canc);
            return p;
        }

        string MensajeCodigo(string cod, string vence)
        {
            // With no saved install page, a generic phrase takes the URL's place in the message.
            string pagina = string.IsNullOrEmpty(Config.PaginaInstalar) ? T.L("la pagina de instalar", "your install page") : Config.PaginaInstalar;
            return T.L("Para activar el soporte remoto: instala RMTCTRL en tu dispositivo (descargala en ", "To enable remote support: install RMTCTRL on your device (download it at ") + pagina + T.L("), abrela y escribe el codigo ", "), open it and enter the code ") + cod + T.L(". Sirve una sola vez y vence el ", ". One-time use, expires ") + vence + ".";
        }

        void Elegir(Caja c)
        {
            // The choice is saved in Config, so the next launch's first Cargar can reselect it.
            _sel = c;
            Config.UltimaCaja = c.Id;
            Config.Guardar();
            // Only the highlight of existing list items changes; the list is not rebuilt.
            foreach (Control child in _lista.Controls)
                if (child is CajaItem item) { item.Seleccionado = item.Caja.Id == c.Id; item.Invalidate(); }
            MostrarDetalle(c);
        }

        void MostrarBienvenida()
        {
            // The whole scene, including the icon bitmap, is drawn in Paint from the current size
            // and _cajas. It needs no child controls.
            Vaciar(_detalle);
            var p = new Panel { Dock = DockStyle.Fill, BackColor = Tema.Fondo };
            p.Paint += (s, e) =>
            {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                int cx = p.Width / 2;
                // Everything is centred horizontally, and the group sits 60 px above the vertical
                // centre.
                int cy = p.Height / 2 - 60;

                using (var ico = new Bitmap(72, 72))
                {
                    using (var gx = Graphics.FromImage(ico))
                    {
                        gx.Clear(Tema.Fondo);
                        gx.SmoothingMode = SmoothingMode.AntiAlias;
                        using (var b = new SolidBrush(Color.FromArgb(27, 94, 59))) gx.FillEllipse(b, 0, 0, 71, 71);
                        float r = 9.432f, o = 9f, centro = 36f;
                        using (var b = new SolidBrush(Color.White))
                        {
                            // Four white circles, each of radius r, centred at ±o from the middle
                            // of the 72 px bitmap.
                            PointF[] hojas = { new PointF(centro - o, centro - o), new PointF(centro + o, centro - o), new PointF(centro - o, centro + o), new PointF(centro + o, centro + o) };
                            foreach (var h in hojas) gx.FillEllipse(b, h.X - r, h.Y - r, 2 * r, 2 * r);
                        }
                    }
                    g.DrawImage(ico, cx - 36, cy - 36);
                }

                // Counts come from the last loaded list, so they change with the next reload.
                int online = _cajas.Count(cx2 => cx2.EnLinea);
                int pend = _cajas.Count(cx2 => cx2.Estado == "pendiente");
                string t1 = T.L("Elige un dispositivo", "Pick a device");
                string t2 = _cajas.Count == 0 ? T.L("Da de alta el primero con \u00ab+ Codigo de instalacion\u00bb.", "Enroll the first one with \u201c+ Install code\u201d.")
                    : _cajas.Count + T.L(" dispositivos  ·  ", " devices  ·  ") + online + T.L(" en linea", " online")
                      + (pend > 0 ? "  ·  " + pend + T.L(" por aprobar", " waiting for approval") : "");
                string t3 = T.L("Doble clic conecta  ·  Ctrl+F busca  ·  El visor acepta teclado y mouse como scrcpy", "Double-click connects  ·  Ctrl+F searches  ·  The viewer takes keyboard and mouse like scrcpy");

                TextRenderer.DrawText(g, t1, Tema.Grande, new Rectangle(0, cy + 52, p.Width, 36), Tema.Texto, TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, t2, Tema.Subtitulo, new Rectangle(0, cy + 92, p.Width, 22), Tema.TextoTenue, TextFormatFlags.HorizontalCenter);
                TextRenderer.DrawText(g, t3, Tema.Subtitulo, new Rectangle(0, cy + 118, p.Width, 22), Tema.TextoDebil, TextFormatFlags.HorizontalCenter);
            };
            // Layout depends on the panel's size, so any resize repaints the whole scene.
            p.Resize += (s, e) => p.Invalidate();
            _detalle.Controls.Add(p);
        }

        void MostrarDetalle(Caja c)
        {
            // Rebuilds the detail from scratch. Cards are stacked at increasing y, and each card's
            // height is set after its children are placed. Layout stays suspended until the
            // container is added.
            _detalle.SuspendLayout();
            Vaciar(_detalle);

            var cont = new Panel { Location = new Point(0, 0), Width = _detalle.ClientSize.Width, AutoSize = false, BackColor = Tema.Fondo };
            cont.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Card width follows the pane minus 24 px margins, never below 320 px.
            int ancho = Math.Max(320, _detalle.ClientSize.Width - 48);
            int x = 24, y = 22;
            // "app" route devices are controlled through the app's viewer; the rest use scrcpy and
            // adb.
            bool esApp = c.Via == "app";
            bool hayIp = !string.IsNullOrEmpty(c.IpTunel);

            // ---- Tarjeta superior ----
            var top = Tema.Tarjeta(x, y, ancho, 100);
            // The connect button takes the right 170 px of the top card and the text column gets
            // the rest. For example, ancho 740 gives textoAncho 550.
            int btnW = 170, textoAncho = ancho - 20 - btnW;

            var titulo = new Label
            {
                Text = c.Titulo, AutoSize = false, Size = new Size(textoAncho - 40, 36), Location = new Point(20, 16),
                Font = Tema.Grande, ForeColor = Tema.Texto, BackColor = Color.Transparent, AutoEllipsis = true,
            };
            top.Controls.Add(titulo);

            // Sub-titulo: cliente · estado · via · tunel · ubicacion
            var sub = new FlowLayoutPanel
            {
                Location = new Point(20, 56), Size = new Size(textoAncho - 40, 30),
                AutoSize = true, BackColor = Color.Transparent,
                MaximumSize = new Size(textoAncho - 40, 0),
            };
            // Support id pill first, then the optional pills in a fixed order, wrapping inside the
            // FlowLayoutPanel.
            sub.Controls.Add(Tema.Pildora(c.IdSoporte, Tema.Senal, Color.FromArgb(Tema.Oscuro ? 60 : 30, Tema.Senal), false));
            if (!string.IsNullOrEmpty(c.NombreDispositivo) && !string.IsNullOrEmpty(c.Cliente))
                sub.Controls.Add(Tema.Pildora(c.Cliente, Tema.Texto, Tema.Panel2, false));
            // The organization pill appears only with organizations enabled and either several
            // organizations or superadmin rights. A missing name falls back to a generic label.
            if (Api.ConOrgs && (Api.Orgs.Count > 1 || Api.Superadmin))
                sub.Controls.Add(string.IsNullOrEmpty(c.OrgId)
                    ? Tema.Pildora(T.L("Sin organizacion", "No organization"), Tema.Advert, Color.FromArgb(Tema.Oscuro ? 60 : 36, Tema.Advert), false)
                    : Tema.Pildora(Api.NombreOrg(c.OrgId).Length > 0 ? Api.NombreOrg(c.OrgId) : T.L("Otra empresa", "Other company"), Tema.Acento, Tema.AcentoSuave, false));
            sub.Controls.Add(Tema.Pildora(c.EnLinea ? T.L("En linea", "Online") : T.L("Sin senal", "Offline"), c.EnLinea ? Tema.Ok : Tema.TextoTenue,
                c.EnLinea ? Color.FromArgb(Tema.Oscuro ? 60 : 32, Tema.Ok) : Tema.Panel2, true));
            // The status pill shows only for non-active states; "pendiente" is coloured as a
            // warning.
            if (!string.IsNullOrEmpty(c.Estado) && c.Estado != "activa")
                sub.Controls.Add(Tema.Pildora(EstadoTxt(c.Estado), c.Estado == "pendiente" ? Tema.Advert : Tema.TextoTenue,
                    c.Estado == "pendiente" ? Color.FromArgb(Tema.Oscuro ? 60 : 36, Tema.Advert) : Tema.Panel2, false));
            if (c.Tipo != "") sub.Controls.Add(Tema.Pildora(Caja.TipoTxt(c.Tipo), Tema.Texto, Tema.Panel2, false));
            if (c.Via != "") sub.Controls.Add(Tema.Pildora(ViaTxt(c.Via), Tema.Acento, Tema.AcentoSuave, false));
            if (c.Origen != "") sub.Controls.Add(Tema.Pildora(Caja.OrigenTxt(c.Origen), c.Origen == "play" ? Tema.Ok : Tema.Senal,
                Color.FromArgb(Tema.Oscuro ? 55 : 28, c.Origen == "play" ? Tema.Ok : Tema.Senal), false));
            if (hayIp) sub.Controls.Add(Tema.Pildora(c.IpTunel, Tema.TextoTenue, Tema.Panel2, false));
            if (!string.IsNullOrEmpty(c.Ubicacion)) sub.Controls.Add(Tema.Pildora(c.Ubicacion, Tema.TextoTenue, Tema.Panel2, false));
            top.Controls.Add(sub);

            var btnConectar = Tema.Boton(esApp ? T.L("Ver pantalla", "View screen") : T.L("Conectar", "Connect"), true, btnW);
            btnConectar.Icono = "\u25b6";          // triangulo: el boton mas grande de la app
            btnConectar.Height = 46;
            btnConectar.Font = FuenteConectar;
            btnConectar.Location = new Point(textoAncho, 18);
            // Without a tunnel IP nothing can connect, so the button is disabled.
            btnConectar.Enabled = hayIp;
            btnConectar.Click += (s, e) => Conectar();
            top.Controls.Add(btnConectar);

            // Calidad de la via root (scrcpy)
            if (!esApp)
            {
                // The quality selector only affects scrcpy, so app-route devices do not get one.
                Control seg = Segmentado(new Point(textoAncho, 72), btnW);
                top.Controls.Add(seg);
            }

            // The connecting note appears only while the post-activation poll is running and the
            // agent's "Túnel" diagnostic does not yet start with ✓.
            if (c.Estado == "activa" && hayIp && !DiagTxt(c, "T\u00fanel").StartsWith("\u2713")
                && _espera != null && _espera.Enabled)
            {
                var avisoC = new Label
                {
                    Text = T.L("Conectando: el servidor la da de alta y hace el primer handshake (30 s a 2 min). Esta pantalla se actualiza sola.", "Connecting: the server enrolls it and makes the first handshake (30 s to 2 min). This screen refreshes by itself."),
                    Location = new Point(20, 86), Size = new Size(textoAncho - 40, 20), ForeColor = Tema.Advert,
                    Font = Tema.Subtitulo, BackColor = Color.Transparent, AutoEllipsis = true,
                };
                top.Controls.Add(avisoC);
            }
            else if (esApp)
            {
                var avisoApp = new Label
                {
                    Text = T.L("Visor en vivo por la app", "Live viewer via the app"), Location = new Point(textoAncho, 70),
                    Size = new Size(btnW, 20), ForeColor = Tema.TextoDebil, Font = Tema.Subtitulo,
                    TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent,
                };
                top.Controls.Add(avisoApp);
            }

            // Tiles start below the pill area: its wrapped height plus 56 px offset, at least 112,
            // plus 8. For example, one row of pills 30 px high gives max(86,112)+8 = 120.
            int yForm = Math.Max(sub.GetPreferredSize(new Size(textoAncho - 40, 0)).Height + 56, 112) + 8;

            // Tarjetas con el reporte del agente
            var tiles = Tiles(c);
            if (tiles.Count > 0)
            {
                // Tiles per row: how many 150 px slots fit, capped by the tile count and never
                // below 2. For example, ancho 740 gives (700+10)/150 = 4, and tile width
                // (700-30)/4 = 167.
                int per = Math.Max(2, Math.Min(tiles.Count, (ancho - 40 + 10) / 150));
                int tw = (ancho - 40 - (per - 1) * 10) / per;
                for (int i = 0; i < tiles.Count; i++)
                {
                    int fila = i / per, columna = i % per;
                    var t = tiles[i];
                    top.Controls.Add(Tema.Tile(20 + columna * (tw + 10), yForm + fila * 70, tw, t[0], t[1], ColorTile(t[2])));
                }
                // Adds 70 px for each row of tiles, rounding up. For example, 5 tiles at 4 per row
                // take 140 px.
                yForm += ((tiles.Count + per - 1) / per) * 70;
            }
            top.Height = yForm + 12;
            cont.Controls.Add(top);
            y += top.Height + 14;

            // Banner: caja esperando aprobacion
            if (c.Estado == "pendiente")
            {
                var pend = Tema.Tarjeta(x, y, ancho, 92);
                pend.Paint += (s, e) =>
                {
                    using (var b = new SolidBrush(Tema.Advert))
                        e.Graphics.FillRectangle(b, 0, 14, 4, pend.Height - 28);
                };
                pend.Controls.Add(new Label
                {
                    Text = T.L("Este dispositivo espera aprobacion", "This device is waiting for approval"), Location = new Point(20, 16), AutoSize = true,
                    Font = Tema.Fuerte, ForeColor = Tema.Advert, BackColor = Color.Transparent,
                });
                pend.Controls.Add(new Label
                {
                    Text = T.L("Se registro solo. Activalo para darle IP y que conecte, o escribe el codigo en su pantalla.", "It registered itself. Activate it to assign an IP and connect, or type the code on its screen."),
                    Location = new Point(20, 40), Size = new Size(ancho - 230, 40),
                    ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo, BackColor = Color.Transparent,
                });
                var activar = Tema.Boton(T.L("Activar dispositivo", "Activate device"), true, 180);
                activar.Height = 40;
                activar.Location = new Point(ancho - 200, 26);
                activar.Click += (s, e) => Activar(c);
                pend.Controls.Add(activar);
                cont.Controls.Add(pend);
                y += 106;
            }

            // Banner: cambio de ubicacion por IP detectado por el agente
            if (c.GeoCambio != null)
            {
                var geo = Tema.Tarjeta(x, y, ancho, 112);
                geo.Paint += (s, e) =>
                {
                    using (var b = new SolidBrush(Tema.Advert))
                        e.Graphics.FillRectangle(b, 0, 14, 4, geo.Height - 28);
                };
                geo.Controls.Add(new Label
                {
                    Text = T.L("Cambio de ubicacion", "Location changed"), Location = new Point(20, 16), AutoSize = true,
                    Font = Tema.Fuerte, ForeColor = Tema.Advert, BackColor = Color.Transparent,
                });
                string fAnt = Caja.Lugar(c.AntCiudad, c.AntRegion, c.AntPais);
                string fAct = Caja.Lugar(c.GeoCiudad, c.GeoRegion, c.GeoPais);
                geo.Controls.Add(new Label
                {
                    Text = T.L("Antes: ", "Before: ") + (fAnt.Length > 0 ? fAnt : "?") + (c.AntProveedor.Length > 0 ? "  ·  " + c.AntProveedor : "") + "\n"
                        + T.L("Ahora: ", "Now: ") + (fAct.Length > 0 ? fAct : "?") + (c.GeoProveedor.Length > 0 ? "  ·  " + c.GeoProveedor : "")
                        + "   (" + c.GeoCambio.Value.ToString("dd/MM HH:mm") + ")\n"
                        + T.L("Aproximada, por la IP con la que se reporta. Otro proveedor o los datos de un telefono tambien la mueven.",
                              "Approximate, from the IP it reports with. A new provider or a phone hotspot moves it too."),
                    Location = new Point(20, 40), Size = new Size(ancho - 230, 62),
                    ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo, BackColor = Color.Transparent,
                });
                var vistoBtn = Tema.Boton(T.L("Ya lo revise", "I've reviewed it"), false, 180);
                vistoBtn.Height = 40;
                vistoBtn.Location = new Point(ancho - 200, 36);
                vistoBtn.Click += (s, e) =>
                {
                    // Sending null for geo_cambio is what marks the change as reviewed.
                    try { Api.ActualizarCaja(c.Id, new Dictionary<string, object> { { "geo_cambio", null } }); Cargar(); }
                    catch (Exception ex) { Dialogos.Aviso(this, ex.Message, "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                };
                geo.Controls.Add(vistoBtn);
                cont.Controls.Add(geo);
                y += 126;
            }

            // ---- Acciones ----
            var accCard = Tema.Tarjeta(x, y, ancho, 100);
            int yAcc = 16;

            // Mira si el equipo tiene ADB abierto por red antes de dibujar los botones. Como mucho una
            // prueba TCP por equipo: el resultado se recuerda y no se vuelve a preguntar en cada repintado.
            bool adbRed = false;
            // Only app-route devices with an IP are probed. The cached answer is true, false or
            // null (never probed).
            if (esApp && hayIp)
            {
                bool? mem = Local.AdbAbiertoEnMemoria(c.IpTunel);
                adbRed = mem == true;
                // With no cached answer, a background thread probes the port. The detail is
                // rebuilt only if ADB turns out open and the same device is still selected. A
                // closed result changes nothing, because this render already assumed closed.
                if (mem == null)
                {
                    var ipProbar = c.IpTunel; var idProbar = c.Id;
                    var hilo = new Thread(delegate()
                    {
                        bool abierto = Local.ProbarAdbAbierto(ipProbar);
                        if (!abierto) return;
                        try
                        {
                            // BeginInvoke can throw once the window is gone; the catch drops the
                            // result.
                            BeginInvoke((Action)delegate
                            {
                                if (_sel != null && _sel.Id == idProbar) MostrarDetalle(_sel);
                            });
                        }
                        catch { }
                    });
                    hilo.IsBackground = true;
                    hilo.Start();
                }
            }
            bool hayApp = hayIp && (!esApp || adbRed);   // hay canal ADB: via root, o por app con ADB abierto
            bool hayRoot = hayIp && !esApp;
            var gApp = new List<Control>();          // via de control de la caja: visor y ADB viajan juntos
            if (esApp) gApp.Add(Accion(T.L("Abrir visor", "Open viewer"), () => AbrirVisor(c), hayIp));
            // The ADB toggle needs an authorized device and a reported viewer port, and its label
            // follows the cached probe.
            if (esApp && hayIp && c.Autorizada && c.VisorPuerto > 0)
                gApp.Add(Accion(adbRed ? T.L("Cerrar ADB", "Close ADB") : T.L("Abrir ADB (30 min)", "Open ADB (30 min)"), () => AdbADemanda(c, !adbRed), true));
            // The manual "Buscar ADB" check is offered only while ADB is not known to be open.
            if (esApp && hayIp && !adbRed)
                gApp.Add(Accion(T.L("Buscar ADB", "Check ADB"), () => BuscarAdb(c), true));
            // The accept-update action appears only while the agent reports an update waiting for
            // confirmation.
            if (esApp && hayIp && c.VisorPuerto > 0 && c.Actualiza == "espera_confirmar")
                gApp.Add(Accion(T.L("Aceptar actualizacion", "Accept update"), () => AceptarActualizacion(c), true));
            if (esApp && adbRed)
            {
                var scr = Accion(T.L("Entrar con scrcpy (ADB)", "Connect with scrcpy (ADB)"), () => ConectarPorAdb(c), true);
                scr.ForeColor = Tema.Acento;
                gApp.Add(scr);
                gApp.Add(Accion(T.L("Autorizar la app", "Authorize the app"), () => AutorizarApp(c), true));
            }
            // These tools need an ADB channel, so they are disabled when hayApp is false.
            gApp.Add(Accion(T.L("Captura", "Screenshot"), () => CapturaPantalla(c), hayApp));
            gApp.Add(Accion(T.L("Abrir app", "Open app"), () => AbrirApp(c), hayApp));
            gApp.Add(Accion("Apps", () => VerApps(c), hayApp));
            gApp.Add(Accion(T.L("Desinstalar app", "Uninstall app"), () => DesinstalarApp(c), hayApp));
            gApp.Add(Accion(T.L("Instalar APK", "Install APK"), () => InstalarApk(c), hayApp));
            gApp.Add(Accion(T.L("Enviar archivo", "Send file"), () => EnviarArchivo(c), hayApp));
            gApp.Add(Accion("Shell", () => AbrirShell(c), hayApp));

            var gRoot = new List<Control>();
            // Reboot and info need any ADB channel. Clock, speed test and migration additionally
            // require the root route.
            gRoot.Add(Accion(T.L("Reiniciar", "Reboot"), () => Reiniciar(c), hayApp));
            gRoot.Add(Accion(T.L("Arreglar reloj", "Fix clock"), () => ArreglarReloj(c), hayRoot));
            gRoot.Add(Accion(T.L("Velocidad", "Speed test"), () => MedirVelocidad(c), hayRoot));
            gRoot.Add(Accion("Info / WiFi", () => VerInfo(c), hayApp));
            // Migraciones: solo con root
            gRoot.Add(Accion(T.L("Terminar migracion", "Finish migration"), () => TerminarMigracion(c), hayRoot));
            // The package migration is offered only for root-route devices whose record marks the
            // package as old.
            if (c.PaqueteViejo && !esApp)
            {
                var mig = Accion(T.L("Pasar al agente nuevo", "Move to new agent"), () => MigrarPaquete(c), hayRoot);
                mig.ForeColor = Tema.Advert;
                gRoot.Add(mig);
            }

            // Panel: siempre disponibles
            var gPanel = new List<Control>();
            gPanel.Add(Accion(T.L("Anotar sesion", "Log session"), () => AnotarSesion(c), true));
            gPanel.Add(Accion(T.L("Editar datos", "Edit details"), () => Editar(c), true));
            var elim = Accion(T.L("Eliminar del panel", "Delete from panel"), () => Eliminar(c), true);
            elim.Peligro = true;
            gPanel.Add(elim);

            // Each group gets a section title, 24 px, and its buttons wrapped by Colocar, followed
            // by 6 px spacing.
            var grupos = new List<KeyValuePair<string, List<Control>>>
            {
                new KeyValuePair<string, List<Control>>(T.L("Pantalla y apps", "Screen and apps"), gApp),
                new KeyValuePair<string, List<Control>>(T.L("Mantenimiento (via ADB)", "Maintenance (via ADB)"), gRoot),
                new KeyValuePair<string, List<Control>>("Panel", gPanel),
            };
            foreach (var g in grupos)
            {
                accCard.Controls.Add(Tema.TituloSeccion(g.Key, 20, yAcc));
                yAcc += 24;
                yAcc = Colocar(accCard, g.Value, 20, yAcc, ancho - 40) + 6;
            }

            // One-line hint that follows the ADB state and authorization, so the available buttons
            // make sense to the user.
            if (esApp)
            {
                accCard.Controls.Add(new Label
                {
                    Text = adbRed
                        ? (c.Autorizada
                            ? T.L("ADB abierto. Cuando termines, pulsa «Cerrar ADB» (si lo abriste desde aqui, tambien se cierra solo).",
                                  "ADB is open. When you finish, press “Close ADB” (if you opened it from here, it also closes by itself).")
                            : T.L("Este equipo tiene ADB abierto por red: puedes entrar con scrcpy y autorizar la app para que mantenga sola su permiso. Al terminar conviene apagar «USB debugging» en el equipo.",
                                  "This device has network ADB open: you can connect with scrcpy and authorize the app to keep its own permission. Turn off “USB debugging” on the device when done."))
                        : (c.Autorizada
                            ? T.L("Equipo autorizado: «Abrir ADB» enciende la depuracion por 30 minutos para entrar con scrcpy o instalar un APK.",
                                  "Authorized device: “Open ADB” turns debugging on for 30 minutes so you can use scrcpy or install an APK.")
                            : T.L("Sin root no hay ADB: las acciones de mantenimiento se hacen desde el visor o en el propio equipo.",
                                  "No root means no ADB: maintenance actions are done from the viewer or on the device itself.")),
                    Location = new Point(20, yAcc), Size = new Size(ancho - 40, 20),
                    ForeColor = Tema.TextoDebil, Font = Tema.Subtitulo, BackColor = Color.Transparent, AutoEllipsis = true,
                });
                yAcc += 22;
            }
            accCard.Height = yAcc + 10;
            cont.Controls.Add(accCard);
            y += accCard.Height + 14;

            // ---- Detalles ----
            var card = Tema.Tarjeta(x, y, ancho, 150);
            card.Controls.Add(Tema.TituloSeccion(T.L("Datos", "Details"), 20, 16));
            // Dato places a label and value pair at ys and returns ys+26, so each call moves the
            // next row down.
            int ys = 42;
            ys = Dato(card, T.L("Modelo", "Model"), Juntar(c.Modelo, c.Chip, c.Android.Length > 0 ? "Android " + c.Android : ""), ys);
            if (c.Hardware != "") ys = Dato(card, T.L("Hardware", "Hardware"), c.Hardware, ys);
            // The IP-based location row appears only when a public IP has been reported. The city
            // falls back to "not located yet".
            if (c.IpPublica != "")
            {
                string fUb = Caja.Lugar(c.GeoCiudad, c.GeoRegion, c.GeoPais);
                ys = Dato(card, T.L("Ubicacion (aprox., por IP)", "Location (approx., by IP)"),
                    (fUb.Length > 0 ? fUb : T.L("aun sin ubicar", "not located yet"))
                    + (c.GeoProveedor.Length > 0 ? "  ·  " + c.GeoProveedor : "") + "  ·  IP " + c.IpPublica, ys);
            }
            if (c.Tipo != "") ys = Dato(card, T.L("Tipo de equipo", "Device type"), Caja.TipoTxt(c.Tipo), ys);
            ys = Dato(card, T.L("ID del dispositivo", "Device ID"), c.IdSoporte, ys);
            ys = Dato(card, T.L("Cliente", "Client"), c.Cliente, ys);
            ys = Dato(card, T.L("Nombre del dispositivo", "Device name"), c.NombreDispositivo, ys);
            ys = Dato(card, T.L("Ubicacion", "Location"), c.Ubicacion, ys);
            ys = Dato(card, "Merchant", Juntar(c.MerchantId,
                string.IsNullOrEmpty(c.MerchantNombre) ? "" : (c.MerchantId.Length > 0 ? "· " : "") + c.MerchantNombre), ys);
            string dCon = string.Join("  ·  ", new[] { c.Contacto, c.Telefono, c.Correo }.Where(v => !string.IsNullOrEmpty(v)).ToArray());
            if (dCon.Length > 0) ys = Dato(card, T.L("Contacto", "Contact"), dCon, ys);
            ys = Dato(card, T.L("Ultimo contacto", "Last contact"), Caja.HaceCuanto(c.UltimoContacto) + (c.UltimoContacto.HasValue ? "  (" + c.UltimoContacto.Value.ToString("dd MMM HH:mm") + ")" : ""), ys);
            if (c.Via != "") ys = Dato(card, T.L("Via de control", "Control route"), ViaTxt(c.Via), ys);
            if (c.Origen != "") ys = Dato(card, T.L("Instalacion", "Installed from"), Caja.OrigenTxt(c.Origen) + (c.InstaladorTxt.Length > 0 ? "  ·  " + c.InstaladorTxt : ""), ys);

            // Reachability row: the label starts as "checking..." and a background thread fills in
            // the result. It tries port 8787 for app-route devices and Local.PuertoAdb for the
            // rest.
            if (hayIp)
            {
                var lblR = new Label
                {
                    Text = T.L("comprobando...", "checking..."), Location = new Point(170, ys), Size = new Size(card.Width - 190, 20),
                    ForeColor = Tema.TextoTenue, Font = Tema.Normal, BackColor = Color.Transparent,
                };
                card.Controls.Add(new Label
                {
                    Text = T.L("Accesible ahora", "Reachable now"), Location = new Point(20, ys), Size = new Size(146, 20),
                    ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo, BackColor = Color.Transparent,
                });
                card.Controls.Add(lblR);
                ys += 26;
                var ipPing = c.IpTunel;
                int puertoPrueba = c.Via == "app" ? 8787 : Local.PuertoAdb;
                var hiloR = new Thread(delegate()
                {
                    bool ok = Local.Alcanzable(ipPing, puertoPrueba);
                    try
                    {
                        // The result is posted only if the window handle exists. A dispose or a
                        // rebuilt detail in the meantime is absorbed by the catch.
                        if (IsHandleCreated)
                            BeginInvoke((Action)delegate
                            {
                                lblR.Text = ok ? T.L("Si, responde por el tunel", "Yes, responds through the tunnel")
                                               : T.L("No responde (tunel de la caja o el tuyo apagado)", "No response (box tunnel or yours is off)");
                                lblR.ForeColor = ok ? Tema.Ok : Tema.TextoTenue;
                            });
                    }
                    catch { }
                });
                hiloR.IsBackground = true;
                hiloR.Start();
            }
            // Without an agent the row says manual. Otherwise it shows the version, a no-root
            // marker when Raiz is false, and the package when known.
            ys = Dato(card, T.L("Agente", "Agent"), !c.TieneAgente ? T.L("manual (sin agente)", "manual (no agent)")
                : c.VersionAgente + (c.Raiz == false ? T.L(" (sin root)", " (no root)") : "") + (c.Paquete.Length > 0 ? "  ·  " + c.Paquete : ""), ys);
            if (!string.IsNullOrEmpty(c.Notas)) ys = Dato(card, T.L("Notas", "Notes"), c.Notas, ys);
            card.Height = ys + 12;
            cont.Controls.Add(card);
            y += card.Height + 14;

            // ---- Diagnostico del agente ----
            if (c.Diagnostico != null && c.Diagnostico.Count > 0)
            {
                var dg = Tema.Tarjeta(x, y, ancho, 40);
                dg.Controls.Add(Tema.TituloSeccion(T.L("Diagnostico del agente", "Agent diagnostics"), 20, 16));
                int yd = 42;
                // These keys are not listed as rows: some feed Tiles, pills or the lines below,
                // and the rest are left out of this card.
                var skip = new[] { "abi", "sdk", "root", "via", "tipo", "visor", "paquete", "equipo", "pantalla",
                    "otra_vpn", "crash", "canal", "instalador", "notificaciones", "adb_red", "ajustes", "actualiza", "hardware" };
                foreach (var kv in c.Diagnostico)
                {
                    if (Array.IndexOf(skip, kv.Key) >= 0) continue;
                    yd = FilaDiag(dg, kv.Key, Convert.ToString(kv.Value), yd, ancho);
                }
                string crash = DiagTxt(c, "crash");
                // Crash and other-VPN rows get ✗ and … prefixes, so FilaDiag colours them as error
                // and warning.
                if (crash.Length > 0) yd = FilaDiag(dg, T.L("Ultimo cierre inesperado", "Last crash"), "\u2717 " + crash, yd, ancho);
                string otraVpn = DiagTxt(c, "otra_vpn");
                if (otraVpn.Length > 0) yd = FilaDiag(dg, T.L("Otra VPN", "Other VPN"), "\u2026 " + otraVpn, yd, ancho);
                // Small footer line: SDK level, the first entry of the comma-separated ABI list,
                // and the package, skipping empty parts.
                string infra = Juntar(DiagTxt(c, "sdk").Length > 0 ? "SDK " + DiagTxt(c, "sdk") : "",
                    DiagTxt(c, "abi").Split(',')[0], DiagTxt(c, "paquete"));
                if (infra.Length > 0)
                {
                    dg.Controls.Add(new Label
                    {
                        Text = infra, Location = new Point(20, yd + 4), Size = new Size(ancho - 40, 18),
                        ForeColor = Tema.TextoDebil, Font = Tema.Seccion, BackColor = Color.Transparent, AutoEllipsis = true,
                    });
                    yd += 24;
                }
                dg.Height = yd + 10;
                cont.Controls.Add(dg);
                y += dg.Height + 14;
            }

            // Final height of the container. CargarSesiones enlarges it if it appends a sessions
            // card.
            cont.Height = y + 24;
            _detalle.Controls.Add(cont);
            _detalle.ResumeLayout();
            // Sessions are queried after the layout resumes and appended at the current y, below
            // everything else.
            CargarSesiones(c, cont, x, ancho, y);
        }

        static string DiagTxt(Caja c, string k)
        {
            // Empty string when there is no diagnostic map, no such key or a null value.
            return c.Diagnostico != null && c.Diagnostico.ContainsKey(k) && c.Diagnostico[k] != null
                ? Convert.ToString(c.Diagnostico[k]) : "";
        }

        // Reporte del agente partido en tarjetas grandes: lo que importa se ve de lejos.
        static List<string[]> Tiles(Caja c)
        {
            // Each tile is {value, label, level}, and the level is mapped to a colour by
            // ColorTile. The "equipo" diagnostic is split on " · " into tiles.
            var ts = new List<string[]>();
            // {valor, etiqueta, nivel: ok|mal|advert|normal}
            string equipo = DiagTxt(c, "equipo");
            foreach (string parte in equipo.Split(new[] { " · " }, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = parte.Trim();
                if (p.StartsWith("Bater"))
                {
                    // All digits in the part form the battery number. Below 20 is "mal", below 50
                    // "advert", otherwise "ok". A "(" marks charging. For example, a part with 45
                    // and a parenthesis gives "45%  ⚡" at level advert.
                    string n = new string(p.Where(Char.IsDigit).ToArray());
                    bool carga = p.Contains("(");
                    int nn; string niv = int.TryParse(n, out nn) ? (nn < 20 ? "mal" : nn < 50 ? "advert" : "ok") : "normal";
                    ts.Add(new[] { (n.Length > 0 ? n + "%" : "?") + (carga ? "  \u26a1" : ""), T.L("Bateria", "Battery"), niv });
                }
                else if (p.StartsWith("WiFi"))
                {
                    string db = "", mbps = "";
                    var mDb = Regex.Match(p, @"(-?\d+) dBm");
                    var mMb = Regex.Match(p, @"(\d+) Mbps");
                    if (mDb.Success) db = mDb.Groups[1].Value;
                    if (mMb.Success) mbps = mMb.Groups[1].Value;
                    // Signal above -60 dBm is ok, above -75 is advert, and anything lower is mal.
                    // For example, -68 dBm is advert. The speed, if present, becomes the value.
                    int nn; string niv = int.TryParse(db, out nn) ? (nn > -60 ? "ok" : nn > -75 ? "advert" : "mal") : "normal";
                    ts.Add(new[] { mbps.Length > 0 ? mbps + " Mbps" : "WiFi", db.Length > 0 ? "WiFi " + db + " dBm" : "WiFi", niv });
                }
                else if (p.StartsWith("Cable"))
                {
                    var mMb = Regex.Match(p, @"(\d+) Mbps");
                    int mbps = mMb.Success ? int.Parse(mMb.Groups[1].Value) : 0;
                    // Wired link with no speed shows plain "Ethernet". Otherwise 1000 Mbps and up
                    // is shown in Gbps with one decimal, so 1000 becomes "1 Gbps", and speeds
                    // under 100 Mbps are flagged advert.
                    ts.Add(mbps <= 0 ? new[] { "Ethernet", T.L("Red", "Network"), "ok" }
                        : new[] { mbps >= 1000 ? (mbps / 1000.0).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " Gbps" : mbps + " Mbps", "Ethernet", mbps < 100 ? "advert" : "ok" });
                }
                else if (p == "Sin red") ts.Add(new[] { T.L("Sin red", "No network"), T.L("Red", "Network"), "mal" });
                else if (p.StartsWith("Datos")) ts.Add(new[] { T.L("Datos moviles", "Mobile data"), T.L("Red", "Network"), "normal" });
                else if (p.StartsWith("Libre")) ts.Add(new[] { p.Substring(5).Trim(), T.L("Libre en disco", "Free storage"), "normal" });
                else if (p.StartsWith("Encendido")) ts.Add(new[] { p.Substring(9).Trim().Replace("días", T.L("dias", "days")).Replace("dias", T.L("dias", "days")), T.L("Encendido", "Uptime"), "normal" });
                else ts.Add(new[] { p, "", "normal" });
            }

            string res = null, hz = null, plg = null, mon = null;
            bool hdr = false;
            foreach (string parte in DiagTxt(c, "pantalla").Split(new[] { " · " }, StringSplitOptions.RemoveEmptyEntries))
            {
                string p = parte.Trim();
                // Screen parts: "WxH" resolution, a Hz rate, an inch size with ".0" removed, a
                // monitor name and an HDR flag. The screen tile appears only if a resolution was
                // found.
                if (Regex.IsMatch(p, @"^\d+x\d+$")) res = p.Replace("x", "×");
                else if (p.EndsWith(" Hz")) hz = p;
                else if (p.EndsWith(" in")) plg = p.Substring(0, p.Length - 3).Replace(".0", "") + "″";
                else if (p.StartsWith("Monitor: ")) mon = p.Substring(9);
                else if (p == "HDR") hdr = true;
            }
            if (res != null)
                ts.Add(new[] { (plg != null ? plg + " · " : "") + res,
                    T.L("Pantalla", "Screen") + (hz != null ? " · " + hz : "") + (hdr ? " · HDR" : ""), "normal" });
            if (mon != null) ts.Add(new[] { mon, "Monitor / TV", "normal" });

            // The last-contact tile is always added, green when online. The agent version tile is
            // added only when there is an agent.
            ts.Add(new[] { Caja.HaceCuanto(c.UltimoContacto), T.L("Ultimo contacto", "Last contact"), c.EnLinea ? "ok" : "normal" });
            if (c.TieneAgente) ts.Add(new[] { "v" + c.VersionAgente, T.L("Agente", "Agent"), "normal" });
            return ts;
        }

        static Color ColorTile(string c)
        {
            // Unknown levels, including "normal", use the plain text colour.
            switch (c) { case "ok": return Tema.Ok; case "mal": return Tema.Mal; case "advert": return Tema.Advert; }
            return Tema.Texto;
        }

        void CargarSesiones(Caja c, Panel cont, int x, int ancho, int y)
        {
            try
            {
                // Up to six sessions for this device, newest first. The id is URL-escaped. Any
                // failure is swallowed so the detail stays as built.
                var rs = Api.Lista("/rest/v1/sesiones?select=*&caja_id=eq." + Uri.EscapeDataString(c.Id ?? "") + "&order=fecha.desc&limit=6");
                if (rs.Count == 0) return;
                var card = Tema.Tarjeta(x, y, ancho, 40);
                card.Controls.Add(Tema.TituloSeccion(T.L("Ultimas sesiones", "Recent sessions"), 20, 16));
                int ys = 44;
                int n = rs.Count, i = 0;
                foreach (var r in rs)
                {
                    string tec = r.ContainsKey("tecnico") ? Convert.ToString(r["tecnico"]) : "";
                    string desc = r.ContainsKey("descripcion") ? Convert.ToString(r["descripcion"]) : "";
                    DateTime f;
                    string fs = r.ContainsKey("fecha") && DateTime.TryParse(Convert.ToString(r["fecha"]), out f)
                        ? Caja.HaceCuanto(f.ToLocalTime()) + "  ·  " + f.ToLocalTime().ToString("dd MMM HH:mm") : "";

                    // linea de tiempo: punto + hilo que conecta con el siguiente
                    var ultima = ++i == n;
                    var lin = new Panel { Location = new Point(20, ys), Size = new Size(16, 46), BackColor = Color.Transparent };
                    lin.Paint += (ss, e) =>
                    {
                        var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                        using (var b = new SolidBrush(Tema.Acento)) g.FillEllipse(b, 3, 5, 9, 9);
                        if (!ultima) using (var p = new Pen(Tema.Borde, 2f)) g.DrawLine(p, 7.5f, 16, 7.5f, 46);
                    };
                    card.Controls.Add(lin);
                    card.Controls.Add(new Label
                    {
                        Text = desc, Location = new Point(44, ys), Size = new Size(ancho - 64, 20),
                        ForeColor = Tema.Texto, Font = Tema.Normal, AutoEllipsis = true, BackColor = Color.Transparent,
                    });
                    card.Controls.Add(new Label
                    {
                        Text = fs + (tec.Length > 0 ? "  ·  " + tec : ""), Location = new Point(44, ys + 19), AutoSize = true,
                        ForeColor = Tema.TextoDebil, Font = Tema.Subtitulo, BackColor = Color.Transparent,
                    });
                    // Each session takes 46 px: a description line and a grey date, time and
                    // technician line under it.
                    ys += 46;
                }
                card.Height = ys + 8;
                cont.Controls.Add(card);
                // Grows the container so the scrollable pane includes the new card.
                cont.Height = y + card.Height + 24;
            }
            catch { }
        }

        // ---- conexion ----
        bool BotonConectarListo() { return _sel != null && !string.IsNullOrEmpty(_sel.IpTunel); }

        /// <summary>
        /// Gate for every adb-based action. It rejects a tunnel IP that does not parse, then asks
        /// Local.ConectarCaja to connect, which returns null on success or an error text. Callers
        /// stop when it returns false.
        /// </summary>
        bool Preparar(Caja c)
        {
            if (!System.Net.IPAddress.TryParse(c.IpTunel ?? "", out _))
            {
                Dialogos.Aviso(this, T.L("La IP de tunel de esta caja no es valida.", "This box's tunnel IP is not valid."),
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            Cursor = Cursors.WaitCursor;
            string err = Local.ConectarCaja(c.IpTunel);
            Cursor = Cursors.Default;
            if (err != null)
            {
                // The failure dialog adds the agent's last contact and a note about the device
                // clock, since a wrong clock blocks the tunnel.
                Dialogos.Aviso(this, err + T.L("\n\nUltimo contacto del agente: ", "\n\nAgent last contact: ") + Caja.HaceCuanto(c.UltimoContacto)
                    + T.L(".\nSi la caja perdio la hora, el tunel no conecta hasta corregirla.", ".\nIf the box lost its clock, the tunnel won't connect until it's fixed."),
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        void Conectar()
        {
            var c = _sel;
            // App-route devices have no scrcpy path, so connecting means opening the viewer.
            if (c.Via == "app")
            {
                AbrirVisor(c);                  // por app no hay scrcpy; se mira a traves del visor
                return;
            }
            // If scrcpy is missing the user is asked to download it or pick its folder, and the
            // lookup is repeated before going on.
            if (Local.CarpetaScrcpy() == null) { PedirScrcpy(); if (Local.CarpetaScrcpy() == null) return; }
            if (!Preparar(c)) return;
            // The window title combines the support id and the device title.
            Local.LanzarScrcpy(c.IpTunel, c.IdSoporte + " - " + c.Titulo);
        }

        // Abre scrcpy por ADB; si scrcpy no logra mostrar la pantalla, se avisa el motivo.
        void ConectarPorAdb(Caja c)
        {
            if (Local.CarpetaScrcpy() == null) { PedirScrcpy(); if (Local.CarpetaScrcpy() == null) return; }
            if (!Preparar(c)) return;
            // The callback arrives from a background thread with the reason scrcpy failed. It is
            // marshalled to the UI thread before showing the dialog.
            Local.LanzarScrcpyConRespaldo(c.IpTunel, c.IdSoporte + " - " + c.Titulo, delegate(string motivo)
            {
                // Llega desde un hilo en segundo plano: el aviso se monta en el hilo de la ventana
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        Dialogos.Aviso(this, T.L("scrcpy no pudo mostrar la pantalla de este equipo:\n\n", "scrcpy couldn't show this device's screen:\n\n") + motivo,
                            "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    });
                }
                catch { }
            });
        }

        // Busca ADB abierto por la red en este equipo en particular
        void BuscarAdb(Caja c)
        {
            if (!Local.TunelArriba())
            {
                Dialogos.Aviso(this, T.L("Tu tunel esta apagado. Conectalo (clic en el estado del tunel, arriba).", "Your tunnel is off. Connect it (click the tunnel status at the top)."),
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Cursor = Cursors.WaitCursor;
            // Clears the cached answer so the probe runs for real instead of reusing it.
            Local.OlvidarAdb(c.IpTunel);              // aqui se quiere mirar de verdad, no lo recordado
            bool abierto = Local.ProbarAdbAbierto(c.IpTunel);
            Cursor = Cursors.Default;
            if (!abierto)
                Dialogos.Aviso(this, T.L("Este equipo no tiene el ADB abierto por la red.\n\nSi es una TV box sin root, alguien frente al equipo tiene que encender «Depuracion USB» en las opciones de desarrollador. En equipos ya autorizados con agente 1.4.6 o mas nuevo se abre desde aqui con «Abrir ADB».",
                    "This device doesn't have network ADB open.\n\nOn a TV box without root, someone at the device has to turn on “USB debugging” in Developer options. On authorized devices with agent 1.4.6 or newer you can open it from here with “Open ADB”."),
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Rebuilding the detail lets the ADB buttons reflect the newly cached result.
            if (_sel != null && _sel.Id == c.Id) MostrarDetalle(_sel);   // refresca el boton segun quede el estado
        }

        // Pide al agente que muestre el aviso de actualizacion de Android y abre el visor.
        void AceptarActualizacion(Caja c)
        {
            if (!Local.TunelArriba())
            {
                Dialogos.Aviso(this, T.L("Tu tunel esta apagado. Conectalo (clic en el estado del tunel, arriba).", "Your tunnel is off. Connect it (click the tunnel status at the top)."),
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Cursor = Cursors.WaitCursor;
            bool ok;
            // Success requires both the ok flag and a reply that starts with "abierto". Anything
            // else is shown as the failure text.
            string salida = Local.PedirAlAgente(c.IpTunel, c.VisorPuerto, c.VisorToken, "/actualizar?ya=1", out ok);
            Cursor = Cursors.Default;
            if (ok && salida.StartsWith("abierto"))
            {
                Dialogos.Aviso(this, T.L("El equipo ya muestra el aviso de Android. Entra al visor (o a scrcpy) y pulsa «Actualizar».\n\nLa app se reinicia sola con la version nueva.",
                    "The device now shows the Android prompt. Open the viewer (or scrcpy) and press “Update”.\n\nThe app restarts by itself on the new version."),
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Information);
                AbrirVisor(c);
            }
            else
                Dialogos.Aviso(this, T.L("No se pudo abrir el aviso: ", "Couldn't open the prompt: ") + salida,
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // Abre (por 30 minutos) o cierra la depuracion por red de un equipo ya autorizado.
        void AdbADemanda(Caja c, bool abrir)
        {
            if (!Local.TunelArriba())
            {
                Dialogos.Aviso(this, T.L("Tu tunel esta apagado. Conectalo (clic en el estado del tunel, arriba).", "Your tunnel is off. Connect it (click the tunnel status at the top)."),
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Cursor = Cursors.WaitCursor;
            bool ok;
            // Asks the agent to enable network ADB for 30 minutes, or to disable it.
            string salida = Local.PedirAlAgente(c.IpTunel, c.VisorPuerto, c.VisorToken,
                abrir ? "/adb?on=1&min=30" : "/adb?on=0", out ok);
            // The cache is cleared and re-probed only after a successful request, so the rebuilt
            // detail matches the new state.
            Local.OlvidarAdb(c.IpTunel);
            if (ok) Local.ProbarAdbAbierto(c.IpTunel);   // que el siguiente pintado ya sepa que quedo abierto o cerrado
            Cursor = Cursors.Default;
            if (!ok)
                Dialogos.Aviso(this, (abrir ? T.L("No se pudo abrir ADB: ", "Couldn't open ADB: ")
                                            : T.L("No se pudo cerrar ADB: ", "Couldn't close ADB: ")) + salida,
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            if (_sel != null && _sel.Id == c.Id) MostrarDetalle(_sel);
        }

        // Autoriza por ADB a la app para que mantenga sola su permiso de control remoto.
        void AutorizarApp(Caja c)
        {
            if (Dialogos.Aviso(this, T.L("Autorizar a RMTCTRL en este equipo para que mantenga sola su permiso de control remoto?\n\nSirve en equipos cuyo sistema lo apaga al salir de Ajustes. Se hace una sola vez y no afecta a otras apps.",
                    "Authorize RMTCTRL on this device to keep its own remote-control permission?\n\nUseful on devices whose system turns it off when leaving Settings. It is done once and doesn't affect other apps."),
                "RMTCTRL", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // Play-installed copies are turned away before any connection attempt.
            if (c.Origen == "play")
            {
                // La version de Play no usa esta autorizacion: es la del APK directo.
                Dialogos.Aviso(this, T.L("Este equipo tiene la version de Google Play, que no usa esta autorizacion: ahi el control remoto siempre lo enciende el usuario.\n\nSi su sistema le quita el permiso, instala el APK directo (desinstalando antes la de Play) y vuelve a autorizar.",
                    "This device has the Google Play version, which doesn't use this authorization: there the user always turns remote control on.\n\nIf its system keeps removing the permission, install the direct APK (uninstalling the Play one first) and authorize again."),
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (!Preparar(c)) return;

            Cursor = Cursors.WaitCursor;
            // Uses the package the device reported, or Caja.PaqueteNuevo when none is recorded.
            string err = Local.AutorizarApp(Local.RutaAdb(), c.IpTunel,
                string.IsNullOrEmpty(c.Paquete) ? Caja.PaqueteNuevo : c.Paquete);
            Cursor = Cursors.Default;
            Dialogos.Aviso(this, err == null
                ? T.L("Listo. La app ya puede mantener su permiso sola; en un minuto debe aparecer como activado.\n\nCon el agente 1.4.6 o mas nuevo, este equipo tambien queda listo para «Abrir ADB» y «Cerrar ADB» desde aqui. Cuando termines, cierra ADB: con el abierto, cualquiera en la red del local puede conectarse al equipo.",
                      "Done. The app can now keep its own permission; within a minute it should show as enabled.\n\nWith agent 1.4.6 or newer, this device is also ready for “Open ADB” and “Close ADB” from here. Close ADB when you finish: while it is open, anyone on the site's network can connect to the device.")
                : T.L("No se pudo autorizar: ", "Couldn't authorize: ") + err,
                "RMTCTRL", MessageBoxButtons.OK, err == null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            // Reloads so the next report can show the authorization in the detail.
            Cargar();
        }

        // El agente de esa caja reporta puerto y token del visor: conecta por el tunel, sin ADB.
        void AbrirVisor(Caja c)
        {
            // Both a viewer port and a token are needed. Without them the user is told why the
            // viewer is unavailable.
            if (c.VisorPuerto == 0 || c.VisorToken.Length == 0)
            {
                AvisoViaApp(c);
                return;
            }
            if (!Local.TunelArriba())
            {
                Dialogos.Aviso(this, T.L("Tu tunel esta apagado. Conectalo (clic en el estado del tunel, arriba).", "Your tunnel is off. Connect it (click the tunnel status at the top)."),
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            var v = new VentanaVisor(c, c.IpTunel, c.VisorPuerto, c.VisorToken);
            // Non-modal and owned by this window, so several viewers can be open while the panel
            // stays usable.
            v.Show(this);
        }

        void AvisoViaApp(Caja c)
        {
            // "Control por app" del diagnostico dice el porque real.
            string porApp = null;
            // Appends the agent's own "Control por app" diagnostic, if present, as the real
            // reason.
            if (c.Diagnostico != null && c.Diagnostico.ContainsKey("Control por app"))
                porApp = Convert.ToString(c.Diagnostico["Control por app"]);
            Dialogos.Aviso(this, T.L("Esta caja no tiene root: usa la via app. Para ver su pantalla necesita el agente 1.2 o mas nuevo y estar conectada al tunel; esta aun no reporta el visor.", "This box has no root: it uses the app route. To view its screen it needs agent 1.2 or newer and to be connected to the tunnel; this one doesn't report the viewer yet.")
                + (porApp != null ? "\n\n" + T.L("Permiso de control en la caja: ", "Control permission on the box: ") + porApp : ""),
                "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void PrepararAcceso()
        {
            // Only one setup at a time. The banner shows progress until the worker finishes.
            if (_preparando) return;
            _preparando = true;
            MostrarFalla(T.L("Preparando tu acceso...", "Setting up your access..."));
            var hilo = new Thread(delegate()
            {
                // Each step name reported by Local.PrepararAcceso is pushed to the banner on the
                // UI thread.
                string falta = Local.PrepararAcceso(delegate(string paso)
                {
                    try { BeginInvoke((Action)delegate { MostrarFalla(paso); }); } catch { }
                });
                try
                {
                    // On completion the flag is cleared, the banner hidden, any missing-step
                    // message shown, and the data reloaded.
                    BeginInvoke((Action)delegate
                    {
                        _preparando = false;
                        MostrarFalla(null);
                        if (falta != null) Dialogos.Aviso(this, falta, "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        Cargar();
                    });
                }
                catch { _preparando = false; }
            });
            // The worker runs in a single-threaded apartment and as a background thread, so it
            // does not keep the process alive.
            hilo.SetApartmentState(ApartmentState.STA);
            hilo.IsBackground = true;
            hilo.Start();
        }

        void AlternarTunel()
        {
            // Three cases: tunnel up asks to turn it off; no usable configuration runs first-time
            // setup; otherwise it connects.
            if (Local.TunelArriba())
            {
                if (Dialogos.Aviso(this, T.L("Apagar el tunel de WireGuard? Perderas la conexion con las cajas.", "Turn off the WireGuard tunnel? You'll lose the connection to the boxes."),
                    "RMTCTRL", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                Cursor = Cursors.WaitCursor;
                bool ok = Local.TunelDesconectar();
                Cursor = Cursors.Default;
                if (!ok) Dialogos.Aviso(this, T.L("No se pudo apagar el tunel.", "Couldn't turn off the tunnel."), "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Cargar();
            }
            else if (!Tunel.Listo || string.IsNullOrEmpty(Config.TunelConf) || !File.Exists(Config.TunelConf))
            {
                PrepararAcceso();                  // primera vez en esta PC: prepara el acceso solos
            }
            else
            {
                Cursor = Cursors.WaitCursor;
                string motivo = Local.TunelConectarMotivo();
                Cursor = Cursors.Default;
                if (motivo != null)
                    Dialogos.Aviso(this, motivo, "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Waits 800 ms on the UI thread, then reloads so the pill shows the new state.
                Thread.Sleep(800);
                Cargar();
            }
        }

        // ---------------- Herramientas (via adb) ----------------
        void InstalarApk(Caja c)
        {
            using (var dlg = new OpenFileDialog { Title = "APK para instalar", Filter = "APK (*.apk)|*.apk" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (!Preparar(c)) return;
                // Prefix for every adb command, addressed to the device's tunnel IP on port 5555.
                string adbCaja = "\"" + Local.RutaAdb() + "\" -s " + c.IpTunel + ":5555 ";
                // Push the APK, then start pm install detached with nohup on the device, writing a
                // log and deleting the file. After a 15 s wait the log is printed. The parts
                // joined by && run only while each step succeeds; the ones after & run regardless,
                // so the log and the final note always appear.
                string cmd = adbCaja + "push \"" + dlg.FileName + "\" /data/local/tmp/rmtctrl-instalar.apk && " + adbCaja
                    + "shell \"nohup sh -c 'pm install -r /data/local/tmp/rmtctrl-instalar.apk > /data/local/tmp/rmtctrl-instalar.log 2>&1; rm -f /data/local/tmp/rmtctrl-instalar.apk' >/dev/null 2>&1 &\" && echo. && echo " + T.L("Copiado. El equipo lo esta instalando; resultado en unos segundos...", "Copied. The device is installing it; result in a few seconds...")
                    + " && timeout /t 15 /nobreak >nul & " + adbCaja + "shell cat /data/local/tmp/rmtctrl-instalar.log & echo. & echo " + T.L("Si arriba no dice Success: cuando se instala el propio RMTCTRL el tunel se corta un momento. Espera un minuto, pulsa Actualizar y revisa la version.", "If it does not say Success above: installing RMTCTRL itself drops the tunnel for a moment. Wait a minute, press Refresh and check the version.");
                // Runs the command line in a console window titled with the target IP.
                Local.Consola(T.L("Instalando en ", "Installing on ") + c.IpTunel, cmd);
            }
        }

        void EnviarArchivo(Caja c)
        {
            using (var dlg = new OpenFileDialog { Title = "Archivo para mandar a la caja" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (!Preparar(c)) return;
                // The file goes to the device's Download folder with its original name.
                Local.Consola(T.L("Enviando a ", "Sending to ") + c.IpTunel, "\"" + Local.RutaAdb() + "\" -s " + c.IpTunel
                    + ":5555 push \"" + dlg.FileName + "\" /sdcard/Download/");
            }
        }

        void AbrirShell(Caja c)
        {
            if (!Preparar(c)) return;
            Local.Consola("Shell " + c.IpTunel, "\"" + Local.RutaAdb() + "\" -s " + c.IpTunel + ":5555 shell");
        }

        void Reiniciar(Caja c)
        {
            if (Dialogos.Aviso(this, T.L("Reiniciar la caja de ", "Reboot the box of ") + c.Cliente + " (" + c.IdSoporte + ")?\n" + T.L("Se desconecta un par de minutos.", "It disconnects for a couple of minutes."),
                "RMTCTRL", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            if (!Preparar(c)) return;
            string adb = Local.RutaAdb();
            // Reads the persistent ADB TCP port. Anything other than "5555", including an empty
            // reply, needs a second confirmation before rebooting.
            string puerto = Local.Correr(adb, "-s " + c.IpTunel + ":5555 shell getprop persist.adb.tcp.port", 10).Salida;
            if (puerto != "5555" && Dialogos.Aviso(this, T.L("OJO: persist.adb.tcp.port dice '", "WARNING: persist.adb.tcp.port says '") + puerto + T.L("', no 5555.\nSi reinicias, puede que ya no entres por ADB. Reiniciar de todos modos?", "', not 5555.\nIf you reboot, you may lose ADB access. Reboot anyway?"),
                "RMTCTRL", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            Local.Correr(adb, "-s " + c.IpTunel + ":5555 reboot", 10);
            Dialogos.Aviso(this, T.L("Reiniciando la caja... vuelve en un par de minutos.", "Rebooting the box... back in a couple of minutes."), "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void AnotarSesion(Caja c)
        {
            string txt = Dialogos.PedirTexto(this, T.L("Anotar sesion - ", "Log session - ") + c.IdSoporte, T.L("Que se hizo en esta caja?", "What was done on this box?"), true);
            if (txt == null) return;
            try
            {
                // Logs the session with the signed-in email as technician. Rebuilding the detail
                // reloads the session list.
                Api.Insertar("sesiones", new Dictionary<string, object>
                {
                    { "caja_id", c.Id }, { "tecnico", Api.Correo }, { "descripcion", txt },
                });
                if (_sel != null && _sel.Id == c.Id) MostrarDetalle(c);
            }
            catch (Exception ex) { Dialogos.Aviso(this, T.L("No se pudo guardar: ", "Could not save: ") + ex.Message, "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        // Publica una actualizacion del agente: guarda la URL del .apk, su versionCode y limpia el sha256.
        // Las cajas con root se actualizan solas.
        void PublicarAgente()
        {
            // The versionCode must parse as an integer before anything is written.
            string code = Dialogos.PedirTexto(this, T.L("Publicar actualizacion del agente", "Publish agent update"), T.L("versionCode del APK nuevo (un numero, ej. 7):", "New APK versionCode (a number, e.g. 7):"), false);
            if (code == null) return;
            int vc;
            if (!int.TryParse(code.Trim(), out vc)) { Dialogos.Aviso(this, T.L("Debe ser un numero.", "Must be a number."), "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            string pagina = Config.PaginaInstalar;
            // Adds a trailing slash, so the hint shows the page followed by rmtctrl.apk.
            if (!string.IsNullOrEmpty(pagina) && !pagina.EndsWith("/")) pagina += "/";
            string url = Dialogos.PedirTexto(this, T.L("Publicar actualizacion del agente", "Publish agent update"), T.L("URL del APK en Cloudflare:", "APK URL on Cloudflare:") + (string.IsNullOrEmpty(pagina) ? "" : "\n(" + pagina + "rmtctrl.apk)"), false);
            if (url == null) return;
            try
            {
                // Writes the APK URL, an empty sha256 and the version code to the server's config.
                Api.EscribirConfig("apk_url", url.Trim());
                Api.EscribirConfig("apk_sha256", "");
                Api.EscribirConfig("apk_code", vc.ToString());
                Dialogos.Aviso(this, T.L("Listo. Las cajas con root se actualizaran solas en su proximo reporte (hasta 15 min).", "Done. Rooted boxes will update themselves on their next report (up to 15 min)."), "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { Dialogos.Aviso(this, T.L("No se pudo publicar: ", "Could not publish: ") + ex.Message, "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        // ---------------- Editar / eliminar ----------------
        static Dictionary<string, string> DatosDe(Caja c)
        {
            // Prefills the edit form with API column names. The placeholder client "Sin asignar"
            // and the agent's auto-registration note become empty, so they are not saved back as
            // real data.
            return new Dictionary<string, string>
            {
                { "cliente", c.Cliente == "Sin asignar" ? "" : c.Cliente },
                { "nombre_dispositivo", c.NombreDispositivo },
                { "ubicacion", c.Ubicacion },
                { "merchant_id", c.MerchantId },
                { "merchant_nombre", c.MerchantNombre },
                { "contacto", c.Contacto },
                { "telefono", c.Telefono },
                { "correo", c.Correo },
                { "notas", c.Notas == "Registrada por el agente (sin código)" ? "" : c.Notas },
                { "estado", c.Estado },
                { "org_id", c.OrgId },
            };
        }

        static Dictionary<string, object> ParaApi(Dictionary<string, string> d)
        {
            var o = new Dictionary<string, object>();
            // Empty or null form values are sent as null.
            foreach (var kv in d) o[kv.Key] = string.IsNullOrEmpty(kv.Value) ? null : kv.Value;
            return o;
        }

        void Activar(Caja c)
        {
            var datos = Dialogos.FormularioCaja(this, T.L("Activar dispositivo", "Activate device") + " - " + c.IdSoporte, T.L("Activar", "Activate"), DatosDe(c), null, true);
            if (datos == null) return;
            var ac = ParaApi(datos);
            // Activation always forces the state to "activa", whatever the form returned.
            ac["estado"] = "activa";
            try
            {
                Api.ActualizarCaja(c.Id, ac);
                Cargar();
                // After the reload, the poll watches for the device's first handshake.
                EsperarConexion(c.Id);
            }
            catch (Exception ex)
            {
                // A server error mentioning the missing organization is replaced with a short
                // instruction.
                string m = ex.Message.Contains("Asigna una organiz") ? T.L("Elige la organizacion del dispositivo.", "Choose the device's organization.") : ex.Message;
                Dialogos.Aviso(this, T.L("No se pudo activar: ", "Could not activate: ") + m, "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // La caja acaba de enrolarse: recargamos cada 10 s hasta que el agente reporta y el tunel conecta
        void EsperarConexion(string id)
        {
            // Only one poll at a time: a previous timer is stopped and disposed first.
            if (_espera != null) { _espera.Stop(); _espera.Dispose(); }
            int ticks = 0;
            _espera = new Timer { Interval = 10000 };
            _espera.Tick += (s, e) =>
            {
                // Each tick does a silent reload and refreshes the detail if this device is still
                // selected.
                ticks++;
                Cargar(true);
                var x = _cajas.Find(cx => cx.Id == id);
                if (x != null && _sel != null && _sel.Id == id) { _sel = x; MostrarDetalle(x); }
                string tun = x != null ? DiagTxt(x, "T\u00fanel") : "";
                bool conectada = x != null && x.Estado == "activa" && tun.StartsWith("\u2713");
                // Stops once the device is active with a ✓ tunnel diagnostic, after 18 ticks
                // (18×10 s = 3 min), or when the device is gone.
                if (conectada || ticks >= 18 || x == null)
                {
                    _espera.Stop();
                    // Final rebuild after Stop, so the connecting note, which checks
                    // _espera.Enabled, disappears.
                    if (_sel != null && _sel.Id == id && x != null) MostrarDetalle(x);
                }
            };
            _espera.Start();
        }

        void Eliminar(Caja c)
        {
            // The confirmation names the client, or the support id when no client is set.
            string quien = string.IsNullOrEmpty(c.Cliente) ? c.IdSoporte : c.Cliente;
            if (Dialogos.Aviso(this,
                T.L("Eliminar \"", "Delete \"") + quien + "\" (" + c.IdSoporte + T.L(") del panel?", "\") from the panel?")
                    + "\n\n" + T.L("Se borra la caja y su historial de sesiones.", "The box and its session history are deleted.")
                    + "\n\n" + T.L("OJO: si el agente sigue corriendo en esa caja, volvera a aparecer como pendiente en su proximo reporte. Para quitarla de verdad, primero desvincula o desinstala el agente en la caja.", "WARNING: if the agent is still running on that box, it will reappear as pending on its next report. To remove it for good, first unlink or uninstall the agent on the box."),
                T.L("Eliminar caja", "Delete box"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                Api.BorrarCaja(c.Id);
                // Clears both the selection and the saved id if it pointed here, so the reload
                // does not reselect a deleted device.
                _sel = null;
                if (Config.UltimaCaja == c.Id) { Config.UltimaCaja = ""; Config.Guardar(); }
                MostrarBienvenida();
                Cargar();
            }
            catch (Exception ex) { Dialogos.Aviso(this, T.L("No se pudo eliminar: ", "Could not delete: ") + ex.Message, "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        // ---------------- Mas herramientas (via adb) ----------------
        void VerApps(Caja c)
        {
            if (!Preparar(c)) return;
            Cursor = Cursors.WaitCursor;
            // Blocks the UI thread while adb lists the apps, then shows the text in a dialog.
            string txt = Local.Apps(Local.RutaAdb(), c.IpTunel);
            Cursor = Cursors.Default;
            Dialogos.MostrarTexto(this, T.L("Apps instaladas", "Installed apps") + " - " + c.IdSoporte, txt);
        }

        void VerInfo(Caja c)
        {
            if (!Preparar(c)) return;
            Cursor = Cursors.WaitCursor;
            string txt = Local.Info(Local.RutaAdb(), c.IpTunel);
            Cursor = Cursors.Default;
            Dialogos.MostrarTexto(this, "Info / WiFi - " + c.IdSoporte, txt);
        }

        void AbrirApp(Caja c)
        {
            if (!Preparar(c)) return;
            Cursor = Cursors.WaitCursor;
            var paq = Local.ListaPaquetes(Local.RutaAdb(), c.IpTunel);
            Cursor = Cursors.Default;
            if (paq.Length == 0) { Dialogos.Aviso(this, T.L("No encontre apps de terceros en esta caja.", "No third-party apps found on this box."), "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string sel = Dialogos.ElegirDeLista(this, T.L("Abrir app", "Open app") + " - " + c.IdSoporte, T.L("Elige la app a abrir:", "Choose the app to open:"), paq);
            if (sel == null) return;
            Cursor = Cursors.WaitCursor;
            string r = Local.AbrirApp(Local.RutaAdb(), c.IpTunel, sel);
            Cursor = Cursors.Default;
            // A result other than "0" counts as failure; a non-empty result is appended in
            // parentheses.
            if (r != "0") Dialogos.Aviso(this, T.L("No se pudo abrir ", "Could not open ") + sel + (r.Length > 0 ? " (" + r + ")" : ""),
                "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void DesinstalarApp(Caja c)
        {
            if (!Preparar(c)) return;
            Cursor = Cursors.WaitCursor;
            var paq = Local.ListaPaquetes(Local.RutaAdb(), c.IpTunel);
            Cursor = Cursors.Default;
            if (paq.Length == 0) { Dialogos.Aviso(this, T.L("No encontre apps de terceros en esta caja.", "No third-party apps found on this box."), "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string sel = Dialogos.ElegirDeLista(this, T.L("Desinstalar app", "Uninstall app") + " - " + c.IdSoporte, T.L("Elige la app a desinstalar:", "Choose the app to uninstall:"), paq);
            if (sel == null) return;
            if (Dialogos.Aviso(this, T.L("Desinstalar ", "Uninstall ") + sel + T.L(" de ", "from ") + c.Cliente + "?", "RMTCTRL", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            Cursor = Cursors.WaitCursor;
            string r = Local.Desinstalar(Local.RutaAdb(), c.IpTunel, sel);
            Cursor = Cursors.Default;
            // Only the exact reply "Success" counts as uninstalled; anything else is shown as the
            // error.
            bool ok = r == "Success";
            Dialogos.Aviso(this, ok ? T.L("Listo. Se desinstalo ", "Done. Uninstalled ") + sel : T.L("No se pudo: ", "Couldn't: ") + r, "RMTCTRL", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        void MedirVelocidad(Caja c)
        {
            if (!Preparar(c)) return;
            Cursor = Cursors.WaitCursor;
            string txt = Local.VelocidadInternet(Local.RutaAdb(), c.IpTunel);
            Cursor = Cursors.Default;
            Dialogos.Aviso(this, T.L("Velocidad de bajada de ", "Download speed of ") + c.IdSoporte + ":\n\n" + txt, "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Corrige la HORA y ademas deja elegir la ZONA HORARIA del aparato: sin zona, la caja se queda
        // con la de fabrica y la hora se ve desfasada aunque este bien.
        void ArreglarReloj(Caja c)
        {
            if (!Preparar(c)) return;
            Cursor = Cursors.WaitCursor;
            // The clock is corrected before the dialog opens. The dialog then handles only the
            // time zone, starting from the zone the device reports.
            var r = Local.ArreglarReloj(Local.RutaAdb(), c.IpTunel);
            string zonaActual = Local.ZonaActual(Local.RutaAdb(), c.IpTunel);
            Cursor = Cursors.Default;

            // Suggestions only: the combo is editable, so any zone name can be typed.
            string[] sugeridas = new[]
            {
                "America/New_York", "America/Chicago", "America/Denver", "America/Phoenix",
                "America/Los_Angeles", "America/Anchorage", "Pacific/Honolulu",
                "America/Mexico_City", "America/Merida", "America/Cancun",
                "America/Monterrey", "America/Chihuahua", "America/Hermosillo", "America/Tijuana",
            };
            using (var f = new Form())
            {
                f.Text = T.L("Reloj de ", "Clock of ") + c.IdSoporte; f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false; f.MinimizeBox = false; f.StartPosition = FormStartPosition.CenterParent;
                f.BackColor = Tema.Fondo; f.Font = Tema.Normal; f.ClientSize = new Size(470, 236);

                var hora = new Label
                {
                    Text = T.L("Hora de la caja ahora: ", "Box time now: ") + r.Salida.Trim(),
                    Location = new Point(18, 16), Size = new Size(434, 22), ForeColor = Tema.Texto,
                };
                var nota = new Label
                {
                    Text = T.L("La hora ya se corrigio. La zona horaria es aparte: una TV box no puede adivinarla y se queda con la de fabrica. Elige la del local del cliente.", "The time is now correct. The time zone is separate: a TV box cannot guess it and keeps the factory one. Pick the client's local zone."),
                    Location = new Point(18, 44), Size = new Size(434, 56), ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo,
                };
                var lblZ = new Label { Text = T.L("Zona horaria (actual: ", "Time zone (current: ") + (zonaActual.Length > 0 ? zonaActual : "?") + ")", Location = new Point(18, 106), AutoSize = true, ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo };
                var cb = new ComboBox { Location = new Point(18, 128), Size = new Size(434, 26), DropDownStyle = ComboBoxStyle.DropDown };
                cb.Items.AddRange(sugeridas);
                cb.Text = zonaActual;
                var err = new Label { Location = new Point(18, 160), Size = new Size(434, 20), ForeColor = Tema.Mal, Font = Tema.Subtitulo };
                var ok = new Button { Text = T.L("Poner esta zona", "Set this zone"), Size = new Size(170, 34), Location = new Point(282, 188) };
                var cancelar = new Button { Text = T.L("Cerrar", "Close"), Size = new Size(100, 34), Location = new Point(174, 188), DialogResult = DialogResult.Cancel };
                Tema.EstiloBoton(ok, true); Tema.EstiloBoton(cancelar, false);

                ok.Click += delegate
                {
                    string zona = cb.Text.Trim();
                    // Zone names are checked by Local.ZonaValida before anything is sent. A
                    // rejected name leaves the dialog open with a hint.
                    if (!Local.ZonaValida(zona)) { err.Text = T.L("Escribe una zona como America/Chicago.", "Type a zone like America/Chicago."); return; }
                    f.Cursor = Cursors.WaitCursor;
                    var q = Local.PonerZona(Local.RutaAdb(), c.IpTunel, zona);
                    f.Cursor = Cursors.Default;
                    // La primera linea de la salida es la zona que quedo puesta y la ultima la hora.
                    var lns = q.Salida.Trim().Split(new[] { '\n' });
                    // Counts as set only if the first output line equals the requested zone. The
                    // last line then updates the shown time.
                    bool puesta = lns.Length > 0 && lns[0].Trim() == zona;
                    if (puesta)
                    {
                        hora.Text = T.L("Hora de la caja ahora: ", "Box time now: ") + lns[lns.Length - 1].Trim();
                        lblZ.Text = T.L("Zona horaria (actual: ", "Time zone (current: ") + zona + ")";
                        err.ForeColor = Tema.Ok; err.Text = T.L("Zona puesta. Queda guardada aunque la caja se reinicie.", "Zone set. It stays saved across restarts.");
                    }
                    else { err.ForeColor = Tema.Mal; err.Text = T.L("La caja no tomo la zona: ", "The box didn't take the zone: ") + q.Salida.Trim(); }
                };

                f.Controls.AddRange(new Control[] { hora, nota, lblZ, cb, err, ok, cancelar });
                f.CancelButton = cancelar;
                // Modal. Cancel or Esc closes it; the OK button stays in the dialog so another
                // zone can be tried.
                f.ShowDialog(this);
            }
        }

        void CapturaPantalla(Caja c)
        {
            if (!Preparar(c)) return;
            Cursor = Cursors.WaitCursor;
            // One file per support id in the temp folder, overwritten by each new capture.
            string png = Path.Combine(Path.GetTempPath(), "rmtctrl-" + c.IdSoporte + ".png");
            bool ok = Local.Captura(Local.RutaAdb(), c.IpTunel, png);
            Cursor = Cursors.Default;
            // Opens the PNG with its default handler. A failure to launch is ignored.
            if (ok) { try { Process.Start(png); } catch { } }
            else Dialogos.Aviso(this, T.L("No se pudo tomar la captura.", "Couldn't take the screenshot."), "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void TerminarMigracion(Caja c)
        {
            if (Dialogos.Aviso(this, T.L("Terminar migracion de ", "Finish migration of ") + c.Cliente + "?\n\n"
                    + T.L("Pone la VPN siempre activa y reinicia la caja. Perderas el tunel viejo un par de minutos; vuelve en su IP de agente. Hazlo solo si ya esta activa con IP.", "Sets always-on VPN and reboots the box. You'll lose the old tunnel for a couple of minutes; it comes back on its agent IP. Only do this if it's already active with an IP."),
                "RMTCTRL", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            if (!Preparar(c)) return;
            // Sets always-on VPN and reboots the device, as the confirmation dialog explains.
            Local.TerminarMigracion(Local.RutaAdb(), c.IpTunel);
            Dialogos.Aviso(this, T.L("Reiniciando en segundo plano. En 2-3 min deberia conectar en su IP de agente.", "Rebooting in the background. In 2-3 min it should connect on its agent IP."),
                "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Pasa la caja al paquete del agente nuevo: se elige el APK y se instala.
        void MigrarPaquete(Caja c)
        {
            if (Dialogos.Aviso(this, T.L("Pasar la caja de ", "Move the box of ") + c.Cliente + T.L(" al agente nuevo (paquete de Cyderix)?\n\n", "to the new agent (Cyderix package)?\n\n")
                    + T.L("Se instala el APK nuevo, se apunta la VPN al nuevo, se quita el viejo y se reinicia. Perderas el tunel un par de minutos.\n\nAl volver aparece como una CAJA NUEVA PENDIENTE (identidad nueva): activala desde el panel y despues elimina este registro viejo. Solo para cajas con root.",
                      "Installs the new APK, points the VPN to it, removes the old one and reboots. You'll lose the tunnel for a couple of minutes.\n\nIt comes back as a NEW PENDING BOX (new identity): activate it from the panel and then delete this old record. Rooted boxes only."),
                "RMTCTRL", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            string rutaApk;
            using (var dlg = new OpenFileDialog { Title = T.L("APK del agente nuevo (rmtctrl.apk de APK-LISTO)", "New agent APK (rmtctrl.apk from APK-LISTO)"), Filter = "APK (*.apk)|*.apk" })
            {
                // The APK is chosen before Preparar, so cancelling the picker never touches the
                // connection.
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                rutaApk = dlg.FileName;
            }

            if (!Preparar(c)) return;
            Cursor = Cursors.WaitCursor;
            string err = Local.MigrarPaquete(Local.RutaAdb(), c.IpTunel, rutaApk);
            Cursor = Cursors.Default;
            // Only "Success" counts. Any other value is shown as the install error.
            if (err == "Success")
                Dialogos.Aviso(this, T.L("Instalado. La caja se reinicia sola en ~20 s. En 2-3 min busca la caja nueva PENDIENTE en la lista, activala y elimina esta.", "Installed. The box reboots itself in ~20 s. In 2-3 min look for the new PENDING box in the list, activate it and delete this one."),
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                Dialogos.Aviso(this, T.L("No se pudo instalar el APK nuevo (no se toco nada mas): ", "Couldn't install the new APK (nothing else was changed): ") + err, "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void Editar(Caja c)
        {
            // The edit form offers four states; activation uses its own form.
            var datos = Dialogos.FormularioCaja(this, T.L("Editar dispositivo", "Edit device") + " - " + c.IdSoporte, T.L("Guardar", "Save"), DatosDe(c),
                new[] { "activa", "mantenimiento", "inactiva", "pendiente" }, true);
            if (datos == null) return;
            // Mover de organizacion cambia su ID y su IP de tunel; el agente se reconecta solo en su siguiente reporte
            if (datos.ContainsKey("org_id") && datos["org_id"] != c.OrgId
                && !string.IsNullOrEmpty(c.OrgId)
                && Dialogos.Aviso(this, T.L("Mover este dispositivo a ", "Move this device to ") + Api.NombreOrg(datos["org_id"])
                    + "?\n\n" + T.L("Cambian su ID y su IP de tunel; se reconecta solo en su siguiente reporte (hasta 15 min).", "Its ID and tunnel IP change; it reconnects by itself on its next report (up to 15 min)."),
                    "RMTCTRL", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try { Api.ActualizarCaja(c.Id, ParaApi(datos)); Cargar(); }
            catch (Exception ex) { Dialogos.Aviso(this, T.L("No se pudo guardar: ", "Could not save: ") + ex.Message, "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        void GenerarCodigo()
        {
            var datos = Dialogos.FormularioCaja(this, T.L("Nuevo codigo de instalacion", "New install code"), T.L("Generar codigo", "Generate code"),
                new Dictionary<string, string>(), null, true);
            if (datos == null) return;
            try
            {
                // The server returns the inserted row, including the generated code and its
                // expiry.
                var r = Api.InsertarUno("codigos_instalacion", ParaApi(datos));
                string codigo = Convert.ToString(r["codigo"]);
                DateTime dt;
                // If the expiry does not parse, "24 h" is shown instead.
                string vence = DateTime.TryParse(Convert.ToString(r["expira"]), out dt) ? dt.ToLocalTime().ToString("dd/MM HH:mm") : "24 h";
                // Asks for the install page once if it is not saved yet, so MensajeCodigo can
                // include it.
                PaginaInstalar();
                string quien = datos["cliente"] + (datos["nombre_dispositivo"].Length > 0 ? " · " + datos["nombre_dispositivo"] : "");
                Dialogos.MostrarCodigo(this, quien, codigo, vence, MensajeCodigo(codigo, vence));
                Cargar();
            }
            catch (Exception ex)
            {
                string m = ex.Message;
                // Errors about merchant or device-name columns, or PostgREST error PGRST204, get a
                // hint to run the schema script.
                if (m.Contains("merchant") || m.Contains("nombre_dispositivo") || m.Contains("PGRST204"))
                    m += T.L("\n\nFalta correr actualizar-merchant.sql en Supabase.", "\n\nRun actualizar-merchant.sql in Supabase first.");
                Dialogos.Aviso(this, T.L("No se pudo generar: ", "Could not generate: ") + m, "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        string PaginaInstalar()
        {
            // A saved page is returned as is. Otherwise the user is asked, and a cancelled prompt
            // returns a generic phrase without saving.
            if (!string.IsNullOrEmpty(Config.PaginaInstalar)) return Config.PaginaInstalar;
            string p = Dialogos.PedirTexto(this, T.L("Pagina de instalar", "Install page"), T.L("Direccion de tu pagina de instalar (ej. https://mi-panel.pages.dev/instalar/):", "Your install page URL (e.g. https://my-panel.pages.dev/instalar/):"), false);
            if (p == null) return T.L("la pagina de instalar", "your install page");
            Config.PaginaInstalar = p; Config.Guardar();
            return p;
        }

        // Carpeta de scrcpy: descarga automatica o seleccion manual.
        void PedirScrcpy()
        {
            // Offers an automatic download first. Declining, or a failed download, falls through
            // to the folder picker.
            if (Dialogos.Aviso(this, T.L("No encontre scrcpy (trae adb). Lo descargo ahora de la pagina oficial?", "I couldn't find scrcpy (it has adb). Download it now from the official site?"),
                    "RMTCTRL", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                Cursor = Cursors.WaitCursor;
                string carpeta = Local.DescargarScrcpy();
                Cursor = Cursors.Default;
                if (carpeta != null) return;
                Dialogos.Aviso(this, T.L("No se pudo descargar. Elige la carpeta de scrcpy a mano.", "Couldn't download it. Pick the scrcpy folder manually."), "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            using (var dlg = new FolderBrowserDialog
            {
                Description = T.L("En que carpeta esta scrcpy.exe? (la de scrcpy-win64; trae tambien adb.exe)", "Which folder has scrcpy.exe? (the scrcpy-win64 one; it also has adb.exe)"),
            })
            {
                // The folder is saved only if it contains scrcpy.exe.
                if (dlg.ShowDialog(this) == DialogResult.OK && File.Exists(Path.Combine(dlg.SelectedPath, "scrcpy.exe")))
                {
                    Config.Scrcpy = dlg.SelectedPath;
                    Config.Guardar();
                }
            }
        }

        // ---------------- Idioma y usuario ----------------
        ContextMenuStrip _menu;   // el ultimo menu abierto: se libera al abrir el siguiente
        void MenuIdioma(Control ancla)
        {
            // Disposing the previous menu keeps only one ContextMenuStrip alive between the two
            // menus.
            if (_menu != null) _menu.Dispose();
            var m = _menu = new ContextMenuStrip();
            m.Items.Add("Espanol", null, (s, e) => CambiarIdioma("es"));
            m.Items.Add("English", null, (s, e) => CambiarIdioma("en"));
            m.Show(ancla, new Point(0, ancla.Height));
        }

        // El idioma se aplica al reiniciar la aplicacion
        void CambiarIdioma(string id)
        {
            // Picking the current language does nothing. Any other choice is saved and the app
            // restarts to apply it.
            if (Config.Idioma == id) return;
            Config.Idioma = id;
            Config.Guardar();
            Application.Restart();
        }

        void MenuUsuario(Control ancla)
        {
            if (_menu != null) _menu.Dispose();
            var m = _menu = new ContextMenuStrip();
            var etiq = new ToolStripLabel("RMTCTRL Control Panel v3.36  \u00a9 Cyderix");
            etiq.Enabled = false;
            m.Items.Add(etiq);
            var cor = new ToolStripLabel(Api.Correo);
            cor.Enabled = false;
            m.Items.Add(cor);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(T.L("Preparar esta PC", "Set up this PC"), null, (s, e) => new VentanaPreparar().ShowDialog(this));
            if (Api.ConOrgs && Api.Superadmin)
                m.Items.Add(T.L("Organizaciones...", "Organizations..."), null, (s, e) => { using (var f = new VentanaOrgs(_cajas)) f.ShowDialog(this); Api.CargarContexto(); PintarChips(); PintarLista(); });
            else if (Api.ConOrgs)
                foreach (var o in Api.Orgs.FindAll(x => x.Rol == "admin"))
                {
                    m.Items.Add(T.L("Mi equipo", "My team") + (Api.Orgs.Count > 1 ? " · " + o.Nombre : "") + "...", null,
                        (s, e) => { using (var f = new VentanaEquipo(o.Id, o.Nombre)) f.ShowDialog(this); });
                }
            m.Items.Add(T.L("Publicar actualizacion del agente", "Publish agent update"), null, (s, e) => PublicarAgente());
            m.Items.Add(Config.TemaOscuro ? T.L("Tema claro", "Light theme") : T.L("Tema oscuro", "Dark theme"), null, (s, e) =>
            {
                // The theme choice is saved now and takes effect at the next start.
                Config.TemaOscuro = !Config.TemaOscuro; Config.Guardar();
                Dialogos.Aviso(this, T.L("El tema cambia al volver a abrir RMTCTRL.", "The theme changes when you reopen RMTCTRL."), "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            m.Items.Add(T.En ? "Espanol" : "English", null, (s, e) => { Config.Idioma = T.En ? "es" : "en"; Config.Guardar(); Application.Restart(); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(T.L("Salir de la cuenta", "Sign out"), null, (s, e) =>
            {
                // Signing out forgets the last selected device before restarting.
                Config.UltimaCaja = ""; Config.Guardar();
                Api.Salir();
                Application.Restart();
            });
            m.Show(ancla, new Point(0, ancla.Height));
        }

        // Coloca botones en flujo con salto de linea y devuelve el Y de debajo de la ultima fila
        static int Colocar(Control padre, List<Control> botones, int x0, int y0, int anchoMax)
        {
            // Places the controls left to right with 8 px gaps and wraps when the next one would
            // pass anchoMax, but not for the first in a row. For example, from x0=20 with anchoMax
            // 300 and three 120 px buttons, the third would end at 396 > 320, so it wraps.
            int x = x0, y = y0, filaAlto = 0;
            foreach (Control b in botones)
            {
                if (x > x0 && x + b.Width > x0 + anchoMax) { x = x0; y += filaAlto + 8; filaAlto = 0; }
                b.Location = new Point(x, y);
                padre.Controls.Add(b);
                x += b.Width + 8;
                filaAlto = Math.Max(filaAlto, b.Height);
            }
            // Returns the y just below the last row, plus 8 px.
            return y + filaAlto + 8;
        }

        // Boton de accion: mas alto y con margen para que no parezca adherido al siguiente.
        BotonPlano Accion(string t, Action al, bool habilitado)
        {
            // Action buttons are 34 px high and disabled when the action is unavailable. The click
            // calls the given action.
            var b = Tema.Boton(t, false, 0);
            b.Height = 34;
            b.Margin = new Padding(0, 0, 8, 8);
            b.Enabled = habilitado;
            b.Click += (s, e) => al();
            return b;
        }

        // Filtro de la lista: chip con conteo
        static string ChipLabel(string f)
        {
            switch (f)
            {
                case "en linea": return T.L("En linea", "Online");
                case "sin senal": return T.L("Sin senal", "Offline");
                case "por aprobar": return T.L("Por aprobar", "To approve");
                case "play": return "Google Play";
                case "directo": return T.L("Directo", "Direct");
                default: return T.L("Todos", "All");
            }
        }

        void PintarChips()
        {
            if (_chips == null) return;
            _chips.SuspendLayout();
            Vaciar(_chips);
            // Counts per filter. "sin senal" counts only devices with an agent, matching
            // Filtradas.
            var n = new Dictionary<string, int>
            {
                { "todas", _cajas.Count },
                { "en linea", _cajas.Count(c => c.EnLinea) },
                { "sin senal", _cajas.Count(c => !c.EnLinea && c.TieneAgente) },
                { "por aprobar", _cajas.Count(c => c.Estado == "pendiente") },
                { "play", _cajas.Count(c => c.Origen == "play") },
                { "directo", _cajas.Count(c => c.Origen == "directo") },
            };
            foreach (string f in new[] { "todas", "en linea", "sin senal", "por aprobar", "play", "directo" })
            {
                // These three chips are hidden at zero. If the hidden one was the active filter,
                // the filter falls back to "todas".
                if ((f == "por aprobar" || f == "play" || f == "directo") && n[f] == 0)
                {
                    // filtro que ya no aplica: si estaba activo, vuelve a "todas"
                    if (_filtro == f) _filtro = "todas";
                    continue;
                }
                _chips.Controls.Add(Chip(f, n[f]));
            }

            // Organizaciones: solo hay barra cuando hay mas de una (o hay dispositivos sin asignar y
            // sales como superadmin); con una sola org el chip no diria nada
            if (_filtroOrg == "sin" ? !_cajas.Exists(c => string.IsNullOrEmpty(c.OrgId))
                : _filtroOrg.Length > 0 && !Api.Orgs.Exists(o => o.Id == _filtroOrg)) _filtroOrg = "";
            // The organization bar appears with more than one organization, or for a superadmin
            // when some devices have no organization.
            if (Api.Orgs.Count > 1 || (Api.Superadmin && _cajas.Exists(c => string.IsNullOrEmpty(c.OrgId))))
            {
                _chips.Controls.Add(new Label { Width = 1, Height = 26, BackColor = Tema.Borde, Margin = new Padding(4, 2, 8, 6) });
                var orgs = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("", T.L("Todas", "All")) };
                foreach (var o in Api.Orgs) orgs.Add(new KeyValuePair<string, string>(o.Id, o.Prefijo));
                if (_cajas.Exists(c => string.IsNullOrEmpty(c.OrgId))) orgs.Add(new KeyValuePair<string, string>("sin", T.L("Sin org.", "No org")));
                foreach (var kv in orgs)
                {
                    string id = kv.Key;
                    bool activa = _filtroOrg == id;
                    // Chip counts: all devices for "", devices without an organization for "sin",
                    // and matching OrgId otherwise.
                    int cn = id == "" ? _cajas.Count : id == "sin" ? _cajas.Count(c => string.IsNullOrEmpty(c.OrgId))
                        : _cajas.Count(c => c.OrgId == id);
                    string t = kv.Value + "  " + cn;
                    var b = new BotonPlano
                    {
                        Text = t, Height = 28, Radio = 14, Margin = new Padding(0, 0, 6, 6), Font = Tema.Subtitulo,
                        Primario = activa, Sutil = !activa,
                    };
                    b.Width = TextRenderer.MeasureText(t, Tema.Subtitulo).Width + 20;
                    if (id == "sin" && !activa) b.ForeColor = Tema.Advert;
                    var org = Api.OrgPorId(id);
                    // The tooltip shows the organization name and its 10.8.{Red}.0/24 subnet.
                    if (org != null) _tips.SetToolTip(b, org.Nombre + "  ·  10.8." + org.Red + ".0/24");
                    b.Click += (s, e) => { _filtroOrg = id; PintarChips(); PintarLista(); };
                    _chips.Controls.Add(b);
                }
            }
            _chips.ResumeLayout();
        }

        Control Chip(string f, int n)
        {
            bool activo = _filtro == f;
            // The count is shown when above zero, and always on the "todas" chip.
            string txt = ChipLabel(f) + (n > 0 || f == "todas" ? "  " + n : "");
            var b = new BotonPlano
            {
                Text = txt, Tag = f, Height = 28, Radio = 14, Margin = new Padding(0, 0, 6, 6), Font = Tema.Subtitulo,
                Primario = activo, Sutil = !activo,
            };
            b.Width = TextRenderer.MeasureText(txt, Tema.Subtitulo).Width + 20;
            if (f == "por aprobar" && !activo) b.ForeColor = Tema.Advert;
            b.Click += (s, e) => { _filtro = f; PintarChips(); PintarLista(); };
            return b;
        }

        int Dato(Panel card, string k, string v, int y)
        {
            // An empty value is shown as an em dash, so the row still appears.
            if (string.IsNullOrEmpty(v)) v = "\u2014";
            var lk = new Label { Text = k, Location = new Point(20, y), Size = new Size(146, 20), ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo, BackColor = Color.Transparent };
            var lv = new Label { Text = v, Location = new Point(170, y), Size = new Size(card.Width - 190, 20), ForeColor = Tema.Texto, Font = Tema.Normal, AutoEllipsis = true, BackColor = Color.Transparent };
            card.Controls.Add(lk); card.Controls.Add(lv);
            return y + 26;
        }

        // Fila del diagnostico con pastilla de color segun prefijo ✓ ✗ …
        int FilaDiag(Panel card, string k, string v, int y, int ancho)
        {
            var col = Tema.TextoDebil;
            bool hueco = true;                  // aro cuando no hay prefijo: distinto por forma, no solo por color
            // A leading ✓, ✗ or … sets the dot colour (ok, error, warning) and is stripped from
            // the text.
            if (v.StartsWith("\u2713")) { col = Tema.Ok; hueco = false; v = v.Substring(1).Trim(); }
            else if (v.StartsWith("\u2717")) { col = Tema.Mal; hueco = false; v = v.Substring(1).Trim(); }
            else if (v.StartsWith("\u2026")) { col = Tema.Advert; hueco = false; v = v.Substring(1).Trim(); }
            var pc = new Panel { Location = new Point(22, y + 5), Size = new Size(12, 12), BackColor = Color.Transparent };
            pc.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Values without a prefix get a hollow ring instead of a filled dot, so they
                // differ by shape as well as colour.
                if (hueco) using (var p = new Pen(col, 1.5f)) e.Graphics.DrawEllipse(p, 1.5f, 1.5f, 8f, 8f);
                else using (var b = new SolidBrush(col)) e.Graphics.FillEllipse(b, 1, 1, 10, 10);
            };
            card.Controls.Add(pc);
            card.Controls.Add(new Label
            {
                Text = PasoTxt(k), Location = new Point(44, y), Size = new Size(160, 20),
                ForeColor = Tema.Texto, Font = Tema.Subtitulo, AutoEllipsis = true, BackColor = Color.Transparent
            });
            card.Controls.Add(new Label
            {
                Text = v, Location = new Point(210, y), Size = new Size(ancho - 230, 20),
                ForeColor = col == Tema.Mal ? Tema.Mal : Tema.TextoTenue, Font = Tema.Subtitulo, AutoEllipsis = true, BackColor = Color.Transparent
            });
            return y + 24;
        }

        // Perfil de calidad de scrcpy: un control segmentado grande y claro para el tecnico.
        Control Segmentado(Point p, int ancho)
        {
            var seg = new Panel { Location = p, Size = new Size(ancho, 30), BackColor = Color.Transparent };
            string[] cortos = { T.L("Rapido", "Fast"), T.L("Normal", "Balanced"), T.L("Nitido", "Sharp") };
            // Three equal segments; any remainder from the integer division is left at the right.
            int w = ancho / 3;
            seg.Paint += (s, e) =>
            {
                var g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var gp = CajaItem.Redondo(new Rectangle(0, 0, seg.Width - 1, seg.Height - 1), 8))
                using (var b = new SolidBrush(Tema.Panel2)) g.FillPath(b, gp);
                for (int i = 0; i < 3; i++)
                {
                    // The highlighted segment is read from Config.Perfil on every paint.
                    bool sel = Config.Perfil == i;
                    var rc = new Rectangle(i * w + 2, 2, w - 4, seg.Height - 5);
                    if (sel)
                    {
                        using (var gp = CajaItem.Redondo(rc, 7))
                        using (var b = new SolidBrush(Tema.Panel)) { g.FillPath(b, gp); using (var pen = new Pen(Tema.Borde)) g.DrawPath(pen, gp); }
                    }
                    TextRenderer.DrawText(g, cortos[i], sel ? Tema.Fuerte : Tema.Subtitulo, rc,
                        sel ? Tema.Texto : Tema.TextoTenue, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
                }
            };
            seg.Cursor = Cursors.Hand;
            seg.MouseClick += (s, e) =>
            {
                // Segment = click x divided by segment width, capped at 2. For example, ancho 170
                // gives w=56: x=120 selects 2, and x=169 gives 3, capped to 2.
                int idx = Math.Min(2, e.X / Math.Max(1, w));
                Config.Perfil = idx;
                Config.Guardar();
                seg.Invalidate();
            };
            _tips.SetToolTip(seg, T.L("Calidad de scrcpy: rapido para internet lento, nitido para leer texto chico", "scrcpy quality: fast for slow internet, sharp to read small text"));
            return seg;
        }

        // Nombre del paso del diagnostico en el idioma elegido, con la primera letra en mayuscula.
        static string PasoTxt(string k)
        {
            // In Spanish the key is shown as is, capitalized. In English known keys are translated
            // and unknown ones pass through, capitalized.
            if (!T.En) return Capitaliza(k);
            switch (k)
            {
                case "Hora": return "Clock";
                case "Vía de control": return "Control route";
                case "Control por app": return "App control";
                case "Permiso de VPN": return "VPN permission";
                case "VPN siempre activa": return "Always-on VPN";
                case "Ahorro de energía": return "Battery saver";
                case "ADB por red": return "Network ADB";
                case "Registro en el panel": return "Panel registration";
                case "PCs de técnicos": return "Technician PCs";
                case "Túnel": return "Tunnel";
                case "Visor": return "Viewer";
                default: return Capitaliza(k);
            }
        }

        static string Juntar(params string[] partes)
        {
            // Skips null and empty parts and joins the rest with two spaces.
            return string.Join("  ", partes.Where(p => !string.IsNullOrEmpty(p)).ToArray());
        }

        static string Capitaliza(string s)
        {
            // Upper-cases only the first character; the empty string comes back unchanged.
            return s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1);
        }

        static string ViaTxt(string v)
        {
            if (v == "root") return T.L("Via root (ADB + scrcpy)", "Root route (ADB + scrcpy)");
            if (v == "app") return T.L("Via app (sin root)", "App route (no root)");
            return v;
        }

        static string EstadoTxt(string e)
        {
            // Matched case-insensitively. Unknown values come back unchanged.
            switch ((e ?? "").ToLower())
            {
                case "activa": return T.L("activa", "active");
                case "mantenimiento": return T.L("mantenimiento", "maintenance");
                case "inactiva": return T.L("inactiva", "inactive");
                case "pendiente": return T.L("pendiente", "pending");
                default: return e;
            }
        }

        static string Iniciales(string correo)
        {
            if (string.IsNullOrEmpty(correo)) return "?";
            // First character of the email, upper-cased; "?" when there is no email.
            return correo.Substring(0, 1).ToUpper();
        }

        static void LineaAbajo(PaintEventArgs e, Control c)
        {
            // One-pixel border along the bottom edge.
            using (var p = new Pen(Tema.Borde)) e.Graphics.DrawLine(p, 0, c.Height - 1, c.Width, c.Height - 1);
        }
        static void LineaDerecha(PaintEventArgs e, Control c)
        {
            // One-pixel border along the right edge.
            using (var p = new Pen(Tema.Borde)) e.Graphics.DrawLine(p, c.Width - 1, 0, c.Width - 1, c.Height);
        }

        // Placeholder para el buscador (un TextBox no tiene). Filtradas y PintarLista ignoran
        // el texto cuando es igual al cue.
        static void CuePlaceholder(TextBox t, string texto)
        {
            // Starts by showing the cue in the faint colour. Focus clears it only while it is
            // exactly the cue, and losing focus restores it only if the box is empty.
            t.Text = texto;
            t.ForeColor = Tema.TextoDebil;
            t.GotFocus += (s, e) => { if (t.Text == texto) { t.Text = ""; t.ForeColor = Tema.Texto; } };
            t.LostFocus += (s, e) => { if (t.Text.Length == 0) { t.Text = texto; t.ForeColor = Tema.TextoDebil; } };
        }
    }
}
