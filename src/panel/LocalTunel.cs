using System;

namespace ElvaVex
{
    // El tunel de WireGuard de esta PC. (Por escribir: [tunnel])
    internal static partial class Local
    {
        public static bool TunelArriba() { throw new NotImplementedException(); }
        public static bool TunelDesconectar() { throw new NotImplementedException(); }
        public static string TunelConectarMotivo() { throw new NotImplementedException(); }
        public static string PrepararAcceso(Action<string> paso) { throw new NotImplementedException(); }
    }
}
