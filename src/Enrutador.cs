using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace Stab;

/// <summary>
/// Abre en el router el puerto de la partida apuntando a esta PC, para que el que esta fuera
/// pueda llegar. Sin esto hay que abrir el puerto a mano. Se hace por UPnP.
/// </summary>
public sealed class Enrutador : IDisposable
{
    /// <summary>Los servicios WAN de UPnP que abren puertos.</summary>
    private static readonly string[] Servicios =
    {
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANPPPConnection:1",
    };

    /// <remarks>
    /// Un router que no contesta no deja la consulta colgada.
    /// </remarks>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(4) };

    private string? _control;
    private string? _servicio;
    private int _puerto;

    public EstadoPuerto Estado { get; private set; } = EstadoPuerto.Sin;

    /// <summary>
    /// La que el otro necesita. null si el router no da una direccion publica.
    /// </summary>
    public IPAddress? IpPublica { get; private set; }
    public string Detalle { get; private set; } = "";

    public void AbrirPuerto(int puerto)
    {
        // A call while opening or already open does nothing, so one background attempt runs at a
        // time; after a failure it may run again.
        if (Estado is EstadoPuerto.Abierto or EstadoPuerto.Abriendo)
        {
            return;
        }
        _puerto = puerto;
        Estado = EstadoPuerto.Abriendo;
        Detalle = "Buscando el router...";
        // Runs in the background so the caller is never blocked. State and Detalle change from
        // that task, so readers see progress only by polling.
        _ = Task.Run(async () =>
        {
            try
            {
                await Intentar(puerto);
            }
            catch (Exception ex)
            {
                // Any exception that escapes, such as a description that is not valid XML, ends in
                // Fallo instead of being lost in the discarded task.
                Estado = EstadoPuerto.Fallo;
                Detalle = $"No pude abrir el puerto ({ex.GetType().Name})";
            }
        });
    }

    private async Task Intentar(int puerto)
    {
        // The address of this PC goes in NewInternalClient; without it the router would not know
        // where to send the port.
        IPAddress? mia = Direcciones.Local();
        if (mia is null)
        {
            Estado = EstadoPuerto.Fallo;
            Detalle = "Esta PC no tiene red";
            return;
        }
        Uri? descripcion = await Descubrir();
        if (descripcion is null)
        {
            Estado = EstadoPuerto.Fallo;
            Detalle = "El router no responde a UPnP";
            return;
        }
        if (!await LeerServicios(descripcion))
        {
            // Ni WANIPConnection ni WANPPP: no da mapeos.
            Estado = EstadoPuerto.Fallo;
            Detalle = "El router no ofrece abrir puertos";
            return;
        }

        Detalle = "Preguntando tu IP publica...";
        XDocument? resp = await Soap("GetExternalIPAddress", "");
        // A private address from the router, as behind a second router or a carrier NAT, cannot be
        // reached from outside, so it is never stored as public.
        if (IPAddress.TryParse(resp?.Descendants().FirstOrDefault(e => e.Name.LocalName == "NewExternalIPAddress")?.Value, out IPAddress? publica)
            && !Direcciones.EsPrivada(publica))
        {
            IpPublica = publica;
        }

        Detalle = "Abriendo el puerto...";
        // Un mapeo que haya quedado de antes se borra primero.
        await Soap("DeletePortMapping",
            "<NewRemoteHost></NewRemoteHost>\n" +
               $"<NewExternalPort>{puerto}</NewExternalPort>\n" +
                "<NewProtocol>UDP</NewProtocol>");
        // The lease of zero asks for a mapping with no expiry. That is why Dispose deletes it.
        XDocument? respuesta = await Soap("AddPortMapping",
            "<NewRemoteHost></NewRemoteHost>\n" +
           $"<NewExternalPort>{puerto}</NewExternalPort>\n" +
                "<NewProtocol>UDP</NewProtocol>\n" +
           $"<NewInternalPort>{puerto}</NewInternalPort>\n" +
           $"<NewInternalClient>{mia}</NewInternalClient>\n" +
                "<NewEnabled>1</NewEnabled>\n" +
                "<NewPortMappingDescription>STAB</NewPortMappingDescription>\n" +
                "<NewLeaseDuration>0</NewLeaseDuration>");

        // The public address is checked before the result of the mapping, because an open port is
        // no use to the other player without a public address.
        if (IpPublica is null)
        {
            // Sin IP publica el mapeo no sirve; se borra para no dejarlo abierto.
            if (respuesta is not null)
            {
                await Soap("DeletePortMapping",
                    "<NewRemoteHost></NewRemoteHost>\n" +
                   $"<NewExternalPort>{puerto}</NewExternalPort>\n" +
                    "<NewProtocol>UDP</NewProtocol>");
            }
            Estado = EstadoPuerto.Fallo;
            Detalle = "Tu conexion no da IP publica (fibra o datos compartidos)";
            return;
        }
        if (respuesta is null)
        {
            Estado = EstadoPuerto.Fallo;
            Detalle = $"El router no quiso abrir el puerto {puerto}";
            return;
        }
        Estado = EstadoPuerto.Abierto;
        Detalle = $"Puerto {puerto} abierto en el router";
    }

    /// <summary>
    /// Adonde va la busqueda SSDP. `--red-local IP` la manda a esa maquina.
    /// </summary>
    public static IPEndPoint Busqueda = new(IPAddress.Parse("239.255.255.250"), 1900);

    /// <summary>
    /// Busca el router por SSDP y devuelve la direccion de su descripcion.
    /// </summary>
    private static async Task<Uri?> Descubrir()
    {
        // By default the standard SSDP multicast group and port; MX 2 lets devices wait up to two
        // seconds before answering.
        var destino = Busqueda;
        // Each WAN service type is tried first, and then the whole gateway device, for routers
        // that answer only one kind of search.
        foreach (string buscado in Servicios.Append("urn:schemas-upnp-org:device:InternetGatewayDevice:1"))
        {
            byte[] pregunta = Encoding.ASCII.GetBytes(
                "M-SEARCH * HTTP/1.1\r\n" +
                "HOST: 239.255.255.250:1900\r\n" +
                "MAN: \"ssdp:discover\"\r\n" +
                "MX: 2\r\n" +
               $"ST: {buscado}\r\n\r\n");
            using var socket = new UdpClient(AddressFamily.InterNetwork);
            socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
            await socket.SendAsync(pregunta, pregunta.Length, destino);
            // Each search waits two seconds at most, so with three searches and no router the
            // total wait is about six seconds.
            using var reloj = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                while (!reloj.IsCancellationRequested)
                {
                    UdpReceiveResult recibido = await socket.ReceiveAsync(reloj.Token);
                    string? linea = Encoding.ASCII.GetString(recibido.Buffer).Split('\n')
                        .FirstOrDefault(l => l.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase));
                    // linea[9..] drops the nine characters of "LOCATION:"; a reply without a valid
                    // absolute URI is ignored and the wait goes on.
                    if (linea is not null && Uri.TryCreate(linea[9..].Trim(), UriKind.Absolute, out Uri? ubicacion))
                    {
                        return ubicacion;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Nadie mas contesto a esta busqueda.
            }
        }
        return null;
    }

    /// <summary>
    /// Busca en la descripcion del router el servicio WAN que abre puertos.
    /// </summary>
    /// <returns>El servicio WAN <em>y</em> su serviceType confirmado; el tipo no se inventa.</returns>
    private async Task<bool> LeerServicios(Uri descripcion)
    {
        XDocument doc = XDocument.Parse(await _http.GetStringAsync(descripcion));
        foreach (XElement servicio in doc.Descendants().Where(e => e.Name.LocalName == "service"))
        {
            string? tipo = servicio.Elements().FirstOrDefault(e => e.Name.LocalName == "serviceType")?.Value;
            // Only the two WAN service types are accepted; the first one that also has a
            // controlURL wins.
            if (tipo is null || !Servicios.Contains(tipo))
            {
                continue;
            }
            string? control = servicio.Elements().FirstOrDefault(e => e.Name.LocalName == "controlURL")?.Value;
            if (string.IsNullOrWhiteSpace(control))
            {
                continue;
            }
            // El controlURL puede venir relativo.
            _control = new Uri(descripcion, control).ToString();
            _servicio = tipo;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Llama a una accion SOAP del servicio WAN; null si no hay servicio o el router no contesta bien.
    /// </summary>
    private async Task<XDocument?> Soap(string accion, string cuerpo)
    {
        // With no WAN service found, every action returns null without making any network call.
        if (_control is null || _servicio is null)
        {
            return null;
        }

        string sobre =
            "<?xml version=\"1.0\"?>" +
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
            "<s:Body>" +
            $"<u:{accion} xmlns:u=\"{_servicio}\">{cuerpo}</u:{accion}>" +
            $"</s:Body></s:Envelope>";

        using var pedido = new HttpRequestMessage(HttpMethod.Post, _control)
        {
            Content = new StringContent(sobre, Encoding.UTF8, "text/xml")
        };
        // The SOAPAction header must be the service type and the action joined by '#', in quotes,
        // or routers reject the call.
        pedido.Headers.Add("SOAPAction", $"\"{_servicio}#{accion}\"");
        try
        {
            HttpResponseMessage resultado = await _http.SendAsync(pedido);
            if (!resultado.IsSuccessStatusCode)
            {
                return null;
            }
            return XDocument.Parse(await resultado.Content.ReadAsStringAsync());
        }
        catch
        {
            return null;
        }
    }

    public void Dispose()
    {
        // Se cierra el puerto que se abrio.
        if (Estado == EstadoPuerto.Abierto && _control is not null)
        {
            try
            {
                // Dispose blocks for up to two seconds here; an exception thrown by the task is
                // caught below.
                Soap("DeletePortMapping",
                    "<NewRemoteHost></NewRemoteHost>\n" +
               $"<NewExternalPort>{_puerto}</NewExternalPort>\n" +
                    "<NewProtocol>UDP</NewProtocol>")
                    .Wait(TimeSpan.FromSeconds(2));
            }
            catch
            {
                // El router no contesta: el mapeo queda como estaba.
            }
        }
        _http.Dispose();
    }
}
