using System;

namespace ElvaVex
{
    // Lo que esta PC le pide al agente del dispositivo por el tunel. (Por escribir: [agent])
    internal static partial class Local
    {
        public static bool Alcanzable(string ip, int puerto) { throw new NotImplementedException(); }
        public static bool ProbarAdbAbierto(string ip) { throw new NotImplementedException(); }
        public static bool? AdbAbiertoEnMemoria(string ip) { throw new NotImplementedException(); }
        public static void OlvidarAdb(string ip) { throw new NotImplementedException(); }
        public static string PedirAlAgente(string ip, int puerto, string token, string ruta, out bool ok) { throw new NotImplementedException(); }
    }
}
