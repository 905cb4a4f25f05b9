namespace Stab;

using System.Net;
using System.Text.Json;

/// <summary>
/// Habla con la libreta de salas por HTTP: la sala registra su dirección bajo un código,
/// los jugadores la listan, la buscan, entran o miran, y se puede pedir una sala o
/// ponerse en la cola de un modo.
/// </summary>
public sealed class Libreta(string baseUrl)
{
    /// <summary>La llave que se manda a la libreta; la versión de prueba usa la suya.</summary>
    private static string Llave => Actualizacion.DePrueba ? "LLAVE_LIBRETA_PRUEBAS" : "LLAVE_LIBRETA";
    public string Base { get; } = baseUrl;
    /// <summary>
    /// This is empty after a successful answer. Otherwise it holds the message from the last failed
    /// request.
    /// </summary>
    public string Problema { get; private set; } = "";
    /// <summary>
    /// There is one shared client for every Libreta. If a request runs past five seconds it ends in
    /// a TaskCanceledException, which Pedir reports as no answer.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>La sala abre su cara: registra su IP y puerto para el código que pasamos.</summary>
    public Task<bool> Abrir(string codigo, IPEndPoint mio) => Simple($"a=abrir&c={codigo}&ip={mio.Address}&p={mio.Port}");

    /// <summary>Datos para la ficha de la lista: nombre, modo, si acepta conectar sola y el cupo de jugadores.</summary>
    public Task<bool> Abrir(string codigo, IPEndPoint mio, string nombre, int modo, bool publica, int cupo, bool servidor = false, int jugadores = 1) =>
        Simple($"a=abrir&c={codigo}&ip={mio.Address}&p={mio.Port}&n={Uri.EscapeDataString(nombre)}&modo={modo}&pub={(publica ? 1 : 0)}&cupo={cupo}&srv={(servidor ? 1 : 0)}&jug={jugadores}");

    /// <summary>
    /// Pide a la libreta una sala con su código, modo, cupo, nombre y dueño.
    /// </summary>
    public Task<bool> PedirSala(string codigo, int modo, int cupo, string nombre, bool publica, string dueño) =>
        Simple($"a=pedir&c={codigo}&modo={modo}&cupo={cupo}&pub={(publica ? 1 : 0)}&n={Uri.EscapeDataString(nombre)}&due={Uri.EscapeDataString(dueño)}");

    /// <summary>
    /// Una sala pedida a la libreta: el código, el modo, el cupo, el nombre, si es pública y su dueño.
    /// </summary>
    public readonly record struct PedidoSala(string Codigo, int Modo, int Cupo, string Nombre, bool Publica, string Dueño);

    public Task<bool> Cerrar(string codigo) => Simple("a=cerrar&c=" + codigo);

    /// <summary>Cuántos esperan en la cola, el cupo y la sala, si ya tocó.</summary>
    public readonly record struct EstadoCola(int Cuantos, int Cupo, string Sala);

    /// <summary>
    /// Entra a la cola de un modo. <paramref name="evitar"/> pide no recibir esa sala.
    /// </summary>
    public async Task<EstadoCola?> Encolar(string id, int modo, int cupo, string evitar = "")
    {
        // The "no" parameter is only sent when there is a room to avoid.
        string no = evitar.Length > 0 ? "&no=" + Uri.EscapeDataString(evitar) : "";
        var j = await Pedir($"a=encolar&id={id}&modo={modo}&cupo={cupo}{no}");
        if (j is not { } e) return null;
        // If the answer leaves out a field, the queue counts only us, keeps the cupo that was
        // asked for, and has no room assigned yet.
        return new EstadoCola(
            e.TryGetProperty("cuantos", out var c) ? c.GetInt32() : 1,
            e.TryGetProperty("cupo", out var q) ? q.GetInt32() : cupo,
            e.TryGetProperty("sala", out var s) ? s.GetString() ?? "" : "");
    }

    public Task<bool> Desencolar(string id) => Simple("a=desencolar&id=" + id);

    /// <summary>
    /// True only when the service answered and the answer carried no "error" field. Problema
    /// explains any false.
    /// </summary>
    private async Task<bool> Simple(string consulta) => (await Pedir(consulta)).HasValue;

    /// <summary>
    /// Las salas pedidas que la libreta tiene anotadas; las que vienen sin código se saltan.
    /// </summary>
    public async Task<List<PedidoSala>> LeerPedidos()
    {
        var salidas = new List<PedidoSala>();
        var j = await Pedir("a=pedidos");
        if (j is not { } raiz || !raiz.TryGetProperty("pedidos", out var lista) || lista.ValueKind != JsonValueKind.Array)
            return salidas;
        foreach (var el in lista.EnumerateArray())
        {
            string codigo = el.TryGetProperty("c", out var c) ? c.GetString() ?? "" : "";
            // An entry without a code can't be marked or joined, so it is left out of the result.
            if (codigo.Length == 0) continue;
            salidas.Add(new PedidoSala(
                codigo,
                el.TryGetProperty("modo", out var m) ? m.GetInt32() : 0,
                el.TryGetProperty("cupo", out var q) ? q.GetInt32() : 2,
                el.TryGetProperty("n", out var n) ? n.GetString() ?? "" : "",
                !el.TryGetProperty("pub", out var p) || p.GetInt32() != 0,
                el.TryGetProperty("due", out var d) ? d.GetString() ?? "" : ""));
        }
        return salidas;
    }

    /// <summary>Todas las salas de la lista.</summary>
    public Task<List<SalaListada>> Lista() => LeerSalas("a=lista");

    /// <summary>Las salas que coinciden con el término buscado.</summary>
    public Task<List<SalaListada>> Buscar(string termino) => LeerSalas("a=buscar&q=" + Uri.EscapeDataString(termino));

    private async Task<List<SalaListada>> LeerSalas(string consulta)
    {
        var salidas = new List<SalaListada>();
        var j = await Pedir(consulta);
        // A failed request and an answer without a "salas" array both give an empty list, so
        // callers can't tell them apart. Check Problema to see which one it was.
        if (j is not { } raiz || !raiz.TryGetProperty("salas", out var lista) || lista.ValueKind != JsonValueKind.Array)
            return salidas;
        foreach (var el in lista.EnumerateArray())
        {
            string codigo = el.TryGetProperty("c", out var c) ? c.GetString() ?? "" : "";
            string nombre = el.TryGetProperty("n", out var n) ? n.GetString() ?? "" : "";
            salidas.Add(new SalaListada(
                codigo,
                nombre,
                el.TryGetProperty("modo", out var m) ? m.GetInt32() : 0,
                el.TryGetProperty("jug", out var g) ? g.GetInt32() : 1,
                el.TryGetProperty("cupo", out var q) ? q.GetInt32() : 2,
                el.TryGetProperty("priv", out var p) && p.GetInt32() != 0));
        }
        return salidas;
    }

    /// <summary>Entra a la sala del código: devuelve la dirección del anfitrión.</summary>
    public async Task<IPEndPoint?> Entrar(string codigo, IPEndPoint mio) =>
        Leer(await Pedir($"a=entrar&c={codigo}&ip={mio.Address}&p={mio.Port}"), "anfitrion");

    /// <summary>Mira la sala del código: devuelve la dirección del invitado.</summary>
    public async Task<IPEndPoint?> Mirar(string codigo) => Leer(await Pedir("a=mirar&c=" + codigo), "invitado");

    /// <summary>Lo que viaja de la cuenta que tengas abierta; sin cuenta, no viaja nada.</summary>
    private static string Sesion() => CuentaLocal.SesionAbierta
        ? "&u=" + Uri.EscapeDataString(CuentaLocal.Id) + "&t=" + Uri.EscapeDataString(CuentaLocal.Token)
        : "";

    /// <summary>
    /// La libreta dice en claro qué no te dejó jugar.
    /// </summary>
    private static string Motivo(JsonElement json) => (json.TryGetProperty("motivo", out var t) ? t.GetString() : null) switch
    {
        "desconocida" => "Tu llave no existe",
        "revocada" => "Tu llave fue dada de baja",
        "otra_maquina" => "Tu llave ya se usa en otra PC",
        "sesion" => "Tu sesion se cerro: entra de nuevo a tu cuenta",
        _ => "Hace falta una llave para jugar online",
    };

    /// <summary>
    /// Manda la consulta con la llave, la licencia, la máquina y la sesión. Si la libreta
    /// contesta con un error o no contesta, deja el motivo en <see cref="Problema"/> y devuelve null.
    /// </summary>
    internal async Task<JsonElement?> Pedir(string consulta)
    {
        try
        {
            // Every request carries the service key, the license, the machine and the open
            // session, if there is one. Only the license key and the session values are escaped
            // here.
            using var doc = JsonDocument.Parse(await Http.GetStringAsync($"{Base}?{consulta}&k={Llave}&l={Uri.EscapeDataString(Licencia.Llave)}&m={Licencia.Maquina}{Sesion()}"));
            // An "error" field means the request was refused, even though the service sent valid
            // JSON.
            if (doc.RootElement.TryGetProperty("error", out var msg))
            {
                Problema = msg.GetString() switch
                {
                    "sala" => "Ese codigo no existe o ya se cerro",
                    "direccion" => "La libreta rechazo la direccion",
                    "no" => "La libreta no me deja entrar",
                    "llave" => Motivo(doc.RootElement),
                    _ => "La libreta no entendio el pedido",
                };
                return null;
            }
            Problema = "";
            // The document is disposed when the method returns, so the root has to be cloned to
            // stay usable afterwards.
            return doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            // Any failure, including a body that isn't JSON, ends here as a null result with a
            // message.
            Problema = ex is TaskCanceledException ? "La libreta no contesta" : "No pude llegar a la libreta";
            return null;
        }
    }

    private static IPEndPoint? Leer(JsonElement? json, string campo)
    {
        // No answer, or a missing or non-object field, means there is no peer address.
        if (json is not { } raiz || !raiz.TryGetProperty(campo, out var p) || p.ValueKind != JsonValueKind.Object)
            return null;
        string ip = p.GetProperty("ip").GetString()!;
        int puerto = p.GetProperty("p").GetInt32();
        // An IP that doesn't parse gives null rather than an exception.
        return IPAddress.TryParse(ip, out var direccion) ? new IPEndPoint(direccion, puerto) : null;
    }

    /// <summary>Una sala de la libreta: el código para marcarla y los datos que trae de la sala misma.</summary>
    public readonly record struct SalaListada(string Codigo, string Nombre, int Modo, int Jugadores, int Cupo, bool Privada);
}
