using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Paleta visual del juego: colores fijos de la interfaz y plantillas de
/// personaje, sombrero y cuchillo. Las plantillas se cargan de skins.json,
/// con valores de fabrica como respaldo.
/// </summary>
public static class Paleta
{
    public static readonly Color Fondo = new Color(15, 16, 22, 255);
    public static readonly Color Piso = new Color(30, 33, 44, 255);
    public static readonly Color PisoAlterno = new Color(34, 38, 50, 255);
    public static readonly Color Oro = new Color(242, 193, 78, 255);
    public static readonly Color Plata = new Color(198, 205, 220, 255);
    public static readonly Color Bronce = new Color(205, 127, 62, 255);
    public static readonly Color Reja = new Color(42, 47, 62, 255);
    public static readonly Color Pared = new Color(58, 65, 85, 255);
    public static readonly Color ParedBrillo = new Color(80, 90, 115, 255);
    public static readonly Color ParedSombra = new Color(22, 25, 34, 255);
    public static readonly Color Texto = new Color(232, 236, 244, 255);
    public static readonly Color TextoTenue = new Color(140, 150, 170, 255);
    public static readonly Color Acento = new Color(255, 209, 102, 255);
    public static readonly Color Peligro = new Color(228, 87, 46, 255);
    public static readonly Color Bueno = new Color(64, 232, 120, 255);
    /// <summary>El rojo de los eliminados.</summary>
    public static readonly Color Eliminado = new Color(204, 22, 44, 255);
    /// <summary>Sombra de contacto translúcida.</summary>
    public static readonly Color Sombra = new Color(0, 0, 0, 55);

    /// <summary>Plantillas de personaje. Se reemplazan enteras por skins.json</summary>
    public static ColorPersonaje[] Personajes { get; private set; } = FabricaPersonajes();
    public static SkinCuchillo[] Cuchillos { get; private set; } = FabricaCuchillos();
    public static Sombrero[] Sombreros { get; private set; } = FabricaSombreros();

    /// <summary>
    /// These are the built-in defaults, used when skins.json is missing, unreadable, or has an
    /// empty list.
    /// </summary>
    private static ColorPersonaje[] FabricaPersonajes() => new[]
    {
        new ColorPersonaje("Rojo", new Color(228, 87, 46, 255)),
        new ColorPersonaje("Cian", new Color(23, 190, 187, 255)),
        new ColorPersonaje("Amarillo", new Color(242, 193, 78, 255)),
        new ColorPersonaje("Violeta", new Color(155, 93, 229, 255)),
    };

    private static Sombrero[] FabricaSombreros() => new[]
    {
        new Sombrero("Sin nada", "ninguno", Color.Black, Color.Black),
        new Sombrero("Gorra", "gorra", new Color(228, 87, 46, 255), new Color(158, 42, 14, 255)),
    };

    private static SkinCuchillo[] FabricaCuchillos() => new[]
    {
        new SkinCuchillo("Daga", "daga", new Color(216, 222, 233, 255), new Color(76, 86, 106, 255)),
        new SkinCuchillo("Machete", "machete", new Color(201, 209, 219, 255), new Color(27, 73, 101, 255)),
    };

    /// <summary>La medalla de los tres primeros puestos: Oro, Plata y Bronce
    /// de esta misma paleta. Los demas puestos no llevan medalla.</summary>
    public static Color? Medalla(int puesto) => puesto switch
    {
        1 => Oro,
        2 => Plata,
        3 => Bronce,
        _ => null,
    };

    /// <summary>
    /// Los dos colores de un partido por equipos: dos plantillas distintas de
    /// Personajes (de las primeras 14), sorteadas hasta 24 veces hasta que
    /// queden lejos a la vista; si no, queda el ultimo intento.
    /// </summary>
    public static int[] SortearColoresDeEquipo()
    {
        // Only the first 14 templates are used, even if more are loaded.
        int n = Math.Min(Personajes.Length, 14);
        // With fewer than two templates, two distinct indices cannot be drawn, so fixed values are
        // returned.
        if (n < 2) return new[] { Ajustes.ColorEquipoVerde, Ajustes.ColorEquipoRojo };
        int equipoA = 0, equipoB = 1;
        for (int intento = 0; intento < 24; intento++)
        {
            equipoA = Random.Shared.Next(n);
            // The second index is drawn from n-1 values and shifted past the first one, so the two
            // are always different without retrying. For example, with n=4 and equipoA=2, a draw of
            // 2 becomes 3.
            equipoB = Random.Shared.Next(n - 1);
            if (equipoB >= equipoA) equipoB++;
            // If none of the 24 tries is far enough apart, the last pair is kept, which is
            // distinct but may look alike.
            if (Lejos(Personajes[equipoA].Tono, Personajes[equipoB].Tono)) break;
        }
        return new[] { equipoA, equipoB };
    }

    /// <summary>¿Dos tonos se distinguen a la vista? ... distancia RGB cuadrada, y 130 de tolerancia.</summary>
    private static bool Lejos(Color x, Color y)
    {
        float dr = x.R - y.R, dg = x.G - y.G, db = x.B - y.B;
        // 16900 is 130 squared, so this compares the Euclidean RGB distance with 130 without
        // taking a square root.
        return dr * dr + dg * dg + db * db > 16900f;
    }

    /// <summary>La plantilla <c>i</c>, dando la vuelta a la lista (tambien con
    /// indices negativos). Se lee cada vez, asi que una recarga se ve en caliente.</summary>
    public static ColorPersonaje Personaje(int i) => Personajes[((i % Personajes.Length) + Personajes.Length) % Personajes.Length];
    /// <summary>
    /// The double modulo keeps negative indices in range; for example, with 4 items, -1 gives
    /// ((-1%4)+4)%4 = 3.
    /// </summary>
    public static SkinCuchillo Cuchillo(int i) => Cuchillos[((i % Cuchillos.Length) + Cuchillos.Length) % Cuchillos.Length];
    public static Sombrero SombreroDe(int i) => Sombreros[((i % Sombreros.Length) + Sombreros.Length) % Sombreros.Length];

    /// <summary>Carga colores, sombreros y cuchillos (con sus formas) de skins.json</summary>
    public static void Cargar(string carpetaRecursos)
    {
        var ruta = Path.Combine(carpetaRecursos, "skins.json");
        // Without the file, the built-in defaults or the previously loaded lists stay in place.
        if (!File.Exists(ruta)) return;
        try
        {
            // A missing required field or a wrong type throws and aborts the rest of the load. Any
            // list already replaced before that point stays replaced.
            using var doc = JsonDocument.Parse(File.ReadAllText(ruta));
            var raiz = doc.RootElement;
            if (raiz.TryGetProperty("personajes", out var perss))
            {
                var lista = new System.Collections.Generic.List<ColorPersonaje>();
                foreach (var p in perss.EnumerateArray())
                    lista.Add(new ColorPersonaje(
                        p.GetProperty("nombre").GetString() ?? "?", DesdeHex(p.GetProperty("hex").GetString())));
                // Each list is replaced only after it is fully built, so a failure partway through
                // never leaves a half-filled array.
                if (lista.Count > 0) Personajes = lista.ToArray();
            }
            if (raiz.TryGetProperty("sombreros", out var sombs))
            {
                var lista = new System.Collections.Generic.List<Sombrero>();
                foreach (var s in sombs.EnumerateArray())
                    lista.Add(new Sombrero(
                        s.GetProperty("nombre").GetString() ?? "?",
                        s.GetProperty("forma").GetString() ?? "ninguno",
                        DesdeHex(s.GetProperty("principal").GetString()),
                        DesdeHex(s.GetProperty("detalle").GetString()),
                        Numero(s, "ancho", 1.2f),
                        Numero(s, "dx", 0f),
                        Numero(s, "dy", 0f)));
                if (lista.Count > 0) Sombreros = lista.ToArray();
            }
            if (raiz.TryGetProperty("cuchillos", out var cuchs))
            {
                var lista = new System.Collections.Generic.List<SkinCuchillo>();
                foreach (var c in cuchs.EnumerateArray())
                    lista.Add(new SkinCuchillo(
                        c.GetProperty("nombre").GetString() ?? "?",
                        c.TryGetProperty("forma", out var f) ? (f.GetString() ?? "daga") : "daga",
                        DesdeHex(c.GetProperty("hoja").GetString()),
                        DesdeHex(c.GetProperty("mango").GetString()),
                        Numero(c, "largo", 1f),
                        Numero(c, "agarre", 0.35f)));
                if (lista.Count > 0) Cuchillos = lista.ToArray();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("[stab] no pude leer skins.json (" + ex.Message + "), uso los colores de fabrica");
        }
    }

    /// <summary>Numero de skins.json, o el de respaldo si el archivo no lo trae</summary>
    private static float Numero(JsonElement obj, string campo, float porDefecto)
    {
        // A missing field, or one that is not a number (for example, a string), falls back to the
        // default instead of throwing.
        return obj.TryGetProperty(campo, out var e) && e.ValueKind == JsonValueKind.Number ? e.GetSingle() : porDefecto;
    }

    /// <summary>"#RRGGBB" (con o sin numeral) a su Color ... magenta si esta mal escrito</summary>
    public static Color DesdeHex(string hex)
    {
        // Magenta marks a bad value so it stands out, and it does not abort the load.
        if (string.IsNullOrWhiteSpace(hex)) return Color.Magenta;
        hex = hex.TrimStart('#');
        // The string must have exactly six hex digits, so short or alpha forms such as "#RGB" or
        // "#RRGGBBAA" are rejected.
        if (hex.Length != 6 || !uint.TryParse(hex, NumberStyles.HexNumber, null, out var v)) return Color.Magenta;
        // The channels are unpacked from the 24-bit value; for example, "FF8000" gives 255, 128
        // and 0, with full alpha.
        return new Color((byte)(v >> 16), (byte)((v >> 8) & 0xff), (byte)(v & 0xff), (byte)255);
    }

    /// <summary>
    /// Mezcla de dos colores: t = 0 ... el primero, t = 1 ... el segundo.
    /// </summary>
    public static Color Mezclar(Color a, Color b, float t)
    {
        // t is clamped, so the channels stay between a and b and the byte casts cannot wrap.
        t = Math.Clamp(t, 0f, 1f);
        return new Color(
            (byte)(a.R + (b.R - a.R) * t),
            (byte)(a.G + (b.G - a.G) * t),
            (byte)(a.B + (b.B - a.B) * t),
            (byte)(a.A + (b.A - a.A) * t));
    }

    /// <summary>El mismo tono con otra transparencia</summary>
    public static Color ConAlfa(Color c, float alfa)
        => new Color(c.R, c.G, c.B, (byte)Math.Clamp(alfa * 255f, 0f, 255f));

    /// <summary>Más oscuro en la misma proporción</summary>
    public static Color Oscurecer(Color c, float f)
        => new Color((byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f), c.A);

    /// <summary>
    /// Tinte vibrante del mismo tono: mismo matiz, más vivo. Lleva la
    /// saturación y el brillo al menos a sus mínimos, por lo tanto nunca
    /// sale más tenue que la referencia.
    /// </summary>
    public static Color Vibrante(Color c, float satMinima = 0.72f, float brilloMinimo = 0.86f)
    {
        float r = c.R / 255f, g = c.G / 255f, b = c.B / 255f;
        float max = MathF.Max(r, MathF.Max(g, b));
        float min = MathF.Min(r, MathF.Min(g, b));
        float delta = max - min;
        // Grey values have no hue, so they are returned unchanged.
        if (delta < 0.008f) return c;   // acromático: no se inventa un color que nunca existió

        // matiz (0..360) + saturación y brillo originales
        float matiz;
        // C# % keeps the sign, so a negative hue is possible here; it is corrected after the
        // multiplication by 60.
        if (max == r) matiz = ((g - b) / delta) % 6f;
        else if (max == g) matiz = (b - r) / delta + 2f;
        else matiz = (r - g) / delta + 4f;
        matiz *= 60f;
        // For example, -30 becomes 330.
        if (matiz < 0) matiz += 360f;

        // Saturation and brightness are only raised, never lowered, to the minimums.
        float sat = MathF.Max(max <= 0 ? 0f : delta / max, satMinima);
        float v = MathF.Max(max, brilloMinimo);

        // This is the standard HSV-to-RGB conversion: vC is the chroma, x is the second component
        // and m lifts all channels to the value.
        float vC = v * sat;
        float x = vC * (1f - MathF.Abs((matiz / 60f) % 2f - 1f));
        float m = v - vC;
        var (r1, g1, b1) = matiz < 60 ? (vC, x, 0f)
            : matiz < 120 ? (x, vC, 0f)
            : matiz < 180 ? (0f, vC, x)
            : matiz < 240 ? (0f, x, vC)
            : matiz < 300 ? (x, 0f, vC)
            : (vC, 0f, x);
        // Each channel is at most v, which is at most 1, so the byte cast stays within 0..255.
        // Alpha is kept from the input.
        return new Color(
            (byte)((r1 + m) * 255f),
            (byte)((g1 + m) * 255f),
            (byte)((b1 + m) * 255f),
            c.A);
    }
}

/// <summary>Personaje jugador: rótulo de la plantilla y su color de piel.</summary>
public readonly record struct ColorPersonaje(string Nombre, Color Tono);

/// <summary>Cuchillo: color de la hoja y del mango, más su FORMA (p. ej. "daga" o "machete").</summary>
public readonly record struct SkinCuchillo(string Nombre, string Forma, Color Hoja, Color Mango,
    float Largo = 1f, float Agarre = 0.35f);

/// <summary>Sombrero: forma + color principal + color de detalle.</summary>
public readonly record struct Sombrero(string Nombre, string Forma, Color Principal, Color Detalle,
    float Ancho = 1.2f, float Dx = 0f, float Dy = 0f);
