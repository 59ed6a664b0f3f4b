/*
 * Lo que comparten RustDesk, AnyDesk, Vnc y el motor para tratar con otros programas: ejecutar uno
 * y recoger lo que escribe, arrancarlo sin esperarlo, saber si ya corre y si algo escucha en un
 * puerto local.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace AccesoSSH;

/// <summary>Ayudas para los programas externos.</summary>
public static class Programa
{
    /// <summary>Ejecuta el programa y devuelve su salida sin espacios a los lados; "" si tarda más de 15 s.</summary>
    public static string Ejecutar(string ruta, string argumentos)
    {
        using var p = Process.Start(new ProcessStartInfo(ruta, argumentos)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        })!;
        var salida = p.StandardOutput.ReadToEndAsync();
        return salida.Wait(TimeSpan.FromSeconds(15)) ? salida.Result.Trim() : "";
    }

    /// <summary>Arranca el programa y no lo espera.</summary>
    public static void Arrancar(string ruta, string argumentos) =>
        Process.Start(new ProcessStartInfo(ruta, argumentos) { UseShellExecute = false })?.Dispose();

    /// <summary>Si hay algún proceso con el nombre de ese programa.</summary>
    public static bool EnMarcha(string ruta) =>
        Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ruta)).Length > 0;

    /// <summary>Si algo escucha en ese puerto TCP de este equipo.</summary>
    public static bool Escucha(int puerto) =>
        IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == puerto);
}
