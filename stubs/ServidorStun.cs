// Stand-in for the public STUN servers that src/Stun.cs asks (stun.l.google.com and the others):
// answers an RFC 5389 Binding Request with the XOR-MAPPED-ADDRESS it came from, on 127.0.0.1.

using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace Stab.Servidores;

/// <summary>
/// Contesta los Binding Request de STUN con la direccion y el puerto desde los que llegaron, en
/// XOR-MAPPED-ADDRESS, devolviendo el mismo identificador de transaccion.
/// </summary>
public sealed class ServidorStun : IDisposable
{
    private const uint Galleta = 0x2112A442;

    private readonly Socket _socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
    private readonly CancellationTokenSource _corte = new();
    private Task? _bucle;

    /// <summary>0 = un puerto libre cualquiera.</summary>
    public ServidorStun(int puerto = 0)
    {
        _socket.Bind(new IPEndPoint(IPAddress.Loopback, puerto));
    }

    /// <summary>Donde escucha.</summary>
    public IPEndPoint Direccion => (IPEndPoint)_socket.LocalEndPoint!;

    /// <summary>Empieza a contestar en segundo plano y devuelve donde escucha.</summary>
    public IPEndPoint Iniciar()
    {
        _bucle ??= Task.Run(() => Escucha.AtenderUdp(_socket, Responder, _corte.Token));
        return Direccion;
    }

    /// <summary>
    /// La respuesta a un Binding Request (tipo 0x0001, con la galleta), o null si no lo es.
    /// </summary>
    private static byte[]? Responder(byte[] datos, IPEndPoint desde)
    {
        ReadOnlySpan<byte> pedido = datos;
        if (pedido.Length < 20) return null;
        if (BinaryPrimitives.ReadUInt16BigEndian(pedido) != 0x0001) return null;
        if (BinaryPrimitives.ReadUInt32BigEndian(pedido[4..]) != Galleta) return null;

        // Cabecera de 20 bytes y un atributo XOR-MAPPED-ADDRESS de 4 + 8 bytes.
        var r = new byte[32];
        BinaryPrimitives.WriteUInt16BigEndian(r, 0x0101);
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(2), 12);
        BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(4), Galleta);
        pedido.Slice(8, 12).CopyTo(r.AsSpan(8));
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(20), 0x0020);
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(22), 8);
        r[24] = 0;
        r[25] = 0x01; // IPv4
        BinaryPrimitives.WriteUInt16BigEndian(r.AsSpan(26), (ushort)(desde.Port ^ (int)(Galleta >> 16)));
        uint ip = BinaryPrimitives.ReadUInt32BigEndian(desde.Address.GetAddressBytes());
        BinaryPrimitives.WriteUInt32BigEndian(r.AsSpan(28), ip ^ Galleta);
        return r;
    }

    public void Dispose()
    {
        _corte.Cancel();
        _socket.Dispose();
        try { _bucle?.Wait(1000); } catch { }
    }
}
