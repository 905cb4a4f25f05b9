// Stand-in for the home router that src/Enrutador.cs opens the game port on by UPnP: answers the
// SSDP M-SEARCH (sent to 239.255.255.250:1900 without the setting, to this stand-in with it), serves
// the device description and does the WANIPConnection SOAP actions, with the mappings in memory.
// Everything listens on 127.0.0.1.

using System.Net;
using System.Net.Sockets;
using System.Security;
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

    /// <summary>Lo que se busca por SSDP y este router contesta.</summary>
    private static readonly string[] Contesta =
    {
        "ssdp:all",
        "upnp:rootdevice",
        "urn:schemas-upnp-org:device:InternetGatewayDevice:1",
        "urn:schemas-upnp-org:device:WANDevice:1",
        "urn:schemas-upnp-org:device:WANConnectionDevice:1",
        Servicio,
    };

    /// <summary>Un puerto abierto: a que PC y puerto de adentro va.</summary>
    public readonly record struct Mapeo(int PuertoExterno, string Protocolo, string Cliente, int PuertoInterno, string Descripcion, int Duracion);

    private readonly Socket _ssdp = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly Escucha _http;
    private readonly CancellationTokenSource _corte = new();
    private readonly Dictionary<(int, string), Mapeo> _mapeos = new();
    private readonly string _uuid = Guid.NewGuid().ToString();
    private Task? _bucle;

    /// <summary>La IP de afuera que dice tener.</summary>
    public IPAddress IpExterna { get; }

    /// <param name="puertoSsdp">Donde escucha las busquedas (0 = uno libre).</param>
    /// <param name="ipExterna">La que contesta en GetExternalIPAddress; por defecto una de documentacion.</param>
    public ServidorEnrutador(int puertoSsdp = 0, string ipExterna = "203.0.113.1", int puertoHttp = 0)
    {
        IpExterna = IPAddress.Parse(ipExterna);
        _ssdp.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _ssdp.Bind(new IPEndPoint(IPAddress.Loopback, puertoSsdp));
        _http = new Escucha(puertoHttp, Manejar);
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
        _bucle ??= Task.Run(AtenderSsdp);
        return Direccion;
    }

    private async Task AtenderSsdp()
    {
        var buffer = new byte[2048];
        while (!_corte.IsCancellationRequested)
        {
            SocketReceiveFromResult r;
            try
            {
                r = await _ssdp.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), _corte.Token);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }

            string? respuesta = ResponderBusqueda(Encoding.ASCII.GetString(buffer, 0, r.ReceivedBytes));
            if (respuesta is null) continue;
            try { await _ssdp.SendToAsync(Encoding.ASCII.GetBytes(respuesta), SocketFlags.None, r.RemoteEndPoint); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { break; }
        }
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
        return "HTTP/1.1 200 OK\r\n" +
               "CACHE-CONTROL: max-age=1800\r\n" +
               "EXT:\r\n" +
              $"LOCATION: {Descripcion}\r\n" +
               "SERVER: Linux/6 UPnP/1.1 Enrutador/1.0\r\n" +
              $"ST: {st}\r\n" +
              $"USN: uuid:{_uuid}::{st}\r\n\r\n";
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
            var (estado, xml) = Soap(ctx.Request.Headers["SOAPAction"], await Escucha.Cuerpo(ctx.Request));
            Escucha.Responder(ctx, estado, "text/xml", xml);
            return;
        }
        Escucha.Responder(ctx, 404, "text/plain", "no existe");
    }

    private string DescripcionXml() =>
        "<?xml version=\"1.0\"?>\n" +
        "<root xmlns=\"urn:schemas-upnp-org:device-1-0\">\n" +
        "<specVersion><major>1</major><minor>0</minor></specVersion>\n" +
        "<device>\n" +
        "<deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType>\n" +
        "<friendlyName>Enrutador</friendlyName>\n" +
       $"<UDN>uuid:{_uuid}</UDN>\n" +
        "<deviceList><device>\n" +
        "<deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType>\n" +
        "<deviceList><device>\n" +
        "<deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType>\n" +
        "<serviceList><service>\n" +
       $"<serviceType>{Servicio}</serviceType>\n" +
        "<serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>\n" +
        "<controlURL>/ctl/IPConn</controlURL>\n" +
        "<eventSubURL>/evt/IPConn</eventSubURL>\n" +
        "<SCPDURL>/WANIPCn.xml</SCPDURL>\n" +
        "</service></serviceList>\n" +
        "</device></deviceList>\n" +
        "</device></deviceList>\n" +
        "</device>\n" +
        "</root>\n";

    /// <summary>Hace la accion SOAP: el estado HTTP y el sobre de la respuesta.</summary>
    private (int, string) Soap(string? soapAction, string cuerpo)
    {
        XElement? accion;
        try
        {
            accion = XDocument.Parse(cuerpo).Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "Body")?.Elements().FirstOrDefault();
        }
        catch { return Falla(402, "Invalid Args"); }
        if (accion is null || accion.Name.NamespaceName != Servicio) return Falla(401, "Invalid Action");
        // La cabecera dice la misma accion que el cuerpo: "servicio#Accion", entre comillas.
        if (soapAction?.Trim('"') != $"{Servicio}#{accion.Name.LocalName}") return Falla(401, "Invalid Action");
        string? Arg(string nombre) => accion.Elements().FirstOrDefault(e => e.Name.LocalName == nombre)?.Value.Trim();

        switch (accion.Name.LocalName)
        {
            case "GetExternalIPAddress":
                return Bien("GetExternalIPAddress", $"<NewExternalIPAddress>{IpExterna}</NewExternalIPAddress>");

            case "AddPortMapping":
            {
                if (!int.TryParse(Arg("NewExternalPort"), out int externo) || externo is < 1 or > 65535
                    || !int.TryParse(Arg("NewInternalPort"), out int interno) || interno is < 1 or > 65535
                    || Arg("NewProtocol") is not ("UDP" or "TCP")
                    || !IPAddress.TryParse(Arg("NewInternalClient"), out var cliente) || cliente.AddressFamily != AddressFamily.InterNetwork)
                    return Falla(402, "Invalid Args");
                // Solo mapeos sin vencimiento o con uno: un numero.
                int duracion = int.TryParse(Arg("NewLeaseDuration"), out int d) ? d : 0;
                var mapeo = new Mapeo(externo, Arg("NewProtocol")!, cliente.ToString(), interno, Arg("NewPortMappingDescription") ?? "", duracion);
                lock (_mapeos)
                {
                    // El mismo puerto de afuera ya lleva a otra PC.
                    if (_mapeos.TryGetValue((externo, mapeo.Protocolo), out var otro) && otro.Cliente != mapeo.Cliente)
                        return Falla(718, "ConflictInMappingEntry");
                    _mapeos[(externo, mapeo.Protocolo)] = mapeo;
                }
                return Bien("AddPortMapping", "");
            }

            case "DeletePortMapping":
            {
                if (!int.TryParse(Arg("NewExternalPort"), out int externo) || Arg("NewProtocol") is not ("UDP" or "TCP"))
                    return Falla(402, "Invalid Args");
                lock (_mapeos)
                    if (!_mapeos.Remove((externo, Arg("NewProtocol")!)))
                        return Falla(714, "NoSuchEntryInArray");
                return Bien("DeletePortMapping", "");
            }

            default:
                return Falla(401, "Invalid Action");
        }
    }

    private static (int, string) Bien(string accion, string argumentos) => (200,
        "<?xml version=\"1.0\"?>\n" +
        "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
       $"<s:Body><u:{accion}Response xmlns:u=\"{Servicio}\">{argumentos}</u:{accion}Response></s:Body></s:Envelope>");

    private static (int, string) Falla(int codigo, string texto) => (500,
        "<?xml version=\"1.0\"?>\n" +
        "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
        "<s:Body><s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>" +
       $"<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>{codigo}</errorCode><errorDescription>{SecurityElement.Escape(texto)}</errorDescription></UPnPError>" +
        "</detail></s:Fault></s:Body></s:Envelope>");

    public void Dispose()
    {
        _corte.Cancel();
        _ssdp.Dispose();
        _http.Dispose();
        try { _bucle?.Wait(1000); } catch { }
    }
}
