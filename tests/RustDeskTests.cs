/*
 * Checks that preloading launches the configured program with --tray only when the preload setting
 * is on, and never twice while it runs.
 */
using AccesoSSH;
using Xunit;

public class RustDeskTests : ConCarpeta
{
    [Fact]
    public void La_precarga_solo_con_el_ajuste_y_solo_si_no_esta_en_marcha()
    {
        var llamadas = Path.Combine(Dir, "llamadas");
        // Un programa de verdad y no un guion, para que su proceso lleve su nombre.
        var programa = Path.Combine(Dir, "rustdesk-tray");
        var c = Path.Combine(Dir, "rustdesk.c");
        // The compiled program appends its first argument to the calls file, then sleeps 20
        // seconds, so it is still running at the second call.
        File.WriteAllText(c, "#include <stdio.h>\n#include <unistd.h>\nint main(int n, char **a) { " +
            $"FILE *f = fopen(\"{llamadas}\", \"a\"); fprintf(f, \"%s\\n\", n > 1 ? a[1] : \"\"); fclose(f); sleep(20); }}");
        System.Diagnostics.Process.Start("gcc", $"-o {programa} {c}")!.WaitForExit();
        Ajustes.Guardar("rustdesk", programa);
        Assert.False(RustDesk.PrecargaActiva);
        Ajustes.Guardar("precarga_rustdesk", "si");
        Assert.True(RustDesk.PrecargaActiva);

        var registro = new List<string>();
        RustDesk.Precargar(registro.Add);
        Esperar(() => File.Exists(llamadas));
        RustDesk.Precargar(registro.Add);
        // The pause gives a wrongful second launch time to write its line before the file is read.
        Thread.Sleep(1000);
        Assert.Equal(new[] { "--tray" }, File.ReadAllLines(llamadas));
        Assert.Single(registro);
    }
}
