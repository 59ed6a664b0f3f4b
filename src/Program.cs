/*
 * El arranque. Sin argumentos abre la ventana principal; con --inicio (el autoarranque y el
 * relanzamiento tras actualizar) la abre escondida en la bandeja; con --agente abre la ventana
 * del agente. Antes limpia el .old de la actualización anterior y, al acabar, relanza el
 * programa si una actualización o un reinicio lo han pedido.
 */
using System.Windows.Forms;

namespace AccesoSSH;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Actualizador.LimpiarRestos();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Contains("--agente")) Application.Run(new AgenteForm());
        else Application.Run(new FormPrincipal(args.Contains("--inicio")));
        Actualizador.LanzarSiToca();
    }
}
