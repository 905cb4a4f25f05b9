/*
 * Loads the game's optional PNG art from a resource folder into static textures and draws every
 * game-world element with it: floor and wall tiles, players, hats, hands, knives, powers, effects
 * and fallback shapes wherever a sprite is missing. Cargar must run once a raylib window exists.
 * It fills every field, and a second call is ignored until Descargar has unloaded everything and
 * cleared _cargado. Floor and wall tiles are picked deterministically from each cell's
 * coordinates, the map index and the round, so the same layout looks the same on every frame.
 * Player frames are split into a recolorable light layer and an untouched outline layer. A crop
 * shared by the whole strip and a head box for each frame let hats sit on the head as the body
 * animates.
 */
using System.Numerics;
using Raylib_cs;

namespace Stab;

public static class Pinceles
{
    // ------------------------------------------------------------ Sprites
    //
    // Cualquiera de estos PNG se puede cambiar sin tocar código: cuerpo, mano y
    // cuchillo van centrados en su caja, y el sombrero se apoya por abajo sobre la
    // cabeza. Si falta alguno, se dibuja una figura sencilla en su lugar. Se cargan
    // cuando ya existe la ventana de OpenGL.
    private static Texture2D? _cuerpo, _mano, _cuchillo, _piso, _pared, _flecha, _manoContorno;
    // Las tres piezas de la pared con cornisa: los dos extremos y el centro.
    private static Texture2D? _cornisa, _cornisaIzq, _cornisaDer;
    // Si el juego trae el set completo de piezas, el marco se dibuja por piezas (esquinas,
    // lados, cara y cara con cornisa).
    private static bool _marcoCompleto;
    /// <summary>
    /// Set by Cargar and cleared by Descargar. While it is true, further Cargar calls return at
    /// once, so every texture is loaded only once.
    /// </summary>
    private static bool _cargado;
    /// <summary>
    /// The glow sprite that PoderSuelto spins behind a power lying on the floor. When it is null, a
    /// translucent circle is drawn in its place.
    /// </summary>
    private static Texture2D? _poderBrillo;

    // Tamaño de referencia del jugador, píxeles del opaco, brillo mínimo del color
    // del cuerpo, cuánto se hunde el sombrero y cuánto mide un píxel del arte.
    private const float Escala = 2.1f;
    /// <summary>
    /// Alpha threshold from 0 to 255 at which a pixel counts as drawn. It is used when measuring
    /// the strip crop, the head, the hat's resting row, and when splitting body from outline.
    /// </summary>
    private const int Opaco = 64;
    /// <summary>
    /// Every RGB channel must reach this value for an opaque pixel to go to the recolored layer.
    /// For example, (200,180,175) qualifies, but (200,160,255) does not, because green is below
    /// 170.
    /// </summary>
    private const int Claro = 170;
    /// <summary>
    /// Screen pixels the hat is pushed down onto the head, multiplied by the hat's scale in
    /// Sombrero.
    /// </summary>
    private const float HundidoEnLaCabeza = 9.375f;
    /// <summary>
    /// Screen size of one art pixel. Every sprite here multiplies its texture width and height by
    /// it, and usually by a further scale as well.
    /// </summary>
    private const float PixelPoder = Ajustes.PixelArte;

    // La animación del cuerpo: los cuadros cuerpo_idle_N.png en loop, con el color
    // del jugador. Cada cuadro trae aparte su contorno negro, que se pinta encima.
    // Si hay cuadros cuerpo_caminar_N.png, se usan al andar.
    private static Texture2D[] _idle = System.Array.Empty<Texture2D>(), _caminar = System.Array.Empty<Texture2D>();
    // El contorno negro de cada cuadro de arriba, en el mismo orden.
    private static Texture2D[] _idleContorno = System.Array.Empty<Texture2D>(), _caminarContorno = System.Array.Empty<Texture2D>();
    // El recorte común del dibujo de cada tira, en píxeles de la imagen, y dónde está
    // la cabeza en cada cuadro, medido dentro de ese recorte.
    private static Rectangle _recorteIdle, _recorteCaminar;
    /// <summary>
    /// Head measurements for each frame, in the same order as the frames and relative to the
    /// strip's crop. They are empty when the strip has no opaque pixel, so readers check the frame
    /// index against the length.
    /// </summary>
    private static Cabeza[] _cabezaIdle = System.Array.Empty<Cabeza>(), _cabezaCaminar = System.Array.Empty<Cabeza>();

    // El alto del jugador en pantalla; sin sprites, el de la figura dibujada.
    public static float AltoCuerpo => _recorteIdle.Height > 0f
        ? _recorteIdle.Height * PixelPoder : 16f * Escala;

    // Los poderes del campo: la cúpula (poder_cupula_N.png) y el pedestal
    // (poder_pedestal_N.png).
    private static Texture2D[] _poderCupula = System.Array.Empty<Texture2D>();
    /// <summary>
    /// Pedestal frames that CompuertaEscudo draws below the dome, cycled at RitmoPoder.
    /// </summary>
    private static Texture2D[] _poderPedestal = System.Array.Empty<Texture2D>();

    // Los efectos sobre el jugador mientras dura un poder.
    private static Texture2D[] _efEscudo = System.Array.Empty<Texture2D>();
    /// <summary>
    /// Frames drawn by EfectoDevolver at its own rate, RitmoDevolver.
    /// </summary>
    private static Texture2D[] _efDevolver = System.Array.Empty<Texture2D>();
    /// <summary>
    /// Frames drawn by EfectoLentin, with alpha fading as the time left runs out.
    /// </summary>
    private static Texture2D[] _efLentin = System.Array.Empty<Texture2D>();
    // El icono de cada poder, en el orden de Poder.
    private static Texture2D[][] _poderIconos = System.Array.Empty<Texture2D[]>();

    /// <summary>
    /// Frames of the damage effect, which EfectoDano rotates to follow the given angle.
    /// </summary>
    private static Texture2D[] _efDano = System.Array.Empty<Texture2D>();

    /// <summary>
    /// Indexed like Paleta.Sombreros. An entry is null where that hat's PNG is missing, and any
    /// draw call for it then draws nothing.
    /// </summary>
    private static Texture2D?[] _sombreros = System.Array.Empty<Texture2D?>();
    private static Texture2D?[] _cuchillos = System.Array.Empty<Texture2D?>();
    /// <summary>
    /// Stuck-in-wall knife art, indexed like _cuchillos. It is only consulted when Cuchillo is
    /// called with clavado set.
    /// </summary>
    private static Texture2D?[] _cuchillosClavados = System.Array.Empty<Texture2D?>();
    private static Texture2D[] _pisos = System.Array.Empty<Texture2D>();
    private static Texture2D[] _sombras = System.Array.Empty<Texture2D>();
    /// <summary>
    /// Pick weights for _pisos, one per tile and in the same order. Each is 10, or 2 for tiles with
    /// many bright specks, as decided by PesosDePiso.
    /// </summary>
    private static int[] _pesoPiso = System.Array.Empty<int>();
    private static int[] _pesoSombra = System.Array.Empty<int>();
    /// <summary>
    /// Cornice variants for the biome. A wall cell with free space below picks one by hash, and a
    /// map can force one with "cornisa#n".
    /// </summary>
    private static Texture2D[] _cornisaVar = System.Array.Empty<Texture2D>();
    /// <summary>
    /// Single-width wall pieces in the order n, centro, s, cornisa. Only when the cornisa entry
    /// exists does TrozoDePared use the single-width branch.
    /// </summary>
    private static Texture2D?[] _finas = new Texture2D?[4];
    /// <summary>
    /// Effect strips, outer index in the order built by Cargar: 0 choque, 1 choquepared, 2–5
    /// polvo1–polvo4, 6 agilidad.
    /// </summary>
    private static Texture2D[][] _vfx = System.Array.Empty<Texture2D[]>();
    private static Texture2D[] _escombrosArte = System.Array.Empty<Texture2D>();
    /// <summary>
    /// The nine frame pieces as a 3×3 grid in row-major order: ni, n, ne / o, centro, e / si, s,
    /// se. TrozoDePared reads them as y*3+x.
    /// </summary>
    private static Texture2D?[] _marco = new Texture2D?[9];
    /// <summary>
    /// For each hat, the fraction of its height at which it rests on the head, from MedirApoyo.
    /// Sombrero uses it as the vertical anchor.
    /// </summary>
    private static float[] _apoyoSombrero = System.Array.Empty<float>();
    /// <summary>
    /// Optional inner corners in the order SE, SO, NO, NE. When a corner is missing, TrozoDePared
    /// falls back to the plain centre piece.
    /// </summary>
    private static Texture2D?[] _esquinas = new Texture2D?[4];

    /// <summary>Cuadros que tiene un efecto visual.</summary>
    public static int CuadrosVfx(int cual) => cual >= 0 && cual < _vfx.Length ? _vfx[cual].Length : 0;

    /// <summary>
    /// Un cuadro de un efecto visual centrado en un punto del mapa, con espejo,
    /// escala, transparencia y giro en radianes.
    /// </summary>
    public static void DibujarVfx(int cual, int cuadro, System.Numerics.Vector2 pos, bool espejo, float escala, float alfa, float giro = 0f)
    {
        // Unknown effect indices and frames outside the strip are ignored silently, so a finished
        // animation can keep calling without guarding.
        if (cual < 0 || cual >= _vfx.Length) return;
        var tiras = _vfx[cual];
        if (tiras.Length == 0 || cuadro < 0 || cuadro >= tiras.Length) return;
        var tex = tiras[cuadro];
        float cada = PixelPoder * escala;
        // A negative source width makes raylib flip the texture horizontally, which is how every
        // mirrored sprite in this class is drawn.
        var origen = new Rectangle(0, 0, espejo ? -tex.Width : tex.Width, tex.Height);
        var destino = new Rectangle(pos.X, pos.Y, tex.Width * cada, tex.Height * cada);
        // The origin is half of the destination size, so pos is both the centre and the pivot.
        // giro arrives in radians and is converted to degrees, unlike Escombro and PedazoDeTrasto,
        // which take degrees directly.
        Raylib.DrawTexturePro(tex, origen, destino, new Vector2(destino.Width / 2f, destino.Height / 2f),
                              giro * (180f / MathF.PI), Paleta.ConAlfa(Color.White, alfa));
    }

    /// <summary>
    /// Un rebotador: un disco con el color de acento y un punto blanco que late;
    /// con destello al ser golpeado.
    /// </summary>
    public static void Rebotador(System.Numerics.Vector2 pos, float tiempo, float flash)
    {
        float p = PixelPoder;
        // A 0–1 pulse at 2.6 rad/s. Adding pos.X × 0.01 shifts the phase, so bouncers at different
        // x positions beat out of step.
        float vivo = 0.5f + 0.5f * MathF.Sin(tiempo * 2.6f + pos.X * 0.01f);
        // flash 0 keeps the accent colour and 1 turns it fully white. The same value also grows
        // the white halo drawn below.
        var carne = Paleta.Mezclar(Paleta.Acento, Color.White, flash);

        // A translucent shadow ellipse three art pixels below the centre, drawn first so every
        // disc layer covers it.
        Raylib.DrawEllipse((int)pos.X, (int)(pos.Y + 3 * p), 8 * p, 4 * p, Paleta.ConAlfa(Color.Black, 0.3f));
        if (flash > 0)
            Raylib.DrawCircleV(pos, (9f + 5f * flash) * p, Paleta.ConAlfa(Color.White, 0.35f * flash));
        // Concentric layers from the outside in: a dark rim at radius 8, the body at 6.5, a darker
        // core at 4 and a white dot whose radius beats between 2 and 2.6 art pixels.
        Raylib.DrawCircleV(pos, 8 * p, Paleta.Mezclar(Color.Black, carne, 0.25f));
        Raylib.DrawCircleV(pos, 6.5f * p, carne);
        Raylib.DrawCircleV(pos, 4 * p, Paleta.Mezclar(carne, Color.Black, 0.55f));
        Raylib.DrawCircleV(pos, (2f + 0.6f * vivo) * p, Color.White);
        Raylib.DrawCircleLines((int)pos.X, (int)pos.Y, 8 * p, Paleta.ConAlfa(Color.Black, 0.8f));
    }

    /// <summary>
    /// True when the biome has at least one debris piece, which means Escombro and the
    /// PedazoDeTrasto fallback will draw something.
    /// </summary>
    public static bool HayEscombros => _escombrosArte.Length != 0;

    // ------------------------------------------------------ Trastos del bioma

    private static Texture2D[][] _props = { Array.Empty<Texture2D>(), Array.Empty<Texture2D>(), Array.Empty<Texture2D>() };

    // Los pedazos en que se rompe cada familia de trastos.
    private static Texture2D[][] _propsRotos = { Array.Empty<Texture2D>(), Array.Empty<Texture2D>(), Array.Empty<Texture2D>() };

    /// <summary>
    /// Looks up a prop texture by family. The three families are caja, metal and planta, matching
    /// the arrays built in Cargar. It returns null when the family has no art. Math.Abs plus modulo
    /// wraps any index: with 3 textures, cual = -7 becomes 7 % 3 = 1.
    /// </summary>
    public static Texture2D? Trasto(FamiliaProp familia, int cual)
    {
        var tira = _props[Familia(familia)];
        return tira.Length > 0 ? tira[Math.Abs(cual) % tira.Length] : null;
    }

    /// <summary>
    /// Clamps the enum value into 0–2, so a value past either end uses the first or the last family
    /// instead of indexing out of range.
    /// </summary>
    private static int Familia(FamiliaProp cual) =>
        Math.Clamp((int)cual, 0, _props.Length - 1);

    /// <summary>Un pedazo de un trasto roto; sin pedazos propios, un escombro del bioma.</summary>
    public static void PedazoDeTrasto(FamiliaProp familia, System.Numerics.Vector2 pos,
                                      int cual, float giro, bool espejo, float alfa, float escala)
    {
        var tira = _propsRotos[Familia(familia)];
        // Without break pieces for this family, a generic biome debris piece is drawn instead.
        // That draws nothing either when the biome has no debris art.
        if (tira.Length == 0) { Escombro(pos, cual, giro, espejo, alfa, escala); return; }

        var tex = tira[Math.Abs(cual) % tira.Length];
        float cada = PixelPoder * escala;
        var origen = new Rectangle(0, 0, espejo ? -tex.Width : tex.Width, tex.Height);
        var destino = new Rectangle(pos.X, pos.Y, tex.Width * cada, tex.Height * cada);
        // giro is passed to raylib unchanged, so callers give degrees here, not radians.
        Raylib.DrawTexturePro(tex, origen, destino,
                              new Vector2(destino.Width / 2f, destino.Height / 2f), giro,
                              Paleta.ConAlfa(Color.White, alfa));
    }

    // ----------------------------------------------- Viñeta de los avisos

    /// <summary>
    /// Una viñeta suave de color en los bordes de toda la pantalla, con la fuerza dada.
    /// </summary>
    public static void Vineta(Color color, float fuerza)
    {
        // Very weak strengths are skipped, so a vignette fading out stops issuing four draw calls
        // per frame.
        if (fuerza <= 0.004f) return;

        int ancho = Ui.Ancho, alto = Ui.Alto;
        // Un canto proporcional al lado más corto, para que la banda crezca con la resolución.
        int canto = (int)(MathF.Min(ancho, alto) * 0.26f);
        // Opaque colour at the screen edge, with alpha capped at 1, fading to the same colour
        // fully transparent toward the middle.
        var dentro = Paleta.ConAlfa(color, MathF.Min(1f, fuerza));
        var fuera = Paleta.ConAlfa(color, 0f);

        // The four gradient bands overlap in the corners, so the corners get a stronger tint from
        // two bands.
        Raylib.DrawRectangleGradientV(0, 0, ancho, canto, dentro, fuera);        // arriba
        Raylib.DrawRectangleGradientV(0, alto - canto, ancho, canto, fuera, dentro); // abajo
        Raylib.DrawRectangleGradientH(0, 0, canto, alto, dentro, fuera);             // a la izquierda
        Raylib.DrawRectangleGradientH(ancho - canto, 0, canto, alto, fuera, dentro); // a la derecha
    }

    /// <summary>Una pieza cualquiera de escombro del bioma.</summary>
    public static void Escombro(System.Numerics.Vector2 pos, int cual, float giro, bool espejo, float alfa, float escala)
    {
        if (_escombrosArte.Length == 0) return;
        var tex = _escombrosArte[Math.Abs(cual) % _escombrosArte.Length];
        float cada = PixelPoder * escala;
        var origen = new Rectangle(0, 0, espejo ? -tex.Width : tex.Width, tex.Height);
        var destino = new Rectangle(pos.X, pos.Y, tex.Width * cada, tex.Height * cada);
        Raylib.DrawTexturePro(
            tex, origen, destino, new Vector2(destino.Width / 2f, destino.Height / 2f),
            giro, Paleta.ConAlfa(Color.White, alfa)
        );
    }

    /// <summary>
    /// Loads every texture this class draws, from carpetaRecursos, and must run after the OpenGL
    /// window exists. Missing files simply leave their field null or empty. The biome is read once
    /// here, so switching biome takes Descargar followed by Cargar.
    /// </summary>
    public static void Cargar(string carpetaRecursos)
    {
        if (_cargado) return;
        _cargado = true;
        _cuerpo = CargarSiExiste(carpetaRecursos, "cuerpo.png");

        (_idle, _idleContorno, _recorteIdle, _cabezaIdle) = CargarTira(carpetaRecursos, "cuerpo_idle_");
        (_caminar, _caminarContorno, _recorteCaminar, _cabezaCaminar) = CargarTira(carpetaRecursos, "cuerpo_caminar_");

        (_mano, _manoContorno) = CargarPartido(carpetaRecursos, "mano.png");
        // Generic knife sprite, used for any skin without its own cuchillo_i.png and tinted with
        // that skin's blade colour.
        _cuchillo = CargarSiExiste(carpetaRecursos, "cuchillo.png");
        _piso = CargarSiExiste(carpetaRecursos, "piso.png");
        _pared = CargarSiExiste(carpetaRecursos, "pared.png");
        _flecha = CargarSiExiste(carpetaRecursos, "flecha.png");

        // Biome name used as the prefix for floor, wall, cornice, debris and prop art.
        string b = Biomas.Actual;

        // Los poderes del campo se llaman igual en todos los biomas porque no dependen de uno.
        _poderPedestal = Tanda(carpetaRecursos, "poder_pedestal_");
        _poderCupula = Tanda(carpetaRecursos, "poder_cupula_");
        _poderBrillo = CargarSiExiste(carpetaRecursos, "poder_brillo.png");
        _efEscudo = Tanda(carpetaRecursos, "efecto_escudo_");
        _efDevolver = Tanda(carpetaRecursos, "efecto_devolver_");
        _efLentin = Tanda(carpetaRecursos, "efecto_lentin_");
        _efDano = Tanda(carpetaRecursos, "efecto_dano_");
        // Icon strips are fetched as poder_<name>_N.png. Since IconoPoder indexes the result by
        // (int)Poder, position i in this list serves Poder value i.
        string[] nombresPoder = { "escudo", "espadon", "agilidad", "devolver", "pequenin", "dash", "dano", "tiempo", "lentin" };
        _poderIconos = new Texture2D[nombresPoder.Length][];
        for (int i = 0; i < nombresPoder.Length; i++)
            _poderIconos[i] = Tanda(carpetaRecursos, $"poder_{nombresPoder[i]}_");

        _pisos = Tanda(carpetaRecursos, b + "_piso_");
        _sombras = Tanda(carpetaRecursos, b + "_sombra_");
        // Weights are worked out by re-reading the same numbered PNGs from disk. Passing the
        // loaded counts keeps each weight array the same length as its texture array.
        _pesoPiso = PesosDePiso(carpetaRecursos, b + "_piso_", _pisos.Length);
        _pesoSombra = PesosDePiso(carpetaRecursos, b + "_sombra_", _sombras.Length);

        // Hojas del bioma: las variantes de cornisa y las piezas sueltas de escombro.
        _cornisaVar = Tanda(carpetaRecursos, b + "_cornisa_");
        _escombrosArte = Tanda(carpetaRecursos, b + "_escombro_");

        // Los trastos del bioma, los efectos visuales y los pedazos de cada trasto roto.
        _props = new[] {
            Tanda(carpetaRecursos, b + "_caja_"),
            Tanda(carpetaRecursos, b + "_metal_"),
            Tanda(carpetaRecursos, b + "_planta_")
        };
        // Effect order here fixes the indices that callers of CuadrosVfx and DibujarVfx use.
        _vfx = new[] {
            Tanda(carpetaRecursos, "vfx_choque_"),
            Tanda(carpetaRecursos, "vfx_choquepared_"),
            Tanda(carpetaRecursos, "vfx_polvo1_"),
            Tanda(carpetaRecursos, "vfx_polvo2_"),
            Tanda(carpetaRecursos, "vfx_polvo3_"),
            Tanda(carpetaRecursos, "vfx_polvo4_"),
            Tanda(carpetaRecursos, "vfx_agilidad_")
        };
        _propsRotos = new[] {
            Tanda(carpetaRecursos, b + "_rotocaja_"),
            Tanda(carpetaRecursos, b + "_rotometal_"),
            Tanda(carpetaRecursos, b + "_rotoplanta_")
        };

        // Row-major 3×3 order, matching the indices in PorNombre and the y*3+x lookup in
        // TrozoDePared.
        string[] partes = { "ni", "n", "ne", "o", "centro", "e", "si", "s", "se" };
        _marco = partes.Select(q => CargarSiExiste(carpetaRecursos, $"{b}_pared_{q}.png")).ToArray();
        _cornisa = CargarSiExiste(carpetaRecursos, $"{b}_pared_cornisa.png");
        _cornisaIzq = CargarSiExiste(carpetaRecursos, $"{b}_pared_cornisa_i.png");
        _cornisaDer = CargarSiExiste(carpetaRecursos, $"{b}_pared_cornisa_d.png");
        // Las esquinas interiores, en este orden: SE, SO, NO, NE. Son opcionales.
        _esquinas = new[] { "se", "so", "no", "ne" }.Select(v => CargarSiExiste(carpetaRecursos, $"{b}_pared_esq_{v}.png")).ToArray();
        // Las piezas de pared de una sola casilla de ancho.
        _finas = new[] { "n", "centro", "s", "cornisa" }.Select(a => CargarSiExiste(carpetaRecursos, $"{b}_fina_{a}.png")).ToArray();

        // Reports a complete frame only when all nine grid pieces and the plain cornice loaded.
        // Corners, side cornices and single-width pieces stay optional. HayMarco exposes this
        // value.
        _marcoCompleto = _marco.All(x => x is not null) && _cornisa is not null;

        // Uno por sombrero de Paleta.Sombreros, en el mismo orden, con la altura
        // donde se apoya sobre la cabeza.
        _sombreros = new Texture2D?[Paleta.Sombreros.Length];
        // The resting fractions are sized like the hat list, so every index valid for
        // Paleta.Sombreros has an entry, defaulting to 1 when its PNG is missing.
        _apoyoSombrero = new float[Paleta.Sombreros.Length];
        for (int i = 0; i < _sombreros.Length; i++)
        {
            _sombreros[i] = CargarSiExiste(carpetaRecursos, $"sombrero_{i}.png");
            // MedirApoyo opens the same PNG again as a CPU image, because reading pixels needs an
            // Image rather than the GPU texture.
            _apoyoSombrero[i] = MedirApoyo(carpetaRecursos, $"sombrero_{i}.png");
        }

        // Ídem para los cuchillos, en el mismo orden de Paleta.Cuchillos.
        _cuchillos = new Texture2D?[Paleta.Cuchillos.Length];
        // One slot for each skin in Paleta.Cuchillos. A null slot makes Cuchillo and LargoDelArma
        // fall back to the generic knife.
        for (int i = 0; i < _cuchillos.Length; i++)
            _cuchillos[i] = CargarSiExiste(carpetaRecursos, $"cuchillo_{i}.png");
        // Y su versión clavada en la pared, si la hay.
        _cuchillosClavados = new Texture2D?[Paleta.Cuchillos.Length];
        // Stuck versions are optional for each skin. Cuchillo uses one only when drawing a stuck
        // knife and the slot has a value.
        for (int i = 0; i < _cuchillosClavados.Length; i++)
            _cuchillosClavados[i] = CargarSiExiste(carpetaRecursos, $"cuchillo_clavado_{i}.png");
    }

    /// <summary>
    /// Qué parte del sombrero apoya en la cabeza, en fracción del alto del PNG:
    /// la fila más ancha de la mitad de abajo.
    /// </summary>
    private static float MedirApoyo(string carpeta, string archivo)
    {
        // A missing or unreadable file returns 1, which anchors the hat by its bottom edge.
        string ruta = Path.Combine(carpeta, archivo);
        if (!File.Exists(ruta)) return 1f;
        Image img = Raylib.LoadImage(ruta);
        if (img.Width == 0) return 1f;

        int filaFinal = img.Height - 1;
        int mejor = -1;
        // Only the lower half of the image is scanned. With >=, ties go to the lower row, so the
        // widest band rests on its bottom row.
        for (int y = img.Height / 2; y < img.Height; y++)
        {
            int ancho = 0;
            for (int x = 0; x < img.Width; x++)
                if (Raylib.GetImageColor(img, x, y).A >= Opaco) ancho++;
            // Example: in a 16-row hat whose rows 12 and 13 are both the widest, row 13 wins, and
            // the result is (13 + 1) / 16 = 0.875. If the lower half is fully transparent,
            // filaFinal stays at the last row and the result is 1.
            if (ancho >= mejor && ancho > 0) { mejor = ancho; filaFinal = y; }
        }
        Raylib.UnloadImage(img);
        return (filaFinal + 1f) / img.Height;
    }

    // Una variante fija para cada casilla, arena y vuelta: un hash de enteros.
    private static int Variante(int col, int fila, int arena, int vuelta, int cuantas)
    {
        // With zero or one option there is nothing to choose, so the hash is skipped.
        if (cuantas <= 1) return 0;
        // Each input is multiplied by a different large odd constant and the results are XORed.
        // vuelta is multiplied as uint so the product wraps without sign issues.
        int h = col * 73856093 ^ fila * 19349663 ^ arena * 83492791 ^ (int)((uint)vuelta * 2654435761u);
        // XOR-shift and multiply rounds spread every input bit across the word. >>> is the
        // unsigned shift, and unchecked lets the constants above int.MaxValue be written as int.
        h = (h ^ (h >>> 15)) * unchecked((int)2246822519u);
        h = (h ^ (h >>> 13)) * unchecked((int)3266489917u);
        // Casting to uint before the modulo keeps the result in 0..cuantas-1 even when the mixed
        // hash is negative.
        return (int)((uint)(h ^ (h >>> 16)) % (uint)cuantas);
    }

    /// <summary>
    /// Una pieza elegida por la variante de la casilla, repartida según los pesos.
    /// </summary>
    private static int VarianteConPeso(int col, int fila, int arena, int vuelta, int[] pesos)
    {
        // Sums the weights. An empty array or a total of zero or less returns tile 0.
        int total = 0;
        foreach (int p in pesos) total += p;
        if (total <= 0) return 0;

        // Draws a number in 0..total-1 from the cell hash, then walks the weights, subtracting
        // each until the number goes negative. Example: weights {10,2,10} with pos 11 gives 11-10
        // = 1, then 1-2 = -1, so tile 1 is chosen.
        int pos = Variante(col, fila, arena, vuelta, total);
        for (int i = 0; i < pesos.Length; i++)
        {
            pos -= pesos[i];
            if (pos < 0) return i;
        }
        // Only reached when negative weights keep the running value from going below zero.
        return 0;
    }

    // ------------------------ Peso de las piezas de piso y de sombra.
    //
    // Una pieza con un puñado de píxeles que resaltan sobre su brillo medio se nota
    // si se repite, así que pesa 2 en vez de 10: sigue saliendo, pero mucho menos.
    private static int[] PesosDePiso(string carpeta, string prefijo, int cuantos)
    {
        // Every tile starts at weight 10, and a missing file keeps that default.
        int[] peso = new int[cuantos];
        for (int i = 0; i < cuantos; i++)
        {
            peso[i] = 10;
            string ruta = Path.Combine(carpeta, $"{prefijo}{i}.png");
            if (!File.Exists(ruta)) continue;

            Image img = Raylib.LoadImage(ruta);
            int total = img.Width * img.Height;
            if (total > 0)
            {
                long suma = 0;
                for (int y = 0; y < img.Height; y++)
                    for (int x = 0; x < img.Width; x++)
                    {
                        Color c = Raylib.GetImageColor(img, x, y);
                        // Brightness is the integer mean of R, G and B, with alpha ignored. The
                        // average over the whole image gives the baseline claro.
                        suma += (c.R + c.G + c.B) / 3;
                    }
                int claro = (int)(suma / total);

                int resaltados = 0;
                for (int y = 0; y < img.Height; y++)
                    for (int x = 0; x < img.Width; x++)
                    {
                        Color c = Raylib.GetImageColor(img, x, y);
                        // A pixel stands out when it is more than 26 above the mean. For example,
                        // with a mean of 90, a pixel averaging 120 counts, because 120 > 116.
                        if ((c.R + c.G + c.B) / 3 > claro + 26) resaltados++;
                    }

                // Eight or more standing-out pixels drop the tile to weight 2, one fifth of a
                // plain tile.
                if (resaltados >= 8) peso[i] = 2;
            }
            Raylib.UnloadImage(img);
        }
        return peso;
    }

    /// <summary>
    /// Separa el nombre de una pieza forzada de su número tras '#'; sin número, -1.
    /// </summary>
    private static (string nombre, int cual) Partir(string nombre)
    {
        // Example: "sombra#3" gives ("sombra", 3). "piso#x" gives ("piso", -1) because the number
        // does not parse. "cornisa" has no '#' and gives ("cornisa", -1).
        int numeral = nombre.IndexOf('#');
        if (numeral < 0) return (nombre, -1);
        return (nombre[..numeral], int.TryParse(nombre[(numeral + 1)..], out int v) ? v : -1);
    }

    // ------------------------------------------------------------ Tandas numeradas.
    //
    // Carga prefijo0.png, prefijo1.png... hasta el primero que falte.
    private static Texture2D[] Tanda(string carpeta, string prefijo)
    {
        // Loading stops at the first index whose file is missing or fails to load, so files 0, 1
        // and 3 give a strip of two textures.
        var tiras = new List<Texture2D>();
        for (int i = 0; ; i++)
        {
            var tex = CargarSiExiste(carpeta, $"{prefijo}{i}.png");
            if (tex is null) break;
            tiras.Add((Texture2D)tex);
        }
        return tiras.ToArray();
    }

    /// <summary>
    /// Unloads every GPU texture Cargar created, including both layers of the split body and hand
    /// art. It then resets each field to its empty state and clears _cargado, so a later Cargar
    /// reloads everything.
    /// </summary>
    public static void Descargar()
    {
        var tex = new[] { _cuerpo, _mano, _cuchillo, _piso, _pared, _flecha };
        foreach (var t in tex)
            if (t is not null) Raylib.UnloadTexture((Texture2D)t);

        foreach (var t in _sombreros)
            if (t is not null) Raylib.UnloadTexture((Texture2D)t);
        foreach (var t in _cuchillos)
            if (t is not null) Raylib.UnloadTexture((Texture2D)t);
        // Frame pieces, inner corners and the three cornices are nullable, so each one is checked
        // before unloading.
        foreach (var t in _marco.Concat(_esquinas).Concat([_cornisa, _cornisaIzq, _cornisaDer]))
            if (t is not null) Raylib.UnloadTexture((Texture2D)t);

        foreach (var t in _pisos) Raylib.UnloadTexture(t);
        foreach (var t in _sombras.Concat(_cornisaVar).Concat(_escombrosArte).Concat(_poderCupula).Concat(_poderPedestal)
                     .Concat(_efEscudo).Concat(_efDevolver).Concat(_efLentin).Concat(_efDano)
                     .Concat(_poderIconos.SelectMany(x => x)).Concat(_props.SelectMany(x => x))
                     .Concat(_propsRotos.SelectMany(x => x)).Concat(_vfx.SelectMany(x => x)))
            Raylib.UnloadTexture(t);
        foreach (var t in _finas.Concat(_cuchillosClavados).Append(_poderBrillo))
            if (t is not null) Raylib.UnloadTexture((Texture2D)t);
        foreach (var t in _idle.Concat(_caminar).Concat(_idleContorno).Concat(_caminarContorno))
            Raylib.UnloadTexture(t);
        if (_manoContorno is not null) Raylib.UnloadTexture((Texture2D)_manoContorno);

        // Resetting the arrays to their original empty or fixed-length state keeps the drawing
        // code on its fallback paths until the next Cargar.
        _flecha = _pared = _piso = _cuchillo = _mano = _cuerpo = null;
        _sombreros = _cuchillos = System.Array.Empty<Texture2D?>();
        _apoyoSombrero = System.Array.Empty<float>();
        // _marco, _esquinas and _finas go back to arrays of nulls rather than empty arrays,
        // because TrozoDePared and PorNombre index them directly.
        _marco = new Texture2D?[9];
        _esquinas = new Texture2D?[4];
        _cornisaDer = _cornisaIzq = _cornisa = null;
        _pisos = System.Array.Empty<Texture2D>();
        _sombras = _cornisaVar = _escombrosArte = _poderCupula = _poderPedestal = System.Array.Empty<Texture2D>();
        _efEscudo = _efDevolver = _efLentin = _efDano = System.Array.Empty<Texture2D>();
        _poderIconos = _vfx = System.Array.Empty<Texture2D[]>();
        _props = new[] { Array.Empty<Texture2D>(), Array.Empty<Texture2D>(), Array.Empty<Texture2D>() };
        _propsRotos = new[] { Array.Empty<Texture2D>(), Array.Empty<Texture2D>(), Array.Empty<Texture2D>() };
        _finas = new Texture2D?[4];
        _cuchillosClavados = System.Array.Empty<Texture2D?>();
        _poderBrillo = null;
        _marcoCompleto = false;
        _caminarContorno = _idleContorno = _caminar = _idle = System.Array.Empty<Texture2D>();
        _manoContorno = null;
        _cabezaIdle = _cabezaCaminar = System.Array.Empty<Cabeza>();
        _cargado = false;
    }

    private static Texture2D? CargarSiExiste(string carpeta, string archivo)
    {
        // Returns null both when the file is absent and when raylib fails to create the texture,
        // which it reports with Id 0.
        string ruta = Path.Combine(carpeta, archivo);
        if (!File.Exists(ruta)) return null;
        Texture2D tex = Raylib.LoadTexture(ruta);
        if (tex.Id == 0) return null;
        // Point filtering keeps the pixel art crisp when it is scaled by PixelPoder.
        Raylib.SetTextureFilter(tex, TextureFilter.Point);
        Console.WriteLine($"[stab] sprite cargado: {archivo}");
        return tex;
    }

    /// <summary>
    /// Parte una imagen en dos texturas gemelas: lo claro y opaco, que se recolorea
    /// con el tono del jugador, y todo lo demás (el contorno oscuro), que se pinta
    /// tal cual encima. Carga en la GPU y no se libera aquí.
    /// </summary>
    private static (Texture2D cuerpo, Texture2D huella) Separar(Image img)
    {
        // Works on two copies, so the caller's image is left untouched and stays the caller's to
        // unload.
        var cuerpo = Raylib.ImageCopy(img);
        var huella = Raylib.ImageCopy(img);

        for (int y = 0; y < img.Height; y++)
            for (int x = 0; x < img.Width; x++)
            {
                Color col = Raylib.GetImageColor(img, x, y);
                // Each pixel goes to exactly one of the two layers. (230,200,190,255) is light and
                // opaque, so it goes to cuerpo. (40,30,30,255) and any pixel with alpha below 64
                // go to huella.
                bool claro = col.A >= Opaco && Math.Min(col.R, Math.Min(col.G, col.B)) >= Claro;
                Raylib.ImageDrawPixel(ref cuerpo, x, y, claro ? col : Color.Blank);
                Raylib.ImageDrawPixel(ref huella, x, y, claro ? Color.Blank : col);
            }

        // Drawing cuerpo with a tint multiplies its near-white pixels by the player colour. huella
        // is drawn with white, so the outline keeps its own colours.
        var tc = Raylib.LoadTextureFromImage(cuerpo);
        var th = Raylib.LoadTextureFromImage(huella);
        Raylib.SetTextureFilter(tc, TextureFilter.Point);
        Raylib.SetTextureFilter(th, TextureFilter.Point);
        Raylib.UnloadImage(cuerpo);
        Raylib.UnloadImage(huella);
        return (tc, th);
    }

    private static (Texture2D? cuerpo, Texture2D? huella) CargarPartido(string carpeta, string archivo)
    {
        string ruta = Path.Combine(carpeta, archivo);
        // A missing or unreadable file gives two nulls, and Mano then draws its circle fallback.
        if (!File.Exists(ruta)) return (null, null);
        Image img = Raylib.LoadImage(ruta);
        if (img.Width == 0) return (null, null);
        var (cuerpo, huella) = Separar(img);
        Raylib.UnloadImage(img);
        Console.WriteLine($"[stab] sprite cargado: {archivo}");
        return (cuerpo, huella);
    }

    // Una tira de cuadros prefijo*.png en orden: cuerpo y contorno de cada uno, el
    // recorte común del dibujo opaco de todos y la cabeza medida en cada cuadro.
    private static (Texture2D[] cuerpo, Texture2D[] huella, Rectangle recorte, Cabeza[] cabeza) CargarTira
        (string carpeta, string prefijo)
    {
        // All files matching the prefix are taken in ordinal name order, so the frame order
        // follows plain string order of the file names.
        var rutas = Directory.Exists(carpeta)
            ? Directory.GetFiles(carpeta, $"{prefijo}*.png").OrderBy(x => x, StringComparer.Ordinal).ToList()
            : new List<string>();
        // With no frames, the crop is default, with zero height. Every draw helper checks that
        // height and then uses the single-image or shape fallback.
        if (rutas.Count == 0) return (Array.Empty<Texture2D>(), Array.Empty<Texture2D>(), default, Array.Empty<Cabeza>());

        var cuerpos = new List<Texture2D>();
        var huellas = new List<Texture2D>();
        var imgs = new List<Image>();
        // The union box starts inverted, so the first opaque pixel found sets all four edges.
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;

        foreach (string ruta in rutas)
        {
            Image img = Raylib.LoadImage(ruta);
            if (img.Width == 0) continue;

            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                    if (Raylib.GetImageColor(img, x, y).A >= Opaco)
                    {
                        // The box grows over every frame, so all frames share one source rectangle
                        // and the figure does not shift between frames.
                        if (x < x0) x0 = x;
                        if (y < y0) y0 = y;
                        if (x > x1) x1 = x;
                        if (y > y1) y1 = y;
                    }

            var (c, h) = Separar(img);
            cuerpos.Add(c);
            huellas.Add(h);
            // Images are kept in memory until the shared crop is known, because head positions are
            // measured relative to it.
            imgs.Add(img);
        }

        // When no frame has any opaque pixel, the loaded textures are still returned, but with no
        // crop and no heads.
        if (x1 < x0 || cuerpos.Count == 0)
        {
            foreach (var img in imgs) Raylib.UnloadImage(img);
            return (cuerpos.ToArray(), huellas.ToArray(), default, Array.Empty<Cabeza>());
        }

        // Edges are inclusive pixel indices, hence the +1. For example, x0 = 3 and x1 = 18 give a
        // width of 16.
        var recorte = new Rectangle(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
        var cabezas = new List<Cabeza>();
        foreach (var img in imgs)
        {
            cabezas.Add(MedirCabeza(img, recorte));
            Raylib.UnloadImage(img);
        }
        // cabezas[0] always exists here, because reaching this point needs at least one loaded
        // frame.
        Console.WriteLine($"[stab] tira {prefijo}: {cuerpos.Count} cuadros, dibujo util {recorte.Width}x{recorte.Height}, cabeza {cabezas[0].Derecha - cabezas[0].Izquierda + 1f:F0} px de ancho");
        return (cuerpos.ToArray(), huellas.ToArray(), recorte, cabezas.ToArray());
    }

    /// <summary>
    /// La cabeza de un cuadro: la primera fila opaca y, hasta un 30 % del alto o
    /// hasta que el dibujo se ensancha, sus extremos; relativo al recorte.
    /// </summary>
    private static Cabeza MedirCabeza(Image img, Rectangle recorte)
    {
        // Finds the first row with any opaque pixel and records its left and right ends as the
        // starting head width.
        int arriba = -1;
        (float izq, float der) asientos = (0f, 0f);
        for (int y = 0; y < img.Height; y++)
        {
            var (izq, der) = Asientos(y);
            if (izq > der) continue;
            arriba = y;
            asientos = (izq, der);
            break;
        }
        // A frame with no opaque pixel gets a head at the top of the crop spanning its full width.
        if (arriba < 0) return new Cabeza(0f, 0f, recorte.Width - 1);

        float izquierda = asientos.izq, derecha = asientos.der, normal = derecha - izquierda + 1f;
        // The head may extend down for at least one row and at most 30% of the crop height. For
        // example, a crop 20 tall allows 6 rows below the top.
        int hasta = arriba + Math.Max(1, (int)MathF.Round(recorte.Height * 0.3f));
        for (int y = arriba + 1; y < hasta && y < img.Height; y++)
        {
            var (izq, der) = Asientos(y);
            // Stops at an empty row, or at a row more than 1.3 times as wide as the top row. A top
            // row 6 pixels wide stops at the first row wider than 7.8.
            if (izq > der || der - izq + 1f > normal * 1.3f) break;  // se abre: empiezan los hombros
            if (izq < izquierda) izquierda = izq;
            if (der > derecha) derecha = der;
        }
        // Converts image coordinates to crop coordinates, so drawing code can scale them with the
        // same factor as the cropped sprite.
        return new Cabeza(arriba - recorte.Y, izquierda - recorte.X, derecha - recorte.X);

        // Los extremos opacos de una fila; una fila vacía da izquierda > derecha.
        (float izq, float der) Asientos(int y)
        {
            // Starts inverted, so a row with no opaque pixel returns left greater than right,
            // which the callers treat as empty.
            float izq = float.MaxValue, der = float.MinValue;
            for (int x = 0; x < img.Width; x++)
                if (Raylib.GetImageColor(img, x, y).A >= Opaco)
                {
                    if (x < izq) izq = x;
                    if (x > der) der = x;
                }
            return (izq, der);
        }
    }

    // ----------------------------------------------------- Piso y paredes

    public static void Piso(Mapa mapa, int vuelta = 0)
    {
        // Without floor tiles, a flat checkerboard is drawn instead.
        if (_pisos.Length == 0) { PisoDeRelleno(); return; }

        for (int fila = 0; fila < Mapa.Filas; fila++)
            for (int col = 0; col < Mapa.Columnas; col++)
            {
                // Bajo una pared, la pieza con sombra.
                bool enSombra = !Libre(mapa, col, fila - 1) && _sombras.Length != 0;
                var tira = enSombra ? _sombras : _pisos;
                var pesos = enSombra ? _pesoSombra : _pesoPiso;
                // vuelta is part of the hash, so tiles reshuffle from round to round but stay
                // fixed within one.
                int cual = VarianteConPeso(col, fila, mapa.Indice, vuelta, pesos);

                string? forzada = mapa.PiezaForzada(col, fila);
                // A forced piece named piso or sombra overrides the hashed choice. Any other name
                // keeps it, and a missing number (-1) is clamped below to the first tile of the
                // strip.
                if (forzada is not null)
                {
                    var (nombre, numero) = Partir(forzada);
                    if (nombre == "piso" && _pisos.Length != 0) { tira = _pisos; cual = numero; }
                    else if (nombre == "sombra" && _sombras.Length != 0) { tira = _sombras; cual = numero; }
                }
                // The clamp also pins forced numbers past the end of the strip to its last tile.
                Azulejo(tira[Math.Clamp(cual, 0, tira.Length - 1)], col * Ajustes.Azulejo, fila * Ajustes.Azulejo);
            }
    }

    private static void PisoDeRelleno()
    {
        // Flat floor colour over the whole map, with the alternate colour on cells where fila +
        // col is even.
        Raylib.DrawRectangle(0, 0, Mapa.Ancho, Mapa.Alto, Paleta.Piso);
        for (int fila = 0; fila < Mapa.Filas; fila++)
            for (int col = 0; col < Mapa.Columnas; col++)
                if ((fila + col) % 2 == 0)
                    Raylib.DrawRectangle(col * Ajustes.Azulejo, fila * Ajustes.Azulejo, Ajustes.Azulejo, Ajustes.Azulejo, Paleta.PisoAlterno);
    }

    // Un hincha de la grada: un cuadro de la animación en reposo, de pie sobre sus pies.
    public static void Hincha(Vector2 pies, float alto, Color tono, int cuadro, float giro = 0f, bool espejo = false)
    {
        // Fans are drawn only from the idle strip, so nothing appears when that strip is missing
        // or has an empty crop.
        if (_idle.Length == 0 || _recorteIdle.Height <= 0f) return;

        // Wraps any frame number, including negatives, into range. With 4 frames, -1 becomes 3.
        cuadro = (cuadro % _idle.Length + _idle.Length) % _idle.Length;
        // The width keeps the crop's aspect ratio for the requested height.
        float ancho = alto * (_recorteIdle.Width / _recorteIdle.Height);
        var destino = new Rectangle(pies.X, pies.Y, ancho, alto);
        var origen = espejo
            ? new Rectangle(_recorteIdle.X, _recorteIdle.Y, -_recorteIdle.Width, _recorteIdle.Height)
            : _recorteIdle;
        // Anchored at the bottom centre, so pies is the point between the feet and rotation turns
        // around it.
        var ancla = new Vector2(ancho * 0.5f, alto);
        Raylib.DrawTexturePro(_idle[cuadro], origen, destino, ancla, giro, tono);
        if (cuadro < _idleContorno.Length)
            Raylib.DrawTexturePro(_idleContorno[cuadro], origen, destino, ancla, giro,
                                  Paleta.ConAlfa(Color.White, tono.A / 255f));
    }

    /// <summary>
    /// Number of idle frames, letting callers give each fan its own starting frame within range.
    /// </summary>
    public static int CuadrosIdle => _idle.Length;

    public static void SombreroDeHincha(int indice, Vector2 pies, float alto, int cuadro, float alfa = 1f)
    {
        // Index 0 and below draw nothing, and neither does a missing idle strip, because the head
        // position comes from it.
        if (indice <= 0 || _recorteIdle.Height <= 0f || _idle.Length == 0) return;

        // Scale of this fan relative to a normal-sized player, so the hat shrinks or grows along
        // with the body.
        float escala = alto / (_recorteIdle.Height * PixelPoder);
        cuadro = (cuadro % _idle.Length + _idle.Length) % _idle.Length;
        float arriba = cuadro < _cabezaIdle.Length ? _cabezaIdle[cuadro].Arriba : 0f;
        float porPixel = alto / _recorteIdle.Height;
        // The top of the head is measured from the top of the fan's box, alto above the feet, plus
        // the head's top row scaled to screen pixels.
        var cabeza = new Vector2(pies.X, pies.Y - alto + arriba * porPixel);
        // Width and cap are passed as 0, so the hat is drawn at its own art size times escala.
        Sombrero(indice, cabeza, 0f, 0f, alfa, escala);
    }

    public static void SombreroSuelto(int indice, Vector2 centro, float alto, float giro = 0f, bool espejo = false, float alfa = 1f)
    {
        // Index 0, out-of-range indices and hats without a PNG draw nothing.
        if (indice <= 0 || indice >= _sombreros.Length || _sombreros[indice] is not Texture2D tex) return;

        // The hat is fitted to the requested height, and its width keeps the PNG's aspect ratio.
        float ancho = alto * ((float)tex.Width / tex.Height);
        var origen = espejo
            ? new Rectangle(0, 0, -tex.Width, tex.Height)
            : new Rectangle(0, 0, tex.Width, tex.Height);
        Raylib.DrawTexturePro(tex, origen, new Rectangle(centro.X, centro.Y, ancho, alto),
                              new Vector2(ancho * 0.5f, alto * 0.5f), giro, Paleta.ConAlfa(Color.White, alfa));
    }

    // La flecha que señala al jugador propio, con la punta en el punto dado.
    public static void FlechaTuya(Vector2 punta, float altoDeseado, float alfa = 1f)
    {
        // Draws nothing when flecha.png is missing.
        if (_flecha is not Texture2D tex) return;

        // Scales the arrow to the requested height. Its bottom centre sits on punta, so the tip
        // touches that point.
        float factor = altoDeseado / tex.Height;
        float ancho = tex.Width * factor;
        float alto = altoDeseado;
        Raylib.DrawTexturePro(tex, new Rectangle(0, 0, tex.Width, tex.Height),
                              new Rectangle(punta.X - ancho / 2f, punta.Y - alto, ancho, alto),
                              Vector2.Zero, 0f, Paleta.ConAlfa(Color.White, alfa));
    }

    /// <summary>
    /// Draws a whole texture stretched to one map cell, whatever its pixel size.
    /// </summary>
    private static void Azulejo(Texture2D tex, float x, float y)
    {
        Raylib.DrawTexturePro(tex, new Rectangle(0, 0, tex.Width, tex.Height),
                              new Rectangle(x, y, Ajustes.Azulejo, Ajustes.Azulejo), Vector2.Zero, 0f, Color.White);
    }

    /// <summary>
    /// Only wall cells are drawn, and a cell whose piece resolves to null is left bare.
    /// </summary>
    public static void Paredes(Mapa mapa, int vuelta = 0)
    {
        for (int fila = 0; fila < Mapa.Filas; fila++)
            for (int col = 0; col < Mapa.Columnas; col++)
                if (!Libre(mapa, col, fila) && TrozoDePared(mapa, col, fila, vuelta) is Texture2D trozo)
                    Azulejo(trozo, col * Ajustes.Azulejo, fila * Ajustes.Azulejo);
    }

    /// <summary>
    /// A wall cell with free space directly above, meaning the top edge of a wall block.
    /// </summary>
    private static bool EsTecho(Mapa m, int c, int f) => !Libre(m, c, f) && Libre(m, c, f - 1);

    // Si la casilla es el borde lateral de una pared que da al hueco por ese lado,
    // mirando hasta cuatro casillas hacia abajo.
    private static bool EsLado(Mapa m, int c, int f, int lado)
    {
        // Walks down from (c, f) for up to four cells. A free cell ends the walk with false, and a
        // free neighbour on the lado side gives true. A free cell on the opposite side, above or
        // below means the column is not a plain side edge, so it gives false. On later steps the
        // cell above is the wall just checked, so the above test only matters at the start.
        for (int i = 0; i < 4; i++)
        {
            if (Libre(m, c, f)) return false;
            if (Libre(m, c + lado, f)) return true;
            if (Libre(m, c - lado, f) || Libre(m, c, f - 1) || Libre(m, c, f + 1)) return false;
            f++;
        }
        return false;
    }

    private static bool EsLadoIzq(Mapa m, int c, int f) => EsLado(m, c, f, -1);

    private static bool EsLadoDer(Mapa m, int c, int f) => EsLado(m, c, f, 1);

    /// <summary>
    /// The wall row whose cell below is also wall, with free space two rows down. That is the row
    /// sitting just above the wall's bottom face.
    /// </summary>
    private static bool EsBase(Mapa m, int c, int f) =>
        !Libre(m, c, f) && !Libre(m, c, f + 1) && Libre(m, c, f + 2);

    // La pieza de pared que le toca a una casilla según sus vecinas, o la forzada por el mapa.
    private static Texture2D? TrozoDePared(Mapa mapa, int col, int fila, int vuelta = 0)
    {
        // A forced piece wins when its texture exists. A forced name whose art is missing falls
        // through to the automatic choice below.
        string? forzada = mapa.PiezaForzada(col, fila);
        if (forzada is not null)
        {
            var (nombre, numero) = Partir(forzada);
            // "cornisa#n" picks variant n directly, and it needs a number within the loaded
            // variants.
            if (nombre == "cornisa" && numero >= 0 && numero < _cornisaVar.Length)
                return _cornisaVar[numero];
            // Names like "fina_n" or "fina_cornisa" map to the single-width pieces through the
            // text after the five-character prefix.
            if (nombre.StartsWith("fina_") && Fina(nombre[5..]) is Texture2D fina)
                return fina;
            if (PorNombre(nombre) is Texture2D pieza)
                return pieza;
        }

        bool izq = Libre(mapa, col - 1, fila);
        bool der = Libre(mapa, col + 1, fila);
        bool arriba = Libre(mapa, col, fila - 1);
        bool abajo = Libre(mapa, col, fila + 1);

        // A cell with free space on both sides is treated as a single-width wall, but only when
        // the single-width cornice exists.
        if (izq & der && _finas[3].HasValue)
        {
            if (abajo) return _finas[3];
            if (arriba) return _finas[0];
            // Inside a single-width column, the piece just above the bottom face (free two below)
            // gets "s". Any other middle cell gets "centro".
            return Libre(mapa, col, fila + 2) ? _finas[2] : _finas[1];
        }

        // A wall with free space below shows its face as a cornice. An end cornice is used when
        // only one side is open, falling back to the plain cornice when that end is missing.
        if (abajo)
        {
            if (izq && !der) return _cornisaIzq ?? _cornisa;
            if (der && !izq) return _cornisaDer ?? _cornisa;
            if (_cornisaVar.Length == 0) return _cornisa;
            // Cornice variants are hashed like floor tiles, so the same cell keeps its variant
            // through a round.
            return _cornisaVar[Variante(col, fila, mapa.Indice, vuelta, _cornisaVar.Length)];
        }

        // A cell walled on all four sides can still be an inner corner or a side edge, judged from
        // the cells around it.
        if (!izq && !der && !arriba && !abajo)
        {
            bool ladoDer = EsLadoDer(mapa, col, fila + 1);
            bool ladoIzq = EsLadoIzq(mapa, col, fila + 1);
            // The inner-corner checks run in the order SE, SO, NO, NE, and the first match wins. A
            // missing corner sprite uses the centre piece.
            if (ladoDer && EsBase(mapa, col + 1, fila)) return _esquinas[0] ?? _marco[4];
            if (ladoIzq && EsBase(mapa, col - 1, fila)) return _esquinas[1] ?? _marco[4];
            if (EsTecho(mapa, col - 1, fila) && EsLadoIzq(mapa, col, fila - 1)) return _esquinas[2] ?? _marco[4];
            if (EsTecho(mapa, col + 1, fila) && EsLadoDer(mapa, col, fila - 1)) return _esquinas[3] ?? _marco[4];
            // A cell whose column below is a side edge shows the matching side piece. The right
            // side uses "e" and the left side uses "o".
            if (ladoDer) return _marco[5];
            if (ladoIzq) return _marco[3];
        }

        // Column and row in the 3×3 frame grid. Example: a cell free on its left and above gives x
        // = 0, y = 0, so "ni". Free on the right, with wall below and free two below, gives x = 2,
        // y = 2, so "se". When both sides are free, the left piece is chosen.
        int x = izq ? 0 : der ? 2 : 1;
        int y = arriba ? 0 : Libre(mapa, col, fila + 2) ? 2 : 1;
        return _marco[y * 3 + x];
    }

    /// <summary>
    /// Maps the text after "fina_" to a single-width piece. Unknown text gives null.
    /// </summary>
    private static Texture2D? Fina(string parte) => parte switch
    {
        "n" => _finas[0],
        "centro" => _finas[1],
        "s" => _finas[2],
        "cornisa" => _finas[3],
        _ => null
    };

    /// <summary>
    /// Maps forced piece names to loaded textures. An unknown name or missing art gives null, which
    /// TrozoDePared treats as "not forced".
    /// </summary>
    private static Texture2D? PorNombre(string pieza) => pieza switch
    {
        "ni" => _marco[0],
        "n" => _marco[1],
        "ne" => _marco[2],
        "o" => _marco[3],
        "centro" => _marco[4],
        "e" => _marco[5],
        "si" => _marco[6],
        "s" => _marco[7],
        "se" => _marco[8],
        "cornisa" => _cornisa,
        "cornisa_i" => _cornisaIzq,
        "cornisa_d" => _cornisaDer,
        "esq_se" => _esquinas[0],
        "esq_so" => _esquinas[1],
        "esq_no" => _esquinas[2],
        "esq_ne" => _esquinas[3],
        _ => null
    };

    /// <summary>
    /// Out-of-bounds cells count as walls, so neighbour checks at the map edge never index outside
    /// the grid.
    /// </summary>
    private static bool Libre(Mapa mapa, int col, int fila) =>
        col >= 0 && fila >= 0 && col < Mapa.Columnas && fila < Mapa.Filas && !mapa.EsPared(col, fila);

    public static float AltoSombreroMaximo
    {
        get
        {
            // The tallest hat at scale 1 in screen pixels. It is 0 when no hat PNG loaded.
            float alto = 0f;
            foreach (var s in _sombreros)
                if (s is Texture2D tex)
                    alto = MathF.Max(alto, tex.Height * PixelPoder);
            return alto;
        }
    }

    /// <summary>
    /// True when the full wall frame and plain cornice are loaded.
    /// </summary>
    public static bool HayMarco => _marcoCompleto;

    public static void Pared(Rectangle r)
    {
        // Tiles the texture at its native pixel size from the rectangle's top-left corner. The
        // last row and column of tiles are drawn whole, so they can extend past r.
        if (_pared is Texture2D tex)
        {
            for (float y = r.Y; y < r.Y + r.Height; y += tex.Height)
                for (float x = r.X; x < r.X + r.Width; x += tex.Width)
                    Raylib.DrawTexture(tex, (int)x, (int)y, Color.White);
            return;
        }

        // Fallback wall: a shadow shifted 4 pixels down, the wall body, then a 4-pixel highlight
        // strip along the top.
        Raylib.DrawRectangleRec(new Rectangle(r.X, r.Y + 4f, r.Width, r.Height), Paleta.ParedSombra);
        Raylib.DrawRectangleRec(r, Paleta.Pared);
        Raylib.DrawRectangleRec(new Rectangle(r.X, r.Y, r.Width, 4f), Paleta.ParedBrillo);
    }

    // ----------------------------------------------------- El jugador

    public static void Jugador(Vector2 pos, float mira, Color color, int sombrero, bool armado, bool invulnerable,
                               bool esquivando, float tiempo, float relojAnim = 0f, bool caminando = false,
                               bool conSombra = true, float escala = 1f, float alfa = 1f)
    {
        // Radius scaled by escala. It sizes the ground shadow, the dodge halo, the fallback body
        // width and the unarmed ring.
        float radio = Ajustes.RadioJugador * escala;
        if (conSombra)
            Raylib.DrawEllipse((int)pos.X, (int)(pos.Y + radio * 0.62f), radio * 1.05f, radio * 0.45f, Paleta.Sombra);

        Color tono = color;
        if (invulnerable)
        {
            // While invulnerable, the colour flickers at 22 rad/s, blending up to 65% toward
            // white.
            float destello = 0.5f + 0.5f * MathF.Sin(tiempo * 22f);
            tono = Paleta.Mezclar(color, Color.White, destello * 0.65f);
        }
        if (alfa < 1f) tono = Paleta.ConAlfa(tono, alfa);

        // Dodging adds a faint disc and a white outline around the player at 1.55 times the
        // radius.
        if (esquivando)
        {
            Raylib.DrawCircleV(pos, radio * 1.55f, Paleta.ConAlfa(tono, 0.18f));
            Raylib.DrawCircleLines((int)pos.X, (int)pos.Y, radio * 1.55f, Paleta.ConAlfa(Color.White, 0.35f));
        }

        float alto = AltoCuerpo * escala;
        float ancho = radio * 1.9f;
        // pos sits 62% of the way down the body, so the top is 0.62 of the height above it. The
        // same 0.62 is the vertical anchor of every body draw below.
        float techo = pos.Y - alto * 0.62f;
        // The walking strip is used only when it exists. Otherwise a walking player keeps the idle
        // frames.
        bool andando = caminando && _caminar.Length != 0;
        var cuadros = andando ? _caminar : _idle;
        var contornos = andando ? _caminarContorno : _idleContorno;
        var recorte = andando ? _recorteCaminar : _recorteIdle;
        var cabezas = andando ? _cabezaCaminar : _cabezaIdle;
        var cabeza = new Vector2(pos.X, techo);
        float anchoCabeza = ancho * 0.78f;

        if (cuadros.Length != 0 && recorte.Height > 0f)
        {
            float ritmo = caminando ? Ajustes.RitmoCaminar : Ajustes.RitmoIdle;
            // Frame from the animation clock and the idle or walking rate, wrapped into the strip.
            // A negative clock is brought back into range.
            int cuadro = (int)(relojAnim * ritmo) % cuadros.Length;
            if (cuadro < 0) cuadro += cuadros.Length;

            float altoSprite = recorte.Height * PixelPoder * escala;
            float anchoSprite = recorte.Width * PixelPoder * escala;
            techo = pos.Y - altoSprite * 0.62f;

            // When this frame has a head measurement, the hat position and width come from it,
            // converted from crop pixels to screen pixels. Otherwise the box-based guesses above
            // stay.
            if (cuadro < cabezas.Length)
            {
                var medida = cabezas[cuadro];
                float porPixel = altoSprite / recorte.Height;
                float izquierda = pos.X - anchoSprite * 0.5f + medida.Izquierda * porPixel;
                anchoCabeza = pos.X - anchoSprite * 0.5f + (medida.Derecha + 1f) * porPixel - izquierda;
                cabeza = new Vector2(pos.X, techo + medida.Arriba * porPixel);
            }

            var destino = new Rectangle(pos.X, pos.Y, anchoSprite, altoSprite);
            var ancla = new Vector2(anchoSprite * 0.5f, altoSprite * 0.62f);
            // The crop is mirrored when the aim points right, since the art faces left.
            var origen = Espejado(recorte, mira);
            Raylib.DrawTexturePro(cuadros[cuadro], origen, destino, ancla, 0f, tono);
            // The outline layer is drawn after the tinted body with the body's alpha, so it stays
            // dark, always sits on top and fades in step with it.
            if (cuadro < contornos.Length)
                Raylib.DrawTexturePro(contornos[cuadro], origen, destino, ancla, 0f,
                                      Paleta.ConAlfa(Color.White, tono.A / 255f));
        }
        else if (_cuerpo is Texture2D cuerpo)
        {
            Raylib.DrawTexturePro(cuerpo, Espejado(new Rectangle(0, 0, cuerpo.Width, cuerpo.Height), mira),
                                  new Rectangle(pos.X, pos.Y, ancho, alto),
                                  new Vector2(ancho * 0.5f, alto * 0.62f), 0f, tono);
        }
        else
        {
            CuerpoDibujado(pos, mira, tono, ancho, alto, techo);
        }

        // The hat takes the body's alpha and is drawn after the body so it covers the head.
        Sombrero(sombrero, cabeza, anchoCabeza, 0f, tono.A / 255f, 1f);
        // The red unarmed ring appears only when the player has no knife and the tutorial shows
        // its aim piece.
        if (!armado && Tutorial.Muestra(Tutorial.PiezaHud.Mira))
            AroDesarmado(pos, radio, tiempo);
    }

    // El arte mira a la izquierda; si la mira apunta a la derecha, se voltea.
    private static Rectangle Espejado(Rectangle recorte, float mira) =>
        MathF.Cos(mira) > 0f
            ? new Rectangle(recorte.X, recorte.Y, -recorte.Width, recorte.Height)
            : recorte;

    private static void CuerpoDibujado(Vector2 pos, float mira, Color tono, float ancho, float alto, float techo)
    {
        Color pies = Paleta.Oscurecer(tono, 0.62f);
        // suelo is the bottom of the body box. The two feet are small dark rectangles straddling
        // it.
        float suelo = techo + alto;
        Raylib.DrawRectangleRec(new Rectangle(pos.X - ancho * 0.3f, suelo - 3f, ancho * 0.22f, 5f), pies);
        Raylib.DrawRectangleRec(new Rectangle(pos.X + ancho * 0.08f, suelo - 3f, ancho * 0.22f, 5f), pies);

        var cuerpo = new Rectangle(pos.X - ancho * 0.5f, techo, ancho, alto - 3f);
        Raylib.DrawRectangleRounded(cuerpo, 0.45f, 6, tono);
        Raylib.DrawRectangleRoundedLinesEx(cuerpo, 0.45f, 6, 2f, Paleta.ConAlfa(Color.Black, 0.35f));

        // Los ojos se corren un poco hacia donde mira.
        Vector2 corrido = Angulos.ADireccion(mira) * 2.2f;
        float ojos = techo + alto * 0.3f;
        var negro = new Color(24, 22, 30, 255);
        Raylib.DrawRectangleRec(new Rectangle(pos.X - ancho * 0.28f + corrido.X, ojos + corrido.Y * 0.5f, 5f, 7f), negro);
        Raylib.DrawRectangleRec(new Rectangle(pos.X + ancho * 0.1f + corrido.X, ojos + corrido.Y * 0.5f, 5f, 7f), negro);
        Raylib.DrawRectangleRec(new Rectangle(pos.X - 3f + corrido.X, techo + alto * 0.56f + corrido.Y * 0.5f, 6f, 4f),
                                new Color(245, 197, 66, 255));
    }

    public static void Sombrero(int indice, Vector2 cabeza, float ancho, float tope = 0f, float alfa = 1f, float escala = 1f)
    {
        // Negative indices mean no hat. Index 0 is drawn when it has a PNG.
        if (indice < 0) return;

        // Per-hat offsets Dx and Dy from Paleta, in art pixels, scaled like the sprite.
        Sombrero forma = Paleta.SombreroDe(indice);
        float cada = PixelPoder * escala;
        if (indice >= _sombreros.Length || _sombreros[indice] is not Texture2D tex) return;

        float anchoSprite = tex.Width * cada;
        float altoSprite = tex.Height * cada;
        // With a positive cap, a wider sprite is shrunk uniformly to fit. For example, 30 pixels
        // wide with a cap of 24 scales the width and height by 0.8.
        if (tope > 0f && anchoSprite > tope)
        {
            altoSprite *= tope / anchoSprite;
            anchoSprite = tope;
        }
        // The resting fraction is the vertical anchor, so the hat's widest low row lands on the
        // head point. Without a measurement, the bottom edge (1) is used.
        float apoyo = indice < _apoyoSombrero.Length && _apoyoSombrero[indice] > 0f ? _apoyoSombrero[indice] : 1f;
        float x = cabeza.X + forma.Dx * cada;
        // Pushes the hat down into the head by HundidoEnLaCabeza × escala, plus the hat's own
        // vertical offset.
        float y = cabeza.Y + HundidoEnLaCabeza * escala + forma.Dy * cada;
        Raylib.DrawTexturePro(tex, new Rectangle(0, 0, tex.Width, tex.Height),
                              new Rectangle(x, y, anchoSprite, altoSprite),
                              new Vector2(anchoSprite * 0.5f, altoSprite * apoyo), 0f,
                              Paleta.ConAlfa(Color.White, alfa));
    }

    // El aro rojo giratorio que avisa que el jugador va sin cuchillo.
    private static void AroDesarmado(Vector2 pos, float radio, float tiempo)
    {
        // The pulse beats at 6.5 rad/s and widens the ring by up to 4 pixels around the player
        // radius plus 11.
        float pulso = 0.5f + 0.5f * MathF.Sin(tiempo * 6.5f);
        float aro = radio + 11f + pulso * 4f;
        Color peligro = Paleta.Peligro;
        Color luz = Paleta.Mezclar(peligro, Color.White, 0.55f);

        // Two soft filled discs behind the dashes, slightly larger than the ring, form a glow that
        // breathes with the pulse.
        Raylib.DrawCircleV(pos, aro + 9f, Paleta.ConAlfa(peligro, 0.1f + 0.07f * pulso));
        Raylib.DrawCircleV(pos, aro + 4f, Paleta.ConAlfa(peligro, 0.13f + 0.09f * pulso));

        // Eight 30° dashes spaced every 45° rotate at 55° per second. Each has a wider faint
        // backing, a solid body and a thin light stripe inside.
        float vuelta = tiempo * 55f;
        for (int i = 0; i < 8; i++)
        {
            float desde = vuelta + i * 45f;
            float grueso = 6.5f + pulso * 2.6f;
            Raylib.DrawRing(pos, aro - 1f, aro + grueso + 1f, desde - 1.5f, desde + 31.5f, 12, Paleta.ConAlfa(peligro, 0.35f));
            Raylib.DrawRing(pos, aro, aro + grueso, desde, desde + 30f, 12, Paleta.ConAlfa(peligro, 0.95f));
            Raylib.DrawRing(pos, aro + grueso * 0.3f, aro + grueso * 0.62f, desde + 4f, desde + 26f, 10,
                            Paleta.ConAlfa(luz, 0.75f + 0.25f * pulso));
        }
    }

    /// <summary>
    /// The point at RadioMano from the centre along the aim, scaled. Mano draws the hand here, and
    /// it can serve as the knife's hold point.
    /// </summary>
    public static Vector2 PuntoDeAgarre(Vector2 centro, float mira, float escala = 1f) =>
        centro + Angulos.ADireccion(mira) * (Ajustes.RadioMano * escala);

    public static void Mano(Vector2 centro, float mira, Color color, float escala = 1f)
    {
        var agarre = PuntoDeAgarre(centro, mira, escala);
        if (_mano is Texture2D tex)
        {
            // The hand sprite is centred on the grip point and rotated by the aim in degrees. The
            // outline layer is drawn over it with the colour's alpha.
            float ancho = tex.Width * PixelPoder * escala;
            float alto = tex.Height * PixelPoder * escala;
            var origen = new Rectangle(0, 0, tex.Width, tex.Height);
            var destino = new Rectangle(agarre.X, agarre.Y, ancho, alto);
            var ancla = new Vector2(ancho * 0.5f, alto * 0.5f);
            float grados = mira * (180f / MathF.PI);
            Raylib.DrawTexturePro(tex, origen, destino, ancla, grados, color);
            if (_manoContorno is Texture2D contorno)
                Raylib.DrawTexturePro(contorno, origen, destino, ancla, grados, Paleta.ConAlfa(Color.White, color.A / 255f));
            return;
        }

        // Fallback hand: a darkened circle in the player colour with a faint black outline.
        Raylib.DrawCircleV(agarre, 5.5f * escala, Paleta.Oscurecer(color, 0.55f));
        Raylib.DrawCircleLines((int)agarre.X, (int)agarre.Y, 5.5f * escala, Paleta.ConAlfa(Color.Black, 0.4f));
    }

    // ----------------------------------------------------- Cuchillos

    // Un cuchillo clavado en la pared, con el agujero, las grietas y su sombra.
    public static void Clavado(Vector2 pos, float angulo, SkinCuchillo skin, float escala = 1f, Color? aura = null)
    {
        Vector2 dir = Angulos.ADireccion(angulo);
        // Perpendicular to the knife direction, used to spread the cracks and to offset the shadow
        // sideways.
        var normal = new Vector2(-dir.Y, dir.X);
        // The hole sits 2 pixels ahead of pos along the knife, as two dark discs of radius 5 and
        // 2.6.
        Vector2 hueco = pos + dir * 2f * escala;
        Raylib.DrawCircleV(hueco, 5f * escala, Paleta.ConAlfa(Color.Black, 0.5f));
        Raylib.DrawCircleV(hueco, 2.6f * escala, Paleta.ConAlfa(Color.Black, 0.8f));

        // Four cracks (i = -2, -1, 1, 2) fan backward and to both sides. Each starts 4 pixels from
        // the hole and reaches 7 + 2|i|, so 9 or 11 pixels.
        for (int i = -2; i <= 2; i++)
        {
            if (i == 0) continue;
            Vector2 grieta = Vector2.Normalize(-dir * 0.55f + normal * (i * 0.42f));
            Raylib.DrawLineEx(hueco + grieta * 4f * escala, hueco + grieta * (7f + MathF.Abs(i) * 2f) * escala,
                              1.6f * escala, Paleta.ConAlfa(Paleta.ParedBrillo, 0.75f));
        }

        Raylib.DrawLineEx(pos - dir * 34f * escala + normal * 4f * escala, pos + normal * 4f * escala, 6f * escala, Paleta.Sombra);
        // The knife is drawn at its texture size, anchored at the tip, using stuck art when
        // available, and with the optional aura.
        Cuchillo(pos, angulo, skin, false, escala, 1f, true, false, true, false, aura);
    }

    /// <summary>
    /// Returns the same configured length for every skin. LargoDelArma reads the sprite width
    /// instead.
    /// </summary>
    public static float LargoDe(SkinCuchillo skin) => Ajustes.LargoArma;

    public static void Cuchillo(Vector2 pos, float angulo, SkinCuchillo skin, bool sombra, float escala = 1f,
                                float alfa = 1f, bool enLaArena = false, bool porElCentro = false,
                                bool clavado = false, bool porLaPunta = false, Color? aura = null, Color? tinte = null)
    {
        if (sombra)
            Raylib.DrawEllipse((int)pos.X, (int)(pos.Y + 6f * escala), 12f * escala, 5f * escala, Paleta.Sombra);

        // A skin's art slot is its position in Paleta.Cuchillos. A skin not in that list uses the
        // generic knife.
        int indice = Array.IndexOf(Paleta.Cuchillos, skin);
        Texture2D? propio = null;
        if (indice >= 0 && indice < _cuchillos.Length)
            propio = clavado && indice < _cuchillosClavados.Length && _cuchillosClavados[indice].HasValue
                ? _cuchillosClavados[indice]
                : _cuchillos[indice];

        // Prefers the skin's own sprite and then the generic knife. With neither, two coloured
        // blocks are drawn at the end.
        if ((propio ?? _cuchillo) is Texture2D tex)
        {
            // In the arena, the knife is drawn at art size. Otherwise its length is LargoArma and
            // its thickness follows the texture's aspect. Max(1, width) keeps the division off
            // zero.
            float largo = enLaArena ? tex.Width * PixelPoder * escala : Ajustes.LargoArma * escala;
            float grueso = enLaArena ? tex.Height * PixelPoder * escala : largo * tex.Height / MathF.Max(1f, tex.Width);
            // Own sprites are drawn untinted, while the generic knife is tinted with the skin's
            // blade colour. An explicit tinte overrides both.
            Color tono = Paleta.ConAlfa(tinte ?? (propio.HasValue ? Color.White : skin.Hoja), alfa);
            // Pivot along the blade: the tip for stuck or tip-held knives, the middle for
            // porElCentro, otherwise the skin's grip fraction of the length.
            var ancla = new Vector2(clavado || porLaPunta ? largo : largo * (porElCentro ? 0.5f : skin.Agarre), grueso * 0.5f);
            var origen = new Rectangle(0, 0, tex.Width, tex.Height);
            float grados = angulo * (180f / MathF.PI);

            // The aura is eight copies offset 7 pixels in the eight compass directions, blended
            // additively at half alpha, which brightens the outline behind the knife.
            if (aura is Color brillo)
            {
                float corrido = 7f * escala;
                Raylib.BeginBlendMode(BlendMode.Additive);
                for (int i = 0; i < 8; i++)
                {
                    float a = i * MathF.PI / 4f;
                    Vector2 p = pos + new Vector2(MathF.Cos(a), MathF.Sin(a)) * corrido;
                    Raylib.DrawTexturePro(tex, origen, new Rectangle(p.X, p.Y, largo, grueso), ancla, grados,
                                          Paleta.ConAlfa(brillo, 0.5f * alfa));
                }
                Raylib.EndBlendMode();
            }

            Raylib.DrawTexturePro(tex, origen, new Rectangle(pos.X, pos.Y, largo, grueso), ancla, grados, tono);
            return;
        }

        // Fallback knife: a 10-pixel handle behind pos in the handle colour and a 24-pixel blade
        // ahead of it in the blade colour.
        Bloque(pos, angulo, -10f * escala, 10f * escala, 6f * escala, skin.Mango);
        Bloque(pos, angulo, 0f, 24f * escala, 4f * escala, skin.Hoja);
    }

    private static void Bloque(Vector2 origen, float angulo, float desde, float largo, float ancho, Color color, float lado = 0f)
    {
        // A nonzero lado shifts the block sideways, perpendicular to the angle.
        if (lado != 0f)
            origen += new Vector2(-MathF.Sin(angulo), MathF.Cos(angulo)) * lado;
        // The origin (-desde, ancho/2) makes the rectangle start desde along the direction from
        // the given point, centred across it, and rotate around that point.
        Raylib.DrawRectanglePro(new Rectangle(origen.X, origen.Y, largo, ancho),
                                new Vector2(-desde, ancho * 0.5f), angulo * (180f / MathF.PI), color);
    }

    // ----------------------------------------------------- Los poderes

    // El pedestal de donde sale un poder; con aviso, late y lanza anillos.
    public static void CompuertaEscudo(Vector2 centro, float tiempo, float aviso)
    {
        float radio = Ajustes.RadioCupula;
        // The pedestal sprite is drawn 0.62 radius below the centre at scale 1. Without art, dark
        // and accent circles with four spokes are drawn, brighter as aviso rises.
        if (_poderPedestal.Length != 0)
        {
            SpritePoder(_poderPedestal[CuadroPoder(tiempo, _poderPedestal.Length)],
                        centro + new Vector2(0f, radio * 0.62f), 1f, Color.White);
        }
        else
        {
            Raylib.DrawCircleV(centro, radio, Paleta.ConAlfa(Color.Black, 0.35f));
            Raylib.DrawCircleLines((int)centro.X, (int)centro.Y, radio, Paleta.ConAlfa(Paleta.Acento, 0.2f + 0.55f * aviso));
            Raylib.DrawCircleLines((int)centro.X, (int)centro.Y, radio * 0.55f, Paleta.ConAlfa(Paleta.Acento, 0.12f + 0.45f * aviso));
            for (int i = 0; i < 4; i++)
            {
                float angulo = MathF.PI / 4f + i * MathF.PI * 0.5f;
                var dir = new Vector2(MathF.Cos(angulo), MathF.Sin(angulo));
                Raylib.DrawLineEx(centro + dir * (radio * 0.55f), centro + dir * radio, 2f,
                                  Paleta.ConAlfa(Paleta.Acento, 0.18f + 0.5f * aviso));
            }
        }

        // Without a warning, only the base is drawn. The effects below scale with aviso, from 0 to
        // 1.
        if (aviso <= 0f) return;

        // The beat speeds up from 2.5 to 7.5 as aviso goes from 0 to 1. Tau × 0.5 equals π, so the
        // pulse runs at ritmo/2 cycles per second.
        float ritmo = 2.5f + aviso * 5f;
        float pulso = 0.5f + 0.5f * MathF.Sin(tiempo * ritmo * MathF.Tau * 0.5f);
        Raylib.DrawCircleV(centro, radio * (0.9f + 0.5f * pulso), Paleta.ConAlfa(Paleta.Acento, 0.1f + 0.22f * aviso * pulso));

        for (int i = 0; i < 3; i++)
        {
            // Three rings staggered by thirds shrink from 3.2 to 1.0 radius on each cycle and fade
            // as they close in.
            float avance = (tiempo * 1.3f + i / 3f) % 1f;
            float r = radio * (3.2f - avance * 2.2f);
            Raylib.DrawCircleLines((int)centro.X, (int)centro.Y, r, Paleta.ConAlfa(Paleta.Acento, aviso * (1f - avance) * 0.85f));
            Raylib.DrawCircleLines((int)centro.X, (int)centro.Y, r - 1f, Paleta.ConAlfa(Color.White, aviso * (1f - avance) * 0.35f));
        }

        for (int i = 0; i < 8; i++)
        {
            // Eight sparks around the rim rise up to 26 pixels and fade over each cycle, staggered
            // by an eighth, while the whole set slowly turns.
            float subida = (tiempo * 1.9f + i * 0.125f) % 1f;
            float angulo = i * MathF.Tau / 8f + tiempo * 0.6f;
            var dir = new Vector2(MathF.Cos(angulo), MathF.Sin(angulo));
            Raylib.DrawRectangleV(centro + dir * radio * 0.75f - new Vector2(0f, subida * 26f), new Vector2(3f, 3f),
                                  Paleta.ConAlfa(Paleta.Acento, aviso * (1f - subida)));
        }

        Raylib.DrawCircleLines((int)centro.X, (int)centro.Y, radio, Paleta.ConAlfa(Color.White, aviso * pulso * 0.9f));
    }

    /// <summary>
    /// Fixed hue for each power. Any value not listed, DanoExtra included, falls to the last arm
    /// and gets pure red.
    /// </summary>
    public static Color ColorPoder(Poder p) => p switch
    {
        Poder.Escudo => new Color(255, 223, 0, 255),
        Poder.Espadon => new Color(255, 143, 0, 255),
        Poder.Agilidad => new Color(143, 255, 0, 255),
        Poder.Devolver => new Color(0, 255, 223, 255),
        Poder.Pequenin => new Color(239, 0, 255, 255),
        Poder.DashExtra => new Color(0, 255, 0, 255),
        Poder.TiempoExtra => new Color(159, 0, 255, 255),
        Poder.Lentin => new Color(0, 112, 255, 255),
        _ => new Color(255, 0, 0, 255)
    };

    private static int CuadroPoder(float tiempo, int cuantos, float ritmo = Ajustes.RitmoPoder)
    {
        // Picks the animation frame from time and rate, wrapping negative results into range. A
        // strip with one frame or none always returns 0.
        if (cuantos <= 1) return 0;
        int cuadro = (int)(tiempo * ritmo) % cuantos;
        return cuadro >= 0 ? cuadro : cuadro + cuantos;
    }

    private static void SpritePoder(Texture2D t, Vector2 centro, float escala, Color tinte, float giro = 0f)
    {
        float ancho = t.Width * PixelPoder * escala;
        float alto = t.Height * PixelPoder * escala;
        // Sprites smaller than half a pixel are skipped, such as powers growing in from a
        // near-zero scale.
        if (ancho < 0.5f || alto < 0.5f) return;
        Raylib.DrawTexturePro(t, new Rectangle(0, 0, t.Width, t.Height), new Rectangle(centro.X, centro.Y, ancho, alto),
                              new Vector2(ancho * 0.5f, alto * 0.5f), giro, tinte);
    }

    // El icono de un poder: su sprite si lo hay; si no, dibujado con figuras.
    public static void IconoPoder(Vector2 centro, Poder p, float escala = 1f, float alfa = 1f, float tiempo = 0f)
    {
        // Local helpers work in icon units around centre and multiply by escala, so every shape
        // below scales together.
        Vector2 Punto(float x, float y) => centro + new Vector2(x * escala, y * escala);

        void Linea(float x1, float y1, float x2, float y2, float grosor, Color col) =>
            Raylib.DrawLineEx(Punto(x1, y1), Punto(x2, y2), MathF.Max(1f, grosor * escala), col);

        void Caja(float x, float y, float w, float h, Color col) =>
            Raylib.DrawRectangleRec(new Rectangle(Punto(x, y).X, Punto(x, y).Y, w * escala, h * escala), col);

        // Raylib sólo dibuja los triángulos en sentido antihorario: se ordenan aquí.
        void Tri(float x1, float y1, float x2, float y2, float x3, float y3, Color col)
        {
            Vector2 a = Punto(x1, y1), b = Punto(x2, y2), c = Punto(x3, y3);
            // A positive cross product means the three points turn the wrong way for raylib, so
            // two vertices are swapped.
            if ((b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X) > 0f)
                (b, c) = (c, b);
            Raylib.DrawTriangle(a, b, c, col);
        }

        void Circulo(float r, Color col) => Raylib.DrawCircleV(centro, r * escala, col);

        void Mas(float x, float y, float largo, Color col)
        {
            float grueso = largo * 0.32f;
            Caja(x - largo / 2f, y - grueso / 2f, largo, grueso, col);
            Caja(x - grueso / 2f, y - largo / 2f, grueso, largo, col);
        }

        // Un punto sobre la diagonal de abajo a la izquierda a arriba a la derecha.
        Vector2 Diagonal(float a, float lado) => new Vector2((a + lado) * 0.7071f, (-a + lado) * 0.7071f);

        // A band along the diagonal from desde to hasta, ancho units to each side, built from two
        // triangles.
        void Tramo(float desde, float hasta, float ancho, Color col)
        {
            Vector2 a = Diagonal(desde, -ancho), b = Diagonal(desde, ancho);
            Vector2 c = Diagonal(hasta, ancho), d = Diagonal(hasta, -ancho);
            Tri(a.X, a.Y, b.X, b.Y, c.X, c.Y, col);
            Tri(a.X, a.Y, c.X, c.Y, d.X, d.Y, col);
        }

        // Tiny scales draw nothing, which covers powers that have barely started appearing.
        if (escala <= 0.02f) return;

        int cual = (int)p;
        // A loaded icon strip takes priority over the hand-drawn shapes and animates with the
        // given time.
        if (cual >= 0 && cual < _poderIconos.Length && _poderIconos[cual].Length != 0)
        {
            var tira = _poderIconos[cual];
            SpritePoder(tira[CuadroPoder(tiempo, tira.Length)], centro, escala, Paleta.ConAlfa(Color.White, alfa));
            return;
        }

        // Three shades of the power colour, all with the requested alpha: the fill, a darker shade
        // for handles and hands, and a whitened shade for highlights.
        Color lleno = Paleta.ConAlfa(ColorPoder(p), alfa);
        Color oscuro = Paleta.ConAlfa(Paleta.Oscurecer(ColorPoder(p), 0.45f), alfa);
        Color brillo = Paleta.ConAlfa(Paleta.Mezclar(ColorPoder(p), Color.White, 0.55f), alfa);

        switch (p)
        {
            case Poder.Escudo:
                // The shield icon reuses the shield plate at the icon's scale.
                Placa(centro, ColorPoder(p), escala);
                return;
            case Poder.Espadon:
            {
                // Sword drawn along the diagonal: pommel, grip and crossguard in the dark shade,
                // then the blade with a light centre line and a triangular point out to 14 units.
                Tramo(-14.5f, -12.5f, 2.8f, oscuro);
                Tramo(-12.5f, -8f, 1.5f, oscuro);
                Tramo(-8.5f, -6.5f, 6.5f, oscuro);
                Tramo(-6.5f, 8.5f, 3.1f, lleno);
                Tramo(-6.5f, 8.5f, 0.9f, brillo);
                Vector2 punta = Diagonal(14f, 0f);
                Vector2 izq = Diagonal(8.5f, -3.1f);
                Vector2 der = Diagonal(8.5f, 3.1f);
                Tri(punta.X, punta.Y, izq.X, izq.Y, der.X, der.Y, lleno);
                return;
            }
            case Poder.Agilidad:
                // Two offset triangles form a lightning-like bolt, with a light stroke along the
                // upper half.
                Tri(3f, -13f, -8f, 2f, 0f, 2f, lleno);
                Tri(-3f, 13f, 8f, -2f, 0f, -2f, lleno);
                Linea(2f, -11f, -5f, 1f, 1.8f, brillo);
                return;
            case Poder.Devolver:
            {
                Caja(4.5f, -12f, 3.4f, 11f, lleno);
                // Thirteen segments trace a half circle of radius 6.2 below the bar, with a second
                // bar and an arrowhead on the left.
                for (int i = 0; i <= 12; i++)
                {
                    float desde = i * MathF.PI / 12f;
                    float hasta = (i + 1) * MathF.PI / 12f;
                    Linea(MathF.Cos(desde) * 6.2f, 1f + MathF.Sin(desde) * 6.2f,
                          MathF.Cos(hasta) * 6.2f, 1f + MathF.Sin(hasta) * 6.2f, 3.4f, lleno);
                }
                Caja(-7.9f, -4f, 3.4f, 5f, lleno);
                Tri(-6.2f, -13f, -11.5f, -4f, -1f, -4f, brillo);
                return;
            }
            case Poder.Pequenin:
                // Four triangles point inward toward a small light square, one from each side.
                Tri(0f, -12f, -5f, -5f, 5f, -5f, lleno);
                Tri(0f, 12f, -5f, 5f, 5f, 5f, lleno);
                Tri(-12f, 0f, -5f, -5f, -5f, 5f, lleno);
                Tri(12f, 0f, 5f, -5f, 5f, 5f, lleno);
                Caja(-1.8f, -1.8f, 3.6f, 3.6f, brillo);
                return;
            case Poder.DashExtra:
                // A right-pointing triangle with three speed bars behind it and a small plus sign.
                Tri(-2f, -10f, -2f, 10f, 9f, 0f, lleno);
                Caja(-11f, -5.5f, 6f, 2.6f, lleno);
                Caja(-13f, -1.3f, 8f, 2.6f, lleno);
                Caja(-11f, 2.9f, 6f, 2.6f, lleno);
                Mas(9.5f, -9.5f, 7f, brillo);
                return;
            case Poder.DanoExtra:
                // Two boxes split by a dark diagonal stroke, with a small plus sign.
                Caja(-12f, -6f, 10f, 12f, lleno);
                Caja(1f, -6f, 10f, 12f, lleno);
                Linea(-13f, 7f, 12f, -7f, 2.8f, oscuro);
                Mas(9f, -11f, 6.5f, brillo);
                return;
            case Poder.TiempoExtra:
                // A clock face with two dark hands and a small plus sign.
                Circulo(8.5f, lleno);
                Linea(0f, 0.5f, 0f, -5.5f, 2.4f, oscuro);
                Linea(0f, 0.5f, 4.5f, 2f, 2.4f, oscuro);
                Mas(10f, -10f, 7f, brillo);
                return;
            default:
            {
                // Una espiral, con su cola.
                float radio = 2f;
                float angulo = 0f;
                for (int i = 0; i < 40; i++)
                {
                    float siguienteRadio = radio + 0.26f;
                    float siguienteAngulo = angulo + 0.42f;
                    Linea(MathF.Cos(angulo) * radio, 2f + MathF.Sin(angulo) * radio,
                          MathF.Cos(siguienteAngulo) * siguienteRadio, 2f + MathF.Sin(siguienteAngulo) * siguienteRadio,
                          2.6f, lleno);
                    radio = siguienteRadio;
                    angulo = siguienteAngulo;
                }
                Linea(-3f, 10.5f, -11.5f, 8f, 3f, lleno);
                return;
            }
        }
    }

    /// <summary>
    /// Una tira de efecto en loop, centrada en un punto, con giro en grados,
    /// transparencia, escala y cuadros por segundo.
    /// </summary>
    private static void EfectoEnLoop(Texture2D[] tira, System.Numerics.Vector2 pos,
                                     float tiempo, float giro = 0f, float alfa = 1f,
                                     float escala = 1f, float ritmo = Ajustes.RitmoPoder)
    {
        // An empty strip draws nothing. Otherwise the frame is picked by time and rate and drawn
        // centred with white tint and the given alpha.
        if (tira.Length == 0) return;
        SpritePoder(tira[CuadroPoder(tiempo, tira.Length, ritmo)], pos, escala,
                    Paleta.ConAlfa(Color.White, alfa), giro);
    }

    // El escudo puesto: gira despacio con un giro completo de vez en cuando, y
    // parpadea cada vez más rápido cuando se acaba.
    public static bool EfectoEscudo(Vector2 pos, float tiempo, float restante, float desfase = 0f)
    {
        // Returns false when no shield art is loaded, so the caller knows nothing was drawn.
        if (_efEscudo.Length == 0) return false;

        // desfase shifts the clock for this player, so several shields do not spin and pulse in
        // step.
        tiempo += desfase;
        float pulso = Ajustes.EscudoMinimo + 0.38f * (0.5f + 0.5f * MathF.Sin(tiempo * Ajustes.EscudoPalpita));
        float giro = tiempo * Ajustes.EscudoGira;
        // Each 3.15-second cycle opens with a pirouette lasting EscudoPiruetaDura, which adds a
        // full 360° turn eased in and out by a cosine.
        float fase = tiempo % 3.15f;
        if (fase < Ajustes.EscudoPiruetaDura)
        {
            float avance = fase / Ajustes.EscudoPiruetaDura;
            giro += 360f * (0.5f - 0.5f * MathF.Cos(avance * MathF.PI));
        }

        float alfa = pulso;
        // In the last EscudoApagon seconds the shield blinks, faster as the time left drops, and
        // its overall alpha falls to 35% of the pulse.
        if (restante > 0f && restante < Ajustes.EscudoApagon)
        {
            float queda = Ajustes.SeVa(restante, Ajustes.EscudoApagon);
            float parpadeo = Ajustes.EscudoTitileoFinal - 10f * queda;
            float luz = 0.25f + 0.75f * (0.5f + 0.5f * MathF.Sin(tiempo * parpadeo * MathF.Tau));
            alfa = pulso * luz * (0.35f + 0.65f * queda);
        }

        EfectoEnLoop(_efEscudo, pos, tiempo, giro, alfa);
        return true;
    }

    public static void EfectoDevolver(Vector2 pos, float tiempo) =>
        EfectoEnLoop(_efDevolver, pos, tiempo, 0f, 1f, 1f, Ajustes.RitmoDevolver);

    public static void EfectoLentin(Vector2 pos, float tiempo, float restante) =>
        EfectoEnLoop(_efLentin, pos, tiempo, 0f, Ajustes.SeVa(restante, Ajustes.LentinSeVa));

    public static bool EfectoDano(Vector2 pos, float angulo, float tiempo, float escala = 1f)
    {
        if (_efDano.Length == 0) return false;
        // The effect is rotated a quarter turn past the given angle, with radians converted to
        // degrees for raylib.
        EfectoEnLoop(_efDano, pos, tiempo, (angulo + MathF.PI / 2f) * (180f / MathF.PI), 1f, escala);
        return true;
    }

    // Un poder en el suelo, saliendo del pedestal y flotando.
    public static void PoderSuelto(Vector2 centro, float tiempo, float salida, Poder p)
    {
        Color color = ColorPoder(p);
        // salida from 0 to 1 raises the power from 14 pixels below into place while the glow and
        // icon grow.
        Vector2 alzado = centro + new Vector2(0f, (1f - salida) * 14f);
        Raylib.DrawEllipse((int)centro.X, (int)(centro.Y + 12f), 10f, 4f, Paleta.Sombra);

        // The glow pulses between BrilloMinimo and 0.45 above it, scales with salida and slowly
        // rotates.
        float pulso = Ajustes.BrilloMinimo + 0.45f * (0.5f + 0.5f * MathF.Sin(tiempo * Ajustes.BrilloPalpita));
        if (_poderBrillo is Texture2D brillo)
            SpritePoder(brillo, alzado, salida, Paleta.ConAlfa(color, 0.9f * salida * pulso), tiempo * Ajustes.BrilloGira);
        else
            Raylib.DrawCircleV(alzado, 20f * salida, Paleta.ConAlfa(color, 0.18f * salida * pulso));

        float flota = MathF.Sin(tiempo * 1.9f) * 2.6f * salida;
        // The icon bobs by up to 2.6 pixels, scaled by salida. Its scale is at least 0.15 so it
        // stays above the minimum IconoPoder draws.
        IconoPoder(alzado + new Vector2(0f, flota), p, MathF.Max(0.15f, salida), 1f, tiempo);
    }

    // La insignia del poder activo junto al jugador; late más rápido cuando se acaba.
    public static void PoderPuesto(Vector2 pos, float tiempo, Poder p, float restante, int cargas)
    {
        Color color = ColorPoder(p);
        // Urgency stays 0 while charges remain. Otherwise it rises as the time left drops below 12
        // seconds. Example: 6 seconds left gives urgency 0.5, so ritmo = 4 + 0.25 × 18 = 8.5.
        float urgencia = cargas > 0 ? 0f : 1f - Math.Clamp(restante / 12f, 0f, 1f);
        float ritmo = 4f + urgencia * urgencia * 18f;
        float pulso = 0.55f + 0.45f * MathF.Sin(tiempo * ritmo);
        // The badge floats up and to the right of the player, at a fixed offset.
        Vector2 insignia = pos + new Vector2(30.4f, -19.2f);

        Raylib.DrawCircleV(insignia, 17f, Paleta.ConAlfa(color, 0.2f + 0.16f * pulso));
        Raylib.DrawCircleV(insignia, 13f, Paleta.ConAlfa(Color.Black, 0.5f));
        Raylib.DrawCircleV(insignia, 13f, Paleta.ConAlfa(color, 0.28f));
        Raylib.DrawRing(insignia, 12.5f, 14.5f, 0f, 360f, 32, Paleta.ConAlfa(color, 0.6f + 0.4f * pulso));
        IconoPoder(insignia, p, 0.55f, 1f, tiempo);
    }

    public static void Escudo(Vector2 centro, float tiempo, float salida = 1f)
    {
        // Floating shield pickup: it bobs, rises into place as salida grows and pulses its glow.
        // The ground shadow stays fixed under the centre.
        float flota = MathF.Sin(tiempo * 2.6f) * 3f * salida;
        float pulso = 0.55f + 0.45f * MathF.Sin(tiempo * 4f);
        Vector2 donde = centro + new Vector2(0f, flota + (1f - salida) * 14f);
        Raylib.DrawCircleV(donde, 20f * salida, Paleta.ConAlfa(Paleta.Acento, (0.1f + 0.1f * pulso) * salida));
        Raylib.DrawEllipse((int)centro.X, (int)(centro.Y + 12f), 10f, 4f, Paleta.Sombra);
        Placa(donde, Paleta.Acento, MathF.Max(0.15f, salida));
    }

    public static void Cupula(Vector2 centro, float tiempo, float crecida)
    {
        // The radius follows crecida, and below 1 pixel nothing is drawn. The sprite path uses
        // crecida directly as its scale.
        float radio = Ajustes.RadioCupula * crecida;
        if (radio < 1f) return;

        if (_poderCupula.Length != 0)
        {
            SpritePoder(_poderCupula[CuadroPoder(tiempo, _poderCupula.Length, Ajustes.RitmoCupula)], centro, crecida, Color.White);
            return;
        }

        // Fallback dome: a pale blue disc with a double outline and two rotating white streaks.
        var hielo = new Color(150, 220, 255, 255);
        Raylib.DrawCircleV(centro, radio, Paleta.ConAlfa(hielo, 0.13f));
        Raylib.DrawCircleLines((int)centro.X, (int)centro.Y, radio, Paleta.ConAlfa(hielo, 0.75f));
        Raylib.DrawCircleLines((int)centro.X, (int)centro.Y, radio - 2f, Paleta.ConAlfa(hielo, 0.3f));
        for (int i = 0; i < 2; i++)
        {
            float angulo = tiempo * 0.7f + i * 2.2f;
            var dir = new Vector2(MathF.Cos(angulo), MathF.Sin(angulo));
            Raylib.DrawLineEx(centro + dir * radio * 0.45f, centro + dir * radio * 0.92f, 2.5f, Paleta.ConAlfa(Color.White, 0.5f));
        }
    }

    public static void EscudoPuesto(Vector2 pos, float tiempo, float restante)
    {
        // The beat speeds up over the last 10 seconds, from 5 to 27 rad/s as urgency squared
        // reaches 1.
        float urgencia = 1f - Math.Clamp(restante / 10f, 0f, 1f);
        float ritmo = 5f + urgencia * urgencia * 22f;
        float pulso = 0.5f + 0.5f * MathF.Sin(tiempo * ritmo);
        Color color = Paleta.Acento;

        float parpadeo = 1f;
        // Under 3 seconds the shield also flickers, dimming by 25% up to 75% at a rate rising from
        // 8 to 26 rad/s.
        if (restante < 3f)
        {
            float final = 1f - Math.Clamp(restante / 3f, 0f, 1f);
            parpadeo = 1f - (0.25f + 0.5f * final) * (0.5f + 0.5f * MathF.Sin(tiempo * (8f + final * 18f)));
        }
        // fuerza fades every layer out over the last half second. For example, 0.25 seconds left
        // halves it before the flicker is applied.
        float fuerza = Math.Clamp(restante / 0.5f, 0f, 1f) * parpadeo;
        float radio = 36f + pulso * 5f;

        Raylib.DrawCircleV(pos, radio, Paleta.ConAlfa(color, (0.12f + 0.06f * pulso) * fuerza));
        Raylib.DrawCircleV(pos, radio * 0.7f, Paleta.ConAlfa(color, 0.06f * fuerza));
        // Two hexagons turn in opposite directions at different speeds inside the pulsing disc.
        Raylib.DrawPolyLinesEx(pos, 6, radio * 0.86f, tiempo * 40f, 2f, Paleta.ConAlfa(color, (0.45f + 0.25f * pulso) * fuerza));
        Raylib.DrawPolyLinesEx(pos, 6, radio * 0.62f, -tiempo * 65f, 1f, Paleta.ConAlfa(Color.White, (0.22f + 0.15f * pulso) * fuerza));
        for (float i = 0f; i < 3f; i++)
            Raylib.DrawCircleLines((int)pos.X, (int)pos.Y, radio + i, Paleta.ConAlfa(color, (0.85f - i * 0.2f + 0.15f * pulso) * fuerza));
        Raylib.DrawCircleLines((int)pos.X, (int)pos.Y, radio + 7f + pulso * 4f, Paleta.ConAlfa(color, (0.25f + 0.2f * pulso) * fuerza));

        // Six white dots circle on the ring's edge at 2.2 rad/s.
        for (int i = 0; i < 6; i++)
        {
            float angulo = tiempo * 2.2f + i * MathF.Tau / 6f;
            Raylib.DrawCircleV(pos + Angulos.ADireccion(angulo) * radio, 2.6f + pulso,
                               Paleta.ConAlfa(Color.White, (0.7f + 0.3f * pulso) * fuerza));
        }

        // The shield plate above the player appears only while more than half a second remains.
        if (restante > 0.5f)
            Placa(pos + new Vector2(0f, -radio - 6f), color, 0.72f);
    }

    // La placa del escudo, hecha de cajas.
    private static void Placa(Vector2 centro, Color color, float escala = 1f)
    {
        // Boxes are given relative to the centre in unscaled units, so escala resizes the whole
        // plate around that point.
        void Caja(float dx, float dy, float w, float h, Color c) =>
            Raylib.DrawRectangleRec(new Rectangle(centro.X + dx * escala, centro.Y + dy * escala, w * escala, h * escala), c);

        // The top rim and bottom tip use a shade derived from the plate colour. A light vertical
        // stripe runs down the middle.
        Color borde = Paleta.Oscurecer(color, 1.6f);
        Caja(-9f, -11f, 18f, 3f, borde);
        Caja(-9f, -8f, 18f, 10f, color);
        Caja(-7f, 2f, 14f, 4f, color);
        Caja(-4f, 6f, 8f, 4f, color);
        Caja(-2f, 10f, 4f, 2f, borde);
        Caja(-2f, -6f, 4f, 12f, Paleta.Mezclar(color, Color.White, 0.45f));
    }

    // Una hoja al rojo vivo entre dos distancias del mango, con temblor, brillos y chispas.
    public static void HojaCaliente(Vector2 pos, float angulo, float tiempo, float desde, float hasta, float alfa = 1f)
    {
        Vector2 haciaLaPunta = Angulos.ADireccion(angulo);
        var lado = new Vector2(-haciaLaPunta.Y, haciaLaPunta.X);
        // The blade segment runs from desde to hasta along the angle, with a minimum length of 8,
        // so a very short or reversed range still shows something.
        float largo = MathF.Max(8f, hasta - desde);
        var rojo = new Color(214, 28, 10, 255);
        var naranja = new Color(255, 94, 18, 255);
        var blanco = new Color(255, 222, 170, 255);

        // Two sine waves make a jittery sideways shake of up to about 2.9% of the length, applied
        // to every point on the blade.
        float temblor = (MathF.Sin(tiempo * 47f) + MathF.Sin(tiempo * 31f) * 0.6f) * largo * 0.018f;
        Vector2 corrida = lado * temblor;
        Vector2 EnLaHoja(float t) => pos + haciaLaPunta * (desde + t * largo) + corrida;

        float respira = 0.72f + 0.28f * MathF.Sin(tiempo * 8.5f);
        // Six soft red discs along the blade, fattest in the middle, form a glow that breathes at
        // 8.5 rad/s.
        for (int i = 0; i < 6; i++)
        {
            float t = i / 5f;
            float bulto = 0.6f + 0.4f * MathF.Sin(t * MathF.PI);
            Raylib.DrawCircleV(EnLaHoja(t), largo * 0.3f * bulto * respira, Paleta.ConAlfa(rojo, 0.1f * alfa));
        }

        // Three strokes narrowing from red to orange to near-white form the glowing core. Each
        // inner stroke is a little shorter at the ends.
        Raylib.DrawLineEx(EnLaHoja(0f), EnLaHoja(1f), largo * 0.2f * respira, Paleta.ConAlfa(rojo, 0.5f * alfa));
        Raylib.DrawLineEx(EnLaHoja(0.03f), EnLaHoja(0.99f), largo * 0.12f * respira, Paleta.ConAlfa(naranja, 0.72f * alfa));
        Raylib.DrawLineEx(EnLaHoja(0.08f), EnLaHoja(0.97f), largo * 0.045f * (0.7f + 0.5f * respira), Paleta.ConAlfa(blanco, 0.9f * alfa));

        // Two bright spots run from the handle end to the tip, half a cycle apart, swelling in the
        // middle of their run.
        for (int i = 0; i < 2; i++)
        {
            float t = (tiempo * 1.5f + i * 0.5f) % 1f;
            float luz = MathF.Sin(t * MathF.PI);
            Raylib.DrawCircleV(EnLaHoja(t), largo * 0.11f * luz, Paleta.ConAlfa(blanco, 0.55f * luz * alfa));
        }

        for (int i = 0; i < 3; i++)
        {
            // Three sparks each live for one cycle, shrinking and drifting sideways (alternating
            // sides) and slightly backward. Sparks that have shrunk below 0.4 pixels are skipped.
            float vida = (tiempo * 2.2f + i * 0.37f) % 1f;
            float radio = largo * 0.055f * (1f - vida);
            if (radio < 0.4f) continue;
            float hacia = i % 2 == 0 ? 1f : -1f;
            // The spark's spot along the blade changes each time its cycle restarts, through the
            // whole-cycle count, and stays between 20% and 80% of the length.
            float donde = 0.2f + 0.6f * ((i * 0.41f + MathF.Floor(tiempo * 2.2f + i * 0.37f) * 0.31f) % 1f);
            Raylib.DrawCircleV(EnLaHoja(donde) + lado * (hacia * vida * largo * 0.3f) - haciaLaPunta * (vida * largo * 0.1f),
                               radio, Paleta.ConAlfa(i == 0 ? blanco : naranja, (1f - vida) * 0.9f * alfa));
        }
    }

    // El tamaño del jugador mientras encoge: alterna entre normal y grande, cada vez más rápido.
    public static float PorteEncogiendo(float queda)
    {
        // With no time left the player is at normal size.
        if (queda <= 0f) return 1f;
        float avance = 1f - queda / Ajustes.EspadonEncoge;
        // The switching interval shrinks to 34% of EspadonParpadeo as the shrink nears its end, so
        // the flipping speeds up.
        float paso = Ajustes.EspadonParpadeo * (1f - avance * 0.66f);
        // Counts whole intervals in the remaining time. An odd count gives normal size and an even
        // count gives EspadonTamano.
        return (int)(queda / MathF.Max(0.01f, paso)) % 2 != 0 ? 1f : Ajustes.EspadonTamano;
    }

    public static float LargoDelArma(SkinCuchillo skin, float escala = 1f)
    {
        int indice = Array.IndexOf(Paleta.Cuchillos, skin);
        // Uses the skin's own sprite width, or the generic knife's width. With neither, it returns
        // the configured length. Stuck-knife art is not considered.
        Texture2D? propio = indice >= 0 && indice < _cuchillos.Length ? _cuchillos[indice] : null;
        if ((propio ?? _cuchillo) is not Texture2D tex) return Ajustes.LargoArma * escala;
        return tex.Width * PixelPoder * escala;
    }

    public static void SenalCuchillo(Vector2 pos, SkinCuchillo skin, float tiempo, bool listo)
    {
        // A pulsing ring of radius 15–21 around the knife. It uses the blade colour when the knife
        // is ready and dim text colour otherwise.
        float pulso = 0.5f + 0.5f * MathF.Sin(tiempo * 4f);
        float radio = 15f + pulso * 6f;
        Color color = listo ? skin.Hoja : Paleta.TextoTenue;
        Raylib.DrawCircleLines((int)pos.X, (int)pos.Y, radio, Paleta.ConAlfa(color, 0.3f + pulso * 0.3f));
    }

    public static void LineaPunteada(Vector2 desde, Vector2 hasta, float grosor, Color color, float paso = 14f)
    {
        Vector2 tramo = hasta - desde;
        float largo = tramo.Length();
        // Segments shorter than a pixel draw nothing, which also avoids dividing by a near-zero
        // length.
        if (largo < 1f) return;

        Vector2 dir = tramo / largo;
        // Dashes and gaps are both paso long, and the last dash is clipped at the end. Example:
        // length 50 with paso 14 draws 0–14 and 28–42.
        for (float d = 0f; d < largo; d += paso * 2f)
        {
            Vector2 inicio = desde + dir * d;
            Vector2 fin = desde + dir * MathF.Min(d + paso, largo);
            Raylib.DrawLineEx(inicio, fin, grosor, color);
        }
    }

    /// <summary>
    /// Head box of one body frame in crop pixels: its top row and its leftmost and rightmost opaque
    /// columns, both inclusive.
    /// </summary>
    private readonly record struct Cabeza(float Arriba, float Izquierda, float Derecha);
}
