/*
 * Provides two modal dialogs for managing companies and their members through a REST API. The
 * company dialog lists companies, counts each one's devices from the in-memory list it was given,
 * validates and creates new companies, and opens the team dialog for the selected row. The team
 * dialog lists a company's members and adds, toggles the role of, or removes them, reloading the
 * list after each successful change. Both dialogs show API failures in an error label instead of
 * throwing, so that label must exist before the first load runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ElvaVex
{
    // Gestion de empresas (multi-tenant): alta (nombre + prefijo de ID + opcional admin),
    // ver su red y cuantos dispositivos tiene, y cambiar el equipo.
    internal class VentanaOrgs : Form
    {
        /// <summary>
        /// Device list supplied by the caller; device counts come only from this list, not from the
        /// server, so they reflect whatever state it had when the dialog opened.
        /// </summary>
        private readonly List<Caja> _cajas;
        private ListView _lista;
        private TextBox _nombre, _prefijo, _admin;
        private Label _err;

        /// <summary>
        /// A null list becomes an empty one so the FindAll calls while loading never hit null;
        /// every company then shows zero devices.
        /// </summary>
        public VentanaOrgs(List<Caja> cajas)
        {
            _cajas = cajas ?? new List<Caja>();
            Text = T.L("Organizaciones", "Organizations");
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tema.Fondo; Font = Tema.Normal; ClientSize = new Size(620, 470);

            _lista = Listado(new Point(18, 16), new Size(584, 170),
                new[] { T.L("Empresa", "Company"), T.L("Prefijo", "Prefix"), T.L("Red", "Network"), T.L("Dispositivos", "Devices"), T.L("En linea", "Online") },
                new[] { 230, 70, 110, 90, 70 });
            _lista.DoubleClick += delegate { AbrirEquipo(); };

            Button eq = new Button { Text = T.L("Equipo de la empresa...", "Company team..."), Size = new Size(190, 32), Location = new Point(18, 194) };
            Tema.EstiloBoton(eq, false); eq.Click += delegate { AbrirEquipo(); };

            // Running vertical cursor for the new-company form: each row advances it by the label
            // plus field height so controls stack without overlapping.
            int y = 244;
            Controls.Add(new Label { Text = T.L("NUEVA EMPRESA", "NEW COMPANY"), Location = new Point(18, y), AutoSize = true, ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo }); y += 26;
            _nombre = Campo(T.L("Nombre *", "Name *"), 18, y, 584); y += 58;
            _prefijo = Campo(T.L("Prefijo de ID * (2 a 5 letras o numeros)", "ID prefix * (2 to 5 letters or digits)"), 18, y, 250);
            // MaxLength caps the field at five characters, matching the upper bound of the prefix
            // rule checked when creating.
            _prefijo.CharacterCasing = CharacterCasing.Upper; _prefijo.MaxLength = 5;
            _admin = Campo(T.L("Correo del primer admin", "First admin's email"), 286, y, 316); y += 56;
            Controls.Add(new Label { Text = T.L("Recibe su propia red de tunel y sus equipos saldran como PREFIJO-0001. Sus tecnicos no ven los de otras empresas.",
                "It gets its own tunnel network and its devices show as PREFIX-0001. Its technicians can't see other companies' devices."),
                Location = new Point(18, y), Size = new Size(584, 36), ForeColor = Tema.TextoDebil, Font = Tema.Subtitulo }); y += 40;

            _err = new Label { Location = new Point(18, y + 8), Size = new Size(330, 34), ForeColor = Tema.Mal, Font = Tema.Subtitulo };
            Button crear = new Button { Text = T.L("Crear empresa", "Create company"), Size = new Size(140, 34), Location = new Point(462, y) };
            Tema.EstiloBoton(crear, true); crear.Click += delegate { Crear(); };
            Button cerrar = new Button { Text = T.L("Cerrar", "Close"), Size = new Size(100, 34), Location = new Point(354, y), DialogResult = DialogResult.Cancel };
            Tema.EstiloBoton(cerrar, false);
            Controls.AddRange(new Control[] { _lista, eq, _err, crear, cerrar });
            CancelButton = cerrar;
            // Loading is the last step because its error handler writes to the error label, which
            // must already be built.
            Cargar();
        }

        /// <summary>
        /// Places a caption at the given point and a text box 20 pixels below it, adds both to the
        /// form, and returns the box so the caller can read it later.
        /// </summary>
        private TextBox Campo(string etiqueta, int x, int y, int w)
        {
            Controls.Add(new Label { Text = etiqueta, Location = new Point(x, y), AutoSize = true, ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo });
            TextBox c = new TextBox { Location = new Point(x, y + 20), Size = new Size(w, 26) };
            Tema.EstiloCaja(c); Controls.Add(c); return c;
        }

        /// <summary>
        /// Shared with the team dialog; the widths array must have at least as many entries as the
        /// columns array, or indexing it throws.
        /// </summary>
        public static ListView Listado(Point donde, Size tam, string[] columnas, int[] anchos)
        {
            ListView l = new ListView
            {
                Location = donde, Size = tam, View = View.Details, FullRowSelect = true, MultiSelect = false,
                HideSelection = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, BorderStyle = BorderStyle.FixedSingle,
                BackColor = Tema.Panel, ForeColor = Tema.Texto, Font = Tema.Normal
            };
            for (int i = 0; i < columnas.Length; i++) l.Columns.Add(columnas[i], anchos[i]);
            return l;
        }

        /// <summary>
        /// Clears and refills the company list from the API, sorted by network number; on any
        /// failure the list stays empty and the message appears in the error label.
        /// </summary>
        private void Cargar()
        {
            _lista.Items.Clear();
            try
            {
                var datos = Api.Lista("/rest/v1/organizaciones?select=id,nombre,prefijo,red&order=red");
                foreach (Dictionary<string, object> o in datos)
                {
                    string id = Convert.ToString(o["id"]);
                    // Matches devices to the company by comparing the device's organization id
                    // with the row id as strings; the online column is the subset of those flagged
                    // as online.
                    List<Caja> mias = _cajas.FindAll(delegate (Caja c) { return c.OrgId == id; });
                    ListViewItem fila = new ListViewItem(new[]
                    {
                        Convert.ToString(o["nombre"]), Convert.ToString(o["prefijo"]),
                        "10.8." + o["red"] + ".0/24", mias.Count.ToString(), mias.FindAll(delegate (Caja c) { return c.EnLinea; }).Count.ToString()
                    });
                    // The whole row dictionary is kept in the Tag so opening the team dialog can
                    // read the id and name without another request.
                    fila.Tag = o; _lista.Items.Add(fila);
                }
            }
            catch (Exception e) { _err.Text = e.Message; }
        }

        /// <summary>
        /// Shared by the button and double-click; with no selection it only shows a hint. The team
        /// dialog is disposed on return and the company list is not reloaded.
        /// </summary>
        private void AbrirEquipo()
        {
            if (_lista.SelectedItems.Count == 0) { _err.Text = T.L("Elige una empresa de la lista.", "Pick a company from the list."); return; }
            Dictionary<string, object> o = (Dictionary<string, object>)_lista.SelectedItems[0].Tag;
            using (VentanaEquipo ve = new VentanaEquipo(Convert.ToString(o["id"]), Convert.ToString(o["nombre"]))) { ve.ShowDialog(this); }
        }

        /// <summary>
        /// Validates name, prefix and optional admin email in that order, stopping at the first
        /// failure with a message and focus on that field.
        /// </summary>
        private void Crear()
        {
            _err.Text = "";
            string nombre = _nombre.Text.Trim();
            // Trimmed and upper-cased here so the check sees the final form: typing "ab1" becomes
            // "AB1" and passes, while "A" or "ABCDEF" fails the 2-to-5 rule.
            string prefijo = _prefijo.Text.Trim().ToUpperInvariant();
            string correo = _admin.Text.Trim().ToLowerInvariant();
            if (nombre.Length == 0) { _err.Text = T.L("Falta el nombre.", "The name is missing."); _nombre.Focus(); return; }
            if (!Regex.IsMatch(prefijo, @"^[A-Z0-9]{2,5}$")) { _err.Text = T.L("El prefijo lleva de 2 a 5 letras o numeros.", "The prefix takes 2 to 5 letters or digits."); _prefijo.Focus(); return; }
            // An empty email is allowed and skips the check; otherwise it needs one @ and a dot
            // after it, with no spaces.
            if (correo.Length > 0 && !Regex.IsMatch(correo, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) { _err.Text = T.L("El correo del admin no parece valido.", "The admin's email doesn't look valid."); _admin.Focus(); return; }
            Cursor = Cursors.WaitCursor;
            try
            {
                // Creation runs first, then the context is reloaded, then the list; if any of
                // these throws, the cursor is reset and the form keeps its input so the user can
                // retry.
                Api.CrearOrganizacion(nombre, prefijo, correo);
                Api.CargarContexto();
                // The cursor is restored before the message box so it does not stay busy while the
                // modal dialog waits.
                Cursor = Cursors.Default;
                Cargar(); _nombre.Text = ""; _prefijo.Text = ""; _admin.Text = "";
                // The confirmation text differs depending on whether an admin email was given:
                // with one it explains how that person signs up, without one it points to the team
                // button.
                Dialogos.Aviso(this, T.L("Empresa creada: ", "Company created: ") + nombre + " (" + prefijo + ").\n\n" +
                    (correo.Length > 0
                        ? correo + T.L(" ya es su admin: que abra el panel web con ese correo, pulse \"Crear cuenta\" y confirme su correo. Despues ya puede entrar tambien a este programa.",
                                       " is now its admin: have them open the web panel with that email, press \"Create account\" and confirm their email. After that they can sign in to this program too.")
                        : T.L("Agregale un admin con \"Equipo de la empresa...\".", "Add an admin with \"Company team...\".")),
                    "RMTCTRL", MessageBoxButtons.OK, MessageBoxIcon.Information, null);
            }
            catch (Exception e) { Cursor = Cursors.Default; _err.Text = e.Message; }
        }
    }

    /// <summary>
    /// Team dialog for a single company: the organization id passed in scopes every read and write
    /// it makes.
    /// </summary>
    internal class VentanaEquipo : Form
    {
        private readonly string _org;
        private ListView _lista;
        private TextBox _correo;
        private ComboBox _rol;
        private Label _err;

        /// <summary>
        /// The name is used only in the window title; the id is what the API calls filter on.
        /// </summary>
        public VentanaEquipo(string orgId, string nombre)
        {
            _org = orgId;
            Text = T.L("Equipo", "Team") + " · " + nombre;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Tema.Fondo; Font = Tema.Normal; ClientSize = new Size(520, 430);

            _lista = VentanaOrgs.Listado(new Point(18, 16), new Size(484, 190),
                new[] { T.L("Correo", "Email"), T.L("Rol", "Role") }, new[] { 340, 120 });

            Button cambiar = new Button { Text = T.L("Cambiar rol", "Change role"), Size = new Size(130, 32), Location = new Point(18, 214) };
            Tema.EstiloBoton(cambiar, false); cambiar.Click += delegate { CambiarRol(); };
            Button quitar = new Button { Text = T.L("Quitar", "Remove"), Size = new Size(100, 32), Location = new Point(156, 214) };
            Tema.EstiloBoton(quitar, false); quitar.Click += delegate { Quitar(); };

            int y = 264;
            Controls.Add(new Label { Text = T.L("AGREGAR", "ADD"), Location = new Point(18, y), AutoSize = true, ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo }); y += 26;
            Controls.Add(new Label { Text = T.L("Correo", "Email"), Location = new Point(18, y), AutoSize = true, ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo });
            Controls.Add(new Label { Text = T.L("Rol", "Role"), Location = new Point(352, y), AutoSize = true, ForeColor = Tema.TextoTenue, Font = Tema.Subtitulo });
            _correo = new TextBox { Location = new Point(18, y + 20), Size = new Size(320, 26) }; Tema.EstiloCaja(_correo);
            _rol = new ComboBox { Location = new Point(352, y + 20), Size = new Size(150, 26), DropDownStyle = ComboBoxStyle.DropDownList, Font = Tema.Normal };
            // Index 0 is technician and index 1 is admin; adding a member maps the selected index
            // back to the stored role value.
            _rol.Items.AddRange(new object[] { T.L("Tecnico", "Technician"), "Admin" }); _rol.SelectedIndex = 0;
            y += 54;
            Controls.Add(new Label { Text = T.L("Luego esa persona abre el panel web con ese correo y pulsa \"Crear cuenta\". Solo vera los equipos de esta empresa.",
                "Then that person opens the web panel with that email and presses \"Create account\". They will only see this company's devices."),
                Location = new Point(18, y), Size = new Size(484, 34), ForeColor = Tema.TextoDebil, Font = Tema.Subtitulo }); y += 38;

            _err = new Label { Location = new Point(18, y + 8), Size = new Size(230, 34), ForeColor = Tema.Mal, Font = Tema.Subtitulo };
            Button agregar = new Button { Text = T.L("Agregar miembro", "Add member"), Size = new Size(150, 34), Location = new Point(352, y) };
            Tema.EstiloBoton(agregar, true); agregar.Click += delegate { Agregar(); };
            Button cerrar = new Button { Text = T.L("Cerrar", "Close"), Size = new Size(92, 34), Location = new Point(252, y), DialogResult = DialogResult.Cancel };
            Tema.EstiloBoton(cerrar, false);
            Controls.AddRange(new Control[] { _lista, cambiar, quitar, _correo, _rol, _err, agregar, cerrar });
            // Enter triggers adding a member and Escape closes the dialog.
            AcceptButton = agregar; CancelButton = cerrar;
            Cargar();
        }

        private void Cargar()
        {
            _lista.Items.Clear();
            try
            {
                // Requests only this company's members, sorted by email; the id is escaped so
                // characters such as & or spaces cannot break the query string.
                var datos = Api.Lista("/rest/v1/miembros?select=correo,rol&org_id=eq." + Uri.EscapeDataString(_org) + "&order=correo");
                foreach (Dictionary<string, object> m in datos)
                {
                    // Only the exact value "admin" displays as Admin; any other role, including an
                    // empty one, displays as technician.
                    ListViewItem it = new ListViewItem(new[] { Convert.ToString(m["correo"]), Convert.ToString(m["rol"]) == "admin" ? "Admin" : T.L("Tecnico", "Technician") });
                    // The raw role string goes into the Tag because the visible text is localized,
                    // and changing the role compares against the raw value.
                    it.Tag = Convert.ToString(m["rol"]); _lista.Items.Add(it);
                }
            }
            catch (Exception e) { _err.Text = e.Message; }
        }

        /// <summary>
        /// Returns the first column, the email, of the selected row, or null when nothing is
        /// selected; callers treat null as the cue to show a hint.
        /// </summary>
        private string Elegido()
        {
            return _lista.SelectedItems.Count == 0 ? null : _lista.SelectedItems[0].Text;
        }

        private void Agregar()
        {
            _err.Text = "";
            string correo = _correo.Text.Trim().ToLowerInvariant();
            // The email is required here, unlike in the company form, and is lower-cased before
            // the check and before sending.
            if (!Regex.IsMatch(correo, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) { _err.Text = T.L("Escribe un correo valido.", "Enter a valid email."); _correo.Focus(); return; }
            try { Api.AgregarMiembro(_org, correo, _rol.SelectedIndex == 1 ? "admin" : "tecnico"); _correo.Text = ""; Cargar(); }
            catch (Exception e) { _err.Text = e.Message.Contains("23505") || e.Message.Contains("duplicate") ? T.L("Ya es miembro.", "Already a member.") : e.Message; }
        }

        private void CambiarRol()
        {
            _err.Text = "";
            string correo = Elegido(); if (correo == null) { _err.Text = T.L("Elige a alguien de la lista.", "Pick someone from the list."); return; }
            // Toggles between the two roles: admin becomes technician and anything else becomes
            // admin, so a single button handles both directions.
            string nuevo = (string)_lista.SelectedItems[0].Tag == "admin" ? "tecnico" : "admin";
            try { Api.CambiarRolMiembro(_org, correo, nuevo); Cargar(); } catch (Exception e) { _err.Text = e.Message; }
        }

        private void Quitar()
        {
            _err.Text = "";
            string correo = Elegido();
            if (correo == null) { _err.Text = T.L("Elige a alguien de la lista.", "Pick someone from the list."); return; }
            // Any answer other than Yes cancels before the API is called.
            if (Dialogos.Aviso(this, T.L("Quitar a ", "Remove ") + correo + T.L(" de la empresa? Dejara de ver sus equipos y se le cae el tunel.", " from the company? They'll stop seeing its devices and lose the tunnel."), "RMTCTRL",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, null) != DialogResult.Yes) return;
            try { Api.QuitarMiembro(_org, correo); Cargar(); } catch (Exception e) { _err.Text = e.Message; }
        }
    }
}
