/*
 * Los tres miembros de .NET 7 que usa el programa y que .NET Framework 4.8 no tiene, como
 * miembros de extensión estáticos, para que las llamadas de los demás archivos queden como están.
 */
using System.Reflection;
using System.Security.Cryptography;

namespace AccesoSSH;

internal static class Compat
{
    extension(Environment)
    {
        /// <summary>
        /// La ruta del .exe del programa. Se toma del ensamblado de entrada y no del proceso:
        /// bajo Mono el proceso es el propio mono, y Actualizador.Aplicar lo renombraría.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(Convert)
    {
        /// <summary>Los bytes en hexadecimal, en mayúsculas y sin separadores.</summary>
        public static string ToHexString(byte[] datos) => BitConverter.ToString(datos).Replace("-", "");
    }

    extension(SHA256)
    {
        /// <summary>La huella SHA-256 de lo que queda del flujo.</summary>
        public static Task<byte[]> HashDataAsync(Stream flujo)
        {
            using var sha = SHA256.Create();
            return Task.FromResult(sha.ComputeHash(flujo));
        }
    }
}
