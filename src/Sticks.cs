using System.Numerics;

namespace Stab;

public static class Sticks
{
    /// <summary>
    /// Zona muerta redonda: dentro del circulo de radio <paramref name="zona"/> el stick esta en
    /// reposo y da cero; fuera de el, el valor crudo tal cual.
    /// </summary>
    public static Vector2 ZonaMuerta(Vector2 crudo, float zona) =>
        crudo.Length() < zona ? Vector2.Zero : crudo;
}
