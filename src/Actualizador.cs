/*
 * Replaces the running executable with a newer published build. DescargarAsync streams the new
 * .exe into Carpeta.Actualizacion as nuevo.exe and compares its SHA-256 with the published hex
 * value. On a mismatch or any error it falls back to DescargarZipAsync, which fetches the sibling
 * .zip and extracts the same file to the same path. Aplicar takes that path, renames the running
 * .exe to .old, moves the new one into place and sets Relanzar. LanzarSiToca later starts whatever
 * Relanzar points to, and LimpiarRestos removes the .old once the previous process lets go of it.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace AccesoSSH
{
    /// <summary>
    /// Actualización automática.
    ///
    /// El .exe se cambia a mitad de ejecución (el de uno en marcha no deja
    /// sobreescribirlo): se baja el nuevo, se comprueba su huella, se renombra el
    /// que está corriendo al lado (a .old —esto sí lo permite Windows—), se pone
    /// el nuevo en su sitio y se relanza. Al arrancar, .old se borra.
    /// </summary>
    public static class Actualizador
    {
        /// <summary>
        /// Passed by LanzarSiToca to the relaunched process, together with --inicio.
        /// </summary>
        public const string ArgActualizado = "--actualizado";

        /// <summary>Ruta del ejecutable a relanzar, si se ha hecho la sustitución.</summary>
        public static string Relanzar { get; private set; }

        /// <summary>Marca este ejecutable como el relanzado, para que no compruebe otra vez.</summary>
        public static void RelanzarEste() => Relanzar = Environment.ProcessPath;

        /// <summary>"v39" / "V40" → 39 / 40 (0 si no es un número entero)</summary>
        public static int Numero(string v)
        {
            // TrimStart strips every leading v or V, so " v39 " gives "39" and "vV40" gives "40";
            // null becomes an empty string.
            v = (v ?? "").Trim().TrimStart('v', 'V');
            // Anything that is not a whole number, such as "3.9" or an empty string, yields 0.
            return int.TryParse(v, out int n) ? n : 0;
        }

        /// <summary>
        /// Baja del repositorio el ejecutable y devuelve su ruta, o null.
        ///
        /// Se baja el .exe tal cual aparece en "Actualizaciones". Si el descargador —
        /// GitHub, la red, un antivirus— lo corrompe por el camino, la huella no
        /// cuadra con la publicada y entonces se baja el .zip, que trae el mismo .exe.
        ///
        /// La huella se comprueba siempre: no se instala un ejecutable que no es
        /// el publicado.
        /// </summary>
        public static async Task<string> DescargarAsync(string url, string sha256, Action<string> log)
        {
            try
            {
                Directory.CreateDirectory(Carpeta.Actualizacion);
                var destino = Path.Combine(Carpeta.Actualizacion, "nuevo.exe");
                // Removes a file left by an earlier attempt, so a failed download never leaves a
                // stale nuevo.exe behind.
                if (File.Exists(destino)) File.Delete(destino);

                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
                // ResponseHeadersRead lets the body be copied straight to disk instead of being
                // buffered in memory first.
                using (var r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A non-success status throws, which the catch turns into a log line followed
                    // by the .zip fallback.
                    r.EnsureSuccessStatusCode();
                    using var fs = File.Create(destino);
                    await r.Content.CopyToAsync(fs);
                }

                string huella;
                using (var fs = File.OpenRead(destino))
                    huella = Convert.ToHexString(await SHA256.HashDataAsync(fs));
                // ToHexString produces uppercase hex, so the comparison ignores case; a null
                // published hash never matches and also leads to the .zip.
                if (huella.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    return destino;

                File.Delete(destino);
                log("La descarga del .exe no coincide con la publicada (¿bloqueada por un filtro de la red?): probando con el .zip...");
            }
            catch (Exception ex) { log($"[actualizar] descarga: {ex.Message}"); }

            // Reached both after a hash mismatch and after any exception in the direct download.
            return await DescargarZipAsync(url, sha256, log);
        }

        /// <summary>
        /// El .zip trae el mismo .exe. Se baja, se saca el .exe, se comprueba la
        /// huella y se entrega la misma ruta (la que se pasa a <see cref="Aplicar"/>).
        /// </summary>
        static async Task<string> DescargarZipAsync(string url, string sha256, Action<string> log)
        {
            try
            {
                // For example, ".../AccesoSSH.exe" becomes ".../AccesoSSH.zip"; a URL not ending
                // in .exe has no fallback and yields null.
                var zip = url.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? url[..^4] + ".zip" : null;
                if (zip is null) return null;

                var destino = Path.Combine(Carpeta.Actualizacion, "nuevo.exe");

                using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(15) })
                using (var archivo = new ZipArchive(new MemoryStream(await http.GetByteArrayAsync(zip))))
                {
                    // Name excludes folders, so the first .exe entry at any depth is taken;
                    // ExtractToFile overwrites any existing nuevo.exe.
                    var exe = archivo.Entries.FirstOrDefault(x => x.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
                    if (exe is null) { log("[actualizar] el .zip no trae el programa."); return null; }
                    exe.ExtractToFile(destino, true);
                }

                string huella;
                using (var fs = File.OpenRead(destino))
                    huella = Convert.ToHexString(await SHA256.HashDataAsync(fs));
                // The extracted file must match the same published hash, so the .zip route never
                // skips verification.
                if (huella.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    return destino;

                log("La actualización descargada no coincide con la publicada: se descarta.");
                File.Delete(destino);
                return null;
            }
            catch (Exception ex) { log($"[actualizar] descarga .zip: {ex.Message}"); return null; }
        }

        /// <summary>
        /// Deja el ejecutable nuevo en el lugar del que está en marcha y marca
        /// que hay que relanzarlo al salir. Devuelve false si no se ha podido.
        /// </summary>
        public static bool Aplicar(string nuevo, Action<string> log)
        {
            var actual = Environment.ProcessPath;
            // Without a known path to the running file there is nothing to replace.
            if (string.IsNullOrEmpty(actual)) return false;

            var viejo = actual + ".old";
            try
            {
                if (File.Exists(viejo)) File.Delete(viejo);
                // Windows allows renaming a running executable, though not overwriting it; if this
                // fails, nothing has changed yet.
                File.Move(actual, viejo);
            }
            catch (Exception ex)
            {
                log($"No se puede sustituir {Path.GetFileName(actual)} ({ex.Message}). Descarga la versión nueva a mano.");
                return false;
            }

            // If the new file cannot take the original name, the old one is moved back so the
            // program still exists under its usual path.
            try { File.Move(nuevo, actual); }
            catch (Exception ex)
            {
                // Se restaura lo de antes.
                try { File.Move(viejo, actual); } catch { }
                log($"[actualizar] {ex.Message}");
                return false;
            }

            // Set only after both moves succeed, so LanzarSiToca relaunches just a completed
            // replacement.
            Relanzar = actual;
            return true;
        }

        /// <summary>Borra el .old de alguna actualización anterior.</summary>
        public static void LimpiarRestos()
        {
            var actual = Environment.ProcessPath;
            if (string.IsNullOrEmpty(actual)) return;
            var viejo = actual + ".old";
            // Runs in the background without being awaited, because the previous process may still
            // hold the .old file while it exits.
            _ = Task.Run(async () =>
            {
                // Up to 30 attempts 2 seconds apart, about one minute in all; a successful delete
                // ends the loop through the File.Exists check.
                for (int i = 0; i < 30 && File.Exists(viejo); i++)
                {
                    try { File.Delete(viejo); }
                    catch { await Task.Delay(2000); }   // aún está en uso, se reintenta
                }
            });
        }

        /// <summary>
        /// Si se ha hecho una actualización, vuelve a abrir la aplicación para que
        /// empiece ya con el .exe nuevo.
        /// </summary>
        public static void LanzarSiToca()
        {
            // Relanzar is set only by Aplicar or RelanzarEste; otherwise nothing is launched.
            if (Relanzar is null) return;
            try
            {
                // The working directory is set to the executable's own folder, so the new process
                // starts there.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = Relanzar,
                    Arguments = $"{ArgActualizado} --inicio",
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(Relanzar)
                });
            }
            catch { }
        }
    }
}
