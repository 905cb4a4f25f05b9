using System.Runtime.InteropServices;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Los mandos conectados: cuales hay, de que marca son, si alguno se ha movido,
/// y como se reparten entre los jugadores.
/// </summary>
public static class Dispositivos
{
    /// <summary>El mando por el que se decide el tipo de control que se muestra.</summary>
    private static int _mandoDeLaPinta = -1;
    /// <summary>Los mandos que mira Raylib.</summary>
    public const int MaximoControles = 4;

    /// <summary>Los que hay conectados, de los 4 que pregunta Raylib.</summary>
    public static List<int> Controles()
    {
        var lista = new List<int>();
        // Only indices 0–3 are asked about, and the list comes out in ascending order.
        for (int i = 0; i < MaximoControles; i++)
        {
            if (Raylib.IsGamepadAvailable(i)) lista.Add(i);
        }
        return lista;
    }

    /// <summary>El nombre con que se muestra un mando en pantalla.</summary>
    public static string NombreControl(int indice) => $"{Idioma.T("Control")} {indice + 1}";

    /// <summary>Si hay al menos un mando conectado.</summary>
    public static bool HayControl => Controles().Count > 0;

    /// <summary>
    /// Si algun mando conectado tiene un boton recien apretado o una palanca movida.
    /// Raylib no avisa cuando se usa un mando: hay que mirar el estado a cada rato.
    /// </summary>
    public static bool Vigilar()
    {
        for (int i = 0; i < MaximoControles; i++)
        {
            if (Raylib.IsGamepadAvailable(i) && Hablo(i)) return true;
        }
        return false;
    }

    private static bool Hablo(int pad)
    {
        // Starts at 1 to skip the enum's value 0, and only checks buttons up to RightThumb.
        for (int b = 1; b <= (int)GamepadButton.RightThumb; b++)
        {
            if (Raylib.IsGamepadButtonPressed(pad, (GamepadButton)b)) return true;
        }
        // Only a stick pushed past half of its travel counts. Triggers are not checked.
        const float umbral = 0.5f;
        return MathF.Abs(Raylib.GetGamepadAxisMovement(pad, GamepadAxis.LeftX)) > umbral
            || MathF.Abs(Raylib.GetGamepadAxisMovement(pad, GamepadAxis.LeftY)) > umbral
            || MathF.Abs(Raylib.GetGamepadAxisMovement(pad, GamepadAxis.RightX)) > umbral
            || MathF.Abs(Raylib.GetGamepadAxisMovement(pad, GamepadAxis.RightY)) > umbral;
    }

    /// <summary>
    /// Que tipo de control tiene conectado. Si no hay mando, cuenta el teclado.
    /// </summary>
    public static TipoControl Tipo()
    {
        var lista = Controles();
        if (lista.Count == 0)
        {
            // Cleared so that, once a pad reconnects, the first one available is chosen again.
            _mandoDeLaPinta = -1;
            return TipoControl.Teclado;
        }
        // Se sigue mirando el mismo mando mientras este conectado; si se
        // desconecta, se pasa al primero que haya.
        if (_mandoDeLaPinta < 0 || !Raylib.IsGamepadAvailable(_mandoDeLaPinta))
            _mandoDeLaPinta = lista[0];
        return TipoDe(_mandoDeLaPinta);
    }

    /// <summary>
    /// Que tipo de control es el conectado en el <paramref name="pad"/>. Raylib no
    /// distingue la marca: se mira el nombre que da el propio mando. Si parece de
    /// PlayStation, es de PS; si no, se trata como un Xbox.
    /// </summary>
    public static unsafe TipoControl TipoDe(int pad)
    {
        if (pad < 0 || !Raylib.IsGamepadAvailable(pad)) return TipoControl.Teclado;
        sbyte* p = Raylib.GetGamepadName(pad);
        // A null name pointer gives "", which ends up treated as Xbox.
        string nombre = (nuint)p == 0 ? "" : Marshal.PtrToStringUTF8((nint)p) ?? "";
        nombre = nombre.ToLowerInvariant(); //ToLowerInvariant: sin cambiar de idioma según el PC
        bool esPlayStation = nombre.Contains("playstation") || nombre.Contains("dualshock")
            || nombre.Contains("dualsense") || nombre.Contains("sony")
            || nombre.Contains("ps3") || nombre.Contains("ps4") || nombre.Contains("ps5")
            || nombre.Contains("wireless controller"); //"DualSense Wireless Controller" y demas
        return esPlayStation ? TipoControl.PlayStation : TipoControl.Xbox; //Si no es PS, se trata como un Xbox.
    }

    /// <summary>
    /// Reparte los mandos entre dos jugadores: con dos mandos, uno para cada uno;
    /// con uno, el primer jugador va con el teclado. Sin mandos, null.
    /// </summary>
    public static IMando[]? RepartirDuo()
    {
        var lista = Controles();
        // With more than two pads, only the first two are used.
        if (lista.Count >= 2) return [new MandoControl(lista[0]), new MandoControl(lista[1])];
        if (lista.Count == 1) return [new MandoTeclado(), new MandoControl(lista[0])];
        return null; // el 0: no hay duelo.
    }

    /// <summary>
    /// Reparte los mandos entre los jugadores humanos. Uno solo juega con teclado y
    /// mando a la vez; si faltan mandos, el primero va con el teclado, y si faltan
    /// mas, devuelve null.
    /// </summary>
    public static IMando[]? Repartir(int humanos)
    {
        // Zero or negative counts also get a single combined input.
        if (humanos <= 1) return [new MandoCombinado()];
        if (humanos == 2) return RepartirDuo();

        var lista = Controles();
        // Needs at least humanos - 1 pads. For example, 4 players with 3 pads get the keyboard
        // plus pads 0–2, and with 2 pads the result is null.
        if (lista.Count < humanos - 1) return null;

        var mandos = new IMando[humanos];
        if (lista.Count >= humanos)
        {
            for (int i = 0; i < humanos; i++) mandos[i] = new MandoControl(lista[i]);
        }
        else
        {
            mandos[0] = new MandoTeclado();
            // Player i takes pad i - 1 because player 0 has the keyboard.
            for (int i = 1; i < humanos; i++) mandos[i] = new MandoControl(lista[i - 1]);
        }
        return mandos;
    }

    public static bool PidenEditar()
    {
        // P on the keyboard or R3 on any connected pad.
        if (Raylib.IsKeyPressed(KeyboardKey.P)) return true;
        for (int i = 0; i < MaximoControles; i++)
        {
            if (Raylib.IsGamepadAvailable(i) && Raylib.IsGamepadButtonPressed(i, GamepadButton.RightThumb)) return true;
        }
        return false;
    }

    /// <summary>Escape o B/O en algun mando: volver.</summary>
    public static bool PidenVolver()
    {
        if (Raylib.IsKeyPressed(KeyboardKey.Escape)) return true;
        for (int i = 0; i < MaximoControles; i++)
        {
            if (Raylib.IsGamepadAvailable(i) && Raylib.IsGamepadButtonPressed(i, GamepadButton.RightFaceRight)) return true;
        }
        return false;
    }

    /// <summary>
    /// Que aviso dar segun los mandos conectados: ninguno, uno solo, o nada que decir.
    /// </summary>
    public static string QueFalta()
    {
        // Two or more pads give "", meaning there is nothing to warn about.
        int cuantos = Controles().Count;
        return cuantos switch
        {
            0 => "No hay ningun control conectado. Enchufa al menos uno.",
            1 => "Hay un solo control: el jugador 1 va con teclado y mouse.",
            _ => "",
        };
    }

    /// <summary>De que marca es el mando, o si se juega con el teclado.</summary>
    public enum TipoControl { Teclado, Xbox, PlayStation }
}
