/*
 * Drives CanalCliente first with no pipe server, then with one that accepts and is disposed. It
 * checks the log lines and the Conectado count, and that a Notificar sent while disconnected does
 * not throw.
 */
using System.IO.Pipes;
using AccesoSSH;
using Xunit;

/// <summary>Los fallos del canal: el servicio aún no está, o la tubería se rompe.</summary>
public class CanalTests
{
    [Fact]
    public void Espera_al_servicio_sin_llenar_el_registro_y_tras_romperse_reintenta()
    {
        var registro = new List<string>();
        // The lock is needed because the channel adds log lines while the test thread reads the
        // list.
        var canal = new CanalCliente(l => { lock (registro) registro.Add(l); });
        var conexiones = 0;
        canal.Conectado += () => conexiones++;
        using var cts = new CancellationTokenSource();
        _ = canal.EjecutarAsync(cts.Token);
        try
        {
            // Lo que se notifica sin conexión se pierde sin fallar.
            canal.Notificar("PERMISO|si");
            // After 7.5 seconds without a service exactly one log line exists, so repeated
            // connection attempts are not each logged.
            Thread.Sleep(7500);
            Assert.Single(registro);
            Assert.StartsWith("Sin conexión con el servicio", registro[0]);

            using (var servicio = new NamedPipeServerStream("AccesoSSH", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                Assert.True(servicio.WaitForConnectionAsync().Wait(10000));
                Assert.True(SpinWait.SpinUntil(() => conexiones == 1, 5000));
            }
            // Leaving the using block disposes the server, and the channel must then log the loss
            // and go on retrying.
            Assert.True(SpinWait.SpinUntil(() => registro.Contains("Se ha perdido la conexión con el servicio; se reintenta."), 5000));
        }
        finally { cts.Cancel(); }
    }
}
