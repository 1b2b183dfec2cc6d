using System;
using System.IO;

namespace ElvaVex
{
    // =====================================
    // Tunel
    // Donde esta WireGuard para Windows (wireguard.exe y wg.exe) y como se llama el tunel.
    // WireGuard nombra el tunel (y su servicio "WireGuardTunnel$nombre") como su .conf.
    // =====================================
    internal static class Tunel
    {
        // El nombre del tunel de RMTCTRL: la .conf que escribe PrepararAcceso es rmtctrl.conf.
        public const string NombreBase = "rmtctrl";

        // El nombre del tunel de la .conf guardada (sin .conf guardada: el de siempre).
        public static string Nombre
        {
            get
            {
                return string.IsNullOrEmpty(Config.TunelConf) ? NombreBase
                    : Path.GetFileNameWithoutExtension(Config.TunelConf);
            }
        }

        // Donde PrepararAcceso escribe la .conf: en la carpeta del programa.
        public static string RutaConf { get { return Path.Combine(Config.Carpeta, NombreBase + ".conf"); } }

        // wireguard.exe: en %ProgramFiles%\WireGuard (lo pone su instalador), si no en el PATH. null = no esta.
        public static string WireGuard
        {
            get
            {
                foreach (string pf in new[] { Environment.GetEnvironmentVariable("ProgramW6432"), Environment.GetEnvironmentVariable("ProgramFiles") })
                {
                    string r = Existe(pf, Path.Combine("WireGuard", "wireguard.exe"));
                    if (r != null) return r;
                }
                return EnPath("wireguard.exe");
            }
        }

        // wg.exe: junto a wireguard.exe, si no en el PATH. null = no esta.
        public static string Wg
        {
            get
            {
                string wireguard = WireGuard;
                return (wireguard != null ? Existe(Path.GetDirectoryName(wireguard), "wg.exe") : null) ?? EnPath("wg.exe");
            }
        }

        // WireGuard instalado: estan los dos.
        public static bool Listo { get { return WireGuard != null && Wg != null; } }

        public static string EnPath(string exe)
        {
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                string r = Existe(dir.Trim().Trim('"'), exe);
                if (r != null) return r;
            }
            return null;
        }

        static string Existe(string dir, string archivo)
        {
            if (string.IsNullOrEmpty(dir)) return null;
            try
            {
                string r = Path.Combine(dir, archivo);
                return File.Exists(r) ? Path.GetFullPath(r) : null;
            }
            catch { return null; }   // una entrada del PATH con caracteres invalidos
        }
    }
}
