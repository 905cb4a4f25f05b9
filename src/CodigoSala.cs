namespace Stab;

public static class CodigoSala
{
    /// <summary>
    /// Cinco caracteres: se escucha y se dicta.
    /// </summary>
    public const int Largo = 5;

    /// <summary>Sin las letras que se confunden al leerlas.</summary>
    public const string Alfabeto = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    /// <summary>
    /// El codigo de prueba: cualquiera que lo use termina en la misma sala.
    /// </summary>
    public const string DePrueba = "TEST2";

    public static string Generar()
    {
        Span<char> res = stackalloc char[Largo];
        for (int i = 0; i < Largo; i++)
        {
            // Each character is drawn independently from the 32 symbols, so there are 32^5 =
            // 33,554,432 possible codes; nothing here checks for a code already in use.
            res[i] = Alfabeto[Random.Shared.Next(Alfabeto.Length)];
        }
        return new string(res);
    }

    public static bool EsValido(string? codigo)
        => codigo is { Length: Largo } && codigo.All(c => Alfabeto.Contains(char.ToUpperInvariant(c)));

    /// <summary>
    /// Lo que se escribe o se habla se tuerce: se cae lo que no va, se sube lo que esta en
    /// minuscula y nunca pasa del largo.
    /// </summary>
    public static string Normalizar(string texto)
    {
        // Anything outside the alphabet is dropped before the cut, so "ab-c d12" becomes "ABCD2"
        // and not "AB-C ".
        var s = new string(texto.ToUpperInvariant().Where(Alfabeto.Contains).ToArray());
        return s.Length <= Largo ? s : s[..Largo];
    }
}
