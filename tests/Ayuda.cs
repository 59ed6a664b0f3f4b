using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

/// <summary>Cada prueba trabaja con su propia carpeta de datos (ACCESOSSH_CARPETA).</summary>
public abstract class ConCarpeta : IDisposable
{
    protected readonly string Dir = Path.Combine(Path.GetTempPath(), "accesossh-" + Guid.NewGuid().ToString("N"));

    protected ConCarpeta()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("ACCESOSSH_CARPETA", Dir);
    }

    public virtual void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch { }
    }

    protected static void Esperar(Func<bool> condicion, int segundos = 10)
    {
        var hasta = DateTime.Now.AddSeconds(segundos);
        while (!condicion() && DateTime.Now < hasta) Thread.Sleep(100);
        Assert.True(condicion());
    }

    /// <summary>Un programa de pruebas: un guion de shell en la carpeta de datos.</summary>
    protected string Guion(string nombre, string cuerpo)
    {
        var ruta = Path.Combine(Dir, nombre);
        File.WriteAllText(ruta, "#!/bin/sh\n" + cuerpo + "\n");
        System.Diagnostics.Process.Start("chmod", "+x " + ruta)!.WaitForExit();
        return ruta;
    }

    /// <summary>Abre el formulario con su propio bucle de mensajes, como en el programa.</summary>
    protected static T EnVentana<T>(Func<T> crear) where T : Form
    {
        T? form = null;
        var listo = new ManualResetEventSlim();
        var hilo = new Thread(() =>
        {
            form = crear();
            form.Shown += (_, _) => listo.Set();
            Application.Run(form);
        });
        hilo.SetApartmentState(ApartmentState.STA);
        hilo.IsBackground = true;
        hilo.Start();
        Assert.True(listo.Wait(90000));
        return form!;
    }

    /// <summary>
    /// Cierra el formulario como lo cierra el programa: _cerrandoDeVerdad y Close(). Application.Exit
    /// no vale: Mono no lanza FormClosed, y el canal o el motor seguirían en marcha.
    /// </summary>
    protected static void Cerrar(Form form)
    {
        try
        {
            form.Invoke(new Action(() =>
            {
                form.GetType().GetField("_cerrandoDeVerdad", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.SetValue(form, true);
                form.Close();
            }));
        }
        catch { }
        Esperar(() => form.IsDisposed);
    }

    protected static IEnumerable<Control> Controles(Control raiz) =>
        raiz.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controles(c)));
}

/// <summary>Un servidor Altanix dentro de la prueba: guarda cada petición y contesta lo que se le diga.</summary>
public sealed class AltanixFalso : IDisposable
{
    private readonly HttpListener _http = new();
    public string Url { get; }
    public ConcurrentQueue<(string Ruta, Dictionary<string, string> Campos)> Peticiones { get; } = new();
    /// <summary>Lo que se sirve tal cual, por ruta, antes de preguntar a Responder.</summary>
    public Dictionary<string, byte[]> Archivos { get; } = new();
    public Func<string, Dictionary<string, string>, (int, string)> Responder { get; set; } =
        (ruta, _) => ruta == "/registro" ? (200, "id=111\n") : (200, "");

    public AltanixFalso()
    {
        Url = $"http://127.0.0.1:{PuertoLibre()}";
        _http.Prefixes.Add(Url + "/");
        _http.Start();
        Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                var ctx = await _http.GetContextAsync();
                var cuerpo = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                var campos = cuerpo.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(c => c.Split('=')).ToDictionary(c => c[0], c => Uri.UnescapeDataString(c[1].Replace('+', ' ')));
                Peticiones.Enqueue((ctx.Request.Url.AbsolutePath, campos));
                var (codigo, texto) = Responder(ctx.Request.Url.AbsolutePath, campos);
                if (!Archivos.TryGetValue(ctx.Request.Url.AbsolutePath, out var datos))
                    datos = System.Text.Encoding.UTF8.GetBytes(texto);
                else codigo = 200;
                ctx.Response.StatusCode = codigo;
                ctx.Response.OutputStream.Write(datos, 0, datos.Length);
                ctx.Response.Close();
            }
        });
    }

    public static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    public Dictionary<string, string> Ultima(string ruta) => Peticiones.Last(p => p.Ruta == ruta).Campos;

    public void Dispose() => _http.Close();
}
