namespace Stab;

using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using Raylib_cs;

/// <summary>
/// Los sellos del HUD — los noqueos, la banda de ronda, el contador, el marco de
/// los finales y las esquinas.
///
/// Se cargan UNA sola vez (<see cref="Cargar"/>) y cada imagen se parte en dos
/// capas blancas: el relleno (los píxeles claros) y el borde (el resto de lo
/// opaco). El color de cada uso lo pone el LLAMANTE (<see cref="Sellar"/>,
/// <see cref="SellarEnFranjas"/>, <see cref="Esquina"/>).
///
/// Cada esquina trae dos variantes; <see cref="Variante"/> elige una por rincón.
/// </summary>
public static class PincelesHud
{
    /// <summary>El alfa mínimo para que un píxel cuente como parte del sello.</summary>
    private const int Opaco = 64;

    /// <summary>Un píxel opaco es del relleno si su canal más bajo llega a este
    /// valor; si no, es del borde.</summary>
    private const int Claro = 170;

    /// <summary>El carmesí de los sellos.</summary>
    public static readonly Color Carmesi = new Color(255, 0, 64, 255);

    /// <summary>El oro de los sellos de fuego.</summary>
    public static readonly Color Oro = new Color(255, 200, 0, 255);

    /// <summary>El oro oscuro del halo del noqueo (92,56,65).</summary>
    public static readonly Color OroSombra = new Color(92, 56, 65, 255);

    private static readonly Dictionary<Sello, Capas> _sellos = new();
    private static readonly Capas[,] _esquinas = new Capas[4, 2];
    /// <summary>
    /// The order must match the Rincon enum, because (int)Rincon indexes both this array and
    /// _esquinas.
    /// </summary>
    private static readonly string[] _nombreRincon = { "ni", "ne", "si", "se" };

    public static bool Hay(Sello s) => _sellos.ContainsKey(s);

    /// <summary>El tamaño mapeado del sello: la caja donde se dibuja cada capa.</summary>
    public static Vector2 Medida(Sello s)
        => _sellos.TryGetValue(s, out var capas) ? new Vector2(capas.Ancho, capas.Alto) : Vector2.One;

    public static void Cargar(string carpeta)
    {
        // Unload first so that calling Cargar again frees the old textures instead of leaking
        // them.
        Descargar();
        Sumar(carpeta, Sello.Ko, "hud_ko.png");
        Sumar(carpeta, Sello.SplatKo, "hud_splat_ko.png");
        Sumar(carpeta, Sello.BandaRonda, "hud_banda_ronda.png");
        Sumar(carpeta, Sello.SplatContador, "hud_splat_contador.png");
        Sumar(carpeta, Sello.MarcoFinal, "hud_marco_final.png");
        for (int k = 0; k < 4; k++)
        for (int v = 0; v < 2; v++)
            _esquinas[k, v] = Partir(carpeta, $"hud_esquina_{_nombreRincon[k]}_{v}.png");
    }

    private static void Sumar(string carpeta, Sello s, string archivo)
    {
        var capas = Partir(carpeta, archivo);
        // A missing or unreadable file leaves the key absent, so Hay returns false and Sellar
        // draws nothing.
        if (capas != null) _sellos[s] = capas;
    }

    private static Capas? Partir(string carpeta, string archivo)
    {
        var ruta = Path.Combine(carpeta, archivo);
        if (!File.Exists(ruta)) return null;
        var imagen = Raylib.LoadImage(ruta);
        // A zero width means the load failed, and that image is skipped like a missing file.
        if (imagen.Width == 0) return null;
        int ancho = imagen.Width, alto = imagen.Height;
        var relleno = Raylib.ImageCopy(imagen);
        var borde = Raylib.ImageCopy(imagen);
        for (int y = 0; y < alto; y++)
        for (int x = 0; x < ancho; x++)
        {
            var px = Raylib.GetImageColor(imagen, x, y);
            // Pixels with alpha below Opaco are cleared in both layers, so faint antialiasing
            // never reaches either one.
            bool opaco = px.A >= Opaco;
            // Claro: los tres canales a Claro o más.
            bool esClaro = opaco && !(Math.Min(px.R, Math.Min(px.G, px.B)) < Claro);
            // Both layers keep the source alpha in white, so the tint passed at draw time sets the
            // final colour.
            var blanco = new Color((byte)255, (byte)255, (byte)255, px.A);
            Raylib.ImageDrawPixel(ref relleno, x, y, esClaro ? blanco : Color.Blank);
            Raylib.ImageDrawPixel(ref borde, x, y, opaco && !esClaro ? blanco : Color.Blank);
        }
        var texRelleno = Raylib.LoadTextureFromImage(relleno);
        var texBorde = Raylib.LoadTextureFromImage(borde);
        // Point filtering keeps the pixel edges hard when a stamp is scaled up.
        Raylib.SetTextureFilter(texRelleno, TextureFilter.Point);
        Raylib.SetTextureFilter(texBorde, TextureFilter.Point);
        // The CPU images are no longer needed once the textures exist. Only the textures are kept,
        // and Descargar frees them.
        Raylib.UnloadImage(relleno);
        Raylib.UnloadImage(borde);
        Raylib.UnloadImage(imagen);
        return new Capas(texRelleno, texBorde, ancho, alto);
    }

    public static void Descargar()
    {
        foreach (var capas in _sellos.Values)
        {
            Raylib.UnloadTexture(capas.Relleno);
            Raylib.UnloadTexture(capas.Borde);
        }
        _sellos.Clear();
        for (int k = 0; k < 4; k++)
        for (int v = 0; v < 2; v++)
            if (_esquinas[k, v] is { } e)
            {
                Raylib.UnloadTexture(e.Relleno);
                Raylib.UnloadTexture(e.Borde);
                // Clearing the slot stops a second Descargar from unloading the same texture
                // twice.
                _esquinas[k, v] = null;
            }
    }

    /// <summary>Se pinta un sello: el centro, el tamaño en px de pantalla, la pinta y
    /// la opacidad. El giro va en grados. La capa se elige: ambas (el sello), solo el
    /// relleno o solo el borde.</summary>
    public static void Sellar(Sello s, Vector2 centro, float ancho, float alto, Pinta p,
                              float alfa = 1f, float giro = 0f, Capa capa = Capa.Ambas)
    {
        if (_sellos.TryGetValue(s, out var c)) Poner(c, centro, ancho, alto, giro, p, alfa, capa);
    }

    /// <summary>El alto que guarda el arte para el ancho pedido.</summary>
    public static float AltoPara(Sello s, float ancho)
    {
        var dim = Medida(s);
        // A missing stamp measures 1x1, so the height comes back equal to the width.
        return dim.X > 0f ? ancho * dim.Y / dim.X : ancho;
    }

    public static void Esquina(Rincon r, int variante, Vector2 centro, float escala, Pinta p, float alfa = 1f)
    {
        // The clamp keeps any variant inside the two columns of _esquinas.
        var capas = _esquinas[(int)r, Math.Clamp(variante, 0, 1)];
        if (capas != null) Poner(capas, centro, capas.Ancho * escala, capas.Alto * escala, 0f, p, alfa);
    }

    /// <summary>El lado de una esquina ya escalada.</summary>
    public static Vector2 MedidaEsquina(Rincon r, int variante, float escala)
    {
        var capas = _esquinas[(int)r, Math.Clamp(variante, 0, 1)];
        return capas != null ? new Vector2(capas.Ancho * escala, capas.Alto * escala) : Vector2.Zero;
    }

    /// <summary>Como <see cref="Sellar"/>, pero la capa elegida (por defecto el relleno)
    /// se parte en bandas horizontales y cada una se pinta con su color de
    /// <paramref name="tinte"/>. La otra capa se pinta plana.</summary>
    /// <remarks>Posterizado a <paramref name="franjas"/> bandas.</remarks>
    public static void SellarEnFranjas(Sello s, Vector2 centro, float ancho, float alto,
                                       Func<float, Color> tinte, Color plano,
                                       float alfa = 1f, int franjas = 40,
                                       Capa enFranjas = Capa.Relleno)
    {
        if (!_sellos.TryGetValue(s, out var c) || alfa <= 0.004f) return;
        // Empty or negative sizes draw nothing, which also avoids dividing by a zero height.
        if (ancho <= 0f || alto <= 0f) return;
        float x = centro.X - ancho / 2f, y = centro.Y - alto / 2f;
        void Pintar(Texture2D capa, bool degradada)
        {
            var origen = new Rectangle(0f, 0f, c.Ancho, c.Alto);
            if (!degradada)
            {
                Raylib.DrawTexturePro(capa, origen, new Rectangle(x, y, ancho, alto),
                                      Vector2.Zero, 0f, Paleta.ConAlfa(plano, alfa));
                return;
            }
            // Clamping to the image height keeps every band at least one source row high, and at
            // least one band is always drawn.
            int n = Math.Clamp(franjas, 1, c.Alto);
            for (int i = 0; i < n; i++)
            {
                // Rows are split with integer division. With Alto 100 and 40 bands, band 0 covers
                // rows 0 to 2 and band 1 covers rows 2 to 5.
                int r0 = i * c.Alto / n, r1 = (i + 1) * c.Alto / n;
                // This skips a band that rounded down to no rows.
                if (r1 <= r0) continue;
                float y0 = y + alto * r0 / c.Alto, y1 = y + alto * r1 / c.Alto;
                Raylib.DrawTexturePro(capa,
                    new Rectangle(0f, r0, c.Ancho, r1 - r0),
                    new Rectangle(x, y0, ancho, y1 - y0),
                    Vector2.Zero, 0f, Paleta.ConAlfa(tinte((r0 + r1) * 0.5f / c.Alto), alfa));
            }
        }
        // The outline is drawn first so the fill lands on top of it.
        Pintar(c.Borde, enFranjas == Capa.Borde);
        Pintar(c.Relleno, enFranjas == Capa.Relleno);
    }

    private static void Poner(Capas c, Vector2 centro, float ancho, float alto, float giro,
                              Pinta p, float alfa, Capa capa = Capa.Ambas)
    {
        // Draws at about 1/255 alpha or below would be invisible, so they are skipped.
        if (alfa <= 0.004f || ancho <= 0f || alto <= 0f) return;
        var origen = new Rectangle(0f, 0f, c.Ancho, c.Alto);
        var destino = new Rectangle(centro.X, centro.Y, ancho, alto);
        // With the pivot at half the size, destino is read as the centre, and rotation turns
        // around it.
        var pivote = new Vector2(ancho / 2f, alto / 2f);
        if (capa is Capa.Ambas or Capa.Borde)
            Raylib.DrawTexturePro(c.Borde, origen, destino, pivote, giro, Paleta.ConAlfa(p.Borde, alfa));
        if (capa is Capa.Relleno or Capa.Ambas)
            Raylib.DrawTexturePro(c.Relleno, origen, destino, pivote, giro, Paleta.ConAlfa(p.Relleno, alfa));
    }

    /// <summary>La variante de un rincón para una semilla: un hash entero de la
    /// semilla y el rincón, reducido a <paramref name="cuantas"/>.</summary>
    public static int Variante(int semilla, int rincon, int cuantas = 2)
    {
        if (cuantas <= 1) return 0;
        // Adding one to rincon means corner 0 still changes the hash. Overflow wraps, since the
        // arithmetic is unchecked.
        int h = semilla * 73856093 ^ ((rincon + 1) * 19349663);
        h = (h ^ (h >> 13)) * 1274126177;
        h ^= h >> 16;
        // The cast to uint keeps a negative hash from giving a negative index.
        return (int)((uint)h % (uint)cuantas);
    }

    /// <summary>Dos capas: el relleno (los píxeles claros) y el borde (el resto de
    /// lo opaco), ambas en blanco para tintarlas.</summary>
    private sealed record Capas(Texture2D Relleno, Texture2D Borde, int Ancho, int Alto);

    public enum Rincon { NorteIzq, NorteDer, SurIzq, SurDer }
    public enum Capa { Ambas, Relleno, Borde }
}
