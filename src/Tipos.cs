/*
 * Declares the shared game vocabulary: byte-backed enums for actions, pad buttons, difficulty,
 * knife and shield states, prop families, match phase, game modes, powers and event kinds, plus
 * small data structs for the ball and props, a target record and the interface every input source
 * implements.
 */
using System.Numerics;
using Raylib_cs;

namespace Stab;

public enum Accion : byte
{
    Arriba,
    Abajo,
    Izquierda,
    Derecha,
    Lanzar,
    Esquivar,
    Bloquear,
}

/// <summary>
/// Los botones del mando que se pueden asignar. Se guardan por numero (0 a 12), asi que el orden
/// no se toca.
/// </summary>
public enum BotonPad : byte
{
    /// <summary>
    /// Ninguno is 0, the enum's default value, so an unset button reads as Ninguno; Select lands on
    /// 12, the top of the stored range.
    /// </summary>
    Ninguno,
    A,
    B,
    X,
    Y,
    LB,
    RB,
    LT,
    RT,
    L3,
    R3,
    Start,
    Select,
}

public enum Dificultad : byte
{
    Practica,
    Facil,
    Normal,
    Dificil,
    Insano,
}

public enum EstadoCuchillo : byte
{
    EnMano,
    Volando,
    Clavado,
    EnSuelo,
}

public enum EstadoEscudo : byte
{
    Esperando,
    Avisando,
    Subiendo,
    Encerrado,
    Libre,
}

public enum FamiliaProp : byte
{
    Cajas,
    Metal,
    Plantas,
}

public enum FasePartida : byte
{
    /// <summary>
    /// CuentaRegresiva is 0, so a freshly defaulted FasePartida starts at the countdown.
    /// </summary>
    CuentaRegresiva,
    Jugando,
    Terminada,
    EntreRondas,
}

public enum ModoDeJuego : byte
{
    Clasico,
    Supervivencia,
    Equipos,
    EquiposTrio,
    Futbol,
    Rondas,
}

public enum ModoProp : byte
{
    Cualquiera,
    Familia,
    Fijo,
}

public enum Poder : byte
{
    Escudo,
    Espadon,
    Agilidad,
    Devolver,
    Pequenin,
    DashExtra,
    DanoExtra,
    TiempoExtra,
    Lentin,
    /// <summary>
    /// Ninguno sits last, at 9, not at 0, so a default Poder value is Escudo.
    /// </summary>
    Ninguno,
}

public enum TipoEvento : byte
{
    Lanza,
    Clava,
    Cae,
    Recoge,
    Golpe,
    Esquiva,
    Chispas,
    EscudoSale,
    CupulaRota,
    Escudo,
    EscudoRoto,
    Fin,
    Paraliza,
    PelotaGolpe,
    Gol,
    FinRonda,
    Reaparece,
    Eliminado,
    PropRoto,
    Relevo,
    Bloquea,
    Rebote,
    Robo,
    UltimaRonda,
    ClavaEspadon,
    TiempoExtra,
    Apunala,
    EsquivaCuchillo,
    ChoqueAereo,
}

public struct DatosPelota
{
    public Vector2 Pos;
    public Vector2 Vel;
    /// <summary>
    /// A signed byte, unlike the other byte-sized fields here, so it can hold negative values.
    /// </summary>
    public sbyte Duenio;
    public float Pateada;
}

public struct DatosProp
{
    public Vector2 Pos;
    public FamiliaProp Familia;
    public byte Sprite;
    public bool Roto;
}

public struct RanuraProp
{
    public Vector2 Pos;
    public ModoProp Modo;
    public FamiliaProp Familia;
    public byte Sprite;
}

/// <summary>Un rival al que se puede apuntar: su asiento y donde esta.</summary>
public readonly record struct Blanco(int Quien, Vector2 Pos);

/// <summary>Una fuente de entrada para un asiento: teclado, mando o bot.</summary>
public interface IMando
{
    string Nombre { get; }
    bool Conectado { get; }
    bool ConControl { get; }
    /// <summary>
    /// Receives the seat's own position, the camera and the targetable rivals, so any aiming can be
    /// worked out against world positions before Tomar returns the input.
    /// </summary>
    void Muestrear(Vector2 miPos, Camera2D camara, Blanco[] rivales);
    EntradaJugador Tomar();
}
