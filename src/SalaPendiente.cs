namespace Stab;

/// <summary>
/// La sala de la que el jugador salio a medias (alt-tab, un cierre sin aviso),
/// anotada para que al volver se le ofrezca regresar. Vive en la carpeta de datos de la
/// instalacion (sala.json) y vale mientras la sala pueda seguir viva (150 s); se anota
/// al entrar y se olvida al salir.
/// </summary>
public sealed class SalaPendiente
{
    public string Codigo { get; set; } = "";

    /// <summary>Cuando se anoto, en segundos desde 1970 UTC (para saber si ya expiro).</summary>
    public long Cuando { get; set; }

    private static string Archivo => Path.Combine(Instalacion.CarpetaDatos, "sala.json");

    /// <summary>
    /// Not used in this file.
    /// </summary>
    public const float CadaCuanto = 15f;

    public static void Anotar(string codigo)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Archivo)!);
            SalaPendiente sp = new() { Codigo = codigo, Cuando = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
            File.WriteAllText(Archivo, System.Text.Json.JsonSerializer.Serialize(sp));
        }
        catch { /* no anotar no es fatal: solo se pierde el regreso */ }
    }

    public static void Olvidar()
    {
        try { if (File.Exists(Archivo)) File.Delete(Archivo); }
        catch { }
    }

    /// <summary>El codigo de la sala desde la que se salio, o null si no hay una valida.</summary>
    public static string? Hay()
    {
        try
        {
            if (!File.Exists(Archivo)) return null;
            SalaPendiente? sp = System.Text.Json.JsonSerializer.Deserialize<SalaPendiente>(File.ReadAllText(Archivo));
            // A missing or empty code means nothing to return to, even if the file is fresh.
            if (sp is null || sp.Codigo.Length == 0) return null;
            long edad = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - sp.Cuando;
            // A negative age (clock moved back) is treated as invalid; 150 s matches the lifetime
            // in the class comment and in Quedan.
            return edad >= 0 && edad < 150f ? sp.Codigo : null;
        }
        catch { return null; }
    }

    /// <summary>Segundos que le quedan al pendiente (0 si no hay o ya expiro).</summary>
    public static int Quedan()
    {
        try
        {
            if (!File.Exists(Archivo)) return 0;
            SalaPendiente? sp = System.Text.Json.JsonSerializer.Deserialize<SalaPendiente>(File.ReadAllText(Archivo));
            if (sp is null) return 0;
            long edad = DateTimeOffset.UtcNow.ToUnixTimeSeconds() - sp.Cuando;
            // Unlike Hay, an empty Codigo still counts down here. Age 40 s gives 110; age 200 s is
            // clamped to 0; a negative age gives more than 150.
            return (int)Math.Max(0f, 150f - edad);
        }
        catch { return 0; }
    }
}
