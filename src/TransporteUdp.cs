using System.Net;
using System.Net.Sockets;

namespace Stab;

/// El cable real: UDP. Socket no bloqueante; lo que no entró todavía se levanta el próximo frame.
public sealed class TransporteUdp : ITransporte, IDisposable
{
    private readonly UdpClient _socket;

    // A quién se le manda con Enviar.
    public IPEndPoint Destino { get; set; }

    public int PuertoLocal { get; }

    // El socket crudo, para consultar STUN desde el mismo puerto del juego.
    public Socket Socket => _socket.Client;

    public TransporteUdp(int puerto)
    {
        _socket = new UdpClient(AddressFamily.InterNetwork);
        // This must run before any traffic flows, so that a reset from an earlier send cannot
        // break a later receive.
        SilenciarResetDeWindows(_socket.Client);
        // Puerto 0 = el SO elige uno libre, así dos jugadores en la misma PC no chocan entre sí.
        _socket.Client.Bind(new IPEndPoint(IPAddress.Any, puerto));
        // With blocking off, Recibir and Stun.Preguntar have to check Available first, because a
        // read on an empty socket would throw.
        _socket.Client.Blocking = false;
        // This reads back the real port after binding, which matters when puerto is 0 and the OS
        // picked it.
        PuertoLocal = ((IPEndPoint)_socket.Client.LocalEndPoint).Port;
    }

    /// En Windows, si un UDP que mandamos no tiene quién lo reciba, el stack se entera y el
    /// PRÓXIMO recvfrom del MISMO socket falla con WSAECONNRESET (10054). La IOCTL
    /// SIO_UDP_CONNRESET lo apaga del todo.
    internal static void SilenciarResetDeWindows(Socket socket)
    {
        if (!OperatingSystem.IsWindows()) return;
        // The value is the SIO_UDP_CONNRESET control code, and passing a zero int as input turns
        // the reporting off.
        try { socket.IOControl(unchecked((int)0x9800000C), BitConverter.GetBytes(0), null); }
        catch (SocketException) { /* no tumbar el juego por esto */ }
    }

    /// Manda a Destino; sin destino no hace nada.
    public void Enviar(ReadOnlySpan<byte> datos)
    {
        if (Destino == null) return;
        EnviarA(datos, Destino);
    }

    public void EnviarA(ReadOnlySpan<byte> datos, IPEndPoint destino)
    {
        try { _socket.Client.SendTo(datos, SocketFlags.None, destino); } catch (SocketException) { /* se cae la red, no tumbamos el juego */ }
    }

    public int Recibir(Span<byte> destino, out IPEndPoint remitente)
    {
        remitente = null;
        try
        {
            // Returns 0 both when nothing is waiting and on socket errors, so callers cannot tell
            // these two cases apart.
            if (_socket.Available <= 0) return 0;
            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            // Datagrams larger than the 1024-byte buffer do not fit, and reading one throws, which
            // is then reported as 0 here.
            int n = _socket.Client.ReceiveFrom(_buferRecibo, ref ep);
            if (n <= 0) return 0;
            remitente = (IPEndPoint)ep;
            // destino must hold at least n bytes, otherwise CopyTo throws.
            _buferRecibo.AsSpan(0, n).CopyTo(destino);
            return n;
        }
        catch (SocketException) { return 0; }
    }

    private readonly byte[] _buferRecibo = new byte[1024];
    public void Dispose() => _socket.Dispose();
}
