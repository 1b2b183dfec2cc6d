namespace ElvaVex
{
    // Donde esta WireGuard y como se llama el tunel. (Por escribir: [tunnel])
    internal static class Tunel
    {
        public static bool Listo { get { throw new System.NotImplementedException(); } }
    }
}
