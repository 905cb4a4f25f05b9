/*
 * Reads one gamepad, chosen by index, and turns it into player input. Muestrear runs every frame.
 * It updates the aim from the right stick, or eases it toward the walking direction when that
 * stick is idle. It can apply aim assist that locks onto a rival inside a cone. It also latches
 * the press edges for throw, dodge and block. Tomar then reads movement from the left stick or
 * d-pad, packs it with the aim and latched actions into an EntradaJugador, and clears the latches.
 * The aim angle, the locked rival, the release countdown and the previous trigger states persist
 * between frames.
 */
using Raylib_cs;
using System.Numerics;

namespace Stab;

public sealed class MandoControl : IMando
{
    private readonly int _indice;

    /// <summary>
    /// Latched actions. Muestrear sets them on a press edge and only Tomar clears them, so several
    /// samples between two takes still report one press.
    /// </summary>
    private bool _lanzar, _esquivar, _bloquear;
    /// <summary>
    /// Whether each trigger was over its threshold on the previous sample, so Gatillo can report
    /// only the frame it crosses.
    /// </summary>
    private bool _gatilloDerechoAntes, _gatilloIzquierdoAntes;
    private float _mira;
    private bool _miraIniciada;

    /// <summary>
    /// Hysteresis: a rival is acquired only within 15° of the stick, but the lock holds until the
    /// stick is more than 35° away, so it does not flicker at the cone's edge.
    /// </summary>
    private const float ConoEnganche = 15f, ConoSoltar = 35f;  // grados
    private const float Pegado = 0.85f;                  // cuánto arrima
    private const float AlcanceAyuda = 700f;             // lejos no cuenta
    /// <summary>
    /// The Quien of the locked rival, or -1 when none. It is an identity, not an array position, so
    /// DondeEsta looks it up again every frame.
    /// </summary>
    private int _blanco = -1;
    /// <summary>
    /// Frames left of smoothed return after a lock is lost. Enganchada sets it to 8 and counts it
    /// down.
    /// </summary>
    private int _despegue;

    public MandoControl(int indice) { _indice = indice; _blanco = -1; }

    public int Indice => _indice;
    public string Nombre => Idioma.T("Control") + " " + (_indice + 1);
    public bool Conectado => Raylib.IsGamepadAvailable(_indice);
    public bool ConControl => true;
    public float Mira => _mira;

    public void Muestrear(Vector2 miPos, Camera2D camara, Blanco[] rivales)
    {
        if (!Conectado) return;
        if (!_miraIniciada) { _mira = 0f; _miraIniciada = true; }

        Vector2 r = Sticks.ZonaMuerta(
            new Vector2(Raylib.GetGamepadAxisMovement(_indice, GamepadAxis.RightX),
                        Raylib.GetGamepadAxisMovement(_indice, GamepadAxis.RightY)),
            0.26f);

        if (r != Vector2.Zero)
        {
            float cruda = Angulos.DeVector(r);
            // Below full sensitivity the new angle is mixed from the previous aim toward the raw
            // stick angle using Factor. For example, Punteria 5 gives a factor of 0.25.
            float lograda = Sensibilidad.Factor >= 1f ? cruda
                : Angulos.Mezclar(_mira, cruda, Sensibilidad.Factor);
            if (Sensibilidad.AyudaPunteria)
                _mira = Enganchada(lograda, cruda, miPos, rivales);
            else { _mira = lograda; _blanco = -1; _despegue = 0; }
        }
        else
        {
            // With the right stick idle any lock is dropped, and the aim is mixed toward the
            // walking direction with weight 0.2 instead of snapping to it.
            _blanco = -1; _despegue = 0;
            Vector2 caminar = LeerCaminar();
            if (caminar != Vector2.Zero)
                _mira = Angulos.Mezclar(_mira, Angulos.DeVector(caminar), 0.2f);
        }

        // Both triggers are read every sample so their previous state stays current, even on
        // frames where no action uses them.
        bool izquierdo = Gatillo(GamepadAxis.LeftTrigger, ref _gatilloIzquierdoAntes);
        bool derecho = Gatillo(GamepadAxis.RightTrigger, ref _gatilloDerechoAntes);
        if (Atajos.FlancoPad(_indice, Accion.Lanzar, izquierdo, derecho)) _lanzar = true;
        if (Atajos.FlancoPad(_indice, Accion.Esquivar, izquierdo, derecho)) _esquivar = true;
        if (Atajos.FlancoPad(_indice, Accion.Bloquear, izquierdo, derecho)) _bloquear = true;
    }

    public EntradaJugador Tomar()
    {
        Vector2 d = LeerCaminar();
        EntradaJugador s = new()
        {
            Mira = _mira, EjeX = d.X, EjeY = d.Y,
            Lanzar = _lanzar, Esquivar = _esquivar, Bloquear = _bloquear
        };
        // Clearing after the copy means each press is handed out exactly once.
        _lanzar = _esquivar = _bloquear = false;
        return s;
    }

    private Vector2 LeerCaminar()
    {
        if (!Conectado) return Vector2.Zero;
        Vector2 stick = Sticks.ZonaMuerta(
            new Vector2(Raylib.GetGamepadAxisMovement(_indice, GamepadAxis.LeftX),
                        Raylib.GetGamepadAxisMovement(_indice, GamepadAxis.LeftY)),
            0.26f);
        // The stick wins over the d-pad. D-pad diagonals come out as (±1, ±1), not normalized.
        if (stick != Vector2.Zero) return stick;

        Vector2 d = Vector2.Zero;
        if (Raylib.IsGamepadButtonDown(_indice, GamepadButton.LeftFaceUp))    d.Y -= 1;
        if (Raylib.IsGamepadButtonDown(_indice, GamepadButton.LeftFaceDown))  d.Y += 1;
        if (Raylib.IsGamepadButtonDown(_indice, GamepadButton.LeftFaceLeft))  d.X -= 1;
        if (Raylib.IsGamepadButtonDown(_indice, GamepadButton.LeftFaceRight)) d.X += 1;
        return d;
    }

    private static int DondeEsta(Blanco[] rivales, int quien)
    {
        for (int k = 0; k < rivales.Length; k++)
            if (rivales[k].Quien == quien) return k;
        return -1;
    }

    /// <summary>
    /// Absolute angle between two directions, wrapped into [0, π]. For example, 350° against 10°
    /// gives 20°, not 340°.
    /// </summary>
    private static float Aparte(float a, float b)
        => MathF.Abs(MathF.IEEERemainder(a - b, 2f * MathF.PI));

    /// <summary>
    /// First checks an existing lock: the rival must still be in the array, between 1 and 700 units
    /// away, and within 35° of the stick. Otherwise the lock is dropped and 8 release frames are
    /// armed. With no lock, it picks the rival closest in angle under 15°. A lock pulls the
    /// sensitivity-adjusted angle toward the rival with weight 0.85. Release frames mix from the
    /// previous aim with 0.35.
    /// </summary>
    private float Enganchada(float lograda, float delStick, Vector2 yo, Blanco[] rivales)
    {
        const float conoEngancheRad = ConoEnganche * MathF.PI / 180f;
        const float conoSoltarRad = ConoSoltar * MathF.PI / 180f;
        int k;
        float ang;

        if (_blanco >= 0)
        {
            int i = DondeEsta(rivales, _blanco);
            bool libre = false;
            if (i >= 0)
            {
                Vector2 aRival = rivales[i].Pos - yo;
                float d = aRival.Length();
                // Rivals under 1 unit away are excluded because their direction is not meaningful.
                libre = d >= 1f && d <= AlcanceAyuda
                        && Aparte(Angulos.DeVector(aRival), delStick) <= conoSoltarRad;
            }
            if (!libre) { _blanco = -1; _despegue = 8; }
        }
        if (_blanco < 0)
        {
            // Starting at the cone width means only rivals strictly inside 15° qualify. On ties,
            // the first in the array wins.
            float mejor = conoEngancheRad;
            foreach (var rival in rivales)
            {
                Vector2 aRival = rival.Pos - yo;
                float d = aRival.Length();
                if (d < 1f || d > AlcanceAyuda) continue;
                float t = Aparte(Angulos.DeVector(aRival), delStick);
                if (t < mejor) { mejor = t; _blanco = rival.Quien; }
            }
            // A fresh lock cancels any pending release smoothing.
            if (_blanco >= 0) _despegue = 0;
        }

        if (_blanco < 0)
        {
            if (_despegue <= 0) return lograda;
            _despegue--;
            return Angulos.Mezclar(_mira, lograda, 0.35f);
        }

        // The lookup succeeds here because the lock was just validated or chosen from this same
        // array.
        k = DondeEsta(rivales, _blanco);
        ang = Angulos.DeVector(rivales[k].Pos - yo);
        return Angulos.Mezclar(lograda, ang, Pegado);
    }

    private bool Gatillo(GamepadAxis eje, ref bool antes)
    {
        // A trigger counts as pressed above 0.35 of its axis. True is returned only on the sample
        // it first crosses.
        bool ahora = Raylib.GetGamepadAxisMovement(_indice, eje) > 0.35f;
        bool flanco = ahora && !antes;
        antes = ahora;
        return flanco;
    }
}
