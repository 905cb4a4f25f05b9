// Stand-in for the ranking and licence actions of the maker's web server, the ones src/RankingRed.cs
// and src/Licencia.cs call: a=ranking on sala.php (weekly and all-time tables of the accounts on
// cuentas.php) and the licence server part, which always refuses: the key check (a=ver on
// cuentas.php) and the licence validation (a=validar on sala.php) answer a refusal with a reason;
// no key is known here and none is made.

namespace Stab.Servidores;

public sealed partial class ServidorWeb
{
    /// <summary>Lo que una cuenta lleva hecho en una tabla y un modo.</summary>
    private sealed class Marca
    {
        public int Puntos, Partidas, Victorias, Combo;
    }

    /// <summary>(cuenta, "semana" o "total", modo) -> marca.</summary>
    private readonly Dictionary<(string Id, string Tabla, int Modo), Marca> _marcas = new();

    /// <summary>
    /// La tabla pedida: las filas desde..desde+cuantos, las de los ids pedidos y, con yo=1, el
    /// puesto del que pide.
    /// </summary>
    private object Ranking(Dictionary<string, string> c)
    {
        string tabla = Campo(c, "tabla") == "total" ? "total" : "semana";
        int modo = Entero(c, "modo", -1);
        int desde = Math.Max(0, Entero(c, "desde", 0));
        int cuantos = Math.Clamp(Entero(c, "cuantos", 10), 0, 100);
        var ids = Campo(c, "ids").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Quien pide: la sesion que viaja con la libreta (u, t).
        Cuenta? yo = _cuentas.TryGetValue(Campo(c, "u"), out var q) && q.Tokens.Contains(Campo(c, "t")) ? q : null;

        var filas = Orden(tabla, modo);
        var r = new Dictionary<string, object>
        {
            ["desde"] = desde,
            ["total"] = filas.Count,
            ["top"] = filas.Skip(desde).Take(cuantos).Select(x => FilaDe(x, tabla, modo)).ToList(),
            ["amigos"] = filas.Where(x => ids.Contains(x.Id)).Select(x => FilaDe(x, tabla, modo)).ToList(),
        };
        if (Campo(c, "yo") == "1" && yo != null)
        {
            var m = MarcaDe(yo.Id, tabla, modo);
            r["yo"] = new { lugar = filas.IndexOf(yo) + 1, puntos = m.Puntos, victorias = m.Victorias, partidas = m.Partidas };
        }
        return r;
    }

    /// <summary>Todas las cuentas, de mas a menos puntos.</summary>
    private List<Cuenta> Orden(string tabla, int modo) => _cuentas.Values
        .Select(x => (Cuenta: x, Marca: MarcaDe(x.Id, tabla, modo)))
        .OrderByDescending(p => p.Marca.Puntos).ThenByDescending(p => p.Marca.Victorias).ThenBy(p => p.Cuenta.Nombre)
        .Select(p => p.Cuenta).ToList();

    private object FilaDe(Cuenta x, string tabla, int modo)
    {
        var m = MarcaDe(x.Id, tabla, modo);
        return new { id = x.Id, n = x.Nombre, pts = m.Puntos, par = m.Partidas, vic = m.Victorias, combo = m.Combo, c = x.Color, s = x.Skin, so = x.Sombrero };
    }

    /// <summary>La marca de una cuenta; modo -1 suma todos los modos.</summary>
    private Marca MarcaDe(string id, string tabla, int modo)
    {
        if (modo >= 0) return _marcas.TryGetValue((id, tabla, modo), out var m) ? m : new Marca();
        var todas = _marcas.Where(p => p.Key.Id == id && p.Key.Tabla == tabla).Select(p => p.Value).ToList();
        return new Marca
        {
            Puntos = todas.Sum(x => x.Puntos), Partidas = todas.Sum(x => x.Partidas),
            Victorias = todas.Sum(x => x.Victorias), Combo = todas.Select(x => x.Combo).DefaultIfEmpty(0).Max(),
        };
    }

    /// <summary>
    /// Anota partidas a un jugador (nadie las manda desde el juego, asi que la tabla se siembra
    /// con esto). Si no hay cuenta con ese nombre se crea una que no sirve para entrar (sin correo).
    /// Lo anotado en "semana" cuenta tambien en "total". Devuelve el id de la cuenta.
    /// </summary>
    public string Anotar(string nombre, string tabla, int modo, int puntos, int partidas, int victorias, int combo,
        int color = 0, int skin = 0, int sombrero = 0)
    {
        lock (_candado)
        {
            var cuenta = _cuentas.Values.FirstOrDefault(x => x.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase));
            if (cuenta is null)
            {
                cuenta = new Cuenta { Id = Aleatorio(8), Nombre = LimpiarNombre(nombre) ?? throw new ArgumentException("nombre"), Color = color, Skin = skin, Sombrero = sombrero };
                _cuentas[cuenta.Id] = cuenta;
            }
            foreach (string t in tabla == "semana" ? new[] { "semana", "total" } : new[] { "total" })
            {
                if (!_marcas.TryGetValue((cuenta.Id, t, modo), out var m)) _marcas[(cuenta.Id, t, modo)] = m = new Marca();
                m.Puntos += puntos;
                m.Partidas += partidas;
                m.Victorias += victorias;
                m.Combo = Math.Max(m.Combo, combo);
            }
            return cuenta.Id;
        }
    }

    /// <summary>La respuesta a la consulta y a la validacion de una llave: no hay llave que sirva.</summary>
    private static object LlaveRechazada => new Dictionary<string, string> { ["error"] = "llave", ["motivo"] = "desconocida" };
}
