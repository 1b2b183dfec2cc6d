using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace ElvaVex
{
    // =====================================
    // Config
    // Los ajustes de esta PC: un archivo clave=valor en la carpeta del programa.
    // Se leen al arrancar y se escriben con Guardar().
    // =====================================
    internal static class Config
    {
        // %APPDATA%\RMTCTRL: aqui viven config.txt, sesion.dat y la .conf del tunel.
        public static readonly string Carpeta = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RMTCTRL");
        private static readonly string Archivo = Path.Combine(Carpeta, "config.txt");

        public static string Panel = "https://backend.example";   // direccion del panel
        public static string TunelConf = "";        // ruta de la .conf de WireGuard
        public static bool NoOfrecerTunel;          // no volver a ofrecer preparar el acceso
        public static string UltimaCaja = "";       // id de la ultima caja elegida
        public static string PaginaInstalar = "";   // url de la pagina de instalar
        public static string Scrcpy = "";           // carpeta de scrcpy (trae adb)
        public static string Idioma = "es";
        public static bool TemaOscuro;              // se aplica al volver a abrir
        public static int Perfil = 1;               // calidad de scrcpy: 0 rapido, 1 normal, 2 nitido

        static Config()
        {
            Directory.CreateDirectory(Carpeta);
            Leer();
        }

        public static void Leer()
        {
            if (!File.Exists(Archivo)) return;
            var d = new Dictionary<string, string>();
            foreach (string linea in File.ReadAllLines(Archivo))
            {
                int i = linea.IndexOf('=');
                if (i > 0) d[linea.Substring(0, i).Trim()] = linea.Substring(i + 1).Trim();
            }
            string v; int n;
            if (d.TryGetValue("Panel", out v) && v.Length > 0) Panel = v;
            if (d.TryGetValue("TunelConf", out v)) TunelConf = v;
            if (d.TryGetValue("NoOfrecerTunel", out v)) NoOfrecerTunel = v == "1";
            if (d.TryGetValue("UltimaCaja", out v)) UltimaCaja = v;
            if (d.TryGetValue("PaginaInstalar", out v)) PaginaInstalar = v;
            if (d.TryGetValue("Scrcpy", out v)) Scrcpy = v;
            if (d.TryGetValue("Idioma", out v) && (v == "es" || v == "en")) Idioma = v;
            if (d.TryGetValue("TemaOscuro", out v)) TemaOscuro = v == "1";
            if (d.TryGetValue("Perfil", out v) && int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 0 && n <= 2) Perfil = n;
        }

        public static void Guardar()
        {
            File.WriteAllLines(Archivo, new[]
            {
                "Panel=" + Panel,
                "TunelConf=" + TunelConf,
                "NoOfrecerTunel=" + (NoOfrecerTunel ? "1" : "0"),
                "UltimaCaja=" + UltimaCaja,
                "PaginaInstalar=" + PaginaInstalar,
                "Scrcpy=" + Scrcpy,
                "Idioma=" + Idioma,
                "TemaOscuro=" + (TemaOscuro ? "1" : "0"),
                "Perfil=" + Perfil.ToString(CultureInfo.InvariantCulture),
            });
        }
    }
}
