/*
 * Checks that settings live in ajustes.ini inside the folder named by ACCESOSSH_CARPETA. A missing
 * key yields the default, and a value containing '=' reads back whole.
 */
using AccesoSSH;
using Xunit;

public class AjustesTests : ConCarpeta
{
    [Fact]
    public void Se_guardan_en_la_carpeta_de_ACCESOSSH_CARPETA_y_se_leen_de_nuevo()
    {
        Assert.True(Carpeta.EsPruebas);
        Assert.Equal(Dir, Carpeta.Ruta);
        Assert.Equal("22", Ajustes.Leer("puerto_ssh", "22"));

        Ajustes.Guardar("servidor", "http://a");
        Ajustes.Guardar("permiso", "si");
        Ajustes.Guardar("servidor", "http://b=c");
        Assert.Equal("http://b=c", Ajustes.Leer("servidor"));
        Assert.Equal("si", Ajustes.Leer("permiso", "no"));
        // Saving servidor again rewrites its existing line in place, so the file keeps its first
        // order and holds no duplicate.
        Assert.Equal(new[] { "servidor=http://b=c", "permiso=si" }, File.ReadAllLines(Path.Combine(Dir, "ajustes.ini")));
    }
}
