/*
 * Plays whole matches headless, with Bot instances driving a Simulacion, to gather per-seat
 * statistics, smoke-test every game mode, count football goals, check a two-player match for
 * impossible states, and report how the machine's network looks from outside. Each match loop runs
 * the same way: build one Aspecto per seat, call Reiniciar, create the bots, then on every tick
 * ask each bot to Pensar, set SeguirRonda, call Avanzar, and read that tick's sim.Eventos. A loop
 * ends when Fase reaches Terminada or a tick cap is hit, so a stuck match still finishes. Each
 * method returns a process exit code, where 0 means success.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Stab;

/// <summary>Partidas enteras sin pantalla, solo entre bots.</summary>
public static class Prueba
{
    /// <summary>Muchas partidas de cada modo para ver como se reparten los puntos, el premio y las duraciones.</summary>
    public static int Estadisticas(int porModo, string ruta)
    {
        // CSV header; every row added later must keep this column order.
        var filas = new List<string> { "modo,partida,arena,asiento,equipo,gano,puesto,puntos,toques,combo,goles,lanzas,clavadas,recibidos,segundos,premio" };
        foreach (var modo in Enum.GetValues<ModoDeJuego>())
        {
            // Cupo gives the seat count for the mode, and every per-seat array below is sized to
            // it.
            int cupo = ModosDeJuego.Cupo(modo);
            // One stopwatch per mode, so the printed time covers all porModo matches of that mode.
            var cron = Stopwatch.StartNew();
            for (int partida = 0; partida < porModo; partida++)
            {
                var sim = new Simulacion();
                var aspectos = new Aspecto[cupo];
                for (int i = 0; i < cupo; i++) aspectos[i] = new(i, i, -1);
                // En futbol se rotan las canchas; en los demas modos, las arenas
                int arena = modo == ModoDeJuego.Futbol
                    ? Mapa.Cuantos + partida % Math.Max(1, Mapa.CuantasCanchas)
                    : partida % Mapa.Cuantos;
                // If Cuantos were 4 and CuantasCanchas 2, football match 3 would get arena 4 + 3 %
                // 2 = 5. Courts are numbered after the arenas, and Math.Max keeps the modulo from
                // dividing by zero.
                sim.Reiniciar(aspectos, arena, modo);
                var bots = new Bot[cupo];
                // Each bot gets its own seat and the next seat, wrapping around, so with 4 seats
                // bot 3 gets 0.
                for (int i = 0; i < cupo; i++) bots[i] = new(i, (i + 1) % cupo);
                var ents = new EntradaJugador[cupo];
                var maxCombo = new int[cupo]; var goles = new int[cupo]; var lanzas = new int[cupo];
                var clavadas = new int[cupo]; var recibidos = new int[cupo];
                // Points seen at the end of the previous tick, used to tell who scored on a goal
                // tick.
                var puntosVist = new int[cupo];
                // 54000 ticks; a match cut off here still writes its rows with whatever state it
                // reached.
                const int tope = 30 * 60 * 30;       // cerrada: la partida tiene que caer sola
                int tick = 0;
                while (sim.Fase != FasePartida.Terminada && tick < tope)
                {
                    // All bots decide from the same state before Avanzar moves it.
                    for (int i = 0; i < cupo; i++) ents[i] = bots[i].Pensar(sim, Ajustes.PasoFijo);
                    // The next-round confirmation is given on every tick, so round breaks never
                    // wait for input.
                    sim.SeguirRonda = true;
                    sim.Avanzar(ents);
                    tick++;
                    // Eventos is read after Avanzar and holds only this tick's events. On a Gol
                    // event, each seat whose points rose by at least PuntosPorGol since the
                    // previous tick is credited a goal.
                    foreach (var e in sim.Eventos)
                    {
                        // Quien values outside 0..cupo-1 are left out of the throw, stab and hit
                        // counts.
                        bool esAsiento = e.Quien >= 0 && e.Quien < cupo;
                        if (e.Tipo == TipoEvento.Lanza && esAsiento) lanzas[e.Quien]++;
                        else if (e.Tipo == TipoEvento.Clava && esAsiento) clavadas[e.Quien]++;
                        else if (e.Tipo == TipoEvento.Golpe && esAsiento) recibidos[e.Quien]++;
                        else if (e.Tipo == TipoEvento.Gol)
                            // Un gol solo cuenta para quien sumo de verdad con el
                            for (int i = 0; i < cupo; i++)
                                if (sim.Jugadores[i].Puntos - puntosVist[i] >= Ajustes.PuntosPorGol) goles[i]++;
                    }
                    // This runs after the event loop, so the next tick's goal check compares
                    // against this tick's points.
                    for (int i = 0; i < cupo; i++)
                    {
                        // maxCombo keeps the highest Combo seen at the end of any tick.
                        maxCombo[i] = Math.Max(maxCombo[i], sim.Jugadores[i].Combo);
                        puntosVist[i] = sim.Jugadores[i].Puntos;
                    }
                }
                // Seconds are the played ticks divided by TicksPorSegundo.
                float segs = tick / (float)Ajustes.TicksPorSegundo;
                for (int i = 0; i < cupo; i++)
                {
                    ref var d = ref sim.Jugadores[i];
                    // In team modes Ganador is compared with the team, and otherwise with the seat
                    // index.
                    bool gano = ModosDeJuego.PorEquipos(modo) ? sim.Ganador == d.Equipo : sim.Ganador == i;
                    // El premio por partida, con su tope
                    int premio = Math.Min(Ajustes.PtsTopeExtra, Math.Min(Ajustes.TopeToques, d.Toques) * 10
                                             + Math.Min(Ajustes.TopeGoles, goles[i]) * 50
                                             + Math.Min(Ajustes.TopeCombo, maxCombo[i]) * 15);
                    // The bonus gives 10 per capped toque, 50 per capped goal and 15 per capped
                    // combo, and the sum is capped by PtsTopeExtra. With 3 toques, 1 goal and
                    // combo 2, that is 30 + 50 + 30 = 110 before that cap, and the result is added
                    // to the play reward and, for a win, the win reward.
                    int puntosPlata = Ajustes.PtsPorJugar + (gano ? Ajustes.PtsPorGanar : 0) + premio;
                    // The mode is written as its byte value, not its name.
                    filas.Add($"{(byte)modo},{partida},{arena},{i},{d.Equipo},{(gano ? 1 : 0)},{d.Puesto},{d.Puntos},{d.Toques},{maxCombo[i]},{goles[i]},{lanzas[i]},{clavadas[i]},{recibidos[i]},{segs:F1},{puntosPlata}");
                }
            }
            Console.WriteLine($"{ModosDeJuego.Nombre(modo)}: {porModo} partidas de {cupo} en {cron.Elapsed.TotalSeconds:F0}s");
        }
        // The whole file is written once, after every mode has run.
        File.WriteAllLines(ruta, filas);
        // Count - 1 leaves the header out of the reported row total.
        Console.WriteLine($"{filas.Count - 1} filas en {ruta}");
        return 0;
    }

    /// <summary>Corre cada modo que ya esta hecho: que acabe solo, que no se cuelgue, que muestre algo.</summary>
    public static int CorrerModos(int porModo)
    {
        // Counts matches with at least one failure across all modes.
        int fallos = 0;
        foreach (ModoDeJuego modo in Enum.GetValues<ModoDeJuego>())
        {
            int cupo = ModosDeJuego.Cupo(modo);
            Console.WriteLine($"\n=== {ModosDeJuego.Nombre(modo)} ({cupo} bots) ===");
            for (int partida = 0; partida < porModo; partida++)
            {
                var sim = new Simulacion();
                var aspectos = new Aspecto[cupo];
                for (int i = 0; i < cupo; i++) aspectos[i] = new(i, i, -1);
                // Here every mode, football included, rotates through the arenas by match index.
                sim.Reiniciar(aspectos, partida % Mapa.Cuantos, modo);
                // This runs after Reiniciar, so it overrides the time Reiniciar set for
                // time-limited modes.
                if (ModosDeJuego.PorTiempo(modo)) sim.TiempoRestante = 45f;

                var bots = new Bot[cupo];
                for (int i = 0; i < cupo; i++) bots[i] = new(i, (i + 1) % cupo);
                var cuentas = new Dictionary<TipoEvento, int>();
                // One counter per power, filled from Escudo events.
                var poderes = new int[Poderes.Cuantos];
                var ents = new EntradaJugador[cupo];
                int maxFoto = 0;

                // La foto de red tiene que caber en el buffer fijo de 1024 bytes
                var foto = new byte[Protocolo.TamanoBuffer];
                // A second simulation acts as the receiving client and decodes each snapshot the
                // way an online player would.
                var receptor = new Simulacion();
                receptor.Reiniciar(aspectos, 0, modo);
                // Como el cliente en linea: si la foto no se puede leer, el que recibe la descarta.
                // Se cuentan esos descartes.
                bool fotoDescartada = false;
                // 36000 ticks.
                const int tope = 30 * 60 * 20;
                int tick = 0;
                int rondaMax = 1;
                while (sim.Fase != FasePartida.Terminada && tick < tope)
                {
                    for (int i = 0; i < cupo; i++) ents[i] = bots[i].Pensar(sim, Ajustes.PasoFijo);
                    sim.SeguirRonda = true;       // el que mira confirma la siguiente ronda
                    sim.Avanzar(ents);
                    tick++;
                    // Una foto por segundo
                    if (tick % Ajustes.TicksPorSegundo == 0)
                    {
                        // EscribirEstado returns how many bytes of foto it filled.
                        int tam = Protocolo.EscribirEstado(foto, sim);
                        maxFoto = Math.Max(maxFoto, tam);
                        // Tick is set to -1 first, so if LeerEstado does not apply the snapshot,
                        // the mismatch below shows it.
                        receptor.Tick = -1;
                        Protocolo.LeerEstado(foto.AsSpan(0, tam), receptor);
                        // Once set, the flag stays set for the rest of the match.
                        if (receptor.Tick != sim.Tick) fotoDescartada = true;
                    }
                    // Tracks the highest round reached, read after each Avanzar.
                    rondaMax = Math.Max(rondaMax, sim.Ronda);
                    foreach (var e in sim.Eventos)
                    {
                        cuentas[e.Tipo] = cuentas.GetValueOrDefault(e.Tipo) + 1;
                        // The event's Angulo carries the power index and is clamped to
                        // 0..Cuantos-1 before use.
                        if (e.Tipo == TipoEvento.Escudo) poderes[Math.Clamp((int)e.Angulo, 0, Poderes.Cuantos - 1)]++;
                    }
                }
                // The checks are tried in order and only the first one that applies is reported.
                bool acabo = sim.Fase == FasePartida.Terminada;
                string falla = "";
                if (!acabo) falla = "no termino";
                else if (maxFoto > Protocolo.TamanoBuffer)
                    falla = $"la foto de red no entra ({maxFoto}/1024 bytes)";
                else if (fotoDescartada) falla = "el que recibe DESCARTA la foto (en linea este modo se cuelga)";
                else if (modo == ModoDeJuego.Supervivencia && sim.Vivos() != 1) falla = $"terminaron {sim.Vivos()} vivos";
                else if (ModosDeJuego.EsEquiposStab(modo) && cuentas.GetValueOrDefault(TipoEvento.Clava) == 0)
                    falla = "nadie apuñalo a nadie";
                else if (modo == ModoDeJuego.Futbol && cuentas.GetValueOrDefault(TipoEvento.PelotaGolpe) == 0)
                    falla = "nadie toco la pelota";
                else if (modo == ModoDeJuego.Rondas && rondaMax < 2 && cuentas.GetValueOrDefault(TipoEvento.FinRonda) == 0)
                    falla = "no paso de la primera ronda";

                // The summary line depends on the mode, and the default branch covers the modes
                // without their own case.
                string resumen = modo switch
                {
                    ModoDeJuego.Futbol => $"goles {sim.Goles[0]}-{sim.Goles[1]}, pelotazos {cuentas.GetValueOrDefault(TipoEvento.PelotaGolpe)}",
                    ModoDeJuego.Equipos => $"apuñaladas {sim.ToquesDelEquipo(0)}-{sim.ToquesDelEquipo(1)}",
                    ModoDeJuego.Rondas => $"rondas {rondaMax}, puntos {string.Join("/", sim.Jugadores.Select(j => j.Puntos))}",
                    _ => $"vivos {sim.Vivos()}",
                };
                // Event counts are sorted by enum value, and only the first seven are shown.
                var eventos = string.Join("  ", cuentas.OrderBy(x => x.Key).Take(7).Select(x => $"{x.Key}={x.Value}"));
                // Only powers that appeared at least once are listed.
                var poderesTexto = string.Join(" ", Enumerable.Range(0, Poderes.Cuantos).Where(k => poderes[k] > 0).Select(k => $"{Poderes.Nombre((Poder)k)}x{poderes[k]}"));
                Console.WriteLine($"  {partida + 1}: {(falla == "" ? "OK" : "FALLA: " + falla)} | ganador {sim.Ganador} | {tick / (float)Ajustes.TicksPorSegundo:F0}s | foto {maxFoto}b | {resumen} | {eventos}"
                    + (poderesTexto == "" ? "" : Environment.NewLine + "       poderes: " + poderesTexto));
                if (falla != "") fallos++;
            }
        }
        Console.WriteLine(fallos == 0 ? "\nTodos los modos funcionan." : $"\n{fallos} partidas fallaron.");
        // Exit code 1 if any match failed.
        return fallos == 0 ? 0 : 1;
    }

    /// <summary>Partidos de futbol enteros entre bots para ver cuantos goles salen.</summary>
    public static int CorrerFutbol(int partidas, int mapa = -1)
    {
        ModoDeJuego modo = ModoDeJuego.Futbol;
        int cupo = ModosDeJuego.Cupo(modo);
        // A non-negative DificultadBotsDePrueba picks the difficulty, and otherwise the bots play
        // at Normal.
        Dificultad dif = Juego.DificultadBotsDePrueba >= 0 ? Dificultades.DeByte(Juego.DificultadBotsDePrueba) : Dificultad.Normal;
        int goles = 0, empatados = 0, conGanador = 0, apretados = 0, primeros = 0, pelotazos = 0, golpes = 0;
        // Goles[0] and Goles[1] are summed per side over all matches and printed as verde and
        // rojo.
        int[] porCancha = new int[2];
        double segsAlGol = 0; long ticksTotales = 0;
        var cron = Stopwatch.StartNew();
        Console.WriteLine($"FUTBOL: {partidas} partidos de {cupo} bots ({dif})");
        for (int m = 0; m < partidas; m++)
        {
            var sim = new Simulacion();
            var aspectos = new Aspecto[cupo];
            for (int i = 0; i < cupo; i++) aspectos[i] = new(i, i, -1);
            // With the default mapa of -1, each match picks a random court.
            sim.Reiniciar(aspectos, mapa >= 0 ? mapa : Mapa.CanchaAlAzar(), modo);

            var bots = new Bot[cupo];
            for (int i = 0; i < cupo; i++) bots[i] = new(i, (i + 1) % cupo) { Dificultad = dif };
            var ents = new EntradaJugador[cupo];
            // 24000-tick cap per match.
            const int tope = 24000;
            // alGol holds the tick of the first goal and stays -1 if nobody scores.
            int tick = 0, alGol = -1, pz = 0, gp = 0;
            while (sim.Fase != FasePartida.Terminada && tick < tope)
            {
                for (int i = 0; i < cupo; i++) ents[i] = bots[i].Pensar(sim, Ajustes.PasoFijo);
                sim.SeguirRonda = true;       // el que mira confirma la siguiente ronda
                sim.Avanzar(ents);
                tick++;
                foreach (var e in sim.Eventos)
                {
                    if (e.Tipo == TipoEvento.Gol && alGol < 0) alGol = tick;
                    if (e.Tipo == TipoEvento.PelotaGolpe) pz++;
                    if (e.Tipo == TipoEvento.Golpe) gp++;
                }
            }
            int total = sim.Goles[0] + sim.Goles[1];
            goles += total;
            porCancha[0] += sim.Goles[0]; porCancha[1] += sim.Goles[1];
            // Only 0-0 results are counted here, not other draws.
            if (total == 0) empatados++;
            if (sim.Ganador >= 0) conGanador++;
            // Counts matches where one side reached GolesParaGanar.
            if (sim.Goles[0] >= Ajustes.GolesParaGanar || sim.Goles[1] >= Ajustes.GolesParaGanar) apretados++;
            // The time to the first goal is averaged only over matches that had a goal, using
            // primeros as the divisor.
            if (alGol >= 0) { segsAlGol += alGol / (double)Ajustes.TicksPorSegundo; primeros++; }
            pelotazos += pz; golpes += gp;
            ticksTotales += tick;
            // Progress is printed every 100 matches and after the last one.
            if ((m + 1) % 100 == 0 || m + 1 == partidas)
                Console.WriteLine($"  {m + 1}/{partidas} | goles/partido {goles / (double)(m + 1):F2} | 0-0: {empatados} | {cron.Elapsed.TotalSeconds:F0}s");
        }
        Console.WriteLine();
        Console.WriteLine($"RESUMEN: goles/partido {goles / (double)partidas:F2} (verde {porCancha[0]}, rojo {porCancha[1]})"
            + $" | 0-0: {empatados} | con ganador: {conGanador} | cerrados por 3 goles: {apretados} | primer gol a los {(primeros > 0 ? segsAlGol / primeros : 0):F0}s ({primeros} partidos)"
            + $" | pelotazos/partido {pelotazos / (double)partidas:F1} | apuñaladas/partido {golpes / (double)partidas:F1} | duracion media {ticksTotales / (double)partidas / Ajustes.TicksPorSegundo:F0}s");
        return 0;
    }

    /// <summary>
    /// Plays two-bot matches on one map, optionally printing every event with its tick and
    /// position. It stops with 1 at the first inconsistent state, and otherwise returns 0 only if
    /// every match ended on its own.
    /// </summary>
    public static int Correr(int partidas, bool detallado, int mapa = 0)
    {
        int resueltas = 0;
        Console.WriteLine("arena: " + new Mapa(mapa).Nombre);

        for (int partida = 0; partida < partidas; partida++)
        {
            var sim = new Simulacion();
            // Two-player overload of Reiniciar, with one Aspecto per player.
            sim.Reiniciar(new Aspecto(0, 0, 1), new Aspecto(1, 1, 2), mapa);

            // Each bot gets its own seat and the other one.
            var uno = new Bot(0, 1);
            var dos = new Bot(1, 0);

            var cuentaEventos = new Dictionary<TipoEvento, int>();
            const int tope = 10800;     // 3 minutos: si se alcanza, es que algo se atasco
            int tick = 0;

            while (sim.Fase != FasePartida.Terminada && tick < tope)
            {
                sim.SeguirRonda = true;       // el que mira confirma la siguiente ronda
                // Both Pensar calls are evaluated before Avanzar, from the same state.
                sim.Avanzar(uno.Pensar(sim, Ajustes.PasoFijo), dos.Pensar(sim, Ajustes.PasoFijo));
                tick++;

                foreach (var e in sim.Eventos)
                {
                    cuentaEventos[e.Tipo] = cuentaEventos.GetValueOrDefault(e.Tipo) + 1;
                    if (detallado)
                        Console.WriteLine($"  t={tick,5}  {e.Tipo,-7} jugador {e.Quien}  en {e.Pos.X:F0},{e.Pos.Y:F0}");
                }
            }

            bool acabo = sim.Fase == FasePartida.Terminada;
            if (acabo) resueltas++;

            float seg = tick / (float)Ajustes.TicksPorSegundo;
            var resumen = string.Join("  ", cuentaEventos.OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value}"));
            Console.WriteLine($"partida {partida + 1}: {(acabo ? $"gano el jugador {sim.Ganador}" : "SIN RESOLVER (se acabo el tiempo)")}  "
                            + $"| {seg:F1}s | vidas {sim.Jugadores[0].Vidas}-{sim.Jugadores[1].Vidas} | {resumen}");

            // Checked after every match, finished or not; a failure aborts the remaining matches.
            if (!Coherente(sim, out string problema))
            {
                Console.WriteLine("  ERROR DE ESTADO: " + problema);
                return 1;
            }
        }

        Console.WriteLine($"\n{resueltas}/{partidas} partidas terminaron con un ganador.");
        return resueltas == partidas ? 0 : 1;
    }

    /// <summary>Para que el que reporta un problema no tenga que decirme su IP: me la dice su maquina.</summary>
    public static int Red()
    {
        Console.WriteLine("Revisando tu conexion...");
        Console.WriteLine();

        // Local can return null, which prints as no network.
        var local = Direcciones.Local();
        Console.WriteLine("  IP en tu red local : " + (local?.ToString() ?? "no hay red"));

        // The socket is bound to the game port on all interfaces, so STUN sees the same port the
        // game would use. Bind throws if that port is already taken.
        using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        TransporteUdp.SilenciarResetDeWindows(sock);
        sock.Bind(new IPEndPoint(IPAddress.Any, Ajustes.PuertoJuego));

        // Diagnosticar yields the public endpoint and two flags from the same socket.
        var (publica, simetrico, compartida) = Stun.Diagnosticar(sock);
        // Exit codes: 1 when no STUN reply arrived, 2 for a shared IP, 3 for a symmetric router, 0
        // otherwise.
        if (publica == null)
        {
            Console.WriteLine($"  IP publica         : no pude averiguarla");
            Console.WriteLine();
            Console.WriteLine("Ningun servidor STUN contesto. Puede ser un firewall o que no haya internet.");
            return 1;
        }

        Console.WriteLine($"  IP publica         : {publica.Address}");
        Console.WriteLine($"  Puerto que ve afuera: {publica.Port}");
        Console.WriteLine($"  Tipo de router     : {(simetrico ? "simetrico" : "normal (cone)")}");
        Console.WriteLine($"  IP compartida      : {(compartida ? "SI (CGNAT)" : "no, es tuya")}");
        Console.WriteLine();

        // The shared-IP case is checked before the symmetric one, so a shared IP returns 2 even
        // when the router is also symmetric.
        if (compartida)
        {
            Console.WriteLine("Tu proveedor te comparte la IP publica con otros clientes (CGNAT).");
            Console.WriteLine("No hay puerto propio que abrir: para jugar por internet haria falta");
            Console.WriteLine("un servidor intermedio que reenvie el trafico.");
            return 2;
        }
        if (simetrico)
        {
            Console.WriteLine("Tu router asigna un puerto distinto por cada destino (NAT simetrico).");
            Console.WriteLine("El truco de conectar sin configurar nada no va a funcionar; hay que");
            Console.WriteLine("abrir el puerto a mano, o usar un servidor intermedio.");
            return 3;
        }

        Console.WriteLine("Se puede jugar online sin configurar nada: tu router es de los que");
        Console.WriteLine("permiten abrir la puerta sobre la marcha.");
        return 0;
    }

    /// <summary>Comprueba cosas que no pueden pasar nunca, aunque la partida salga aparentemente bien.</summary>
    private static bool Coherente(Simulacion sim, out string problema)
    {
        problema = "";
        // Only players 0 and 1 are checked, matching the two-player matches that Correr plays.
        for (int i = 0; i < 2; i++)
        {
            var d = sim.Jugadores[i];

            // Lives must stay within 0..VidasTope.
            if (d.Vidas < 0 || d.Vidas > d.VidasTope) { problema = $"el jugador {i} quedo con {d.Vidas} vidas"; return false; }
            if (sim.Mapa.PuntoEnPared(d.Pos)) { problema = $"el jugador {i} quedo dentro de una pared en {d.Pos}"; return false; }
            // A negative Cuchillo means no knife; otherwise it indexes Cuchillos and must point to
            // one in hand.
            if (d.Cuchillo >= 0 && sim.Cuchillos[d.Cuchillo].Estado != EstadoCuchillo.EnMano) { problema = $"el jugador {i} dice llevar un cuchillo que no esta en mano"; return false; }
        }

        // Two players holding the same index is only possible when that index is 0 or higher.
        if (sim.Jugadores[0].Cuchillo >= 0 && sim.Jugadores[0].Cuchillo == sim.Jugadores[1].Cuchillo)
        { problema = "los dos jugadores llevan el mismo cuchillo"; return false; }

        // The reverse check: each of knives 0 and 1 that is in hand must be held by one of the two
        // players.
        for (int i = 0; i < 2; i++)
        {
            bool llevado = sim.Jugadores[0].Cuchillo == i || sim.Jugadores[1].Cuchillo == i;
            if (sim.Cuchillos[i].Estado == EstadoCuchillo.EnMano && !llevado)
            { problema = $"el cuchillo {i} dice estar en mano pero nadie lo lleva"; return false; }
        }
        return true;
    }
}
