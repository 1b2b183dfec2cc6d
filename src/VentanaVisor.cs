using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace ElvaVex
{
    // =====================================
    // VentanaVisor
    // La pantalla de un equipo en vivo, por su agente (sin ADB): pide cuadros en un hilo
    // y manda el raton y el teclado por otro, en orden. El protocolo esta en LocalAgente.cs.
    // Raton: clic = toque, arrastrar = deslizar, rueda = desplazar, derecho = atras, medio = inicio.
    // =====================================
    internal class VentanaVisor : Form
    {
        readonly string _ip, _token;
        readonly int _puerto;
        readonly PictureBox _pantalla;
        readonly Label _estado;
        readonly BlockingCollection<string> _envios = new BlockingCollection<string>();   // rutas por mandar
        readonly ManualResetEvent _cerrado = new ManualResetEvent(false);
        readonly Thread _hiloCuadros, _hiloEnvios;
        volatile bool _fin;
        Size _tamEquipo;            // pixeles del equipo (los del ultimo cuadro)
        Point _abajo;               // donde se apreto el boton izquierdo
        DateTime _abajoCuando;

        public VentanaVisor(Caja caja, string ip, int puerto, string token)
        {
            _ip = ip; _puerto = puerto; _token = token;
            Text = caja.IdSoporte + " - " + caja.Titulo;
            Icon = Tema.IconoTrebol();
            BackColor = Tema.Fondo; ForeColor = Tema.Texto; Font = Tema.Normal;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(800, 494);
            MinimumSize = new Size(420, 260);
            KeyPreview = true;          // el teclado es para el equipo

            _estado = new Label
            {
                Name = "estado", Text = T.L("Conectando con ", "Connecting to ") + ip + ":" + puerto + "...",
                Dock = DockStyle.Top, Height = 44, Padding = new Padding(8, 0, 8, 0),
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true,
                Font = Tema.Subtitulo, ForeColor = Tema.TextoTenue, BackColor = Tema.Panel,
            };

            _pantalla = new PictureBox { Name = "pantalla", Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Tema.Fondo, Cursor = Cursors.Hand };
            _pantalla.MouseDown += RatonAbajo;
            _pantalla.MouseUp += RatonArriba;
            Controls.Add(_pantalla);
            Controls.Add(_estado);

            _hiloCuadros = new Thread(Cuadros) { IsBackground = true, Name = "visor-cuadros" };
            _hiloEnvios = new Thread(Envios) { IsBackground = true, Name = "visor-envios" };
        }

        // Los hilos arrancan con la ventana ya hecha (necesitan su handle) y terminan al cerrarla.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            _hiloCuadros.Start();
            _hiloEnvios.Start();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _fin = true;
            _cerrado.Set();
            _envios.CompleteAdding();
            Image img = _pantalla.Image;
            _pantalla.Image = null;
            if (img != null) img.Dispose();
            base.OnFormClosed(e);
        }

        // ---- cuadros: unos 5 por segundo; si el agente no contesta, se dice y se reintenta ----
        void Cuadros()
        {
            bool primero = true;
            while (!_fin)
            {
                string error;
                byte[] datos = Local.AlAgente(_ip, _puerto, _token, "/pantalla", 4000, out error);
                Bitmap bmp = null;
                if (datos != null)
                    try { using (var ms = new MemoryStream(datos)) using (var img = Image.FromStream(ms)) bmp = new Bitmap(img); }
                    catch { error = T.L("El agente mando una imagen que no se entiende.", "The agent sent an image that can't be read."); }
                bool ajustar = primero && bmp != null;
                if (bmp != null) primero = false;
                try
                {
                    IAsyncResult r = BeginInvoke((Action)delegate { Pintar(bmp, error, ajustar); });
                    r.AsyncWaitHandle.WaitOne(3000);   // no amontonar cuadros si la ventana va lenta
                }
                catch { if (bmp != null) bmp.Dispose(); return; }   // la ventana ya no existe
                _cerrado.WaitOne(bmp != null ? 200 : 1500);
            }
        }

        void Pintar(Bitmap bmp, string error, bool ajustar)
        {
            if (_fin || IsDisposed) { if (bmp != null) bmp.Dispose(); return; }
            if (bmp == null)
            {
                _estado.Text = error + T.L("  Reintentando...", "  Retrying...");
                _estado.ForeColor = Tema.Mal;
                return;
            }
            Image viejo = _pantalla.Image;
            _pantalla.Image = bmp;
            _tamEquipo = bmp.Size;
            if (viejo != null) viejo.Dispose();
            _estado.Text = T.L("En vivo", "Live") + "  ·  " + bmp.Width + "x" + bmp.Height;
            _estado.ForeColor = Tema.Ok;
            if (ajustar)
            {
                // La ventana toma la forma de la pantalla del equipo, sin pasar del 80 % de la del PC.
                Rectangle area = Screen.FromControl(this).WorkingArea;
                double k = Math.Min(1.0, Math.Min(area.Width * 0.8 / bmp.Width, (area.Height * 0.8 - _estado.Height) / bmp.Height));
                ClientSize = new Size(Math.Max((int)(bmp.Width * k), 420), (int)(bmp.Height * k) + _estado.Height);
            }
        }

        // ---- envios: en orden, sin frenar la ventana ----
        void Mandar(string ruta)
        {
            try { if (!_envios.IsAddingCompleted) _envios.Add(ruta); } catch (InvalidOperationException) { }
        }

        void Envios()
        {
            foreach (string ruta in _envios.GetConsumingEnumerable())
            {
                string error;
                if (Local.AlAgente(_ip, _puerto, _token, ruta, 4000, out error) != null || _fin) continue;
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        if (_fin || IsDisposed) return;
                        _estado.Text = error; _estado.ForeColor = Tema.Mal;
                    });
                }
                catch { }
            }
        }

        // De un punto de la ventana a pixeles del equipo (la imagen va centrada y a escala).
        bool AlEquipo(Point p, out int x, out int y)
        {
            x = y = 0;
            if (_tamEquipo.Width == 0 || _tamEquipo.Height == 0) return false;
            double k = Math.Min((double)_pantalla.ClientSize.Width / _tamEquipo.Width, (double)_pantalla.ClientSize.Height / _tamEquipo.Height);
            double ox = (_pantalla.ClientSize.Width - _tamEquipo.Width * k) / 2, oy = (_pantalla.ClientSize.Height - _tamEquipo.Height * k) / 2;
            x = (int)((p.X - ox) / k); y = (int)((p.Y - oy) / k);
            bool dentro = x >= 0 && y >= 0 && x < _tamEquipo.Width && y < _tamEquipo.Height;
            x = Math.Max(0, Math.Min(_tamEquipo.Width - 1, x));
            y = Math.Max(0, Math.Min(_tamEquipo.Height - 1, y));
            return dentro;
        }

        void RatonAbajo(object s, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left) { _abajo = e.Location; _abajoCuando = DateTime.Now; }
        }

        void RatonArriba(object s, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right) { Mandar("/tecla?k=atras"); return; }
            if (e.Button == MouseButtons.Middle) { Mandar("/tecla?k=inicio"); return; }
            if (e.Button != MouseButtons.Left) return;
            int x1, y1, x2, y2;
            if (!AlEquipo(_abajo, out x1, out y1)) return;
            AlEquipo(e.Location, out x2, out y2);
            if (Math.Abs(e.X - _abajo.X) + Math.Abs(e.Y - _abajo.Y) < 6)
                Mandar("/toque?x=" + x1 + "&y=" + y1);
            else
            {
                int ms = Math.Max(80, Math.Min(3000, (int)(DateTime.Now - _abajoCuando).TotalMilliseconds));
                Mandar("/deslizar?x1=" + x1 + "&y1=" + y1 + "&x2=" + x2 + "&y2=" + y2 + "&ms=" + ms);
            }
        }

        // Rueda: un deslizamiento de un cuarto de pantalla (hacia arriba = el dedo baja).
        // Le llega a la ventana (la tiene ella o se la pasa la pantalla): se toma donde esta el raton.
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            int x, y;
            if (e.Delta != 0 && AlEquipo(_pantalla.PointToClient(MousePosition), out x, out y))
            {
                int y2 = Math.Max(0, Math.Min(_tamEquipo.Height - 1, y + Math.Sign(e.Delta) * _tamEquipo.Height / 4));
                Mandar("/deslizar?x1=" + x + "&y1=" + y + "&x2=" + x + "&y2=" + y2 + "&ms=200");
            }
            base.OnMouseWheel(e);
        }

        // ---- teclado: las teclas especiales aqui, el texto en OnKeyPress ----
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            string k = null;
            switch (keyData)
            {
                case Keys.Escape: k = "atras"; break;
                case Keys.Home: k = "inicio"; break;
                case Keys.Enter: k = "enter"; break;
                case Keys.Back: k = "borrar"; break;
                case Keys.Delete: k = "suprimir"; break;
                case Keys.Tab: k = "tab"; break;
                case Keys.Up: k = "arriba"; break;
                case Keys.Down: k = "abajo"; break;
                case Keys.Left: k = "izquierda"; break;
                case Keys.Right: k = "derecha"; break;
                case Keys.Control | Keys.V:
                    string pegar = Clipboard.ContainsText() ? Clipboard.GetText() : "";
                    if (pegar.Length > 0) Mandar("/texto?t=" + Uri.EscapeDataString(pegar));
                    return true;
            }
            if (k == null) return base.ProcessCmdKey(ref msg, keyData);
            Mandar("/tecla?k=" + k);
            return true;
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            e.Handled = true;
            if (e.KeyChar >= ' ' && e.KeyChar != (char)127) Mandar("/texto?t=" + Uri.EscapeDataString(e.KeyChar.ToString()));
        }

        protected override void OnKeyDown(KeyEventArgs e) { e.Handled = true; }
        protected override void OnKeyUp(KeyEventArgs e) { e.Handled = true; }
    }
}
