namespace Stab;

/// <summary>
/// Diario aparte de la partida: cada linea, con su hora, se anota en
/// diario-red.txt junto al ejecutable.
/// </summary>
public static class DiarioRed
{
    private static readonly object _candado = new();

    public static void Anotar(string linea)
    {
        // Si no se puede escribir, se pierde la linea, no la partida.
        try
        {
            string ruta = Path.Combine(AppContext.BaseDirectory, "diario-red.txt");
            // The lock keeps appends from different threads in this process from interleaving. The
            // time is local, to the millisecond.
            lock (_candado) File.AppendAllText(ruta, $"{DateTime.Now:HH:mm:ss.fff}  {linea}{Environment.NewLine}");
        }
        catch { }
    }
}
