/*
 * Finds a hosted game on the local network over UDP. One instance either publishes or searches,
 * depending on whether Publicar or Buscar was called last, and does nothing until one of them is.
 * Avanzar must be called every frame with elapsed seconds. While searching, it sends a Buscar
 * query every 0.35 seconds, and each call drains incoming datagrams without blocking. The host
 * answers a Buscar carrying its code with an Aqui holding the code and game port. The searcher
 * records the sender's IP with that port in Encontrado.
 */
using System.Net;
using System.Net.Sockets;

namespace Stab;

/// <summary>
/// Pregunta en la red local si alguien tiene la sala, por broadcast. El host la tiene abierta y
/// contesta con el codigo y el puerto de la partida.
/// </summary>
public sealed class DirectorioLan : IDirectorio, IDisposable
{
    /// <summary>
    /// Bound to the discovery port only when escuchar is true; otherwise an ephemeral port, which
    /// is where the host's replies come back.
    /// </summary>
    private readonly UdpClient _socket;
    private readonly byte[] _buffer = new byte[1024];

    private string? _codigo;
    private int _puertoJuego;
    private bool _publicando;
    public IPEndPoint? Encontrado { get; private set; }

    private float _proximaPregunta;

    /// <summary>Adonde va la pregunta de la red local. `--red-local IP` la manda a esa PC.</summary>
    public static IPAddress Difusion = IPAddress.Broadcast;

    public DirectorioLan(bool escuchar)
    {
        _socket = new UdpClient(AddressFamily.InterNetwork);
        TransporteUdp.SilenciarResetDeWindows(_socket.Client);
        // Socket options are set before Bind, because they would not apply to an already bound
        // socket.
        _socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _socket.EnableBroadcast = true;
        _socket.Client.Bind(new IPEndPoint(IPAddress.Any, escuchar ? Ajustes.PuertoDescubrimiento : 0));
        // Non-blocking, so Vaciar can drain the queue from Avanzar without stalling the frame.
        _socket.Client.Blocking = false;
    }

    public void Publicar(string codigo, int puertoJuego)
    {
        _codigo = codigo;
        _puertoJuego = puertoJuego;
        _publicando = true;
    }

    public void Buscar(string codigo)
    {
        _codigo = codigo;
        _publicando = false;
        Encontrado = null;
        // Zero makes the next Avanzar send a query at once, instead of waiting out the interval.
        _proximaPregunta = 0;
    }

    public void Avanzar(float dt)
    {
        if (_codigo is null)
        {
            return;
        }
        // The publisher never asks, and the searcher stops asking once a reply has matched.
        if (!_publicando && Encontrado is null)
        {
            _proximaPregunta -= dt;
            if (_proximaPregunta <= 0f)
            {
                // With dt 0.1 the timer drops 0.25, 0.15, 0.05, -0.05, so the next query goes out
                // on the fourth call after this one.
                _proximaPregunta = 0.35f;
                Preguntar();
            }
        }
        Vaciar();
    }

    private void Preguntar()
    {
        Span<byte> paquete = stackalloc byte[1024];
        var esc = new Escritor(paquete);
        esc.Byte((byte)Paquete.Buscar);
        esc.Codigo(_codigo!);
        // Al broadcast de la red local.
        Mandar(paquete[..esc.Largo], new IPEndPoint(Difusion, Ajustes.PuertoDescubrimiento));

        // Y a esta misma PC, por si el host corre aqui.
        Mandar(paquete[..esc.Largo], new IPEndPoint(IPAddress.Loopback, Ajustes.PuertoDescubrimiento));
    }

    private void Mandar(ReadOnlySpan<byte> datos, IPEndPoint a)
    {
        try
        {
            _socket.Client.SendTo(datos, SocketFlags.None, a);
        }
        catch (SocketException)
        {
            // Sin salida por esa red.
        }
    }

    private void Vaciar()
    {
        while (true)
        {
            int largo;
            EndPoint origen = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                // Checking Available first ends the loop when the queue is empty, so an exception
                // is not the normal way out.
                if (_socket.Available <= 0)
                {
                    break;
                }
                largo = _socket.Client.ReceiveFrom(_buffer, ref origen);
            }
            catch (SocketException)
            {
                break;
            }

            // An empty datagram has no type byte to read, so it is skipped.
            if (largo < 1)
            {
                continue;
            }
            var a = (IPEndPoint)origen;
            var lector = new Lector(_buffer.AsSpan(0, largo));
            switch ((Paquete)lector.Byte())
            {
                case Paquete.Buscar:
                    // The code is read only if its bytes are present; queries for other codes get
                    // no answer.
                    if (!_publicando || !lector.HayEspacio(CodigoSala.Largo) || lector.Codigo() != _codigo)
                    {
                        break;
                    }
                    Responder(a);
                    break;

                case Paquete.Aqui:
                    // Needs the code plus two bytes of port. Only the first matching reply is
                    // kept, because Encontrado is then no longer null.
                    if (!_publicando && Encontrado is null && lector.HayEspacio(CodigoSala.Largo + 2)
                        && lector.Codigo() == _codigo)
                    {
                        // La IP es la de quien contesto; el puerto lo trae el paquete.
                        Encontrado = new IPEndPoint(a.Address, (int)lector.Corto());
                    }
                    break;
            }
        }
    }

    private void Responder(IPEndPoint a)
    {
        Span<byte> paquete = stackalloc byte[1024];
        var esc = new Escritor(paquete);
        esc.Byte((byte)Paquete.Aqui);
        esc.Codigo(_codigo!);
        // The port travels in two bytes, matching the Corto that the searcher reads.
        esc.Corto((ushort)_puertoJuego);
        Mandar(paquete[..esc.Largo], a);
    }

    public void Dispose() => _socket.Dispose();
}
