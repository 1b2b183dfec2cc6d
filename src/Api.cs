using System;
using System.Net;
using System.Text;
using System.IO;
using System.Globalization;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Security.Cryptography;

// =====================================
// Api.cs
// Conversa con el panel
// =====================================

namespace ElvaVex
{
    /// <summary>
    /// Sesion y llamadas al panel. Son SOLO estaticos por eso: RMTCTRL tiene una
    /// sola sesion a la vez, y no hay razon para manejar dos.
    /// El que entra es un TECNICO (correo + clave).
    /// </summary>
    internal static class Api
    {
        // Una organizacion del tecnico, tal como la entrega contexto():
        // la red 10.8 que le toca y si administra o solo ve.
        public class Org
        {
            public string Id; public string Nombre; public string Prefijo;
            public string Rol;   // "admin" o "tecnico"
            public int Red;      // el X de 10.8.X.0/24
        }

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer
        {
            // El maximo por defecto se quedaba corto apenas la tabla crecia.
            MaxJsonLength = int.MaxValue
        };

        // La sesion se guarda en un archivo propio: el correo y el refresh token cifrado.
        private static readonly string ArchivoSesion = Path.Combine(Config.Carpeta, "sesion.dat");

        private static string _token;
        private static string _refresh;
        private static DateTime _expira = DateTime.MinValue;
        private static string _correo = "";

        // Las organizaciones del tecnico: se toman del panel con CargarContexto()
        // y se quedan aca mientras la sesion viva.
        public static List<Org> Orgs = new List<Org>();
        public static bool Superadmin;
        // True si el panel contesto contexto(). False = panel viejo (sin la RPC).
        public static bool ConOrgs;

        public static string RedTecnico()
        {
            if (!ConOrgs) return null;     // panel viejo: no hay redes que dar
            if (Superadmin) return "10.8.0.0/16";   // el admin CON TODAS las redes
            if (Orgs.Count == 0) return null;       // sin orgs: no tocar nada
            List<string> redes = new List<string>();
            foreach (Org o in Orgs) redes.Add("10.8." + o.Red + ".0/24");
            // La legacy 10.8.0.1/32 se agrega solo si ninguna org usa la red 0.
            if (!Orgs.Exists(o => o.Red == 0)) redes.Add("10.8.0.1/32");
            return string.Join(", ", redes.ToArray());
        }

        // =================================================================
        // Sesion
        // =================================================================
        public static string Correo { get { return _correo; } }
        public static bool HaySesion { get { return _token != null && DateTime.Now < _expira; } }

        /// <summary>Entra por correo y clave. Lanza con un mensaje claro si no anda.</summary>
        public static void Entrar(string correo, string clave)
        {
            Dictionary<string, object> r = PostAuth("grant_type=password", new Dictionary<string, string>
            {
                { "email", correo },
                { "password", clave }
            });
            TomarRespuesta(r);
        }

        private static void TomarRespuesta(Dictionary<string, object> r)
        {
            _token = Convert.ToString(r["access_token"]);
            _refresh = Convert.ToString(r["refresh_token"]);
            // Se renueva un minuto antes del vencimiento real, por la deriva de los relojes.
            _expira = DateTime.Now.AddSeconds(Convert.ToInt32(r["expires_in"]) - 60);

            var usuario = r.ContainsKey("user") ? r["user"] as Dictionary<string, object> : null;
            if (usuario != null && usuario.ContainsKey("email")) _correo = Convert.ToString(usuario["email"]);
            GuardarSesion();
        }

        /// <summary>Al iniciar la app: recupera la sesion anterior y renueva el token.</summary>
        public static void CargarSesion()
        {
            try
            {
                if (!File.Exists(ArchivoSesion)) return;
                var d = Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(ArchivoSesion));
                _correo = d["correo"];
                // El refresh token se guarda cifrado para el usuario de Windows (DPAPI).
                byte[] cifrado = Convert.FromBase64String(d["refresh"]);
                _refresh = Encoding.UTF8.GetString(
                    ProtectedData.Unprotect(cifrado, null, DataProtectionScope.CurrentUser));
                Renovar();
            }
            catch
            {
                // Sesion vieja o corrupta: se olvida y se vuelve a pedir el correo.
                _refresh = null; _token = null;
            }
        }

        private static void GuardarSesion()
        {
            try
            {
                byte[] cifrado = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(_refresh), null, DataProtectionScope.CurrentUser);
                var d = new Dictionary<string, string> { { "correo", Correo }, { "refresh", Convert.ToBase64String(cifrado) } };
                File.WriteAllText(ArchivoSesion, Json.Serialize(d));
            }
            catch { }
        }

        // El refresh token se gasta en cada uso (llega uno nuevo). Si el panel lo
        // rechaza, la sesion se olvida; sin red se espera sin borrar nada.
        private static bool Renovar()
        {
            if (_refresh == null) return false;
            try
            {
                TomarRespuesta(PostAuth("grant_type=refresh_token",
                    new Dictionary<string, string> { { "refresh_token", _refresh } }));
                return true;
            }
            catch (WebException wex)
            {
                // Sin respuesta (sin red): se espera.
                if (wex.Response == null) return false;
                _refresh = null; _token = null;
                try { File.Delete(ArchivoSesion); } catch { }
                return false;
            }
            catch (Exception ex)
            {
                // Un error de red envuelto (o un error del panel, como un 500 o 503) no prueba que la llave se rechazo: se espera.
                // Lo demas es el rechazo del panel: la llave ya no sirve.
                if (ex.InnerException is WebException) return false;
                _refresh = null; _token = null;
                try { File.Delete(ArchivoSesion); } catch { }
                return false;
            }
        }

        public static void Salir()
        {
            _token = null; _refresh = null; _expira = DateTime.MinValue;
            try { File.Delete(ArchivoSesion); } catch { }
        }

        // =================================================================
        // Tabla: listar / agregar / actualizar / borrar
        // =================================================================
        public static List<Dictionary<string, object>> Lista(string ruta)
        {
            object[] filas = Json.Deserialize<object[]>(Rest("GET", ruta, null, null));
            var salida = new List<Dictionary<string, object>>();
            foreach (object f in filas) salida.Add((Dictionary<string, object>)f);
            return salida;
        }

        /// <summary>Agrega una fila y DEVUELVE la aceptada (con su id nuevo).</summary>
        public static Dictionary<string, object> InsertarUno(string tabla, object fila)
        {
            object[] n = Json.Deserialize<object[]>(
                Rest("POST", "/rest/v1/" + tabla, fila, "return=representation"));
            return n.Length > 0 ? (Dictionary<string, object>)n[0] : null;
        }

        public static void Insertar(string tabla, object fila)
        {
            Rest("POST", "/rest/v1/" + tabla, fila, "return=minimal");
        }

        /// <summary>Lee un valor de rmtctrl_config, o null si no esta.</summary>
        public static string LeerConfig(string clave)
        {
            var f = Lista("/rest/v1/rmtctrl_config?select=valor&clave=eq." + Uri.EscapeDataString(clave));
            return f.Count == 0 ? null : Convert.ToString(f[0]["valor"]);
        }

        /// <summary>
        /// Escribe un valor de rmtctrl_config (UPDATE y, si no toco ninguna fila,
        /// INSERT). La escritura es SOLO del superadmin: si tampoco el alta
        /// devuelve filas, se avisa que no hay permiso.
        /// </summary>
        public static void EscribirConfig(string clave, string valor)
        {
            string r = Rest("PATCH", "/rest/v1/rmtctrl_config?clave=eq." + Uri.EscapeDataString(clave),
                new Dictionary<string, object> { { "valor", valor } }, "return=representation");
            if ((r ?? "").Trim() != "[]") return;           // era una clave existente: listo

            // 0 filas: la clave no estaba, o no hay permiso: se intenta el alta.
            try {
                r = Rest("POST", "/rest/v1/rmtctrl_config?on_conflict=clave",
                    new Dictionary<string, object> { { "clave", clave }, { "valor", valor } },
                    "resolution=merge-duplicates,return=representation");
            } catch (Exception ex) { if (ex is WebException || ex.InnerException is WebException) throw; r = "[]"; }   // el panel lo rechaza: de eso se avisa abajo (sin red o con un error del panel, ese error)
            if ((r ?? "").Trim() == "[]")
                throw new Exception(T.L("No tienes permiso para cambiar ", "You don't have permission to change ") + clave + T.L(" (solo el superadmin).", " (superadmin only)."));
        }

        /// <summary>
        /// Escribe campos de una caja. Si el panel no toca ninguna fila (ya no
        /// existe o no hay permiso), el PATCH vuelve [] y eso es un error claro.
        /// </summary>
        public static void ActualizarCaja(string id, Dictionary<string, object> campos)
        {
            string r = Rest("PATCH", "/rest/v1/cajas?id=eq." + Uri.EscapeDataString(id), campos, "return=representation");
            if ((r ?? "").Trim() == "[]")
                throw new Exception(T.L("No se guardo: el dispositivo ya no existe o no tienes permiso sobre el.", "Not saved: the device no longer exists or you don't have permission over it."));
        }

        /// <summary>
        /// Contexto del tecnico: si es superadmin y sus organizaciones con su red.
        /// Un 404 = panel viejo sin la RPC: se sigue como antes y devuelve true.
        /// Cualquier otro error => false, sin tocar lo que habia.
        /// </summary>
        public static bool CargarContexto()
        {
            try
            {
                Dictionary<string, object> d = Json.Deserialize<Dictionary<string, object>>(
                    Rest("POST", "/rest/v1/rpc/contexto", new Dictionary<string, object>(), null));
                if (d == null) return false;
                var nuevas = new List<Org>();
                var lista = d.ContainsKey("orgs") ? d["orgs"] as System.Collections.IEnumerable : null;
                if (lista != null) foreach (object o in lista)
                {
                    var f = (Dictionary<string, object>)o;
                    nuevas.Add(new Org
                    {
                        Id = Convert.ToString(f["id"]),
                        Nombre = Convert.ToString(f["nombre"]),
                        Prefijo = Convert.ToString(f["prefijo"]),
                        Rol = f.ContainsKey("rol") && f["rol"] != null ? Convert.ToString(f["rol"]) : "tecnico",
                        Red = Convert.ToInt32(f["red"])
                    });
                }
                Orgs = nuevas;
                Superadmin = d.ContainsKey("superadmin") && d["superadmin"] is bool && (bool)d["superadmin"];
                ConOrgs = true;   // el panel contesto
                return true;
            }
            catch (Exception ex)
            {
                if (!ex.Message.StartsWith("404")) return false;   // caido u otro error: se sigue con lo que habia
                Orgs = new List<Org>(); Superadmin = false;   // panel viejo (sin RPC): nada que dar
                ConOrgs = false;
                return true;
            }
        }

        /// <summary>La org de una lista ya cargada, o null.</summary>
        public static Org OrgPorId(string id) { return Orgs.Find(o => o.Id == id); }

        /// <summary>
        /// Un id de org como se lee: el nombre si se lo conoce; "Sin organizacion"
        /// si el id esta vacio; "" si no se lo conoce.
        /// </summary>
        public static string NombreOrg(string id)
        {
            Org o = OrgPorId(id);
            return o != null ? o.Nombre : (string.IsNullOrEmpty(id) ? T.L("Sin organizacion", "No organization") : "");
        }

        // =================================================================
        // Organizaciones / miembros
        // =================================================================

        /// <summary>
        /// Agrega una llave ADB a la org por la RPC. Devuelve el numero que
        /// contesta el panel, o 0 si no es un numero.
        /// </summary>
        public static int AgregarLlaveAdb(string orgId, string llave)
        {
            string r = Rest("POST", "/rest/v1/rpc/agregar_llave_adb", new Dictionary<string, object>
            {
                { "p_org", orgId }, { "p_llave", llave }
            }, null);
            int n; return int.TryParse(r.Trim(), out n) ? n : 0;
        }

        /// <summary>
        /// Da de alta una organizacion por la RPC.
        /// <param name="admin">correo del admin; null = ninguno</param>
        /// </summary>
        public static void CrearOrganizacion(string nombre, string prefijo, string admin)
        {
            Rest("POST", "/rest/v1/rpc/crear_organizacion", new Dictionary<string, object>
            {
                { "p_nombre", nombre }, { "p_prefijo", prefijo }, { "p_admin", admin ?? "" }
            }, null);
        }

        private static string FiltroMiembro(string org, string correo)
        {
            return "/rest/v1/miembros?org_id=eq." + Uri.EscapeDataString(org)
                + "&correo=eq." + Uri.EscapeDataString(correo);
        }

        public static void AgregarMiembro(string org, string correo, string rol)
        {
            Insertar("miembros", new Dictionary<string, object>
            {
                { "org_id", org }, { "correo", correo }, { "rol", rol }
            });
        }

        // Un PATCH/DELETE que vuelve [] no toco nada: no hay permiso.
        private static void Tocado(string r)
        {
            if ((r ?? "").Trim() == "[]")
                throw new Exception(T.L("No tienes permiso para cambiar el equipo de esa empresa.", "You don't have permission to change that company's team."));
        }

        public static void CambiarRolMiembro(string org, string correo, string rol)
        {
            Tocado(Rest("PATCH", FiltroMiembro(org, correo),
                new Dictionary<string, object> { { "rol", rol } }, "return=representation"));
        }

        public static void QuitarMiembro(string org, string correo)
        {
            Tocado(Rest("DELETE", FiltroMiembro(org, correo), null, "return=representation"));
        }

        // =================================================================
        // Cajas, codigos de instalacion y el peer del tecnico
        // =================================================================
        public static void BorrarCaja(string id)
        {
            Rest("DELETE", "/rest/v1/cajas?id=eq." + Uri.EscapeDataString(id), null, "return=minimal");
        }

        /// <summary>Codigos sin usar y sin vencer, los mas nuevos primero.</summary>
        public static List<Dictionary<string, object>> CodigosPendientes()
        {
            string ahora = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            return Lista("/rest/v1/codigos_instalacion?select=*&usado=is.null&expira=gt." + ahora + "&order=creado.desc");
        }

        public static void BorrarCodigo(string codigo)
        {
            Rest("DELETE", "/rest/v1/codigos_instalacion?codigo=eq." + Uri.EscapeDataString(codigo), null, "return=minimal");
        }

        /// <summary>Guarda (o actualiza) el peer de este tecnico y devuelve la fila aceptada.</summary>
        public static Dictionary<string, object> GuardarMiPeer(string wgPub, string pc)
        {
            var fila = new Dictionary<string, object>
            {
                { "correo", Correo }, { "wg_pub", wgPub }, { "pc", pc },
                { "ultimo_visto", DateTime.UtcNow.ToString("o") }
            };
            object[] n = Json.Deserialize<object[]>(Rest("POST", "/rest/v1/peers_tecnicos?on_conflict=correo",
                fila, "resolution=merge-duplicates,return=representation"));
            return n.Length > 0 ? (Dictionary<string, object>)n[0] : null;
        }

        public static Dictionary<string, object> MiPeer()
        {
            var f = Lista("/rest/v1/peers_tecnicos?select=*&correo=eq." + Uri.EscapeDataString(Correo));
            return f.Count > 0 ? f[0] : null;
        }

        // =================================================================
        // HTTP
        // =================================================================
        private static Dictionary<string, object> PostAuth(string grant, object cuerpo)
        {
            HttpWebRequest req = Nueva("POST", Config.Panel + "/auth/v1/token?" + grant);
            Escribir(req, cuerpo);
            return Json.Deserialize<Dictionary<string, object>>(Leer(req));
        }

        private static string Rest(string metodo, string ruta, object cuerpo, string prefer)
        {
            if (DateTime.Now >= _expira && !Renovar())
                throw new Exception(T.L("La sesion vencio. Cierra y vuelve a abrir RMTCTRL.", "Session expired. Close and reopen RMTCTRL."));
            HttpWebRequest req = Nueva(metodo, Config.Panel + ruta);
            req.Headers["Authorization"] = "Bearer " + _token;
            if (prefer != null) req.Headers["Prefer"] = prefer;
            if (cuerpo != null) Escribir(req, cuerpo);
            return Leer(req);
        }

        private static HttpWebRequest Nueva(string metodo, string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = metodo;
            req.ContentType = "application/json; charset=utf-8";
            req.Accept = "application/json";
            req.Timeout = 20000;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.Headers["apikey"] = "SUPABASE_ANON_KEY";
            return req;
        }

        private static void Escribir(HttpWebRequest req, object cuerpo)
        {
            byte[] datos = Encoding.UTF8.GetBytes(Json.Serialize(cuerpo));
            req.ContentLength = datos.Length;
            using (Stream s = req.GetRequestStream())
                s.Write(datos, 0, datos.Length);
        }

        private static string Leer(HttpWebRequest req)
        {
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException wex)
            {
                if (wex.Response == null) throw;   // sin red: pasa tal cual
                string detalle;
                using (var sr = new StreamReader(wex.Response.GetResponseStream(), Encoding.UTF8))
                    detalle = sr.ReadToEnd();
                HttpStatusCode codigo = ((HttpWebResponse)wex.Response).StatusCode;

                // En la entrada, un 400/401/403 es el correo o la clave.
                bool credenciales = req.RequestUri.AbsolutePath.StartsWith("/auth/")
                    && (codigo == HttpStatusCode.BadRequest || codigo == HttpStatusCode.Unauthorized
                        || codigo == HttpStatusCode.Forbidden);
                if (credenciales)
                    throw new Exception(T.L("Correo o contrasena incorrectos, o sin permiso.", "Wrong email or password, or no permission."));
                if (codigo == HttpStatusCode.Unauthorized || codigo == HttpStatusCode.Forbidden)
                    throw new Exception(T.L("Sin permiso para esto (o la sesion vencio). ", "No permission for this (or the session expired). ") + MensajeDe(detalle));
                if (codigo == HttpStatusCode.NotFound)
                    throw new Exception("404: " + MensajeDe(detalle));
                throw new Exception(T.L("El panel contesto ", "The panel replied ") + (int)codigo + ": " + MensajeDe(detalle), wex);
            }
        }

        // El "message" del JSON de error si lo hay; si no, el texto tal cual (recortado).
        private static string MensajeDe(string detalle)
        {
            try
            {
                var d = Json.Deserialize<Dictionary<string, object>>(detalle);
                if (d != null && d.ContainsKey("message") && d["message"] != null)
                    return Recortar(Convert.ToString(d["message"]));
            }
            catch { }
            return Recortar(detalle);
        }

        private static string Recortar(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Length > 200 ? s.Substring(0, 200) : s;
        }
    }
}
