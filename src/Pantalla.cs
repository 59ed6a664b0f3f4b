/*
 * Si la sesión del usuario está bloqueada o activa, y desde cuándo. Lo mandan el agente y el
 * motor junto con la inactividad.
 */
using Microsoft.Win32;

namespace AccesoSSH;

/// <summary>El estado de la pantalla de la sesión: "activa" o "bloqueada".</summary>
public static class Pantalla
{
    private static bool _vigilando;
    private static DateTime _desde = DateTime.Now;

    public static string Estado { get; private set; } = "activa";

    public static int SegundosEnEstado => (int)(DateTime.Now - _desde).TotalSeconds;

    /// <summary>Cada vez que cambia Estado.</summary>
    public static event Action? Cambiada;

    /// <summary>Empieza a seguir los bloqueos de la sesión; las llamadas siguientes no hacen nada.</summary>
    public static void Vigilar()
    {
        if (_vigilando) return;
        _vigilando = true;
        _desde = DateTime.Now;
        SystemEvents.SessionSwitch += AlCambiarSesion;
    }

    internal static void AlCambiarSesion(object? s, SessionSwitchEventArgs e)
    {
        var estado = e.Reason switch
        {
            SessionSwitchReason.SessionLock => "bloqueada",
            SessionSwitchReason.SessionUnlock => "activa",
            _ => Estado,
        };
        if (estado == Estado) return;
        Estado = estado;
        _desde = DateTime.Now;
        Cambiada?.Invoke();
    }
}
