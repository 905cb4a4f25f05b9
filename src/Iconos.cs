using static Raylib_cs.Raylib;

namespace Stab;

/// <summary>Exporta el icono del juego en varios tamaños y el logotipo, dibujados
/// vectorialmente y guardados como PNG.</summary>
public static class Iconos
{
    /// <summary>
    /// One PNG is exported per size listed here; adding a size adds a file.
    /// </summary>
    public static readonly int[] Tamanos = { 16, 24, 32, 48, 64, 128, 256 };

    /// <summary>Escribe <c>icono-N.png</c> (16⇒256) y <c>logo.png</c>.</summary>
    public static void Exportar(string carpeta)
    {
        // Creates the folder if it is missing, so ExportImage does not fail on a fresh path.
        Directory.CreateDirectory(carpeta);
        foreach (var tamano in Tamanos)
        {
            // Each size gets its own render texture, freed at the end of the same iteration.
            var buffer = LoadRenderTexture(tamano, tamano);
            BeginTextureMode(buffer);
            ClearBackground(Paleta.Fondo);
            Logo.Icono(tamano);
            EndTextureMode();
            // El buffer se escribió en coordenadas de pantalla, con el eje Y al revés del PNG.
            var imagen = LoadImageFromTexture(buffer.Texture);
            ImageFlipVertical(ref imagen);
            ExportImage(imagen, Path.Combine(carpeta, $"icono-{tamano}.png"));
            UnloadImage(imagen);
            UnloadRenderTexture(buffer);
        }
        // The logo is 960×320, so 480 is its horizontal centre.
        var logo = LoadRenderTexture(960, 320);
        BeginTextureMode(logo);
        ClearBackground(Paleta.Fondo);
        Logo.Dibujar(480, 70.4f, 32 * 4, true, true);
        EndTextureMode();
        var imagenLogo = LoadImageFromTexture(logo.Texture);
        ImageFlipVertical(ref imagenLogo);
        ExportImage(imagenLogo, Path.Combine(carpeta, "logo.png"));
        UnloadImage(imagenLogo);
        UnloadRenderTexture(logo);
        Console.WriteLine("[stab] iconos y logo en " + carpeta);
    }
}
