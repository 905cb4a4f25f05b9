/*
 * Draws and measures text with Raylib, passing each string through Idioma.T first so both work on
 * the same resulting text.
 */
using Raylib_cs;

namespace Stab;

public static class Texto
{
    public static void Dibujar(string texto, int x, int y, int tamano, Color color)
    {
        Raylib.DrawText(Idioma.T(texto), x, y, tamano, color);
    }

    /// <summary>
    /// Measures the Idioma.T result, so the width matches what Dibujar puts on screen.
    /// </summary>
    public static int Medir(string texto, int tamano)
    {
        return Raylib.MeasureText(Idioma.T(texto), tamano);
    }
}
