using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Vuelca, sin abrir ninguna ventana, una hoja con todos los dibujos del juego: los colores de personaje, los sombreros,
/// los cuchillos, los nueve poderes y los estados del personaje.
///
/// Cada uno va en su casilla, con su nombre debajo, y los que lo necesitan se dibujan además agrandados.
///
/// Lo dibuja el juego "en directo", así que lo que se ve es lo que sale del código, no un recorte hecho a mano. Si se
/// añade un color o un sombrero a skins.json, el rótulo y el tamaño de la hoja ya se ajustan solos: los totales salen de la
/// paleta, no están escritos.
/// </summary>
public static class HojaSprites
{
    private const int Ancho = 1600; // px; 7 columnas por fila
    private const int Margen = 48;
    private const int Columnas = 7;
    /// <summary>
    /// 1504 px of usable width split into 7 columns truncates to 214, so the 7 cells take 1498 px
    /// and the spare 6 px stays at the right edge.
    /// </summary>
    private const int CeldaAncho = (Ancho - 2 * Margen) / Columnas; // 214
    private const int CeldaAlto = 208; // casilla + etiqueta
    private const int AltoEncabezado = 190;
    private const int AltoTitulo = 62;
    private const int Hueco = 28; // entre secciones
    private const int AltoPie = 66;

    /// <param name="tiempo">En qué momento se dibuja lo que se anima.</param>
    public static void Exportar(string destino, float tiempo = 0.6f)
    {
        var secciones = Armar(tiempo);

        // El alto depende de lo que haya y de que cada sección use una o dos filas, así que se calcula antes de abrir el lienzo.
        int alto = Margen + AltoEncabezado;
        // Each section adds its title, its rows and a gap. For example, 9 items take 2 rows: 62 +
        // 2*208 + 28 = 506 px.
        foreach (var s in secciones) alto += AltoTitulo + Filas(s.Cuantos) * CeldaAlto + Hueco;
        alto += AltoPie + Margen;

        // The canvas can only be created once the total height is known. Everything below draws
        // into it until EndTextureMode.
        var lienzo = Raylib.LoadRenderTexture(Ancho, alto);
        Raylib.BeginTextureMode(lienzo);
        Raylib.ClearBackground(Paleta.Fondo);

        Encabezado();
        // Sections start just below the header band, at 48 + 190 = 238 px.
        int y = Margen + AltoEncabezado;
        foreach (var s in secciones)
        {
            Titulo(s, y);
            y += AltoTitulo;
            // Every item gets its own box from Caja, which handles the row breaks. This loop only
            // walks the indices.
            for (int i = 0; i < s.Cuantos; i++) Celda(Caja(s.Cuantos, i, y), s, i);
            // Advancing by whole rows must match the height added in Exportar, or the footer would
            // fall off the canvas.
            y += Filas(s.Cuantos) * CeldaAlto + Hueco;
        }
        Pie(alto);

        Raylib.EndTextureMode();

        var hoja = Raylib.LoadImageFromTexture(lienzo.Texture);
        Raylib.ImageFlipVertical(ref hoja); // las texturas se leen de arriba abajo, el lienzo sale al revés

        var carpeta = Path.GetDirectoryName(Path.GetFullPath(destino));
        // GetDirectoryName can give an empty or null folder for a path at the root. In that case
        // nothing is created and the export goes straight to destino.
        if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
        Raylib.ExportImage(hoja, destino);
        // The image is read back from the GPU, so it and the render texture both have to be freed
        // here once the file is written.
        Raylib.UnloadImage(hoja);
        Raylib.UnloadRenderTexture(lienzo);

        Console.WriteLine($"[stab] hoja de sprites en {destino} ({Ancho}x{alto})");
    }

    // ------------------------------------------------------------------------------------------ secciones

    // Cada sección sabe cuántos dibujos tiene y cómo ponerle el nombre a cada uno.
    private static Seccion[] Armar(float t) => new[]
    {
        new Seccion(
            "PERSONAJES",
            "el color lo pone el juego por tinte: el sprite del cuerpo es uno solo",
            Paleta.Personajes.Length,
            (c, i) => ConLupa(c, 2.7f, () => Muneco(Paleta.Personaje(i).Tono, 0, t, true, false, false, false)),
            i => Paleta.Personaje(i).Nombre,
            i => Hex(Paleta.Personaje(i).Tono)),

        new Seccion(
            "SOMBREROS",
            "cada uno apoya por su ala, no por su borde de abajo",
            Paleta.Sombreros.Length,
            (c, i) => ConLupa(c, 2.7f, () => Muneco(Neutro, i, t, true, false, false, false)),
            i => Paleta.SombreroDe(i).Nombre,
            i => Paleta.SombreroDe(i).Forma == "ninguno"
                ? "sin sombrero"
                : $"{Hex(Paleta.SombreroDe(i).Principal)} - {Hex(Paleta.SombreroDe(i).Detalle)}"),

        new Seccion(
            "CUCHILLOS",
            "todas se dibujan del mismo largo y pegan igual: el dibujo es la silueta, no el alcance",
            Paleta.Cuchillos.Length,
            (c, i) => Pinceles.Cuchillo(c - new Vector2(14.28f, 0f), 0f, Paleta.Cuchillo(i), false, 2.5f, 1f),
            i => Paleta.Cuchillo(i).Nombre,
            i => $"{Hex(Paleta.Cuchillo(i).Hoja)} - {Hex(Paleta.Cuchillo(i).Mango)}"),

        new Seccion(
            "PODERES DEL CRISTAL",
            "los nueve que suelta. CLA clasico, SUP supervivencia, 2V2 y 3V3 equipos, FUT futbol, RON rondas",
            Poderes.Cuantos,
            (c, i) => Pinceles.IconoPoder(c, (Poder)(byte)i, 2.2f, 1f, t),
            i => Poderes.Nombre((Poder)(byte)i),
            i => DondeSale((Poder)(byte)i)),

        new Seccion(
            "ESTADOS DEL PERSONAJE",
            "los ocho que hay que poder distinguir de un vistazo en plena partida",
            8,
            Estado,
            i => new[] { "Con cuchillo", "Desarmado", "Golpeado", "Dash", "Con escudo", "Caminando", "Arma al rojo", "Espadon" }[i],
            i => new[] { "puede lanzar", "hay que ir a buscarlo", "2 s de inmunidad", "esquive invulnerable", "aguanta un golpe",
                         "cuadro de la tira", "ese cuchillazo saca 2 vidas", "todo lo que tire sale grande" }[i]),
    };

    /// <summary>Resume en qué modos aparece el poder: si falta en alguno, se dice en cuáles; si no, que sale en todos.</summary>
    private static string DondeSale(Poder p)
    {
        // Every value of the enum is checked, so a new mode is covered without changing this.
        var excepciones = new List<string>();
        foreach (var modo in System.Enum.GetValues<ModoDeJuego>())
            if (!Poderes.SaleEn(p, modo)) excepciones.Add(Corto(modo));

        // Modes without the power are listed by short name in enum order, e.g. "salvo FUT RON".
        return excepciones.Count > 0
            ? $"salvo {string.Join(" ", excepciones)}"
            : "en todos los modos";
    }

    /// <summary>
    /// Any mode not listed here, including ones added later, is shown as RON.
    /// </summary>
    private static string Corto(ModoDeJuego modo) => modo switch
    {
        ModoDeJuego.Clasico => "CLA",
        ModoDeJuego.Supervivencia => "SUP",
        ModoDeJuego.Equipos => "2V2",
        ModoDeJuego.EquiposTrio => "3V3",
        ModoDeJuego.Futbol => "FUT",
        _ => "RON",
    };

    // Tono gris-azul para los dibujos que no dependen del color del personaje.
    private static readonly Color Neutro = new(122, 132, 154, 255);

    // ------------------------------------------------------------------------------------------ un personaje y sus variantes

    /// <summary>
    /// Mirando hacia arriba y parado. Por defecto va armado.
    /// </summary>
    private static void Muneco(Color tono, int sombrero, float t, bool armado = true,
                               bool invulnerable = false, bool esquivando = false, bool caminando = false)
    {
        Pinceles.Jugador(Vector2.Zero, MathF.PI / 2f, tono, sombrero, armado, invulnerable, esquivando, t,
                         relojAnim: caminando ? 0.35f : 0f, caminando: caminando);
    }

    /// <summary>
    /// Los ocho estados del personaje, cada uno con su dibujo, tal como se ven en partida.
    /// </summary>
    private static void Estado(Vector2 centro, int cual)
    {
        // This angle is shared by the states that draw the knife in hand, so that hand, grip and
        // blade line up.
        const float mira = 0.50265485f;

        // Con el cuchillo en la mano el dibujo es más largo, así que se amplía menos para que quepa en la casilla.
        float zoom = cual is 0 or 6 ? 1.9f : cual == 7 ? 1.4f : 2.7f;

        ConLupa(centro, zoom, () =>
        {
            // Each case must stay in the same order as the name and detail lists of the state
            // section, because the same index picks the label and the drawing.
            switch (cual)
            {
                // These states use a fixed 0.6 instead of the export's tiempo, so they look the
                // same whatever moment is requested.
                case 0: // con cuchillo en la mano
                    Pinceles.Jugador(Vector2.Zero, mira, Neutro, 0, true, false, false, 0.6f);
                    Pinceles.Mano(Vector2.Zero, mira, Neutro);
                    Pinceles.Cuchillo(Pinceles.PuntoDeAgarre(Vector2.Zero, mira), mira, Paleta.Cuchillo(0), false);
                    break;
                case 1: // desarmado
                    Muneco(Neutro, 0, 0.6f, armado: false);
                    break;
                case 2: // golpeado
                    Muneco(Neutro, 0, 0.6f, armado: true, invulnerable: true);
                    break;
                case 3: // en el dash
                    Muneco(Neutro, 0, 0.6f, armado: true, esquivando: true);
                    break;
                case 4: // con escudo
                    Muneco(Neutro, 0, 0.6f, armado: true);
                    Pinceles.EscudoPuesto(Vector2.Zero, 0.6f, 10f);
                    break;
                case 5: // caminando
                    Muneco(Neutro, 0, 0.6f, armado: true, caminando: true);
                    break;
                case 6: // arma al rojo: la hoja caliente sobre el cuchillo
                    Pinceles.Jugador(Vector2.Zero, mira, Neutro, 0, true, false, false, 0.6f);
                    Pinceles.Mano(Vector2.Zero, mira, Neutro);
                    Pinceles.Cuchillo(Pinceles.PuntoDeAgarre(Vector2.Zero, mira), mira, Paleta.Cuchillo(0), false);
                    Pinceles.HojaCaliente(Pinceles.PuntoDeAgarre(Vector2.Zero, mira), mira, 0.6f, 0f, 34f, 1f);
                    break;
                case 7: // espadón: el cuchillo dibujado más grande
                    Pinceles.Jugador(Vector2.Zero, mira, Neutro, 0, true, false, false, 0.6f);
                    Pinceles.Mano(Vector2.Zero, mira, Neutro);
                    Pinceles.Cuchillo(Pinceles.PuntoDeAgarre(Vector2.Zero, mira), mira, Paleta.Cuchillo(0), false, 1.8f);
                    break;
            }
        });
    }

    // ------------------------------------------------------------------------------------------ casillas

    private static int Filas(int cuantos) => (cuantos + Columnas - 1) / Columnas;

    /// La fila incompleta se centra en el lienzo, para que no quede un hueco en un lado de la última fila.
    private static Rectangle Caja(int cuantos, int i, int y)
    {
        // Index i goes row-major. With 9 items, i=8 is in row 1 and column 1.
        int fila = i / Columnas;
        // Full rows give 7. Only the last row can hold fewer, and this is what lets it be centred.
        int enFila = Math.Min(Columnas, cuantos - fila * Columnas);
        // A short last row is shifted right by half the width of its missing cells. For example, 2
        // cells in the last row give (7-2)*214*0.5 = 535 px.
        float corrido = (Columnas - enFila) * CeldaAncho * 0.5f;
        return new Rectangle(Margen + corrido + (i % Columnas) * CeldaAncho, y + fila * CeldaAlto,
                             CeldaAncho, CeldaAlto);
    }

    private static void Celda(Rectangle caja, Seccion s, int i)
    {
        // The box is inset by 6 px on every side, so neighbouring cells keep a 12 px gutter. A
        // 214x208 cell becomes 202x196.
        var dentro = new Rectangle(caja.X + 6, caja.Y + 6, caja.Width - 12, caja.Height - 12);
        Raylib.DrawRectangleRec(dentro, Paleta.ConAlfa(Color.White, 0.035f));
        Raylib.DrawRectangleLinesEx(dentro, 1f, Paleta.ConAlfa(Paleta.TextoTenue, 0.25f));

        // The small index in the corner is the i of the cell, which is why Nombre carries no
        // number.
        Texto.Dibujar(i.ToString(), (int)dentro.X + 9, (int)dentro.Y + 7, 15, Paleta.ConAlfa(Paleta.Acento, 0.65f));

        // The drawing sits at 44% of the cell height, about 91 px down, leaving the lower part
        // free for the two text lines.
        s.Arte(new Vector2(caja.X + caja.Width * 0.5f, caja.Y + caja.Height * 0.44f), i);

        float cx = caja.X + caja.Width * 0.5f;
        // The name goes 58 px above the cell bottom and the detail 32 px above it. Larger art has
        // to fit above about y+150.
        Centrado(s.Nombre(i), cx, caja.Y + caja.Height - 58, 21, Paleta.Texto);
        Centrado(s.Detalle(i), cx, caja.Y + caja.Height - 32, 14, Paleta.TextoTenue);
    }

    private static void Titulo(Seccion s, int y)
    {
        Texto.Dibujar(s.Titulo, Margen + 6, y + 4, 30, Paleta.Acento);
        int ancho = Texto.Medir(s.Titulo, 30);
        // The note follows the measured title width plus a 14 px gap, so a longer title pushes the
        // note right.
        Texto.Dibujar(s.Nota, Margen + 20 + ancho, y + 14, 16, Paleta.TextoTenue);

        Raylib.DrawLineEx(new Vector2(Margen + 6, y + 44), new Vector2(Ancho - Margen - 6, y + 44),
                          1f, Paleta.ConAlfa(Paleta.TextoTenue, 0.28f));
    }

    private static void Encabezado()
    {
        Logo.Dibujar(Ancho * 0.5f, 54, 76, conTajo: true, conSub: true);
        Centrado("HOJA DE SPRITES", Ancho * 0.5f, 156, 26, Paleta.Texto);
        // At y=194 this line sits just past the 190 px header band, inside the 48 px top margin
        // offset.
        Centrado($"{Paleta.Personajes.Length} colores  |  {Paleta.Sombreros.Length} sombreros  |  {Paleta.Cuchillos.Length} cuchillos",
                 Ancho * 0.5f, 194, 17, Paleta.TextoTenue);
    }

    private static void Pie(int alto)
    {
        // Both footer lines are placed up from the bottom using the computed height, so they
        // follow any change in section count.
        Centrado("Todo esto lo dibuja el juego por codigo, sin imagenes: los nombres y los colores salen de recursos/skins.json.",
                 Ancho * 0.5f, alto - Margen - 46, 16, Paleta.TextoTenue);
        Centrado("Personaje: PNG ~64x64 en escala de grises (el color lo pone el juego).    Cuchillo: PNG ~40x12 con la punta a la derecha.",
                 Ancho * 0.5f, alto - Margen - 22, 16, Paleta.ConAlfa(Paleta.TextoTenue, 0.75f));
    }

    // ------------------------------------------------------------------------------------------ utilidades

    /// <summary>
    /// Dibuja ampliado y centrado en el punto dado, con una cámara 2D.
    /// </summary>
    private static void ConLupa(Vector2 centro, float zoom, Action dibujar)
    {
        // With Target at the origin, anything drawn around (0,0) lands on centro, scaled by zoom.
        // Drawing code therefore works in its own local coordinates.
        Raylib.BeginMode2D(new Camera2D { Offset = centro, Target = Vector2.Zero, Rotation = 0f, Zoom = zoom });
        dibujar();
        Raylib.EndMode2D();
    }


    private static void Centrado(string texto, float centroX, float y, int tamano, Color color)
    {
        // The centred position is truncated to whole pixels, so odd widths end up half a pixel to
        // the left.
        Texto.Dibujar(texto, (int)(centroX - Texto.Medir(texto, tamano) * 0.5f), (int)y, tamano, color);
    }

    /// El color como #RRGGBB, sin el alfa.
    private static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <param name="Cuantos">Cuántos dibujos tiene, para acomodarlos y saber dónde acaba la sección.</param>
    /// <param name="Arte">Dibuja el dibujo <c>i</c> centrado en el punto dado.</param>
    /// <param name="Nombre">El rótulo de cada uno, sin número: el número lo pone la casilla.</param>
    private sealed record Seccion(string Titulo, string Nota, int Cuantos,
                                  Action<Vector2, int> Arte, Func<int, string> Nombre, Func<int, string> Detalle);
}
