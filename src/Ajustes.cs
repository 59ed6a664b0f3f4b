/*
 * Los ajustes del programa: líneas clave=valor en ajustes.ini, dentro de Carpeta.Ruta. Se lee el
 * archivo en cada consulta porque lo comparten la ventana principal, el agente y el servicio.
 */
namespace AccesoSSH;

/// <summary>Lee y guarda los ajustes de ajustes.ini.</summary>
public static class Ajustes
{
    private static readonly object _cerrojo = new();

    private static string Archivo => Path.Combine(Carpeta.Ruta, "ajustes.ini");

    /// <summary>El valor guardado, o porDefecto si la clave no está o el archivo no se lee.</summary>
    public static string Leer(string clave, string porDefecto = "")
    {
        lock (_cerrojo)
            return Todos().TryGetValue(clave, out var valor) ? valor : porDefecto;
    }

    /// <summary>Cambia o añade la clave y deja las demás líneas como estaban.</summary>
    public static void Guardar(string clave, string valor)
    {
        lock (_cerrojo)
        {
            var todos = Todos();
            todos[clave] = valor;
            File.WriteAllLines(Archivo, todos.Select(a => a.Key + "=" + a.Value));
        }
    }

    private static Dictionary<string, string> Todos()
    {
        var todos = new Dictionary<string, string>();
        try
        {
            foreach (var linea in File.ReadAllLines(Archivo))
            {
                int i = linea.IndexOf('=');
                if (i > 0) todos[linea[..i].Trim()] = linea[(i + 1)..].Trim();
            }
        }
        catch (IOException) { }
        return todos;
    }
}
