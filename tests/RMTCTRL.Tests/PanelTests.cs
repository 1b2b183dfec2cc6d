/*
 * Tests the Api client against the test panel, signing in through Comun.Entrar as one of three
 * seeded accounts so that row visibility and permissions follow that account's role. Many tests
 * switch accounts part-way to check that an action allowed for one role is refused for another.
 * Rows a test creates are recorded as REST routes in _borrar and deleted in Dispose after signing
 * in as superadmin. Rest reaches Api's private REST call by reflection for those deletes and for
 * raw requests. Expected values such as ELD-0001, the two org ids and the pending codes come from
 * the panel's seed data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;

namespace ElvaVex
{
    // El panel a traves de Api, como lo llama el programa, contra el suplente
    // (stubs/panel con semilla.sql). Las pruebas que cambian algo crean sus propias filas
    // y las borran al terminar (Dispose), para no cambiarle la semilla a otras pruebas.
    public class PanelTests : IDisposable
    {
        /// <summary>
        /// Ids of the two seeded organisations: the technician belongs only to ELD, and NOR is the
        /// one it must not see.
        /// </summary>
        const string ELD = "e1d00000-0000-4000-8000-000000000001", NOR = "e1d00000-0000-4000-8000-000000000002";

        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one; Spanish is set
        /// because the assertions match Spanish panel messages.
        /// </summary>
        public PanelTests()
        {
            Config.Panel = Environment.GetEnvironmentVariable("RMTCTRL_PANEL") ?? Comun.Panel;
            Config.Idioma = "es";
        }

        /// <summary>
        /// Each entry is a full route with an id or key filter, e.g.
        /// /rest/v1/cajas?id=eq.&lt;id&gt;, added right after the row is created.
        /// </summary>
        readonly List<string> _borrar = new List<string>();   // rutas REST a borrar como superadmin

        /// <summary>
        /// Signs in as superadmin only when something must be removed, then deletes each route with
        /// return=minimal; a delete that throws is ignored and the remaining routes are still
        /// tried.
        /// </summary>
        public void Dispose()
        {
            if (_borrar.Count == 0) return;
            Super();
            foreach (string r in _borrar) try { Rest("DELETE", r, null, "return=minimal"); } catch { }
        }

        // La llamada REST privada de Api, para lo que el programa no llama.
        static string Rest(string metodo, string ruta, object cuerpo, string prefer)
        {
            // Invokes the private static Api.Rest; the TargetInvocationException wrapper is
            // removed so callers see the panel's own message, which ErroresDelPanel checks starts
            // with 404.
            try { return (string)typeof(Api).GetMethod("Rest", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { metodo, ruta, cuerpo, prefer }); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>
        /// Each helper signs in and reloads the context, replacing whichever account was active
        /// before.
        /// </summary>
        static void Super() { Comun.Entrar("super@rmtctrl.test", "Super2026!"); }
        static void Admin() { Comun.Entrar("admin@rmtctrl.test", "Admin2026!"); }
        static void Tecnico() { Comun.Entrar("tecnico@rmtctrl.test", "Tecnico2026!"); }
        /// <summary>
        /// Appends the first 8 hex digits of a new GUID, e.g. Unico("Prueba") gives
        /// "Prueba-3f9a1c2b", so names differ between runs.
        /// </summary>
        static string Unico(string p) { return p + "-" + Guid.NewGuid().ToString("N").Substring(0, 8); }
        /// <summary>
        /// Null stays null; any other value goes through Convert.ToString, so a numeric 1 reads as
        /// "1".
        /// </summary>
        static string S(Dictionary<string, object> f, string k) { return f[k] == null ? null : Convert.ToString(f[k]); }

        static Dictionary<string, object> Leer(string id)
        {
            // Returns null once the row is gone, which BorrarCaja relies on, and throws if the
            // filter matched more than one row.
            return Api.Lista("/rest/v1/cajas?select=*&id=eq." + id).SingleOrDefault();
        }

        // Una caja de prueba nueva en la org dada (o sin org), con los campos extra.
        string NuevaCaja(string org, params object[] campos)
        {
            // The extra fields come first; cliente and org_id are then set, overriding any value
            // given for them in campos.
            var f = D(campos);
            f["cliente"] = Unico("Prueba"); f["org_id"] = org;
            // The route is registered only after the insert returns the id, so a failed insert
            // leaves nothing to delete.
            string id = S(Api.InsertarUno("cajas", f), "id");
            _borrar.Add("/rest/v1/cajas?id=eq." + id);
            return id;
        }

        /// <summary>
        /// Asserts that the action throws any exception and returns it, so its Message can be
        /// checked.
        /// </summary>
        static Exception Falla(Action a) { return Assert.ThrowsAny<Exception>(a); }
        static Dictionary<string, object> D(params object[] kv) { return BaseTests.Fila(kv); }

        [Fact]
        public void ListaCajasYCodigosPendientes()
        {
            Tecnico();
            var cajas = Api.Lista("/rest/v1/cajas?select=*&order=cliente");
            var c1 = cajas.Single(c => S(c, "id_soporte") == "ELD-0001");
            Assert.Equal("127.0.0.2", S(c1, "ip_tunel"));
            Assert.Equal("Farmacia Sol", S(c1, "cliente"));
            Assert.Equal("com.elvavex.agente", S((Dictionary<string, object>)c1["diagnostico"], "paquete"));
            Assert.True(DateTime.Parse(S(c1, "ultimo_contacto")) < DateTime.Now);
            // The seed includes one expired code and one used code; only codes that are neither
            // should be listed.
            var cods = Api.CodigosPendientes().Select(c => S(c, "codigo")).ToList();
            Assert.Contains("ELD4K7QX", cods);
            Assert.DoesNotContain("VNC9Z2WQ", cods);   // vencido
            Assert.DoesNotContain("USD5H8RT", cods);   // usado
        }

        [Fact]
        public void GenerarCodigoTomaLaOrgDelTecnicoYVenceEn24h()
        {
            Tecnico();
            // The insert sends no org_id, code or expiry; the test expects the panel to fill in
            // the technician's org, a 6–8 character code and the expiry.
            var r = Api.InsertarUno("codigos_instalacion", D("cliente", Unico("Cliente"), "notas", null));
            _borrar.Add("/rest/v1/codigos_instalacion?codigo=eq." + S(r, "codigo"));
            Assert.Matches("^[A-Z0-9]{6,8}$", S(r, "codigo"));
            Assert.Equal(ELD, S(r, "org_id"));
            double horas = (DateTime.Parse(S(r, "expira")) - DateTime.Now).TotalHours;
            // A window from 23.5 to 24.1 hours leaves slack for the time taken by the insert and
            // the parse.
            Assert.InRange(horas, 23.5, 24.1);
            Assert.Contains(Api.CodigosPendientes(), c => S(c, "codigo") == S(r, "codigo"));
        }

        [Fact]
        public void CancelarCodigo()
        {
            Tecnico();
            // Not added to _borrar because the test deletes the code itself.
            string cod = S(Api.InsertarUno("codigos_instalacion", D("cliente", Unico("Cancelar"))), "codigo");
            Api.BorrarCodigo(cod);
            Assert.DoesNotContain(Api.CodigosPendientes(), c => S(c, "codigo") == cod);
        }

        [Fact]
        public void ActivarPendienteDaIpDeSuRedYSinOrgPideOrganizacion()
        {
            Super();
            string id = NuevaCaja(ELD);
            // A box with a null org, used to check that activation requires an organisation.
            string sinOrg = NuevaCaja(null);
            Assert.Equal("pendiente", S(Leer(id), "estado"));
            Assert.Null(Leer(id)["ip_tunel"]);
            Api.ActualizarCaja(id, D("estado", "activa"));
            // Activation should assign an address in ELD's network 10.8.1.x, matching ELD's red
            // value of 1 seen in ContextoDeCadaUsuario.
            Assert.StartsWith("10.8.1.", S(Leer(id), "ip_tunel"));
            var e = Falla(() => Api.ActualizarCaja(sinOrg, D("estado", "activa")));
            Assert.Contains("Asigna una organizacion", e.Message);
            // The refused activation must leave the box pending.
            Assert.Equal("pendiente", S(Leer(sinOrg), "estado"));
        }

        [Fact]
        public void EditarEstadoYMoverDeOrgCambiaIdEIp()
        {
            Super();
            // Created already active, so it has a support id and a tunnel IP from the start.
            string id = NuevaCaja(ELD, "estado", "activa");
            var antes = Leer(id);
            Assert.Matches("^ELD-[0-9]{4}$", S(antes, "id_soporte"));
            Assert.StartsWith("10.8.1.", S(antes, "ip_tunel"));
            Api.ActualizarCaja(id, D("estado", "mantenimiento"));
            Assert.Equal("mantenimiento", S(Leer(id), "estado"));
            // Moving the box to NOR should renumber both fields: ELD-nnnn becomes NOR-nnnn and
            // 10.8.1.x becomes 10.8.2.x, NOR having red 2.
            Api.ActualizarCaja(id, D("org_id", NOR));
            var despues = Leer(id);
            Assert.Matches("^NOR-[0-9]{4}$", S(despues, "id_soporte"));
            Assert.StartsWith("10.8.2.", S(despues, "ip_tunel"));
        }

        [Fact]
        public void BorrarCaja()
        {
            Tecnico();
            string id = NuevaCaja(ELD);
            Api.BorrarCaja(id);
            Assert.Null(Leer(id));
        }

        [Fact]
        public void AnotarSesionYLeerla()
        {
            Tecnico();
            string txt = Unico("Cambie el papel"), id = NuevaCaja(ELD);
            Api.Insertar("sesiones", D("caja_id", id, "tecnico", Api.Correo, "descripcion", txt));
            // Sorted newest first, so rs[0] is the entry just written.
            var rs = Api.Lista("/rest/v1/sesiones?select=*&caja_id=eq." + id + "&order=fecha.desc&limit=6");
            Assert.Equal(txt, S(rs[0], "descripcion"));
            Assert.Equal("tecnico@rmtctrl.test", S(rs[0], "tecnico"));
        }

        [Fact]
        public void LimpiarCambioDeUbicacion()
        {
            Tecnico();
            // geo_cambio is written as an ISO 8601 UTC timestamp using the "o" format; clearing it
            // must leave geo_ciudad unchanged.
            string id = NuevaCaja(ELD, "geo_cambio", DateTime.UtcNow.ToString("o"), "geo_ciudad", "Maracay");
            Assert.NotNull(Leer(id)["geo_cambio"]);
            Api.ActualizarCaja(id, D("geo_cambio", null));
            Assert.Null(Leer(id)["geo_cambio"]);
            Assert.Equal("Maracay", S(Leer(id), "geo_ciudad"));
        }

        [Fact]
        public void PublicarAgenteSoloElSuperadmin()
        {
            Super();
            // apk_code ends at 7, the value checked after the refusals below; apk_url and
            // apk_sha256 are queued for deletion.
            Api.EscribirConfig("apk_url", "http://127.0.0.1/rmtctrl.apk");
            Api.EscribirConfig("apk_sha256", "");
            Api.EscribirConfig("apk_code", "8");
            Assert.Equal("8", Api.LeerConfig("apk_code"));
            Assert.Equal("http://127.0.0.1/rmtctrl.apk", Api.LeerConfig("apk_url"));
            Api.EscribirConfig("apk_code", "7");
            _borrar.Add("/rest/v1/rmtctrl_config?clave=eq.apk_url");
            _borrar.Add("/rest/v1/rmtctrl_config?clave=eq.apk_sha256");
            Tecnico();
            // A technician must be refused both changing an existing key and creating a new one.
            Assert.Contains("solo el superadmin", Falla(() => Api.EscribirConfig("apk_code", "99")).Message);
            Assert.Contains("solo el superadmin", Falla(() => Api.EscribirConfig(Unico("nueva"), "x")).Message);
            // The refused writes must leave apk_code at 7.
            Assert.Equal("7", Api.LeerConfig("apk_code"));
        }

        [Fact]
        public void CrearOrganizacionConSuAdmin()
        {
            Super();
            // The prefix is "T" plus six uppercase hex digits, e.g. "T3F9A1C"; the admin email is
            // made unique the same way.
            string pre = "T" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant(), jefe = Unico("jefe") + "@rmtctrl.test";
            Api.CrearOrganizacion(Unico("Org"), pre, jefe);
            // The context is reloaded so that Api.Orgs includes the new org.
            Assert.True(Api.CargarContexto());
            var o = Api.Orgs.Single(x => x.Prefijo == pre);
            _borrar.Add("/rest/v1/organizaciones?id=eq." + o.Id);
            // The seed orgs hold red 1 and 2, so a new org is expected to get a network number
            // from 3 to 254.
            Assert.InRange(o.Red, 3, 254);
            var ms = Api.Lista("/rest/v1/miembros?select=correo,rol&org_id=eq." + o.Id + "&order=correo");
            Assert.Equal("admin", S(ms.Single(m => S(m, "correo") == jefe), "rol"));
            Tecnico();
            // "X"+pre differs from the prefix just created, so the refusal must come from the
            // technician's role.
            Assert.StartsWith("Sin permiso", Falla(() => Api.CrearOrganizacion(Unico("Org"), "X" + pre, "")).Message);
        }

        [Fact]
        public void EquipoAgregarCambiarRolQuitarYTecnicoNoPuede()
        {
            Admin();
            // The same listing route is reused for every check below, filtered to ELD and sorted
            // by correo.
            string c = Unico("nuevo") + "@rmtctrl.test", ruta = "/rest/v1/miembros?select=correo,rol&org_id=eq." + ELD + "&order=correo";
            Api.AgregarMiembro(ELD, c, "tecnico");
            Assert.Equal("tecnico", S(Api.Lista(ruta).Single(m => S(m, "correo") == c), "rol"));
            Api.CambiarRolMiembro(ELD, c, "admin");
            Assert.Equal("admin", S(Api.Lista(ruta).Single(m => S(m, "correo") == c), "rol"));
            Tecnico();
            Assert.Contains(Api.Lista(ruta), m => S(m, "correo") == c);   // el tecnico ve su equipo
            // Each of these three calls must throw for a technician; the message is not checked.
            Falla(() => Api.CambiarRolMiembro(ELD, c, "tecnico"));
            Falla(() => Api.QuitarMiembro(ELD, c));
            Falla(() => Api.AgregarMiembro(ELD, Unico("otro") + "@rmtctrl.test", "tecnico"));
            Admin();
            // Removing the member as admin is also the cleanup, so nothing goes into _borrar.
            Api.QuitarMiembro(ELD, c);
            Assert.DoesNotContain(Api.Lista(ruta), m => S(m, "correo") == c);
        }

        [Fact]
        public void ContextoDeCadaUsuario()
        {
            Tecnico();
            Assert.False(Api.Superadmin);
            var o = Api.Orgs.Single();
            // Compares id, prefix, name, role and network number in one assertion.
            Assert.Equal(new object[] { ELD, "ELD", "El Delio", "tecnico", 1 }, new object[] { o.Id, o.Prefijo, o.Nombre, o.Rol, o.Red });
            // The org's /24 comes first, then a single /32 address, joined by a comma and a space.
            Assert.Equal("10.8.1.0/24, 10.8.0.1/32", Api.RedTecnico());
            Super();
            Assert.True(Api.Superadmin);
            Assert.Contains(Api.Orgs, x => x.Prefijo == "NOR" && x.Rol == "admin" && x.Red == 2);
            // The superadmin is listed as admin in every org.
            Assert.All(Api.Orgs, x => Assert.Equal("admin", x.Rol));
        }

        [Fact]
        public void PeerDelTecnicoRecibeSuIpYNoCambia()
        {
            Tecnico();
            // A random public key string, so each run registers a new one.
            var p = Api.GuardarMiPeer("pub-" + Guid.NewGuid().ToString("N"), "PC-PRUEBA");
            Assert.Matches(@"^10\.8\.255\.([2-9]|[1-9][0-9]|1[0-9][0-9]|2[0-4][0-9]|25[0-4])$", S(p, "ip_tunel"));
            // Saving again with another key must keep the IP and replace wg_pub.
            var p2 = Api.GuardarMiPeer("pub-otra", "PC-PRUEBA");
            Assert.Equal(S(p, "ip_tunel"), S(p2, "ip_tunel"));
            Assert.Equal("pub-otra", S(Api.MiPeer(), "wg_pub"));
            Admin();   // el peer de otro no se ve ni se borra
            Assert.Empty(Api.Lista("/rest/v1/peers_tecnicos?select=*&correo=eq.tecnico@rmtctrl.test"));
            // return=representation makes the response list the deleted rows, so "[]" shows that
            // the admin's delete matched nothing.
            Assert.Equal("[]", Rest("DELETE", "/rest/v1/peers_tecnicos?correo=eq.tecnico@rmtctrl.test", null, "return=representation").Trim());
            Tecnico();   // cada uno borra el suyo: la semilla queda sin peers
            Rest("DELETE", "/rest/v1/peers_tecnicos?correo=eq.tecnico@rmtctrl.test", null, "return=minimal");
            Assert.Null(Api.MiPeer());
        }

        [Fact]
        public void LlaveAdbSinRepetidosYSoloDeSusOrgs()
        {
            Super();   // en una org nueva: la cuenta empieza en 0
            // The prefix is "K" plus six hex digits; the key text embeds it so it is unique per
            // run, and llave+"2" is a second, distinct key.
            string pre = "K" + Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant(), llave = "QAAAA" + pre + " tecnico@pc";
            Api.CrearOrganizacion(Unico("Llaves"), pre, "admin@rmtctrl.test");
            Api.CargarContexto();
            string org = Api.Orgs.Single(x => x.Prefijo == pre).Id;
            _borrar.Add("/rest/v1/organizaciones?id=eq." + org);
            Admin();
            // The return value is the org's key count: adding the same key twice stays at 1, and a
            // different key makes 2.
            Assert.Equal(1, Api.AgregarLlaveAdb(org, llave));
            Assert.Equal(1, Api.AgregarLlaveAdb(org, llave));
            Assert.Equal(2, Api.AgregarLlaveAdb(org, llave + "2"));
            Tecnico();
            // The technician is not a member of the new org, so adding a key there must fail.
            Falla(() => Api.AgregarLlaveAdb(org, llave));
        }

        [Fact]
        public void ErroresDelPanel()
        {
            // Signs out first, so the bad password is tried without a session.
            Api.Salir();
            Assert.StartsWith("Correo o contrasena incorrectos", Falla(() => Api.Entrar("tecnico@rmtctrl.test", "mala")).Message);
            Tecnico();
            // A missing RPC and a missing table both produce a message that starts with the HTTP
            // status.
            Assert.StartsWith("404", Falla(() => Rest("POST", "/rest/v1/rpc/no_existe", D(), null)).Message);
            Assert.StartsWith("404", Falla(() => Api.Lista("/rest/v1/no_existe?select=*")).Message);
            Admin();
            // The technician is already in ELD, so adding it again is a duplicate.
            string dup = Falla(() => Api.AgregarMiembro(ELD, "tecnico@rmtctrl.test", "tecnico")).Message;
            Assert.Contains("409", dup);   // la ventana reconoce el duplicado por "23505" o "duplicate"
            Assert.True(dup.Contains("23505") || dup.Contains("duplicate"), dup);
        }

        [Fact]
        public void TecnicoNoVeOtrasOrganizaciones()
        {
            Tecnico();
            // The panel filters rows: a technician sees only ELD boxes, and NOR's org and members
            // come back as empty lists, not errors.
            var cajas = Api.Lista("/rest/v1/cajas?select=id_soporte,org_id");
            Assert.NotEmpty(cajas);
            Assert.All(cajas, c => Assert.Equal(ELD, S(c, "org_id")));
            Assert.Empty(Api.Lista("/rest/v1/organizaciones?select=id&id=eq." + NOR));
            Assert.Empty(Api.Lista("/rest/v1/miembros?select=correo&org_id=eq." + NOR));
            Super();
            // The superadmin sees every box, including NOR's and boxes with no org.
            var todas = Api.Lista("/rest/v1/cajas?select=id_soporte,org_id");
            Assert.Contains(todas, c => S(c, "id_soporte") == "NOR-0001");
            Assert.Contains(todas, c => c["org_id"] == null);
        }
    }
}
