// Stand-in for the program's local service, the other end of the agent's pipe "AccesoSSH".
// Run: dotnet run stubs/servicio.cs
// Prints each line from the agent. Each line typed here goes to the agent as PIDE|<n>|line when
// it starts with CONECTAR, else as AVISO|line (ESTADO|..., LOG|..., SALIR|...). When the agent
// goes, it waits for the next one.
using System.IO.Pipes;
using System.Text;

StreamWriter? escritor = null;
var n = 0;
new Thread(() =>
{
    string? linea;
    while ((linea = Console.ReadLine()) != null)
    {
        var mensaje = linea.StartsWith("CONECTAR") ? $"PIDE|{++n}|{linea}" : "AVISO|" + linea;
        try { escritor?.WriteLine(mensaje); Console.WriteLine("> " + mensaje); }
        catch (Exception ex) { Console.WriteLine("! " + ex.Message); }
    }
}) { IsBackground = true }.Start();

while (true)
{
    using var tubo = new NamedPipeServerStream("AccesoSSH", PipeDirection.InOut, 1);
    Console.WriteLine("esperando al agente...");
    tubo.WaitForConnection();
    Console.WriteLine("agente conectado");
    var lector = new StreamReader(tubo, new UTF8Encoding(false));
    escritor = new StreamWriter(tubo, new UTF8Encoding(false)) { AutoFlush = true };
    try
    {
        string? linea;
        while ((linea = lector.ReadLine()) != null) Console.WriteLine("< " + linea);
    }
    catch (IOException) { }
    escritor = null;
    Console.WriteLine("agente desconectado");
}
