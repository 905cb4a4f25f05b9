/*
 * Menu navigation for the keyboard, one pad, or every device at once. Horizontal and Vertical turn
 * a held direction into discrete steps with auto-repeat, which depends on Avanzar(dt) being called
 * each frame to run down the waits. Confirmar, Hombros and Volver read single presses. Step and
 * confirm sounds are rate-limited by static timestamps shared by all instances, so several
 * navigators firing in the same frame give one sound. The static Silencio flag blocks every query.
 */
using Raylib_cs;
using System.Numerics;

namespace Stab;

/// <summary>Para recorrer los carteles sin el ratón.
/// Cada salto suena de a uno solo: una racha de teclas no se vuelve zumbido.</summary>
public sealed class Navegador
{
    /// <summary>
    /// Negative codes keep these modes apart from real pad indices, which are 0 or higher.
    /// </summary>
    private const int Teclado = -1;
    private const int TodoJunto = -2; // responde a cualquier mano

    /// <summary>Mientras está activo nada se mueve.</summary>
    public static bool Silencio;

    private const double SeparacionTic = 0.06;
    private static double _ultimoTic = double.NegativeInfinity;   // infinito — el primero siempre suena
    private static double _ultimoElegir = double.NegativeInfinity;

    private readonly int _pad;
    private float _esperaH, _esperaV;
    private bool _sostenidoH, _sostenidoV;

    private Navegador(int pad) => _pad = pad;

    public static Navegador Global() => new(TodoJunto);
    public static Navegador DeTeclado() => new(Teclado);
    public static Navegador DeControl(int indice) => new(indice);

    public static Navegador DeMando(IMando mando)
        => mando is MandoControl p ? new Navegador(p.Indice) : DeTeclado();

    /// <summary>
    /// The all-devices mode also listens to the keyboard.
    /// </summary>
    private bool UsaTeclado => _pad is Teclado or TodoJunto;

    public void Avanzar(float dt)
    {
        _esperaH = MathF.Max(0f, _esperaH - dt);
        _esperaV = MathF.Max(0f, _esperaV - dt);
    }

    public int Horizontal()   // -1, 0, 1
    {
        if (Silencio) return 0;
        return Sonar(Paso(EjeHorizontal(), ref _esperaH, ref _sostenidoH));
    }

    public int Vertical()     // la pantalla viene de arriba abajo: abajo es siguiente
    {
        if (Silencio) return 0;
        return Sonar(Paso(EjeVertical(), ref _esperaV, ref _sostenidoV));
    }

    private static int Sonar(int paso)
    {
        if (paso == 0) return 0;
        Ui.TomoElMando();
        double ahora = Raylib.GetTime();
        // Any step within 0.06 s of the last sound still moves, but plays no sound.
        if (ahora - _ultimoTic >= SeparacionTic) { Sonidos.Reproducir("mover"); _ultimoTic = ahora; }
        return paso;
    }

    public bool Confirmar()
    {
        if (Silencio || !Apretaron()) return false;
        Ui.TomoElMando();
        double ahora = Raylib.GetTime();
        if (ahora - _ultimoElegir >= SeparacionTic) { Sonidos.Reproducir("elegir"); _ultimoElegir = ahora; }
        return true;
    }

    private bool Apretaron()
    {
        if (UsaTeclado && (Raylib.IsKeyPressed(KeyboardKey.Enter) || Raylib.IsKeyPressed(KeyboardKey.KpEnter)))
            return true;
        foreach (int p in Pads())
            if (Raylib.IsGamepadButtonPressed(p, GamepadButton.RightFaceDown)) return true;
        return false;
    }

    /// <summary>De a una ficha por vez — los dos a la vez se anulan.</summary>
    public int Hombros()
    {
        if (Silencio) return 0;
        int dir = 0;
        if (UsaTeclado)
        {
            if (Raylib.IsKeyPressed(KeyboardKey.E)) dir++;
            if (Raylib.IsKeyPressed(KeyboardKey.Q)) dir--;
        }
        foreach (int p in Pads())
        {
            if (Raylib.IsGamepadButtonPressed(p, GamepadButton.RightTrigger1)) dir++;
            if (Raylib.IsGamepadButtonPressed(p, GamepadButton.LeftTrigger1)) dir--;
        }
        // Sign collapses, for example, E plus the right bumper into a single step. Opposite
        // presses cancel out.
        return Sonar(System.Math.Sign(dir));
    }

    public bool Volver()
    {
        if (Silencio) return false;
        if (UsaTeclado && Raylib.IsKeyPressed(KeyboardKey.Escape)) return true;
        foreach (int p in Pads())
            if (Raylib.IsGamepadButtonPressed(p, GamepadButton.RightFaceRight)) return true;
        return false;
    }

    private IEnumerable<int> Pads()
    {
        // A specific pad yields only itself, and only when available. Keyboard mode yields no
        // pads. The all-devices mode yields every available pad below MaximoControles.
        if (_pad >= 0) { if (Raylib.IsGamepadAvailable(_pad)) yield return _pad; yield break; }
        if (_pad != TodoJunto) yield break;
        for (int i = 0; i < Dispositivos.MaximoControles; i++)
            if (Raylib.IsGamepadAvailable(i)) yield return i;
    }

    private float EjeHorizontal()
    {
        float v = 0;
        if (UsaTeclado)
        {
            if (Raylib.IsKeyDown(KeyboardKey.D) || Raylib.IsKeyDown(KeyboardKey.Right)) v += 1;
            if (Raylib.IsKeyDown(KeyboardKey.A) || Raylib.IsKeyDown(KeyboardKey.Left)) v -= 1;
        }
        foreach (int p in Pads())
        {
            // Keyboard and pad inputs are summed, then clamped. For example, D plus a stick at 0.8
            // gives 1.8, clamped to 1, while opposite directions cancel.
            v += Sticks.ZonaMuerta(new Vector2(Raylib.GetGamepadAxisMovement(p, GamepadAxis.LeftX), 0), 0.26f).X;
            if (Raylib.IsGamepadButtonDown(p, GamepadButton.LeftFaceRight)) v += 1;
            if (Raylib.IsGamepadButtonDown(p, GamepadButton.LeftFaceLeft)) v -= 1;
        }
        return Math.Clamp(v, -1, 1);
    }

    private float EjeVertical()
    {
        float v = 0;
        if (UsaTeclado)
        {
            if (Raylib.IsKeyDown(KeyboardKey.S) || Raylib.IsKeyDown(KeyboardKey.Down)) v += 1;
            if (Raylib.IsKeyDown(KeyboardKey.W) || Raylib.IsKeyDown(KeyboardKey.Up)) v -= 1;
        }
        foreach (int p in Pads())
        {
            v += Sticks.ZonaMuerta(new Vector2(0, Raylib.GetGamepadAxisMovement(p, GamepadAxis.LeftY)), 0.26f).Y;
            if (Raylib.IsGamepadButtonDown(p, GamepadButton.LeftFaceDown)) v += 1;
            if (Raylib.IsGamepadButtonDown(p, GamepadButton.LeftFaceUp)) v -= 1;
        }
        return Math.Clamp(v, -1, 1);
    }

    private static int Paso(float valor, ref float espera, ref bool sostenido)
    {
        // Below half deflection, the repeat state resets. The first step is immediate and then
        // waits 0.42 s. While held, later steps come every 0.16 s, so holding for 0.8 s gives
        // steps at 0, 0.42 and 0.58.
        if (MathF.Abs(valor) < 0.5f) { espera = 0; sostenido = false; return 0; }
        if (espera > 0) return 0;
        espera = sostenido ? 0.16f : 0.42f;
        sostenido = true;
        return valor > 0 ? 1 : -1;
    }
}
