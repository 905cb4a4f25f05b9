namespace Stab;

/// <summary>
/// Escritura de los paquetes sobre un buffer: enteros y flotantes en little endian,
/// textos de largo fijo en ASCII rellenos con espacios (diez caracteres el nombre).
/// </summary>
public ref struct Escritor
{
    /// <summary>
    /// The writer never checks bounds itself. Call HayEspacio before writing, because a write past
    /// the end of the span throws and the packet is left half written.
    /// </summary>
    private readonly Span<byte> _b;
    private int _i;
    public Escritor(Span<byte> destino) { _b = destino; _i = 0; }

    public readonly int Largo => _i;
    /// <summary>True si caben esos bytes en lo que queda del buffer.</summary>
    public readonly bool HayEspacio(int bytes) => _i + bytes <= _b.Length;

    /// <summary>
    /// _i always points at the next free byte, so Largo is also the number of bytes written so far.
    /// </summary>
    public void Byte(byte v) => _b[_i++] = v;
    public void Bandera(bool v) => Byte(v ? (byte)1 : (byte)0);
    public void Corto(ushort v)
    {
        // The slice from _i to the end of the buffer must hold at least two bytes, or
        // BinaryPrimitives throws.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(_b[_i..], v);
        _i += 2;
    }
    public void Entero(int v)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(_b[_i..], v);
        _i += 4;
    }
    public void Flotante(float v)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(_b[_i..], v);
        _i += 4;
    }
    public void Vector(System.Numerics.Vector2 v) { Flotante(v.X); Flotante(v.Y); }

    public void Nombre(string s)
    {
        // A name always takes exactly ten bytes. Longer names are cut and shorter ones are padded
        // with spaces, so "Ana" is written as "Ana" plus seven spaces.
        Span<byte> fijo = stackalloc byte[Ajustes.LargoNombre];
        fijo.Fill((byte)' ');
        string f = s.Length > Ajustes.LargoNombre ? s[..Ajustes.LargoNombre] : s;
        // Characters outside ASCII are written as '?', so each one still takes a single byte.
        System.Text.Encoding.ASCII.GetBytes(f.PadRight(Ajustes.LargoNombre).AsSpan(0, Ajustes.LargoNombre), fijo);
        fijo.CopyTo(_b[_i..]);
        _i += Ajustes.LargoNombre;
    }

    /// <summary>
    /// El nombre de la cuenta en 16 bytes: ASCII, recortado, con espacios al final.
    /// </summary>
    public void IdCuenta(string? s)
    {
        Span<byte> fijo = stackalloc byte[Ajustes.LargoIdCuenta];
        fijo.Fill((byte)' ');
        // With no account, sixteen spaces are written, so the packet keeps the same layout.
        string f = s ?? "";
        if (f.Length > Ajustes.LargoIdCuenta) f = f[..Ajustes.LargoIdCuenta];
        System.Text.Encoding.ASCII.GetBytes(f.PadRight(Ajustes.LargoIdCuenta).AsSpan(0, Ajustes.LargoIdCuenta), fijo);
        fijo.CopyTo(_b[_i..]);
        _i += Ajustes.LargoIdCuenta;
    }

    public void Codigo(string s)
    {
        Span<byte> fijo = stackalloc byte[CodigoSala.Largo];
        fijo.Fill((byte)' ');
        // This method does no explicit trimming, but the AsSpan(0, 5) after padding keeps only the
        // first five characters, so "ABCDEFG" is sent as "ABCDE".
        System.Text.Encoding.ASCII.GetBytes(s.PadRight(CodigoSala.Largo).AsSpan(0, CodigoSala.Largo), fijo);
        fijo.CopyTo(_b[_i..]);
        _i += CodigoSala.Largo;
    }
}
