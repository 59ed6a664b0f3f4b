/*
 * El lado del agente de la tubería "AccesoSSH" con el servicio local. Son líneas UTF-8:
 *   servicio → agente: AVISO|carga (Notificado) y PIDE|n|carga (AlPedir, que se contesta con
 *   RESPUESTA|n|respuesta);
 *   agente → servicio: AVISO|carga (Notificar).
 * Si la tubería se rompe o el servicio aún no está, se reintenta cada pocos segundos.
 */
using System.IO.Pipes;
using System.Text;

namespace AccesoSSH;

/// <summary>El canal del agente con el servicio.</summary>
public sealed class CanalCliente
{
    private readonly Action<string> _log;
    private readonly object _cerrojo = new();
    /// <summary>null mientras no hay conexión: lo que se notifique entonces se pierde.</summary>
    private StreamWriter? _escritor;

    public CanalCliente(Action<string> log) => _log = log;

    /// <summary>Contesta las peticiones del servicio.</summary>
    public Func<string, Task<string>>? AlPedir { get; set; }

    public event Action<string>? Notificado;

    /// <summary>En cada conexión con el servicio.</summary>
    public event Action? Conectado;

    public async Task EjecutarAsync(CancellationToken ct)
    {
        var esperando = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var tubo = new NamedPipeClientStream(".", "AccesoSSH", PipeDirection.InOut, PipeOptions.Asynchronous);
                await tubo.ConnectAsync(3000, ct);
                var lector = new StreamReader(tubo, new UTF8Encoding(false));
                lock (_cerrojo) _escritor = new StreamWriter(tubo, new UTF8Encoding(false)) { AutoFlush = true };
                esperando = false;
                _log("Conectado con el servicio.");
                Conectado?.Invoke();

                string? linea;
                while ((linea = await lector.ReadLineAsync()) != null) Atender(linea);
                _log("Se ha perdido la conexión con el servicio; se reintenta.");
            }
            catch (OperationCanceledException) { return; }
            catch (Exception ex)
            {
                // Mientras el servicio no está se reintenta sin llenar el registro.
                if (!esperando) _log($"Sin conexión con el servicio ({ex.Message}); se reintenta.");
                esperando = true;
            }
            finally { lock (_cerrojo) _escritor = null; }

            try { await Task.Delay(TimeSpan.FromSeconds(3), ct); } catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>Manda AVISO|carga al servicio. Se puede llamar desde cualquier hilo.</summary>
    public void Notificar(string carga) => Escribir("AVISO|" + carga);

    private void Escribir(string linea)
    {
        lock (_cerrojo)
            try { _escritor?.WriteLine(linea); } catch (IOException) { }
    }

    private void Atender(string linea)
    {
        if (linea.StartsWith("AVISO|")) Notificado?.Invoke(linea[6..]);
        else if (linea.StartsWith("PIDE|"))
        {
            var partes = linea.Split(new[] { '|' }, 3);
            if (partes.Length == 3) _ = ResponderAsync(partes[1], partes[2]);
        }
    }

    /// <summary>Contesta una petición sin parar la lectura: la respuesta sale cuando esté.</summary>
    private async Task ResponderAsync(string n, string carga)
    {
        string respuesta;
        try { respuesta = AlPedir == null ? "RECHAZAR|desconocido" : await AlPedir(carga); }
        catch (Exception ex)
        {
            _log("[canal] " + ex.Message);
            respuesta = "RECHAZAR|error";
        }
        Escribir($"RESPUESTA|{n}|{respuesta}");
    }
}
