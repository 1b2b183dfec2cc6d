/*
 * Sign-in dialog for the technician: a click on the button, or Enter because it is the accept
 * button, runs Entrar. Entrar trims the email and refuses an empty field with a message, putting
 * focus on the empty one. It then calls Api.Entrar with the password exactly as typed. Only when
 * that call returns without throwing does the form set DialogResult to OK. Any exception's message
 * is shown and the password is selected for retyping, so the window stays open until the panel
 * accepts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElvaVex
{
    // =====================================
    // VentanaEntrar
    // La entrada del tecnico: correo y clave. Queda abierta hasta que el panel acepte.
    // =====================================
    internal class VentanaEntrar : Form
    {
        private readonly TextBox _correo, _clave;
        private readonly Label _err;

        public VentanaEntrar()
        {
            Text = "RMTCTRL Control Panel";
            Icon = Tema.IconoTrebol();
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Tema.Fondo; Font = Tema.Normal; ClientSize = new Size(380, 360);

            var logo = Tema.Trebol(48, Tema.Fondo);
            logo.Location = new Point(166, 20);
            var titulo = new Label { Text = T.L("Entrar", "Sign in"), Font = Tema.Titulo, ForeColor = Tema.Texto, AutoSize = false,
                Size = new Size(380, 30), Location = new Point(0, 76), TextAlign = ContentAlignment.MiddleCenter };
            var sub = new Label { Text = T.L("Con tu correo y contrasena de tecnico", "With your technician email and password"),
                Font = Tema.Subtitulo, ForeColor = Tema.TextoTenue, AutoSize = false, Size = new Size(380, 20),
                Location = new Point(0, 106), TextAlign = ContentAlignment.MiddleCenter };
            Controls.AddRange(new Control[] { logo, titulo, sub });

            // Campo adds the caption label itself and puts the box 20 pixels below it, so each
            // field is placed by its caption's y; 140 and 196 leave 56 pixels per field.
            _correo = Campo(T.L("Correo", "Email"), 140);
            _clave = Campo(T.L("Contrasena", "Password"), 196);
            _clave.UseSystemPasswordChar = true;
            // Fills in the email Api already holds, so usually only the password has to be typed.
            if (Api.Correo.Length > 0) _correo.Text = Api.Correo;

            _err = new Label { Location = new Point(30, 250), Size = new Size(320, 36), ForeColor = Tema.Mal, Font = Tema.Subtitulo };
            Button entrar = new Button { Text = T.L("Entrar", "Sign in"), Size = new Size(320, 38), Location = new Point(30, 296) };
            Tema.EstiloBoton(entrar, true);
            entrar.Click += delegate { Entrar(); };
            Controls.AddRange(new Control[] { _err, entrar });
            AcceptButton = entrar;
        }

        private TextBox Campo(string etiqueta, int y)
        {
            Controls.Add(new Label { Text = etiqueta, Location = new Point(30, y), AutoSize = true, ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo });
            TextBox c = new TextBox { Location = new Point(30, y + 20), Size = new Size(320, 26) };
            Tema.EstiloCaja(c); Controls.Add(c); return c;
        }

        private void Entrar()
        {
            _err.Text = "";
            string correo = _correo.Text.Trim();
            // Only the email is trimmed; the password is checked and sent as typed, spaces
            // included.
            if (correo.Length == 0 || _clave.Text.Length == 0)
            {
                _err.Text = T.L("Escribe tu correo y tu contrasena.", "Enter your email and password.");
                (correo.Length == 0 ? _correo : _clave).Focus();
                return;
            }
            Cursor = Cursors.WaitCursor;
            try
            {
                Api.Entrar(correo, _clave.Text);
                // Setting DialogResult closes a form shown with ShowDialog; when Api.Entrar
                // throws, this line is skipped and the form stays open.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { _err.Text = ex.Message; _clave.SelectAll(); _clave.Focus(); }
            finally { Cursor = Cursors.Default; }
        }
    }
}
