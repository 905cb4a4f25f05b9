/*
 * Sends each account-network action (search, friend requests, friend list, invites, chat) as a
 * form POST to one endpoint, and every public method only builds a field dictionary whose "a" key
 * names the action. All calls go through Pedir, which adds the session fields, posts and parses
 * the reply as JSON. PedirOk turns that reply into success or failure, while PedirLista, Chat and
 * Charlas read its "lista" array into records. A failure anywhere along that path comes back as
 * false or an empty list, not an exception.
 */
using System.Net.Http;
using System.Text.Json;

namespace Stab;

/// La red de cuentas: buscar a otros jugadores, pedirles, aceptarles,
/// y ver quiénes son tus amigos. Habla con cuentas.php, junto a sala.php.
///
/// Si no hay sesión abierta, cada llamada se queda en nada: false y listas
/// vacías. Y si no hay red, también.
public static class AmigosRed
{
    static string Url => Licencia.Raiz("https://juegos.example/stab/sala.php") + "/cuentas.php";

    /// <summary>
    /// One client is shared by all requests; after eight seconds a request throws, and Pedir
    /// catches that and returns null.
    /// </summary>
    static readonly HttpClient Http = new()
    { Timeout = TimeSpan.FromSeconds(8) };

    /// Quién, como lo verían en la lista.
    public readonly record struct Jugador(string Id, string Nombre, bool Con);

    /// <summary>
    /// IdPorNombre below keeps only a case-insensitive exact match from these results; when none
    /// exists, FirstOrDefault yields a default Jugador whose Id is null.
    /// </summary>
    public static Task<List<Jugador>> Buscar(string termino) =>
        PedirLista(new() { ["a"] = "buscar", ["q"] = termino });

    /// El id de quien tiene ese nombre exacto (sin mirar mayúsculas); null si no hay nadie.
    public static async Task<string?> IdPorNombre(string nombre) =>
        (await Buscar(nombre)).FirstOrDefault(h => h.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase)).Id;

    /// A quiénes te quieren tener de amigo y aún no has contestado.
    public static Task<List<Jugador>> Pendientes() =>
        PedirLista(new() { ["a"] = "pendientes" });

    /// Los nombres de esas cuentas.
    public static Task<List<Jugador>> NombresDe(IEnumerable<string> ids) =>
        PedirLista(new() { ["a"] = "nombres", ["ids"] = string.Join(",", ids) });

    public static Task<List<Jugador>> Lista() => PedirLista(new() { ["a"] = "amigos" });

    public static Task<bool> Solicitar(string id) =>
        PedirOk(new() { ["a"] = "solicitar", ["amigo"] = id });

    public static Task<bool> Aceptar(string id) =>
        PedirOk(new() { ["a"] = "aceptar", ["amigo"] = id });

    public static Task<bool> Rechazar(string id) =>
        PedirOk(new() { ["a"] = "rechazar", ["amigo"] = id });

    public static Task<bool> Quitar(string id) =>
        PedirOk(new() { ["a"] = "quitar", ["amigo"] = id });

    public static Task<bool> Invitar(string id, string codigo) =>
        PedirOk(new() { ["a"] = "invitar", ["amigo"] = id, ["c"] = codigo });

    /// Un mensaje al amigo.
    public static Task<bool> Mandar(string id, string texto) =>
        PedirOk(new() { ["a"] = "mensajar", ["amigo"] = id, ["t"] = texto });

    public static Task<bool> InvitacionUsada(string id) =>
        PedirOk(new() { ["a"] = "usarinv", ["amigo"] = id });

    /// Lo que os dijisteis.
    public static async Task<List<Mensaje>> Chat(string id)
    {
        var lista = new List<Mensaje>();
        // A null reply (no session, network or parse failure) and a reply without a "lista" array
        // both give the empty list.
        if (await Pedir(new() { ["a"] = "chat", ["amigo"] = id }) is not { } r)
            return lista;
        if (!r.TryGetProperty("lista", out var l) || l.ValueKind != JsonValueKind.Array)
            return lista;
        // A missing "de" or "t" becomes an empty string, and a missing "ts" becomes 0.
        foreach (var m in l.EnumerateArray())
            lista.Add(new Mensaje(
                m.TryGetProperty("de", out var d) ? d.GetString() ?? "" : "",
                m.TryGetProperty("t",  out var t) ? t.GetString() ?? "" : "",
                m.TryGetProperty("ts", out var s) ? s.GetInt64() : 0));
        return lista;
    }

    /// De quién tienes chateo, con cuántos mensajes nuevos y el último.
    public readonly record struct Charla(string Id, string Nombre, bool Con, int Nuevos, string Ultimo, long Ts);

    public static async Task<List<Charla>> Charlas()
    {
        var lista = new List<Charla>();
        if (await Pedir(new() { ["a"] = "charlas" }) is not { } r)
            return lista;
        if (!r.TryGetProperty("lista", out var l) || l.ValueKind != JsonValueKind.Array)
            return lista;
        // Entries are read as in PedirLista, plus the unread count, last text and timestamp, which
        // default to 0, "" and 0.
        foreach (var c in l.EnumerateArray())
            lista.Add(new Charla(
                c.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "",
                c.TryGetProperty("n",  out var n) ? n.GetString() ?? "" : "",
                c.TryGetProperty("con", out var k) && k.ValueKind == JsonValueKind.Number && k.GetInt32() == 1,
                c.TryGetProperty("nuevos", out var m) ? m.GetInt32() : 0,
                c.TryGetProperty("ult", out var u) ? u.GetString() ?? "" : "",
                c.TryGetProperty("ts", out var s) ? s.GetInt64() : 0));
        return lista;
    }

    public readonly record struct Mensaje(string De, string Texto, long Ts);

    /// <summary>
    /// True only when a reply parsed and has no "error" property: {"ok":1} gives true,
    /// {"error":"x"} gives false, and no session or no network gives false.
    /// </summary>
    static async Task<bool> PedirOk(Dictionary<string, string> campos) =>
        await Pedir(campos) is { } r && !r.TryGetProperty("error", out _);

    static async Task<List<Jugador>> PedirLista(Dictionary<string, string> campos)
    {
        var lista = new List<Jugador>();
        if (await Pedir(campos) is not { } r) return lista;
        if (!r.TryGetProperty("lista", out var l) || l.ValueKind != JsonValueKind.Array)
            return lista;
        // An entry becomes a Jugador even with fields missing: {"n":"Ana"} gives Id "" and Con
        // false, and "con":"1" as a string also reads as false.
        foreach (var j in l.EnumerateArray())
            lista.Add(new Jugador(
                j.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "",
                j.TryGetProperty("n",  out var n) ? n.GetString() ?? "" : "",
                j.TryGetProperty("con", out var c) && c.ValueKind == JsonValueKind.Number && c.GetInt32() == 1));
        return lista;
    }

    static async Task<JsonElement?> Pedir(Dictionary<string, string> campos)
    {
        // This is checked first, so without a session nothing is sent and every caller falls back
        // to its empty result.
        if (!CuentaLocal.SesionAbierta) return null;
        // These writes go into the caller's dictionary, so they would replace an "id" the caller
        // had set; this is why the friend travels as "amigo".
        campos["k"] = "CLAVE_DE_LA_SALA";
        campos["id"] = CuentaLocal.Id;
        campos["tk"] = CuentaLocal.Token;
        try
        {
            using var datos = new FormUrlEncodedContent(campos);
            var txt = await (await Http.PostAsync(Url, datos)).Content.ReadAsStringAsync();
            // Reply text that is not JSON throws here and ends in the catch as null.
            using var doc = JsonDocument.Parse(txt);
            // Clone copies the root out of the document, which is disposed when this block ends.
            return doc.RootElement.Clone();
        }
        catch { return null; }
    }
}
