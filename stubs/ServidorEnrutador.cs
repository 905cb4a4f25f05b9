// Stand-in for the home router that src/Enrutador.cs opens the game port on by UPnP: answers the
// SSDP M-SEARCH (sent to 239.255.255.250:1900 without the setting, to this stand-in with it), serves
// the device description and does the WANIPConnection SOAP actions, with the mappings in memory.
// Everything listens on 127.0.0.1.

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace Stab.Servidores;

/// <summary>
/// Un router UPnP de mentira: contesta la busqueda SSDP, da su descripcion y abre, borra y dice
/// los mapeos de puertos (en memoria) y su IP de afuera.
/// </summary>
public sealed class ServidorEnrutador : IDisposable
{
    private const string Servicio = "urn:schemas-upnp-org:service:WANIPConnection:1";

    /// <summary>Lo que se busca por SSDP y este router contesta: el servicio o el router entero.</summary>
    private static readonly string[] Contesta = { Servicio, "urn:schemas-upnp-org:device:InternetGatewayDevice:1" };

    /// <summary>Un puerto abierto: a que PC y puerto de adentro va.</summary>
    public readonly record struct Mapeo(int PuertoExterno, string Protocolo, string Cliente, int PuertoInterno);

    private readonly Socket _ssdp = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly Escucha _http;
    private readonly CancellationTokenSource _corte = new();
    private readonly Dictionary<(int, string), Mapeo> _mapeos = new();
    private Task? _bucle;

    /// <summary>La IP de afuera que dice tener: una de documentacion, o la que ponga una prueba.</summary>
    public IPAddress IpExterna { get; set; } = IPAddress.Parse("203.0.113.1");

    /// <param name="puertoSsdp">Donde escucha las busquedas (0 = uno libre).</param>
    public ServidorEnrutador(int puertoSsdp = 0)
    {
        _ssdp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _ssdp.Bind(new IPEndPoint(IPAddress.Loopback, puertoSsdp));
        _http = new Escucha(0, Manejar);
    }

    /// <summary>Donde escucha la busqueda SSDP.</summary>
    public IPEndPoint Direccion => (IPEndPoint)_ssdp.LocalEndPoint!;

    /// <summary>La URL de la descripcion del dispositivo.</summary>
    public string Descripcion => _http.Base + "/descripcion.xml";

    /// <summary>Los mapeos abiertos ahora.</summary>
    public IReadOnlyList<Mapeo> Mapeos
    {
        get { lock (_mapeos) return _mapeos.Values.ToList(); }
    }

    /// <summary>Empieza a contestar y devuelve donde escucha la busqueda SSDP.</summary>
    public IPEndPoint Iniciar()
    {
        _http.Iniciar();
        _bucle ??= Task.Run(() => Escucha.AtenderUdp(_ssdp,
            (datos, _) => ResponderBusqueda(Encoding.ASCII.GetString(datos)) is { } texto ? Encoding.ASCII.GetBytes(texto) : null,
            _corte.Token));
        return Direccion;
    }

    /// <summary>La respuesta a un M-SEARCH de algo que este router tiene, o null.</summary>
    private string? ResponderBusqueda(string texto)
    {
        var lineas = texto.Split("\r\n");
        if (lineas.Length == 0 || !lineas[0].StartsWith("M-SEARCH * HTTP/1.1", StringComparison.OrdinalIgnoreCase)) return null;
        string? Cabecera(string nombre) => lineas.Skip(1)
            .Where(l => l.StartsWith(nombre + ":", StringComparison.OrdinalIgnoreCase))
            .Select(l => l[(nombre.Length + 1)..].Trim()).FirstOrDefault();
        if (Cabecera("MAN") != "\"ssdp:discover\"") return null;
        string? st = Cabecera("ST");
        if (st is null || !Contesta.Contains(st)) return null;
        return $"HTTP/1.1 200 OK\r\nLOCATION: {Descripcion}\r\nST: {st}\r\n\r\n";
    }

    private async Task Manejar(HttpListenerContext ctx)
    {
        string ruta = ctx.Request.Url!.AbsolutePath;
        if (ctx.Request.HttpMethod == "GET" && ruta == "/descripcion.xml")
        {
            Escucha.Responder(ctx, 200, "text/xml", DescripcionXml());
            return;
        }
        if (ctx.Request.HttpMethod == "POST" && ruta == "/ctl/IPConn")
        {
            var (estado, xml) = Soap(await Escucha.Cuerpo(ctx.Request));
            Escucha.Responder(ctx, estado, "text/xml", xml);
            return;
        }
        Escucha.Responder(ctx, 404, "text/plain", "no existe");
    }

    private static string DescripcionXml() =>
        "<?xml version=\"1.0\"?>\n" +
        "<root xmlns=\"urn:schemas-upnp-org:device-1-0\">\n" +
        "<device>\n" +
        "<deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType>\n" +
        "<deviceList><device>\n" +
        "<deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType>\n" +
        "<deviceList><device>\n" +
        "<deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType>\n" +
        "<serviceList><service>\n" +
       $"<serviceType>{Servicio}</serviceType>\n" +
        "<controlURL>/ctl/IPConn</controlURL>\n" +
        "</service></serviceList>\n" +
        "</device></deviceList>\n" +
        "</device></deviceList>\n" +
        "</device>\n" +
        "</root>\n";

    /// <summary>Hace la accion SOAP: el estado HTTP y el sobre de la respuesta.</summary>
    private (int, string) Soap(string cuerpo)
    {
        XElement accion = XDocument.Parse(cuerpo).Descendants().First(e => e.Name.LocalName == "Body").Elements().First();
        string Arg(string nombre) => accion.Elements().First(e => e.Name.LocalName == nombre).Value.Trim();

        lock (_mapeos)
        {
            switch (accion.Name.LocalName)
            {
                case "GetExternalIPAddress":
                    return Bien("GetExternalIPAddress", $"<NewExternalIPAddress>{IpExterna}</NewExternalIPAddress>");

                case "AddPortMapping":
                {
                    var mapeo = new Mapeo(int.Parse(Arg("NewExternalPort")), Arg("NewProtocol"), Arg("NewInternalClient"),
                        int.Parse(Arg("NewInternalPort")));
                    _mapeos[(mapeo.PuertoExterno, mapeo.Protocolo)] = mapeo;
                    return Bien("AddPortMapping", "");
                }

                case "DeletePortMapping":
                    // Sin ese mapeo, el error de UPnP (el cliente solo mira que no salio bien).
                    return _mapeos.Remove((int.Parse(Arg("NewExternalPort")), Arg("NewProtocol")))
                        ? Bien("DeletePortMapping", "") : (500, "");

                default:
                    return (500, "");
            }
        }
    }

    private static (int, string) Bien(string accion, string argumentos) => (200,
        "<?xml version=\"1.0\"?>\n" +
        "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
       $"<s:Body><u:{accion}Response xmlns:u=\"{Servicio}\">{argumentos}</u:{accion}Response></s:Body></s:Envelope>");

    public void Dispose()
    {
        _corte.Cancel();
        _ssdp.Dispose();
        _http.Dispose();
        try { _bucle?.Wait(1000); } catch { }
    }
}
