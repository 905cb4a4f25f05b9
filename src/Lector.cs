/*
 * Reads values in order from a byte span and moves a cursor past each one. Numbers are
 * little-endian, and text fields are fixed-width ASCII with the padding trimmed. Only HayEspacio
 * checks the remaining length; every other read relies on the span's own indexing, so callers
 * check before reading optional sections.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Text;

namespace Stab;

public ref struct Lector
{
    private readonly ReadOnlySpan<byte> _b;
    private int _i;

    public Lector(ReadOnlySpan<byte> origen) { _b = origen; _i = 0; }

    public readonly bool HayEspacio(int bytes) => _i + bytes <= _b.Length;
    public byte Byte() => _b[_i++];
    public bool Bandera() => Byte() != 0;
    public ushort Corto() { var v = BinaryPrimitives.ReadUInt16LittleEndian(_b[_i..]); _i += 2; return v; }
    public int Entero() { var v = BinaryPrimitives.ReadInt32LittleEndian(_b[_i..]); _i += 4; return v; }
    public float Flotante() { var v = BinaryPrimitives.ReadSingleLittleEndian(_b[_i..]); _i += 4; return v; }
    public Vector2 Vector() => new(Flotante(), Flotante());
    public string Nombre()
    {
        var texto = Encoding.ASCII.GetString(_b.Slice(_i, Ajustes.LargoNombre)).Trim();
        _i += Ajustes.LargoNombre; return texto;
    }
    public string IdCuenta()
    {
        var texto = Encoding.ASCII.GetString(_b.Slice(_i, Ajustes.LargoIdCuenta)).Trim();
        _i += Ajustes.LargoIdCuenta; return texto;
    }
    public string Codigo()
    {
        // Room codes are also upper-cased after trimming.
        var texto = Encoding.ASCII.GetString(_b.Slice(_i, CodigoSala.Largo)).Trim().ToUpperInvariant();
        _i += CodigoSala.Largo; return texto;
    }
}
