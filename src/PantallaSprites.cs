/*
 * Loads every PNG in a folder as textures, sorted so that embedded numbers compare by value. Each
 * frame it draws a large preview that cycles through them at a fixed rate, plus a grid of
 * thumbnails with the current one highlighted. Correr is the per-frame entry point. When nothing
 * is loaded it first calls Cargar with the stored folder, so calling Descargar causes a reload on
 * the next frame. Cargar fills _laminas, Descargar unloads and empties it, and the drawing methods
 * read it together with _cuadro.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Visor de sprites: abre cualquier carpeta de PNG, los anima en orden y los muestra
/// en una grilla. No cambia nada del juego.
/// </summary>
public sealed class PantallaSprites
{
    private readonly List<(string Nombre, Texture2D Textura)> _laminas = new();
    private string _carpeta = "";
    /// <summary>
    /// Set by Cargar even when the folder is missing or has no PNGs, so a bad folder is not retried
    /// every frame.
    /// </summary>
    private bool _cargado;
    private float _reloj;
    private int _cuadro;
    /// <summary>
    /// Sprites per second; at 12 the frame advances every 1/12 s, about 0.083 s.
    /// </summary>
    private const float Ritmo = 12f;

    /// <summary>Descarga lo que haya y carga lo de la carpeta, en orden natural.</summary>
    public void Cargar(string carpeta)
    {
        Descargar();
        _carpeta = carpeta;
        _cuadro = 0;
        _cargado = true;
        if (!Directory.Exists(carpeta)) { Console.WriteLine("[stab] no existe la carpeta " + carpeta); return; }
        var archivos = Directory.GetFiles(carpeta, "*.png")
            .OrderBy(ClaveNatural, StringComparer.Ordinal).ToList();
        foreach (var ruta in archivos)
        {
            var textura = Raylib.LoadTexture(ruta);
            // A texture id of 0 means raylib could not load the file, so it is skipped and never
            // drawn or unloaded.
            if (textura.Id == 0) continue;
            // Point filtering keeps pixel art sharp when it is stretched to 210 or 88 pixels.
            Raylib.SetTextureFilter(textura, TextureFilter.Point);
            _laminas.Add((Path.GetFileNameWithoutExtension(ruta), textura));
        }
        Console.WriteLine($"[stab] {_laminas.Count} sprites en {carpeta}");
        foreach (var (nombre, t) in _laminas)
            Console.WriteLine($"[stab]   {nombre}  {t.Width}x{t.Height}");
    }

    /// <summary>Ordena por numeros de verdad: 1, 2, 3... 10, y no 1, 10, 100, 2.</summary>
    private static string ClaveNatural(string ruta)
    {
        var nombre = Path.GetFileNameWithoutExtension(ruta);
        // Each digit run is padded to six places, so "run2" becomes "run000002" and "run10"
        // becomes "run000010", and the ordinal sort puts 2 before 10.
        return System.Text.RegularExpressions.Regex.Replace(nombre, @"\d+", m => m.Value.PadLeft(6, '0'));
    }

    public void Descargar()
    {
        foreach (var (_, t) in _laminas) Raylib.UnloadTexture(t);
        _laminas.Clear();
        _cargado = false;
    }

    public void Correr(Juego juego, float dt)
    {
        if (!_cargado) Cargar(_carpeta);

        Ui.Fondo();
        Ui.TextoCentrado(Path.GetFileName(_carpeta.TrimEnd('\\', '/')), 22, 26, Paleta.Texto);
        Ui.TextoCentrado($"{_laminas.Count} sprites", 54, 16, Paleta.TextoTenue);

        if (_laminas.Count == 0)
        {
            Ui.TextoCentrado("No encontre PNG en esa carpeta.", 300, 24, Paleta.Peligro);
            if (Dispositivos.PidenVolver()) juego.VolverAlMenu();
            return;
        }

        _reloj += dt;
        // The clock is reset rather than reduced, so leftover time is dropped and a long frame
        // advances only one sprite. With 5 sprites, the index goes from 4 back to 0.
        if (_reloj >= 1f / Ritmo) { _reloj = 0f; _cuadro = (_cuadro + 1) % _laminas.Count; }

        VistaAnimada();
        Grilla();

        if (Dispositivos.PidenVolver()) juego.VolverAlMenu();
        Ui.Pie("ESC para volver al menu");
    }

    private void VistaAnimada()
    {
        // _cuadro is reset to zero when a folder is loaded, so it stays in range of the list.
        var (nombre, textura) = _laminas[_cuadro];
        var centro = new Vector2(Ui.Ancho / 2f, 200f);
        var caja = new Rectangle(centro.X - 105f, centro.Y - 105f, 210f, 210f);
        Damero(caja);
        // The origin of (105, 105) centres the 210x210 destination on centro, so it matches caja;
        // the sprite is stretched to that square whatever its aspect.
        Raylib.DrawTexturePro(textura,
            new Rectangle(0, 0, textura.Width, textura.Height),
            new Rectangle(centro.X, centro.Y, 210f, 210f), new Vector2(105f, 105f), 0f, Color.White);
        Raylib.DrawRectangleLinesEx(caja, 2f, Paleta.ConAlfa(Paleta.TextoTenue, 0.6f));
        Ui.TextoCentrado($"{nombre}  ({textura.Width}x{textura.Height})", (int)(centro.Y + 105f + 12f), 16, Paleta.Acento);
    }

    private void Grilla()
    {
        const float celda = 98f;
        // The 98 px cell is an 88 px box plus a 10 px gap. A 1280 px wide screen gives (1280 - 60)
        // / 98 = 12 columns.
        var columnas = Math.Max(1, (int)((Ui.Ancho - 60) / celda));
        // Subtracting the last gap lets the row centre exactly.
        float anchoTotal = columnas * celda - 10;
        float x0 = Ui.Ancho / 2f - anchoTotal / 2f;
        float y0 = 360f;

        for (int i = 0; i < _laminas.Count; i++)
        {
            float x = x0 + (i % columnas) * celda;
            float y = y0 + (i / columnas) * (celda + 16);
            // Rows that would start within 70 px of the bottom are not drawn, but those sprites
            // still play in the preview.
            if (y > Ui.Alto - 70) break;

            var caja = new Rectangle(x, y, 88, 88);
            Damero(caja);
            var (nombre, textura) = _laminas[i];
            Raylib.DrawTexturePro(textura,
                new Rectangle(0, 0, textura.Width, textura.Height),
                caja, Vector2.Zero, 0f, Color.White);

            bool actual = i == _cuadro;
            Raylib.DrawRectangleLinesEx(caja, actual ? 2f : 1f,
                actual ? Paleta.Acento : Paleta.ConAlfa(Paleta.TextoTenue, 0.4f));
            int ancho = Texto.Medir(nombre, 12);
            // Centres the label under the 88 px box, whose middle is x + 44.
            Texto.Dibujar(nombre, (int)(x + 44 - ancho / 2f), (int)(y + 90), 12, Paleta.TextoTenue);
        }
    }

    private static void Damero(Rectangle caja)
    {
        const int cuadro = 11;
        Raylib.DrawRectangleRec(caja, new Color(52, 52, 60, 255));
        // Only cells where x + y is even are drawn, over the base colour. In a 210 px box the last
        // column starts at 209, so Min trims it to 1 px wide.
        for (int y = 0; y * cuadro < caja.Height; y++)
            for (int x = 0; x * cuadro < caja.Width; x++)
            {
                if ((x + y) % 2 != 0) continue;
                float w = MathF.Min(cuadro, caja.Width - x * cuadro);
                float h = MathF.Min(cuadro, caja.Height - y * cuadro);
                Raylib.DrawRectangleRec(
                    new Rectangle(caja.X + x * cuadro, caja.Y + y * cuadro, w, h),
                    new Color(38, 38, 46, 255));
            }
    }
}
