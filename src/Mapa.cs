using System.Numerics;
using Raylib_cs;

namespace Stab;

public sealed class Mapa
{
    public const int Columnas = 32;
    public const int Filas = 18;
    /// <summary>El tamano del mundo en unidades: 50 por celda.</summary>
    public const int Ancho = Columnas * Ajustes.Azulejo, Alto = Filas * Ajustes.Azulejo;
    public const int GrosorBorde = 2;

    public const int SalaTutorial = -7;

    private static readonly Diseno Vacia = new(
        "TUTORIAL",
        [(0, 0, 32, 5), (0, 13, 32, 5), (0, 0, 8, 18), (23, 0, 9, 18)],
        Espejo: false, Azulejos: SinMunones(),
        Spawns: [new Vector2(525, 450), new Vector2(1025, 450)],
        Cristales: [new Vector2(15.5f, 9f)]);

    // Espejo = cada bloque se repite girado al otro lado: simetría perfecta.
    // Las de fábrica son el respaldo: sin mapas.json siguen estas; si el json
    // trae arenas y canchas, usa las suyas. Las arenas van ANTES que las
    // canchas (Cancha).
    public static readonly Diseno[] DeFabrica =
    [
        new Diseno("PASILLOS", [(4, 4, 3, 6), (10, 4, 3, 6), (19, 2, 12, 3)]),
        new Diseno("COLUMNAS", [(2, 4, 3, 3), (8, 4, 3, 3), (21, 4, 3, 3), (2, 11, 3, 3), (14, 11, 4, 3)]),
        new Diseno("CRUCE", [(3, 4, 3, 3), (11, 2, 10, 3), (26, 4, 3, 3)]),
        new Diseno("CARCELES", [(3, 4, 8, 5), (17, 3, 7, 4)]),
        new Diseno("DOMINO", [(4, 5, 3, 3), (8, 8, 3, 3), (13, 10, 3, 3)]),
        new Diseno("HUEXO", [(2, 3, 3, 3), (2, 12, 3, 3), (14, 10, 4, 3)]),
        new Diseno("CANCHA", [], Futbol: true)
    ];

    public static Diseno[] Disenos { get; private set; } = [];

    static Mapa()
    {
        Disenos = DeFabrica;
    }

    // Las piezas del tutorial en las columnas 7 y 23: "centro" en las filas
    // 0 a 2 y las dos esquinas en la fila 3.
    private static Dictionary<(int, int), string> SinMunones()
    {
        Dictionary<(int, int), string> m = [];
        // Columns 7 and 23 are the inner edges of the tutorial's side walls, (0, 0, 8, 18) and
        // (23, 0, 9, 18).
        for (int f = 0; f < 3; f++) { m[(7, f)] = "centro"; m[(23, f)] = "centro"; }
        m[(7, 3)] = "esq_se"; m[(23, 3)] = "esq_so";
        return m;
    }

    /// <summary>-7 = sala del tutorial, si no = diseño de fábrica o de mapas.json.</summary>
    private Diseno ElDiseno => Indice == SalaTutorial ? Vacia : Disenos[Indice];

    /// <summary>
    /// Jugar con los de mapas.json. Solo si viene al menos una arena y una
    /// cancha; si falta una, se queda con los que había. Las arenas van
    /// primero en su orden y las canchas (Futbol: true) detrás.
    /// </summary>
    public static void Poner(Diseno[] nuevas)
    {
        // An empty array leaves the current designs in place without a message.
        if (nuevas.Length == 0) return;
        List<Diseno> arenas = [], canchas = [];
        // Pitches and arenas are split so the arenas come first and the pitches after, as Cancha
        // and Cuantos expect.
        foreach (Diseno d in nuevas) (d.Futbol ? canchas : arenas).Add(d);
        // The old list is kept unless the new one has at least one of each. Otherwise Cancha would
        // fall back to the last entry and an arena would be taken for a pitch.
        if (arenas.Count == 0 || canchas.Count == 0)
        { Console.WriteLine("[stab] mapas.json necesita al menos una arena y una cancha de futbol: uso las de fabrica"); return; }
        Disenos = [.. arenas, .. canchas];
    }

    /// <summary>La cancha de fútbol = la del primer diseño con Futbol: true; si no hubiera, la última.</summary>
    public static int Cancha { get { for (int i = 0; i < Disenos.Length; i++) if (Disenos[i].Futbol) return i; return Disenos.Length - 1; } }

    /// <summary>Cuántas son las ARENAS (todo lo que no es cancha), al frente de la lista.</summary>
    public static int Cuantos => Cancha;

    /// <summary>Este índice ¿es la cancha de fútbol?</summary>
    public static bool EsCancha(int indice) => Existe(indice) && Disenos[indice].Futbol;

    /// <summary>Cuántas canchas hay (todo lo que va detrás de las arenas).</summary>
    public static int CuantasCanchas => Disenos.Length - Cuantos;

    /// <summary>Al azar entre las canchas.</summary>
    public static int CanchaAlAzar() => Cuantos + Random.Shared.Next(Math.Max(1, CuantasCanchas));

    /// <summary>Al azar entre las ARENAS (nunca la cancha).</summary>
    public static int ArenaAlAzar() => Random.Shared.Next(Math.Max(1, Cuantos));

    /// <summary>Existe ya ese diseño (con mapas.json en directo son los que haya).</summary>
    public static bool Existe(int indice) => indice >= 0 && indice < Disenos.Length;

    public int Indice { get; }
    public string Nombre => ElDiseno.Nombre;
    public IReadOnlyList<Rectangle> Paredes { get; }
    public Vector2 Centro { get; private set; }

    // Las de fábrica: las dos esquinas.
    public Vector2[] Aparicion { get; } = [new(125, 125), new(1475, 775)];

    /// <summary>
    /// Posiciones de aparición para N jugadores: las del diseño, o las fijas
    /// de fábrica según cuántos sean.
    /// </summary>
    public Vector2[] Apariciones(int cuantos)
    {
        const float c = Ajustes.Azulejo;
        Vector2[]? propias = ElDiseno.Spawns;
        if (propias is { Length: > 0 })
        {
            Vector2[] d = new Vector2[cuantos];
            // Design spawns are reused in turn when there are more players than points. With 2
            // spawns and 5 players, for example, the order is 0, 1, 0, 1, 0.
            for (int i = 0; i < cuantos; i++) d[i] = LugarLibre(propias[i % propias.Length]);
            return d;
        }
        // The fixed points are tile centres in pixels (c = 50 per tile). For example, 2.5*c = 125
        // and 29.5*c = 1475, which match Aparicion.
        Vector2[] puntos = cuantos switch
        {
            <= 2 => [new(2.5f * c, 2.5f * c), new(29.5f * c, 15.5f * c)],            // las fijas
            <= 4 => [new(2.5f * c, 2.5f * c), new(29.5f * c, 15.5f * c),
                     new(29.5f * c, 2.5f * c), new(2.5f * c, 15.5f * c)],            // cuadrado: se ven todos
            _ => [new(2.5f * c, 3.5f * c), new(29.5f * c, 3.5f * c),
                  new(2.5f * c, 9f * c), new(29.5f * c, 9f * c),
                  new(2.5f * c, 14.5f * c), new(29.5f * c, 14.5f * c)]                // borde: se ven todos
        };
        Vector2[] salida = new Vector2[cuantos];
        for (int i = 0; i < cuantos; i++) salida[i] = LugarLibre(puntos[i % puntos.Length]);
        return salida;
    }

    /// <summary>Un sitio que no sea pared, buscando un poco alrededor si hay.</summary>
    private Vector2 LugarLibre(Vector2 p)
    {
        if (!PuntoEnPared(p)) return p;

        // Girando alrededor en anillos cada vez más anchos; si no hay sitio,
        // el centro.
        for (float r = 50; r <= 300; r += 50)
            for (int i = 0; i < 8; i++)
            {
                // Eight directions 45 degrees apart, at radii of 50 to 300 in steps of 50. That is
                // 48 tries in total, starting with the nearest ring.
                Vector2 q = p + Angulos.ADireccion(i * MathF.PI * 2 / 8) * r;
                if (!PuntoEnPared(q)) return q;
            }
        return Centro;
    }
    private readonly bool[,] _pared = new bool[Columnas, Filas];

    public Mapa(int indice = 0)
    {
        // Any index that is not the tutorial and not a pitch wraps into 0..Cuantos-1, so -1 gives
        // the last arena and Cuantos+1 gives arena 1. A pitch index is kept as given.
        Indice = indice == SalaTutorial ? SalaTutorial
            : (EsCancha(indice) ? indice : ((indice % Cuantos) + Cuantos) % Cuantos);

        for (int c = 0; c < Columnas; c++)
        {
            // The top and bottom GrosorBorde rows are wall across the full width.
            for (int f = 0; f < GrosorBorde; f++)
            {
                _pared[c, f] = true;
                _pared[c, Filas - GrosorBorde + f] = true;
            }
        }
        // The side walls are a single column thick.
        for (int f = 0; f < Filas; f++)
        {
            _pared[0, f] = true;
            _pared[Columnas - 1, f] = true;
        }

        Diseno diseno = ElDiseno;
        foreach ((int x0, int y0, int ancho, int alto) in diseno.Bloques)
        {
            Pintar(x0, y0, ancho, alto);
            // The mirror turns the block half a turn about the grid centre. A block at (4, 4, 3,
            // 6) is also painted at (32-4-3, 18-4-6) = (25, 8).
            if (diseno.Espejo) Pintar(Columnas - x0 - ancho, Filas - y0 - alto, ancho, alto);
        }

        // The strips are built once, after all painting. Paredes does not track later changes to
        // _pared.
        Paredes = FusionarTiras();
        // The centre must be found after the walls are painted, since LugarLibre falls back to it.
        Centro = CentroLibre();
    }

    /// <summary>La pieza que dibuja la casilla (c,f) según el mapa, o null si la pinta el diseño del campo.</summary>
    public string? PiezaForzada(int columna, int fila)
    {
        Dictionary<(int, int), string>? a = ElDiseno.Azulejos;
        // An empty piece name counts as no piece, so the field draws its own tile.
        return a is not null && a.TryGetValue((columna, fila), out string? p) && p.Length > 0 ? p : null;
    }

    public RanuraProp[] PropsDelDiseno => ElDiseno.Props ?? [];

    /// <summary>Los cristales del diseño, cada uno en un sitio libre; sin ellos, el centro.</summary>
    public Vector2[] Cristales
    {
        get
        {
            Vector2[]? delDiseno = ElDiseno.Cristales;
            if (delDiseno is null || delDiseno.Length == 0) return [Centro];
            Vector2[] salida = new Vector2[delDiseno.Length];
            for (int i = 0; i < delDiseno.Length; i++) salida[i] = LugarLibre(delDiseno[i]);
            return salida;
        }
    }

    /// <summary>
    /// Las pastillas de rebote: exacto las del diseño, sin fallback - un mapa
    /// sin ellas no las tiene.
    /// </summary>
    public Vector2[] Rebotes => ElDiseno.Rebotes ?? [];

    public Vector2[] Cuchillos
    {
        get
        {
            Vector2[]? delDiseno = ElDiseno.Cuchillos;
            // Design knives are returned as given. They are not moved off walls the way crystals
            // and spawns are.
            if (delDiseno is { Length: > 0 }) return delDiseno;
            float[] angulos = [0, 180, 60, 240, 300, 120];
            Vector2[] sitios = new Vector2[angulos.Length];
            for (int i = 0; i < angulos.Length; i++)
                sitios[i] = Centro + Angulos.ADireccion(angulos[i] * MathF.PI / 180) * (50 * 2.1f);
            return sitios;
        }
    }

    // La casilla del centro, o - si hay pared encima - la casilla libre más
    // cercana, buscando en anillos cada vez más anchos.
    private Vector2 CentroLibre()
    {
        int c = Columnas / 2, f = Filas / 2;
        // The centre lies where the four middle tiles meet, at (16*50, 9*50) = (800, 450). It is
        // used only if all four of those tiles are free.
        if (!EsPared(c - 1, f - 1) && !EsPared(c, f - 1) && !EsPared(c - 1, f) && !EsPared(c, f))
            return new Vector2(c * Ajustes.Azulejo, f * Ajustes.Azulejo);
        // Ring r holds the tiles whose Chebyshev distance from (16, 9) is exactly r. The first
        // free one found is returned as the centre of that tile, hence the +0.5.
        for (int r = 0; r < Math.Max(Columnas, Filas); r++)
            for (int df = -r; df <= r; df++)
                for (int dc = -r; dc <= r; dc++)
                    if (Math.Max(Math.Abs(dc), Math.Abs(df)) == r && !EsPared(c + dc, f + df))
                        return new Vector2((c + dc + 0.5f) * Ajustes.Azulejo, (f + df + 0.5f) * Ajustes.Azulejo);
        // This line is reached only if every ring up to 32 finds a wall. Every tile in the grid
        // lies within that distance, so it runs only when the whole grid is wall.
        return new Vector2(c * Ajustes.Azulejo, f * Ajustes.Azulejo);
    }

    private void Pintar(int x0, int y0, int ancho, int alto)
    {
        // Cells outside the grid are skipped, so a block from mapas.json may stick out past the
        // edges without error.
        for (int c = x0; c < x0 + ancho; c++)
            for (int f = y0; f < y0 + alto; f++)
                if (c >= 0 && c < Columnas && f >= 0 && f < Filas) _pared[c, f] = true;
    }

    private List<Rectangle> FusionarTiras()
    {
        List<Rectangle> tiras = [];
        for (int f = 0; f < Filas; f++)
        {
            int c = 0;
            while (c < Columnas)
            {
                if (!_pared[c, f]) { c++; continue; }
                int inicio = c;
                while (c < Columnas && _pared[c, f]) c++;
                // Each strip is one row high. Runs are merged only along a row, never across rows,
                // so a 3x6 block gives six 150x50 rectangles.
                tiras.Add(new Rectangle(inicio * Ajustes.Azulejo, f * Ajustes.Azulejo, (c - inicio) * Ajustes.Azulejo, Ajustes.Azulejo));
            }
        }
        return tiras;
    }

    public bool EsPared(int columna, int fila)
    {
        // Anything off the grid counts as wall. This keeps searches and collision from ever
        // stepping outside.
        if (columna < 0 || columna >= Columnas || fila < 0 || fila >= Filas) return true;
        return _pared[columna, fila];
    }

    /// <summary>
    /// The floor, rather than a plain cast, makes small negative coordinates fall into column or
    /// row -1, which counts as wall, instead of rounding to 0.
    /// </summary>
    public bool PuntoEnPared(Vector2 p) => EsPared((int)MathF.Floor(p.X / Ajustes.Azulejo), (int)MathF.Floor(p.Y / Ajustes.Azulejo));

    /// <param name="Azulejos">
    /// Piezas pintadas sueltas: casilla (columna, fila) → pieza del kit. El
    /// campo pinta la suya y aquí se PISA esa casilla.
    /// </param>
    /// <param name="Futbol">
    /// true = la cancha de fútbol; en Disenos las canchas van detrás de las
    /// arenas.
    /// </param>
    public readonly record struct Diseno(string Nombre, (int X, int Y, int Ancho, int Alto)[] Bloques,
        bool Espejo = true, Dictionary<(int, int), string>? Azulejos = null,
        RanuraProp[]? Props = null, Vector2[]? Spawns = null, Vector2[]? Cristales = null,
        Vector2[]? Rebotes = null, Vector2[]? Cuchillos = null, bool Futbol = false);
}
