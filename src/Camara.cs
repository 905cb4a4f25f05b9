using System.Numerics;
using Rl = Raylib_cs.Raylib;

namespace Stab;

/// La cámara cenital y el encuadre del mundo en la ventana.
public static class Camara
{
    // El aire que le queda a la cancha adentro de la ventana.
    public const float MargenSuperior = 44f;
    public const float MargenInferior = 34f;
    public const float MargenLateral = 10f;

    /// Alto del mundo que entra entero en la ventana.
    /// Lo comparten el encuadre y el menú, que pinta su fondo en las mismas coordenadas.
    public static float AltoVisible => 850f;

    /// El rectángulo, en píxeles de pantalla, donde entra el mundo entero respetando su
    /// proporción, centrado dentro de los márgenes.
    public static Raylib_cs.Rectangle Encuadre(int ancho, int alto)
    {
        // The minimum of 1 keeps the scale positive in windows too small to fit the margins.
        float anchoUtil = MathF.Max(1f, ancho - MargenLateral * 2f);
        float altoUtil = MathF.Max(1f, alto - MargenSuperior - MargenInferior);
        // The smaller ratio fits the whole 1600 x 850 world. For example, in a 1920 x 1080 window:
        // min(1900/1600, 1002/850) = 1.1788, giving 1886 x 1002.
        float escala = MathF.Min(anchoUtil / Ajustes.AnchoArena, altoUtil / AltoVisible);
        float w = Ajustes.AnchoArena * escala;
        float h = AltoVisible * escala;
        return new Raylib_cs.Rectangle(
            MargenLateral + (anchoUtil - w) * 0.5f,
            MargenSuperior + (altoUtil - h) * 0.5f,
            w, h);
    }

    // Lo último que miró la cámara, en coordenadas del mundo.
    public static Vector2 UltimaMira { get; private set; }

    // El acercamiento del cine: 1 muestra el mundo entero.
    public static float ZoomCine = 1f;

    /// Apaga el cine (y con él el zoom).
    public static void SinCine() => ZoomCine = 1f;

    /// Cámara cenital con el mundo encuadrado. Con zoom, la mira sigue a CentroCine sin
    /// mostrar nada fuera del mundo.
    public static Raylib_cs.Camera2D Ajustar(int ancho, int alto, Vector2 sacudida)
    {
        var enc = Encuadre(ancho, alto);
        // Zoom multiplies the fitted scale, so a ZoomCine of 2 shows half the world in each
        // direction.
        float escala = enc.Width / Ajustes.AnchoArena * ZoomCine;
        // Sin zoom se mira el centro del mundo.
        var mira = new Vector2(Ajustes.AnchoArena * 0.5f, AltoVisible * 0.5f);
        // The small tolerance treats values very close to 1 as no zoom, so the view stays centred.
        if (ZoomCine > 1.001f)
        {
            // Con zoom, la mira se acota para que el borde de la vista no pase del mundo.
            float mitadW = Ajustes.AnchoArena / ZoomCine * 0.5f;
            // Clamping the target to a half-view away from each edge keeps the zoomed view inside
            // the world.
            float mitadH = AltoVisible / ZoomCine * 0.5f;
            mira = new Vector2(
                Math.Clamp(CentroCine.X, mitadW, Ajustes.AnchoArena - mitadW),
                Math.Clamp(CentroCine.Y, mitadH, AltoVisible - mitadH));
        }
        // This is stored before the camera is returned, so other code can read where the camera is
        // aimed this frame.
        UltimaMira = mira;
        return new Raylib_cs.Camera2D
        {
            // El offset se redondea a píxeles enteros de pantalla.
            Offset = new Vector2(
                MathF.Round(enc.X + enc.Width * 0.5f + sacudida.X),
                MathF.Round(enc.Y + enc.Height * 0.5f + sacudida.Y)),
            Target = mira,
            Rotation = 0f,
            Zoom = escala,
        };
    }

    // Adonde apunta el zoom del cine.
    public static Vector2 CentroCine = default;

    /// El mouse en coordenadas del mundo (1600 × 850).
    public static Vector2 MouseEnMundo(Raylib_cs.Camera2D camara) => Rl.GetScreenToWorld2D(Lienzo.Mouse, camara);
}
