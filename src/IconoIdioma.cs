using Raylib_cs;
using static Raylib_cs.Raylib;
using System.Numerics;

namespace Stab;

/// <summary>Emblema del selector de idioma: una esfera con meridianos y paralelos, en líneas
/// del color indicado. Vectorial, para que escale a cualquier tamaño sin textura en disco.</summary>
public static class IconoIdioma
{
    // Paralelos: fracción del radio, contada desde el centro, a la que pasa cada uno.
    private static readonly float[] Paralelos = { -0.52f, 0f, 0.52f };

    /// <summary>Contorno, un meridiano elíptico, el eje vertical y tres paralelos rectos.</summary>
    public static void Dibujar(Vector2 centro, float radio, float grosor, Color color)
    {
        // El contorno y el meridiano son elipses completas; el eje y los paralelos, segmentos.
        Curva(centro, radio, radio, grosor, color);
        // Same height as the outline but 0.45 of its width, so it reads as a meridian seen at an
        // angle.
        Curva(centro, radio * 0.45f, radio, grosor, color);
        DrawLineEx(centro - new Vector2(0, radio), centro + new Vector2(0, radio), grosor, color);
        foreach (var fraccion in Paralelos)
        {
            var y = radio * fraccion;
            // Half-chord of the circle at height y, so each parallel ends on the outline; the Max
            // keeps the root defined if a fraction ever reaches ±1.
            var ancho = MathF.Sqrt(MathF.Max(0, radio * radio - y * y));
            DrawLineEx(centro + new Vector2(-ancho, y), centro + new Vector2(ancho, y), grosor, color);
        }
    }

    /// <summary>
    /// Approximates an ellipse with 40 segments; the last point lands on the first, closing the
    /// curve.
    /// </summary>
    private static void Curva(Vector2 centro, float rx, float ry, float grosor, Color color)
    {
        var anterior = centro + new Vector2(rx, 0);
        for (var i = 1; i <= 40; i++)
        {
            var angulo = i / 40f * MathF.PI * 2;
            var punto = centro + new Vector2(MathF.Cos(angulo) * rx, MathF.Sin(angulo) * ry);
            DrawLineEx(anterior, punto, grosor, color);
            anterior = punto;
        }
    }
}
