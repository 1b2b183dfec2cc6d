using System;
using System.Windows.Forms;

namespace ElvaVex
{
    // =====================================
    // Program
    // El arranque (los ajustes se leen al primer uso de Config): la sesion anterior, la entrada si hace falta y la ventana principal.
    // =====================================
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Api.CargarSesion();
            if (!Api.HaySesion)
                using (var entrar = new VentanaEntrar())
                    if (entrar.ShowDialog() != DialogResult.OK) return;
            Application.Run(new VentanaPrincipal());
        }
    }
}
