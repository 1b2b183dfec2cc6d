using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ElvaVex
{
    // =====================================
    // BotonPlano
    // Boton con color propio, borde redondo y tres tonos (normal/encima/hundido)
    // Hecho a mano, sin adornos de Windows.
    // =====================================
    /// <summary>
    /// Los botones del programa NO usan el boton de Windows: ese no se deja pintar.
    /// Este se dibuja a mano con sus tonos y su borde redondo.
    /// Primero pinta el color de fondo del padre, para pararse sobre cualquier
    /// franja del programa.
    /// </summary>
    internal class BotonPlano : Button
    {
        // Primario = el boton que se quiere apretar: su color lo da el tema (Tema.Acento).
        public bool Primario;

        public bool Peligro;      // accion peligrosa: Salir, Desinstalar, Despedir (rojo, mas discreto)
        public bool Sutil;        // secundario de baja presencia: Opciones, Desbloquear, Actualizar
        public int Radio = 9;     // redondeo en pixeles (8-10 de la guia: no casi cuadrado, no burbuja)
        public string Icono;      // icono Segoe, a la izquierda del texto.

        public BotonPlano()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;   // el borde lo dibujamos nosotros
            Font = Tema.Fuerte;
            Cursor = Cursors.Hand;
            Height = 36;
            TabStop = false;
            BackColor = Color.Transparent;
        }

        // Encima/hundido: se repinta con el tono que toca.
        protected override void OnMouseEnter(System.EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(System.EventArgs e) { _hover = false; _abajo = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _abajo = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _abajo = false; Invalidate(); base.OnMouseUp(e); }
        private bool _hover, _abajo;

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            using (var fondo = new SolidBrush(Parent != null ? Parent.BackColor : Tema.Panel))
                g.FillRectangle(fondo, ClientRectangle);

            Color relleno, texto, borde;
            if (Primario)
            {
                // Deshabilitado se apaga hacia el panel; hundido, un poco mas oscuro.
                relleno = !Enabled ? Mezcla(Tema.Acento, Tema.Panel, 0.45f)
                        : _abajo ? Mezcla(Tema.AcentoHover, Color.Black, 0.10f)
                        : _hover ? Tema.AcentoHover : Tema.Acento;
                texto = Tema.SobreAcento;
                borde = relleno;   // del mismo tono: no cuadra un marco oscuro sobre un boton claro
            }
            else if (Peligro)
            {
                // Rojo tenue al pasar o apretar; en reposo, el fondo del panel
                // (o nada si es Sutil). La letra siempre es roja.
                relleno = (_abajo || _hover) ? Color.FromArgb(28, Tema.Mal)
                        : (Sutil ? Color.Transparent : Tema.Panel);
                texto = Enabled ? Tema.Mal : Tema.TextoDebil;   // deshabilitado: texto debil
                borde = Sutil ? Color.Transparent : Color.FromArgb(110, Tema.Mal);
            }
            else
            {
                relleno = _abajo ? Mezcla(Tema.Panel2, Tema.Borde, 0.5f)
                        : _hover ? Tema.Panel2
                        : (Sutil ? Color.Transparent : Tema.Panel);
                texto = Enabled ? Tema.Texto : Tema.TextoDebil;   // deshabilitado: texto debil
                borde = Sutil ? Color.Transparent : Tema.Borde;
            }

            var area = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath bola = CajaItem.Redondo(area, Radio))
            {
                if (relleno.A > 0) { using (var b = new SolidBrush(relleno)) g.FillPath(b, bola); }
                if (borde.A > 0) { using (var l = new Pen(borde)) g.DrawPath(l, bola); }
            }

            // El texto respeta su alineacion: a la izquierda (con la sangria del
            // Padding) o centrado.
            TextFormatFlags tf = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            var areaTexto = new Rectangle(Padding.Left, 0, Width - Padding.Left - Padding.Right, Height);
            if (TextAlign == ContentAlignment.MiddleLeft) tf |= TextFormatFlags.Left;
            else tf |= TextFormatFlags.HorizontalCenter;
            if (!string.IsNullOrEmpty(Icono))
            {
                var fi = new Font("Segoe UI Symbol", Font.Size + 1);
                Size si = TextRenderer.MeasureText(Icono, fi);
                int x = TextAlign == ContentAlignment.MiddleLeft
                    ? areaTexto.X
                    : (Width - (si.Width + 4 + TextRenderer.MeasureText(Text, Font).Width)) / 2;
                TextRenderer.DrawText(g, Icono, fi, new Rectangle(x, 0, si.Width, Height),
                    Primario ? texto : Tema.TextoTenue, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                areaTexto = new Rectangle(x + si.Width + 4, 0, Width - (x + si.Width + 4) - Padding.Right, Height);
                tf &= ~TextFormatFlags.HorizontalCenter;
                fi.Dispose();
            }
            TextRenderer.DrawText(g, Text, Font, areaTexto, texto, tf);
        }

        private static Color Mezcla(Color a, Color b, float t)
        {
            return Color.FromArgb(255,
                (int)(a.R + (b.R - a.R) * t),
                (int)(a.G + (b.G - a.G) * t),
                (int)(a.B + (b.B - a.B) * t));
        }
    }
}
