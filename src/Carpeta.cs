/*
 * La carpeta de datos que comparten los procesos del programa: los ajustes, el registro del
 * agente, la descarga de las actualizaciones y el marcador que hace que el agente se muestre.
 */
namespace AccesoSSH;

/// <summary>
/// La carpeta de datos: la que diga ACCESOSSH_CARPETA (pruebas) o la común de aplicaciones.
/// </summary>
public static class Carpeta
{
    private const string Variable = "ACCESOSSH_CARPETA";

    /// <summary>Se crea al leerla si aún no existe.</summary>
    public static string Ruta
    {
        get
        {
            var ruta = EsPruebas
                ? Environment.GetEnvironmentVariable(Variable)!
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AccesoSSH");
            Directory.CreateDirectory(ruta);
            return ruta;
        }
    }

    /// <summary>Pruebas y ensayos usan su propia carpeta y no tocan el autoarranque.</summary>
    public static bool EsPruebas => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(Variable));

    public static string Actualizacion => Path.Combine(Ruta, "actualizacion");

    /// <summary>Quien quiera ver la ventana del agente al arrancar crea este archivo.</summary>
    public static string ArchivoMostrarAgente => Path.Combine(Ruta, "mostrar-agente");
}
