using Raylib_cs;

namespace Stab;

/// <summary>
/// El cruce entre pantallas: un círculo negro que se cierra hasta tapar la pantalla y vuelve a abrirse sobre la
/// otra escena.
/// </summary>
public static class Transicion
{
    /// <summary>
    /// A full crossing lasts 0.56 s, which is Cierra 0.24 plus Abre 0.32.
    /// </summary>
    private static float _reloj = -1f;     // -1, escena quieta; de 0 a 0.56, cruzando
    private static System.Action? _cambio;

    private const float Cierra = 0.24f;     // hasta tapar del todo
    private const float Abre = 0.32f;       // desde el tapado hasta quedar fuera

    public static bool Activa => _reloj >= 0f;
    public static bool Tapando => Activa && _reloj < Cierra;

    /// <summary>Cierra sobre la pantalla entera y, cuando está tapada, corre <paramref name="cambio"/> (que cambia la escena).</summary>
    public static void Tapar(System.Action cambio)
    {
        // A request made while a crossing is running is ignored, along with its change.
        if (Activa) return;
        _reloj = 0f;
        _cambio = cambio;
    }

    /// <summary>Para cuando el cambio se ha hecho por otra vía: se salta el cierre y solo se abre.</summary>
    public static void Abrir()
    {
        _cambio = null;
        // Starting at Cierra skips the closing phase: the screen begins fully covered and Tapando
        // is false.
        _reloj = Cierra;
    }

    /// <summary>
    /// Corta el cruce al momento: corre el cambio que esté esperando, si lo hay, y deja la escena quieta.
    /// </summary>
    public static void Cortar()
    {
        // Any pending change still runs, even when the crossing is cut in the middle of closing.
        _cambio?.Invoke();
        _cambio = null;
        _reloj = -1f;
    }

    public static void Avanzar(float dt)
    {
        if (!Activa) return;
        float antes = _reloj;
        _reloj += dt;
        // The change runs exactly once, when the clock passes Cierra, even if a single large dt
        // also passes the end.
        if (antes < Cierra && _reloj >= Cierra) { _cambio?.Invoke(); _cambio = null; }
        if (_reloj >= Cierra + Abre) _reloj = -1f;
    }

    public static void Dibujar()
    {
        if (!Activa) return;
        int ancho = Ui.Ancho, alto = Ui.Alto;
        float cx = ancho / 2f, cy = alto / 2f;
        // t goes from 0 to 1 while closing and from 1 back to 0 while opening.
        float t = _reloj < Cierra ? _reloj / Cierra : 1f - (_reloj - Cierra) / Abre;
        t = Math.Clamp(t, 0f, 1f);
        // Smoothstep: 3t² − 2t³.
        t = t * t * (3f - 2f * t);              // ease
        // The radius shrinks from half the screen diagonal to 0. On a 1280×720 screen that is
        // about 734 px.
        float radio = MathF.Sqrt(cx * cx + cy * cy) * (1f - t);

        // Negro desde el borde del círculo hacia fuera, fila a fila.
        const int alto_fila = 10;
        // The black is drawn in 10 px strips, and the edges snap to multiples of 10, which gives a
        // stepped circle.
        for (int y = 0; y < alto; y += alto_fila)
        {
            float dy = y + alto_fila / 2f - cy;
            float interior = radio * radio - dy * dy;
            // A strip entirely outside the circle is filled black across the full width.
            if (interior <= 0) { Raylib.DrawRectangle(0, y, ancho, alto_fila, Color.Black); continue; }
            float media = MathF.Sqrt(interior);
            int izq = (int)(MathF.Floor((cx - media) / alto_fila) * alto_fila);
            int der = (int)(MathF.Ceiling((cx + media) / alto_fila) * alto_fila);
            if (izq > 0) Raylib.DrawRectangle(0, y, izq, alto_fila, Color.Black);
            if (der < ancho) Raylib.DrawRectangle(der, y, ancho - der, alto_fila, Color.Black);
        }
    }
}
