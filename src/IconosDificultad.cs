using Raylib_cs;
using static Raylib_cs.Raylib;
using System.Numerics;

namespace Stab;

/// <summary>Los iconos de dificultad y el de la tirada, cada uno del color de un personaje
/// de la paleta.</summary>
public static class IconosDificultad
{
    /// <summary>Color del dado: el del personaje Cian, o un cian fijo si no está en la paleta.</summary>
    public static Color TonoDado()
    {
        // Palette names are matched without regard to case; the first match wins.
        foreach (var color in Paleta.Personajes)
            if (string.Equals(color.Nombre, "Cian", StringComparison.OrdinalIgnoreCase))
                return color.Tono;
        return new Color(23, 190, 187, 255);
    }

    /// <summary>Color del personaje asociado a la dificultad.</summary>
    public static Color Tono(Dificultad dificultad)
    {
        // Any value that is not one of the four named difficulties falls to "Rojo", including
        // values added to the enum later.
        var nombre = dificultad switch
        {
            Dificultad.Practica => "Verde",
            Dificultad.Facil => "Lima",
            Dificultad.Normal => "Amarillo",
            Dificultad.Dificil => "Naranja",
            _ => "Rojo",
        };
        foreach (var color in Paleta.Personajes)
            if (string.Equals(color.Nombre, nombre, StringComparison.OrdinalIgnoreCase))
                return color.Tono;
        // Fallback used only when the palette has no colour of that name; it keeps the same
        // mapping as the name switch above.
        return dificultad switch
        {
            Dificultad.Practica => new Color(92, 184, 92, 255),
            Dificultad.Facil => new Color(170, 210, 60, 255),
            Dificultad.Normal => new Color(242, 193, 78, 255),
            Dificultad.Dificil => new Color(240, 140, 40, 255),
            _ => new Color(228, 87, 46, 255),
        };
    }

    /// <summary>Icono de una dificultad.</summary>
    public static void Dibujar(Dificultad dificultad, Vector2 centro, float lado, Color tono)
    {
        // The figures are laid out on a 16-unit grid; kx scales them to the requested side, e.g. a
        // side of 32 gives kx = 2.
        var kx = lado / 16f;
        // Semi-transparent black used to cut holes (eyes, teeth) out of the shapes drawn in the
        // tint.
        var fondo = Paleta.ConAlfa(Color.Black, 0.55f);
        switch (dificultad)
        {
            case Dificultad.Practica:
                DrawRing(centro, 5.6f * kx, 7.5f * kx, 0, 360, 28, tono);
                DrawRing(centro, 2.4f * kx, 3.8f * kx, 0, 360, 20, tono);
                DrawCircleV(centro, 1.1f * kx, tono);
                break;
            case Dificultad.Facil:
                Cuchillo(centro, kx, 0, tono, fondo);
                break;
            case Dificultad.Normal:
                // Two knives tilted 32° in opposite directions form the crossed pair of the Normal
                // icon.
                Cuchillo(centro, kx, -32, tono, fondo);
                Cuchillo(centro, kx, 32, tono, fondo);
                break;
            case Dificultad.Dificil:
                DrawCircleV(new Vector2(centro.X, centro.Y + 2.5f * kx), 5.2f * kx, tono);
                DrawTriangle(new Vector2(centro.X, centro.Y - 8.0f * kx),
                    new Vector2(centro.X - 5.1f * kx, centro.Y + 2.0f * kx),
                    new Vector2(centro.X + 5.1f * kx, centro.Y + 2.0f * kx), tono);
                // El interior, del mismo color mezclado con blanco.
                var interior = Paleta.Mezclar(tono, Color.White, 0.55f);
                // The inner shape is drawn after the outer one so it paints over it.
                DrawCircleV(new Vector2(centro.X, centro.Y + 3.5f * kx), 2.6f * kx, interior);
                DrawTriangle(new Vector2(centro.X, centro.Y - 2.5f * kx),
                    new Vector2(centro.X - 2.5f * kx, centro.Y + 3.0f * kx),
                    new Vector2(centro.X + 2.5f * kx, centro.Y + 3.0f * kx), interior);
                break;
            // Every difficulty not handled above, including the "Rojo" tier, is drawn as this
            // figure with dark squares cut out.
            default:
                DrawCircleV(new Vector2(centro.X, centro.Y - 2 * kx), 6f * kx, tono);
                DrawRectangleRec(new Rectangle(centro.X - 4 * kx, centro.Y + 1 * kx,
                    8 * kx, 5.5f * kx), tono);
                DrawRectangleRec(new Rectangle(centro.X - 4.2f * kx, centro.Y - 3.6f * kx,
                    2.8f * kx, 2.8f * kx), fondo);
                DrawRectangleRec(new Rectangle(centro.X + 1.4f * kx, centro.Y - 3.6f * kx,
                    2.8f * kx, 2.8f * kx), fondo);
                DrawRectangleRec(new Rectangle(centro.X - 2.2f * kx, centro.Y + 3.2f * kx,
                    1.2f * kx, 3.3f * kx), fondo);
                DrawRectangleRec(new Rectangle(centro.X + 1.0f * kx, centro.Y + 3.2f * kx,
                    1.2f * kx, 3.3f * kx), fondo);
                break;
        }
    }

    /// <summary>El cuchillo de los iconos Fácil y Normal, girado <paramref name="grados"/>
    /// alrededor del centro; el Normal lleva dos, inclinados en sentidos opuestos.</summary>
    private static void Cuchillo(Vector2 centro, float s, float grados, Color tono, Color oscuro)
    {
        // La hoja, su guarda y el mango, rotados con la figura.
        DrawRectanglePro(new Rectangle(centro.X, centro.Y, 3.2f * s, 9.5f * s),
            new Vector2(1.6f * s, 7.5f * s), grados, tono);
        // The negative origin Y places the guard below the centre, so it stays attached to the
        // blade once rotated.
        DrawRectanglePro(new Rectangle(centro.X, centro.Y, 7.0f * s, 1.6f * s),
            new Vector2(3.5f * s, -2.0f * s), grados, tono);
        DrawRectanglePro(new Rectangle(centro.X, centro.Y, 2.6f * s, 4.5f * s),
            new Vector2(1.3f * s, -2.6f * s), grados, Paleta.Mezclar(tono, Color.Black, 0.45f));
    }

    /// <summary>Dado con cinco puntos. Con <paramref name="grados"/> distinto de cero el
    /// cuadrado se dibuja girado, y los puntos giran con él.</summary>
    public static void Dado(Vector2 centro, float lado, Color tono, float grados = 0)
    {
        var k = lado / 16f;
        // Rounded corners are used only when unrotated, since DrawRectangleRounded takes no angle.
        if (grados == 0)
        {
            DrawRectangleRounded(new Rectangle(centro.X - 7 * k, centro.Y - 7 * k,
                14 * k, 14 * k), 0.25f, 4, tono);
        }
        else
        {
            DrawRectanglePro(new Rectangle(centro.X, centro.Y, 14 * k, 14 * k),
                new Vector2(7 * k, 7 * k), grados, tono);
        }
        var c = Paleta.ConAlfa(Color.Black, 0.60f);
        var r = 1.4f * k;
        // Offset of the corner pips from the centre; with a side of 16 they sit 3.6 px away on
        // each axis.
        var d = 3.6f * k;
        var radianes = grados * MathF.PI / 180;
        // Computed once and shared by all pips; at 0° the rotation is the identity.
        var (co, si) = (MathF.Cos(radianes), MathF.Sin(radianes));
        // Los puntos giran con el dado.
        Vector2 R(float x, float y)
            => new(centro.X + x * co - y * si, centro.Y + x * si + y * co);
        // The centre pip is not rotated; it is the pivot.
        DrawCircleV(centro, r, c);
        DrawCircleV(R(-d, -d), r, c);
        DrawCircleV(R(d, -d), r, c);
        DrawCircleV(R(-d, d), r, c);
        DrawCircleV(R(d, d), r, c);
    }
}
