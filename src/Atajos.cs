using Raylib_cs;

namespace Stab;

/// <summary>
/// Las siete acciones, y con que boton se aprietan. Hay dos huecos por accion: uno
/// principal y uno de repuesto, tanto en teclado y mouse como en el mando.
/// Se pueden reasignar y guardar con el juego.
/// </summary>
public static class Atajos
{
    /// <summary>
    /// Every array here is indexed by (int)Accion, so this must equal the number of actions. Todas
    /// lists seven.
    /// </summary>
    public const int Cuantas = 7;

    /// <summary>
    /// Each slot holds a Raylib key code, one of the Mouse* codes (1000 and up), or Nada.
    /// </summary>
    public static readonly int[] Tecla    = new int[Cuantas];
    public static readonly int[] TeclaAlt = new int[Cuantas];
    public static readonly BotonPad[] Pad   = new BotonPad[Cuantas];
    public static readonly BotonPad[] PadAlt = new BotonPad[Cuantas];

    /// <summary>Las acciones que tambien tienen boton en el mando.</summary>
    public static readonly Accion[] DelMando =
        { Accion.Lanzar, Accion.Esquivar, Accion.Bloquear };
    /// <summary>Todas, en el orden en que el jugador las encuentra en la imagen del mando.</summary>
    public static readonly Accion[] Todas =
        { Accion.Arriba, Accion.Abajo, Accion.Izquierda, Accion.Derecha, Accion.Lanzar, Accion.Esquivar, Accion.Bloquear };

    /// <summary>
    /// El nombre de cada accion tal como se muestra al reasignar.
    /// </summary>
    public static string Nombre(Accion a) => a switch
    {
        Accion.Arriba    => "CAMINAR ARRIBA",
        Accion.Abajo     => "CAMINAR ABAJO",
        Accion.Izquierda => "CAMINAR IZQUIERDA",
        Accion.Derecha   => "CAMINAR DERECHA",
        Accion.Lanzar    => "LANZAR EL CUCHILLO",
        Accion.Esquivar  => "DASH",
        _                => "PARRY",
    };

    /// <summary>
    /// Runs DeFabrica first, so every slot has a value before Cargar or any query reads it.
    /// </summary>
    static Atajos()
    {
        DeFabrica();
    }

    /// <summary>Los mandos tal y como salen nada mas comprar el juego.</summary>
    public static void DeFabrica()
    {
        Poner(Accion.Arriba,    KeyboardKey.W, KeyboardKey.Up);
        Poner(Accion.Abajo,     KeyboardKey.S, KeyboardKey.Down);
        Poner(Accion.Izquierda, KeyboardKey.A, KeyboardKey.Left);
        Poner(Accion.Derecha,   KeyboardKey.D, KeyboardKey.Right);

        // Lanzar has no spare keyboard key by default.
        Tecla   [(int)Accion.Lanzar]   = MouseIzquierdo;
        TeclaAlt[(int)Accion.Lanzar]   = Nada;
        Tecla   [(int)Accion.Esquivar] = (int)KeyboardKey.Space;
        TeclaAlt[(int)Accion.Esquivar] = (int)KeyboardKey.LeftControl;
        Tecla   [(int)Accion.Bloquear] = MouseDerecho;
        TeclaAlt[(int)Accion.Bloquear] = (int)KeyboardKey.LeftShift;

        Pad   [(int)Accion.Lanzar]   = BotonPad.RB;
        PadAlt[(int)Accion.Lanzar]   = BotonPad.X;
        Pad   [(int)Accion.Esquivar] = BotonPad.LB;
        PadAlt[(int)Accion.Esquivar] = BotonPad.A;
        Pad   [(int)Accion.Bloquear] = BotonPad.RT;
        PadAlt[(int)Accion.Bloquear] = BotonPad.R3;
        // This runs after the pad slots are filled, so the four walking actions always end up with
        // Ninguno in both pad slots.
        for (byte a = 0; a < Cuantas; a++)
        {
            // Lo que no es del mando se queda sin boton de pad.
            if (Array.IndexOf(DelMando, (Accion)a) < 0) { Pad[a] = BotonPad.Ninguno; PadAlt[a] = BotonPad.Ninguno; }
        }
    }

    private static void Poner(Accion a, KeyboardKey principal, KeyboardKey alterna)
    {
        Tecla[(int)a]    = (int)principal;
        TeclaAlt[(int)a] = (int)alterna;
    }

    /// <summary>Si la accion se esta manteniendo apretada.</summary>
    public static bool Sostenida(Accion a) =>
        Abajo(Tecla[(int)a]) || Abajo(TeclaAlt[(int)a]);

    /// <summary>
    /// True only on the frame the key or button goes down, not while it is held.
    /// </summary>
    public static bool Flanco(Accion a) =>
        Pulso(Tecla[(int)a]) || Pulso(TeclaAlt[(int)a]);

    private static bool Abajo(int codigo) => codigo switch
    {
        Nada            => false,
        MouseIzquierdo  => Raylib.IsMouseButtonDown(MouseButton.Left),
        MouseDerecho    => Raylib.IsMouseButtonDown(MouseButton.Right),
        MouseMedio      => Raylib.IsMouseButtonDown(MouseButton.Middle),
        _               => Raylib.IsKeyDown((KeyboardKey)codigo),
    };

    private static bool Pulso(int codigo) => codigo switch
    {
        Nada            => false,
        MouseIzquierdo  => Raylib.IsMouseButtonPressed(MouseButton.Left),
        MouseDerecho    => Raylib.IsMouseButtonPressed(MouseButton.Right),
        MouseMedio      => Raylib.IsMouseButtonPressed(MouseButton.Middle),
        _               => Raylib.IsKeyPressed((KeyboardKey)codigo),
    };

    /// <summary>
    /// LT/RT se tratan aparte: su flanco llega ya calculado desde fuera.
    /// </summary>
    public static bool FlancoPad(int indice, Accion a, bool flancoLT, bool flancoRT) =>
        AprietaPad(indice, Pad[(int)a], flancoLT, flancoRT) ||
        AprietaPad(indice, PadAlt[(int)a], flancoLT, flancoRT);

    /// <summary>
    /// LT and RT never go through IsGamepadButtonPressed here. They depend only on the flags passed
    /// in.
    /// </summary>
    private static bool AprietaPad(int indice, BotonPad b, bool flancoLT, bool flancoRT) => b switch
    {
        BotonPad.Ninguno => false,
        BotonPad.LT      => flancoLT,
        BotonPad.RT      => flancoRT,
        _                => Raylib.IsGamepadButtonPressed(indice, DeRaylib(b)),
    };

    /// <summary>
    /// Ninguno and any unlisted value map to the enum's value 0.
    /// </summary>
    public static GamepadButton DeRaylib(BotonPad b) => b switch
    {
        BotonPad.A      => GamepadButton.RightFaceDown,
        BotonPad.B      => GamepadButton.RightFaceRight,
        BotonPad.X      => GamepadButton.RightFaceLeft,
        BotonPad.Y      => GamepadButton.RightFaceUp,
        BotonPad.LB     => GamepadButton.LeftTrigger1,
        BotonPad.RB     => GamepadButton.RightTrigger1,
        BotonPad.LT     => GamepadButton.LeftTrigger2,
        BotonPad.RT     => GamepadButton.RightTrigger2,
        BotonPad.L3     => GamepadButton.LeftThumb,
        BotonPad.R3     => GamepadButton.RightThumb,
        BotonPad.Start  => GamepadButton.MiddleRight,
        BotonPad.Select => GamepadButton.MiddleLeft,
        _               => default,
    };

    /// <summary>
    /// El primer boton del teclado o del mouse que se aprieta estando escuchando.
    /// Escape devuelve -1: no se asigna nada.
    /// </summary>
    public static int EscucharTeclado()
    {
        // Escape is checked first, so it can never be bound. Mouse buttons win over keys pressed
        // on the same frame.
        if (Raylib.IsKeyPressed(KeyboardKey.Escape)) return -1;
        if (Raylib.IsMouseButtonPressed(MouseButton.Left)) return MouseIzquierdo;
        if (Raylib.IsMouseButtonPressed(MouseButton.Right)) return MouseDerecho;
        if (Raylib.IsMouseButtonPressed(MouseButton.Middle)) return MouseMedio;

        // 0 means no key came through this frame.
        int tecla = Raylib.GetKeyPressed();
        if (tecla == 0)
        {
            // Las modificadoras no las da GetKeyPressed: se miran por separado.
            foreach (var mod in new[] { KeyboardKey.LeftShift, KeyboardKey.RightShift, KeyboardKey.LeftControl,
                                        KeyboardKey.RightControl, KeyboardKey.LeftAlt, KeyboardKey.RightAlt })
            {
                if (Raylib.IsKeyPressed(mod)) return (int)mod;
            }
        }
        return tecla;
    }

    /// <summary>
    /// Cual de los botones del pad se ha apretado estando escuchando.
    /// </summary>
    public static BotonPad EscucharPad(int indice, bool flancoLT, bool flancoRT)
    {
        // LT and RT are absent from accesibles below, so only the flags passed in can report them.
        if (flancoLT) return BotonPad.LT;
        if (flancoRT) return BotonPad.RT;
        BotonPad[] accesibles =
        {
            BotonPad.A, BotonPad.B, BotonPad.X, BotonPad.Y,
            BotonPad.LB, BotonPad.RB, BotonPad.L3, BotonPad.R3,
            BotonPad.Start, BotonPad.Select,
        };
        foreach (var b in accesibles)
        {
            if (Raylib.IsGamepadButtonPressed(indice, DeRaylib(b))) return b;
        }
        return BotonPad.Ninguno;
    }

    /// <summary>
    /// Guarda la tecla o el boton en el hueco que toca y se lo quita a cualquier otro
    /// hueco que lo tuviera: un mismo boton no puede servir para dos acciones.
    /// </summary>
    public static void Asignar(Accion a, bool alterna, int codigo)
    {
        // Clears the code from every slot, including the other slot of the same action, so one
        // code never serves two slots.
        for (byte o = 0; o < Cuantas; o++)
        {
            if (Tecla[o] == codigo) Tecla[o] = Nada;
            if (TeclaAlt[o] == codigo) TeclaAlt[o] = Nada;
        }
        (alterna ? TeclaAlt : Tecla)[(int)a] = codigo;
    }

    /// <summary>
    /// Same rule as Asignar. Assigning Ninguno only leaves more slots empty.
    /// </summary>
    public static void AsignarPad(Accion a, bool alterna, BotonPad boton)
    {
        for (byte o = 0; o < Cuantas; o++)
        {
            if (Pad[o] == boton) Pad[o] = BotonPad.Ninguno;
            if (PadAlt[o] == boton) PadAlt[o] = BotonPad.Ninguno;
        }
        (alterna ? PadAlt : Pad)[(int)a] = boton;
    }

    /// <summary>
    /// Como se llama, en pantalla, lo que tenga asignado un hueco.
    /// </summary>
    public static string NombreTecla(int codigo)
    {
        // The mouse codes sit above every keyboard code, so they are handled first. An unknown
        // code of 1000 or more shows as "#code".
        if (codigo >= MouseIzquierdo) return codigo switch
        {
            MouseIzquierdo => "CLIC IZQ",
            MouseDerecho   => "CLIC DER",
            MouseMedio     => "CLIC RUEDA",
            _              => $"#{codigo}",
        };

        // In this range the code is the character itself, for example 87 gives "W".
        if (codigo >= 32 && codigo <= 126)
        {
            return codigo == 32 ? "ESPACIO" : ((char)codigo).ToString().ToUpperInvariant();
        }

        return codigo switch
        {
            0      => "-",
            257    => "ENTER",
            258    => "TAB",
            259    => "BORRAR",
            262    => "DERECHA",
            263    => "IZQUIERDA",
            264    => "ABAJO",
            265    => "ARRIBA",
            320    => "TEC 0",
            321    => "TEC 1",
            322    => "TEC 2",
            323    => "TEC 3",
            324    => "TEC 4",
            325    => "TEC 5",
            326    => "TEC 6",
            327    => "TEC 7",
            328    => "TEC 8",
            329    => "TEC 9",
            333    => "TEC -",
            334    => "TEC +",
            335    => "TEC ENTER",
            340    => "SHIFT IZQ",
            344    => "SHIFT DER",
            341    => "CTRL IZQ",
            345    => "CTRL DER",
            342    => "ALT IZQ",
            346    => "ALT DER",
            _ => $"#{codigo}",
        };
    }

    /// <summary>
    /// Los botones del mando como los llama cada marca: A/B/X/Y, o los propios de PlayStation.
    /// </summary>
    public static string NombrePad(BotonPad b, Dispositivos.TipoControl tipo)
    {
        // Teclado and Xbox both use the Xbox names.
        bool ps = tipo == Stab.Dispositivos.TipoControl.PlayStation;
        return b switch
        {
            BotonPad.Ninguno => "-",
            BotonPad.A       => ps ? "X" : "A",
            BotonPad.B       => ps ? "O" : "B",
            BotonPad.X       => ps ? "[]" : "X",
            BotonPad.Y       => ps ? "/\\" : "Y",
            BotonPad.LB      => ps ? "L1" : "LB",
            BotonPad.RB      => ps ? "R1" : "RB",
            BotonPad.LT      => ps ? "L2" : "LT",
            BotonPad.RT      => ps ? "R2" : "RT",
            BotonPad.L3      => "L3",
            BotonPad.R3      => "R3",
            BotonPad.Start   => ps ? "OPTIONS" : "START",
            _                => ps ? "SHARE" : "SELECT",
        };
    }

    /// <summary>Lo necesario para guardarlo: los dos huecos de cada mando, tal cual.</summary>
    public static int[] AGuardar()
    {
        // Four blocks of seven: 0–6 Tecla, 7–13 TeclaAlt, 14–20 Pad, 21–27 PadAlt. Cargar reads
        // the same offsets, so change both together along with Version.
        var v = new int[Cuantas * 4];
        for (byte a = 0; a < Cuantas; a++)
        {
            v[a]               = Tecla[a];
            v[Cuantas + a]     = TeclaAlt[a];
            v[Cuantas * 2 + a] = (int)Pad[a];
            v[Cuantas * 3 + a] = (int)PadAlt[a];
        }
        return v;
    }

    /// <summary>Los botones del mouse van por encima de cualquier tecla de Raylib.</summary>
    public const int MouseIzquierdo = 1000;
    public const int MouseDerecho = 1001;
    public const int MouseMedio = 1002;
    /// <summary>
    /// NombreTecla shows 0 as "-".
    /// </summary>
    public const int Nada = 0; // 0 = NONE (unbound)

    /// <summary>Version del formato en que se guardan los mandos.</summary>
    public const int Version = 2;

    /// <summary>Recupera lo guardado; si no es de esta version, se quedan los de fabrica.</summary>
    public static void Cargar(int[]? v, int version)
    {
        // On a mismatch nothing is touched, so whatever the arrays already hold stays.
        if (version != Version) return;
        if (v is null || v.Length != Cuantas * 4) return; // otra version: se queda lo de fabrica

        for (byte a = 0; a < Cuantas; a++)
        {
            Tecla[a]    = v[a];
            TeclaAlt[a] = v[Cuantas + a];
            // Stored pad numbers are clamped into 0–12, and keyboard codes are taken as they are.
            Pad[a]      = (BotonPad)Math.Clamp(v[Cuantas * 2 + a], 0, 12);
            PadAlt[a]   = (BotonPad)Math.Clamp(v[Cuantas * 3 + a], 0, 12);
        }
    }
}
