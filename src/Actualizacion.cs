using System.Text;
using System.Text.Json;

namespace Stab;

/// <summary>
/// Te avisa cuando hay una version nueva, te la baja y te la instala.
///
/// Pregunta a <c>version.php</c> (o a <c>version-pruebas.php</c> si esta es de
/// pruebas) en tu tienda. Para instalar, baja la nueva a la carpeta temporal,
/// comprueba que es la que toca y la abre para que se instale y vuelva a abrir el juego.
/// </summary>
public static class Actualizacion
{
    public static bool Consultada  { get; private set; }
    public static bool Obligatoria { get; private set; }
    public static bool Sugerida    { get; private set; }
    public static string Ultima    { get; private set; } = "";
    public static string Minima    { get; private set; } = "";
    public static string Notas     { get; private set; } = "";
    public static string Url       { get; private set; } = "";
    public static string Discord   { get; private set; } = "";

    /// <summary>Version del exe que esta corriendo ahora mismo.</summary>
    public static string Actual
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // Only the first three parts are kept and the revision is dropped. With no assembly
            // version, this reports "0.0.0".
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>
    /// Si esta que corre es de &lsquo;pruebas&rsquo;. Se le nota porque su
    /// version termina en un numero que no es cero.
    /// </summary>
    public static bool DePrueba
    {
        get
        {
            var trozos = Actual.Split('.');
            // A test build is one whose third part is a nonzero number: "1.4.2" is a test build,
            // "1.4.0" is not. With fewer than three parts, it is not a test build.
            return trozos.Length >= 3 && int.TryParse(trozos[2], out var b) && b != 0;
        }
    }

    /// <summary>El archivo al que le pregunta por la version: de pruebas o de verdad.</summary>
    public static string Anunciador => DePrueba ? "version-pruebas.php" : "version.php";

    /// <summary>
    /// Pregunta por si hay algo nuevo, en segundo plano.
    /// </summary>
    public static void Consultar(string urlLibreta)
    {
        // This is fire-and-forget and nothing awaits it. The properties are written from a worker
        // thread, and Consultada turns true in the finally, so it also marks a failed check.
        _ = Task.Run(async () =>
        {
            try
            {
                using var cliente = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
                var texto = await cliente.GetStringAsync(Licencia.Raiz(urlLibreta) + "/" + Anunciador);
                using var doc = JsonDocument.Parse(texto);
                var r = doc.RootElement;
                // A missing field becomes "". A field that is present but not a string makes
                // GetString throw, and the catch then leaves any fields already written in place.
                Ultima  = r.TryGetProperty("version", out var v)  ? v.GetString() ?? "" : "";
                Minima  = r.TryGetProperty("minima",  out var m)  ? m.GetString() ?? "" : "";
                Notas   = r.TryGetProperty("notas",   out var n)  ? n.GetString() ?? "" : "";
                Url     = r.TryGetProperty("url",     out var u)  ? u.GetString() ?? "" : "";
                Discord = r.TryGetProperty("discord", out var d)  ? d.GetString() ?? "" : "";

                // An empty or unreadable Minima counts as 0.0.0, so it never makes the update
                // mandatory. Sugerida is only set when the update is not mandatory.
                Obligatoria = Comparar(Actual, Minima) < 0;
                Sugerida    = !Obligatoria && Comparar(Actual, Ultima) < 0;
            }
            catch
            {
                // Si no hay Internet, o el servidor no contesta, se sigue jugando con
                // lo que hay. El juego nunca se queda bloqueado por una actualizacion.
            }
            finally
            {
                Consultada = true;
            }
        });
    }

    /// <summary>
    /// Compares part by part as numbers, so "1.10.0" is greater than "1.9.0". Missing or
    /// non-numeric parts count as 0, and anything after the third part is ignored. Returns -1, 0 or
    /// 1.
    /// </summary>
    public static int Comparar(string a, string b)
    {
        var qa = Trozos(a);
        var qb = Trozos(b);
        for (int i = 0; i < 3; i++)
        {
            if (qa[i] != qb[i]) return qa[i] < qb[i] ? -1 : 1;
        }
        return 0;
    }

    private static int[] Trozos(string version)
    {
        var t = (version ?? "").Split('.');
        var r = new int[3];
        for (int i = 0; i < 3; i++)
        {
            r[i] = i < t.Length && int.TryParse(t[i], out var k) ? k : 0;
        }
        return r;
    }

    /// <summary>Cuanto se lleva bajado, de 0 a 1, y que se esta haciendo.</summary>
    public static float Avance    { get; private set; }
    public static string Estado   { get; private set; } = "";

    /// <summary>
    /// Baja la version nueva a la carpeta temporal, comprueba que sirve y la abre
    /// para que se instale y vuelva a abrir el juego.
    /// Si algo falla, no se instala nada: se anota en <see cref="Estado"/> y se sigue
    /// con la de siempre.
    /// </summary>
    public static async Task<bool> Bajar()
    {
        // Url is only filled by a successful Consultar that received a "url" field.
        if (string.IsNullOrEmpty(Url))
        {
            Estado = "El servidor no dijo de donde bajarlo.";
            return false;
        }

        try
        {
            Estado  = "Bajando la version nueva...";
            Avance  = 0f;
            // The name is built from Ultima, so an empty Ultima gives "STAB-.exe". File.Create
            // replaces any earlier file with the same name.
            var destino = Path.Combine(Path.GetTempPath(), $"STAB-{Ultima}.exe");

            // This timeout covers the whole download, not just the headers.
            using var cliente = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            // ResponseHeadersRead lets the body be streamed in chunks so Avance can move. The
            // closing brace of this block disposes both streams, so the file is closed before its
            // version is read or it is launched.
            using (var respuesta = await cliente.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead))
            {
                respuesta.EnsureSuccessStatusCode();
                // Without a Content-Length header, total is 0 and Avance stays at 0 for the whole
                // download.
                var total = respuesta.Content.Headers.ContentLength ?? 0L;
                long hechos = 0;
                await using var entrada = await respuesta.Content.ReadAsStreamAsync();
                await using var salida  = File.Create(destino);
                var buffer = new byte[81920];
                int leidos;
                while ((leidos = await entrada.ReadAsync(buffer)) > 0)
                {
                    await salida.WriteAsync(buffer.AsMemory(0, leidos));
                    hechos += leidos;
                    // For example, 40960 of 163840 bytes gives 0.25.
                    if (total > 0) Avance = hechos / (float)total;
                }
            }

            // Un poco de sanidad antes de instalar nada: la version que lleva escrita
            // el archivo bajado no puede ser menor que la minima ni igual a la que ya hay.
            var versionBajada = VersionDe(destino);

            // An empty versionBajada (the file could not be read) skips both version checks.
            if (versionBajada.Length > 0 && Comparar(versionBajada, Minima) < 0)
            {
                Estado = $"Bajo la {versionBajada} y hace falta la {Minima}: no la instalo para no quedar dando vueltas.";
                return false;
            }
            if (versionBajada.Length > 0 && Comparar(versionBajada, Actual) == 0)
            {
                Estado = $"Bajo la misma {versionBajada} que ya tienes: el servidor esta entregando un archivo viejo.";
                return false;
            }

            // Y la de evaluacion no se instala: sustituiria la buena.
            var nombre = ProductoDe(destino);
            if (nombre.Contains("DEMO", StringComparison.OrdinalIgnoreCase)) // StringComparison.OrdinalIgnoreCase: sin cambiar de idioma según el PC
            {
                Estado = "Lo que bajo es una copia de evaluacion, no el juego: no la instalo.";
                return false;
            }

            Estado = "Instalando...";

            // UseShellExecute lets the .exe be opened directly. True is returned as soon as it
            // starts, without waiting for it. A failure to start ends up in the catch.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = destino,
                Arguments = "--instalar-y-abrir",
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception e)
        {
            // Any failure, including an HTTP error status, leaves its message in Estado.
            Estado = "No pude actualizar: " + e.Message;
            return false;
        }
    }
    /// <summary>El nombre de producto que lleva escrito el propio .exe: el de la demo le delata.</summary>
    private static string ProductoDe(string ruta)
    {
        // A missing name or any read error gives "", and "" never contains "DEMO".
        try { return System.Diagnostics.FileVersionInfo.GetVersionInfo(ruta).ProductName ?? ""; }
        catch { return ""; }
    }

    /// <summary>La version que lleva escrita el propio .exe bajado.</summary>
    private static string VersionDe(string ruta)
    {
        // An exception gives "", which makes Bajar skip its version checks.
        try
        {
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(ruta);
            return $"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}";
        }
        catch { return ""; }
    }
}
