/*
 * Runs AgenteForm on its own STA thread and plays the service end of the "AccesoSSH" pipe. The
 * test writes AVISO and PIDE lines and reads back the agent's AVISO|PERMISO and RESPUESTA lines.
 * It also inspects the form's labels, checkbox and agente.log. The pipe server is created before
 * the form, and the constructor blocks in Conectar until the agent attaches.
 */
using System.IO.Pipes;
using System.Text;
using System.Windows.Forms;
using AccesoSSH;
using Xunit;

/// <summary>La ventana del agente con su canal, y la prueba como servicio al otro lado de la tubería.</summary>
public class AgenteTests : ConCarpeta
{
    /// <summary>
    /// This field is not readonly because the reconnection test replaces it with a new server of
    /// the same name.
    /// </summary>
    private NamedPipeServerStream _servicio = null!;
    private StreamReader _lee = null!;
    private StreamWriter _escribe = null!;
    private readonly AgenteForm _agente;

    public AgenteTests()
    {
        // The single instance allowed under this name means only one agent can attach at a time.
        _servicio = new NamedPipeServerStream("AccesoSSH", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        _agente = EnVentana(() => new AgenteForm());
        Conectar();
    }

    /// <summary>Espera al agente en la tubería del servicio.</summary>
    private void Conectar()
    {
        // Fails after 10 seconds instead of hanging when the agent never connects.
        Assert.True(_servicio.WaitForConnectionAsync().Wait(10000));
        // UTF8Encoding(false) writes no byte-order mark, so the first line the agent reads starts
        // cleanly. AutoFlush sends each WriteLine at once.
        _lee = new StreamReader(_servicio, new UTF8Encoding(false));
        _escribe = new StreamWriter(_servicio, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public override void Dispose()
    {
        // The form is closed first so its channel stops before the pipe end goes away.
        Cerrar(_agente);
        _servicio.Dispose();
        base.Dispose();
    }

    private string? Leer()
    {
        var linea = _lee.ReadLineAsync();
        // Returns null after 40 seconds, so a missing reply fails the comparing assertion instead
        // of blocking the run.
        return linea.Wait(40000) ? linea.Result : null;
    }

    private string Texto<T>(Func<T, bool> cual) where T : Control =>
        (string)_agente.Invoke(new Func<string>(() => Controles(_agente).OfType<T>().First(cual).Text));

    private string Registro => File.ReadAllText(Path.Combine(Dir, "agente.log"));

    [Fact]
    public void Lo_que_manda_el_servicio_se_ve_y_se_anota()
    {
        _escribe.WriteLine("AVISO|ESTADO|Acceso disponible|si|PC1");
        _escribe.WriteLine("AVISO|LOG|línea del servicio");
        // The label puts two spaces after "Estado:". The state text is the field after ESTADO.
        Esperar(() => Texto<Label>(l => l.Text.StartsWith("Estado:")) == "Estado:  Acceso disponible");
        // The last ESTADO field, PC1, is shown in the label with the 18-point font. The "si" field
        // checks the only checkbox.
        Assert.Equal("PC1", Texto<Label>(l => l.Font.Size == 18f));
        Assert.True((bool)_agente.Invoke(new Func<bool>(() => Controles(_agente).OfType<CheckBox>().Single().Checked)));
        Esperar(() => Registro.Contains("línea del servicio"));
        // El permiso que llega del servicio no vuelve como PERMISO: lo siguiente es la respuesta.
        _escribe.WriteLine("PIDE|1|OTRA|cosa");
        // The request number 1 is echoed back. The unknown kind OTRA is answered with
        // RECHAZAR|desconocido.
        Assert.Equal("RESPUESTA|1|RECHAZAR|desconocido", Leer());

        _escribe.WriteLine("AVISO|SALIR|Se desinstala");
        Esperar(() => _agente.IsDisposed);
        Assert.Contains("Se desinstala", Registro);
    }

    [Fact]
    public void Marcar_el_permiso_lo_manda_al_servicio()
    {
        // Both fetching the checkbox and changing it happen on the form's thread.
        var permiso = (CheckBox)_agente.Invoke(new Func<CheckBox>(() => Controles(_agente).OfType<CheckBox>().Single()));
        _agente.Invoke(new Action(() => permiso.Checked = true));
        Assert.Equal("AVISO|PERMISO|si", Leer());
        _agente.Invoke(new Action(() => permiso.Checked = false));
        Assert.Equal("AVISO|PERMISO|no", Leer());
    }

    [Fact]
    public void Rechazar_la_cuenta_atras_rechaza_la_conexion()
    {
        // Permission "no" makes the agent ask through a FormCuentaAtras before answering request
        // 7.
        _escribe.WriteLine("PIDE|7|CONECTAR|rustdesk|no|relay.example");
        FormCuentaAtras? pregunta = null;
        // The assignment inside the condition keeps the countdown form as soon as
        // Application.OpenForms lists it.
        Esperar(() => (pregunta = Application.OpenForms.OfType<FormCuentaAtras>().FirstOrDefault()) != null);
        pregunta!.Invoke(new Action(() => Controles(pregunta).OfType<Button>().Single(b => b.Text == "Rechazar").PerformClick()));
        Assert.Equal("RESPUESTA|7|RECHAZAR|cancelado", Leer());
    }

    [Fact]
    public void Vuelve_a_conectar_cuando_vuelve_el_servicio()
    {
        // Disposing the server end breaks the pipe under the agent.
        _servicio.Dispose();
        Esperar(() => Registro.Contains("Se ha perdido la conexión con el servicio"));
        _servicio = new NamedPipeServerStream("AccesoSSH", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Conectar();
        // Two "Conectado con el servicio" lines are expected: one from the first connection and
        // one from this reconnection.
        Esperar(() => Registro.Split('\n').Count(l => l.Contains("Conectado con el servicio")) == 2);
    }

    [Fact]
    public void Conectar_prepara_el_programa_pedido_y_da_su_id()
    {
        var opciones = Path.Combine(Dir, "opciones");
        // Shell script that answers --get-id with RD-1 and appends any other arguments to the
        // opciones file, so the test can read the options it was run with.
        Ajustes.Guardar("rustdesk", Guion("rustdesk", $"[ \"$1\" = --get-id ] && echo RD-1 || echo \"$@\" >> {opciones}"));
        // AnyDesk's other call just sleeps, so only the id answer matters.
        Ajustes.Guardar("anydesk", Guion("anydesk", "[ \"$1\" = --get-id ] && echo AD-1 || sleep 30"));
        // The script binds this free port with Python. Vnc.Preparar starts it with -run and then
        // polls every 500 ms, up to 20 times, until the port listens.
        var puertoVnc = AltanixFalso.PuertoLibre();
        Ajustes.Guardar("puerto_vnc", puertoVnc.ToString());
        Ajustes.Guardar("vnc", Guion("vnc", $"exec python3 -c \"import socket,time; s=socket.socket(); s.bind(('127.0.0.1',{puertoVnc})); s.listen(); time.sleep(30)\""));

        _escribe.WriteLine("PIDE|1|CONECTAR|rustdesk|si|relay.example");
        Assert.Equal("RESPUESTA|1|ACEPTAR|RD-1", Leer());
        Assert.Contains("--option custom-rendezvous-server relay.example", File.ReadAllText(opciones));
        // AnyDesk tiene su propia ventana de aceptar: sin cuenta atrás aunque no haya permiso.
        _escribe.WriteLine("PIDE|2|CONECTAR|anydesk|no|");
        Assert.Equal("RESPUESTA|2|ACEPTAR|AD-1", Leer());
        Assert.Contains("acepta en la ventana de AnyDesk", Registro);
        _escribe.WriteLine("PIDE|3|CONECTAR|vnc|si|");
        // A VNC acceptance carries no id, only VNC-OK.
        Assert.Equal("RESPUESTA|3|VNC-OK", Leer());
    }

    [Fact]
    public void Sin_el_programa_rechaza_y_dice_por_que()
    {
        Ajustes.Guardar("rustdesk", Path.Combine(Dir, "no-esta"));
        Ajustes.Guardar("anydesk", Path.Combine(Dir, "no-esta"));
        Ajustes.Guardar("vnc", Path.Combine(Dir, "no-esta"));
        // Nothing listens on a fresh free port, so Vnc.Preparar reaches its File.Exists check and
        // logs that no VNC server is running or installed.
        Ajustes.Guardar("puerto_vnc", AltanixFalso.PuertoLibre().ToString());

        _escribe.WriteLine("PIDE|1|CONECTAR|rustdesk|si|");
        Assert.Equal("RESPUESTA|1|RECHAZAR|RustDesk no está instalado", Leer());
        _escribe.WriteLine("PIDE|2|CONECTAR|anydesk|si|");
        // The reply gives only the program name, and the full reason goes to agente.log.
        Assert.Equal("RESPUESTA|2|RECHAZAR|anydesk", Leer());
        _escribe.WriteLine("PIDE|3|CONECTAR|vnc|si|");
        Assert.Equal("RESPUESTA|3|RECHAZAR|vnc", Leer());
        Assert.Contains("AnyDesk no está instalado", Registro);
        Assert.Contains("No hay servidor VNC", Registro);
    }
}
