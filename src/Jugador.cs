using System.Numerics;

namespace Stab;

/// <summary>
/// Lo que uno lleva encima en pleno juego: posición, vida, estados, lo gastado y el aspecto. Los
/// tiempos van en segundos.
/// </summary>
public struct DatosJugador
{
    public Vector2 Pos;
    public Vector2 Empuje;
    public float Mira;

    public int Vidas;
    /// <summary>Cuántas vidas dan; 0 = tres.</summary>
    public byte VidasMax;
    public byte MuertesAntes;
    /// <summary>De qué equipo es.</summary>
    public byte Equipo;
    public bool Fuera;
    /// <summary>Cuenta atrás hasta la próxima aparición.</summary>
    public float Reaparicion;

    public float Paralisis;
    public float ParalisisProxima;
    public int Puntos;
    public int Combo;
    public int ComboMax;
    public int Goles;
    /// <summary>Toques a la bola en futbol.</summary>
    public int Toques;
    public int Puesto;

    /// <summary>Justo tras reaparecer: intocable un ratito.</summary>
    public float Inmunidad;
    /// <summary>Lo que queda del esquive, en segundos.</summary>
    public float EsquiveRestante;
    public float EsquiveEnfriamiento;
    public Vector2 EsquiveDir;
    public float BloqueoRestante;
    public float BloqueoEnfriamiento;
    /// <summary>El cuchillo que lleva encima, por índice; negativo si va desarmado.</summary>
    public int Cuchillo;
    public int Color;
    public int Skin;
    public int Sombrero;
    /// <summary>Lo que le queda de escudo, en segundos.</summary>
    public float EscudoRestante;
    public Poder PoderTipo;
    public float PoderRestante;
    /// <summary>Usos que le quedan al poder.</summary>
    public byte PoderCargas;
    public float LentoRestante;

    /// <summary>
    /// 0 means never set, so the default struct gives three lives.
    /// </summary>
    public readonly int VidasTope => VidasMax <= 0 ? Ajustes.VidasIniciales : VidasMax;
    /// <summary>
    /// Timed powers count while time remains and charge-based ones while charges remain; either
    /// keeps the power active.
    /// </summary>
    public readonly bool Tiene(Poder p) => PoderTipo == p && (PoderRestante > 0f || PoderCargas > 0);
    /// <summary>El tamaño que lleva: con Pequenin baja a 0.6 y vuelve a 1 al acabarse el poder.</summary>
    public readonly float Porte
    {
        get
        {
            if (!Tiene(Poder.Pequenin)) return 1f;
            // Fades over the last 0.45 s of the power, going from 0.6 scale back up to 1.
            float queda = Ajustes.SeVa(PoderRestante, Ajustes.PequeninCrece);
            return Ajustes.PequeninEscala + (1f - Ajustes.PequeninEscala) * (1f - queda);
        }
    }

    /// <summary>Pequenin a punto de acabarse: vuelve a crecer.</summary>
    public readonly bool Creciendo => Tiene(Poder.Pequenin) && PoderRestante <= Ajustes.PequeninAvisa;
    public readonly bool Armado => Cuchillo >= 0;
    /// <summary>
    /// Blocking also needs a knife in hand and the player to be in play; time alone is not enough.
    /// </summary>
    public readonly bool Bloqueando => BloqueoRestante > 0f && Cuchillo >= 0 && !Fuera;
    public readonly bool Escudo => EscudoRestante > 0f;
}

/// <summary>
/// Un cuchillo: su estado, por dónde va y quién lo lanzó.
/// </summary>
public struct DatosCuchillo
{
    public EstadoCuchillo Estado;
    public Vector2 Pos;
    public Vector2 Vel;
    public float Angulo;
    /// <summary>Velocidad de giro.</summary>
    public float Giro;
    public float Recorrido;
    public float DemoraRecoger;

    /// <summary>Quién lo lanzó por última vez.</summary>
    public int Lanzador;
    /// <summary>El dibujito del cuchillo.</summary>
    public int Skin;
    public bool Grande;
    public bool Volviendo;

    /// <summary>El Espadon: cuánto le queda de achicarse en segundos.</summary>
    public float Encogiendo;
    public bool Ardiendo;

    /// <summary>
    /// A knife stuck in a wall also counts as on the ground.
    /// </summary>
    public readonly bool EnElPiso => Estado == EstadoCuchillo.EnSuelo || Estado == EstadoCuchillo.Clavado;
}

/// <summary>
/// Lo que la simulación cuenta por fuera: sonidos, destellos y sacudidas, anotados para que
/// todos los vean igual.
/// </summary>
public readonly struct Evento
{
    public readonly TipoEvento Tipo;
    public readonly Vector2 Pos;
    /// <summary>A quién se refiere el evento.</summary>
    public readonly int Quien;
    /// <summary>Dirección del efecto.</summary>
    public readonly float Angulo;

    public Evento(TipoEvento tipo, Vector2 pos, int quien, float angulo = 0f)
        { Tipo = tipo; Pos = pos; Quien = quien; Angulo = angulo; }
}
