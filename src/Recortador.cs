using Raylib_cs;

namespace Stab;

/// <summary>Corta uno o varios sonidos de un WAV largo.</summary>
public static class Recortador
{
    /// <summary>
    /// Desde and Hasta are sample indices into the mono audio, with Hasta exclusive. Fuerza is the
    /// loudest 10 ms window inside the cut.
    /// </summary>
    private readonly record struct Trozo(int Desde, int Hasta, float Fuerza);

    // --- El criterio de corte ---
    // Un estallido se corta donde se apaga: cuando el volumen se queda bajo el suelo
    // durante Cola segundos seguidos.
    private const float Cola = 0.45f;          // segundos
    /// <summary>
    /// A cut is never shorter than 0.55 s or longer than 3.2 s, counted from the attack.
    /// </summary>
    private const float MinimoLargo = 0.55f;
    private const float MaximoLargo = 3.2f;
    private const float Antes = 0.06f;          // un pelín antes del ataque

    /// <summary>
    /// Corre el recorte completo.
    /// </summary>
    public static int Correr(string entrada, string salida, string prefijo, int cuantos)
    {
        if (!File.Exists(entrada)) { Console.WriteLine("[recortar] no existe " + entrada); return 1; }

        Wave onda = Raylib.LoadWave(entrada);
        if (onda.SampleCount == 0) { Console.WriteLine("[recortar] no pude leer el audio"); return 1; }
        Console.WriteLine($"[recortar] {Path.GetFileName(entrada)}: {onda.SampleCount / (float)onda.SampleRate:0.0}s, {onda.SampleRate} Hz, {onda.Channels} canal(es)");

        // A mono y 22050.
        Raylib.WaveFormat(ref onda, 22050, 16, 1);
        var muestras = LeerMuestras(onda);
        int hz = (int)onda.SampleRate;

        Directory.CreateDirectory(salida);
        var trozos = Buscar(muestras, hz);
        Console.WriteLine($"[recortar] {trozos.Count} estallidos encontrados");

        // De más fuertes a flojos: así `--cuantos 8` da los ocho golpes buenos, no 8 al azar.
        trozos.Sort((a, b) => b.Fuerza.CompareTo(a.Fuerza));

        int escritos = 0;
        foreach (var trozo in trozos)
        {
            if (escritos >= cuantos) break;

            // Each cut works on its own copy, because WaveCrop changes the wave in place and onda
            // is needed for the next cut.
            Wave recorte = Raylib.WaveCopy(onda);
            Raylib.WaveCrop(ref recorte, trozo.Desde, trozo.Hasta);

            string destino = Path.Combine(salida, $"{prefijo}{escritos}.wav");
            Raylib.ExportWave(recorte, destino);
            Raylib.UnloadWave(recorte);

            float seg = (trozo.Hasta - trozo.Desde) / (float)hz;
            Console.WriteLine($"  {prefijo}{escritos}.wav  {seg:0.00}s  pico {trozo.Fuerza:0.00}  (desde {trozo.Desde / (float)hz:0.0}s)");
            escritos++;
        }

        Raylib.UnloadWave(onda);
        Console.WriteLine($"[recortar] {escritos} archivos en {salida}");
        return 0;
    }

    /// <summary>
    /// Recorre el audio en ventanas de 10 ms y parte donde cae hasta el ruido de fondo.
    /// </summary>
    private static List<Trozo> Buscar(float[] m, int hz)
    {
        // At 22050 Hz a window is 220 samples, which is about 10 ms.
        int paso = Math.Max(1, hz / 100);
        int ventanas = m.Length / paso;
        var volumen = new float[ventanas];
        for (int v = 0; v < ventanas; v++)
        {
            float suma = 0;
            for (int i = 0; i < paso; i++) suma += Math.Abs(m[v * paso + i]);
            volumen[v] = suma / paso;
        }

        // El suelo es lo NORMAL del archivo, no su silencio mínimo.
        var ordenados = (float[])volumen.Clone();
        Array.Sort(ordenados);
        // The median is the usual level of the file. The 99.9th-percentile window stands in for
        // its loudest part. The index is always below the length because 0.999 is less than 1.
        float mediana = ordenados[ordenados.Length / 2];
        float casi = ordenados[(int)(ordenados.Length * 0.999f)];
        // A burst starts at a window above 22% of the gap between median and near-peak. It ends
        // only after it drops below the much lower floor, so a burst that dips briefly is not
        // split.
        float fuerte = mediana + (casi - mediana) * 0.22f;        // el golpe de verdad

        float suelo = mediana + (casi - mediana) * Antes;

        // At 22050 Hz and 220 samples per window these come to 45 windows of quiet, a minimum of
        // 55 and a maximum of 320.
        int cola = (int)(Cola * hz / paso);
        int minimo = (int)(MinimoLargo * hz / paso);
        int maximo = (int)(MaximoLargo * hz / paso);

        var trozos = new List<Trozo>();
        int inicio = 0;
        while (inicio < ventanas)
        {
            if (volumen[inicio] < fuerte) { inicio++; continue; }

            int quieto = 0;
            int fin = inicio;
            for (; fin < ventanas && fin - inicio < maximo; fin++)
            {
                quieto = volumen[fin] < suelo ? quieto + 1 : 0;
                if (quieto >= cola) break;
            }

            // A burst that dies out quickly is still stretched to the minimum length.
            int largo = Math.Max(fin - inicio, minimo);
            float pico = 0;
            for (int i = inicio; i < Math.Min(ventanas, inicio + largo); i++) pico = Math.Max(pico, volumen[i]);

            // The start is pulled back by Antes seconds, 1323 samples at 22050 Hz, so the attack
            // is not clipped. It is clamped at zero.
            int desde = Math.Max(0, (int)(inicio * paso - Antes * hz));
            int hasta = Math.Min(m.Length, (inicio + largo) * paso);
            // Cuts of a quarter second or less (5512 samples at 22050 Hz) are dropped.
            if (hasta - desde > hz / 4) trozos.Add(new Trozo(desde, hasta, pico));

            // The search jumps past the cut and its quiet tail, so the fading end of one burst
            // cannot start another.
            inicio = inicio + largo + cola;
        }
        return trozos;
    }

    private static unsafe float[] LeerMuestras(Wave onda)
    {
        float* datos = Raylib.LoadWaveSamples(onda);
        // After the conversion Channels is 1, so this equals the sample count.
        int total = (int)(onda.SampleCount * onda.Channels);
        var copia = new float[total];
        // The samples are copied into a managed array so the native buffer can be freed right
        // away.
        for (int i = 0; i < total; i++) copia[i] = datos[i];
        Raylib.UnloadWaveSamples(datos);
        return copia;
    }

    /// <summary>Pasa un audio entero a WAV mono de 22050 Hz, sin cortarlo.</summary>
    public static int Convertir(string entrada, string salida)
    {
        if (!File.Exists(entrada)) { Console.WriteLine("[recortar] no existe " + entrada); return 1; }

        Wave onda = Raylib.LoadWave(entrada);
        if (onda.SampleCount == 0) { Console.WriteLine("[recortar] no pude leer el audio"); return 1; }
        Console.WriteLine($"[recortar] {Path.GetFileName(entrada)}: {onda.SampleCount / (float)onda.SampleRate:0.0}s");

        Raylib.WaveFormat(ref onda, 22050, 16, 1);
        string carpeta = Path.GetDirectoryName(salida);
        // A bare file name has no folder part, and then the current directory is used.
        Directory.CreateDirectory(string.IsNullOrEmpty(carpeta) ? "." : carpeta);
        Raylib.ExportWave(onda, salida);
        Raylib.UnloadWave(onda);
        Console.WriteLine("[recortar] " + salida);
        return 0;
    }
}
