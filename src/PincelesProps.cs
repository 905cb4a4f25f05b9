namespace Stab;

using System.Numerics;
using Raylib_cs;

/// <summary>
/// Los props del escenario: su sombra, su sprite escalado o, si no lo hay, un
/// cuadrado del color de su familia.
/// </summary>
public static class PincelesProps
{
    /// <summary>El color con el que se pinta un prop antes de que exista su
    /// sprite: cada familia, la suya.</summary>
    public static Color ColorDe(FamiliaProp f) => f switch
    {
        FamiliaProp.Cajas => new Color(144, 87, 55, 255),
        FamiliaProp.Metal => new Color(85, 109, 163, 255),
        _ => new Color(45, 133, 0, 255),
    };

    public static void Dibujar(in DatosProp p, float tiempo)
    {
        float r = Props.RadioDe(p.Familia);
        // The shadow is drawn first so the sprite covers it. It sits 0.72 radii below the centre.
        Raylib.DrawEllipse((int)p.Pos.X, (int)(p.Pos.Y + r * 0.72f), r * 0.95f, r * 0.34f, Paleta.Sombra);
        if (Pinceles.Trasto(p.Familia, p.Sprite) is not { } t)
        {
            // The fallback is a square of side 2r centred on the prop.
            Raylib.DrawRectangle((int)(p.Pos.X - r), (int)(p.Pos.Y - r), (int)(r * 2), (int)(r * 2),
                                 ColorDe(p.Familia));
            return;
        }
        // Every sprite is drawn at a fixed 3.125 times its texture size, centred on Pos through
        // the half-size pivot.
        float w = t.Width * Ajustes.PixelArte, h = t.Height * Ajustes.PixelArte;
        Raylib.DrawTexturePro(t, new Rectangle(0, 0, t.Width, t.Height),
            new Rectangle(p.Pos.X, p.Pos.Y, w, h), new Vector2(w / 2f, h / 2f), 0f, Color.White);
    }
}
