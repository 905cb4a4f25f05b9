using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Stab;

/// Consulta STUN (RFC 5389). Se le manda un Binding Request a un servidor público, y este
/// contesta con la IP y el puerto desde los que nos ve, del otro lado del NAT.
///
/// Se usa el socket del juego, así aprendemos la misma dirección que ven nuestros
/// compañeros. Cada pedido lleva un identificador al azar, y la respuesta que no coincida
/// se descarta. Sirve para el NAT punching: cuando cada lado conoce su identidad "vista
/// desde afuera", los dos pueden mandarse paquetes de frente a través de sus routers.
public static class Stun
{
    /// El valor fijo que todo mensaje STUN lleva en los bytes 4 a 7: la "magic cookie".
    private const uint Galleta = 0x2112A442;

    /// Servidores STUN públicos. Se prueban en orden hasta que uno conteste.
    /// `--red-local IP` los cambia por los dos de esa máquina (3478 y 3479).
    public static (string Host, int Puerto)[] Servidores =
    {
        // Dos de Google, uno de Cloudflare y uno de Nextcloud, por si alguna red filtra a
        // uno en particular.
        ("stun.l.google.com", 19302),
        ("stun1.l.google.com", 19302),
        ("stun.cloudflare.com", 3478),
        ("stun.nextcloud.com", 3478),
    };

    /// Consulta la identidad pública del socket, empezando por el primer servidor.
    public static IPEndPoint Consultar(Socket socket, int msPorIntento = 900)
        => Consultar(socket, msPorIntento, 0, out _);

    /// Recorre los servidores empezando por `desde`. `cual` devuelve cuál contestó, para
    /// quien necesite recordarlo.
    public static IPEndPoint Consultar(Socket socket, int msPorIntento, int desde, out int cual)
    {
        // cual stays -1 if every server fails to resolve or answer; callers treat -1 with a null
        // result as "nobody answered".
        cual = -1;
        for (int n = 0; n < Servidores.Length; n++)
        {
            // Wraps around, so starting at desde = 2 with four servers tries 2, 3, 0, 1 and every
            // server is still tried once.
            int i = (desde + n) % Servidores.Length;
            var (host, puerto) = Servidores[i];
            cual = i;
            IPEndPoint[] destinos;
            try
            {
                // Solo IPv4, igual que el socket del juego.
                destinos = Dns.GetHostAddresses(host)
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => new IPEndPoint(a, puerto))
                    .ToArray();
            }
            catch { continue; /* no se pudo resolver este */ }
            // Each IPv4 address of a host is tried in turn, and each gets its own full timeout of
            // msPorIntento.
            foreach (var destino in destinos)
            {
                var yo = Preguntar(socket, destino, msPorIntento);
                if (yo != null) return yo;
            }
        }
        // Reset here because the loop leaves cual pointing at the last server it tried even when
        // that server never answered.
        cual = -1;
        return null!;
    }

    /// Diagnóstico de RFC 5780 reducido a lo que le sirve al usuario. Pregunta dos veces, a
    /// dos servidores distintos, y compara lo que cada uno le anotó. Si el router rota el
    /// puerto por destino, el NAT es "simétrico" y el punching casero no alcanza.
    /// También mira el rango CGNAT: ahí la IP de afuera es de la operadora y casi nunca
    /// hay forma de abrirle nada.
    public static (IPEndPoint yo, bool simetrica, bool cgnat) Diagnosticar(Socket socket)
    {
        // usado is the index of the server that answered, so the second query starts one past it
        // and normally goes to a different server.
        var primero = Consultar(socket, 900, 0, out int usado);
        if (primero == null) return (null!, false, false);
        // Se le pregunta al siguiente servidor. Si le anota otro puerto, el router rotó el
        // puerto según el destino y es simétrico.
        var segundo = Consultar(socket, 900, usado + 1, out int otro);
        // Only a different server's answer counts: if the wrap-around lands on the same server
        // again, a port change would not show destination-based rotation.
        bool simetrica = segundo != null && otro != usado && segundo.Port != primero.Port;
        return (primero, simetrica, EsCompartida(primero.Address));
    }

    /// Un ida y vuelta: manda un Binding Request y espera la respuesta hasta `ms` milisegundos.
    /// Si algo falla del lado nuestro (se cayó la red), devuelve null, igual que con un timeout.
    private static IPEndPoint Preguntar(Socket socket, IPEndPoint destino, int ms)
    {
        // Mensaje de 20 bytes: tipo 0x0001 (Binding Request), largo 0 (no lleva atributos),
        // la galleta y 12 bytes al azar que se usan como identificador de la transacción.
        Span<byte> mensaje = stackalloc byte[20];
        // The STUN header is 20 bytes, with every field in network byte order.
        BinaryPrimitives.WriteUInt16BigEndian(mensaje, 0x0001);
        BinaryPrimitives.WriteUInt16BigEndian(mensaje[2..], 0);
        BinaryPrimitives.WriteUInt32BigEndian(mensaje[4..], Galleta);
        var transaccion = new byte[12];
        // The 12 random bytes let the reply be matched to this exact request and no earlier one.
        RandomNumberGenerator.Fill(transaccion);
        transaccion.CopyTo(mensaje[8..]);

        try { socket.SendTo(mensaje, SocketFlags.None, destino); }
        catch (SocketException) { return null!; }

        var buffer = new byte[512];
        var limite = DateTime.UtcNow.AddMilliseconds(ms);
        // The socket is non-blocking, so this polls with short sleeps until the deadline instead
        // of blocking in ReceiveFrom.
        while (DateTime.UtcNow < limite)
        {
            if (socket.Available <= 0) { Thread.Sleep(15); continue; }
            EndPoint desde = new IPEndPoint(IPAddress.Any, 0);
            int n;
            try { n = socket.ReceiveFrom(buffer, ref desde); }
            catch (SocketException) { return null!; }
            // Anything shorter than a STUN header cannot be a reply, and it is skipped without
            // reading.
            if (n < 20) continue;
            // Si no es la respuesta a NUESTRO pedido, no cuenta. Sin este chequeo, un
            // mensaje perdido nuestro haría que nos quedemos con la respuesta de otro.
            if (BinaryPrimitives.ReadUInt16BigEndian(buffer) != 0x0101) continue;
            if (!buffer.AsSpan(8, 12).SequenceEqual(transaccion)) continue;
            var yo = LeerDireccion(buffer.AsSpan(..n));
            if (yo != null) return yo;
        }
        return null!;
    }

    /// Los atributos del mensaje vienen en bloques de [tipo][largo][datos], alineados a
    /// 4 bytes.
    private static IPEndPoint LeerDireccion(ReadOnlySpan<byte> mensaje)
    {
        // The declared length counts only the attributes after the 20-byte header, and it is
        // capped to the bytes actually received.
        int largo = BinaryPrimitives.ReadUInt16BigEndian(mensaje[2..]);
        int i = 20;
        int fin = Math.Min(mensaje.Length, 20 + largo);
        while (i + 4 <= fin)
        {
            int tipo = BinaryPrimitives.ReadUInt16BigEndian(mensaje[i..]);
            int largoAtributo = BinaryPrimitives.ReadUInt16BigEndian(mensaje[(i + 2)..]);
            int datos = i + 4;
            // An attribute that claims more bytes than remain ends parsing, so a truncated reply
            // never reads past the buffer.
            if (datos + largoAtributo > fin) break;
            bool esXor = tipo == 0x0020;   // XOR-MAPPED-ADDRESS: el que manda cualquiera seria
            if (esXor || tipo == 0x0001)   // MAPPED-ADDRESS: el de siempre
            {
                // Byte 0 of the value is reserved and byte 1 is the family, where 0x01 means IPv4;
                // IPv6 entries are skipped.
                if (largoAtributo >= 8 && mensaje[datos + 1] == 0x01)   // me quedo con IPv4
                {
                    int puerto = BinaryPrimitives.ReadUInt16BigEndian(mensaje[(datos + 2)..]);
                    uint ip = BinaryPrimitives.ReadUInt32BigEndian(mensaje[(datos + 4)..]);
                    if (esXor)   // XOR-MAPPED: para que cajas que reescriben IPs no lo estropeen
                    {
                        // The port is XORed with the top 16 bits of the cookie (0x2112) and the
                        // address with the whole cookie.
                        puerto ^= (int)(Galleta >> 16);
                        ip ^= Galleta;
                    }
                    Span<byte> b = stackalloc byte[4];
                    BinaryPrimitives.WriteUInt32BigEndian(b, ip);
                    return new IPEndPoint(new IPAddress(b), puerto);
                }
            }
            // Padding to a multiple of 4, so a 5-byte attribute moves i forward by 4 + 8.
            i = datos + ((largoAtributo + 3) / 4 * 4);
        }
        return null!;
    }

    /// 100.64.0.0/10: el rango que se reparten las operadoras cuando te meten en
    /// NAT doble. Desde afuera no se puede llegar a esa dirección.
    public static bool EsCompartida(IPAddress ip)
    {
        var bytes = ip.MapToIPv4().GetAddressBytes();
        return bytes[0] == 100 && bytes[1] >= 64 && bytes[1] <= 127;
    }
}
