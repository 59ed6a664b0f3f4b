// Stand-in for the Altanix server that the main window's engine talks to.
// Run: dotnet run stubs/altanix.cs -- <port>   (listens on 127.0.0.1:<port>)
// Keeps its machines in memory and does the protocol: POST /registro, /estado, /respuesta and
// GET /version. Prints each request. Orders typed on its standard input go to every registered
// machine: conectar, cerrar, reiniciar, actualizar, baja; "publicar <file.exe> <vN>" serves that
// file, and a .zip holding it, under /version with its SHA-256.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;

var puerto = args.Length > 0 ? int.Parse(args[0]) : 8088;
var maquinas = new Dictionary<string, Maquina>();
string version = "";
byte[] exe = [], zip = [];
string nombre = "AccesoSSH.exe";
var cerrojo = new object();

new Thread(() =>
{
    string? linea;
    while ((linea = Console.ReadLine()) != null)
    {
        var partes = linea.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length == 0) continue;
        lock (cerrojo)
        {
            if (partes[0] == "publicar" && partes.Length == 3)
            {
                exe = File.ReadAllBytes(partes[1]);
                nombre = Path.GetFileName(partes[1]);
                using var memoria = new MemoryStream();
                using (var archivo = new ZipArchive(memoria, ZipArchiveMode.Create, true))
                using (var entrada = archivo.CreateEntry(nombre).Open())
                    entrada.Write(exe);
                zip = memoria.ToArray();
                version = $"version={partes[2]}\nsha256={Convert.ToHexString(SHA256.HashData(exe))}\n" +
                          $"url=http://127.0.0.1:{puerto}/descargas/{nombre}\n";
                Console.WriteLine($"publicada {partes[2]}: {nombre}, {exe.Length} bytes");
            }
            else if (partes[0] is "conectar" or "cerrar" or "reiniciar" or "actualizar" or "baja")
            {
                foreach (var m in maquinas.Values) m.Ordenes.Add(partes[0]);
                Console.WriteLine($"orden {partes[0]} para {maquinas.Count} equipo(s)");
            }
            else Console.WriteLine("órdenes: conectar, cerrar, reiniciar, actualizar, baja, publicar <file.exe> <vN>");
        }
    }
}) { IsBackground = true }.Start();

var servidor = new HttpListener();
servidor.Prefixes.Add($"http://127.0.0.1:{puerto}/");
servidor.Start();
Console.WriteLine($"Altanix de pruebas en http://127.0.0.1:{puerto}/");
while (true)
{
    var ctx = servidor.GetContext();
    var ruta = ctx.Request.Url!.AbsolutePath;
    var campos = HttpUtility.ParseQueryString(new StreamReader(ctx.Request.InputStream).ReadToEnd());
    Console.WriteLine($"{ctx.Request.HttpMethod} {ruta} {campos}");
    int codigo = 200;
    byte[] cuerpo = [];
    lock (cerrojo)
    {
        Maquina? m = campos["id"] is { } id && maquinas.TryGetValue(id, out var hallada) ? hallada : null;
        switch (ruta)
        {
            case "/registro":
                // Keeps the id only when id and the previous clave match what it holds.
                if (m == null || m.Clave != campos["anterior"])
                {
                    m = new Maquina { Id = Random.Shared.Next(100_000_000, 999_999_999).ToString() };
                    maquinas[m.Id] = m;
                }
                m.Clave = campos["clave"] ?? "";
                cuerpo = Encoding.UTF8.GetBytes($"id={m.Id}\n");
                break;
            case "/estado" or "/respuesta" when m == null || m.Clave != campos["clave"]:
                codigo = 403;
                break;
            case "/estado":
                cuerpo = Encoding.UTF8.GetBytes(string.Concat(m!.Ordenes.Select(o => $"orden={o}\n")));
                m.Ordenes.Clear();
                break;
            case "/respuesta":
                Console.WriteLine($"el equipo {m!.Id} responde permitido={campos["permitido"]}");
                break;
            case "/version":
                cuerpo = Encoding.UTF8.GetBytes(version);
                break;
            default:
                if (ruta == "/descargas/" + nombre && exe.Length > 0) cuerpo = exe;
                else if (ruta == "/descargas/" + Path.ChangeExtension(nombre, ".zip") && zip.Length > 0) cuerpo = zip;
                else codigo = 404;
                break;
        }
    }
    ctx.Response.StatusCode = codigo;
    ctx.Response.OutputStream.Write(cuerpo);
    ctx.Response.Close();
}

class Maquina
{
    public string Id = "";
    public string Clave = "";
    public List<string> Ordenes = [];
}
