using System.Numerics;
using System.Text.Json;

namespace Stab;

// mapas en texto. el juego arranca sin leer nada, con sus mapas de
// siempre, asi que si el archivo no esta, no se nota la diferencia
public static class Mapas
{
    // lee carpetaRecursos/mapas.json y pone esos mapas por encima
    public static void Cargar(string carpetaRecursos)
    {
        // With no file the built-in arenas stay in place; Mapa.Poner is only reached when at least
        // one design was read.
        string rutaArchivo = Path.Combine(carpetaRecursos, "mapas.json");
        if (!File.Exists(rutaArchivo))
        {
            Console.WriteLine("[stab] sin mapas.json: uso las arenas de fabrica");
            return;
        }

        // Any malformed entry throws inside this block, so one bad map discards the whole file and
        // the built-in arenas remain; none are half-replaced.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(rutaArchivo));
            List<Mapa.Diseno> lista = new();
            foreach (JsonElement m in doc.RootElement.GetProperty("mapas").EnumerateArray())
                lista.Add(LeerUno(m));

            // A "mapas" array with zero entries is treated like a missing file rather than leaving
            // the game with no arenas.
            if (lista.Count == 0)
            {
                Console.WriteLine("[stab] mapas.json vino vacio: uso las arenas de fabrica");
                return;
            }
            Mapa.Poner(lista.ToArray());
            Console.WriteLine($"[stab] {lista.Count} arenas cargadas de mapas.json");
        }
        catch (Exception e)
        {
            Console.WriteLine("[stab] no pude leer mapas.json (" + e.Message + "), uso las de fabrica");
        }
    }

    // un mapa: nombre, bloques como [x, y, ancho, alto], espejo opcional,
    // los azulejos pintados por celda y las ranuras para cosas
    private static Mapa.Diseno LeerUno(JsonElement m)
    {
        // A missing name or a JSON null both become "SIN NOMBRE".
        string nombre = m.TryGetProperty("nombre", out JsonElement n) ? n.GetString() ?? "SIN NOMBRE" : "SIN NOMBRE";
        // por defecto las arenas son espejo
        bool espejo = !m.TryGetProperty("espejo", out JsonElement e) || e.GetBoolean();

        List<(int X, int Y, int Ancho, int Alto)> bloques = new();
        if (m.TryGetProperty("bloques", out JsonElement bs))
        {
            foreach (JsonElement b in bs.EnumerateArray())
            {
                // Each block must be exactly four integers; shorter or longer entries are skipped
                // silently, but a non-integer value throws.
                int[] v = b.EnumerateArray().Select(x => x.GetInt32()).ToArray();
                if (v.Length == 4) bloques.Add((v[0], v[1], v[2], v[3]));
            }
        }

        // lo que se pinto en el editor, celda "x,y" a azulejo
        Dictionary<(int X, int Y), string> azulejos = new();
        // Keys are "x,y" cell coordinates; a key that is not two integers is dropped, and a
        // repeated cell keeps the last value read.
        if (m.TryGetProperty("azulejos", out JsonElement azs) && azs.ValueKind == JsonValueKind.Object)
        {
            foreach (JsonProperty c in azs.EnumerateObject())
            {
                string[] par = c.Name.Split(',');
                if (par.Length == 2 && int.TryParse(par[0], out int cx) && int.TryParse(par[1], out int cy))
                    azulejos[(cx, cy)] = c.Value.GetString() ?? "";
            }
        }

        List<RanuraProp> ranuras = new();
        if (m.TryGetProperty("props", out JsonElement ps))
            foreach (JsonElement p in ps.EnumerateArray()) ranuras.Add(LeerRanura(p));

        // Coordinates come in cells and are scaled by 50 to pixels, so [3, 2.5] becomes (150,
        // 125).
        List<Vector2> spawns = new();
        if (m.TryGetProperty("spawns", out JsonElement ss))
            foreach (JsonElement s in ss.EnumerateArray())
            {
                float[] v = s.EnumerateArray().Select(x => (float)x.GetDouble()).ToArray();
                if (v.Length == 2) spawns.Add(new Vector2(v[0] * Ajustes.Azulejo, v[1] * Ajustes.Azulejo));
            }

        // las bases del modo cristales: si no vienen, quedan vacias
        List<Vector2> cristales = new();
        if (m.TryGetProperty("cristales", out JsonElement cs))
            foreach (JsonElement c in cs.EnumerateArray())
            {
                float[] v = c.EnumerateArray().Select(x => (float)x.GetDouble()).ToArray();
                if (v.Length == 2) cristales.Add(new Vector2(v[0] * Ajustes.Azulejo, v[1] * Ajustes.Azulejo));
            }

        Vector2[] rebotes = LeerPuntos(m, "rebotes");
        Vector2[] cuchillos = LeerPuntos(m, "cuchillos");

        // The name "CANCHA" turns football on even without the flag; only a literal true sets it,
        // any other value counts as false.
        bool futbol = (m.TryGetProperty("futbol", out JsonElement fb) && fb.ValueKind == JsonValueKind.True)
                      || nombre == "CANCHA";
        return new Mapa.Diseno(nombre, bloques.ToArray(), espejo, azulejos, ranuras.ToArray(), spawns.ToArray(), cristales.ToArray(), rebotes, cuchillos, futbol);
    }

    // una lista de puntos suelta, como [[x,y],[x,y]] en celdas:
    // igual que spawns y cristales, multiplicados a pixeles
    private static Vector2[] LeerPuntos(JsonElement m, string clave)
    {
        List<Vector2> lista = new();
        if (m.TryGetProperty(clave, out JsonElement ps))
            foreach (JsonElement p in ps.EnumerateArray())
            {
                float[] v = p.EnumerateArray().Select(x => (float)x.GetDouble()).ToArray();
                if (v.Length == 2) lista.Add(new Vector2(v[0] * Ajustes.Azulejo, v[1] * Ajustes.Azulejo));
            }
        return lista.ToArray();
    }

    /// si la ranura trae 'tipo' es una ranura del editor viejo y se lee
    /// como de esa familia; si no, mandan 'modo', 'familia' y 'sprite'
    private static RanuraProp LeerRanura(JsonElement p)
    {
        // A missing or non-numeric x or y falls back to cell 0, so such a slot lands on the arena
        // edge.
        Vector2 pos = new(Flotante(p, "x") * Ajustes.Azulejo, Flotante(p, "y") * Ajustes.Azulejo);

        // A non-empty "tipo" wins over every other field and always yields a Familia slot with
        // sprite 0.
        if (p.TryGetProperty("tipo", out JsonElement t) && t.GetString() is { Length: > 0 } viejo)
            return new RanuraProp { Pos = pos, Modo = ModoProp.Familia, Familia = FamiliaVieja(viejo) };

        string modo = p.TryGetProperty("modo", out JsonElement mo) ? mo.GetString() ?? "" : "";
        // An unknown or missing family name falls back to Cajas; matching ignores case.
        FamiliaProp familia = Enum.TryParse(p.TryGetProperty("familia", out JsonElement fa) ? fa.GetString() : null,
            true, out FamiliaProp segun) ? segun : FamiliaProp.Cajas;
        byte sprite = 0;
        // el editor guarda el tipo del prop fijo (caja_2); aca solo le
        // damos sentido: el mismo sprite de siempre, pero dentro de la
        // familia con la que ahora se comporta
        if (p.TryGetProperty("sprite", out JsonElement s) && s.GetString() is { Length: > 0 } viejoFijo)
        {
            // The last underscore splits the name, so "caja_2" gives family "caja" and sprite 2; a
            // name with no underscore or one starting with it leaves family and sprite untouched.
            int raya = viejoFijo.LastIndexOf('_');
            if (raya > 0)
            {
                familia = FamiliaPorNombre(viejoFijo[..raya], familia);
                // A suffix that is not a byte (over 255 or not a number) keeps sprite 0 while the
                // family change still applies.
                if (byte.TryParse(viejoFijo[(raya + 1)..], out byte numero)) sprite = numero;
            }
        }
        // Any "modo" other than familia or fijo, including a missing one, lets the slot draw any
        // family.
        return new RanuraProp
        {
            Pos = pos,
            Modo = modo.ToLowerInvariant() switch { "familia" => ModoProp.Familia, "fijo" => ModoProp.Fijo, _ => ModoProp.Cualquiera },
            Familia = familia,
            Sprite = sprite
        };
    }

    // el nombre de los sprites viejos, a la familia nueva;
    // si no es de ninguna, manda la de antes
    private static FamiliaProp FamiliaPorNombre(string nombre, FamiliaProp siNo) => nombre switch
    {
        "caja" => FamiliaProp.Cajas,
        "metal" => FamiliaProp.Metal,
        "planta" => FamiliaProp.Plantas,
        _ => siNo
    };

    /// las palabras del editor viejo: lo que llama 'tipo' es de la
    /// familia a la que pertenece, y los muebles grandes eran cajas
    private static FamiliaProp FamiliaVieja(string tipo) => tipo.ToLowerInvariant() switch
    {
        "caja" or "mesa" or "silla" => FamiliaProp.Cajas,
        "tacho" or "barril" or "televisor" or "extintor" => FamiliaProp.Metal,
        _ => FamiliaProp.Plantas
    };

    /// <summary>
    /// Accepts only JSON numbers; strings and other kinds give 0.
    /// </summary>
    private static float Flotante(JsonElement e, string nombre)
    {
        return e.TryGetProperty(nombre, out JsonElement j) && j.TryGetDouble(out double v) ? (float)v : 0f;
    }
}
