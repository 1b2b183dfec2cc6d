using System;
using System.Collections.Generic;
using System.Globalization;

namespace ElvaVex
{
    // =====================================
    // Caja
    // Una fila de la tabla cajas: un dispositivo del cliente.
    // Lo que el agente reporta (diagnostico) se reparte en sus miembros.
    // =====================================
    internal class Caja
    {
        // El paquete del agente nuevo: cualquier otro es el viejo y se ofrece migrar.
        public const string PaqueteNuevo = "com.cyderix.rmtctrl";
        // El agente reporta cada 15 min como mucho: pasado esto, sin senal.
        public const int MinutosEnLinea = 20;

        public string Id = "", IdSoporte = "", Cliente = "", NombreDispositivo = "", Ubicacion = "",
            MerchantId = "", MerchantNombre = "", Contacto = "", Telefono = "", Correo = "", Notas = "",
            Estado = "", OrgId = "", IpTunel = "", IpPublica = "", Modelo = "", Chip = "", Android = "",
            Hardware = "", Tipo = "", Via = "", Origen = "", InstaladorTxt = "", VersionAgente = "",
            Paquete = "", Actualiza = "", VisorToken = "",
            GeoCiudad = "", GeoRegion = "", GeoPais = "", GeoProveedor = "",
            AntCiudad = "", AntRegion = "", AntPais = "", AntProveedor = "";
        public DateTime? UltimoContacto, GeoCambio;
        public bool? Raiz;
        public bool Autorizada;
        public int VisorPuerto;
        public Dictionary<string, object> Diagnostico = new Dictionary<string, object>();

        public string Titulo
        {
            get { return NombreDispositivo != "" ? NombreDispositivo : Cliente != "" ? Cliente : IdSoporte; }
        }

        public int MinutosDesdeContacto
        {
            get { return UltimoContacto == null ? int.MaxValue : (int)(DateTime.Now - UltimoContacto.Value).TotalMinutes; }
        }

        public bool EnLinea { get { return UltimoContacto != null && MinutosDesdeContacto < MinutosEnLinea; } }
        public bool TieneAgente { get { return VersionAgente != ""; } }
        public bool PaqueteViejo { get { return Paquete != "" && Paquete != PaqueteNuevo; } }

        public static Caja De(Dictionary<string, object> fila)
        {
            Func<string, string> s = k => fila.ContainsKey(k) && fila[k] != null ? Convert.ToString(fila[k], CultureInfo.InvariantCulture) : "";
            var c = new Caja
            {
                Id = s("id"), IdSoporte = s("id_soporte"), Cliente = s("cliente"), NombreDispositivo = s("nombre_dispositivo"),
                Ubicacion = s("ubicacion"), MerchantId = s("merchant_id"), MerchantNombre = s("merchant_nombre"),
                Contacto = s("contacto"), Telefono = s("telefono"), Correo = s("correo"), Notas = s("notas"),
                Estado = s("estado"), OrgId = s("org_id"), IpTunel = s("ip_tunel"), IpPublica = s("ip_publica"),
                Modelo = s("modelo"), Chip = s("chip"), Android = s("android"), VersionAgente = s("version_agente"),
                GeoCiudad = s("geo_ciudad"), GeoRegion = s("geo_region"), GeoPais = s("geo_pais"), GeoProveedor = s("geo_proveedor"),
                AntCiudad = s("ant_ciudad"), AntRegion = s("ant_region"), AntPais = s("ant_pais"), AntProveedor = s("ant_proveedor"),
                UltimoContacto = Fecha(s("ultimo_contacto")), GeoCambio = Fecha(s("geo_cambio")),
            };
            var d = fila.ContainsKey("diagnostico") ? fila["diagnostico"] as Dictionary<string, object> : null;
            if (d == null) return c;
            c.Diagnostico = d;
            Func<string, string> r = k => d.ContainsKey(k) && d[k] != null ? Convert.ToString(d[k], CultureInfo.InvariantCulture) : "";
            c.Via = r("via"); c.Tipo = r("tipo"); c.Paquete = r("paquete"); c.Origen = r("canal");
            c.InstaladorTxt = r("instalador"); c.Actualiza = r("actualiza"); c.Hardware = r("hardware");
            if (d.ContainsKey("root") && d["root"] is bool) c.Raiz = (bool)d["root"];
            c.Autorizada = d.ContainsKey("ajustes") && d["ajustes"] is bool && (bool)d["ajustes"];
            // visor: "puerto:token"
            string visor = r("visor");
            int i = visor.IndexOf(':'), puerto;
            if (i > 0 && int.TryParse(visor.Substring(0, i), out puerto)) { c.VisorPuerto = puerto; c.VisorToken = visor.Substring(i + 1); }
            return c;
        }

        static DateTime? Fecha(string v)
        {
            DateTime f;
            if (v.Length == 0 || !DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out f)) return null;
            return f.ToLocalTime();
        }

        // "hace 5 min", "hace 3 h", "hace 2 dias"; sin fecha, "nunca".
        public static string HaceCuanto(DateTime? cuando)
        {
            if (cuando == null) return T.L("nunca", "never");
            TimeSpan t = DateTime.Now - cuando.Value;
            if (t.TotalMinutes < 1) return T.L("ahora", "just now");
            if (t.TotalMinutes < 60) return T.L("hace ", "") + (int)t.TotalMinutes + T.L(" min", " min ago");
            if (t.TotalHours < 24) return T.L("hace ", "") + (int)t.TotalHours + T.L(" h", " h ago");
            int dias = (int)t.TotalDays;
            return T.L("hace ", "") + dias + (dias == 1 ? T.L(" dia", " day ago") : T.L(" dias", " days ago"));
        }

        public static string TipoTxt(string tipo)
        {
            switch (tipo ?? "")
            {
                case "tvbox": return "TV box";
                case "terminal": return T.L("Terminal", "Terminal");
                case "tablet": return "Tablet";
                case "telefono": return T.L("Telefono", "Phone");
                case "": return "";
                default: return tipo;
            }
        }

        public static string OrigenTxt(string origen)
        {
            switch (origen ?? "")
            {
                case "play": return "Google Play";
                case "directo": return T.L("APK directo", "Direct APK");
                default: return origen ?? "";
            }
        }

        public static string Lugar(string ciudad, string region, string pais)
        {
            var partes = new List<string>();
            foreach (string p in new[] { ciudad, region, pais }) if (!string.IsNullOrEmpty(p)) partes.Add(p);
            return string.Join(", ", partes.ToArray());
        }
    }
}
