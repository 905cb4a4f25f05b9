/*
 * Player settings stored as a JSON file in the data folder. Cargar returns defaults when the file
 * is missing, unreadable or deserializes to null, and Habia records whether it existed. Guardar
 * writes indented JSON and swallows any failure. Cambio compares these values with the live static
 * settings, and Anotar copies those live values in, so saving means Anotar followed by Guardar.
 */
using System.Text.Json;

namespace Stab;

/// <summary>Guarda los ajustes del jugador para que la próxima partida arranque con lo suyo.
/// Es un archivo chiquito — no hay cuentas ni nube, nada más.</summary>
public sealed class Preferencias
{
    public string Nombre { get; set; } = "";
    public int Color { get; set; }
    public int Skin { get; set; }
    public int Sombrero { get; set; }

    public int Punteria { get; set; } = 10;
    public bool AyudaPunteria { get; set; } = true;
    public int VolumenEfectos { get; set; } = 7;
    public int VolumenMusica { get; set; } = 7;
    public bool PantallaCompleta { get; set; }
    public int ModoPantalla { get; set; } = -1;
    public int Resolucion { get; set; }
    public int Idioma { get; set; } = -1;
    public bool CrtEstreno { get; set; }
    public bool CrtActivo { get; set; } = true;
    public int CrtCurva { get; set; }
    public int CrtScan { get; set; } = 7;
    public int CrtVineta { get; set; } = 5;
    public int CrtDesfase { get; set; } = 1;
    public int CrtRayita { get; set; }
    public int[]? Teclas { get; set; }      // los atajos del jugador
    /// <summary>
    /// A mismatch with Atajos.Version counts as a change in Cambio.
    /// </summary>
    public int TeclasVersion { get; set; }  // qué orden guarda: cambiarlo lo reinicia todo

    private static string Carpeta => Instalacion.CarpetaDatos;
    private static string Archivo => Path.Combine(Carpeta, "jugador.json");

    /// <summary>
    /// Set before reading, so a file that exists but fails to load leaves this true while defaults
    /// are returned.
    /// </summary>
    public static bool Habia { get; private set; }

    public static Preferencias Cargar()
    {
        try
        {
            Habia = File.Exists(Archivo);
            if (!Habia) return new Preferencias();
            return JsonSerializer.Deserialize<Preferencias>(File.ReadAllText(Archivo)) ?? new Preferencias();
        }
        catch { return new Preferencias(); }
    }

    public void Guardar()
    {
        try
        {
            Directory.CreateDirectory(Carpeta);
            File.WriteAllText(Archivo, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>Dice si lo que está en pantalla difiere de lo guardado.</summary>
    public bool Cambio(string nombre, int color, int skin, int sombrero)
        => Nombre != nombre || Color != color || Skin != skin || Sombrero != sombrero
        || Punteria != Sensibilidad.Punteria || AyudaPunteria != Sensibilidad.AyudaPunteria
        || VolumenEfectos != AjustesVivos.VolumenEfectos || VolumenMusica != AjustesVivos.VolumenMusica
        || PantallaCompleta != AjustesVivos.PantallaCompleta || ModoPantalla != AjustesVivos.ModoPantalla
        || Resolucion != AjustesVivos.Resolucion || Idioma != (byte)Stab.Idioma.Actual
        || CrtActivo != FiltroCrt.Activo || CrtScan != FiltroCrt.Scan || CrtCurva != FiltroCrt.Curva
        || CrtVineta != FiltroCrt.Vineta || CrtDesfase != FiltroCrt.Desfase || CrtRayita != FiltroCrt.Rayita
        || Teclas == null || TeclasVersion != Atajos.Version || !Teclas.AsSpan().SequenceEqual(Atajos.AGuardar());

    /// <summary>
    /// Copies exactly the fields Cambio compares.
    /// </summary>
    public void Anotar(string nombre, int color, int skin, int sombrero)
    {
        Nombre = nombre; Color = color; Skin = skin; Sombrero = sombrero;
        Punteria = Sensibilidad.Punteria; AyudaPunteria = Sensibilidad.AyudaPunteria;
        VolumenEfectos = AjustesVivos.VolumenEfectos; VolumenMusica = AjustesVivos.VolumenMusica;
        PantallaCompleta = AjustesVivos.PantallaCompleta; ModoPantalla = AjustesVivos.ModoPantalla;
        Resolucion = AjustesVivos.Resolucion; Idioma = (byte)Stab.Idioma.Actual;
        CrtActivo = FiltroCrt.Activo; CrtScan = FiltroCrt.Scan; CrtCurva = FiltroCrt.Curva;
        CrtVineta = FiltroCrt.Vineta; CrtDesfase = FiltroCrt.Desfase; CrtRayita = FiltroCrt.Rayita;
        Teclas = Atajos.AGuardar();
        TeclasVersion = Atajos.Version;
    }
}

/// <summary>Los ajustes vigentes en esta sesión.</summary>
public static class AjustesVivos
{
    public static bool PantallaCompleta;
    public static int ModoPantalla;
    public static int Resolucion;
    public static int VolumenEfectos = 7, VolumenMusica = 7;
}

/// <summary>Qué tanto le creen al control: más arriba, más directa la mira.</summary>
public static class Sensibilidad
{
    public static int Punteria = 10;
    public static bool AyudaPunteria = true;
    /// <summary>
    /// Below 10 the factor is Punteria squared over 100: 5 gives 0.25 and 9 gives 0.81. At 10 or
    /// more it is 1, and MandoControl then uses the raw stick angle.
    /// </summary>
    public static float Factor => Punteria < 10 ? Punteria * Punteria / 100f : 1f;
}
