using System.Net;
using System.Net.Sockets;
using Stab;
using Xunit;

namespace Stab.Tests;

/// Network play on 127.0.0.1: a host and its guests in one process, and a dedicated room as the master
/// server runs it, with the stand-ins of the "Red local" collection for STUN and the room directory.
[Collection("Red local")]
public sealed class RedTests(RedLocal red)
{
    private const float Dt = 1f / 60f;

    private static int PuertoLibre()
    {
        using var s = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.Client.LocalEndPoint!).Port;
    }

    /// A host of a two-player Classic room with the code TEST2, and a guest that goes straight to it.
    private static SesionAnfitrion Anfitrion(int puerto) => new(new Aspecto(1, 1, -1), "Hosty", "TEST2",
        "http://127.0.0.1:1/sala.php", 0, ModoDeJuego.Clasico, null, true, true, 0, false, puerto, "");
    private static SesionInvitado Invitado(int puerto, string codigo = "TEST2") =>
        new(codigo, new Aspecto(3, 2, 0), "Guesty", new IPEndPoint(IPAddress.Loopback, puerto), null, false);

    /// A step (1/60 s) of each session, then a pause of that many ms (0: none).
    internal static Action Pasos(int pausa, params ISesion[] sesiones) => () =>
    {
        foreach (var s in sesiones) s.Avanzar(Dt, default, default);
        if (pausa > 0) Thread.Sleep(pausa);
    };

    /// Runs every session a step (1/60 s) until the condition holds; false after that many real seconds.
    internal static bool Hasta(Func<bool> listo, float segundos, Action paso)
    {
        var reloj = System.Diagnostics.Stopwatch.StartNew();
        while (reloj.Elapsed.TotalSeconds < segundos)
        {
            if (listo()) return true;
            paso();
            Thread.Sleep(1);
        }
        return listo();
    }

    [Fact]
    public void UnInvitadoEntraJuegaYLoQueMandaVuelveEnLaFoto()
    {
        int puerto = PuertoLibre();
        using var host = Anfitrion(puerto);
        using var inv = Invitado(puerto);
        var entrada = default(EntradaJugador);
        void Paso() { host.Avanzar(Dt, default, default); inv.Avanzar(Dt, entrada, default); }

        // joins and the roster reaches it
        Assert.True(Hasta(() => inv.AsientoOcupado(0) && inv.AsientoOcupado(1), 5f, Paso));
        Assert.Equal(EstadoSesion.EnSala, inv.Estado);
        Assert.Equal(1, inv.Yo);
        Assert.Equal("TEST2", inv.Codigo);
        Assert.Equal(host.Nombres[0], inv.Nombres[0]);
        Assert.Equal("GUESTY", host.Nombres[1].ToUpperInvariant());

        host.Arrancar();
        Assert.True(Hasta(() => inv.Estado == EstadoSesion.Jugando && host.Sim.Fase == FasePartida.Jugando, 10f, Paso));

        // the guest's input moves its player on the host, and the snapshot brings it back
        float antes = host.Sim.Jugadores[1].Pos.X;
        entrada = new EntradaJugador { EjeX = antes < host.Sim.Mapa.Centro.X ? 1f : -1f };
        for (int i = 0; i < 40; i++) Paso();
        entrada = default;
        Assert.True(Hasta(() => MathF.Abs(host.Sim.Jugadores[1].Pos.X - antes) > 20f, 2f, Paso));
        Assert.True(Hasta(() => inv.Sim.Jugadores[1].Pos == host.Sim.Jugadores[1].Pos, 2f, Pasos(1, inv)));

        // the guest's pause stops the whole match, on both ends
        inv.Pausar(true);
        Assert.True(Hasta(() => host.EnPausa && inv.EnPausa, 2f, Paso));
        int tick = host.Sim.Tick;
        for (int i = 0; i < 30; i++) Paso();
        Assert.Equal(tick, host.Sim.Tick);
        inv.Pausar(false);
        Assert.True(Hasta(() => !inv.EnPausa && host.Sim.Tick > tick, 2f, Paso));
    }

    [Fact]
    public void UnaRondaGanadaDelClasicoNoLeLlegaAlInvitadoComoGol()
    {
        int puerto = PuertoLibre();
        using var host = Anfitrion(puerto);
        using var inv = Invitado(puerto);
        var eventos = new List<TipoEvento>();
        void Paso() { host.Avanzar(Dt, default, default); inv.Avanzar(Dt, default, default); eventos.AddRange(inv.Eventos.Select(e => e.Tipo)); }
        Assert.True(Hasta(() => inv.AsientoOcupado(1), 5f, Paso));
        host.Arrancar();
        Assert.True(Hasta(() => inv.Estado == EstadoSesion.Jugando, 10f, Paso));
        // in two-player Classic the host's Goles counts the rounds each one won
        host.Sim.Goles[0]++;
        Assert.True(Hasta(() => inv.Sim.Goles[0] == 1, 2f, Paso));
        Assert.DoesNotContain(TipoEvento.Gol, eventos);
    }

    [Fact]
    public void SiSeVaElUltimoRivalVivoGanaElAnfitrionYNoUnEliminado()
    {
        int puerto = PuertoLibre();
        using var host = new SesionAnfitrion(new Aspecto(1, 1, -1), "Hosty", "TEST4", "http://127.0.0.1:1/sala.php", 0,
            ModoDeJuego.Supervivencia, null, true, true, 4, false, puerto, "");
        using var a = Invitado(puerto, "TEST4");
        var b = Invitado(puerto, "TEST4");
        Assert.True(Hasta(() => a.AsientoOcupado(b.Yo) && b.AsientoOcupado(a.Yo) && b.Yo > 0, 5f, Pasos(0, host, a, b)));
        host.Arrancar();
        Assert.True(Hasta(() => a.Estado == EstadoSesion.Jugando && b.Estado == EstadoSesion.Jugando, 10f, Pasos(0, host, a, b)));

        // Ana is out but still connected; Bob, the last rival alive, leaves
        host.Sim.Jugadores[a.Yo].Fuera = true;
        b.Dispose();
        Assert.True(Hasta(() => host.Sim.Fase == FasePartida.Terminada, 3f, Pasos(0, host, a)));
        Assert.Equal(0, host.Sim.Ganador);
    }

    [Fact]
    public async Task AlEmpezarLaPartidaCadaLadoAnotaAlOtroConCuentaEntreLosRecientes()
    {
        Assert.Equal("", await CuentaLocal.Crear($"{Guid.NewGuid():N}@prueba.example", "clave1", "ANA", "TESTTEST"));
        PerfilLocal.Cargar();
        int puerto = PuertoLibre();
        using var host = Anfitrion(puerto);
        using var inv = Invitado(puerto);
        Assert.True(Hasta(() => inv.AsientoOcupado(1), 5f, Pasos(0, host, inv)));
        // what the lobby does as the match starts, on each end: the other seat with its account,
        // once (both ends sign in with the one account of this process)
        PerfilLocal.AnotarRecientes(host);
        Assert.Equal(new PerfilLocal.Reciente(CuentaLocal.Id, host.Nombres[1]), Assert.Single(PerfilLocal.Recientes));
        PerfilLocal.AnotarRecientes(inv);
        PerfilLocal.AnotarRecientes(inv);
        Assert.Equal(new PerfilLocal.Reciente(CuentaLocal.Id, host.Nombres[0]), Assert.Single(PerfilLocal.Recientes));
    }

    [Fact]
    public void UnInvitadoConOtroCodigoNoEntraYSeCansaDeEsperar()
    {
        int puerto = PuertoLibre();
        using var host = Anfitrion(puerto);
        using var inv = Invitado(puerto, "ZZZZZ");
        Assert.True(Hasta(() => inv.Estado == EstadoSesion.Cortada, 5f, Pasos(0, host, inv)));
        Assert.Equal("No encontre esa sala", inv.Mensaje);
        Assert.Null(inv.Codigo);
        Assert.Equal(0, host.Presentes);
    }

    [Fact]
    public void EnUnaSalaDedicadaElVotoVuelveALaSalaYElExpulsadoQuedaAfuera()
    {
        string url = red.Libreta;
        int puerto = PuertoLibre();
        using var host = new SesionAnfitrion(new Aspecto(2, 0, -1), "SERVIDOR", "ABCDE", url, 0, ModoDeJuego.Supervivencia,
            "sala", false, true, 4, true, puerto, "");
        // the room is published first (STUN and the room directory, in real time)
        Assert.True(Hasta(() => !host.Preparando, 10f, Pasos(15, host)));
        Assert.Equal(EstadoEncuentro.Listo, host.Internet);
        var sala = new IPEndPoint(IPAddress.Loopback, puerto);
        using var a = new SesionInvitado("ABCDE", new Aspecto(3, 2, 0), "Ana", sala, url, false);
        Assert.True(Hasta(() => a.Estado == EstadoSesion.EnSala, 5f, Pasos(0, host, a)));
        using var b = new SesionInvitado("ABCDE", new Aspecto(4, 1, 1), "Bob", sala, url, false);
        void Paso()
        {
            host.Avanzar(Dt, default, default);
            a.Avanzar(Dt, default, default);
            b.Avanzar(Dt, default, default);
            // what the master server does with a room whose players are ready
            if (host.Estado == EstadoSesion.EnSala && host.PuedeArrancarConEstos() && host.RivalListo) host.Arrancar();
        }

        Assert.True(Hasta(() => b.AsientoOcupado(a.Yo) && a.AsientoOcupado(b.Yo), 5f, Paso));
        Assert.True(a.SoyMaster);
        a.CambiarListo();
        b.CambiarListo();
        Assert.True(Hasta(() => a.Estado == EstadoSesion.Jugando && b.Estado == EstadoSesion.Jugando, 5f, Paso));

        // the match ends; one asks for the room, the other for a rematch: back to the room
        host.Sim.TerminarPorAbandono(0);
        Assert.True(Hasta(() => b.Sim.Fase == FasePartida.Terminada, 3f, Paso));
        a.VolverALaSala();
        b.Revancha();
        Assert.True(Hasta(() => host.Estado == EstadoSesion.EnSala && a.Estado == EstadoSesion.EnSala && b.Estado == EstadoSesion.EnSala, 5f, Paso));
        Assert.False(a.EstoyListo);
        Assert.False(host.RivalListo);

        // the master turns Bob away
        a.Expulsar(b.Yo);
        Assert.True(Hasta(() => b.Estado == EstadoSesion.Cortada, 3f, Paso));
        Assert.Equal("Te expulsaron de la sala", b.Mensaje);
        Assert.Equal(1, host.Presentes);
        Assert.True(Hasta(() => !a.AsientoOcupado(b.Yo), 3f, Paso));
    }
}
