using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Las letras <b>S</b>, <b>A</b> y <b>B</b>, en oro y con borde, con la daga haciendo de
/// T entre ellas, y debajo el subtítulo en rosa.
///
/// Cuando la imagen está —<c>logo.png</c>— se dibuja esa, que es el arte de verdad: estas
/// letras quedan solo para cuando no está, y para el icono.
/// </summary>
public static class Logo
{
    // Las letras van sobre celda de 5 de ancho y 7 de alto, con una de separación.
    private const int Filas = 7;
    private const int Columnas = 5;
    private const int Separacion = 1;
    // El tamaño de la celda del subtítulo respecto a la de las letras.
    private const float Sub = 0.32f;
    private const float AireSub = 0.9f;

    /// <summary>El ancho del logo para un alto dado.</summary>
    public static float Ancho(float alto)
    {
        // The image's aspect ratio wins when the image is loaded.
        if (_imagen.HasValue) { var img = _imagen.Value; return alto * img.Width / img.Height; }
        // The letter width is 23 cells: four 5-cell glyphs with three 1-cell gaps. A height of 70
        // gives 230 px.
        return alto / Filas * 23;
    }

    /// <summary>La caja entera del logo —la letra, el tajo y el subtítulo— para un alto de letra dado.</summary>
    public static float AltoTotal(float alto) => alto * 10.14f / Filas;

    /// <summary>El ancho del subtítulo, de la primera letra a la última.</summary>
    static float AnchoSubtitulo(float celdaSub)
    {
        float ancho = 0;
        foreach (var palabra in Subtitulo)
        {
            // A null entry is the space between the two words, 3 sub-cells wide.
            if (palabra is null) { ancho += celdaSub * 3; continue; }
            foreach (var m in palabra) ancho += (m[0].Length + 1) * celdaSub;
        }
        // The trailing gap after the last letter is removed, so the width runs from the first ink
        // to the last.
        return ancho - celdaSub;
    }

    static Nullable<Texture2D> _imagen;
    static Nullable<Texture2D> _parteArriba, _parteAbajo;

    public static void Cargar(string carpetaRecursos)
    {
        _imagen = CargarUna(carpetaRecursos, "logo.png");
        _parteArriba = CargarUna(carpetaRecursos, "logo-arriba.png");
        _parteAbajo = CargarUna(carpetaRecursos, "logo-abajo.png");
    }

    static Nullable<Texture2D> CargarUna(string carpeta, string archivo)
    {
        string ruta = Path.Combine(carpeta, archivo);
        if (!File.Exists(ruta)) return null;
        var t = Raylib.LoadTexture(ruta);
        // An Id of 0 means the load failed, so the image is treated as missing.
        if (t.Id == 0) return null;
        // «pixel perfect»: sin suavizado al escalar.
        Raylib.SetTextureFilter(t, TextureFilter.Point);
        Console.WriteLine($"[stab] logo cargado: {archivo}");
        return t;
    }

    /// <summary>
    /// El logo vivo: se pinta en dos piezas, la de arriba y la de abajo, con el tajo entre
    /// las dos. La de arriba cabecea y se balancea; la de abajo se mueve al revés, va de
    /// lado a lado y late. Si falta alguna de las dos piezas se pinta el logo quieto.
    /// </summary>
    public static void DibujarAnimado(float centroX, float arriba, float altoTotal, float tiempo)
    {
        if (!_parteArriba.HasValue || !_parteAbajo.HasValue)
        {
            // The fallback height is the total height divided by 1.45, which is close to 7/10.14.
            Dibujar(centroX, arriba, altoTotal / 1.45f);
            return;
        }
        var imgArriba = _parteArriba.Value;
        var imgAbajo = _parteAbajo.Value;

        float huecoTajo = altoTotal * 0.06f;   // el hueco entre las dos piezas
        // Both pieces share one scale, so together with the gap they fill exactly altoTotal.
        float escala = (altoTotal - huecoTajo) / (imgArriba.Height + imgAbajo.Height);
        float w = imgArriba.Width * escala, hArriba = imgArriba.Height * escala;
        float wAbajo = imgAbajo.Width * escala, hAbajo = imgAbajo.Height * escala;

        float apoyo = MathF.Sin(tiempo * 1.1f) * altoTotal * 0.012f;
        float vaiven = MathF.Sin(tiempo * 0.7f) * 1.1f;
        float sube = MathF.Sin(tiempo * AireSub + 1.4f) * altoTotal * 0.010f;
        // This pulse uses the same frequency as the bob, shifted by π, so it grows when the top
        // piece sinks.
        float pulso = 1 + 0.030f * MathF.Sin(tiempo * 1.1f + MathF.PI);

        Estampar(imgArriba, centroX, arriba + hArriba / 2 + apoyo, w, hArriba, vaiven);
        // The bottom piece is offset by -apoyo, so it moves opposite to the top piece.
        Estampar(imgAbajo, centroX + sube, arriba + hArriba + huecoTajo + hAbajo / 2 - apoyo, wAbajo * pulso, hAbajo * pulso, 0);
    }

    /// <summary>Pega <paramref name="img"/> centrada en <paramref name="cx"/>,<paramref name="cy"/>, de <paramref name="w"/>×<paramref name="h"/> px y vuelta <paramref name="rot"/>°.</summary>
    static void Estampar(Texture2D img, float cx, float cy, float w, float h, float rot)
    {
        Raylib.DrawTexturePro(img,
            new Rectangle(0, 0, img.Width, img.Height),
            new Rectangle(cx, cy, w, h),
            new Vector2(w / 2, h / 2), rot, Color.White);
    }

    /// <summary>
    /// El logo centrado en <paramref name="centroX"/>, con la letra en <paramref name="arriba"/> y
    /// <paramref name="alto"/> px de alto. Si está <c>logo.png</c> se dibuja ese, con la caja
    /// entera si va el subtítulo. Si no, las letras a mano, con el tajo si
    /// <paramref name="conTajo"/> y el subtítulo debajo si <paramref name="conSub"/>.
    /// </summary>
    public static void Dibujar(float centroX, float arriba, float alto, bool conTajo = true, bool conSub = true)
    {
        if (_imagen.HasValue)
        {
            var img = _imagen.Value;
            // Con subtítulo, la imagen ocupa la caja entera del logo.
            float altoLetras = conSub ? AltoTotal(alto) : alto;
            float anchoLogo = altoLetras * img.Width / img.Height;
            Raylib.DrawTexturePro(img,
                new Rectangle(0, 0, img.Width, img.Height),
                new Rectangle(centroX - anchoLogo / 2, arriba, anchoLogo, altoLetras),
                Vector2.Zero, 0, Color.White);
            return;
        }

        float celda = alto / Filas;
        float ancho = Ancho(alto);
        float x0 = centroX - ancho * 0.5f;
        // Each letter step is 6 cells, a 5-cell glyph plus a 1-cell gap. The dagger fills the
        // second slot, after S.
        float paso = celda * (Columnas + Separacion);

        // El tajo: un rasguño rojo en diagonal, de abajo a la izquierda a arriba a la
        // derecha, que baja más cuando va el subtítulo.
        if (conTajo)
        {
            // With the subtitle, the slash runs from 9.6 cells down to 1.2 cells. Without it, the
            // slash spans from 86% to 22% of the letter height.
            float tajoAbajo = conSub ? arriba + celda * 9.6f : arriba + alto * 0.86f;
            float tajoArriba = conSub ? arriba + celda * 1.2f : arriba + alto * 0.22f;
            Raylib.DrawLineEx(
                new Vector2(x0 - celda * 1.6f, tajoAbajo),
                new Vector2(x0 + ancho + celda * 1.6f, tajoArriba),
                MathF.Max(2, celda * 0.3f), Paleta.Peligro);
        }

        var sombra = Paleta.ConAlfa(Color.Black, 0.55f);
        // The shadow is pushed 0.38 of a cell down and to the right.
        var desvioSombra = new Vector2(celda * 0.38f, celda * 0.38f);

        // 1) sombra
        Letra(Ese, new Vector2(x0, arriba) + desvioSombra, celda, sombra);
        Letra(A, new Vector2(x0 + paso * 2, arriba) + desvioSombra, celda, sombra);
        Letra(Be, new Vector2(x0 + paso * 3, arriba) + desvioSombra, celda, sombra);
        Daga(new Vector2(x0 + paso, arriba) + desvioSombra, celda, sombra, sombra, sombra);

        // 2) borde: la misma silueta ocho veces, desplazada a los lados y en diagonal.
        // En cuanto la celda es tan chica que el trazo saldría por debajo de un píxel,
        // el borde no se pinta.
        if (celda >= 3)
        {
            float trazo = MathF.Max(1, celda * 0.16f);
            Span<Vector2> dir = stackalloc Vector2[8]
            {
                new(-1, 0), new(1, 0), new(0, -1), new(0, 1), // los lados
                new(-1, -1), new(1, -1), new(-1, 1), new(1, 1), // las diagonales
            };

            for (int i = 0; i < dir.Length; i++)
            {
                var off = dir[i] * trazo;
                Letra(Ese, new Vector2(x0, arriba) + off, celda, Borde);
                Letra(A, new Vector2(x0 + paso * 2, arriba) + off, celda, Borde);
                Letra(Be, new Vector2(x0 + paso * 3, arriba) + off, celda, Borde);
                Daga(new Vector2(x0 + paso, arriba) + off, celda, Borde, Borde, Borde);
            }
        }

        // 3) oro y la daga por encima.
        Letra(Ese, new Vector2(x0, arriba), celda, Oro);
        Letra(A, new Vector2(x0 + paso * 2, arriba), celda, Oro);
        Letra(Be, new Vector2(x0 + paso * 3, arriba), celda, Oro);
        Daga(new Vector2(x0 + paso, arriba), celda, Hoja, Filo, Mango);

        if (!conSub) return;

        // El SUBTÍTULO va debajo, a 7.9 celdas de lo alto del logo, centrado.
        float celdaSub = celda * Sub;                                 // la tipografía «sub»
        float desvioSombraSub = celdaSub * 0.38f;
        float ySub = arriba + celda * 7.9f;
        float xSub = centroX - AnchoSubtitulo(celdaSub) * 0.5f;

        // Igual que las letras de arriba: sombra, borde y el color por último.
        DibujarSubtitulo(xSub + desvioSombraSub, ySub + desvioSombraSub, celdaSub, sombra);

        // The subtitle's own outline is skipped below 2.5 px per sub-cell.
        if (celdaSub >= 2.5f)
        {
            float trazo = MathF.Max(1, celdaSub * 0.16f);
            Span<Vector2> dir = stackalloc Vector2[8]
            {
                new(-1, 0), new(1, 0), new(0, -1), new(0, 1),
                new(-1, -1), new(1, -1), new(-1, 1), new(1, 1),
            };

            for (int i = 0; i < 8; i++)
                DibujarSubtitulo(xSub + dir[i].X * trazo, ySub + dir[i].Y * trazo, celdaSub, Borde);
        }

        DibujarSubtitulo(xSub, ySub, celdaSub, Rosa);
    }

    // El «YOUR FRIENDS» del subtítulo, letra a letra.
    static void DibujarSubtitulo(float x, float y, float celdaSub, Color color)
    {
        foreach (var palabra in Subtitulo)
        {
            // El separador.
            if (palabra is null) { x += celdaSub * 3; continue; }

            foreach (var mapa in palabra)
            {
                Letra(mapa, new(x, y), celdaSub, color);
                // A glyph's width is taken from its first row, so every row of a glyph must be the
                // same length.
                x += (mapa[0].Length + 1) * celdaSub;   // la letra y su espacio
            }
        }
    }

    /// <summary>La letra a celda entera: filas y columnas enteras.</summary>
    static void Letra(string[] mapa, Vector2 esquina, float celda, Color color)
    {
        for (int fila = 0; fila < mapa.Length; fila++)
        {
            var m = mapa[fila];
            int n = m.Length, x = 0;

            // Las celdas seguidas de una fila van en un solo rectángulo: con un
            // rectángulo por celda se transparentaban las juntas.
            while (x < n)
            {
                // Any character other than '#' is treated as blank.
                if (m[x] != '#') { x++; continue; }

                int desde = x;
                while (x < n && m[x] == '#') x++;

                Raylib.DrawRectangleRec(new Rectangle(
                    esquina.X + desde * celda, esquina.Y + fila * celda, (x - desde) * celda, celda), color);
            }
        }
    }

    /// <summary>
    /// La daga: pomo y guarda en el color del mango, la hoja con su filo a un lado, y la
    /// punta en triángulo. Mide 5 celdas de ancho; la guarda mide
    /// <paramref name="guarda"/> celdas.
    /// </summary>
    public static void Daga(Vector2 esquina, float celda, Color hoja, Color filo, Color mango, float guarda = 4.6f)
    {
        // The dagger is centred on a 5-cell slot, the same width as a letter.
        float medio = esquina.X + Columnas * celda * 0.5f;
        float y = esquina.Y;

        // El pomo y la empuñadura.
        Centrado(medio, y - celda * 2.55f, 1.7f, 0.45f, celda, mango);
        // AireSub (0.9) is used here as the grip width in cells.
        Centrado(medio, y - celda * 2.1f, AireSub, 2.1f, celda, mango);

        // Guarda y mango
        Centrado(medio, y, guarda, 0.55f, celda, mango);
        Centrado(medio, y + celda * 0.55f, 1.9f, 0.2f, celda, filo);
        Centrado(medio, y + celda * 0.75f, 1.7f, 4.85f, celda, hoja);
        // The edge strip covers the right 85% of the blade's half width, starting just right of
        // the centre line.
        Rect(medio + celda * 0.85f * 0.15f, y + celda * 0.75f, celda * 0.85f * 0.85f, celda * 4.85f, filo);

        // El triángulo, con la punta donde acaba el texto
        Raylib.DrawTriangle(
            new Vector2(medio - celda * 0.85f, y + celda * 5.6f),
            new Vector2(medio, y + celda * 7.3f),
            new Vector2(medio + celda * 0.85f, y + celda * 5.6f), hoja);
        Raylib.DrawTriangle(
            new Vector2(medio + celda * 0.85f * 0.15f, y + celda * 5.6f),
            new Vector2(medio, y + celda * 7.3f),
            new Vector2(medio + celda * 0.85f, y + celda * 5.6f), filo);

    }

    static void Centrado(float medio, float y, float ancho, float alto, float celda, Color color)
        => Rect(medio - celda * ancho * 0.5f, y, celda * ancho, celda * alto, color);

    static void Rect(float x, float y, float ancho, float alto, Color color)
        => Raylib.DrawRectangleRec(new Rectangle(x, y, ancho, alto), color);

    /// <summary>El icono: fondo, tajo y la daga sola, en un cuadrado de <paramref name="lado"/> px.</summary>
    public static void Icono(float lado)
    {
        Raylib.DrawRectangleRec(new Rectangle(0, 0, lado, lado), Paleta.Fondo);
        // The icon is split into an 11-cell grid. The dagger starts 3 cells down and gets a
        // narrower 3.8-cell guard.
        float celda = lado / 11;
        Raylib.DrawLineEx(new Vector2(0, lado * 0.82f), new Vector2(lado, lado * 0.3f),
            MathF.Max(2, celda * 0.5f), Paleta.Peligro);
        Daga(new Vector2(lado * 0.5f - celda * Columnas * 0.5f, celda * 3), celda, Hoja, Filo, Mango, 3.8f);
    }

    /* ================================================================ *
     *  Las letras, a mano, sobre celda de 5 de ancho y 7 de alto       *
     * ================================================================ */

    static readonly string[] Ese = [".####", "#....", "#....", ".###.", "....#", "....#", "####."];
    static readonly string[] A = [".###.", "#...#", "#...#", "#####", "#...#", "#...#", "#...#"];
    static readonly string[] Be = ["####.", "#...#", "#...#", "####.", "#...#", "#...#", "####."];
    // Dos diagonales que se juntan a media altura, y el tronco por debajo.
    static readonly string[] Ye = ["#...#", "#...#", ".#.#.", "..#..", "..#..", "..#..", "..#.."];
    static readonly string[] O = [".###.", "#...#", "#...#", "#...#", "#...#", "#...#", ".###."];
    static readonly string[] U = ["#...#", "#...#", "#...#", "#...#", "#...#", "#...#", ".###."];
    static readonly string[] Erre = ["####.", "#...#", "#...#", "####.", "#.#..", "#..#.", "#...#"];

    /// <summary>
    /// Las letras que solo usa el subtítulo. Cada letra lleva a su derecha una columna en
    /// blanco de separación.
    /// </summary>
    static readonly string[] Efe = ["#####", "#....", "#....", "####.", "#....", "#....", "#...."];
    static readonly string[] I = ["###", ".#.", ".#.", ".#.", ".#.", ".#.", "###"];
    static readonly string[] E = ["#####", "#....", "#....", "####.", "#....", "#....", "#####"];
    static readonly string[] Ene = ["#...#", "##..#", "##..#", "#.#.#", "#..##", "#..##", "#...#"];
    static readonly string[] De = ["####.", "#...#", "#...#", "#...#", "#...#", "#...#", "####."];

    /// <summary>
    /// El subtítulo: dos palabras y un separador entre ellas, que es solo espacio.
    /// </summary>
    static readonly string[][][] Subtitulo =
    [
        // «YOUR»
        [Ye, O, U, Erre],
        // El separador
        null,
        // «FRIENDS»
        [Efe, Erre, I, E, Ene, De, Ese]
    ];

    /* ---- los colores del logo ---- */
    static readonly Color Hoja = new(236, 240, 248, 255), Filo = new(150, 160, 180, 255);
    // El pomo va en oro.
    static readonly Color Mango = new(255, 209, 102, 255);
    // El oro y el rosa son los del HTML del logo: #ffc629 y #f15bb5.
    static readonly Color Oro = new(255, 198, 41, 255);
    static readonly Color Rosa = new(241, 91, 181, 255);
    static readonly Color Borde = new(32, 22, 8, 255);

    /// <summary>
    /// Los desplazamientos del borde, los de los lados y los de las diagonales.
    /// </summary>
    static readonly Vector2[] Bordes =
    [
        new(-1, 0), new(1, 0), new(0, -1), new(0, 1),
        new(-1, -1), new(1, -1), new(-1, 1), new(1, 1),
    ];
}
