// Stand-in for the ranking and licence actions of the maker's web server, the ones the classes
// RankingRed and Licencia call (see /work/coord/api-backend.md): a=ranking (weekly and all-time
// tables of the accounts on cuentas.php) and the licence server part, which always refuses: the key
// check (a=ver) and the licence validation (a=validar) answer a refusal with a reason; no key is
// known here and none is made.

namespace Stab.Servidores;

public sealed partial class ServidorWeb
{
    /// <summary>Lo que una cuenta lleva hecho en una tabla y un modo.</summary>
    private sealed class Marca
    {
        public int Puntos, Partidas, Victorias, Combo;
    }

    /// <summary>(cuenta, "semana" o "total", modo) -> marca. La semana vale desde el lunes.</summary>
    private readonly Dictionary<(string Id, string Tabla, int Modo), Marca> _marcas = new();
    private long _semana = LunesPasado();

    /// <summary>
    /// La tabla pedida: las filas desde..desde+cuantos, las de los ids pedidos, la del que pide
    /// (yo=1) y la del primero de los ids con su puesto.
    /// </summary>
    private object Ranking(Dictionary<string, string> c)
    {
        string tabla = Campo(c, "tabla") == "total" ? "total" : "semana";
        int modo = Entero(c, "modo", -1);
        int desde = Math.Max(0, Entero(c, "desde", 0));
        int cuantos = Math.Clamp(Entero(c, "cuantos", 10), 0, 100);
        var ids = Campo(c, "ids").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList();
        // Quien pide: la sesion de la libreta (u, t) o la de cuentas.php (id, tk).
        string quien = Campo(c, "u").Length > 0 ? Campo(c, "u") : Campo(c, "id");
        string token = Campo(c, "t").Length > 0 ? Campo(c, "t") : Campo(c, "tk");
        Cuenta? yo = _cuentas.TryGetValue(quien, out var q) && q.Tokens.Contains(token) ? q : null;

        var filas = Orden(tabla, modo);
        object Fila(int i) => FilaDe(filas[i], tabla, modo);
        var r = new Dictionary<string, object>
        {
            ["desde"] = desde,
            ["total"] = filas.Count,
            ["top"] = Enumerable.Range(desde, Math.Max(0, Math.Min(cuantos, filas.Count - desde))).Select(Fila).ToList(),
            ["amigos"] = filas.Select((x, i) => (x, i)).Where(p => ids.Contains(p.x.Id)).Select(p => Fila(p.i)).ToList(),
        };
        if (Campo(c, "yo") == "1" && yo != null)
        {
            int lugar = filas.IndexOf(yo) + 1;
            var m = MarcaDe(yo.Id, tabla, modo);
            r["yo"] = new { lugar, puntos = m.Puntos, victorias = m.Victorias, partidas = m.Partidas };
        }
        var mia = ids.Count > 0 && _cuentas.TryGetValue(ids[0], out var primera) ? primera : yo;
        if (mia != null && filas.IndexOf(mia) is int puesto and >= 0)
        {
            var m = MarcaDe(mia.Id, tabla, modo);
            r["mi"] = new
            {
                id = mia.Id, n = mia.Nombre, pts = m.Puntos, par = m.Partidas, vic = m.Victorias, combo = m.Combo,
                c = mia.Color, s = mia.Skin, so = mia.Sombrero, puesto = puesto + 1,
            };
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
        // El lunes la tabla de la semana empieza de cero.
        if (LunesPasado() != _semana)
        {
            _semana = LunesPasado();
            foreach (var k in _marcas.Keys.Where(k => k.Tabla == "semana").ToList()) _marcas.Remove(k);
        }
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
            MarcaDe(cuenta.Id, "semana", 0);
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

    /// <summary>La validacion de la licencia: no hay llave que sirva.</summary>
    private static object Validar(Dictionary<string, string> c) =>
        new Dictionary<string, string> { ["error"] = "llave", ["motivo"] = "desconocida" };

    /// <summary>La consulta de una llave antes de usarla: tampoco.</summary>
    private static object Ver(Dictionary<string, string> c) =>
        new Dictionary<string, string> { ["error"] = "llave", ["motivo"] = "desconocida" };
}
