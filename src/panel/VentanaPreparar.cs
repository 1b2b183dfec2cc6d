using System.Windows.Forms;

namespace ElvaVex
{
    // "Preparar esta PC". (Por escribir: [tunnel])
    internal class VentanaPreparar : Form
    {
    }
}
