using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Stab;

/// <summary>
/// La licencia de esta PC: la llave guardada en licencia.json, si el servidor la valido
/// en esta corrida, y el numero de esta maquina. La llave se mira y se valida siempre contra el
/// servidor, en la carpeta de la libreta que se este usando.
/// </summary>
public static class Licencia
{
    private sealed class Datos
    {
        public string Llave { get; set; } = "";
    }

    /// <summary>El servidor acepto la llave de esta maquina en esta corrida; no se guarda.</summary>
    public static bool Validada { get; private set; }
    /// <summary>La llave guardada, ya limpia ("STAB-XXXX-XXXX"), o "" si no hay.</summary>
    public static string Llave { get; private set; } = "";
    /// <summary>El numero de esta PC: siempre el mismo, y viaja tal cual en la direccion.</summary>
    public static string Maquina { get; } = Huella();
    /// <summary>Por que fallo la ultima validacion.</summary>
    public static string Problema { get; private set; } = "";

    /// <summary>La libreta que se usa (la de --libreta); null si es la de siempre.</summary>
    private static string? _libreta;

    private static string Archivo => Path.Combine(Instalacion.CarpetaDatos, "licencia.json");

    /// <summary>Lee la licencia guardada y anota la libreta que se usa.</summary>
    public static void Cargar(string? libreta = null)
    {
        _libreta = libreta;
        try
        {
            if (!File.Exists(Archivo)) return;
            var datos = JsonSerializer.Deserialize<Datos>(File.ReadAllText(Archivo)) ?? new Datos();
            Llave = LimpiarLlave(datos.Llave ?? "");
        }
        catch { /* sin licencia guardada */ }
    }

    /// <summary>
    /// La carpeta de la libreta que se usa, sin la barra final: ahi viven cuentas.php y
    /// version.php. Sin --libreta es la carpeta de <paramref name="urlPorDefecto"/>.
    /// </summary>
    public static string Raiz(string urlPorDefecto)
    {
        string url = _libreta ?? urlPorDefecto;
        return url[..url.LastIndexOf('/')];
    }

    /// <summary>
    /// Lo que se escribio o pego, en la forma de la llave: "54ds-4na3" → "STAB-54DS-4NA3".
    /// A medio escribir sale a medias ("54D" → "STAB-54D"), y "" sigue siendo "".
    /// </summary>
    public static string LimpiarLlave(string llave)
    {
        // Same rule as the paste on the key screen, so cleaning twice gives the same key.
        string limpio = PantallaLlave.SoloLlave(llave);
        if (limpio.Length == 0) return "";
        return limpio.Length <= 4 ? "STAB-" + limpio : "STAB-" + limpio[..4] + "-" + limpio[4..];
    }

    /// <summary>
    /// Pregunta al servidor si la llave existe y se puede usar, sin canjearla ni abrir nada.
    /// Devuelve "" si sirve o el motivo para mostrar.
    /// </summary>
    public static async Task<string> Ver(string llave)
    {
        var json = await CuentaLocal.Pedir(new Dictionary<string, string>
        { ["a"] = "ver", ["l"] = LimpiarLlave(llave), ["m"] = Maquina });
        // Only an answer without "error" says yes; anything else keeps the key screen shut.
        return json is { } r ? Motivo(r) ?? "" : "No pude hablar con el servidor. Revisa la conexion.";
    }

    /// <summary>
    /// Lo que dice el servidor cuando no acepta la llave, en claro; null si la acepto.
    /// The reasons are the room directory's: "llave" with a "motivo", or "canjeada".
    /// </summary>
    private static string? Motivo(JsonElement json)
    {
        if (!json.TryGetProperty("error", out var error)) return null;
        string? motivo = json.TryGetProperty("motivo", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
        return (error.ValueKind == JsonValueKind.String ? error.GetString() : null, motivo) switch
        {
            ("canjeada", _) => "Esa llave ya esta canjeada en una cuenta: entra con esa cuenta.",
            (_, "desconocida") => "Esa llave no existe. Revisa que este bien escrita.",
            (_, "revocada") => "Esa llave fue dada de baja.",
            (_, "otra_maquina") => "Esa llave ya se esta usando en otra PC.",
            _ => "El servidor no acepto la llave.",
        };
    }

    /// <summary>
    /// Valida la llave de esta maquina contra la libreta. Si el servidor la acepta queda
    /// validada y guardada; si no, el motivo queda en <see cref="Problema"/>.
    /// </summary>
    public static async Task<bool> Validar(string llave, string urlLibreta)
    {
        // The key goes as l=, like on every request to the libreta, and from here on it is this one.
        Llave = LimpiarLlave(llave);
        var libreta = new Libreta(urlLibreta);
        bool ok = await libreta.Pedir("a=validar") is not null;
        Problema = libreta.Problema;
        if (!ok) return false;
        Validada = true;
        Guardar();
        return true;
    }

    private static void Guardar()
    {
        try
        {
            Directory.CreateDirectory(Instalacion.CarpetaDatos);
            File.WriteAllText(Archivo, JsonSerializer.Serialize(new Datos { Llave = Llave },
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* si no se puede guardar, se queda en memoria */ }
    }

    /// <summary>
    /// Huella de la maquina y su usuario: 32 cifras hexadecimales, sin nada que haya que
    /// escapar en una direccion.
    /// </summary>
    private static string Huella()
    {
        string idLinux = "";
        try { if (File.Exists("/etc/machine-id")) idLinux = File.ReadAllText("/etc/machine-id").Trim(); }
        catch { }
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}|{idLinux}"));
        return Convert.ToHexString(bytes, 0, 16).ToLowerInvariant();
    }
}
