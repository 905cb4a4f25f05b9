// Stand-in for cuentas.php: accounts (src/CuentaLocal.cs: crear, entrar, canjear, latido, aspecto,
// olvide, resetear, nombre, salir) and friends and chat (src/AmigosRed.cs: buscar, pendientes,
// nombres, amigos, solicitar, aceptar, rechazar, quitar, invitar, mensajar, usarinv, chat, charlas).
// Passwords are kept salted and hashed, tokens are random. No account ever gets a key: canjear and
// the key check always refuse and llaveOk is always 0.

using System.Security.Cryptography;
using System.Text;

namespace Stab.Servidores;

public sealed partial class ServidorWeb
{
    private sealed class Cuenta
    {
        public string Id = "";
        public string Correo = "";
        public byte[] Sal = [];
        public byte[] Hash = [];
        public string Nombre = "";
        public long NombreCambiado;
        public readonly HashSet<string> Tokens = new();
        public int Color, Skin, Sombrero;
        public long Visto;
        public readonly HashSet<string> Amigos = new();
        /// <summary>Ids de los que le pidieron amistad y no contesto.</summary>
        public readonly List<string> Solicitudes = new();
        /// <summary>La invitacion a sala que el proximo latido entrega, una vez.</summary>
        public (string Codigo, string De, long Ts)? Invitacion;
        public (string Codigo, long Vence)? Reseteo;
    }

    private sealed class Mensaje
    {
        public string De = "";
        public string Para = "";
        public string Texto = "";
        public long Ts;
        public bool Leido;
    }

    private readonly Dictionary<string, Cuenta> _cuentas = new();
    private readonly List<Mensaje> _mensajes = new();

    /// <summary>Cuanto dura en linea una cuenta tras su ultimo pedido (el latido es cada 15 s).</summary>
    private const int VidaEnLinea = 45;
    private const int VidaInvitacion = 60;
    private const int VidaCodigo = 15 * 60;

    private object Cuentas(Dictionary<string, string> c)
    {
        string a = Campo(c, "a");
        // Los pedidos sin sesion vienen por el correo, siempre limpio.
        string correo = Campo(c, "correo").Trim().ToLowerInvariant();
        switch (a)
        {
            // La llave se mira sin cuenta: nunca sirve.
            case "ver":
                return LlaveRechazada;

            case "crear":
            {
                string clave = Campo(c, "clave");
                if (correo.Length < 5 || !correo.Contains('@') || !correo.Contains('.')) return Error("correo");
                if (clave.Length < 4) return Error("clave");
                if (_cuentas.Values.Any(x => x.Correo == correo)) return Error("existe");
                if (LimpiarNombre(Campo(c, "n")) is not { } nombre) return Error("nombre");
                if (NombreUsado(nombre, "")) return Error("nombreusado");
                // La llave (l) no se canjea aqui: la cuenta nace sin llave.
                var cuenta = new Cuenta { Id = Aleatorio(8), Correo = correo, Nombre = nombre };
                PonerClave(cuenta, clave);
                _cuentas[cuenta.Id] = cuenta;
                return Sesion(cuenta);
            }

            case "entrar":
            {
                var cuenta = PorCorreo(correo);
                if (cuenta is null) return Error("desconocida");
                if (!ClaveBuena(cuenta, Campo(c, "clave"))) return Error("clave");
                return Sesion(cuenta);
            }

            case "olvide":
            {
                var cuenta = PorCorreo(correo);
                // Sin decir si el correo existe.
                if (cuenta is null) return new { ok = 1 };
                string codigo = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                cuenta.Reseteo = (codigo, Ahora + VidaCodigo);
                Console.WriteLine($"[cuentas] codigo para {correo}: {codigo}");
                return new { ok = 1 };
            }

            case "resetear":
            {
                var cuenta = PorCorreo(correo);
                if (cuenta is null) return Error("desconocida");
                if (cuenta.Reseteo is not { } r || r.Codigo != Campo(c, "codigo").Trim()) return Error("codigo");
                if (Ahora > r.Vence) return Error("vencido");
                string clave = Campo(c, "clave");
                if (clave.Length < 4) return Error("clave");
                PonerClave(cuenta, clave);
                cuenta.Reseteo = null;
                // Con la contraseña nueva, las sesiones viejas se cierran.
                cuenta.Tokens.Clear();
                return new { ok = 1 };
            }
        }

        // Lo demas es con la sesion abierta.
        if (!_cuentas.TryGetValue(Campo(c, "id"), out var yo) || !yo.Tokens.Contains(Campo(c, "tk")))
            return Error("sesion");
        yo.Visto = Ahora;
        switch (a)
        {
            case "canjear":
                // Ninguna llave es buena aqui.
                return Error("llave");

            case "latido":
            {
                object? inv = null;
                if (yo.Invitacion is { } i)
                {
                    if (Ahora - i.Ts < VidaInvitacion) inv = new { c = i.Codigo, de = i.De };
                    yo.Invitacion = null;
                }
                var r = new Dictionary<string, object>
                {
                    ["llaveOk"] = 0,
                    ["sol"] = yo.Solicitudes.Count,
                    ["msj"] = _mensajes.Count(m => m.Para == yo.Id && !m.Leido),
                };
                if (inv != null) r["inv"] = inv;
                return r;
            }

            case "aspecto":
                yo.Color = Entero(c, "c", yo.Color);
                yo.Skin = Entero(c, "s", yo.Skin);
                yo.Sombrero = Entero(c, "so", yo.Sombrero);
                return new { ok = 1 };

            case "nombre":
            {
                if (LimpiarNombre(Campo(c, "n")) is not { } nombre) return Error("nombre");
                if (nombre == yo.Nombre) return new { n = nombre };
                if (NombreUsado(nombre, yo.Id)) return Error("nombreusado");
                if (yo.NombreCambiado >= LunesPasado()) return Error("semana");
                yo.Nombre = nombre;
                yo.NombreCambiado = Ahora;
                return new { n = nombre };
            }

            case "salir":
                yo.Tokens.Remove(Campo(c, "tk"));
                return new { ok = 1 };

            case "buscar":
            {
                string q = Campo(c, "q").Trim();
                if (q.Length == 0) return new { lista = new List<object>() };
                return new
                {
                    lista = Jugadores(_cuentas.Values
                        .Where(x => x.Id != yo.Id && x.Nombre.Contains(q, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => !x.Nombre.Equals(q, StringComparison.OrdinalIgnoreCase)).ThenBy(x => x.Nombre)
                        .Take(20)),
                };
            }

            case "pendientes":
                return new { lista = Jugadores(yo.Solicitudes.Select(id => _cuentas[id])) };

            case "nombres":
                return new
                {
                    lista = Jugadores(Campo(c, "ids").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Distinct().Where(_cuentas.ContainsKey).Select(id => _cuentas[id])),
                };

            case "amigos":
                return new { lista = Jugadores(yo.Amigos.Select(id => _cuentas[id]).OrderBy(x => x.Nombre)) };

            case "charlas":
                return Charlas(yo);
        }

        // Lo que sigue es con otro jugador.
        if (a is not ("solicitar" or "aceptar" or "rechazar" or "quitar" or "invitar" or "mensajar" or "usarinv" or "chat"))
            return Error("pedido");
        if (!_cuentas.TryGetValue(Campo(c, "amigo"), out var otro)) return Error("desconocida");
        if (otro == yo) return Error("no");
        switch (a)
        {
            case "solicitar":
                if (yo.Amigos.Contains(otro.Id)) return Error("no");
                // Si el otro ya me lo habia pedido, quedamos amigos.
                if (yo.Solicitudes.Remove(otro.Id))
                {
                    yo.Amigos.Add(otro.Id);
                    otro.Amigos.Add(yo.Id);
                }
                else if (!otro.Solicitudes.Contains(yo.Id))
                    otro.Solicitudes.Add(yo.Id);
                return new { ok = 1 };

            case "aceptar":
                if (!yo.Solicitudes.Remove(otro.Id)) return Error("no");
                yo.Amigos.Add(otro.Id);
                otro.Amigos.Add(yo.Id);
                return new { ok = 1 };

            case "rechazar":
                if (!yo.Solicitudes.Remove(otro.Id)) return Error("no");
                return new { ok = 1 };

            case "quitar":
                if (!yo.Amigos.Remove(otro.Id)) return Error("no");
                otro.Amigos.Remove(yo.Id);
                return new { ok = 1 };
        }

        // Con amigos nada mas.
        if (!yo.Amigos.Contains(otro.Id)) return Error("no");
        switch (a)
        {
            case "invitar":
            {
                string codigo = Campo(c, "c").ToUpperInvariant();
                if (!EsCodigo(codigo)) return Error("sala");
                Anotar(yo, otro, "/inv " + codigo);
                otro.Invitacion = (codigo, yo.Nombre, Ahora);
                return new { ok = 1 };
            }

            case "mensajar":
            {
                string t = Campo(c, "t").Trim();
                if (t.Length == 0) return Error("no");
                Anotar(yo, otro, t);
                return new { ok = 1 };
            }

            case "usarinv":
                // Las invitaciones del amigo en este chat ya no sirven.
                _mensajes.RemoveAll(m => m.De == otro.Id && m.Para == yo.Id && m.Texto.StartsWith("/inv ", StringComparison.Ordinal));
                if (yo.Invitacion is { } i && i.De == otro.Nombre) yo.Invitacion = null;
                return new { ok = 1 };

            case "chat":
            {
                var charla = _mensajes.Where(m => (m.De == yo.Id && m.Para == otro.Id) || (m.De == otro.Id && m.Para == yo.Id)).ToList();
                var lista = charla.Select(m => (object)new { de = m.De, t = m.Texto, ts = m.Ts }).ToList();
                // Leerlo lo deja leido.
                foreach (var m in charla.Where(m => m.Para == yo.Id)) m.Leido = true;
                return new { lista };
            }
        }

        return Error("pedido");
    }

    /// <summary>Las charlas: con quien hay mensajes, cuantos sin leer y el ultimo.</summary>
    private object Charlas(Cuenta yo) => new
    {
        lista = _mensajes.Where(m => m.De == yo.Id || m.Para == yo.Id)
            .GroupBy(m => m.De == yo.Id ? m.Para : m.De)
            .Where(g => _cuentas.ContainsKey(g.Key))
            .Select(g => (Otro: _cuentas[g.Key], Ultimo: g.Last(), Nuevos: g.Count(m => m.Para == yo.Id && !m.Leido)))
            .OrderByDescending(x => x.Ultimo.Ts)
            .Select(x => (object)new { id = x.Otro.Id, n = x.Otro.Nombre, con = EnLinea(x.Otro), nuevos = x.Nuevos, ult = x.Ultimo.Texto, ts = x.Ultimo.Ts })
            .ToList(),
    };

    private void Anotar(Cuenta de, Cuenta para, string texto) =>
        _mensajes.Add(new Mensaje { De = de.Id, Para = para.Id, Texto = texto, Ts = Ahora });

    /// <summary>La cuenta de ese correo; las sembradas sin correo no se encuentran asi.</summary>
    private Cuenta? PorCorreo(string correo) =>
        correo.Length == 0 ? null : _cuentas.Values.FirstOrDefault(x => x.Correo == correo);

    private static List<object> Jugadores(IEnumerable<Cuenta> cuentas) =>
        cuentas.Select(x => (object)new { id = x.Id, n = x.Nombre, con = EnLinea(x) }).ToList();

    private static int EnLinea(Cuenta x) => Ahora - x.Visto <= VidaEnLinea ? 1 : 0;

    /// <summary>Abre una sesion nueva: el id, el token, el nombre y, siempre, sin llave.</summary>
    private static object Sesion(Cuenta cuenta)
    {
        string tk = Aleatorio(16);
        cuenta.Tokens.Add(tk);
        cuenta.Visto = Ahora;
        return new { id = cuenta.Id, tk, n = cuenta.Nombre, llaveOk = 0 };
    }

    /// <summary>De 2 a 10 caracteres visibles, sin espacios de sobra; null si no sirve.</summary>
    private static string? LimpiarNombre(string texto)
    {
        string n = string.Join(' ', texto.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (n.Length is < 2 or > 10 || n.Any(char.IsControl)) return null;
        return n;
    }

    private bool NombreUsado(string nombre, string salvo) =>
        _cuentas.Values.Any(x => x.Id != salvo && x.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase));

    /// <summary>El lunes 00:00 (UTC) de esta semana, en segundos.</summary>
    private static long LunesPasado()
    {
        var hoy = DateTime.UtcNow.Date;
        return new DateTimeOffset(hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7)), TimeSpan.Zero).ToUnixTimeSeconds();
    }

    private static void PonerClave(Cuenta cuenta, string clave)
    {
        cuenta.Sal = RandomNumberGenerator.GetBytes(16);
        cuenta.Hash = Derivar(clave, cuenta.Sal);
    }

    private static bool ClaveBuena(Cuenta cuenta, string clave) =>
        CryptographicOperations.FixedTimeEquals(cuenta.Hash, Derivar(clave, cuenta.Sal));

    private static byte[] Derivar(string clave, byte[] sal) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(clave), sal, 20_000, HashAlgorithmName.SHA256, 32);

    private static string Aleatorio(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
}
