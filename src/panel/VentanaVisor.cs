using System.Windows.Forms;

namespace ElvaVex
{
    // El visor en vivo de un equipo por su agente. (Por escribir: [agent])
    internal class VentanaVisor : Form
    {
        public VentanaVisor(Caja caja, string ip, int puerto, string token) { }
    }
}
