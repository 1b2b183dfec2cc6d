using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace ElvaVex
{
    // Lo que corre en esta PC contra un dispositivo: ADB y scrcpy. (Por escribir: [adb])
    internal static partial class Local
    {
        public class Resultado { public int Codigo; public string Salida = ""; }

        public static string RutaAdb() { throw new NotImplementedException(); }
        public static string CarpetaScrcpy() { throw new NotImplementedException(); }
        public static string DescargarScrcpy() { throw new NotImplementedException(); }
        public static string ConectarCaja(string ip) { throw new NotImplementedException(); }
        public static void LanzarScrcpy(string ip, string titulo) { throw new NotImplementedException(); }
        public static void LanzarScrcpyConRespaldo(string ip, string titulo, Action<string> motivo) { throw new NotImplementedException(); }
        // Corre un programa escondido, con tiempo maximo; Salida es lo que escribio (salida y errores), recortado.
        public static Resultado Correr(string exe, string args, int segundos)
        {
            var r = new Resultado();
            try
            {
                var psi = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                };
                using (Process p = Process.Start(psi))
                {
                    Task<string> salida = p.StandardOutput.ReadToEndAsync(), errores = p.StandardError.ReadToEndAsync();
                    if (!p.WaitForExit(segundos * 1000))
                    {
                        try { p.Kill(); } catch { }
                        r.Codigo = -1;
                    }
                    else r.Codigo = p.ExitCode;
                    Task.WaitAll(new Task[] { salida, errores }, 2000);
                    r.Salida = ((salida.IsCompleted ? salida.Result : "") + (errores.IsCompleted ? errores.Result : "")).Trim();
                    if (r.Codigo == -1 && r.Salida.Length == 0) r.Salida = T.L("No contesto a tiempo.", "Timed out.");
                }
            }
            catch (Exception ex) { r.Codigo = -1; r.Salida = ex.Message; }
            return r;
        }
        public static void Consola(string titulo, string comando) { throw new NotImplementedException(); }
        public static string Apps(string adb, string ip) { throw new NotImplementedException(); }
        public static string Info(string adb, string ip) { throw new NotImplementedException(); }
        public static string[] ListaPaquetes(string adb, string ip) { throw new NotImplementedException(); }
        public static string AbrirApp(string adb, string ip, string paquete) { throw new NotImplementedException(); }
        public static string Desinstalar(string adb, string ip, string paquete) { throw new NotImplementedException(); }
        public static string VelocidadInternet(string adb, string ip) { throw new NotImplementedException(); }
        public static Resultado ArreglarReloj(string adb, string ip) { throw new NotImplementedException(); }
        public static string ZonaActual(string adb, string ip) { throw new NotImplementedException(); }
        public static bool ZonaValida(string zona) { throw new NotImplementedException(); }
        public static Resultado PonerZona(string adb, string ip, string zona) { throw new NotImplementedException(); }
        public static bool Captura(string adb, string ip, string png) { throw new NotImplementedException(); }
        public static Resultado TerminarMigracion(string adb, string ip) { throw new NotImplementedException(); }
        public static string MigrarPaquete(string adb, string ip, string apk) { throw new NotImplementedException(); }
        public static string AutorizarApp(string adb, string ip, string paquete) { throw new NotImplementedException(); }
    }
}
