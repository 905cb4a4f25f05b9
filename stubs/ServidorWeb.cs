// Stand-in for the maker's web server (https://juegos.example/stab/): sala.php and sala-pruebas.php
// (the room directory, src/Libreta.cs, plus the ranking and licence actions), cuentas.php (accounts,
// friends and chat, src/CuentaLocal.cs and src/AmigosRed.cs) and version.php / version-pruebas.php
// (the update check, src/Actualizacion.cs). Plain HTTP on 127.0.0.1, everything kept in memory.
// This file: the HTTP side and version.php; the rest is in ServidorWeb.*.cs.

using System.Net;
using System.Text.Json;

namespace Stab.Servidores;

/// <summary>
/// El servidor web de la tienda: la libreta de salas, las cuentas y la version, en memoria.
/// </summary>
public sealed partial class ServidorWeb : IDisposable
{
    private readonly Escucha _http;
    /// <summary>Un solo candado para todo el estado: los pedidos son chicos.</summary>
    private readonly object _candado = new();

    /// <summary>Lo que version.php contesta.</summary>
    private readonly object _version;

    /// <param name="puerto">0 = uno libre.</param>
    /// <param name="minima">Por defecto 0.0.0: nunca pide una version mas nueva que la del cliente.</param>
    public ServidorWeb(int puerto = 0, string version = "1.0.0", string minima = "0.0.0",
        string notas = "", string descarga = "", string discord = "")
    {
        _version = new { version, minima, notas, url = descarga, discord };
        _http = new Escucha(puerto, Manejar);
    }

    /// <summary>La direccion de la libreta para --libreta; los demas .php viven a su lado.</summary>
    public string UrlLibreta => _http.Base + "/stab/sala.php";

    /// <summary>Empieza a atender y devuelve la URL de la libreta (sala.php).</summary>
    public string Iniciar()
    {
        _http.Iniciar();
        return UrlLibreta;
    }

    private async Task Manejar(HttpListenerContext ctx)
    {
        var pedido = ctx.Request;
        // Los campos llegan en la consulta (GET) o en el cuerpo como formulario (POST).
        var campos = Campos(pedido.Url!.Query.TrimStart('?'));
        if (pedido.HttpMethod == "POST")
            foreach (var (k, v) in Campos(await Escucha.Cuerpo(pedido)))
                campos[k] = v;

        string archivo = pedido.Url.AbsolutePath;
        archivo = archivo[(archivo.LastIndexOf('/') + 1)..];
        object? respuesta;
        lock (_candado)
        {
            respuesta = archivo switch
            {
                "sala.php" => AtenderLibreta(LaLibreta(false), campos),
                "sala-pruebas.php" => AtenderLibreta(LaLibreta(true), campos),
                "cuentas.php" => Cuentas(campos),
                "version.php" or "version-pruebas.php" => _version,
                _ => null,
            };
        }
        if (respuesta is null)
        {
            Escucha.Responder(ctx, 404, "text/plain", "no existe");
            return;
        }
        Escucha.Responder(ctx, 200, "application/json", JsonSerializer.Serialize(respuesta));
    }

    /// <summary>Lee "a=1&amp;b=dos+tres" (el + es un espacio, como en los formularios).</summary>
    private static Dictionary<string, string> Campos(string texto)
    {
        var r = new Dictionary<string, string>();
        foreach (var par in texto.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int igual = par.IndexOf('=');
            string k = igual < 0 ? par : par[..igual];
            string v = igual < 0 ? "" : par[(igual + 1)..];
            try { r[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' ')); }
            catch (UriFormatException) { }
        }
        return r;
    }

    private static string Campo(Dictionary<string, string> c, string nombre) => c.TryGetValue(nombre, out var v) ? v : "";

    private static int Entero(Dictionary<string, string> c, string nombre, int porDefecto) =>
        c.TryGetValue(nombre, out var v) && int.TryParse(v, out int n) ? n : porDefecto;

    private static object Error(string codigo) => new Dictionary<string, string> { ["error"] = codigo };

    private static long Ahora => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public void Dispose() => _http.Dispose();
}
