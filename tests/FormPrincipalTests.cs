/*
 * Opens FormPrincipal on its own UI thread against AltanixFalso and a loopback TcpListener whose
 * port is saved as puerto_ssh. /estado returns at most one queued order per call. The tests check
 * the shown id, machine name and state, and that a user close keeps the window while the "cerrar"
 * order disposes it.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using AccesoSSH;
using Xunit;

/// <summary>La ventana principal con su motor, contra un Altanix y un sshd de la prueba.</summary>
public class FormPrincipalTests : ConCarpeta
{
    private readonly AltanixFalso _altanix = new();
    /// <summary>
    /// Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
    /// </summary>
    private readonly TcpListener _sshd = new(IPAddress.Loopback, 0);
    private readonly Queue<string> _ordenes = new();
    private readonly FormPrincipal _ventana;

    public FormPrincipalTests()
    {
        _sshd.Start();
        Ajustes.Guardar("servidor", _altanix.Url);
        Ajustes.Guardar("puerto_ssh", ((IPEndPoint)_sshd.LocalEndpoint).Port.ToString());
        // Orders are dequeued inside the listener's task, one per /estado request.
        _altanix.Responder = (ruta, _) => ruta switch
        {
            "/registro" => (200, "id=111\n"),
            "/estado" => (200, _ordenes.Count > 0 ? "orden=" + _ordenes.Dequeue() + "\n" : ""),
            _ => (200, ""),
        };
        _ventana = EnVentana(() => new FormPrincipal());
    }

    public override void Dispose()
    {
        // Cerrar sets _cerrandoDeVerdad by reflection before Close, because a plain Close leaves
        // the window open, as the second test shows.
        Cerrar(_ventana);
        _sshd.Stop();
        _altanix.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// Reads run through Invoke on the window's thread.
    /// </summary>
    private T Leer<T>(Func<T> que) => (T)_ventana.Invoke(que);

    private string Estado => Leer(() => Controles(_ventana).OfType<Label>().First(l => l.Text.StartsWith("Estado:")).Text);

    [Fact]
    public void Muestra_el_id_y_el_estado_del_motor()
    {
        Esperar(() => Estado == "Estado:  Acceso disponible");
        Assert.Contains(Controles(_ventana), c => c is Label && Leer(() => c.Text) == "111");
        Assert.Contains(Controles(_ventana), c => c is Label && Leer(() => c.Text).StartsWith("Equipo: " + Environment.MachineName));
    }

    [Fact]
    public void Cerrarla_como_usuario_no_la_cierra_y_la_orden_cerrar_si()
    {
        Esperar(() => Estado == "Estado:  Acceso disponible");
        // Cerrar como usuario no cierra: el acceso sigue disponible.
        _ventana.Invoke(new Action(_ventana.Close));
        // The half-second wait gives a close time to happen before the window is checked as still
        // alive.
        Thread.Sleep(500);
        Assert.False(_ventana.IsDisposed);

        _ordenes.Enqueue("cerrar");
        // Up to 20 seconds are allowed, since the order arrives only when the engine next polls
        // /estado.
        Esperar(() => _ventana.IsDisposed, 20);
    }
}
