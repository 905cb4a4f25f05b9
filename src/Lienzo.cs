using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// El lienzo virtual del juego: todo se dibuja en unidades del diseño de
/// <see cref="RefAncho"/>×<see cref="RefAlto"/> px y se escala a la ventana de
/// verdad, preservando el aspecto. Nada del código sabe cuánto mide la ventana,
/// todo se escribe en unidades del diseño.
///
/// Para dibujar por encima con otra cámara están <see cref="ConCamara"/> y
/// <see cref="ConLupa"/>, que montan esa cámara sobre la del lienzo.
/// </summary>
public static class Lienzo
{
    public const float RefAncho = 1280;
    public const float RefAlto = 720;

    public static float Ancho { get; private set; } = RefAncho;
    public static float Alto { get; private set; } = RefAlto;
    public static float Escala { get; private set; } = 1;
    public static Vector2 Origen { get; private set; }

    static RenderTexture2D _cuadro;
    static bool _cuadroListo;

    /// <summary>
    /// Calcula la escala del lienzo a partir del tamaño real de la ventana, y el área
    /// visible en unidades del diseño.
    /// </summary>
    public static void Actualizar()
    {
        // Both window dimensions are floored at 16 px, so a minimised or zero-sized window never
        // divides by zero.
        float ventanaAncho = MathF.Max(16, Raylib.GetScreenWidth());
        float ventanaAlto = MathF.Max(16, Raylib.GetScreenHeight());

        // La escala es la que hace caber el diseño entero; el ancho y el alto son el
        // área visible de la ventana en espacio virtual.
        Escala = MathF.Max(0.05f, MathF.Min(ventanaAncho / RefAncho, ventanaAlto / RefAlto));
        Ancho = ventanaAncho / Escala;
        Alto = ventanaAlto / Escala;
        // The origin is always zero, so extra space shows up to the right or below instead of
        // being letterboxed.
        Origen = Vector2.Zero;
    }

    /// <summary>
    /// La cámara que lleva el diseño de 1280×720 al cuadro, escalado. Es la misma
    /// cámara que se pasa a <c>BeginMode2D</c>, expuesta para poder reutilizarla.
    /// </summary>
    public static Camera2D Camara => new()
    {
        Offset = Origen,
        Target = Vector2.Zero,
        Rotation = 0,
        Zoom = Escala,
    };

    /// <summary>
    /// Empieza el lienzo virtual apuntando al cuadro intermedio y aplica la cámara
    /// de escala. Lo que se dibuje hasta <see cref="Terminar"/> queda en el cuadro, y
    /// es lo que vuelca <see cref="Terminar"/> a la ventana.
    /// </summary>
    public static void Comenzar()
    {
        Actualizar();
        int ancho = Raylib.GetScreenWidth(), alto = Raylib.GetScreenHeight();
        // El cuadro tiene el tamaño de la ventana: se rehace cuando ella cambia.
        if (ancho > 0 && alto > 0 && (!_cuadroListo || _cuadro.Texture.Width != ancho || _cuadro.Texture.Height != alto))
        {
            // The previous texture is freed before it is replaced, so resizing does not leak GPU
            // memory.
            if (_cuadroListo) Raylib.UnloadRenderTexture(_cuadro);
            _cuadro = Raylib.LoadRenderTexture(ancho, alto);
            Raylib.SetTextureFilter(_cuadro.Texture, TextureFilter.Bilinear);
            _cuadroListo = true;
        }
        Raylib.BeginTextureMode(_cuadro);
        Raylib.ClearBackground(Paleta.Fondo);
        // The canvas camera is active from here on. ConCamara relies on it being the current mode
        // when it ends and restores it.
        Raylib.BeginMode2D(Camara);
    }

    /// <summary>
    /// Cierra el lienzo y vuelca el cuadro entero a la ventana, pasando por el filtro
    /// CRT cuando está activo.
    /// </summary>
    public static void Terminar()
    {
        Raylib.EndMode2D();
        Raylib.EndTextureMode();

        // The render target matches the window size, so it is copied one to one without scaling.
        float cw = _cuadro.Texture.Width, ch = _cuadro.Texture.Height;
        bool crt = FiltroCrt.Activo;
        // The CRT shader, when it is on, wraps only this final copy.
        if (crt) FiltroCrt.Comenzar(cw, ch);

        // render texture invertido en Y (convención OpenGL → superior-izquierda).
        Raylib.DrawTexturePro(_cuadro.Texture,
            new Rectangle(0, 0, cw, -ch),
            new Rectangle(0, 0, cw, ch),
            Vector2.Zero, 0, Color.White);

        if (crt) Raylib.EndShaderMode();
    }

    /// <summary>
    /// Monta la cámara <paramref name="interna"/> <b>sobre</b> el lienzo: el offset y el
    /// zoom se multiplican por la escala del lienzo y se le suma su origen, para que lo
    /// dibujado con ella caiga en el mismo sitio del diseño.
    /// </summary>
    public static Camera2D Componer(Camera2D interna) => new()
    {
        Target = interna.Target,
        Rotation = interna.Rotation,
        Zoom = interna.Zoom * Escala,
        Offset = interna.Offset * Escala + Origen,
    };

    /// <summary>
    /// Dibuja <paramref name="dibujar"/> con la cámara <paramref name="interna"/> puesta
    /// sobre el lienzo, y al acabar vuelve a la cámara del lienzo.
    /// </summary>
    public static void ConCamara(Camera2D interna, Action dibujar)
    {
        // Camera modes do not nest, so the canvas camera has to be ended before the composed
        // camera begins.
        Raylib.EndMode2D();
        Raylib.BeginMode2D(Componer(interna));
        dibujar();
        Raylib.EndMode2D();
        // The canvas camera is restored so that drawing after this call stays in design units.
        Raylib.BeginMode2D(Camara);
    }

    /// <summary>
    /// <see cref="ConCamara"/> con una cámara de lupa: centrada en <paramref name="centro"/>
    /// y ampliada <paramref name="zoom"/> veces.
    /// </summary>
    public static void ConLupa(Vector2 centro, float zoom, Action dibujar)
        => ConCamara(new Camera2D { Offset = centro, Target = Vector2.Zero, Rotation = 0, Zoom = zoom }, dibujar);

    /// <summary>
    /// Dónde está el ratón en el cuadro virtual. <c>GetMousePosition</c> viene en
    /// píxeles de la ventana, y el lienzo se encoge y se desplaza para entrar en
    /// ella —<see cref="Origen"/>, <see cref="Escala"/>—, así que eso se deshace aquí.
    /// </summary>
    public static Vector2 Mouse
    {
        get
        {
            var m = Raylib.GetMousePosition();
            // El filtro curva la imagen en torno al centro: la cámara no lleva ese
            // deshacer, así que los clics se deshacen aquí.
            if (FiltroCrt.Activo && FiltroCrt.Curva > 0)
            {
                float ventanaAncho = Raylib.GetScreenWidth(), ventanaAlto = Raylib.GetScreenHeight();
                if (ventanaAncho > 0 && ventanaAlto > 0)
                {
                    // The position is mapped into [-1, 1] around the window centre.
                    var t = new Vector2(m.X / ventanaAncho * 2 - 1, m.Y / ventanaAlto * 2 - 1);
                    // The barrel curve is applied to the click. At a corner with curva 10 the
                    // factor is 1 + 0.045 * 2 = 1.09.
                    t *= 1 + FiltroCrt.Curva / 10f * 0.045f * t.LengthSquared();
                    m = new Vector2((t.X + 1) * 0.5f * ventanaAncho, (t.Y + 1) * 0.5f * ventanaAlto);
                }
            }

            // This reverses the canvas camera. With a scale of 1.5, a window pixel at (960, 540)
            // maps to (640, 360).
            return (m - Origen) / Escala;
        }
    }
}
