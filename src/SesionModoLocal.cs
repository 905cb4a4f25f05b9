/*
 * Runs every mode on one screen. Human seats come first, up to four, and bots fill the remaining
 * seats. The constructor fixes the seat count, looks, names, bot difficulties and life totals, and
 * starts the simulation. Avanzar keeps each human's latest input and presses. For every due fixed
 * step it builds one input per player (humans, then an optional pilot on seat 0, then bots) and
 * steps the simulation. Revancha restarts with the stored settings.
 */
namespace Stab;

/// Todos los demás modos, todos los mapas y hasta ocho en la misma pantalla.
public sealed partial class SesionModoLocal : ISesion
{
    private readonly Simulacion _sim = new();
    private readonly Reloj _reloj = new();
    private readonly List<Evento> _eventos = new();
    private readonly Bot[] _bots;
    private readonly Bot? _piloto;
    private readonly int[] _vidasMax;
    private readonly int _semillaNombres = NombresBot.Semilla();
    private readonly Aspecto[] _aspectos;
    private readonly byte[]? _equiposElegidos;
    private readonly int[]? _coloresEquipo;
    private readonly ModoDeJuego _modoJuego;
    private readonly int _mapa;
    private readonly int _humanos;
    private readonly BotonesPendientes[] _botones;
    private readonly EntradaJugador[] _ultimas;

    public Simulacion Sim => _sim;
    public int Yo => 0;
    public int JugadoresLocales => _humanos;

    /// <summary>
    /// Applies only to the bots that exist at the moment of setting; a bot created later by
    /// CambiarBot takes its own flags.
    /// </summary>
    public bool Sparring
    {
        set { foreach (var bot in _bots) if (bot != null) bot.Sparring = value; }
    }

    public bool AlMuro
    {
        set { foreach (var bot in _bots) if (bot != null) bot.AlMuro = value; }
    }

    public void CambiarBot(int asiento, Dificultad dificultad, bool sparring = false, bool alMuro = false, bool torreta = false, bool estatua = false)
    {
        // Bot seats follow the humans, so with 2 humans seat 3 is _bots[1]. Human seats and seats
        // past the end are ignored.
        int i = asiento - _humanos;
        if (i < 0 || i >= _bots.Length) return;
        _bots[i] = new Bot(asiento) { Dificultad = dificultad, Sparring = sparring, AlMuro = alMuro, Torreta = torreta, Estatua = estatua };
        // The new life total goes into the running simulation at once and is kept in _vidasMax, so
        // Revancha uses it too.
        _vidasMax[asiento] = Dificultades.Vidas(dificultad, _modoJuego);
        if (asiento < _sim.Jugadores.Length) { _sim.Jugadores[asiento].VidasMax = (byte)_vidasMax[asiento]; _sim.Jugadores[asiento].Vidas = (byte)_vidasMax[asiento]; }
    }

    public bool SoloBots => _piloto != null;
    /// <summary>
    /// With a pilot, every seat counts as machine-played.
    /// </summary>
    public bool AsientoEsMaquina(int asiento) => _piloto != null || asiento >= _humanos;
    public string? Codigo => null;
    public EstadoSesion Estado => EstadoSesion.Jugando;
    public string Mensaje => "";
    public string[] Nombres { get; }
    public IReadOnlyList<Evento> Eventos => _eventos;
    public bool EnPausa { get; private set; }

    public SesionModoLocal(Aspecto[] pintas, string[] nombresHumanos, ModoDeJuego modoJuego, int mapa,
        int bots = -1, int cupoElegido = 0, byte[]? equipos = null, int[]? coloresEquipo = null, Aspecto[]? pintasBots = null, Dificultad[]? dificultadesBots = null, Dificultad? piloto = null, bool sinFin = false)
    {
        _sim.SinFin = sinFin; _modoJuego = modoJuego; _mapa = mapa; _equiposElegidos = equipos; _coloresEquipo = coloresEquipo;

        int cupo = ModosDeJuego.Cupo(modoJuego);
        // A chosen cap of 2 or more lowers the mode's cap to an even number. A choice of 7 gives
        // 6, if the mode allows that many.
        if (cupoElegido >= 2) cupo = Math.Min(cupo, cupoElegido - cupoElegido % 2);
        // The human count is the number of looks given, at least 1 and at most 4 or the cap.
        _humanos = Math.Clamp(pintas.Length, 1, Math.Min(4, cupo));
        // A bots value of -1 fills every seat. Otherwise the count is humans plus bots within the
        // cap: a cap of 8, 3 humans and 2 bots gives 5.
        int total = bots < 0 ? cupo : Math.Min(cupo, _humanos + Math.Max(0, bots));
        // The match never has fewer than two players or fewer seats than humans.
        total = Math.Max(total, Math.Max(2, _humanos));

        _aspectos = new Aspecto[total];
        Nombres = new string[total];
        for (int i = 0; i < total; i++)
        {
            // Bots without a given look derive one from the first human's look, offset by seat:
            // seat 2 uses color+2 and skin+2, wrapped, with no hat.
            _aspectos[i] = i < _humanos
                ? pintas[i]
                : pintasBots != null && i - _humanos < pintasBots.Length
                    ? pintasBots[i - _humanos]
                    : new Aspecto((pintas[0].Color + i) % Paleta.Personajes.Length, (pintas[0].Skin + i) % Paleta.Cuchillos.Length, -1);
            // With a pilot, every name is a bot name. Otherwise each human's name is cleaned,
            // falling back to the translated label plus the seat number from 1.
            Nombres[i] = piloto is not null || i >= _humanos ? NombresBot.Elegir(i, _semillaNombres) : Aspectos.LimpiarNombre(i < nombresHumanos.Length ? nombresHumanos[i] : null, Idioma.T("JUGADOR") + " " + (i + 1));
        }

        _bots = new Bot[total - _humanos];
        _vidasMax = new int[total];
        for (int i = 0; i < _bots.Length; i++)
        {
            Dificultad nivel = dificultadesBots != null && i < dificultadesBots.Length ? dificultadesBots[i] : Dificultad.Normal;
            // Bot i plays seat i + _humanos, with Normal difficulty unless one is given.
            _bots[i] = new Bot(i + _humanos) { Dificultad = nivel };
            _vidasMax[i + _humanos] = Dificultades.Vidas(nivel, modoJuego);
        }
        // A pilot difficulty puts a bot on seat 0 and sets that seat's lives, while seat 0 still
        // counts toward _humanos for input handling.
        if (piloto is Dificultad elegida) { _piloto = new Bot(0, 1) { Dificultad = elegida }; _vidasMax[0] = Dificultades.Vidas(elegida, modoJuego); }
        _botones = new BotonesPendientes[_humanos];
        _ultimas = new EntradaJugador[_humanos];
        _sim.Reiniciar(_aspectos, _mapa, _modoJuego, _equiposElegidos, _coloresEquipo, _vidasMax);
    }

    public void Pausar(bool pausa) { EnPausa = pausa; _reloj.Reiniciar(); }

    public void Avanzar(float dt, EntradaJugador local0, EntradaJugador local1)
    {
        // The two-input overload carries only as many inputs as there are humans, up to two.
        Span<EntradaJugador> locales = stackalloc EntradaJugador[Math.Min(2, _humanos)];
        if (locales.Length > 0) locales[0] = local0;
        if (locales.Length > 1) locales[1] = local1;
        Avanzar(dt, (ReadOnlySpan<EntradaJugador>)locales);
    }

    /// <summary>
    /// Un cuadro con las entradas de los que juegan aquí: cada paso fijo usa la última entrada de
    /// cada uno, con los botones que se apretaron entre medio, y los bots piensan lo suyo.
    /// </summary>
    public void Avanzar(float dt, ReadOnlySpan<EntradaJugador> locales)
    {
        _eventos.Clear();
        if (EnPausa) return;
        for (int i = 0; i < _humanos; i++)
        {
            // A seat with no input this frame stands still rather than keep walking.
            _ultimas[i] = i < locales.Length ? locales[i] : EntradaJugador.Nada;
            _botones[i].Anotar(_ultimas[i]);
        }
        int pasos = _reloj.Pendientes(dt);
        // One input per simulated player. Humans fill the low seats and bots fill the rest.
        Span<EntradaJugador> entradas = stackalloc EntradaJugador[_sim.Jugadores.Length];
        for (int p = 0; p < pasos; p++)
        {
            for (int i = 0; i < _humanos && i < entradas.Length; i++)
            {
                entradas[i] = _ultimas[i];
                // Each step starts from the frame's last input, with the noted presses applied by
                // ref on that entry.
                _botones[i].Aplicar(ref entradas[i]);
            }
            // Con el piloto, el asiento 0 también lo juega un bot.
            if (_piloto != null) entradas[0] = _piloto.Pensar(_sim, Ajustes.PasoFijo);
            // Each bot's seat is checked against the simulation's player count before its decision
            // is written.
            for (int i = 0; i < _bots.Length && i + _humanos < entradas.Length; i++)
                entradas[i + _humanos] = _bots[i].Pensar(_sim, Ajustes.PasoFijo);
            _sim.Avanzar(entradas);
            _eventos.AddRange(_sim.Eventos);
        }
    }

    /// <summary>
    /// Reuses the stored looks, teams, colors and life totals, so lives changed with CambiarBot
    /// carry into the rematch.
    /// </summary>
    public void Revancha() { _sim.Reiniciar(_aspectos, _mapa, _modoJuego, _equiposElegidos, _coloresEquipo, _vidasMax); _reloj.Reiniciar(); }
    public void Dispose() { }
}
