/*
 * El motor de la ventana principal. Registra el equipo en Altanix, vigila el servidor SSH local,
 * le cuenta a Altanix cómo está el equipo y cumple sus órdenes (conectar, cerrar, reiniciar,
 * actualizar, baja). Corre en un hilo aparte: los valores que muestra FormPrincipal se leen de sus
 * propiedades, y cada cambio se avisa con Mensaje (una línea de registro) y Cambiado.
 */
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;

namespace AccesoSSH;

/// <summary>
/// El trabajo de fondo de la ventana principal: registro, vigilancia de sshd y órdenes de Altanix.
/// </summary>
public sealed class Motor
{
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>"v" y la versión mayor del ensamblado: "v1". Se compara con Actualizador.Numero.</summary>
    public static string Version => "v" + typeof(Motor).Assembly.GetName().Version.Major;

    public string Maquina { get; } = Environment.MachineName;
    public string Usuario { get; } = Environment.UserName;
    public bool Admin { get; } = EsAdministrador();

    /// <summary>El identificador que dio Altanix; null hasta registrarse.</summary>
    public string? IdRegistro { get; private set; } = Ajustes.Leer("id") is { Length: > 0 } id ? id : null;
    public EstadoAcceso Estado { get; private set; }
    public bool SshdCaido { get; private set; }
    public bool OperadorConectado { get; private set; }
    public bool ConexionPreguntando { get; private set; }

    public bool HayVersionNueva { get; private set; }
    public string? VersionNueva { get; private set; }
    public string? ShaVersionNueva { get; private set; }
    public string? UrlVersionNueva { get; private set; }
    /// <summary>Cuándo pidió Altanix la última actualización; MinValue si nunca.</summary>
    public DateTime ActualizacionPedidaEn { get; private set; } = DateTime.MinValue;

    public event Action<string>? Mensaje;
    public event Action? Cambiado;
    public event Action? ConexionPedida;
    public event Action? CierrePedido;
    public event Action? ReinicioPedido;

    /// <summary>El último motivo de fallo que se anotó, para no repetirlo en cada vuelta.</summary>
    private string? _ultimoAviso;

    public bool PermisoAccesoRemoto => Ajustes.Leer("permiso", "no") == "si";

    public void PonerPermiso(bool si)
    {
        Ajustes.Guardar("permiso", si ? "si" : "no");
        Mensaje?.Invoke(si ? "Acceso remoto sin espera: permitido."
                           : "Acceso remoto sin espera: cada conexión pedirá confirmación.");
        Cambiado?.Invoke();
    }

    public bool InicioConWindows => Autoarranque.Permanente;

    public void PonerInicio(bool si)
    {
        Autoarranque.Permanente = si;
        if (si) Autoarranque.Activar();
        Mensaje?.Invoke(si ? "Se iniciará siempre con Windows."
                           : "Al cerrar el acceso ya no se iniciará con Windows.");
        Cambiado?.Invoke();
    }

    /// <summary>
    /// El bucle del motor: una vuelta en seguida y otra cada 10 s hasta que se cancela; la versión
    /// se comprueba al empezar y cada 6 horas.
    /// </summary>
    public async Task EjecutarAsync(CancellationToken ct)
    {
        if (!Carpeta.EsPruebas)
            try { Autoarranque.Activar(); } catch (Exception ex) { Mensaje?.Invoke("[autoarranque] " + ex.Message); }

        var comprobada = DateTime.MinValue;
        // El proceso relanzado tras actualizar ya es la versión nueva: no se comprueba otra vez.
        if (Environment.GetCommandLineArgs().Contains(Actualizador.ArgActualizado))
        {
            Mensaje?.Invoke($"Funcionando con la versión {Version}.");
            comprobada = DateTime.Now;
        }

        while (!ct.IsCancellationRequested)
        {
            if (Estado != EstadoAcceso.Baja)
            {
                if (DateTime.Now - comprobada > TimeSpan.FromHours(6))
                {
                    comprobada = DateTime.Now;
                    ComprobarVersion();
                }
                await CicloAsync();
            }
            Cambiado?.Invoke();
            try { await Task.Delay(TimeSpan.FromSeconds(10), ct); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task CicloAsync()
    {
        var puerto = int.Parse(Ajustes.Leer("puerto_ssh", "22"));
        var caido = !Programa.Escucha(puerto);
        if (caido)
        {
            // Caído: se intenta arrancar el servicio en cada vuelta; el fallo se anota una vez.
            try
            {
                using var servicio = new ServiceController("sshd");
                servicio.Start();
            }
            catch (Exception ex)
            {
                if (!SshdCaido) Mensaje?.Invoke($"sshd no escucha en el puerto {puerto} y no se pudo arrancar: {ex.Message}");
            }
        }
        else if (SshdCaido) Mensaje?.Invoke("sshd vuelve a escuchar.");
        SshdCaido = caido;
        OperadorConectado = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
            .Any(c => c.LocalEndPoint.Port == puerto && c.State == TcpState.Established);

        try
        {
            if (IdRegistro == null)
                Mensaje?.Invoke($"Registrado en Altanix con el identificador {await RegistrarAsync()}.");

            var campos = new List<(string, string)>
            {
                ("id", IdRegistro!), ("clave", Ajustes.Leer("clave")), ("sshd", SshdCaido ? "no" : "si"),
                ("permiso", PermisoAccesoRemoto ? "si" : "no"), ("pantalla", Pantalla.Estado),
            };
            var inactivo = InactividadLocal();
            if (inactivo >= 0) campos.Add(("inactivo", inactivo.ToString()));
            var respuesta = await PedirAsync("/estado", campos);

            if (_ultimoAviso != null) Mensaje?.Invoke("Conectado con Altanix.");
            _ultimoAviso = null;
            Estado = SshdCaido ? EstadoAcceso.SinAcceso : EstadoAcceso.Disponible;
            foreach (var orden in respuesta["orden"]) await CumplirAsync(orden);
        }
        catch (Exception ex)
        {
            Fallo("No se puede hablar con Altanix: " + ex.Message);
        }
    }

    private void Fallo(string motivo)
    {
        Estado = EstadoAcceso.SinAcceso;
        if (motivo != _ultimoAviso) Mensaje?.Invoke(motivo);
        _ultimoAviso = motivo;
    }

    private async Task CumplirAsync(string orden)
    {
        switch (orden)
        {
            case "conectar" when PermisoAccesoRemoto:
                Mensaje?.Invoke("Altanix pide conectarse: permitido sin preguntar.");
                await ResponderConexionAsync(true);
                break;
            case "conectar":
                Mensaje?.Invoke("Altanix pide conectarse: se pregunta al usuario.");
                ConexionPreguntando = true;
                ConexionPedida?.Invoke();
                break;
            case "cerrar":
                Mensaje?.Invoke("Altanix ha cerrado la asistencia.");
                CierrePedido?.Invoke();
                break;
            case "reiniciar":
                Mensaje?.Invoke("Altanix pide reiniciar el programa.");
                ReinicioPedido?.Invoke();
                break;
            case "actualizar":
                ActualizacionPedidaEn = DateTime.Now;
                ComprobarVersion();
                break;
            case "baja":
                Mensaje?.Invoke("Altanix ha dado de baja este equipo.");
                Estado = EstadoAcceso.Baja;
                break;
        }
    }

    /// <summary>Pregunta a Altanix por la versión publicada. No lanza: los fallos se anotan.</summary>
    public void ComprobarVersion()
    {
        try
        {
            var r = PedirAsync("/version", null).GetAwaiter().GetResult();
            var version = r["version"].FirstOrDefault();
            if (version == null || Actualizador.Numero(version) <= Actualizador.Numero(Version)) return;
            var nueva = version != VersionNueva;
            ShaVersionNueva = r["sha256"].FirstOrDefault();
            UrlVersionNueva = r["url"].FirstOrDefault();
            VersionNueva = version;
            HayVersionNueva = true;
            if (!nueva) return;
            Mensaje?.Invoke($"Hay una versión nueva: {version}.");
            Cambiado?.Invoke();
        }
        catch (Exception ex) { Mensaje?.Invoke("[versión] " + ex.Message); }
    }

    /// <summary>Manda a Altanix la respuesta del usuario a una petición de conexión.</summary>
    public async Task ResponderConexionAsync(bool permitido)
    {
        try
        {
            await PedirAsync("/respuesta", new[]
            {
                ("id", IdRegistro ?? ""), ("clave", Ajustes.Leer("clave")), ("permitido", permitido ? "si" : "no"),
            });
            Mensaje?.Invoke(permitido ? "Conexión permitida." : "Conexión rechazada.");
        }
        catch (Exception ex) { Mensaje?.Invoke("[respuesta] " + ex.Message); }
        finally { ConexionPreguntando = false; }
    }

    /// <summary>
    /// Cambia la clave de acceso y vuelve a registrar el equipo pidiendo conservar el
    /// identificador. Si falla, sigue valiendo la clave anterior.
    /// </summary>
    public async Task<(bool ok, string mensaje)> RenovarClaveAsync()
    {
        var anterior = IdRegistro;
        string mensaje;
        try
        {
            var id = await RegistrarAsync(("id", anterior ?? ""), ("anterior", Ajustes.Leer("clave")));
            mensaje = id == anterior
                ? $"Clave de acceso renovada. El identificador sigue siendo {id}."
                : $"Clave de acceso renovada. El equipo tiene un identificador nuevo: {id}.";
            Mensaje?.Invoke(mensaje);
            Cambiado?.Invoke();
            return (true, mensaje);
        }
        catch (Exception ex)
        {
            mensaje = $"No se pudo renovar la clave ({ex.Message}). Sigue valiendo la anterior.";
            Mensaje?.Invoke(mensaje);
            return (false, mensaje);
        }
    }

    /// <summary>Registra el equipo con una clave nueva; la guarda con el id solo si Altanix responde.</summary>
    private async Task<string> RegistrarAsync(params (string, string)[] renovacion)
    {
        var clave = NuevaClave();
        var r = await PedirAsync("/registro",
            new[] { ("maquina", Maquina), ("usuario", Usuario), ("clave", clave) }.Concat(renovacion));
        var id = r["id"].First();
        Ajustes.Guardar("clave", clave);
        Ajustes.Guardar("id", id);
        IdRegistro = id;
        return id;
    }

    /// <summary>
    /// Una llamada a Altanix: POST con los campos, o GET sin ellos. La respuesta son líneas
    /// clave=valor; una clave puede repetirse (orden). Un error HTTP lanza.
    /// </summary>
    private static async Task<ILookup<string, string>> PedirAsync(string ruta, IEnumerable<(string, string)>? campos)
    {
        var servidor = Ajustes.Leer("servidor");
        if (servidor == "") throw new InvalidOperationException("falta el ajuste «servidor»");
        var url = servidor.TrimEnd('/') + ruta;
        using var r = campos == null
            ? await _http.GetAsync(url)
            : await _http.PostAsync(url, new FormUrlEncodedContent(
                campos.Select(c => new KeyValuePair<string, string>(c.Item1, c.Item2))));
        r.EnsureSuccessStatusCode();
        return (await r.Content.ReadAsStringAsync())
            .Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Contains('='))
            .ToLookup(l => l[..l.IndexOf('=')], l => l[(l.IndexOf('=') + 1)..]);
    }

    private static string NuevaClave()
    {
        var datos = new byte[24];
        using (var azar = RandomNumberGenerator.Create()) azar.GetBytes(datos);
        return Convert.ToHexString(datos);
    }

    private static bool EsAdministrador()
    {
        try { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        catch { return false; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    /// <summary>Segundos desde la última pulsación o movimiento de ratón de esta sesión; -1 si no se sabe.</summary>
    public static int InactividadLocal()
    {
        try
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            if (!GetLastInputInfo(ref info)) return -1;
            return (int)(((uint)Environment.TickCount - info.dwTime) / 1000);
        }
        catch { return -1; }
    }
}
