namespace ElvaVex
{
    // =====================================
    // T
    // El texto en el idioma elegido (Config.Idioma: "es" o "en")
    // =====================================
    internal static class T
    {
        public static bool En { get { return Config.Idioma == "en"; } }

        public static string L(string es, string en) { return En ? en : es; }
    }
}
