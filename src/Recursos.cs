using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Los recursos del juego (imagenes, audio) y su fallback embebido.
///
/// Normalmente la carpeta recursos del lado del ejecutable manda (asi puedes cambiar la
/// skin de una instalacion repartida). Si por algun motivo esa carpeta falta o esta
/// incompleta (un zip bajado a medias, un antivirus que se llevo un archivo, etc.) los
/// recursos se sacan de adentro del propio ejecutable y se escriben a una carpeta
/// temporal, y el juego no se queda sin casco ni sin sonidos.
/// </summary>
public static class Recursos
{
    private static string? _carpeta;

    /// <summary>Carpeta final desde donde se cargan los recursos. Se decide una sola vez.</summary>
    public static string Carpeta => _carpeta ?? (_carpeta = Resolver());

    /// <summary>externa si esta intacta, si no la que venga embebida dentro del programa.</summary>
    private static string Resolver()
    {
        string externa = Path.Combine(AppContext.BaseDirectory, "recursos");
        if (Directory.Exists(externa) && Completa(externa)) return externa;
        return Desempacar();
    }

    /// <summary>
    /// La carpeta externa tiene todo lo que esta version empaquetada necesita: vale
    /// cualquier carpeta que tenga cada uno de los archivos embebidos (se puede agregar o
    /// mejorar uno solo sin reinstalar); si no hay nada embebido (corrida suelta de
    /// desarrollo), basta con que traiga algo.
    /// </summary>
    private static bool Completa(string carpeta)
    {
        var nombres = Assembly.GetExecutingAssembly().GetManifestResourceNames()
            .Where(n => n.StartsWith("recursos/", StringComparison.Ordinal))
            .Select(n => n["recursos/".Length..]).ToList();
        // With nothing embedded there is no list to check against, so any file at all counts as
        // complete; an empty folder does not.
        if (nombres.Count == 0) return Directory.EnumerateFiles(carpeta).Any();
        foreach (var nombre in nombres)
            if (!File.Exists(Path.Combine(carpeta, nombre)))
            {
                Console.WriteLine($"[stab] a la carpeta recursos le falta {nombre}: uso los de adentro del ejecutable");
                return false;
            }
        return true;
    }

    /// <summary>
    /// Saca los recursos embebidos a una carpeta temporal, reutilizando la de un lanzamiento
    /// anterior con la misma huella (tamaños), para no reescribir en cada corrida; las
    /// carpetas de otras huellas se borran.
    /// </summary>
    private static string Desempacar()
    {
        var asm = Assembly.GetExecutingAssembly();
        var nombres = asm.GetManifestResourceNames()
            .Where(n => n.StartsWith("recursos/", StringComparison.Ordinal))
            .OrderBy(n => n, StringComparer.Ordinal).ToList();
        if (nombres.Count == 0)
            // sin recursos embebidos (corrida suelta desde bin/): se alcanza la carpeta y ya
            return Path.Combine(AppContext.BaseDirectory, "recursos");

        // The folder name depends on version, names and sizes, so two builds never overwrite each
        // other's extraction.
        string carpeta = Path.Combine(Path.GetTempPath(), "stab-recursos-" + Firma(asm, nombres));
        Directory.CreateDirectory(carpeta);
        // Cleanup runs after creating the current folder and skips it by name, so its files from
        // an earlier launch survive and can be reused below.
        Limpiar(carpeta);
        foreach (var nombre in nombres)
        {
            string dest = Path.Combine(carpeta, nombre["recursos/".Length..]);
            using Stream? origen = asm.GetManifestResourceStream(nombre);
            if (origen is null) continue;
            // Only the length is compared, not the content: a same-size file that was changed is
            // kept. Firma already changes the folder name when any size or the version changes.
            if (File.Exists(dest) && new FileInfo(dest).Length == origen.Length)
                continue; // ya esta igual de un lanzamiento pasado
            using var destino = File.Create(dest);
            origen.CopyTo(destino);
        }
        Console.WriteLine($"[stab] {nombres.Count} recursos en {carpeta}");
        return carpeta;
    }

    /// <summary>Huella de version + nombres + tamaños: cambia si cambia el juego o sus recursos.</summary>
    private static string Firma(Assembly ensamblado, List<string> nombres)
    {
        // With no assembly version "0" is used, so then only resource names and sizes move the
        // fingerprint.
        StringBuilder sb = new(ensamblado.GetName().Version?.ToString() ?? "0");
        foreach (var nombre in nombres)
        {
            using Stream? s = ensamblado.GetManifestResourceStream(nombre);
            sb.Append(nombre).Append(':').Append(s?.Length ?? 0).Append(';');
        }
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // Ten hex characters (40 bits of the SHA-256) are enough to tell builds apart in a folder
        // name.
        return Convert.ToHexString(hash)[..10].ToLowerInvariant();
    }

    /// <summary>Borra carpetas viejas con el mismo prefijo, salvo la actual.</summary>
    private static void Limpiar(string actual)
    {
        try
        {
            // Directory.Delete throws on a file held open, and the catch then stops the loop, so
            // later old folders wait for another launch.
            foreach (var dir in Directory.EnumerateDirectories(Path.GetTempPath(), "stab-recursos-*"))
                if (!string.Equals(dir, actual, StringComparison.OrdinalIgnoreCase))
                    Directory.Delete(dir, recursive: true);
        }
        catch { /* una carpeta en uso (otro lanzamiento abierto) no es grave */ }
    }
}
