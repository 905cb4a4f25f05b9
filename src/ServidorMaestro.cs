using System.Diagnostics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// El modo servidor maestro: un STAB headless que NO juega, y corre en una caja para que
/// la gente cree sus propias salas sin depender de ninguna máquina personal.
///
/// En vez de una sala dueña tiene una <b>flota</b>: cada pedido <c>crear</c> de la libreta
/// con un código que hoy no juega abre una <see cref="SesionAnfitrion"/> y la atiende
/// hasta que el último se fue, y entonces la borra para que el código quede libre.
///
/// Tope duro de salas simultáneas: cada sala corre su simulación sobre el mismo
/// núcleo, y una caja chica no las aguanta todas. Un pedido que llega lleno se descarta.
/// </summary>
public static class ServidorMaestro
{
    // Sólo el server (el binario suelto) conoce la llave: el cliente no la trae
    private const string LlaveServidor = "STAB-XXXX-XXXX";

    /// <summary>Salas simultáneas que la máquina aguanta sin atrasar la simulación.</summary>
    private const int MaxSalas = 30;

    /// <summary>
    /// Gracia de arranque: una sala recién creada espera que alguien entre antes de
    /// considerarse vacía.
    /// </summary>
    private const float GraciaVacia = 25f;

    /// <summary>
    /// Gracia entre humanos: cuando la sala ya tuvo humano y el último se va. Cero: una
    /// sala que se vacía a mitad de partida se cierra al instante.
    /// </summary>
    private const float GraciaAbandono = 0f;

    public static int Correr(string? urlLibreta)
    {
        string url = urlLibreta ?? "https://juegos.example/stab/sala.php";

        Console.WriteLine($"[maestro] STAB servidor maestro | libreta={url} | max salas={MaxSalas}");

        // Antes de pedir salas hay que validar la licencia.
        Console.WriteLine("[maestro] validando llave...");
        // The result is only logged; the loop below runs whether or not validation passed.
        bool ok = Licencia.Validar(LlaveServidor, url).GetAwaiter().GetResult();
        Console.WriteLine(ok ? "[maestro] llave OK, esperando pedidos" : "[maestro] llave FALLO: " + Licencia.Problema);

        Libreta libreta = new(url);
        Dictionary<string, SalaViva> salas = new(); // codigo -> sala viva
        Stopwatch reloj = Stopwatch.StartNew();
        long previo = reloj.ElapsedMilliseconds;
        float acTick = 0f;
        Task<List<Libreta.PedidoSala>>? consulta = null;

        while (true)
        {
            long ahora = reloj.ElapsedMilliseconds;
            float dt = (ahora - previo) / 1000f;
            previo = ahora;
            // Same 0.25 s cap as Reloj: after a stall, rooms advance a quarter second at most
            // instead of the whole gap.
            if (dt > 0.25f) dt = 0.25f;

            // Cada segundo se le piden a la libreta los pedidos nuevos; cada sala avanza
            // después a su ritmo real (dt).
            acTick += dt;
            // Only one query is in flight at a time; acTick keeps growing while it runs, so the
            // next one starts as soon as this one ends.
            if (consulta == null && acTick >= 1f)
            {
                acTick = 0f;
                consulta = libreta.LeerPedidos();
            }

            if (consulta is not null && consulta.IsCompleted)
            {
                // A failed or cancelled query counts as no requests; the loop simply asks again on
                // the next second.
                var pedidos = consulta.Status == TaskStatus.RanToCompletion ? consulta.Result : new List<Libreta.PedidoSala>();
                consulta = null;
                foreach (var nuevo in pedidos)
                    AtenderPedido(nuevo, salas, url);
            }

            List<string>? cerradas = null;
            foreach (var sala in salas.Values)
            {
                SesionAnfitrion s = sala.Sesion;
                // Each room advances with the loop's real dt, with no input for the two extra
                // arguments, since no one plays at the server.
                s.Avanzar(dt, default, default);

                // ¿Tiene con qué arrancar? Si la sala puede arrancar con los presentes y
                // están listos, arranca.
                if (s.Estado == EstadoSesion.EnSala && s.PuedeArrancarConEstos() && s.RivalListo)
                {
                    Console.WriteLine($"[maestro] {sala.Codigo}: {s.Presentes} listos, arrancando");
                    s.Arrancar();
                }

                // Cuánto lleva la sala con la partida terminada.
                sala.Terminada = s.Estado == EstadoSesion.Jugando && s.Sim.Fase == FasePartida.Terminada
                    ? sala.Terminada + dt : 0f;

                // A room that emptied after having people is not republished, so it drops out
                // before it closes.
                bool abandonada = s.Presentes == 0 && sala.TuvoGente;

                // El vistazo se republica al cambiar la gente o cada 8 s, salvo en una sala abandonada
                sala.DesdeRepublicar += dt;
                // UltimoPresentes starts at -1, so the first pass always publishes, even with zero
                // people.
                if (!abandonada && (s.Presentes != sala.UltimoPresentes || sala.DesdeRepublicar >= 8f))
                {
                    sala.UltimoPresentes = s.Presentes;
                    sala.DesdeRepublicar = 0f;
                    s.RepublicarLibreta();
                }

                if (s.Presentes > 0)
                {
                    sala.TuvoGente = true;
                    sala.Vacia = 0f;
                }
                else
                {
                    sala.Vacia += dt;
                    // Once it has had people, GraciaAbandono is 0, so it closes on the first pass
                    // with nobody present. A new room gets 25 s from creation.
                    if (sala.Vacia >= (sala.TuvoGente ? GraciaAbandono : GraciaVacia))
                        (cerradas ??= new List<string>()).Add(sala.Codigo);
                }

                if (s.Estado != sala.EstadoPrevio)
                {
                    Console.WriteLine($"[maestro] {sala.Codigo}: {sala.EstadoPrevio} -> {s.Estado} (humanos {s.Presentes})");
                    sala.EstadoPrevio = s.Estado;
                }
            }

            // Las salas se cierran fuera del recorrido: el diccionario no se toca mientras se recorre.
            if (cerradas != null)
                foreach (var codigo in cerradas)
                {
                    Console.WriteLine("[maestro] " + codigo + ": vacia, se cierra");
                    // Dispose comes before removal, so the session's resources are freed before
                    // the code becomes free to reuse.
                    salas[codigo].Sesion.Dispose();
                    salas.Remove(codigo);
                }


            // The 4 ms sleep keeps the loop from using a whole core, which limits the loop to
            // roughly 250 passes per second.
            Thread.Sleep(4);
        }
    }

    /// <summary>
    /// Abre una sala por cada pedido de creación nuevo. El pedido es el mismo
    /// <c>crear</c> de la libreta que usa un cliente jugador; la diferencia es que este
    /// cliente no abre ventana ni se mete en la sala: la corre.
    /// </summary>
    private static void AtenderPedido(Libreta.PedidoSala p, Dictionary<string, SalaViva> salas, string url)
    {
        // Invalid codes and codes already running are dropped without a log; only a full server is
        // reported.
        if (!CodigoSala.EsValido(p.Codigo)) return;
        if (salas.ContainsKey(p.Codigo)) return;
        // A rejected request is not retried here; it is only written to the log.
        if (salas.Count >= MaxSalas)
        {
            Console.WriteLine($"[maestro] LLENO ({MaxSalas}), rechazo {p.Codigo}");
            return;
        }

        // Modo is clamped to the defined range, so a value out of range becomes the first or last
        // mode instead of an undefined enum.
        ModoDeJuego modo = (ModoDeJuego)(byte)Math.Clamp(p.Modo, 0, (int)ModoDeJuego.Rondas);
        // Cada sala nace en un escenario al azar: cancha si es fútbol, arena si no.
        int mapa = modo == ModoDeJuego.Futbol ? Mapa.CanchaAlAzar() : Mapa.ArenaAlAzar();
        // Blank or whitespace-only names fall back to "SALA".
        string nombre = string.IsNullOrWhiteSpace(p.Nombre) ? "SALA" : p.Nombre;
        // Aspecto neutro: el servidor maestro sólo orquesta.
        // Sala pública o privada y su cupo los manda el pedido; el dueño va con su perfil.
        var s = new SesionAnfitrion(new Aspecto(2, 0, -1), "SERVIDOR", p.Codigo, url, mapa, modo, nombre, p.Publica, true, p.Cupo,
            true, 0, p.Dueño);
        salas[p.Codigo] = new(s, p.Codigo);
        Console.WriteLine($"[maestro] NUEVA sala {p.Codigo} | {ModosDeJuego.Nombre(modo)} | cupo {p.Cupo} | {(p.Publica ? "publica" : "privada")}");
    }

    private sealed class SalaViva(SesionAnfitrion sesion, string codigo)
    {
        public readonly SesionAnfitrion Sesion = sesion;
        public readonly string Codigo = codigo;
        public float Vacia;
        // Le vio gente alguna vez: ganó la gracia entre humanos (ver GraciaAbandono)
        public bool TuvoGente;
        // Segundos desde el último vistazo republicado
        public float DesdeRepublicar;
        // Segundos que la sala lleva con la partida terminada
        public float Terminada;
        // Cantidad de humanos en el último vistazo republicado (para republicar al cambiar, no sólo en el reloj)
        public int UltimoPresentes = -1;
        // Último estado registrado, para loguear sólo las transiciones
        public EstadoSesion EstadoPrevio;
    }
}
