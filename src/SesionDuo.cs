/*
 * Runs a match on one machine with two controllers and no network. Each Avanzar clears the
 * previous frame's events and notes the presses from both inputs. It then runs as many fixed steps
 * as the clock says are due, feeding both inputs to the simulation and keeping its events after
 * every step. Pausing and Revancha both reset the clock.
 */
namespace Stab;

/// Dos mandos aquí mismo, sin red.
public sealed class SesionDuo : ISesion
{
    private readonly Simulacion _sim = new();
    private readonly Reloj _reloj = new();
    private readonly List<Evento> _eventos = new();
    private readonly Aspecto _a;
    private readonly Aspecto _b;
    private readonly int _mapa;
    private BotonesPendientes _botonesA;
    private BotonesPendientes _botonesB;

    public Simulacion Sim => _sim;
    public int Yo => 0;
    public int JugadoresLocales => 2;
    public string? Codigo => null;
    public EstadoSesion Estado => EstadoSesion.Jugando;
    public string Mensaje => "";
    public string[] Nombres { get; }
    public IReadOnlyList<Evento> Eventos => _eventos;
    public bool EnPausa { get; private set; }

    public SesionDuo(Aspecto a, Aspecto b, string nombreA, string nombreB, int mapa = 0)
    {
        _a = a; _b = b; _mapa = mapa;
        Nombres = new[] { nombreA, nombreB };
        _sim.Reiniciar(a, b, _mapa);
    }

    public void Pausar(bool pausa) { EnPausa = pausa; _reloj.Reiniciar(); }

    public void Avanzar(float dt, EntradaJugador local0, EntradaJugador local1)
    {
        _eventos.Clear();
        // While paused, no input is noted and Eventos stays empty.
        if (EnPausa) return;
        _botonesA.Anotar(local0);
        _botonesB.Anotar(local1);
        int pasos = _reloj.Pendientes(dt);
        for (int i = 0; i < pasos; i++)
        {
            // local0 and local1 are this method's copies passed by ref, so whatever Aplicar
            // changes carries into later steps of the same frame.
            _botonesA.Aplicar(ref local0);
            _botonesB.Aplicar(ref local1);
            _sim.Avanzar(local0, local1);
            // Events are appended after each step, so the frame's list covers all of its steps.
            _eventos.AddRange(_sim.Eventos);
        }
    }

    public void Revancha() { _sim.Reiniciar(_a, _b, _mapa); _reloj.Reiniciar(); }
    public void Dispose() { }
}
