using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ElvaVex
{
    // =====================================
    // Lo que esta PC le pide al agente del dispositivo por el tunel.
    //
    // Protocolo del agente (la app RMTCTRL en el equipo, sin root), todo aqui:
    //   GET http://ip:puerto<ruta>  con la cabecera  X-Token: <token>
    //   (puerto y token salen del reporte: "visor": "puerto:token").
    //   Sin token o con otro: 401 y un texto que dice por que.
    //   /pantalla                        -> la pantalla en PNG o JPEG, en pixeles del equipo
    //   /toque?x=&y=                     -> un toque
    //   /deslizar?x1=&y1=&x2=&y2=&ms=    -> un deslizamiento
    //   /tecla?k=atras|inicio|recientes|enter|borrar|suprimir|tab|arriba|abajo|izquierda|derecha
    //   /texto?t=                        -> texto escrito (UTF-8, en la url)
    //   /adb?on=1&min=30  |  /adb?on=0   -> abre ADB por red esos minutos | lo cierra
    //   /actualizar?ya=1                 -> "abierto..." si ya muestra el aviso de Android
    // =====================================
    internal static partial class Local
    {
        public const int PuertoAdb = 5555;
        const string CabeceraToken = "X-Token";

        // Resultado de la prueba de ADB por ip. Lazy: si dos repintados preguntan a la vez,
        // los dos esperan la misma y unica prueba TCP.
        static readonly ConcurrentDictionary<string, Lazy<bool>> _adb = new ConcurrentDictionary<string, Lazy<bool>>();

        // Un intento corto de conexion TCP (1,5 s).
        public static bool Alcanzable(string ip, int puerto)
        {
            if (string.IsNullOrEmpty(ip) || puerto <= 0) return false;
            try
            {
                using (var tcp = new TcpClient())
                {
                    IAsyncResult r = tcp.BeginConnect(ip, puerto, null, null);
                    if (!r.AsyncWaitHandle.WaitOne(1500)) return false;
                    tcp.EndConnect(r);
                    return tcp.Connected;
                }
            }
            catch { return false; }
        }

        // Mira si ip:5555 acepta conexion; lo recordado se devuelve sin volver a preguntar.
        public static bool ProbarAdbAbierto(string ip)
        {
            if (string.IsNullOrEmpty(ip)) return false;
            return _adb.GetOrAdd(ip, k => new Lazy<bool>(() => Alcanzable(k, PuertoAdb))).Value;
        }

        // null: aun no se probo (o la prueba sigue en curso).
        public static bool? AdbAbiertoEnMemoria(string ip)
        {
            Lazy<bool> l;
            if (string.IsNullOrEmpty(ip) || !_adb.TryGetValue(ip, out l) || !l.IsValueCreated) return null;
            return l.Value;
        }

        public static void OlvidarAdb(string ip)
        {
            if (!string.IsNullOrEmpty(ip)) _adb.TryRemove(ip, out _);
        }

        // Pide una ruta al agente. ok: contesto 200, y se devuelve su texto; si no, el motivo para mostrar.
        public static string PedirAlAgente(string ip, int puerto, string token, string ruta, out bool ok)
        {
            string error;
            byte[] r = AlAgente(ip, puerto, token, ruta, 10000, out error);
            ok = r != null;
            return ok ? Encoding.UTF8.GetString(r).Trim() : error;
        }

        // Lo mismo en bytes (el visor pide aqui la pantalla y manda toques y teclas).
        // null si no contesto bien; 'error' dice por que, listo para mostrar.
        internal static byte[] AlAgente(string ip, int puerto, string token, string ruta, int milisegundos, out string error)
        {
            error = null;
            string donde = ip + ":" + puerto;
            try
            {
                var req = (HttpWebRequest)WebRequest.Create("http://" + donde + ruta);
                req.Method = "GET";
                req.Proxy = null;                      // el tunel no pasa por el proxy del sistema
                req.KeepAlive = false;
                req.Timeout = milisegundos;
                req.ReadWriteTimeout = milisegundos;
                req.Headers[CabeceraToken] = token ?? "";
                using (var resp = (HttpWebResponse)req.GetResponse())
                    return Leer(resp);
            }
            catch (WebException ex)
            {
                var resp = ex.Response as HttpWebResponse;
                if (resp == null)
                {
                    error = T.L("El agente no responde en ", "The agent doesn't respond at ") + donde
                        + T.L(" (tunel de la caja o el tuyo apagado, o la app cerrada).", " (box tunnel or yours is off, or the app is closed).");
                    return null;
                }
                using (resp)
                {
                    int codigo = (int)resp.StatusCode;
                    string texto = "";
                    try { texto = Encoding.UTF8.GetString(Leer(resp)).Trim(); } catch { }
                    if (texto.Length > 300) texto = texto.Substring(0, 300);
                    error = (codigo == 401 || codigo == 403
                        ? T.L("El agente rechazo el token", "The agent refused the token")
                        : T.L("El agente contesto con error", "The agent answered with an error"))
                        + " (HTTP " + codigo + ")" + (texto.Length > 0 ? ": " + texto : "");
                }
            }
            catch (Exception ex)
            {
                error = T.L("No se pudo hablar con el agente: ", "Couldn't talk to the agent: ") + ex.Message;
            }
            return null;
        }

        static byte[] Leer(HttpWebResponse resp)
        {
            using (Stream s = resp.GetResponseStream())
            using (var ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
