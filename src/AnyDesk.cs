/*
 * AnyDesk, para las peticiones CONECTAR|anydesk del agente. Tiene su propia ventana de aceptar,
 * así que basta con que esté en marcha y dé su identificador.
 */
namespace AccesoSSH;

/// <summary>Prepara AnyDesk para una conexión de Altanix.</summary>
public static class AnyDesk
{
    /// <summary>Lo arranca si no corre y devuelve su identificador; "" si no está o no lo da.</summary>
    public static void Preparar(Action<string> log, out string id)
    {
        id = "";
        var ruta = Ajustes.Leer("anydesk", @"C:\Program Files (x86)\AnyDesk\AnyDesk.exe");
        if (!File.Exists(ruta))
        {
            log($"AnyDesk no está instalado ({ruta}).");
            return;
        }
        if (!Programa.EnMarcha(ruta)) Programa.Arrancar(ruta, "");
        id = Programa.Ejecutar(ruta, "--get-id");
        log(id == "" ? "AnyDesk no ha dado su identificador." : $"AnyDesk preparado (id {id}).");
    }
}
