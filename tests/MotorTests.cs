/*
 * Runs Motor one round at a time against AltanixFalso and a loopback TcpListener whose port is
 * saved as puerto_ssh. Orders queued in _ordenes come back one per /estado call. The tests check
 * registration, the sshd check, state, the orders baja, conectar, cerrar, reiniciar and
 * actualizar, saved options with the Run key, the version check and key renewal. Each test's
 * settings sit in its own data folder.
 */
using System.Net;
using System.Net.Sockets;
using AccesoSSH;
using Microsoft.Win32;
using Xunit;

/// <summary>El motor de la ventana principal contra un Altanix y un sshd de la prueba.</summary>
public class MotorTests : ConCarpeta
{
    private readonly AltanixFalso _altanix = new();
    private readonly TcpListener _sshd = new(IPAddress.Loopback, 0);
    private readonly Motor _motor = new();
    private readonly List<string> _mensajes = new();
    private readonly Queue<string> _ordenes = new();

    public MotorTests()
    {
        _sshd.Start();
        Ajustes.Guardar("servidor", _altanix.Url);
        Ajustes.Guardar("puerto_ssh", ((IPEndPoint)_sshd.LocalEndpoint).Port.ToString());
        // Messages can arrive from the engine's tasks, so the list is locked.
        _motor.Mensaje += m => { lock (_mensajes) _mensajes.Add(m); };
        // /registro always hands out id 111, and each /estado returns at most one queued order.
        _altanix.Responder = (ruta, _) => ruta switch
        {
            "/registro" => (200, "id=111\n"),
            "/estado" => (200, _ordenes.Count > 0 ? "orden=" + _ordenes.Dequeue() + "\n" : ""),
            _ => (200, ""),
        };
    }

    public override void Dispose()
    {
        _sshd.Stop();
        _altanix.Dispose();
        base.Dispose();
    }

    /// <summary>Una vuelta del motor: la que hace en cuanto arranca.</summary>
    private void Vuelta()
    {
        using var cts = new CancellationTokenSource();
        var hecha = new ManualResetEventSlim();
        Action alCambiar = () => hecha.Set();
        // The first Cambiado marks the end of the round that EjecutarAsync runs on starting. Every
        // Vuelta starts a fresh loop on the same Motor, which keeps its id and state between
        // rounds.
        _motor.Cambiado += alCambiar;
        var bucle = _motor.EjecutarAsync(cts.Token);
        Assert.True(hecha.Wait(20000));
        // The handler is removed before cancelling, so the next Vuelta waits only on its own
        // event.
        _motor.Cambiado -= alCambiar;
        cts.Cancel();
        // Waits for the loop to stop without failing if it takes longer than 5 seconds.
        bucle.Wait(5000);
    }

    [Fact]
    public void Se_registra_y_queda_disponible_mientras_sshd_escucha()
    {
        Vuelta();
        Assert.Equal("111", _motor.IdRegistro);
        Assert.Equal(EstadoAcceso.Disponible, _motor.Estado);
        Assert.False(_motor.OperadorConectado);
        var registro = _altanix.Ultima("/registro");
        var estado = _altanix.Ultima("/estado");
        // The key sent to /registro is reused on /estado and saved as the setting clave.
        Assert.Equal(registro["clave"], estado["clave"]);
        Assert.Equal(registro["clave"], Ajustes.Leer("clave"));
        Assert.Equal("111", estado["id"]);
        // sshd is "si" because the listener accepts on puerto_ssh.
        Assert.Equal("si", estado["sshd"]);

        using var operador = new TcpClient();
        // An open TCP connection to the sshd port makes OperadorConectado true on the next round.
        operador.Connect((IPEndPoint)_sshd.LocalEndpoint);
        using var aceptado = _sshd.AcceptTcpClient();
        Vuelta();
        Assert.True(_motor.OperadorConectado);
        // Registrado ya: no se vuelve a registrar.
        Assert.Single(_altanix.Peticiones, p => p.Ruta == "/registro");
    }

    [Fact]
    public void Con_sshd_caido_queda_sin_acceso_y_lo_anota_una_vez()
    {
        // With the listener stopped, the sshd port refuses connections.
        _sshd.Stop();
        Vuelta();
        Vuelta();
        Assert.True(_motor.SshdCaido);
        Assert.Equal(EstadoAcceso.SinAcceso, _motor.Estado);
        Assert.Equal("no", _altanix.Ultima("/estado")["sshd"]);
        // After two rounds with sshd down, the "sshd no escucha" message appears once.
        Assert.Single(_mensajes, m => m.StartsWith("sshd no escucha"));
    }

    [Fact]
    public void Sin_servidor_o_si_Altanix_no_responde_o_rechaza_queda_sin_acceso()
    {
        // With an empty servidor the round ends without access and names the missing setting.
        Ajustes.Guardar("servidor", "");
        Vuelta();
        Assert.Equal(EstadoAcceso.SinAcceso, _motor.Estado);
        Assert.Contains(_mensajes, m => m.Contains("falta el ajuste «servidor»"));

        // A free port with nothing listening gives no answer, so no id is set.
        Ajustes.Guardar("servidor", "http://127.0.0.1:" + AltanixFalso.PuertoLibre());
        Vuelta();
        Assert.Equal(EstadoAcceso.SinAcceso, _motor.Estado);
        Assert.Null(_motor.IdRegistro);

        Ajustes.Guardar("servidor", _altanix.Url);
        Vuelta();
        Assert.Equal(EstadoAcceso.Disponible, _motor.Estado);
        // Every path now answers 403, which ends access even though the listener still runs, so
        // SshdCaido stays false.
        _altanix.Responder = (_, _) => (403, "");
        Vuelta();
        Assert.Equal(EstadoAcceso.SinAcceso, _motor.Estado);
        Assert.False(_motor.SshdCaido);
    }

    [Fact]
    public void La_baja_deja_de_llamar_a_Altanix()
    {
        _ordenes.Enqueue("baja");
        Vuelta();
        Assert.Equal(EstadoAcceso.Baja, _motor.Estado);
        var llamadas = _altanix.Peticiones.Count;
        Vuelta();
        // After baja a second round sends no request at all.
        Assert.Equal(llamadas, _altanix.Peticiones.Count);
    }

    [Fact]
    public void Conectar_sin_permiso_pregunta_y_manda_la_respuesta()
    {
        var pedida = 0;
        _motor.ConexionPedida += () => pedida++;
        // Without permission, conectar raises ConexionPedida and leaves the question open until
        // ResponderConexionAsync posts /respuesta.
        _ordenes.Enqueue("conectar");
        Vuelta();
        Assert.Equal(1, pedida);
        Assert.True(_motor.ConexionPreguntando);

        _motor.ResponderConexionAsync(false).Wait();
        Assert.Equal("no", _altanix.Ultima("/respuesta")["permitido"]);
        Assert.False(_motor.ConexionPreguntando);
        Assert.Contains("Conexión rechazada.", _mensajes);
    }

    [Fact]
    public void Conectar_con_permiso_responde_si_sin_preguntar()
    {
        var pedida = 0;
        _motor.ConexionPedida += () => pedida++;
        // With permission set, no question is raised, and both /respuesta and /estado carry "si".
        _motor.PonerPermiso(true);
        _ordenes.Enqueue("conectar");
        Vuelta();
        Assert.Equal(0, pedida);
        Assert.Equal("si", _altanix.Ultima("/respuesta")["permitido"]);
        Assert.Equal("si", _altanix.Ultima("/estado")["permiso"]);
    }

    [Fact]
    public void Cerrar_y_reiniciar_llegan_a_la_ventana()
    {
        int cierres = 0, reinicios = 0;
        _motor.CierrePedido += () => cierres++;
        _motor.ReinicioPedido += () => reinicios++;
        // Each order needs its own round, because /estado returns at most one.
        _ordenes.Enqueue("cerrar");
        Vuelta();
        _ordenes.Enqueue("reiniciar");
        Vuelta();
        Assert.Equal((1, 1), (cierres, reinicios));
    }

    [Fact]
    public void Las_opciones_se_guardan_y_el_autoarranque_sigue_a_Iniciar_siempre()
    {
        _motor.PonerPermiso(true);
        _motor.PonerInicio(true);
        // A new Motor reads the saved options back.
        var otro = new Motor();
        Assert.True(otro.PermisoAccesoRemoto);
        Assert.True(otro.InicioConWindows);
        using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
        // The Run value ends with a closing quote and --inicio, as a quoted program path followed
        // by the argument.
        Assert.EndsWith("\" --inicio", (string)run.GetValue("AccesoSSH"));

        // Al cerrar el acceso la entrada queda con Iniciar siempre, y sin él se quita.
        Autoarranque.AlSalirLimpio();
        Assert.NotNull(run.GetValue("AccesoSSH"));
        _motor.PonerInicio(false);
        Autoarranque.AlSalirLimpio();
        Assert.Null(run.GetValue("AccesoSSH"));
    }

    [Fact]
    public void Actualizar_busca_la_version_y_solo_toma_una_mayor()
    {
        var publicada = "v1";
        // /estado always returns actualizar. /version reads publicada when called, so changing it
        // between rounds changes the answer.
        _altanix.Responder = (ruta, _) => ruta switch
        {
            "/registro" => (200, "id=111\n"),
            "/estado" => (200, "orden=actualizar\n"),
            "/version" => (200, $"version={publicada}\nsha256=AB\nurl=http://x/AccesoSSH.exe\n"),
            _ => (200, ""),
        };
        Vuelta();
        // v1 is not taken as a new version, and v2 is.
        Assert.False(_motor.HayVersionNueva);

        publicada = "v2";
        Vuelta();
        Assert.True(_motor.HayVersionNueva);
        Assert.Equal(("v2", "AB", "http://x/AccesoSSH.exe"), (_motor.VersionNueva, _motor.ShaVersionNueva, _motor.UrlVersionNueva));
        // ActualizacionPedidaEn is set during the round, so it is less than a minute old.
        Assert.True(DateTime.Now - _motor.ActualizacionPedidaEn < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void Renovar_la_clave_conserva_el_id_y_si_falla_deja_la_anterior()
    {
        // The first round registers, with id 111 and a saved clave.
        Vuelta();
        var anterior = Ajustes.Leer("clave");
        var (ok, mensaje) = _motor.RenovarClaveAsync().Result;
        Assert.True(ok);
        Assert.Contains("sigue siendo 111", mensaje);
        var renovacion = _altanix.Ultima("/registro");
        // Renewal sends the current id with the previous clave as anterior, and the server keeps
        // 111.
        Assert.Equal(("111", anterior), (renovacion["id"], renovacion["anterior"]));
        Assert.Equal(renovacion["clave"], Ajustes.Leer("clave"));

        // A different id in the answer is adopted, and the message reports it as new.
        _altanix.Responder = (_, _) => (200, "id=222\n");
        (ok, mensaje) = _motor.RenovarClaveAsync().Result;
        Assert.True(ok);
        Assert.Contains("nuevo: 222", mensaje);
        Assert.Equal("222", _motor.IdRegistro);

        var vigente = Ajustes.Leer("clave");
        // A 500 makes the renewal fail, and the saved clave and id stay as they were.
        _altanix.Responder = (_, _) => (500, "");
        (ok, _) = _motor.RenovarClaveAsync().Result;
        Assert.False(ok);
        Assert.Equal(vigente, Ajustes.Leer("clave"));
        Assert.Equal("222", Ajustes.Leer("id"));
    }
}
