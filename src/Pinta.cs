namespace Stab;

using System.Numerics;
using Raylib_cs;

/// <summary>Un tono que vale por dos roles.</summary>
/// <param name="Relleno">La cara del trazo.</param>
/// <param name="Borde">El canto del trazo.</param>
public readonly record struct Pinta(Color Relleno, Color Borde)
{
    /// <summary>
    /// Una pinta desde un tono de cara, con su canto mezclado con negro al 42 %.
    /// </summary>
    public static Pinta De(Color tono)
        => new(tono, Paleta.Mezclar(tono, Color.Black, 0.42f));
}
