namespace AccesoSSH;

/// <summary>El estado del acceso que muestra la ventana principal.</summary>
public enum EstadoAcceso
{
    Preparando,
    Disponible,
    SinAcceso,
    Baja,
}
