/*
 * Covers idle reporting, screen lock state and the tray icon. The agent runs as a separate mono
 * process with --agente and a library path of its own, and the test acts as the service on the
 * pipe. In-process, the engine is run once to confirm that only pantalla is sent. Pantalla's
 * session handler is called directly, and the Run-style registry keys under NotifyIconSettings are
 * checked for IsPromoted.
 */
using System.Diagnostics;
using System.IO.Pipes;
using AccesoSSH;
using Microsoft.Win32;
using Xunit;

/// <summary>Los avisos de inactividad y el icono de la bandeja.</summary>
public class InactividadTests : ConCarpeta
{
    /// <summary>
    /// Four levels up from the build output. For example, from tests/bin/Debug/net8.0/ it reaches
    /// the folder above tests and then goes into stubs.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

    /// <summary>Arranca el agente en su propio proceso, con user32 y la prueba como servicio.</summary>
    private static Process Agente()
    {
        // Runs the assembly that holds Motor under mono in agent mode.
        var inicio = new ProcessStartInfo("mono", $"\"{typeof(Motor).Assembly.Location}\" --agente") { UseShellExecute = false };
        // Only the child process gets this library path, so only it resolves user32 from the stubs
        // folder, while the test process does not.
        inicio.EnvironmentVariables["LD_LIBRARY_PATH"] = Stubs;
        return Process.Start(inicio)!;
    }

    [Fact]
    public void El_agente_manda_INACTIVO_al_conectar_con_user32()
    {
        using var servicio = new NamedPipeServerStream("AccesoSSH", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var agente = Agente();
        try
        {
            // The 30 seconds cover mono starting the agent.
            Assert.True(servicio.WaitForConnectionAsync().Wait(30000));
            var linea = new StreamReader(servicio).ReadLineAsync();
            Assert.True(linea.Wait(10000));
            // The first line must look like AVISO|INACTIVO|12|activa|0, with digits in both
            // numeric fields.
            Assert.Matches(@"^AVISO\|INACTIVO\|\d+\|activa\|\d+$", linea.Result);
        }
        finally { agente.Kill(); }
    }

    [Fact]
    public void Sin_user32_no_hay_inactividad_y_el_motor_manda_solo_la_pantalla()
    {
        // In this process InactividadLocal gives -1, and /estado then carries no inactivo field.
        Assert.Equal(-1, Motor.InactividadLocal());
        using var altanix = new AltanixFalso();
        Ajustes.Guardar("servidor", altanix.Url);
        using var cts = new CancellationTokenSource();
        var motor = new Motor();
        // Cambiado cancels the token, so the loop stops after its first round, and the Wait caps
        // that at 20 seconds.
        motor.Cambiado += cts.Cancel;
        motor.EjecutarAsync(cts.Token).Wait(20000);
        var estado = altanix.Ultima("/estado");
        Assert.Equal("activa", estado["pantalla"]);
        Assert.False(estado.ContainsKey("inactivo"));
    }

    [Fact]
    public void Bloquear_y_desbloquear_cambian_la_pantalla_y_lo_avisan()
    {
        var avisos = 0;
        Action alCambiar = () => avisos++;
        // Pantalla.Cambiada is static, so the handler is removed in finally to keep it from
        // counting in other tests.
        Pantalla.Cambiada += alCambiar;
        try
        {
            // The handler is called directly with lock and unlock arguments, with no real session
            // switch.
            Pantalla.AlCambiarSesion(null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));
            // Locking resets the seconds in that state to 0.
            Assert.Equal(("bloqueada", 0), (Pantalla.Estado, Pantalla.SegundosEnEstado));
            Pantalla.AlCambiarSesion(null, new SessionSwitchEventArgs(SessionSwitchReason.SessionLock));
            Pantalla.AlCambiarSesion(null, new SessionSwitchEventArgs(SessionSwitchReason.SessionUnlock));
            Assert.Equal("activa", Pantalla.Estado);
            // Three calls give two notices, because the second lock changes nothing and raises no
            // Cambiada.
            Assert.Equal(2, avisos);
        }
        finally { Pantalla.Cambiada -= alCambiar; }
    }

    [Fact]
    public void El_agente_pone_a_la_vista_su_icono_de_la_bandeja()
    {
        const string Iconos = @"Control Panel\NotifyIconSettings";
        // One entry points at the program's own assembly and one at another program, and only the
        // first may get IsPromoted.
        using (var propio = Registry.CurrentUser.CreateSubKey(Iconos + @"\prueba-propio"))
            propio.SetValue("ExecutablePath", typeof(Motor).Assembly.Location);
        using (var ajeno = Registry.CurrentUser.CreateSubKey(Iconos + @"\prueba-ajeno"))
            ajeno.SetValue("ExecutablePath", "/otro/programa.exe");
        using var agente = Agente();
        try
        {
            Esperar(() => File.Exists(Path.Combine(Dir, "agente.log")) && File.ReadAllText(Path.Combine(Dir, "agente.log")).Contains("Icono de la bandeja puesto a la vista."), 30);
            // Mono guarda su registro en disco unos segundos después: se lee de nuevo hasta verlo.
            object? Promovido(string icono) { using var clave = Registry.CurrentUser.OpenSubKey(Iconos + @"\" + icono)!; return clave.GetValue("IsPromoted"); }
            Esperar(() => Equals(Promovido("prueba-propio"), 1));
            Assert.Null(Promovido("prueba-ajeno"));
        }
        finally
        {
            agente.Kill();
            // The test keys are removed even when an assertion fails.
            Registry.CurrentUser.DeleteSubKeyTree(Iconos + @"\prueba-propio");
            Registry.CurrentUser.DeleteSubKeyTree(Iconos + @"\prueba-ajeno");
        }
    }
}
