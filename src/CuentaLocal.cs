using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Stab;

/// <summary>
/// La cuenta local del jugador: correo, id, token y nombre guardados en
/// cuenta.json, y los pedidos al servidor de cuentas. Crear la cuenta exige
/// una llave o la licencia ya validada.
/// </summary>
public static class CuentaLocal
{
    private sealed class Datos
    {
        public bool Sesion { get; set; }
        public bool LlaveOk { get; set; }
        public string Correo { get; set; } = "";
        public string Id { get; set; } = "";
        public string Token { get; set; } = "";
        public string Nombre { get; set; } = "";
    }

    /// <summary>Hay datos guardados (aunque la sesion se haya cerrado).</summary>
    public static bool Existe { get; private set; }
    /// <summary>La sesion esta abierta: el token funciona.</summary>
    public static bool SesionAbierta { get; private set; }
    public static string Correo { get; private set; } = "";
    public static string Id { get; private set; } = "";
    public static string Token { get; private set; } = "";
    public static string Nombre { get; private set; } = "";

    private static Datos _datos = new();

    private static string Carpeta => Instalacion.CarpetaDatos;
    private static string Archivo => Path.Combine(Carpeta, "cuenta.json");
    private static string Url => Licencia.Raiz(Ajustes.UrlLibreta) + "/cuentas.php";

    /// <summary>Lee los datos guardados: correo, id, token y nombre.</summary>
    public static void Cargar()
    {
        try
        {
            if (!File.Exists(Archivo)) return;
            // A file containing "null" deserialises to null and is replaced by empty data. Any
            // read or parse error leaves the previous values untouched.
            _datos = JsonSerializer.Deserialize<Datos>(File.ReadAllText(Archivo)) ?? new Datos();
            Existe = _datos.Correo != "";
            // A session counts as open only when the saved flag is set and both id and token are
            // non-empty. Email alone makes Existe true.
            SesionAbierta = Existe && _datos.Sesion && _datos.Id != "" && _datos.Token != "";
            Correo = _datos.Correo;
            Id = _datos.Id;
            Token = _datos.Token;
            Nombre = _datos.Nombre;
            // The key flag is trusted only together with an open session, so a logged-out file
            // never reports a key.
            LlaveOk = SesionAbierta && _datos.LlaveOk;
        }
        catch { /* sin cuenta guardada */ }
    }

    /// <summary>La cuenta tiene una llave canjeada.</summary>
    public static bool LlaveOk { get; private set; }

    /// <summary>Canjea la llave contra la cuenta.
    /// Devuelve "" si salio bien, "sin sesion" o el motivo del problema.</summary>
    public static async Task<string> Canjear(string llave)
    {
        if (!SesionAbierta) return "sin sesion";
        var json = await Pedir(new Dictionary<string, string>
        { ["a"] = "canjear", ["id"] = Id, ["tk"] = Token, ["l"] = Licencia.LimpiarLlave(llave) });
        if (json is not { } canje) return _problema;
        if (canje.TryGetProperty("error", out _)) return _problema;
        LlaveOk = true;
        // Persisting the flag keeps it across restarts until a heartbeat reports a different
        // value.
        _datos.LlaveOk = true;     // el latido del menu no lo pregunta otra vez
        Guardar();
        return "";
    }

    /// <summary>Invitacion de amistad esperando: par de codigo y quien invita.</summary>
    public static (string codigo, string de)? Invitacion { get; private set; }

    /// <summary>Toma y vacia la invitacion pendiente (para que no salte dos veces).</summary>
    public static (string codigo, string de)? TomarInvitacion()
    {
        // Reading and clearing in one step means one heartbeat invitation is handed out once. A
        // later heartbeat can set it again.
        var inv = Invitacion;
        Invitacion = null;
        return inv;
    }

    /// <summary>Solicitudes de amistad sin responder.</summary>
    public static int Solicitudes { get; private set; }

    /// <summary>Mensajes sin leer que cuenta el latido.</summary>
    public static int MensajesNuevos { get; set; }

    /// <summary>Latido: actualiza si la cuenta tiene llave y trae la
    /// invitacion de amistad pendiente (queda en <see cref="Invitacion"/>),
    /// las solicitudes y los mensajes nuevos.</summary>
    public static async Task Latido()
    {
        if (!SesionAbierta) return;
        var json = await Pedir(new Dictionary<string, string>
        { ["a"] = "latido", ["id"] = Id, ["tk"] = Token });
        if (json is not { } resp) return;
        if (resp.TryGetProperty("error", out _)) return;
        // The key flag is written to disk only when the server value differs, which avoids a file
        // write on every heartbeat.
        if (resp.TryGetProperty("llaveOk", out var lok))
        {
            var llave = lok.GetInt32() != 0;
            if (llave != _datos.LlaveOk)
            {
                _datos.LlaveOk = llave;
                LlaveOk = SesionAbierta && llave;
                Guardar();
            }
            else LlaveOk = SesionAbierta && llave;
        }
        // Each field is optional. An invitation with a missing part keeps an empty string rather
        // than dropping the pair.
        if (resp.TryGetProperty("inv", out var inv))
            Invitacion = (inv.TryGetProperty("c", out var c) ? c.GetString() ?? "" : "",
                          inv.TryGetProperty("de", out var de) ? de.GetString() ?? "" : "");
        if (resp.TryGetProperty("sol", out var sol)) Solicitudes = sol.GetInt32();
        if (resp.TryGetProperty("msj", out var msj)) MensajesNuevos = msj.GetInt32();
    }

    /// <summary>El aspecto elegido (color, dibujo, sombrero) viaja a los amigos.</summary>
    public static void MandarAspecto(int color, int skin, int sombrero)
    {
        if (!SesionAbierta) return;
        // Solo si cambio desde el ultimo mandado.
        if (_pintaMandada is (var c, var s, var o) && c == color && s == skin && o == sombrero) return;
        _pintaMandada = (color, skin, sombrero);
        var campos = new Dictionary<string, string>
        {
            ["a"] = "aspecto", ["id"] = Id, ["tk"] = Token,
            ["c"] = color.ToString(), ["s"] = skin.ToString(), ["so"] = sombrero.ToString(),
        };
        // The result is discarded. Any error only lands in _problema.
        _ = Task.Run(() => Pedir(campos));     // sin esperar: no frena el juego
    }
    private static (int c, int s, int o)? _pintaMandada;

    /// <summary>Pide el codigo para cambiar la contraseña: "" o el motivo si no
    /// se llego al servidor, sin decirte si el correo existe.</summary>
    public static async Task<string> Olvide(string correo)
        => await Pedir(new Dictionary<string, string>
        { ["a"] = "olvide", ["correo"] = correo.Trim().ToLowerInvariant() }) is null ? _problema : "";

    /// <summary>Cambia la contraseña con el codigo recibido.</summary>
    public static async Task<string> Resetear(string correo, string codigo, string clave)
    {
        var json = await Pedir(new Dictionary<string, string>
        { ["a"] = "resetear", ["correo"] = correo.Trim().ToLowerInvariant(),
          ["codigo"] = codigo, ["clave"] = clave });
        return json is not { } rj ? _problema : (rj.TryGetProperty("error", out _) ? _problema : "");
    }

    /// <summary>Crea la cuenta. Con llave o, sin ella, si la licencia ya esta
    /// validada.</summary>
    public static async Task<string> Crear(string correo, string clave,
        string nombre, string llave = "")
    {
        correo = correo.Trim().ToLowerInvariant();
        llave = llave.Trim();
        if (correo.Length < 5 || !correo.Contains('@') || !correo.Contains('.'))
            return "escribe un correo valido";
        if (clave.Length < 4) return "la contraseña necesita al menos 4 caracteres";
        // Without a typed key, the licence's stored key is sent instead, so this check keeps an
        // empty key from reaching the server.
        if (llave == "" && !Licencia.Validada) return "hace falta una llave para crear la cuenta";
        var json = await Pedir(new Dictionary<string, string>
        {
            ["a"]      = "crear",
            ["correo"] = correo,
            ["clave"]  = clave,
            ["n"]      = Aspectos.LimpiarNombre(nombre, "JUGADOR"),
            ["l"]      = llave != "" ? Licencia.LimpiarLlave(llave) : Licencia.Llave,
            ["m"]      = Licencia.Maquina,
        });
        return AbrirSesion(json, correo);
    }

    /// <summary>Entra a una cuenta y abre la sesion.</summary>
    public static async Task<string> Entrar(string correo, string clave)
    {
        correo = correo.Trim().ToLowerInvariant();
        var json = await Pedir(new Dictionary<string, string>
        { ["a"] = "entrar", ["correo"] = correo, ["clave"] = clave });
        return AbrirSesion(json, correo);
    }

    /// <summary>Cambia el nombre de la cuenta y de la sesion, al vuelo.</summary>
    public static async Task<string> CambiarNombre(string nombre)
    {
        if (!SesionAbierta) return "sin sesion";
        var json = await Pedir(new Dictionary<string, string>
        { ["a"] = "nombre", ["id"] = Id, ["tk"] = Token, ["n"] = Aspectos.LimpiarNombre(nombre, "") });
        if (json is not { } nj) return _problema;
        if (nj.TryGetProperty("error", out _)) return _problema;
        // The server's cleaned name wins. If the reply has no "n", the current name is kept.
        Nombre = nj.TryGetProperty("n", out var n) ? n.GetString() ?? Nombre : Nombre;
        _datos.Nombre = Nombre;
        Guardar();
        return "";
    }

    /// <summary>Cierra la sesion en el servidor y localmente: los datos se
    /// quedan para entrar otra vez con la contraseña.</summary>
    public static void CerrarSesion()
    {
        if (Id != "" && Token != "")
        {
            var despedida = new Dictionary<string, string>
            { ["a"] = "salir", ["id"] = Id, ["tk"] = Token };
            // The dictionary is built before Token is cleared below, so the logout request still
            // carries the old token even though it runs later.
            _ = Task.Run(() => Pedir(despedida));   // sin esperar, salimos ya
        }
        // The email, id and name stay on disk, so Existe remains true and the next start can offer
        // sign-in with the same email.
        _datos.Sesion = false;
        _datos.Token = "";
        Guardar();
        SesionAbierta = false;
        Token = "";
    }

    private static string AbrirSesion(JsonElement? json, string correo)
    {
        if (json is not { } resp) return _problema;
        if (resp.TryGetProperty("error", out _)) return _problema;
        // A fresh Datos replaces everything, so an earlier account's values never carry over into
        // the new session.
        _datos = new Datos
        {
            Correo = correo,
            Id = resp.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
            Token = resp.TryGetProperty("tk", out var tk) ? tk.GetString() ?? "" : "",
            Nombre = resp.TryGetProperty("n", out var n) ? n.GetString() ?? "" : "",
        };
        _datos.Sesion = true;
        // A missing "llaveOk" counts as no key. The flag stays false until the heartbeat or a
        // redeem sets it.
        _datos.LlaveOk = resp.TryGetProperty("llaveOk", out var lok) && lok.GetInt32() != 0;
        Guardar();
        Existe = true;
        // A reply without error but lacking id or token leaves the session closed even though the
        // data was saved and Existe is true.
        SesionAbierta = _datos.Id != "" && _datos.Token != "";
        Correo = _datos.Correo;
        Id = _datos.Id;
        Token = _datos.Token;
        Nombre = _datos.Nombre;
        LlaveOk = SesionAbierta && _datos.LlaveOk;
        return "";
    }

    /// <summary>
    /// One shared client for all requests. Eight seconds keeps a dead server from blocking the
    /// menus for long.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static string _problema = "";

    /// <summary>Manda un pedido al servidor y devuelve la respuesta, o null si
    /// no pudo llegar; el motivo queda para mostrar en la pantalla.</summary>
    internal static async Task<JsonElement?> Pedir(Dictionary<string, string> campos)
    {
        campos["k"] = "CLAVE_APP";
        try
        {
            var resp = await Http.PostAsync(Url, new FormUrlEncodedContent(campos));
            var texto = await resp.Content.ReadAsStringAsync();
            // Pedir returns the parsed body even when it carries "error", so callers must check
            // for that property themselves; null means only that no usable reply arrived.
            using var doc = JsonDocument.Parse(texto);
            if (doc.RootElement.TryGetProperty("error", out var err))
            {
                // _problema is shared by every request, including the ones fired without waiting,
                // so a caller should read it right after its own await returns.
                _problema = err.GetString() switch
                {
                    "correo"   => "escribe un correo valido",
                    "clave"    => "la contraseña no es (o es muy corta)",
                    "existe"   => "ya hay una cuenta con ese correo: entra con ella",
                    "desconocida" => "no hay ninguna cuenta con ese correo: crea una",
                    "nombre"   => "ese nombre no sirve",
                    "nombreusado" => "ese nombre ya lo tiene otro jugador: elige otro",
                    "semana"   => "ya cambiaste el nombre esta semana: el lunes puedes otra vez",
                    "sesion"   => "la sesion se vencio: entra de nuevo",
                    "llave"    => "hace falta una llave valida para crear la cuenta",
                    "canjeada" => "esa llave ya esta canjeada en otra cuenta",
                    "yatienes" => "tu cuenta ya tiene una llave",
                    "vencido"  => "el codigo vencio: pide uno nuevo",
                    "codigo"   => "el codigo no es",
                    _          => "el servidor no entendio el pedido",
                };
                // Clone is required because the JsonDocument is disposed when this method returns,
                // and elements read from it afterwards would fail.
                return doc.RootElement.Clone();
            }
            _problema = "";
            return doc.RootElement.Clone();
        }
        catch (Exception e)
        {
            // HttpClient reports its 8-second timeout as TaskCanceledException, so that case gets
            // the "no answer" text and every other failure, including a body that is not JSON,
            // gets the connection text.
            _problema = e is TaskCanceledException
                ? "el servidor no contesta: prueba de nuevo"
                : "no pude llegar al servidor: revisa tu internet";
            return null;
        }
    }

    private static void Guardar()
    {
        try
        {
            Directory.CreateDirectory(Carpeta);
            File.WriteAllText(Archivo, JsonSerializer.Serialize(_datos,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* si no se puede guardar, se queda en memoria */ }
    }
}
