using System.Numerics;

namespace Stab;

// los objetos sueltos de la arena: sus familias, su tamano y como se
// reparten en las ranuras de cada mapa
public static class Props
{
    /// el radio de cada familia de props
    public static float RadioDe(FamiliaProp f) => f switch
    {
        FamiliaProp.Cajas => 24f,
        FamiliaProp.Metal => 24f,
        _ => 18f                      // las plantitas entran holgadas
    };

    /// cuantos sprites hay en cada familia, para sortear el de una ranura
    /// sin elegir
    public static int CuantosDe(FamiliaProp f) => f switch
    {
        FamiliaProp.Cajas => 3,
        FamiliaProp.Metal => 1,
        _ => 6                        // las seis plantitas
    };

    /// los props de una arena: los pintados en el editor quedan todos; si
    /// no hay ninguno, no hay props. la semilla cambia lo que sale sorteado
    public static DatosProp[] DeLaArena(Mapa mapa, int semilla)
    {
        RanuraProp[] r = mapa.PropsDelDiseno;
        if (r.Length == 0) return Array.Empty<DatosProp>();

        DatosProp[] datos = new DatosProp[r.Length];
        // Same map index and seed always give the same props, so every player computing this with
        // equal inputs sees the same arena; the arithmetic wraps in unsigned range instead of
        // overflowing.
        uint mezcla = (uint)(mapa.Indice * 7919 + semilla * 104729 + 1);
        int Sortear(int tope)
        {
            mezcla = mezcla * 1664525u + 1013904223u; // congruencial lineal
            // The low bits of this generator repeat quickly, so the top bits are used; a range of
            // one or less returns 0 without advancing order.
            return tope > 1 ? (int)((mezcla >> 8) % (uint)tope) : 0;
        }

        for (int i = 0; i < r.Length; i++)
        {
            ref RanuraProp ranura = ref r[i];
            // Draw order matters: a Cualquiera slot consumes one draw for the family before the
            // sprite draw, so reordering changes every later slot.
            FamiliaProp familia = ranura.Modo == ModoProp.Cualquiera
                ? Familias[Sortear(Familias.Length)] : ranura.Familia;
            // A fixed sprite past the family's count is clamped to its last sprite, e.g. sprite 5
            // in Metal becomes 0.
            byte sprite = ranura.Modo == ModoProp.Fijo
                ? (byte)Math.Min(ranura.Sprite, CuantosDe(familia) - 1)
                : (byte)Sortear(CuantosDe(familia));

            datos[i] = new DatosProp { Pos = ranura.Pos, Familia = familia, Sprite = sprite };
        }
        return datos;
    }

    private static readonly FamiliaProp[] Familias =
        { FamiliaProp.Cajas, FamiliaProp.Metal, FamiliaProp.Plantas };
}
