/*
 * Tests the updater against an AltanixFalso that answers 404 to every path except those placed in
 * Archivos. Version strings must read as whole numbers, and a download is checked against the
 * SHA-256 of Programa. If the .exe does not match, the .zip beside it is tried, and if that fails
 * too the download returns null.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using AccesoSSH;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ActualizadorTests : ConCarpeta
{
    /// <summary>
    /// Archivos entries are always served with 200, so only the paths a test puts there exist, and
    /// every other request gets 404.
    /// </summary>
    private readonly AltanixFalso _descargas = new() { Responder = (_, _) => (404, "") };
    private readonly List<string> _registro = new();
    /// <summary>
    /// Every download expects Huella of these bytes, so any other content served at the URL fails
    /// the hash check.
    /// </summary>
    private static readonly byte[] Programa = System.Text.Encoding.ASCII.GetBytes("MZ el programa nuevo");

    public override void Dispose()
    {
        _descargas.Dispose();
        base.Dispose();
    }

    [Theory]
    [InlineData("v39", 39)]
    [InlineData("V40", 40)]
    [InlineData("7", 7)]
    [InlineData("v3.9", 0)]
    [InlineData("beta", 0)]
    [InlineData("", 0)]
    [InlineData(null, 0)]
    public void Numero_lee_la_version_entera(string? version, int esperado) =>
        Assert.Equal(esperado, Actualizador.Numero(version!));

    private static string Huella(byte[] datos)
    {
        using var sha = SHA256.Create();
        // Lowercase hex with the dashes removed. For example, bytes 0xAB 0x01 give "AB-01", which
        // becomes "ab01".
        return BitConverter.ToString(sha.ComputeHash(datos)).Replace("-", "").ToLowerInvariant();
    }

    private static byte[] Zip(byte[] programa)
    {
        using var memoria = new MemoryStream();
        // leaveOpen is true so memoria survives the archive's disposal. The archive must be
        // disposed before ToArray so the zip is complete.
        using (var zip = new ZipArchive(memoria, ZipArchiveMode.Create, true))
        using (var entrada = zip.CreateEntry("AccesoSSH.exe").Open())
            entrada.Write(programa, 0, programa.Length);
        return memoria.ToArray();
    }

    /// <summary>
    /// The URL always names the .exe and the expected hash is always that of Programa, whatever the
    /// test serves there. .Result blocks until the path, or null, is available.
    /// </summary>
    private string? Descargar() =>
        Actualizador.DescargarAsync(_descargas.Url + "/d/AccesoSSH.exe", Huella(Programa), _registro.Add).Result;

    [Fact]
    public void Descarga_el_exe_publicado()
    {
        _descargas.Archivos["/d/AccesoSSH.exe"] = Programa;
        Assert.Equal(Programa, File.ReadAllBytes(Descargar()!));
        // When the .exe matches, no .zip is requested.
        Assert.DoesNotContain(_descargas.Peticiones, p => p.Ruta.EndsWith(".zip"));
    }

    [Fact]
    public void Si_el_exe_no_cuadra_usa_el_zip_y_si_tampoco_no_instala_nada()
    {
        // Different bytes give a different hash, which forces the fallback to AccesoSSH.zip.
        _descargas.Archivos["/d/AccesoSSH.exe"] = System.Text.Encoding.ASCII.GetBytes("cambiado por el camino");
        _descargas.Archivos["/d/AccesoSSH.zip"] = Zip(Programa);
        Assert.Equal(Programa, File.ReadAllBytes(Descargar()!));
        Assert.Contains(_registro, l => l.Contains("probando con el .zip"));

        // The zip now holds other bytes, so neither the .exe nor the .zip matches.
        _descargas.Archivos["/d/AccesoSSH.zip"] = Zip(System.Text.Encoding.ASCII.GetBytes("otro"));
        Assert.Null(Descargar());
        // A failed download leaves no nuevo.exe in the update folder.
        Assert.False(File.Exists(Path.Combine(Carpeta.Actualizacion, "nuevo.exe")));
    }
}
