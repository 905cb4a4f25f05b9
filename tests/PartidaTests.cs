using System.Numerics;
using Xunit;

namespace Stab.Tests;

/// <summary>
/// Los trabajos sin ventana de la partida, por el arranque del programa (Programa.Main) con sus
/// opciones, leyendo su código de salida y lo que escriben. Escriben en la consola, así que
/// estas pruebas corren solas.
/// </summary>
[Collection("Consola")]
public sealed class PartidaTrabajosTests
{
    internal static (int Codigo, string Salida) Correr(params string[] opciones)
    {
        var antes = Console.Out;
        var salida = new StringWriter();
        Console.SetOut(salida);
        try { return (Programa.Main(opciones), salida.ToString()); }
        finally { Console.SetOut(antes); }
    }

    [Fact]
    public void LosModosCorrenYSuCodigoDiceSiFallaronPartidas()
    {
        var (codigo, salida) = Correr("--modos", "1");
        foreach (var modo in Enum.GetValues<ModoDeJuego>())
            Assert.Contains($"=== {ModosDeJuego.Nombre(modo)} ({ModosDeJuego.Cupo(modo)} bots) ===", salida);
        // Every match line says OK or FALLA, and the exit code follows the closing line.
        Assert.Equal(6, salida.Split('\n').Count(l => l.StartsWith("  1: ")));
        Assert.Equal(codigo == 0, salida.Contains("Todos los modos funcionan."));
        Assert.Equal(codigo == 1, salida.Contains("partidas fallaron."));
        // The first four modes (Clasico to EquiposTrio) always pass; now and then a short football
        // match has no knife stuck, or a first round outlasts the check's 45 s cut.
        foreach (var linea in salida.Split('\n').Where(l => l.StartsWith("  1: ")).Take(4))
            Assert.StartsWith("  1: OK", linea);
    }

    [Fact]
    public void LasEstadisticasEscribenUnaFilaPorAsientoYPartida()
    {
        string csv = Path.Combine(Path.GetTempPath(), $"stab-estadisticas-{Guid.NewGuid():N}.csv");
        try
        {
            var (codigo, salida) = Correr("--estadisticas", "1", "--csv", csv);
            Assert.Equal(0, codigo);
            int asientos = Enum.GetValues<ModoDeJuego>().Sum(ModosDeJuego.Cupo);
            var filas = File.ReadAllLines(csv);
            Assert.StartsWith("modo,partida,arena,asiento,equipo,gano,puesto", filas[0]);
            Assert.Equal(asientos + 1, filas.Length);
            Assert.Contains($"{asientos} filas en {csv}", salida);
            // Each match's winners: one seat where every man is for himself (in Survival the last
            // one standing, first place), the whole winning team where there are teams (none after
            // a draw).
            foreach (var partida in filas.Skip(1).Select(f => f.Split(',').Take(7).Select(int.Parse).ToArray()).GroupBy(c => (c[0], c[1])))
            {
                var modo = (ModoDeJuego)partida.Key.Item1;
                var ganaron = partida.Where(c => c[5] == 1).ToArray();
                if (ModosDeJuego.PorEquipos(modo))
                    Assert.All(partida, c => Assert.Equal(ganaron.Any(g => g[4] == c[4]), c[5] == 1));
                else if (modo == ModoDeJuego.Supervivencia) Assert.Equal(1, Assert.Single(ganaron)[6]);
                else Assert.Single(ganaron);
            }
        }
        finally { File.Delete(csv); }
    }

    [Fact]
    public void ElFutbolDaSuResumenDeGoles()
    {
        var (codigo, salida) = Correr("--futbol", "5");
        Assert.Equal(0, codigo);
        Assert.Contains("FUTBOL: 5 partidos de 6 bots (Normal)", salida);
        // Each match is played to three goals (or the 400 s cap): the goals per match are both
        // teams' own, summed, and some are scored.
        var resumen = System.Text.RegularExpressions.Regex.Match(salida, @"RESUMEN: goles/partido (\d+)[.,](\d\d) \(verde (\d+), rojo (\d+)\)");
        Assert.True(resumen.Success, salida);
        int[] cifras = [.. resumen.Groups.Values.Skip(1).Select(g => int.Parse(g.Value))];
        Assert.Equal((cifras[2] + cifras[3]) * 20, cifras[0] * 100 + cifras[1]);
        Assert.True(cifras[0] * 100 + cifras[1] > 0);
    }

    [Fact]
    public void LasPartidasDeDosTerminanConGanadorYEstadoCoherente()
    {
        var (codigo, salida) = Correr("--partidas", "2", "--detallado");
        Assert.Contains("arena: PASILLOS", salida);
        Assert.DoesNotContain("ERROR DE ESTADO", salida);
        // The bots now and then circle each other until the 3-minute cap (a few runs in a
        // thousand), which may cost one match but not both; the exit code says whether every
        // match ended with a winner.
        Assert.Matches(@"\n[12]/2 partidas terminaron con un ganador\.", salida);
        Assert.Equal(salida.Contains("2/2 partidas terminaron con un ganador.") ? 0 : 1, codigo);
        // --detallado prints every event of the match.
        Assert.Contains(" Lanza ", salida);
    }
}

/// <summary>
/// Las partidas de la ventana en esta máquina (Duo, modos locales) por las sesiones que Juego arma
/// tras la cerradura, a cuadros de 1/60 s; la ronda sigue cuando la pantalla de la partida acaba el
/// entreacto. La elección de personajes y mandos pide la ventana y un mando, y queda fuera.
/// </summary>
public sealed class SesionesLocalesTests
{
    private static void HastaElFinal(ISesion sesion, Func<(EntradaJugador, EntradaJugador)> manos)
    {
        for (int t = 0; t < 60 * 600 && sesion.Sim.Fase != FasePartida.Terminada; t++)
        {
            if (sesion.Sim.Fase == FasePartida.EntreRondas) sesion.Sim.SeguirRonda = true;
            var (uno, dos) = manos();
            sesion.Avanzar(1f / 60f, uno, dos);
        }
        Assert.Equal(FasePartida.Terminada, sesion.Sim.Fase);
    }

    [Fact]
    public void UnaPartidaDuoLaGanaQuienJuegaADosRondas()
    {
        using var duo = new SesionDuo(new Aspecto(0, 0, -1), new Aspecto(1, 1, 0), "ANA", "JUGADOR 2", 0);
        // The first player's hands only wander about; the second player's are a bot's that fights.
        var paseo = new Bot(0, 1) { Dificultad = Dificultad.Practica };
        var manos = new Bot(1, 0);
        var antes = duo.Sim.Jugadores[0].Pos;
        float camino = 0f;
        HastaElFinal(duo, () =>
        {
            camino += Vector2.Distance(antes, antes = duo.Sim.Jugadores[0].Pos);
            return (paseo.Pensar(duo.Sim, 1f / 60f), manos.Pensar(duo.Sim, 1f / 60f));
        });
        Assert.Equal((1, 0, 2), (duo.Sim.Ganador, duo.Sim.Goles[0], duo.Sim.Goles[1]));
        Assert.True(camino > 1000f, $"{camino}");
    }

    [Fact]
    public void UnaPartidaDeModoLocalConBotsLlegaASuFinal()
    {
        // As the local room hands it to Juego.EmpezarModoLocal: the owner on the keyboard and three
        // bots of the room's looks and difficulties, survival (no teams) on the first arena.
        var pintasBots = new[] { new Aspecto(1, 1, 0), new Aspecto(2, 0, 1), new Aspecto(3, 1, -1) };
        using var sesion = new SesionModoLocal([new Aspecto(0, 0, -1)], ["ANA"], ModoDeJuego.Supervivencia, 0, 3, 0,
            null, null, pintasBots, [Dificultad.Practica, Dificultad.Practica, Dificultad.Practica], null, false);
        Assert.Equal(4, sesion.Sim.Jugadores.Length);
        // The practice bots only wander about; the owner's hands are a bot's that fights, so the
        // owner is the last one left.
        var manos = new Bot(0, 1);
        HastaElFinal(sesion, () => (manos.Pensar(sesion.Sim, 1f / 60f), EntradaJugador.Nada));
        Assert.Equal(0, sesion.Sim.Ganador);
        Assert.Single(sesion.Sim.Jugadores, j => !j.Fuera);
    }
}

[CollectionDefinition("Consola", DisableParallelization = true)]
public sealed class ConsolaColeccion { }

/// <summary>Las reglas de la partida sobre las que se apoyan esos trabajos.</summary>
public sealed class PartidaReglasTests
{
    /// <summary>Una partida ya en juego, pasada la cuenta regresiva sin que nadie haga nada.</summary>
    private static Simulacion EnJuego(ModoDeJuego modo, int cuantos, int mapa = 0)
    {
        var sim = new Simulacion();
        var aspectos = new Aspecto[cuantos];
        for (int i = 0; i < cuantos; i++) aspectos[i] = new Aspecto(i, i, -1);
        sim.Reiniciar(aspectos, mapa, modo);
        var nada = new EntradaJugador[cuantos];
        while (sim.Fase == FasePartida.CuentaRegresiva) sim.Avanzar(nada);
        return sim;
    }

    [Theory]
    [InlineData(1500f, 2400f, 0)]   // team 0 attacks toward the right-hand goal
    [InlineData(100f, -2400f, 1)]
    public void UnGolCierraLaRondaYCuentaParaElEquipoQueAtaca(float x, float vel, int equipo)
    {
        var sim = EnJuego(ModoDeJuego.Futbol, 6);
        int autor = Array.FindIndex(sim.Jugadores, j => j.Equipo == equipo);
        // Everyone out of the ball's way.
        for (int i = 0; i < sim.Jugadores.Length; i++) sim.Jugadores[i].Pos = new Vector2(700 + i * 40, 200);
        sim.Pelota = new DatosPelota { Pos = new Vector2(x, 450), Vel = new Vector2(vel, 0), Duenio = (sbyte)autor };
        int puntos = sim.Jugadores[autor].Puntos;

        var nada = new EntradaJugador[6];
        var eventos = new List<Evento>();
        for (int t = 0; t < 60 && sim.Fase == FasePartida.Jugando; t++)
        {
            sim.Avanzar(nada);
            eventos.AddRange(sim.Eventos);
        }

        Assert.Equal(FasePartida.EntreRondas, sim.Fase);
        Assert.Contains(eventos, e => e.Tipo == TipoEvento.Gol && e.Quien == equipo);
        Assert.Contains(eventos, e => e.Tipo == TipoEvento.FinRonda && e.Quien == equipo);
        Assert.Equal(1, sim.Goles[equipo]);
        Assert.Equal(0, sim.Goles[1 - equipo]);
        Assert.Equal(equipo, sim.UltimoGol);
        Assert.Equal(1, sim.Jugadores[autor].Goles);
        Assert.True(sim.Jugadores[autor].Puntos >= puntos + Ajustes.PuntosPorGol);
    }

    [Fact]
    public void ElTercerGolTerminaElPartido()
    {
        var sim = EnJuego(ModoDeJuego.Futbol, 6);
        sim.Goles[1] = Ajustes.GolesParaGanar - 1;
        for (int i = 0; i < sim.Jugadores.Length; i++) sim.Jugadores[i].Pos = new Vector2(700 + i * 40, 200);
        sim.Pelota = new DatosPelota { Pos = new Vector2(100, 450), Vel = new Vector2(-2400, 0), Duenio = -1 };

        var nada = new EntradaJugador[6];
        for (int t = 0; t < 60 && sim.Fase == FasePartida.Jugando; t++) sim.Avanzar(nada);

        Assert.Equal(FasePartida.Terminada, sim.Fase);
        Assert.Equal(1, sim.Ganador);
        Assert.Contains(sim.Eventos, e => e.Tipo == TipoEvento.Fin && e.Quien == 1);
    }

    [Fact]
    public void EnEquiposTrioLaRondaTerminaCuandoUnEquipoQuedaSinNadie()
    {
        var sim = EnJuego(ModoDeJuego.EquiposTrio, 6);
        // Two of team 1 are already out; the last one, on its last life, takes a team 0 knife.
        sim.Jugadores[1].Fuera = sim.Jugadores[3].Fuera = true;
        ref var v = ref sim.Jugadores[5];
        v.Vidas = 1;
        sim.Jugadores[0].Cuchillo = -1;
        sim.Cuchillos[0] = sim.Cuchillos[0] with
        {
            Estado = EstadoCuchillo.Volando, Pos = v.Pos - new Vector2(40, 0), Vel = new Vector2(1500, 0), Lanzador = 0,
        };

        var nada = new EntradaJugador[6];
        for (int t = 0; t < 10 && sim.Fase == FasePartida.Jugando; t++) sim.Avanzar(nada);

        Assert.Equal(FasePartida.EntreRondas, sim.Fase);
        Assert.Equal(1, sim.Goles[0]);
        Assert.Contains(sim.Eventos, e => e.Tipo == TipoEvento.FinRonda && e.Quien == 0);
    }

    [Fact]
    public void UnCuchilloQueEmpiezaElPasoDentroDeUnJugadorLoGolpeaEnEsePaso()
    {
        var sim = EnJuego(ModoDeJuego.Clasico, 2);
        ref var v = ref sim.Jugadores[1];
        int vidas = v.Vidas;
        sim.Jugadores[0].Cuchillo = -1;
        // A slow knife whose whole step lies inside the victim's reach.
        sim.Cuchillos[0] = sim.Cuchillos[0] with
        {
            Estado = EstadoCuchillo.Volando, Pos = v.Pos - new Vector2(5, 0), Vel = new Vector2(300, 0), Lanzador = 0,
        };

        sim.Avanzar(new EntradaJugador[2]);

        Assert.Equal(vidas - 1, sim.Jugadores[1].Vidas);
    }

    [Fact]
    public void ElPoderAlAzarSoloSaleDeLosQueElModoDeja()
    {
        Poderes.Forzado = null;
        foreach (var modo in Enum.GetValues<ModoDeJuego>())
            for (int k = 0; k < 300; k++)
            {
                var p = Poderes.AlAzar(modo);
                Assert.True(Poderes.SaleEn(p, modo), $"{p} en {modo}");
                Assert.NotEqual(Poder.Ninguno, p);
                // The crystal's next power is drawn passing the current one.
                Assert.NotEqual(p, Poderes.AlAzar(modo, p));
            }
    }

    [Fact]
    public void UnCuchilloClavadoSePuedeRecoger()
    {
        var sim = EnJuego(ModoDeJuego.Clasico, 2);
        var yo = sim.Jugadores[0].Pos;
        sim.Jugadores[0].Cuchillo = -1;
        ref var c = ref sim.Cuchillos[0];
        c.Estado = EstadoCuchillo.Clavado;
        c.Pos = yo + new Vector2(20, 0);
        c.DemoraRecoger = 0f;

        sim.Avanzar(new EntradaJugador { Mira = 0f }, default);

        Assert.Equal(0, sim.Jugadores[0].Cuchillo);
        Assert.Equal(EstadoCuchillo.EnMano, sim.Cuchillos[0].Estado);
        Assert.Contains(sim.Eventos, e => e.Tipo == TipoEvento.Recoge && e.Quien == 0);
    }

    [Fact]
    public void LaFotoDeLaPartidaVaYVuelveIgual()
    {
        var sim = EnJuego(ModoDeJuego.Futbol, 6, Mapa.Cancha);
        var bots = Enumerable.Range(0, 6).Select(i => new Bot(i, (i + 1) % 6)).ToArray();
        var ents = new EntradaJugador[6];
        for (int t = 0; t < 600; t++)
        {
            for (int i = 0; i < 6; i++) ents[i] = bots[i].Pensar(sim, 1f / 60f);
            sim.SeguirRonda = true;
            sim.Avanzar(ents);
        }

        var foto = new byte[1024];
        int largo = Protocolo.EscribirEstado(foto, sim);
        // The receiver already plays the same mode with the same seats, as the program's own
        // receivers do (Prueba.CorrerModos, the guest once the room starts).
        var otra = EnJuego(ModoDeJuego.Futbol, 6);
        Protocolo.LeerEstado(foto.AsSpan(0, largo), otra);

        Assert.Equal(sim.Tick, otra.Tick);
        Assert.Equal(ModoDeJuego.Futbol, otra.Modo);
        Assert.Equal(sim.Fase, otra.Fase);
        Assert.Equal(sim.Goles, otra.Goles);
        Assert.Equal(sim.Pelota.Pos, otra.Pelota.Pos);
        Assert.Equal(sim.Pelota.Duenio, otra.Pelota.Duenio);
        Assert.Equal(6, otra.Jugadores.Length);
        for (int i = 0; i < 6; i++)
        {
            Assert.Equal(sim.Jugadores[i].Pos, otra.Jugadores[i].Pos);
            Assert.Equal(sim.Jugadores[i].Equipo, otra.Jugadores[i].Equipo);
            Assert.Equal(sim.Jugadores[i].Cuchillo, otra.Jugadores[i].Cuchillo);
            Assert.Equal(sim.Cuchillos[i].Estado, otra.Cuchillos[i].Estado);
            Assert.Equal(sim.Cuchillos[i].Pos, otra.Cuchillos[i].Pos);
        }

        // A cut snapshot is refused and leaves the receiving match as it was.
        var tercera = EnJuego(ModoDeJuego.Futbol, 6);
        int antes = tercera.Tick;
        Protocolo.LeerEstado(foto.AsSpan(0, 20), tercera);
        Assert.Equal(antes, tercera.Tick);
    }
}
