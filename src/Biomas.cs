namespace Stab;

/// El bioma elegido: el fondo pintado del mapa. Por ahora hay uno solo.
public static class Biomas
{
    public static readonly string[] Todos = { "arena" };

    public static string Actual { get; private set; } = Todos[0];

    /// <summary>
    /// If Actual is not in the list, this falls back to 0 instead of -1.
    /// </summary>
    public static int Indice => Math.Max(0, Array.IndexOf(Todos, Actual));

    public static void Elegir(string nombre)
    {
        // Unknown names are ignored and the current biome stays as it is.
        if (Array.IndexOf(Todos, nombre) >= 0) Actual = nombre;
    }
}
