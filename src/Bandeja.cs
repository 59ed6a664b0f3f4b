/*
 * Windows esconde los iconos nuevos de la bandeja en el desbordamiento. El del agente debe estar a
 * la vista, así que se marca como promovido en HKCU\Control Panel\NotifyIconSettings, y se repite
 * por si Windows lo vuelve a esconder.
 */
using Microsoft.Win32;

namespace AccesoSSH;

/// <summary>Mantiene a la vista el icono de bandeja de este programa.</summary>
public static class Bandeja
{
    /// <summary>En segundo plano, cada 30 s, hasta que se cancela ct.</summary>
    public static void MostrarSiempreConReintentos(Action<string> log, CancellationToken ct) =>
        Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { Promover(log); } catch { }
                try { await Task.Delay(TimeSpan.FromSeconds(30), ct); } catch { return; }
            }
        });

    private static void Promover(Action<string> log)
    {
        using var iconos = Registry.CurrentUser.OpenSubKey(@"Control Panel\NotifyIconSettings");
        if (iconos == null) return;
        foreach (var nombre in iconos.GetSubKeyNames())
        {
            using var icono = iconos.OpenSubKey(nombre, true);
            if (icono == null ||
                !string.Equals(icono.GetValue("ExecutablePath") as string, Environment.ProcessPath, StringComparison.OrdinalIgnoreCase) ||
                icono.GetValue("IsPromoted") is 1) continue;
            icono.SetValue("IsPromoted", 1, RegistryValueKind.DWord);
            log("Icono de la bandeja puesto a la vista.");
        }
    }
}
