/*
 * The contract every game session implements. The caller runs it by calling Avanzar each frame
 * with the local inputs, then reads Sim, Eventos, Nombres and the status members. Most members
 * have default bodies that describe an offline session with one local player, no lobby and no
 * pause limits. An implementation overrides only what its mode needs. The span overload of Avanzar
 * forwards to the two-input overload.
 */
namespace Stab;

public interface ISesion : IDisposable
{
    Simulacion Sim { get; }
    int Yo { get; }
    string[] Nombres { get; }
    string? Codigo { get; }
    EstadoSesion Estado { get; }
    string Mensaje { get; }
    IReadOnlyList<Evento> Eventos { get; }

    void Avanzar(float dt, EntradaJugador local0, EntradaJugador local1);
    void Revancha();

    /// Cuántos mandos pide.
    int JugadoresLocales => 1;
    /// <summary>
    /// Maps the span onto the two-input overload. An empty span sends default for both seats, and a
    /// span of three or more drops everything past index 1.
    /// </summary>
    void Avanzar(float dt, ReadOnlySpan<EntradaJugador> locales)
        => Avanzar(dt, locales.Length > 0 ? locales[0] : default, locales.Length > 1 ? locales[1] : default);
    string[] IdsCuenta => Array.Empty<string>();
    float SinSenal => 0f;
    int Ping => 0;
    bool EnPausa => false;
    void Pausar(bool pausa) { }
    bool SePuedePausar => true;

    bool EnLobby => Estado == EstadoSesion.EnSala;
    void VolverALaSala() { }

    bool HaySalaDeEspera => false;
    int AsientoEsperado => -1;

    int SegundosParaVolver => 0;

    bool SalaPublica => true;
    bool ConBots => false;
    bool AsientoEsMaquina(int asiento) => false;

    int Cupo => 2;
    bool RivalPresente => false;

    bool SoyAnfitrion => false;

    bool AsientoEsBot(int i) => true;
    void AlternarBotAsiento(int i) { }
    /// <summary>
    /// By default, seat 0 and the local seat count as occupied. With Yo at 0, that is seat 0 alone.
    /// </summary>
    bool AsientoOcupado(int i) => i == 0 || i == Yo;
    bool AsientoListo(int i) => false;

    /// <summary>
    /// A seat outside the player array gets color 0, skin 0 and hat -1 instead of throwing.
    /// </summary>
    Aspecto AspectoDeAsiento(int i)
        => i >= 0 && i < Sim.Jugadores.Length ? new Aspecto(Sim.Jugadores[i].Color, Sim.Jugadores[i].Skin, Sim.Jugadores[i].Sombrero) : new Aspecto(0, 0, -1);
    bool RivalListo => false;
    bool EstoyListo => false;

    void CambiarListo() { }
    void Arrancar() { }

    void AvisarListo() { }
    bool LaRondaLaDecideOtro => false;
    int QuierenRevancha => 0;
    int JugadoresEnLaSala => 0;
    bool RevanchaImposible => false;
    void ReiniciarListos() { }
    bool RemotoListo => true;
}
