/*
 * RustDesk, el escritorio remoto por defecto de las peticiones CONECTAR del agente. El programa se
 * toma de la ruta del ajuste rustdesk; la precarga lo deja en la bandeja para que conectar sea
 * rápido.
 */
namespace AccesoSSH;

/// <summary>Prepara RustDesk para una conexión de Altanix.</summary>
public static class RustDesk
{
    private static string Ruta => Ajustes.Leer("rustdesk", @"C:\Program Files\RustDesk\rustdesk.exe");

    /// <summary>Solo con precarga_rustdesk=si en los ajustes.</summary>
    public static bool PrecargaActiva => Ajustes.Leer("precarga_rustdesk", "no") == "si";

    /// <summary>Arranca RustDesk en la bandeja si está instalado y no está ya en marcha.</summary>
    public static void Precargar(Action<string> log)
    {
        var ruta = Ruta;
        if (!File.Exists(ruta) || Programa.EnMarcha(ruta)) return;
        Programa.Arrancar(ruta, "--tray");
        log("RustDesk precargado en la bandeja.");
    }

    /// <summary>
    /// Apunta RustDesk al servidor de Altanix si se da uno y devuelve su identificador. Sin
    /// identificador, motivo dice por qué.
    /// </summary>
    public static void Preparar(string host, Action<string> log, out string id, out string motivo)
    {
        id = "";
        motivo = "";
        var ruta = Ruta;
        if (!File.Exists(ruta))
        {
            motivo = "RustDesk no está instalado";
            log($"{motivo} ({ruta}).");
            return;
        }
        if (host != "") Programa.Ejecutar(ruta, "--option custom-rendezvous-server " + host);
        id = Programa.Ejecutar(ruta, "--get-id");
        if (id == "")
        {
            motivo = "RustDesk no ha dado su identificador";
            log(motivo + ".");
        }
        else log($"RustDesk preparado (id {id}).");
    }
}
