/*
 * El servidor VNC, para las peticiones CONECTAR|vnc del agente: basta con que algo escuche en el
 * puerto del ajuste puerto_vnc.
 */
namespace AccesoSSH;

/// <summary>Deja el servidor VNC escuchando.</summary>
public static class Vnc
{
    /// <summary>True si algo escucha en el puerto VNC, arrancando antes el servidor si hace falta.</summary>
    public static bool Preparar(Action<string> log)
    {
        var puerto = int.Parse(Ajustes.Leer("puerto_vnc", "5900"));
        if (Programa.Escucha(puerto)) return true;

        var ruta = Ajustes.Leer("vnc", @"C:\Program Files\TightVNC\tvnserver.exe");
        if (!File.Exists(ruta))
        {
            log($"No hay servidor VNC escuchando en el puerto {puerto} ni instalado ({ruta}).");
            return false;
        }
        Programa.Arrancar(ruta, "-run");
        // Se le dan unos segundos para abrir el puerto.
        for (int i = 0; i < 20; i++)
        {
            Thread.Sleep(500);
            if (Programa.Escucha(puerto))
            {
                log("Servidor VNC arrancado.");
                return true;
            }
        }
        log($"El servidor VNC no escucha en el puerto {puerto}.");
        return false;
    }
}
