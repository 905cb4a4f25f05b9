using Xunit;

namespace Stab.Tests;

/// <summary>
/// El recortador y el conversor de audio (--recortar, --convertir, por Programa.Main) sobre un WAV hecho aquí:
/// silencio con tres golpes de distinta fuerza.
/// </summary>
public sealed class RecortadorTests : IDisposable
{
    private readonly string _carpeta = Directory.CreateTempSubdirectory("stab-recortar-").FullName;

    public void Dispose() => Directory.Delete(_carpeta, true);

    /// <summary>WAV PCM de 16 bits, estéreo a 44100 Hz: dos segundos por cada fuerza, con un golpe de 0.3 s.</summary>
    private string Onda(params float[] fuerzas)
    {
        const int hz = 44100;
        var muestras = new short[hz * 4 * fuerzas.Length];
        for (int g = 0; g < fuerzas.Length; g++)
            for (int i = 0; i < hz * 3 / 10; i++)
            {
                short v = (short)(fuerzas[g] * 32000 * Math.Sin(i * 0.3) * (1 - i / (hz * 0.3)));
                int k = (g * 2 * hz + hz / 2 + i) * 2;
                muestras[k] = muestras[k + 1] = v;
            }
        string ruta = Path.Combine(_carpeta, "largo.wav");
        using var w = new BinaryWriter(File.Create(ruta));
        w.Write("RIFF"u8); w.Write(36 + muestras.Length * 2); w.Write("WAVEfmt "u8);
        w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(hz); w.Write(hz * 4); w.Write((short)4); w.Write((short)16);
        w.Write("data"u8); w.Write(muestras.Length * 2);
        foreach (var m in muestras) w.Write(m);
        return ruta;
    }

    /// <summary>The loudest 16-bit sample of a WAV's data chunk.</summary>
    private static int Pico(string ruta)
    {
        var wav = File.ReadAllBytes(ruta);
        int datos = wav.AsSpan().IndexOf("data"u8) + 8;
        int pico = 0;
        for (int k = datos; k + 1 < wav.Length; k += 2) pico = Math.Max(pico, Math.Abs((int)BitConverter.ToInt16(wav, k)));
        return pico;
    }

    [Fact]
    public void RecortaLosGolpesMasFuertesYConvierteAMono22050()
    {
        string largo = Onda(0.3f, 0.9f, 0.6f);
        string salida = Path.Combine(_carpeta, "cortes");

        Assert.Equal(0, Programa.Main(["--recortar", largo, salida, "golpe", "2"]));
        var cortes = Directory.GetFiles(salida).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(new[] { "golpe0.wav", "golpe1.wav" }, cortes);
        var primero = Raylib_cs.Raylib.LoadWave(Path.Combine(salida, "golpe0.wav"));
        Assert.Equal(22050u, primero.SampleRate);
        Assert.Equal(1u, primero.Channels);
        Raylib_cs.Raylib.UnloadWave(primero);
        // The strongest hit comes first, then the next one.
        Assert.True(Pico(Path.Combine(salida, "golpe0.wav")) > Pico(Path.Combine(salida, "golpe1.wav")));

        string convertido = Path.Combine(_carpeta, "entero.wav");
        Assert.Equal(0, Programa.Main(["--convertir", largo, convertido]));
        var entero = Raylib_cs.Raylib.LoadWave(convertido);
        Assert.Equal(22050u * 2 * 3, entero.SampleCount);
        Raylib_cs.Raylib.UnloadWave(entero);

        Assert.Equal(1, Programa.Main(["--convertir", Path.Combine(_carpeta, "no-existe.wav"), convertido]));
    }
}
