namespace Stab;

/// <summary>
/// Contrario wraps both indexes, so with a single color or knife in the palette it returns that
/// same entry.
/// </summary>
public static class Aspectos
{
    /// Un personaje distinto de `a`: el siguiente color y el siguiente cuchillo.
    public static Aspecto Contrario(Aspecto a)
        => new((a.Color + 1) % Paleta.Personajes.Length, (a.Skin + 1) % Paleta.Cuchillos.Length, a.Sombrero);

    /// El nombre que elige cada cual, recortado a diez caracteres y sin espacios al principio ni al final.
    public static string LimpiarNombre(string? texto, string porDefecto)
        => string.IsNullOrWhiteSpace(texto) ? porDefecto : (texto.Trim().Length > Ajustes.LargoNombre ? texto.Trim()[..Ajustes.LargoNombre] : texto.Trim());
}
