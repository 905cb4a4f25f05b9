// Stand-in for sala.php / sala-pruebas.php, the room directory (src/Libreta.cs): abrir, pedir,
// pedidos, cerrar, encolar, desencolar, lista, buscar, entrar, mirar. The licence fields l and m
// that every request carries are not checked here (that is the real server's own business); the
// licence actions themselves are in ServidorWeb.Ranking.cs and always refuse.

using System.Net;
using System.Net.Sockets;

namespace Stab.Servidores;

public sealed partial class ServidorWeb
{
    private const string Alfabeto = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>Una sala anotada: donde esta su anfitrion y lo que dice su ficha.</summary>
    private sealed class Sala
    {
        public string Codigo = "";
        public IPEndPoint Anfitrion = null!;
        public string Nombre = "";
        public int Modo;
        public bool Publica = true;
        public int Cupo = 2;
        public int Jugadores = 1;
        /// <summary>Cuando se anoto o renovo por ultima vez (abrir, o mirar de su anfitrion).</summary>
        public long Renovada;
        /// <summary>Los invitados que llegaron por entrar y el anfitrion aun no miro.</summary>
        public readonly Queue<IPEndPoint> Invitados = new();
    }

    private sealed record Pedido(string Codigo, int Modo, int Cupo, string Nombre, bool Publica, string Dueño);

    /// <summary>Uno en la cola de un modo.</summary>
    private sealed class EnCola
    {
        public string Id = "";
        public int Modo;
        public int Cupo;
        public string Evitar = "";
        public long Visto;
        public long Llegada;
        public string Sala = "";
    }

    /// <summary>Una libreta (la de verdad o la de pruebas).</summary>
    private sealed class Libreta
    {
        public readonly Dictionary<string, Sala> Salas = new();
        public readonly List<Pedido> Pedidos = new();
        public readonly Dictionary<string, EnCola> Cola = new();
    }

    private readonly Libreta _libreta = new();
    private readonly Libreta _libretaPruebas = new();

    private Libreta LaLibreta(bool pruebas) => pruebas ? _libretaPruebas : _libreta;

    /// <summary>Cuanto sigue uno en la cola sin volver a preguntar (el cliente pregunta cada segundo).</summary>
    private const int VidaEnCola = 5;

    /// <summary>Cuanto sigue anotada una sala que nadie renueva: unas cuantas vueltas de las de 8 s del maestro.</summary>
    private const int VidaSala = 30;

    private object AtenderLibreta(Libreta l, Dictionary<string, string> c)
    {
        string codigo = Campo(c, "c").ToUpperInvariant();
        // Las salas que dejaron de renovarse ya no estan.
        foreach (var vieja in l.Salas.Values.Where(s => Ahora - s.Renovada > VidaSala).Select(s => s.Codigo).ToList())
            l.Salas.Remove(vieja);
        switch (Campo(c, "a"))
        {
            case "abrir":
            {
                if (!EsCodigo(codigo)) return Error("sala");
                if (Direccion(c) is not { } anfitrion) return Error("direccion");
                if (!l.Salas.TryGetValue(codigo, out var s))
                    l.Salas[codigo] = s = new Sala { Codigo = codigo };
                s.Anfitrion = anfitrion;
                s.Renovada = Ahora;
                // La forma corta solo renueva la direccion; la larga trae la ficha.
                if (c.ContainsKey("n")) s.Nombre = Campo(c, "n");
                s.Modo = Entero(c, "modo", s.Modo);
                if (c.ContainsKey("pub")) s.Publica = Entero(c, "pub", 1) != 0;
                s.Cupo = Entero(c, "cupo", s.Cupo);
                s.Jugadores = Entero(c, "jug", s.Jugadores);
                // Ya abierta: el pedido de este codigo, si quedaba, ya no hace falta.
                l.Pedidos.RemoveAll(p => p.Codigo == codigo);
                return new { ok = 1 };
            }

            case "pedir":
            {
                if (!EsCodigo(codigo)) return Error("sala");
                // Un codigo que ya juega o ya se pidio no se pide otra vez.
                if (l.Salas.ContainsKey(codigo) || l.Pedidos.Any(p => p.Codigo == codigo)) return Error("no");
                l.Pedidos.Add(new Pedido(codigo, Entero(c, "modo", 0), Entero(c, "cupo", 2), Campo(c, "n"),
                    Entero(c, "pub", 1) != 0, Campo(c, "due")));
                return new { ok = 1 };
            }

            case "pedidos":
            {
                // Cada pedido se entrega una sola vez: el maestro que lo leyo abre la sala.
                var lista = l.Pedidos.Select(p => new
                {
                    c = p.Codigo, modo = p.Modo, cupo = p.Cupo, n = p.Nombre, pub = p.Publica ? 1 : 0, due = p.Dueño,
                }).ToList();
                l.Pedidos.Clear();
                return new { pedidos = lista };
            }

            case "cerrar":
                if (!l.Salas.Remove(codigo)) return Error("sala");
                return new { ok = 1 };

            case "encolar":
                return Encolar(l, c);

            case "desencolar":
                l.Cola.Remove(Campo(c, "id"));
                return new { ok = 1 };

            case "lista":
                return new { salas = Fichas(l.Salas.Values) };

            case "buscar":
            {
                string q = Campo(c, "q").Trim();
                return new
                {
                    salas = Fichas(l.Salas.Values.Where(s => q.Length == 0
                        || s.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || s.Codigo.Contains(q, StringComparison.OrdinalIgnoreCase))),
                };
            }

            case "entrar":
            {
                if (!l.Salas.TryGetValue(codigo, out var s)) return Error("sala");
                if (Direccion(c) is not { } invitado) return Error("direccion");
                // El anfitrion lo vera con mirar, una vez.
                if (!s.Invitados.Contains(invitado)) s.Invitados.Enqueue(invitado);
                return new { anfitrion = new { ip = s.Anfitrion.Address.ToString(), p = s.Anfitrion.Port } };
            }

            case "mirar":
            {
                if (!l.Salas.TryGetValue(codigo, out var s)) return Error("sala");
                // Un anfitrion que pregunta por sus invitados sigue ahi, aunque no republique.
                s.Renovada = Ahora;
                if (s.Invitados.Count == 0) return new { ok = 1 };
                var i = s.Invitados.Dequeue();
                return new { invitado = new { ip = i.Address.ToString(), p = i.Port } };
            }

            case "ranking":
                return Ranking(c);

            case "validar":
                return LlaveRechazada;

            default:
                return Error("pedido");
        }
    }

    private static bool EsCodigo(string codigo) => codigo.Length == 5 && codigo.All(Alfabeto.Contains);

    /// <summary>La IPv4 y el puerto que trae el pedido, o null si no sirven.</summary>
    private static IPEndPoint? Direccion(Dictionary<string, string> c) =>
        IPAddress.TryParse(Campo(c, "ip"), out var ip) && ip.AddressFamily == AddressFamily.InterNetwork
        && Entero(c, "p", 0) is >= 1 and <= 65535
            ? new IPEndPoint(ip, Entero(c, "p", 0)) : null;

    private static List<object> Fichas(IEnumerable<Sala> salas) => salas
        .OrderBy(s => s.Codigo)
        .Select(s => (object)new { c = s.Codigo, n = s.Nombre, modo = s.Modo, jug = s.Jugadores, cupo = s.Cupo, priv = s.Publica ? 0 : 1 })
        .ToList();

    /// <summary>
    /// La cola de un modo: primero una sala publica de ese modo y cupo con lugar (que no sea la
    /// que pide evitar); si no hay, cuando los que esperan llenan el cupo se pide una sala nueva
    /// para el maestro y se les da su codigo.
    /// </summary>
    private object Encolar(Libreta l, Dictionary<string, string> c)
    {
        string id = Campo(c, "id");
        if (id.Length == 0) return Error("no");
        int modo = Entero(c, "modo", 0), cupo = Entero(c, "cupo", 2);
        if (cupo < 1) return Error("no");
        long ahora = Ahora;
        // Los que dejaron de preguntar ya no esperan.
        foreach (var viejo in l.Cola.Values.Where(e => ahora - e.Visto > VidaEnCola).Select(e => e.Id).ToList())
            l.Cola.Remove(viejo);

        if (!l.Cola.TryGetValue(id, out var yo) || yo.Modo != modo || yo.Cupo != cupo)
            l.Cola[id] = yo = new EnCola { Id = id, Modo = modo, Cupo = cupo, Llegada = ahora };
        yo.Visto = ahora;
        yo.Evitar = Campo(c, "no").ToUpperInvariant();

        if (yo.Sala.Length == 0)
        {
            // Una sala publica ya abierta con lugar, contando a los de la cola que ya mandamos ahi.
            var abierta = l.Salas.Values.FirstOrDefault(s => s.Publica && s.Modo == modo && s.Cupo == cupo
                && s.Codigo != yo.Evitar
                && s.Jugadores + l.Cola.Values.Count(e => e.Sala == s.Codigo) < s.Cupo);
            if (abierta != null)
                yo.Sala = abierta.Codigo;
        }
        if (yo.Sala.Length == 0)
        {
            var juntos = l.Cola.Values.Where(e => e.Sala.Length == 0 && e.Modo == modo && e.Cupo == cupo)
                .OrderBy(e => e.Llegada).Take(cupo).ToList();
            if (juntos.Count >= cupo)
            {
                string codigo = CodigoNuevo(l);
                l.Pedidos.Add(new Pedido(codigo, modo, cupo, "", true, ""));
                foreach (var e in juntos) e.Sala = codigo;
            }
        }
        int cuantos = yo.Sala.Length > 0
            ? l.Cola.Values.Count(e => e.Sala == yo.Sala)
            : l.Cola.Values.Count(e => e.Sala.Length == 0 && e.Modo == modo && e.Cupo == cupo);
        return new { cuantos, cupo, sala = yo.Sala };
    }

    private static string CodigoNuevo(Libreta l)
    {
        while (true)
        {
            string codigo = new(Enumerable.Range(0, 5).Select(_ => Alfabeto[Random.Shared.Next(Alfabeto.Length)]).ToArray());
            if (!l.Salas.ContainsKey(codigo) && l.Pedidos.All(p => p.Codigo != codigo)) return codigo;
        }
    }
}
