using System.Buffers.Binary;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace Stab.Tests;

/// <summary>
/// The window jobs that leave files and lines behind: the built program (the Stab beside these
/// tests) under Xvfb with its own options, in a folder and HOME of its own.
/// </summary>
public sealed class VentanaTests : IDisposable
{
    private readonly string _carpeta = Directory.CreateTempSubdirectory("stab-ventana-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_carpeta, true); } catch { }
    }

    /// <summary>Runs the program under xvfb-run for two minutes at most: its exit code and what it wrote.</summary>
    private (int Codigo, string Salida) Correr(params string[] opciones)
    {
        var inicio = new ProcessStartInfo("xvfb-run")
        {
            WorkingDirectory = _carpeta,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        string[] delante = ["-a", "-n", "61", "-s", "-screen 0 1280x720x24", "timeout", "120",
            Path.Combine(AppContext.BaseDirectory, "Stab"), "--sin-sonido"];
        foreach (var o in delante.Concat(opciones)) inicio.ArgumentList.Add(o);
        inicio.Environment["HOME"] = _carpeta;
        inicio.Environment.Remove("XDG_CONFIG_HOME");
        inicio.Environment.Remove("XDG_DATA_HOME");
        using var p = Process.Start(inicio)!;
        var errores = p.StandardError.ReadToEndAsync();
        string salida = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, salida + errores.Result);
    }

    /// <summary>Width and height from a PNG's header.</summary>
    private (int, int) Medidas(params string[] ruta)
    {
        var png = File.ReadAllBytes(Path.Combine([_carpeta, .. ruta]));
        return (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));
    }

    [Fact]
    public void ElTutorialPasaSusActosYRetrataElPedido()
    {
        // Each poster and mission counts as done after 0.1 s; the shot is taken two frames into act 7.
        var (codigo, salida) = Correr("--tutorial-cumplir", "0.1", "--captura-acto", "7", "--captura", "acto.png", "--cuadros", "2");
        Assert.Equal(0, codigo);
        var actos = Regex.Matches(salida, @"\[tutorial\] cuadro \d+: acto (\d+) ").Select(m => int.Parse(m.Groups[1].Value));
        Assert.Equal(Enumerable.Range(1, 7), actos.Take(7));
        Assert.Contains("acto 6 Mision MUEVETE", salida);
        Assert.Contains("captura guardada en acto.png", salida);
        Assert.Equal((1280, 720), Medidas("acto.png"));
    }

    [Fact]
    public void LaHojaDeSpritesYLosIconosSalenConSusMedidas()
    {
        var (codigo, salida) = Correr("--hoja", "hoja.png");
        Assert.Equal(0, codigo);
        var (ancho, alto) = Medidas("hoja.png");
        Assert.Contains($"hoja de sprites en hoja.png (1600x{alto})", salida);
        Assert.Equal(1600, ancho);
        // The first section's row of cells (the characters, below the 238 px header and the
        // section's title) holds drawings, not only the sheet's background.
        var hoja = Raylib_cs.Raylib.LoadImage(Path.Combine(_carpeta, "hoja.png"));
        var fondo = Raylib_cs.Raylib.GetImageColor(hoja, 2, 2);
        int dibujados = 0;
        for (int x = 0; x < ancho; x++)
            for (int y = 310; y < 500; y++)
            {
                var c = Raylib_cs.Raylib.GetImageColor(hoja, x, y);
                if (Math.Abs(c.R - fondo.R) + Math.Abs(c.G - fondo.G) + Math.Abs(c.B - fondo.B) > 60) dibujados++;
            }
        Raylib_cs.Raylib.UnloadImage(hoja);
        Assert.True(dibujados > 5000, $"{dibujados}");

        (codigo, salida) = Correr("--iconos", "iconos");
        Assert.Equal(0, codigo);
        Assert.Contains("iconos y logo en iconos", salida);
        foreach (int n in Iconos.Tamanos) Assert.Equal((n, n), Medidas("iconos", $"icono-{n}.png"));
        Assert.Equal((960, 320), Medidas("iconos", "logo.png"));
    }
}
