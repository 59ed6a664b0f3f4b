/*
 * La entrada de autoarranque de la ventana principal, en HKCU\...\Run. El motor la pone al
 * arrancar; al cerrar el acceso se quita, salvo que el usuario quiera iniciar siempre.
 */
using Microsoft.Win32;

namespace AccesoSSH;

/// <summary>El inicio con Windows.</summary>
public static class Autoarranque
{
    private const string Clave = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Valor = "AccesoSSH";

    /// <summary>El ajuste inicio_siempre: se inicia con Windows aunque se cierre el acceso.</summary>
    public static bool Permanente
    {
        get => Ajustes.Leer("inicio_siempre", "no") == "si";
        set => Ajustes.Guardar("inicio_siempre", value ? "si" : "no");
    }

    public static void Activar()
    {
        using var run = Registry.CurrentUser.CreateSubKey(Clave);
        run.SetValue(Valor, $"\"{Environment.ProcessPath}\" --inicio");
    }

    /// <summary>Cerrado a propósito: no vuelve a arrancar hasta que se abra otra vez.</summary>
    public static void AlSalirLimpio()
    {
        if (Permanente) return;
        using var run = Registry.CurrentUser.OpenSubKey(Clave, true);
        run?.DeleteValue(Valor, false);
    }
}
