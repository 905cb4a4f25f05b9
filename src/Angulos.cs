/*
 * Angle helpers for 2D directions: radians to unit vector and back, normalizing with a zero
 * fallback, and blending two angles along the shorter turn.
 */
using System.Numerics;

namespace Stab;

public static class Angulos
{
    public static Vector2 ADireccion(float radianes) =>
        new(MathF.Cos(radianes), MathF.Sin(radianes));

    public static float DeVector(Vector2 v) =>
        MathF.Atan2(v.Y, v.X);

    public static Vector2 Normalizar(Vector2 v)
    {
        float largo = v.Length();
        // Vectors shorter than 1e-6 give zero instead of dividing by an almost-zero length.
        return largo > 1e-6f ? v / largo : Vector2.Zero;
    }

    /// <summary>Interpola girando por el camino corto.</summary>
    public static float Mezclar(float a, float b, float t)
    {
        // IEEERemainder wraps the gap into about -π..π: from 3.0 to -3.0, the raw -6.0 becomes
        // about 0.28, so the blend turns the short way.
        float diferencia = MathF.IEEERemainder(b - a, MathF.PI * 2f);
        return a + diferencia * t;
    }
}
