/*
 * Runs one local player in seat 0 against a bot in seat 1. The bot's look is taken from the
 * player's with Aspectos.Contrario, and its name comes from NombresBot. Each Avanzar notes the
 * player's presses, then for every due fixed step applies them and steps the simulation with the
 * player's input and the bot's decision. Events are collected step by step.
 */
namespace Stab;

/// Un solo jugador local contra un bot.
public sealed class SesionLocal : ISesion
{
    private readonly Simulacion _sim = new();
    private readonly Reloj _reloj = new();
    private readonly Bot _bot = new(1);
    private readonly List<Evento> _eventos = new();
    private readonly int _mapa;
    private BotonesPendientes _botones;
    private readonly Aspecto _mio;
    private readonly Aspecto _suyo;

    public Simulacion Sim => _sim;
    public int Yo => 0;
    /// <summary>
    /// Only seat 1 is played by the machine.
    /// </summary>
    public bool AsientoEsMaquina(int asiento) => asiento == 1;
    public string? Codigo => null;
    public EstadoSesion Estado => EstadoSesion.Jugando;
    public string Mensaje => "";
    public string[] Nombres { get; }
    public IReadOnlyList<Evento> Eventos => _eventos;
    public bool EnPausa { get; private set; }

    public SesionLocal(Aspecto mio, string nombre, int mapa = 0)
    {
        _mio = mio; _suyo = Aspectos.Contrario(mio); _mapa = mapa;
        Nombres = new[] { nombre, NombresBot.Elegir(1, NombresBot.Semilla()) };
        _sim.Reiniciar(_mio, _suyo, _mapa);
    }

    public void Pausar(bool pausa) { EnPausa = pausa; _reloj.Reiniciar(); }

    public void Avanzar(float dt, EntradaJugador local0, EntradaJugador local1)
    {
        _eventos.Clear();
        if (EnPausa) return;
        // local1 is ignored, because seat 1 always belongs to the bot.
        _botones.Anotar(local0);
        int pasos = _reloj.Pendientes(dt);
        for (int i = 0; i < pasos; i++)
        {
            _botones.Aplicar(ref local0);
            // The bot decides once per fixed step, with the step length, from the simulation as it
            // stands before that step.
            _sim.Avanzar(local0, _bot.Pensar(_sim, Ajustes.PasoFijo));
            _eventos.AddRange(_sim.Eventos);
        }
    }

    /// <summary>
    /// A rematch reuses both looks and the map; the bot and the names stay.
    /// </summary>
    public void Revancha() { _sim.Reiniciar(_mio, _suyo, _mapa); _reloj.Reiniciar(); }
    public void Dispose() { }
}
