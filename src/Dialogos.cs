/*
 * Builds the application's modal dialogs with WinForms; each method creates a Form inside a using
 * block, places its controls at fixed pixel positions, shows it over the given owner and turns the
 * outcome into a return value. Colours, fonts and button styling come from Tema, and each visible
 * string goes through T.L with a Spanish and an English text. Aviso is the one borderless dialog,
 * and it reports its optional checkbox through the static UltimoCheck, which every later Aviso
 * call resets. FormularioCaja lays out device fields in two columns and adds organization and
 * status pickers depending on Api state and its own arguments. It returns the trimmed values keyed
 * by field name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ElvaVex
{
    // Cuadros de dialogo propios con el estilo de Tema y esquinas redondeadas.
    // Aviso se llama como MessageBox.Show y devuelve lo mismo.
    internal static class Dialogos
    {
        // si el cuadro llevo la casilla de checkTexto y quedo marcada
        public static bool UltimoCheck;

        /// <summary>
        /// Any button set other than YesNo gets a single OK button, so the result is Yes, No or OK,
        /// or Cancel when the form is closed without a button.
        /// </summary>
        public static DialogResult Aviso(IWin32Window d, string texto, string titulo = "RMTCTRL", MessageBoxButtons botones = MessageBoxButtons.OK, MessageBoxIcon icono = MessageBoxIcon.Information, string checkTexto = null)
        {
            // Reset first, so a call without a checkbox leaves UltimoCheck false and never carries
            // over a value from an earlier dialog.
            UltimoCheck = false;
            // Error maps to Tema.Mal and Warning to Tema.Advert; Information, Question and None
            // all use Tema.Acento. The paint handlers for the icon and the top line capture this
            // colour.
            Color col = icono == MessageBoxIcon.Error ? Tema.Mal : icono == MessageBoxIcon.Warning ? Tema.Advert : Tema.Acento;
            using (Form f = new Form())
            {
                f.FormBorderStyle = FormBorderStyle.None;
                f.StartPosition = FormStartPosition.CenterParent;
                f.BackColor = Tema.Panel;
                f.Font = Tema.Normal;
                f.ShowInTaskbar = false;
                // With m = 24 the text column starts at 68, which leaves room for the 28-pixel
                // icon and a gap. Text labels are then 440 - 68 - 24 = 348 wide.
                int ancho = 440, m = 24;
                int c = m + 44;
                Label lb = new Label { Text = titulo, Location = new Point(c, m), AutoSize = false, Size = new Size(ancho - c - m, 22), Font = Tema.Fuerte, ForeColor = Tema.Texto };
                Label la = new Label { Text = texto, Location = new Point(c, m + 26), AutoSize = false, Size = new Size(ancho - c - m, 0), ForeColor = Tema.TextoTenue };
                // Measures the wrapped text at the label's width, where height 0 means no limit.
                // Adding 6 and flooring at 20 keeps a visible row even for empty text.
                int alto = TextRenderer.MeasureText(texto, Tema.Normal, new Size(la.Width, 0), TextFormatFlags.WordBreak).Height + 6;
                la.Height = Math.Max(20, alto);
                CheckBox chk = null;
                // yFin is the bottom of the last content control, either the message or the
                // checkbox. The button row goes 20 pixels below it.
                int yFin = la.Bottom;
                if (checkTexto != null)
                {
                    chk = new CheckBox { Text = checkTexto, Location = new Point(c, la.Bottom + 10), Size = new Size(ancho - c - m, 22), ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo };
                    yFin = chk.Bottom;
                }
                int yB = yFin + 20;

                // The icon is a small panel painted by hand: a translucent circle (alpha 40) of
                // the chosen colour with a glyph drawn on top.
                Panel icon = new Panel { Location = new Point(m, m), Size = new Size(28, 28), BackColor = Tema.Panel };
                icon.Paint += delegate (object s, PaintEventArgs e)
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(40, col))) e.Graphics.FillEllipse(b, 0, 0, 28, 28);
                    // The glyph is "?" for Question, "!" for Error and "i" for everything else,
                    // Warning included. The font is created and disposed on every paint.
                    using (Font fi = new Font("Segoe UI", 12f, FontStyle.Bold))
                        TextRenderer.DrawText(e.Graphics, icono == MessageBoxIcon.Question ? "?" : icono == MessageBoxIcon.Error ? "!" : "i", fi, new Rectangle(0, 0, 28, 28), col, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                };

                // Right-to-left flow puts the first added button at the right edge. With YesNo,
                // Yes sits rightmost and No to its left.
                FlowLayoutPanel fp = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Location = new Point(m, yB), Size = new Size(ancho - m * 2, 40), WrapContents = false };
                if (botones == MessageBoxButtons.YesNo)
                {
                    Button bo = new Button { Text = T.L("Si", "Yes"), Size = new Size(104, 36), DialogResult = DialogResult.Yes };
                    Tema.EstiloBoton(bo, true); fp.Controls.Add(bo);
                    Button bc = new Button { Text = "No", Size = new Size(104, 36), DialogResult = DialogResult.No, Margin = new Padding(8, 0, 0, 0) };
                    Tema.EstiloBoton(bc, false); fp.Controls.Add(bc);
                    // Enter triggers Yes and Escape triggers No.
                    f.AcceptButton = bo; f.CancelButton = bc;
                }
                else
                {
                    Button bo = new Button { Text = T.L("Aceptar", "OK"), Size = new Size(104, 36), DialogResult = DialogResult.OK };
                    Tema.EstiloBoton(bo, true); fp.Controls.Add(bo);
                    f.AcceptButton = bo;
                }

                // The height is the button-row top, plus 40 for the button panel, plus the bottom
                // margin.
                f.ClientSize = new Size(ancho, yB + 40 + m);
                f.Controls.AddRange(new Control[] { icon, lb, la, fp });
                if (chk != null) f.Controls.Add(chk);
                f.Paint += delegate (object s, PaintEventArgs e)
                {
                    // The form has no border, so this one-pixel line across the top in the icon
                    // colour is its only frame accent.
                    using (Pen p = new Pen(col, 1f)) e.Graphics.DrawLine(p, 0, 0, f.Width, 0);
                };
                // Called after ClientSize is final, so the rounding works on the dialog's real
                // size.
                Tema.Redondear(f, 14);
                f.ShowDialog(d);
                // The checkbox is read after ShowDialog returns but still inside the using block,
                // while the form has not yet been disposed.
                if (chk != null) UltimoCheck = chk.Checked;
                return f.DialogResult;
            }
        }

        // Pide una sola linea — o, con multilinea, una nota de varias
        public static string PedirTexto(IWin32Window dueno, string titulo, string etiqueta, bool multilinea = false)
        {
            using (Form f = new Form())
            {
                f.Text = titulo; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent;
                // Multiline mode makes the form taller to fit the 120-pixel text box.
                f.ClientSize = new Size(440, multilinea ? 240 : 160);
                f.BackColor = Tema.Fondo; f.Font = Tema.Normal;
                Label la = new Label { Text = etiqueta, AutoSize = true, Location = new Point(18, 16), ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo };
                TextBox tb = new TextBox { Location = new Point(18, 42), Size = new Size(404, multilinea ? 120 : 28), Multiline = multilinea, Font = Tema.Normal };
                // The if covers only the scrollbar assignment. EstiloCaja styles the box in both
                // modes.
                if (multilinea) tb.ScrollBars = ScrollBars.Vertical; Tema.EstiloCaja(tb);
                Button bOk = new Button { Text = T.L("Aceptar", "OK"), Size = new Size(110, 34), DialogResult = DialogResult.OK };
                // The buttons are placed 14 pixels under the text box, so they follow its height
                // in either mode.
                bOk.Location = new Point(312, tb.Bottom + 14);
                Tema.EstiloBoton(bOk, true);
                Button bNo = new Button { Text = T.L("Cancelar", "Cancel"), Size = new Size(100, 34), DialogResult = DialogResult.Cancel };
                bNo.Location = new Point(206, tb.Bottom + 14);
                Tema.EstiloBoton(bNo, false);
                f.Controls.AddRange(new Control[] { la, tb, bOk, bNo });
                // In multiline mode there is no AcceptButton, so Enter adds a new line instead of
                // confirming. Escape still cancels.
                f.AcceptButton = multilinea ? null : bOk; f.CancelButton = bNo;
                // Returns the trimmed text only on OK with non-blank content. Cancel, empty input
                // and whitespace-only input all give null.
                if (f.ShowDialog(dueno) == DialogResult.OK && tb.Text.Trim().Length > 0) return tb.Text.Trim();
                return null;
            }
        }

        // El formulario de alta y el de editar: los mismos campos. Devuelve lo que haya escrito, o null si cancela
        public static Dictionary<string, string> FormularioCaja(IWin32Window dueno, string titulo, string boton, Dictionary<string, string> inicial, string[] estados = null, bool conNotas = true)
        {
            // notas solo si conNotas; el estado solo si llegan estados (editar)
            List<string[]> campos = new List<string[]>();
            // Each entry is {key, label}. The key is looked up in inicial and becomes the key in
            // the returned dictionary. The OK handler indexes "cliente" and "correo" directly, so
            // those keys must stay.
            campos.Add(new[] { "cliente", T.L("Cliente (nombre general) *", "Client (general name) *") });
            campos.Add(new[] { "nombre_dispositivo", T.L("Nombre del dispositivo", "Device name") });
            campos.Add(new[] { "ubicacion", T.L("Ubicacion / sucursal", "Location / branch") });
            campos.Add(new[] { "merchant_id", "Merchant ID" });
            campos.Add(new[] { "merchant_nombre", T.L("Nombre del Merchant (comercio)", "Merchant name (business)") });
            campos.Add(new[] { "contacto", T.L("Persona de contacto", "Contact person") });
            campos.Add(new[] { "telefono", T.L("Telefono", "Phone") });
            campos.Add(new[] { "correo", T.L("Correo", "Email") });
            if (conNotas) campos.Add(new[] { "notas", T.L("Notas", "Notes") });
            using (Form f = new Form())
            {
                f.Text = titulo; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false; f.StartPosition = FormStartPosition.CenterParent;
                f.BackColor = Tema.Fondo; f.Font = Tema.Normal;
                Dictionary<string, TextBox> cajas = new Dictionary<string, TextBox>();
                // y is the running top of the current row, col is 0 or 1, anchoC is the column
                // width and xL is the left margin.
                int y = 14, col = 0, anchoC = 250, xL = 18;
                Label aviso = new Label { Text = T.L("Solo el cliente es obligatorio. El ID (ELDELIO-0000) se asigna solo.", "Only the client is required. The ID (ELDELIO-0000) is assigned automatically."), Location = new Point(xL, y), AutoSize = true, ForeColor = Tema.TextoDebil, Font = Tema.Subtitulo };
                f.Controls.Add(aviso); y += 28;
                for (int i = 0; i < campos.Count; i++)
                {
                    // Only "notas" is wide. If it arrives while the right column is still free,
                    // the half-filled row is closed first so the wide field starts at column 0.
                    string clave = campos[i][0]; bool ancho = clave == "notas";
                    if (ancho && col == 1) { col = 0; y += 58; }
                    // Column 1 starts at 18 + 250 + 14 = 282.
                    int x = xL + col * (anchoC + 14);
                    // A wide field spans both columns plus the gap: 250 * 2 + 14 = 514.
                    int anchoReal = ancho ? anchoC * 2 + 14 : anchoC;
                    f.Controls.Add(new Label { Text = campos[i][1], Location = new Point(x, y), AutoSize = true, ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo });
                    TextBox tb = new TextBox { Location = new Point(x, y + 20), Size = new Size(anchoReal, clave == "notas" ? 54 : 26), Multiline = clave == "notas" };
                    // A null value in inicial shows as empty, and a missing key leaves the box
                    // blank.
                    if (inicial != null && inicial.ContainsKey(clave)) tb.Text = inicial[clave] ?? "";
                    Tema.EstiloCaja(tb);
                    f.Controls.Add(tb); cajas[clave] = tb;
                    // Trace: after the notice, y = 42. The eight single fields fill four rows of
                    // 58, giving y = 274. Notas sits at 274 and pushes y to 360.
                    if (ancho) { y += clave == "notas" ? 86 : 58; col = 0; }
                    else { if (col == 0) col = 1; else { col = 0; y += 58; } }
                }
                // Closes a row where only the left column was filled.
                if (col == 1) y += 58;

                // la organizacion: va en la segunda columna, en la fila del estado. No se
                // muestra si la organizacion que trae el equipo no esta entre las del usuario
                ComboBox cbOrg = null;
                string orgIni = null;
                // sinOrg is true when the device brings a non-empty org_id that is not in
                // Api.Orgs. The picker is then hidden and org_id is left out of the result.
                bool sinOrg = inicial != null && inicial.TryGetValue("org_id", out orgIni) && !string.IsNullOrEmpty(orgIni) && !Api.Orgs.Exists(delegate (Api.Org o) { return o.Id == orgIni; });
                // The picker appears only with Api.ConOrgs set, a known or absent org, at least
                // one org, and either several orgs or superadmin rights.
                if (Api.ConOrgs && !sinOrg && (Api.Orgs.Count > 1 || Api.Superadmin) && Api.Orgs.Count > 0)
                {
                    f.Controls.Add(new Label { Text = T.L("Organizacion *", "Organization *"), Location = new Point(xL + anchoC + 14, y), AutoSize = true, ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo });
                    // The picker sits in the second column (x = 282), on the same row the status
                    // combo will use.
                    cbOrg = new ComboBox { Location = new Point(xL + anchoC + 14, y + 20), Size = new Size(anchoC, 26), DropDownStyle = ComboBoxStyle.DropDownList };
                    foreach (Api.Org o in Api.Orgs) cbOrg.Items.Add(o.Prefijo + "  ·  " + o.Nombre);
                    // TryGetValue reassigns orgIni here. FindIndex gives -1 when no org matches.
                    int oi = (inicial != null && inicial.TryGetValue("org_id", out orgIni)) ? Api.Orgs.FindIndex(delegate (Api.Org o) { return o.Id == orgIni; }) : -1;
                    // Preselects the device's org, or the only org. Otherwise nothing is selected,
                    // which forces a choice through the OK validation.
                    cbOrg.SelectedIndex = oi >= 0 ? oi : (Api.Orgs.Count == 1 ? 0 : -1);
                    f.Controls.Add(cbOrg);
                    // Without a status row the picker advances y itself. Otherwise the status
                    // row's advance covers both controls.
                    if (estados == null) y += 58;
                }

                ComboBox cbEstado = null;
                if (estados != null)
                {
                    f.Controls.Add(new Label { Text = T.L("Estado", "Status"), Location = new Point(xL, y), AutoSize = true, ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo });
                    cbEstado = new ComboBox { Location = new Point(xL, y + 20), Size = new Size(anchoC, 26), DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true };
                    cbEstado.Items.AddRange(estados);
                    // Format only changes the displayed text through EstadoTxt. The items, and so
                    // SelectedItem, keep the raw status value that is returned.
                    cbEstado.Format += delegate (object s, ListControlConvertEventArgs e) { e.Value = EstadoTxt(Convert.ToString(e.ListItem)); };
                    // Preselects the initial estado when it is non-empty, otherwise the first
                    // status given.
                    cbEstado.SelectedItem = (inicial != null && inicial.TryGetValue("estado", out var e0) && !string.IsNullOrEmpty(e0)) ? e0 : estados[0];
                    f.Controls.Add(cbEstado); y += 58;
                }
                // DialogResult None keeps a click from closing the form. The handler sets OK only
                // after validation passes.
                Button bOk = new Button { Text = boton, Size = new Size(150, 34), DialogResult = DialogResult.None };
                Button bNo = new Button { Text = T.L("Cancelar", "Cancel"), Size = new Size(100, 34), DialogResult = DialogResult.Cancel };
                // Right-aligned to the fields: 18 + 514 - 150 = 382. Cancel goes 108 pixels to its
                // left, at 274.
                bOk.Location = new Point(xL + anchoC * 2 + 14 - 150, y + 6);
                bNo.Location = new Point(bOk.Left - 108, y + 6);
                Tema.EstiloBoton(bOk, true); Tema.EstiloBoton(bNo, false);
                // The error label shares the button row, at the left edge, and stays empty until a
                // check fails.
                Label err = new Label { Location = new Point(xL, y + 14), AutoSize = true, ForeColor = Tema.Mal, Font = Tema.Subtitulo };
                bOk.Click += delegate
                {
                    // The checks run in order. The first failure shows its message, focuses the
                    // field and returns, which leaves the dialog open.
                    if (cajas["cliente"].Text.Trim().Length == 0) { err.Text = T.L("Falta el cliente.", "Client is required."); cajas["cliente"].Focus(); return; }
                    string em = cajas["correo"].Text.Trim();
                    // The email is optional. When filled, the only check is that it contains "@".
                    if (em.Length > 0 && !em.Contains("@")) { err.Text = T.L("Ese correo no parece valido.", "That email doesn't look valid."); cajas["correo"].Focus(); return; }
                    if (cbOrg != null && cbOrg.SelectedIndex < 0) { err.Text = T.L("Elige la organizacion.", "Choose the organization."); cbOrg.Focus(); return; }
                    f.DialogResult = DialogResult.OK;
                };
                f.Controls.AddRange(new Control[] { bOk, bNo, err });
                // Width is 18 * 2 + 514 = 550. y + 52 covers the buttons at y + 6, their height of
                // 34 and a bottom margin.
                f.ClientSize = new Size(xL * 2 + anchoC * 2 + 14, y + 52);
                // Enter goes through bOk's Click, so it is validated like a mouse click.
                f.AcceptButton = bOk; f.CancelButton = bNo;
                if (f.ShowDialog(dueno) != DialogResult.OK) return null;
                Dictionary<string, string> salida = new Dictionary<string, string>();
                // Every text field is returned, trimmed, including empty ones.
                foreach (var kv in cajas) salida[kv.Key] = kv.Value.Text.Trim();
                if (cbEstado != null) salida["estado"] = Convert.ToString(cbEstado.SelectedItem);
                // The index is valid here because validation refused a missing selection.
                if (cbOrg != null) salida["org_id"] = Api.Orgs[cbOrg.SelectedIndex].Id;
                return salida;
            }
        }

        // La traduccion del estado para mostrar en un combo — el valor real queda en
        // los items del combo
        private static string EstadoTxt(string e) { switch ((e ?? "").ToLower()) { case "activa": return T.L("activa", "active"); case "mantenimiento": return T.L("mantenimiento", "maintenance"); case "inactiva": return T.L("inactiva", "inactive"); case "pendiente": return T.L("pendiente", "pending"); } return e; }

        // Elegir una opcion de una lista desplegable
        public static string ElegirDeLista(IWin32Window dueno, string titulo, string etiqueta, string[] opciones)
        {
            using (Form f = new Form())
            {
                f.Text = titulo; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false; f.StartPosition = FormStartPosition.CenterParent;
                f.ClientSize = new Size(460, 150); f.BackColor = Tema.Fondo; f.Font = Tema.Normal;
                Label la = new Label { Text = etiqueta, AutoSize = true, Location = new Point(18, 16), ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo };
                ComboBox cb = new ComboBox { Location = new Point(18, 44), Size = new Size(424, 28), DropDownStyle = ComboBoxStyle.DropDownList, Font = Tema.Normal, MaxDropDownItems = 14 };
                // The first option is preselected. With an empty array nothing is selected, and OK
                // returns null.
                cb.Items.AddRange(opciones); if (opciones.Length > 0) cb.SelectedIndex = 0;
                Button bOk = new Button { Text = T.L("Aceptar", "OK"), Size = new Size(110, 34), DialogResult = DialogResult.OK };
                bOk.Location = new Point(332, 96); Tema.EstiloBoton(bOk, true);
                Button bNo = new Button { Text = T.L("Cancelar", "Cancel"), Size = new Size(100, 34), DialogResult = DialogResult.Cancel };
                bNo.Location = new Point(222, 96); Tema.EstiloBoton(bNo, false);
                f.Controls.AddRange(new Control[] { la, cb, bOk, bNo });
                f.AcceptButton = bOk; f.CancelButton = bNo;
                // Returns the text of the chosen item, or null on cancel.
                if (f.ShowDialog(dueno) == DialogResult.OK && cb.SelectedItem != null) return cb.SelectedItem.ToString();
                return null;
            }
        }

        // Un texto de solo lectura que se copia desde la misma ventana. La ventana
        // se puede agrandar.
        public static void MostrarTexto(IWin32Window dueno, string titulo, string texto)
        {
            using (Form f = new Form())
            {
                f.Text = titulo; f.StartPosition = FormStartPosition.CenterParent;
                // The default sizable border is kept, so the window can grow, with a minimum size
                // to keep the footer usable.
                f.ClientSize = new Size(560, 460); f.MinimumSize = new Size(360, 260);
                f.BackColor = Tema.Fondo; f.Font = Tema.Normal;
                // With no word wrap and both scrollbars, long lines keep their layout and scroll
                // sideways.
                TextBox tb = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both, WordWrap = false, Font = Tema.Mono, Text = texto };
                Tema.EstiloCaja(tb);
                Panel pie = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Tema.Fondo };
                Button b1 = new Button { Text = T.L("Copiar", "Copy"), Size = new Size(100, 32), Location = new Point(8, 8) };
                Tema.EstiloBoton(b1, false);
                // Clipboard errors are swallowed. The button text changes to "Copied" only when
                // SetText succeeded.
                b1.Click += delegate { try { Clipboard.SetText(texto); b1.Text = T.L("Copiado", "Copied"); } catch { } };
                Button b2 = new Button { Text = T.L("Cerrar", "Close"), Size = new Size(100, 32), DialogResult = DialogResult.OK };
                Tema.EstiloBoton(b2, false);
                b2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
                // Close is kept at the footer's right edge on every resize. The line after it
                // places it once for the initial size.
                pie.Resize += delegate { b2.Location = new Point(pie.Width - 108, 8); };
                b2.Location = new Point(pie.Width - 108, 8);
                pie.Controls.Add(b1); pie.Controls.Add(b2);
                // The text box is added before the footer, so the bottom-docked footer claims its
                // strip first and the filled box takes only the space above it.
                f.Controls.Add(tb); f.Controls.Add(pie);
                // Enter closes the window through b2.
                f.AcceptButton = b2;
                f.ShowDialog(dueno);
            }
        }

        // Un codigo por un solo uso, con el mensaje ya armado para mandarle al cliente.
        // El mensaje se copia al portapapeles al abrir y con el boton de esta misma ventana.
        public static void MostrarCodigo(IWin32Window dueno, string cliente, string codigo, string vence, string mensaje)
        {
            using (Form f = new Form())
            {
                f.Text = T.L("Codigo de instalacion", "Install code");
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
                f.StartPosition = FormStartPosition.CenterParent; f.ClientSize = new Size(460, 340);
                f.BackColor = Tema.Fondo; f.Font = Tema.Normal;
                // Three labels: the heading with the client, the code in large centred type, and
                // the expiry line showing vence as given.
                Label la = new Label { Text = T.L("Codigo para ", "Code for ") + cliente, AutoSize = true, Location = new Point(20, 18), Font = Tema.Titulo, ForeColor = Tema.Texto },
                lc = new Label { Text = codigo, AutoSize = false, Size = new Size(420, 60), Location = new Point(20, 58), Font = Tema.MonoGrande, ForeColor = Tema.Senal, TextAlign = ContentAlignment.MiddleCenter },
                ld = new Label { Text = T.L("Un solo uso - vence ", "One-time use - expires ") + vence, AutoSize = false, Size = new Size(420, 20), Location = new Point(20, 122), ForeColor = Tema.TextoTenue, TextAlign = ContentAlignment.MiddleCenter, Font = Tema.Subtitulo };
                TextBox tb = new TextBox { Text = mensaje, Multiline = true, ReadOnly = true, Location = new Point(20, 152), Size = new Size(420, 96), Font = Tema.Subtitulo, ScrollBars = ScrollBars.Vertical };
                Tema.EstiloCaja(tb);
                Button bc = new Button { Text = T.L("Copiar mensaje para el cliente", "Copy message for the client"), Size = new Size(280, 38), Location = new Point(20, 262) };
                Tema.EstiloBoton(bc, true);
                bc.Click += delegate { try { Clipboard.SetText(mensaje); bc.Text = T.L("Copiado", "Copied"); } catch { } };
                Button bo = new Button { Text = T.L("Cerrar", "Close"), Size = new Size(120, 38), Location = new Point(320, 262), DialogResult = DialogResult.OK };
                Tema.EstiloBoton(bo, false);
                f.Controls.AddRange(new Control[] { la, lc, ld, tb, bc, bo });
                // Copies the message before the window shows, so it is already on the clipboard
                // even if the user just closes. Any clipboard error is ignored.
                try { Clipboard.SetText(mensaje); } catch { }
                // The Close button returns OK, but the result is not used.
                f.ShowDialog(dueno);
            }
        }
    }
}
