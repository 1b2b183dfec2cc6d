/*
 * Holds the window theme: colors picked once from Config.TemaOscuro when the class is first used,
 * shared fonts, and helpers that build or restyle controls. Tarjeta, Pildora and Tile return
 * panels that draw themselves in their Paint handlers, using CajaItem.Redondo for the rounded
 * shape, so they need no further setup. PintarTrebol draws the clover logo and is used both by the
 * Trebol panel and by IconoTrebol, which turns it into an icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace ElvaVex
{
    // =====================================
    // Tema
    // Colores, letras y piezas comunes de todas las ventanas.
    // Claro u oscuro segun Config.TemaOscuro: cambia al volver a abrir.
    // =====================================
    internal static class Tema
    {
        /// <summary>
        /// Oscuro has to stay above the colors because static initializers run in the order they
        /// are written; moved below them, every color would read false and get the light value.
        /// </summary>
        public static readonly bool Oscuro = Config.TemaOscuro;

        // ---- colores ----
        public static readonly Color Fondo = Oscuro ? Color.FromArgb(20, 24, 29) : Color.FromArgb(244, 246, 248);
        public static readonly Color Panel = Oscuro ? Color.FromArgb(28, 33, 40) : Color.White;
        public static readonly Color Panel2 = Oscuro ? Color.FromArgb(37, 43, 52) : Color.FromArgb(238, 241, 244);
        public static readonly Color Borde = Oscuro ? Color.FromArgb(50, 58, 69) : Color.FromArgb(221, 226, 232);
        public static readonly Color Texto = Oscuro ? Color.FromArgb(230, 234, 240) : Color.FromArgb(27, 36, 48);
        public static readonly Color TextoTenue = Oscuro ? Color.FromArgb(165, 174, 186) : Color.FromArgb(91, 102, 117);
        public static readonly Color TextoDebil = Oscuro ? Color.FromArgb(118, 128, 142) : Color.FromArgb(138, 148, 163);
        public static readonly Color Acento = Oscuro ? Color.FromArgb(46, 160, 100) : Color.FromArgb(27, 94, 59);
        public static readonly Color AcentoHover = Oscuro ? Color.FromArgb(58, 182, 116) : Color.FromArgb(36, 116, 74);
        public static readonly Color AcentoSuave = Oscuro ? Color.FromArgb(30, 60, 45) : Color.FromArgb(225, 241, 232);
        public static readonly Color SobreAcento = Color.White;
        public static readonly Color Ok = Oscuro ? Color.FromArgb(74, 200, 120) : Color.FromArgb(30, 140, 72);
        public static readonly Color Mal = Oscuro ? Color.FromArgb(240, 96, 96) : Color.FromArgb(200, 48, 48);
        public static readonly Color Advert = Oscuro ? Color.FromArgb(236, 176, 64) : Color.FromArgb(190, 120, 0);
        public static readonly Color Senal = Oscuro ? Color.FromArgb(96, 170, 240) : Color.FromArgb(30, 100, 190);

        // ---- letras ----
        public static readonly Font Normal = new Font("Segoe UI", 9.75f);
        public static readonly Font Fuerte = new Font("Segoe UI Semibold", 9.75f);
        public static readonly Font Subtitulo = new Font("Segoe UI", 8.75f);
        public static readonly Font Titulo = new Font("Segoe UI Semibold", 14f);
        public static readonly Font Grande = new Font("Segoe UI Semibold", 16f);
        public static readonly Font Seccion = new Font("Segoe UI", 7.75f, FontStyle.Bold);
        public static readonly Font Mono = new Font("Consolas", 10f);
        public static readonly Font MonoGrande = new Font("Consolas", 26f, FontStyle.Bold);
        public static readonly Font Lupa = new Font("Segoe UI Symbol", 12f);
        public static readonly Font Almohadilla = new Font("Segoe UI", 14f, FontStyle.Bold);

        // ---- botones y cajas de texto ----
        // ancho 0: el boton se ajusta a su texto.
        public static BotonPlano Boton(string texto, bool primario, int ancho)
        {
            var b = new BotonPlano { Text = texto, Primario = primario };
            // The 28 px adds room around the measured text, so text 60 px wide gives an 88 px
            // button.
            b.Width = ancho > 0 ? ancho : TextRenderer.MeasureText(texto, b.Font).Width + 28;
            return b;
        }

        // Un boton de Windows (los de los dialogos) con los colores del tema.
        public static void EstiloBoton(Button b, bool primario)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = primario ? Acento : Borde;
            b.FlatAppearance.MouseOverBackColor = primario ? AcentoHover : Panel2;
            b.BackColor = primario ? Acento : Panel;
            b.ForeColor = primario ? SobreAcento : Texto;
            b.Font = Fuerte;
            b.Cursor = Cursors.Hand;
            // Turned off so the BackColor set above is used instead of the visual style's
            // background.
            b.UseVisualStyleBackColor = false;
        }

        public static void EstiloCaja(TextBox t)
        {
            t.BorderStyle = BorderStyle.FixedSingle;
            t.BackColor = Panel;
            t.ForeColor = Texto;
            t.Font = Normal;
        }

        // Esquinas redondas de una ventana sin borde; se rehace al cambiar de tamano.
        public static void Redondear(Form f, int radio)
        {
            // The region is rebuilt from the form's current size on every Resize, and this handler
            // is also called once right away, so the form is rounded even if it is never resized.
            EventHandler aplicar = delegate
            {
                using (GraphicsPath gp = CajaItem.Redondo(new Rectangle(0, 0, f.Width, f.Height), radio))
                    f.Region = new Region(gp);
            };
            f.Resize += aplicar;
            aplicar(f, EventArgs.Empty);
        }

        // ---- piezas ----
        // Tarjeta: un panel con el fondo del tema y borde redondo.
        public static Panel Tarjeta(int x, int y, int ancho, int alto)
        {
            // The panel's own BackColor is the window background, so the corners outside the
            // rounded path blend in; the card color and border are drawn only inside the path.
            var p = new Panel { Location = new Point(x, y), Size = new Size(ancho, alto), BackColor = Fondo };
            p.Paint += (s, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The rectangle is 1 px smaller than the panel so the right and bottom edges of
                // the border pen stay inside the drawable area.
                using (var gp = CajaItem.Redondo(new Rectangle(0, 0, p.Width - 1, p.Height - 1), 12))
                {
                    using (var b = new SolidBrush(Panel)) e.Graphics.FillPath(b, gp);
                    using (var l = new Pen(Borde)) e.Graphics.DrawPath(l, gp);
                }
            };
            return p;
        }

        public static Label TituloSeccion(string texto, int x, int y)
        {
            return new Label
            {
                Text = texto.ToUpper(), Location = new Point(x, y), AutoSize = true,
                Font = Seccion, ForeColor = TextoDebil, BackColor = Color.Transparent,
            };
        }

        // Pastilla de texto con fondo redondo; con punto, un circulo del color del texto delante.
        public static Control Pildora(string texto, Color colorTexto, Color colorFondo, bool punto)
        {
            Size t = TextRenderer.MeasureText(texto, Subtitulo);
            // With a dot the text starts at 22 px: 10 px margin, the 8 px dot, then a 4 px gap.
            // The total width is text + indent + 10, so text 50 px wide with a dot gives 82 px.
            int sangria = punto ? 22 : 10;
            var p = new Panel { Size = new Size(t.Width + sangria + 10, 24), Margin = new Padding(0, 0, 6, 6), BackColor = Color.Transparent };
            p.Paint += (s, e) =>
            {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var gp = CajaItem.Redondo(new Rectangle(0, 0, p.Width - 1, p.Height - 1), 11))
                using (var b = new SolidBrush(colorFondo)) g.FillPath(b, gp);
                // The dot is 8 px high at y 8, which centers it in the 24 px height (8 above, 8
                // below).
                if (punto) using (var b = new SolidBrush(colorTexto)) g.FillEllipse(b, 10, 8, 8, 8);
                TextRenderer.DrawText(g, texto, Subtitulo, new Rectangle(sangria, 0, p.Width - sangria, p.Height), colorTexto,
                    TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            };
            return p;
        }

        // Tarjeta chica del reporte: el valor grande arriba, la etiqueta abajo.
        public static Control Tile(int x, int y, int ancho, string valor, string etiqueta, Color color)
        {
            // The height is fixed at 60: the value is drawn in a 28 px band starting at y 6 and
            // the label in an 18 px band at y 36, and EndEllipsis cuts text that is too wide.
            var p = new Panel { Location = new Point(x, y), Size = new Size(ancho, 60), BackColor = Color.Transparent };
            p.Paint += (s, e) =>
            {
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var gp = CajaItem.Redondo(new Rectangle(0, 0, p.Width - 1, p.Height - 1), 10))
                using (var b = new SolidBrush(Panel2)) g.FillPath(b, gp);
                TextRenderer.DrawText(g, valor, Titulo, new Rectangle(12, 6, p.Width - 20, 28), color,
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, etiqueta, Subtitulo, new Rectangle(12, 36, p.Width - 20, 18), TextoTenue,
                    TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            };
            return p;
        }

        // ---- el trebol (logo) ----
        static void PintarTrebol(Graphics g, float tam)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // The green here is fixed, not taken from the theme, so the logo looks the same in
            // light and dark.
            using (var b = new SolidBrush(Color.FromArgb(27, 94, 59))) g.FillEllipse(b, 0, 0, tam - 1, tam - 1);
            // Four white circles of radius 0.131·tam sit 0.125·tam diagonally from the center; at
            // 32 px, c=16 and o=4, so they are centered at 12 and 20 on each axis with radius
            // about 4.2, slightly overlapping.
            float r = tam * 0.131f, o = tam * 0.125f, c = tam / 2f;
            using (var b = new SolidBrush(Color.White))
                foreach (var h in new[] { new PointF(c - o, c - o), new PointF(c + o, c - o), new PointF(c - o, c + o), new PointF(c + o, c + o) })
                    g.FillEllipse(b, h.X - r, h.Y - r, 2 * r, 2 * r);
        }

        public static Control Trebol(int tamano, Color fondo)
        {
            var p = new Panel { Size = new Size(tamano, tamano), BackColor = fondo };
            p.Paint += (s, e) => PintarTrebol(e.Graphics, tamano);
            return p;
        }

        // Icono de ventana y bandeja: el trebol en un .ico de 32x32 armado en memoria.
        public static Icon IconoTrebol()
        {
            const int n = 32;
            using (var bmp = new Bitmap(n, n))
            {
                using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.Transparent); PintarTrebol(g, n); }
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                // Size of the image data: a 40 byte BITMAPINFOHEADER, 32·32·4 = 4096 bytes of 32
                // bit pixels and a 128 byte AND mask, 4264 bytes in all.
                int datos = 40 + n * n * 4 + n * 4;
                // The 6 byte ICONDIR header: reserved 0, type 1 (icon), 1 image.
                w.Write((short)0); w.Write((short)1); w.Write((short)1);                 // cabecera: 1 imagen
                // The 16 byte directory entry: width, height, 0 palette colors, reserved; then
                // planes, bits per pixel, data size and data offset 22 (6 + 16).
                w.Write((byte)n); w.Write((byte)n); w.Write((byte)0); w.Write((byte)0);
                w.Write((short)1); w.Write((short)32); w.Write(datos); w.Write(22);
                // The height is written as 64 because an icon bitmap counts the pixel rows plus
                // the mask rows.
                w.Write(40); w.Write(n); w.Write(n * 2); w.Write((short)1); w.Write((short)32);   // BITMAPINFOHEADER
                w.Write(0); w.Write(n * n * 4); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
                // Rows go bottom-up as in a BMP; ToArgb written little-endian gives B, G, R, A
                // byte order, which is what 32 bit icons expect, alpha included.
                for (int y = n - 1; y >= 0; y--)
                    for (int x = 0; x < n; x++) w.Write(bmp.GetPixel(x, y).ToArgb());
                // One bit per pixel: 32 px per row is 4 bytes, times 32 rows. All zero leaves
                // every pixel to the alpha channel.
                w.Write(new byte[n * 4]);                                                    // mascara AND: todo visible
                // Rewound so Icon reads the stream from the ICONDIR header.
                ms.Position = 0;
                return new Icon(ms);
            }
        }
    }
}
