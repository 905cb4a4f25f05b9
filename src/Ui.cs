using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>Ayudas de dibujo de interfaz sobre el lienzo virtual: "Ui.Ancho"/"Ui.Alto".</summary>
public static class Ui
{
    private static readonly Vector2 Afuera = new(-100000, -100000);
    /// <summary>Qué tan "inflado" está cada caja interactiva por id estable — sigue al mouse con suavizado
    /// para que el rebote sea continuo. Caja sin clave: se calcula id con el hashcode de su texto y posición,
    /// hay que darle clave única en lo posible.</summary>
    private static readonly Dictionary<long, float> _crecidos = new();
    private static readonly Dictionary<long, int> _crecidosVistos = new();
    private static int _cuadro = 0;
    /// <summary>Segundos del cuadro en curso: <see cref="Tick"/> lo guarda y las animaciones lo leen.</summary>
    private static float _dt = 1f / 60f;
    public static float Dt => _dt;

    private static bool _cursorVisible = true;
    private static readonly HashSet<long> _hoverAhora = new();
    private static readonly HashSet<long> _hoverAntes = new();

    /// <summary>Recorta el cuadro al área de la caja. La caja se da en coordenadas virtuales; acá pasa a
    /// píxeles reales — y redondeado, porque el recorte los pasa tal cual y un medio píxel de sobra se ve
    /// sobre los de al lado. Una caja sin área no dibuja nada.</summary>
    public static void Recortar(Rectangle caja, Action dibujar)
    {
        float escala = Lienzo.Escala;
        int x = (int)MathF.Round(Lienzo.Origen.X + caja.X * escala);
        int y = (int)MathF.Round(Lienzo.Origen.Y + caja.Y * escala);
        int ancho = (int)MathF.Round(caja.Width * escala);
        int alto = (int)MathF.Round(caja.Height * escala);
        if (ancho <= 0 || alto <= 0) return;
        Raylib.BeginScissorMode(x, y, ancho, alto);
        dibujar();
        Raylib.EndScissorMode();
    }

    public static int Ancho => (int)MathF.Round(Lienzo.Ancho);
    public static int Alto => (int)MathF.Round(Lienzo.Alto);

    /// <summary>El mouse en coordenadas del lienzo virtual; "Afuera" si otro manda — así un botón nunca
    /// reacciona.</summary>
    public static Vector2 Mouse => MandaElMouse ? Lienzo.Mouse : Afuera;

    /// <summary>Físico, no según <see cref="MandaElMouse"/>: mira el movimiento real del mouse.</summary>
    public static bool MouseSeMovio => Raylib.GetMouseDelta().LengthSquared() > 0.01f;

    /// <summary>Una pantalla puede hacer que el mouse mande siempre, sin que otro dispositivo se lo quite.</summary>
    public static bool MouseForzado;

    /// <summary><see cref="Tick"/> lo apaga cada cuadro después de decidir el cursor: una pantalla lo prende
    /// cuadro por cuadro para mantenerlo visible.</summary>
    public static bool CursorSiempre = false;

    /// <summary>Si el mouse manda en este cuadro o lo hace otro dispositivo.</summary>
    public static bool MandaElMouse { get; private set; }

    /// <summary>Otro dispositivo toma la llave: el mouse deja de mandar, salvo que esté forzado.</summary>
    public static void TomoElMando()
    {
        if (!MouseForzado) MandaElMouse = false;
    }

    /// <summary>Decide quién manda en este cuadro y apaga el cursor si nadie lo pide. Se llama al empezar,
    /// antes de cualquier botón, para que "Mouse" y los hover ya estén parados sobre el frame en curso.</summary>
    public static void Tick(float dt)
    {
        _cuadro++;
        _dt = dt;
        if (MouseSeMovio || Raylib.IsMouseButtonPressed(MouseButton.Left) || Raylib.IsMouseButtonPressed(MouseButton.Right))
            MandaElMouse = true;
        TecladoModal.Vigilar();
        // A device reported by Dispositivos.Vigilar only takes control after the first 30 frames,
        // so the mouse keeps it at startup. A forced mouse is never taken over.
        if (Dispositivos.Vigilar() && _cuadro > 30 && !MouseForzado) TomoElMando();
        // Applied after every other decision, so a forced mouse wins even if something earlier in
        // the frame called TomoElMando.
        if (MouseForzado) MandaElMouse = true;
        bool verlo = MandaElMouse || CursorSiempre;
        // ShowCursor and HideCursor are called only when visibility actually changes, not every
        // frame.
        if (verlo != _cursorVisible)
        {
            if (verlo) Raylib.ShowCursor(); else Raylib.HideCursor();
            _cursorVisible = verlo;
        }
        // Reset only after the cursor decision, so a screen has to set CursorSiempre again every
        // frame before Tick to keep the cursor visible.
        CursorSiempre = false;

        // Last frame's hover set becomes the "before" set. SonarHover then fills "now" during
        // drawing. A sound plays only for an id that was not hovered in the previous frame.
        _hoverAntes.Clear();
        foreach (long id in _hoverAhora) _hoverAntes.Add(id);
        _hoverAhora.Clear();
        // Entries not refreshed by Crecer for more than two frames are pruned, but only every 30th
        // frame, so the cost stays low. A button that stops being drawn loses its inflation at
        // most about 30 frames later.
        if (_crecidos.Count > 0 && _cuadro % 30 == 0)
            foreach (long id in _crecidosVistos.Where(kv => kv.Value < _cuadro - 2).Select(kv => kv.Key).ToList())
            {
                _crecidos.Remove(id); _crecidosVistos.Remove(id);
            }
    }

    /// <summary>Id estable de un elemento de una zona: "zona" + posición, sin depender del orden en que
    /// se dibuja.</summary>
    public static long Id(string zona, int i) => ((long)zona.GetHashCode() << 32) | (uint)i;

    /// <summary>Infla la caja — animación continua con "lerp" hacia 1 (activo) o 0 (no), centrada,
    /// así crece hacia afuera sin mover los vecinos.</summary>
    public static Rectangle Crecer(long id, Rectangle caja, bool activo, float max = 1.06f)
    {
        float v;
        _crecidos.TryGetValue(id, out v);
        float meta = activo ? 1f : 0f;
        // An exponential approach whose step is capped at 1. With dt=1/60 the step is about 0.23
        // of the gap per frame, and a very long frame lands on the target instead of overshooting
        // it.
        v += (meta - v) * MathF.Min(1f, _dt * 14f);
        // Once almost deflated and inactive, the entry is dropped and the untouched box is
        // returned, so idle buttons hold no state.
        if (v < 0.01f && !activo) { _crecidos.Remove(id); _crecidosVistos.Remove(id); return caja; }
        _crecidos[id] = v;
        _crecidosVistos[id] = _cuadro;
        // Half the extra goes on each side, keeping the box centered. With width 200 and max 1.06
        // at v=1 it grows 6 px per side, to 212.
        float extraW = caja.Width * (max - 1f) * 0.5f * v;
        float extraH = caja.Height * (max - 1f) * 0.5f * v;
        return new Rectangle(caja.X - extraW, caja.Y - extraH, caja.Width + extraW * 2f, caja.Height + extraH * 2f);
    }

    /// <summary>"Crecer" con cuerda: se infla más y se pasa un poco antes de asentarse — el rebote del
    /// menú.</summary>
    public static Rectangle CrecerRebote(long id, Rectangle caja, bool activo, float max = 1.12f)
    {
        float v;
        _crecidos.TryGetValue(id, out v);
        float meta = activo ? 1f : 0f;
        // The box grows faster than it shrinks (18 against 12 per second).
        v += (meta - v) * MathF.Min(1f, _dt * (activo ? 18f : 12f));
        if (v < 0.01f && !activo) { _crecidos.Remove(id); _crecidosVistos.Remove(id); return caja; }
        _crecidos[id] = v;
        _crecidosVistos[id] = _cuadro;
        // The sine term peaks at v=0.5 and is zero at 0 and 1. At v=0.5, c = 0.5 + 0.45*1*0.5 =
        // 0.725. c stays between 0 and 1, so the box settles at exactly max.
        float c = v + 0.45f * MathF.Sin(v * MathF.PI) * v;
        float extraW = caja.Width * (max - 1f) * 0.5f * c;
        float extraH = caja.Height * (max - 1f) * 0.5f * c;
        return new Rectangle(caja.X - extraW, caja.Y - extraH, caja.Width + extraW * 2f, caja.Height + extraH * 2f);
    }

    /// <summary>
    /// Un borde con brillo —glow neon— alrededor de un rectángulo: varias capas del mismo
    /// rectángulo, cada una más gruesa y más desvanecida, forman el halo.
    /// </summary>
    public static void BordeNeon(Rectangle caja, Color tono, float tiempo, float fuerza = 1f)
    {
        // El halo se pulsa con el tiempo — vive, no es un borde quieto.
        float pulso = 0.55f + 0.45f * MathF.Sin(tiempo * 2.5f);
        for (int capa = 5; capa >= 1; capa--)
        {
            // The outer layers are fainter. Layer 5 gets factor 1/5 and layer 1 gets 5/5, all
            // scaled by the pulse (0.1 to 1) and by fuerza.
            float alfa = 0.13f * fuerza * pulso * (6 - capa) / 5f;
            Raylib.DrawRectangleLinesEx(
                new Rectangle(caja.X - capa * 3, caja.Y - capa * 3, caja.Width + capa * 6, caja.Height + capa * 6),
                capa * 3, Paleta.ConAlfa(tono, alfa));
        }
        Raylib.DrawRectangleLinesEx(caja, 2, Paleta.ConAlfa(tono, 0.5f + 0.5f * pulso));
    }

    /// <summary>
    /// Un título con brillo —glow neon— detrás.
    /// </summary>
    public static void TextoNeon(string texto, float cx, int y, int tam, float tiempo, bool centrado = true,
                          float fuerza = 1f, Color? tono = null)
    {
        Color t = tono ?? Paleta.Acento;
        // The pulse ranges from 0 to 1 for a strong glow and from 0.45 to 1 for a normal one, so
        // ordinary titles never fade out completely.
        float pulso = fuerza > 1f ? 0.5f + 0.5f * MathF.Sin(tiempo * 2.5f) : 0.725f + 0.275f * MathF.Sin(tiempo * 2.5f);
        int w = Texto.Medir(texto, tam);
        int x = centrado ? (int)(cx - w / 2f) : (int)cx;
        // The halo offset scales with the font size, at least 1 px. At size 48 it is 2 px.
        int red = Math.Max(1, tam / 24);
        Color halo = Paleta.ConAlfa(t, MathF.Min(1f, 0.32f * fuerza) * pulso);
        Texto.Dibujar(texto, x - red, y, tam, halo);
        Texto.Dibujar(texto, x + red, y, tam, halo);
        Texto.Dibujar(texto, x, y - red, tam, halo);
        Texto.Dibujar(texto, x, y + red, tam, halo);
        // The second, wider ring is drawn only when fuerza is above 1.
        if (fuerza > 1f)
        {
            Color halo2 = Paleta.ConAlfa(t, MathF.Min(1f, 0.14f * fuerza) * pulso);
            Texto.Dibujar(texto, x - red * 2, y, tam, halo2);
            Texto.Dibujar(texto, x + red * 2, y, tam, halo2);
            Texto.Dibujar(texto, x, y - red * 2, tam, halo2);
            Texto.Dibujar(texto, x, y + red * 2, tam, halo2);
        }
        Texto.Dibujar(texto, x, y, tam, Paleta.ConAlfa(t, 0.55f + 0.45f * pulso));
    }

    /// <summary>
    /// Un paso de navegación: suena al recorrer las opciones (un elemento nuevo bajo el mouse mientras
    /// este se mueve), no por cada cuadro con el mouse quieto encima. Se llama en el camino de dibujo —
    /// cada cuadro, haya o no clic — así el mouse quieto se reconoce y no repite.
    /// </summary>
    public static void SonarHover(long id, bool encima)
    {
        if (!encima) return;
        _hoverAhora.Add(id);
        if (!_hoverAntes.Contains(id) && MouseSeMovio)
            Sonidos.Reproducir("mover");
    }

    /// <summary>Limpia el cuadro con el fondo y la reja — los menús.</summary>
    public static void Fondo()
    {
        Raylib.ClearBackground(Paleta.Fondo);
        for (int x = 0; x < Ancho; x += 40)
            Raylib.DrawLine(x, 0, x, Alto, Paleta.ConAlfa(Paleta.Reja, 0.35f));
        for (int y = 0; y < Alto; y += 40)
            Raylib.DrawLine(0, y, Ancho, y, Paleta.ConAlfa(Paleta.Reja, 0.35f));
    }

    /// <summary>Un renglón de texto centrado en el lienzo virtual.</summary>
    public static void TextoCentrado(string texto, int y, int tamano, Color color)
    {
        int ancho = Texto.Medir(texto, tamano);
        Texto.Dibujar(texto, Ancho / 2 - ancho / 2, y, tamano, color);
    }

    /// <summary>Como <see cref="TextoCentrado"/>, pero centrado en una "x" cualquiera: la caja de un
    /// menú corrida a un costado.</summary>
    public static void TextoEn(string texto, float centroX, int y, int tamano, Color color)
    {
        int ancho = Texto.Medir(texto, tamano);
        Texto.Dibujar(texto, (int)(centroX - ancho / 2f), y, tamano, color);
    }

    /// <summary>Título grande de un menú desde su "y", centrado en el lienzo.</summary>
    public static void Titulo(int y) => TituloEn(Ancho / 2f, y, 110);

    public static void TituloEn(float centroX, int y, int tamano = 88) => Logo.Dibujar(centroX, y, tamano, true, true);

    /// <summary>El título con su animación.</summary>
    public static void TituloAnimado(float centroX, int y, int altoTotal, float tiempo)
        => Logo.DibujarAnimado(centroX, y, altoTotal, tiempo);

    /// <summary>Caja centrada horizontalmente con alto fijo.</summary>
    public static Rectangle CajaCentrada(int y, int ancho, int alto)
    {
        return new Rectangle(Ancho / 2f - ancho / 2f, y, ancho, alto);
    }

    /// <summary>
    /// Un botón grande. Se enciende con el mouse encima, o con "resaltado" mientras otro dispositivo manda;
    /// entonces Enter también lo dispara. Apretado con el mouse suena "elegir". "tono" cambia el acento del botón.
    /// </summary>
    public static bool Boton(Rectangle caja, string texto, bool resaltado, int tamano = 28, bool conTecla = true,
                      bool destacado = false, long id = 0, Color? tono = null, bool parpadea = false)
    {
        Color acento = tono ?? Paleta.Acento;
        bool mouse = Raylib.CheckCollisionPointRec(Mouse, caja);
        // El foco manda sobre la mira suelta solo mientras otro dispositivo manda.
        bool elFoco = resaltado && !MandaElMouse;
        bool vivo = mouse || elFoco;
        // With no explicit id, the id mixes text and position, e.g. X=100, Y=50 gives 100*4096 ^
        // 50 = 409650. Two buttons with the same text at the same spot share their animation and
        // hover state.
        long idfinal = id != 0 ? id : Id(texto, (int)caja.X * 4096 ^ (int)caja.Y);
        SonarHover(idfinal, mouse);
        Rectangle viva = Crecer(idfinal, caja, vivo);
        bool resalta = destacado || tono.HasValue;
        Color fondo = vivo ? Paleta.ConAlfa(acento, 0.16f) :
                      resalta ? Paleta.ConAlfa(acento, 0.07f) : Paleta.ConAlfa(Color.White, 0.04f);
        Color borde = vivo ? acento :
                      resalta ? Paleta.ConAlfa(acento, 0.65f) : Paleta.ConAlfa(Paleta.TextoTenue, 0.5f);
        Color letra = vivo ? Paleta.Texto :
                      resalta ? acento : Paleta.TextoTenue;
        Raylib.DrawRectangleRec(viva, fondo);
        Raylib.DrawRectangleLinesEx(viva, 2, borde);
        // El parpadeo solo cuando el botón no está encendido: destello tenue.
        if (parpadea && !vivo)
        {
            // Negative half-waves are clipped to 0 and the result is squared, so the flash is a
            // short soft pulse with dark gaps between.
            float ola = MathF.Max(0f, MathF.Sin((float)Raylib.GetTime() * 2.2f));
            float alfa = ola * ola * 0.1f;
            Raylib.DrawRectangleRec(viva, Paleta.ConAlfa(Color.White, alfa));
            Raylib.DrawRectangleLinesEx(viva, 2, Paleta.ConAlfa(Color.White, alfa * 4f));
        }
        int ancho = Texto.Medir(texto, tamano);
        Texto.Dibujar(texto, (int)(viva.X + viva.Width / 2f - ancho / 2f), (int)(viva.Y + viva.Height / 2f - tamano / 2f),
                      tamano, letra);
        // El teclado dispara como el mouse.
        bool click = mouse && Raylib.IsMouseButtonPressed(MouseButton.Left);
        // Enter fires from "resaltado" even while the mouse drives the UI, though the button is
        // not lit then. conTecla=false turns this off.
        bool teclado = conTecla && resaltado &&
                       (Raylib.IsKeyPressed(KeyboardKey.Enter) || Raylib.IsKeyPressed(KeyboardKey.KpEnter));
        // Only the mouse click plays "elegir". Keyboard activation returns true without a sound.
        if (click) Sonidos.Reproducir("elegir");
        return click || teclado;
    }

    /// <summary>
    /// Un botón cuya tecla de atajo va como <see cref="Glifos"/> pintado a la izquierda del texto: "texto" es el
    /// texto limpio y "boton" el atajo; los dos se centran juntos. <paramref name="oscuro"/> cambia el esquema a
    /// fondo de tinta para botones sobre fondo claro.
    /// </summary>
    public static bool BotonConGlifo(Rectangle caja, string texto, string boton, bool destacado, bool oscuro = false)
    {
        bool mouse = Raylib.CheckCollisionPointRec(Mouse, caja);
        long idt = Id(texto, (int)caja.X * 4096 ^ (int)caja.Y);
        SonarHover(idt, mouse);
        Rectangle viva = Crecer(idt, caja, mouse);
        // El oscuro invierte el esquema: fondo de tinta, con el dorado para el destacado.
        Color fondo;
        Color letra;
        Color borde;
        if (oscuro)
        {
            fondo = Paleta.ConAlfa(Color.Black, mouse ? 0.78f : 0.62f);
            letra = destacado ? Paleta.Oro : Paleta.Texto;
            borde = destacado ? Paleta.Oro : Paleta.ConAlfa(Color.White, mouse ? 0.95f : 0.7f);
        }
        else
        {
            fondo = destacado ? Paleta.Oro : Paleta.Mezclar(Paleta.Oro, Color.Black, 0.28f);
            if (mouse) fondo = Paleta.Mezclar(fondo, Color.White, 0.22f);
            letra = Color.Black;
            borde = Paleta.Mezclar(fondo, Color.Black, 0.45f);
        }
        Raylib.DrawRectangleRec(viva, fondo);
        Raylib.DrawRectangleLinesEx(viva, 2, borde);
        float anchoAtajo = Glifos.AnchoAtajo(boton);
        int anchoTexto = Texto.Medir(texto, 20);
        // The 10 px gap is counted only when there is a shortcut glyph, so plain text stays
        // exactly centered.
        float x = viva.X + (viva.Width - (anchoAtajo + (anchoAtajo > 0 ? 10f : 0f) + anchoTexto)) / 2f;
        float mitad = viva.Y + viva.Height / 2f;
        if (anchoAtajo > 0)
        {
            Glifos.Atajo(x, mitad - 13f, boton, !oscuro);
            x += anchoAtajo + 10f;
        }
        Texto.Dibujar(texto, (int)x, (int)(mitad - 10f), 20, letra);
        bool click = mouse && Raylib.IsMouseButtonPressed(MouseButton.Left);
        if (click) Sonidos.Reproducir("elegir");
        return click;
    }

    /// <summary>Ancho que pide un botón con atajo de teclado: el texto más el glifo con su margen — para que la
    /// agrupación reparta lo que el atajo se lleva a la izquierda en vez de dejarlos encimados.</summary>
    public static float AnchoDeBotonConGlifo(string texto, string boton)
        => Texto.Medir(texto, 20) + Glifos.AnchoAtajo(boton) + 46f;

    /// <summary>
    /// Un selector: la etiqueta arriba, el valor al centro y una flecha a cada lado que se colorea con el mouse
    /// encima. Devuelve -1, 0 o 1 según la flecha apretada. Un valor largo encoge la letra en pasos de dos para
    /// caber entre las flechas.
    /// </summary>
    public static int Selector(Rectangle caja, string etiqueta, string valor)
    {
        Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, 0.04f));
        Raylib.DrawRectangleLinesEx(caja, 2, Paleta.ConAlfa(Paleta.TextoTenue, 0.5f));
        Texto.Dibujar(etiqueta, (int)caja.X + 14, (int)caja.Y + 10, 16, Paleta.TextoTenue);
        const int ValorPx = 26;
        // The space between the arrows is the width minus 28 px of padding and 88 px for the two
        // arrow areas.
        int ancho = (int)caja.Width - 28 - 88;
        int valorPx = ValorPx;
        while (valorPx > 11 && Texto.Medir(valor, valorPx) > ancho) valorPx -= 2;
        int valorW = Texto.Medir(valor, valorPx);
        // As the font shrinks, the value moves down by the pixels lost, so its bottom stays
        // roughly aligned.
        Texto.Dibujar(valor, (int)(caja.X + caja.Width / 2f - valorW / 2f), (int)caja.Y + 32 + (ValorPx - valorPx),
                      valorPx, Paleta.Texto);
        var izq = new Rectangle(caja.X + 6, caja.Y + 6, 40, caja.Height - 12);
        var der = new Rectangle(caja.X + caja.Width - 46, caja.Y + 6, 40, caja.Height - 12);
        int delta = 0;
        // Both arrows are always checked and drawn. If both report a click, the right one wins.
        if (Flecha(izq, "<")) delta = -1;
        if (Flecha(der, ">")) delta = 1;
        return delta;
    }

    private static bool Flecha(Rectangle caja, string signo)
    {
        bool mouse = Raylib.CheckCollisionPointRec(Mouse, caja);
        int w = Texto.Medir(signo, 26);
        Texto.Dibujar(signo, (int)(caja.X + caja.Width / 2f - w / 2f), (int)(caja.Y + caja.Height / 2f - 13f),
                      26, mouse ? Paleta.Acento : Paleta.TextoTenue);
        return mouse && Raylib.IsMouseButtonPressed(MouseButton.Left);
    }

    /// <summary>
    /// Campo de código de invitación: cinco casillas, cada una con una letra o cifra del alfabeto de códigos.
    /// Lee el teclado físico; Backspace borra la última.
    /// </summary>
    public static string CampoCodigo(Rectangle caja, string actual, float tiempo)
    {
        Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, 0.05f));
        Raylib.DrawRectangleLinesEx(caja, 2, Paleta.Acento);
        // Drains the whole character queue for this frame. Characters outside the allowed set, or
        // beyond five, are discarded.
        while (Raylib.GetCharPressed() is int ch && ch > 0)
        {
            char c = char.ToUpperInvariant((char)ch);
            if (CodigoSala.Alfabeto.Contains(c) && actual.Length < CodigoSala.Largo) actual += c;
        }
        // Removes at most one character per press, even if several were typed in the same frame.
        if (Raylib.IsKeyPressed(KeyboardKey.Backspace) && actual.Length > 0)
            actual = actual[..^1];
        string mostrar = actual.PadRight(CodigoSala.Largo, '_');
        var letras = string.Join("  ", mostrar.ToCharArray());
        int w = Texto.Medir(letras, 46);
        Texto.Dibujar(letras, (int)(caja.X + caja.Width / 2f - w / 2f), (int)(caja.Y + caja.Height / 2f - 24), 46,
                      Paleta.Texto);
        // El cursor parpadea en la casilla actual
        if (actual.Length < CodigoSala.Largo && MathF.Sin(tiempo * 6f) > 0f)
        {
            // Each box is a fifth of the measured width, so the cursor sits under the next empty
            // box.
            float cw = w / (float)CodigoSala.Largo;
            float cx = caja.X + caja.Width / 2f - w / 2f + cw * actual.Length;
            Raylib.DrawRectangleRec(new Rectangle(cx, caja.Y + caja.Height - 22, cw * 0.6f, 3), Paleta.Acento);
        }
        return actual;
    }

    /// <summary>
    /// Campo de nombre: un solo renglón, centrado, de hasta diez caracteres.
    ///
    /// <para>Un nombre vacío muestra "vacio" en gris. Enfocado y con un control conectado abre el teclado en
    /// pantalla; enfocado sin control lee el teclado físico.</para>
    /// </summary>
    public static string CampoTexto(Rectangle caja, string actual, bool enfocado, float tiempo, string vacio)
    {
        Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, enfocado ? 0.08f : 0.04f));
        Raylib.DrawRectangleLinesEx(caja, 2, enfocado ? Paleta.Acento : Paleta.ConAlfa(Paleta.TextoTenue, 0.5f));

        // La etiqueta arriba y el texto debajo: el tamaño del texto sale de la altura que deja libre la
        // etiqueta, entre 14 y 26.
        int reservada = (int)MathF.Max(14, MathF.Min(26, caja.Height - 13f - 11f));
        float separador = caja.Y + 13f + 8f;
        Texto.Dibujar("NOMBRE", (int)caja.X + 14, (int)caja.Y + 6, 13, Paleta.TextoTenue);

        long idcampo = Id("campo-nombre", 0);
        // A finished modal result is handled before any focus checks, so the name from the
        // on-screen keyboard is applied even if the field has lost focus.
        if (TecladoModal.Termino(idcampo, out bool lleno))
        {
            if (lleno)
            {
                actual = TecladoModal.Texto;
                // The modal was opened with a limit of 10, but the result is trimmed again to
                // enforce the same cap.
                if (actual.Length > Ajustes.LargoNombre) actual = actual[..Ajustes.LargoNombre];
            }
        }
        else if (enfocado && Dispositivos.HayControl)
        {
            // Opened only if no modal is already active, so it is not reopened every frame while
            // focused.
            if (!TecladoModal.Activo) TecladoModal.Abrir(idcampo, actual, Ajustes.LargoNombre, "TU NOMBRE");
        }
        else if (enfocado)
        {
            while (Raylib.GetCharPressed() is int ch && ch > 0)
            {
                // Only printable ASCII (32 to 126) is accepted, up to ten characters.
                if (ch >= 32 && ch < 127 && actual.Length < Ajustes.LargoNombre) actual += (char)ch;
            }
            if (Raylib.IsKeyPressed(KeyboardKey.Backspace) && actual.Length > 0)
                actual = actual[..^1];
        }

        bool vacia = actual.Length == 0;
        string mostrar = vacia ? vacio : actual;
        // The placeholder is measured like real text, so the cursor goes right after it when the
        // field is empty.
        int w = Texto.Medir(mostrar, reservada);
        // Centrado como el código de invitación; el cursor de abajo acompaña adonde termina el texto.
        int x = (int)(caja.X + caja.Width / 2f - w / 2f);
        int y = (int)separador;
        Texto.Dibujar(mostrar, x, y, reservada, vacia ? Paleta.ConAlfa(Paleta.TextoTenue, 0.6f) : Paleta.Texto);

        if (enfocado && MathF.Sin(tiempo * 6f) > 0f)
            Raylib.DrawRectangleRec(new Rectangle(x + w + 3, y, 2, reservada), Paleta.Acento);
        return actual;
    }

    /// <summary>
    /// Lo que se aleja la lupa de una vitrina, del centro del juguete a la punta del sombrero más alto que se
    /// pinta ahí: la misma cuenta para cualquier pantalla.
    /// </summary>
    public static float AlcanceVitrina => MathF.Max(52.700005f,
        Pinceles.AltoCuerpo * 0.62f + Pinceles.AltoSombreroMaximo);

    /// <summary>
    /// Hasta qué zoom entra el juguete entero en una vitrina de esta altura, sin bajar de 1 ni pasar del tope.
    /// </summary>
    public static float ZoomQueEntra(float alto, float tope) => MathF.Min(tope, MathF.Max(1f, alto * 0.5f / AlcanceVitrina));

    /// <summary>
    /// La vitrina de juguetes: el personaje acercado con la lupa (<see cref="Lienzo.ConLupa"/>) y, debajo de sus
    /// pies, su reflejo invertido que se desvanece en bandas hasta "reflejoHasta" (si queda más abajo) sin pasar
    /// de "reflejoTope".
    ///
    /// <para>El cuchillo lo pinta <see cref="Pinceles.Cuchillo"/> desde el punto donde el agarre le cae al
    /// personaje; <paramref name="arco"/> agranda el vaivén de la mano.</para>
    /// </summary>
    public static void Vitrina(Vector2 centro, int color, int skin, int sombrero, float tiempo, float zoom = 2.2f,
                        float arco = 0.7f, float reflejoTope = float.MaxValue, float reflejoHasta = 0f)
    {
        const int bandas = 10;
        float arcoIn = MathF.Sin(tiempo * 1.8f) * (1f + arco);
        var agarre = new Vector2(-5f, 3.5f + arcoIn);
        // The requested zoom is scaled by 1.3 before any other calculation, so the bands and the
        // scissor region use the final zoom.
        zoom *= 1.3f;
        float pies = Pinceles.AltoCuerpo * 0.38f;
        float esc = Lienzo.Escala;
        float yBanda = centro.Y + pies * zoom;
        float hBanda = Pinceles.AltoCuerpo * 0.075f * zoom;
        // If reflejoHasta is below the feet, the ten bands stretch to reach it. Otherwise each
        // band is 7.5% of the body height.
        if (reflejoHasta > yBanda) hBanda = (reflejoHasta - yBanda) / bandas;
        float yMax = MathF.Min(yBanda + hBanda * bandas, reflejoTope);
        // The scissor width covers the reach on both sides of the center, in real pixels.
        int sx = (int)(Lienzo.Origen.X + (centro.X - AlcanceVitrina * zoom) * esc);
        int sw = (int)(AlcanceVitrina * 2f * zoom * esc);
        Lienzo.ConLupa(centro, zoom, Dibujar);

        void Cuerpo(Color tonoCuerpo)
        {
            float alfa = tonoCuerpo.A / 255f;
            Pinceles.Jugador(Vector2.Zero, MathF.PI, tonoCuerpo, sombrero, armado: true, invulnerable: false, false, tiempo, tiempo, false, false, 1f, 1f);
            Pinceles.Mano(agarre, MathF.PI, tonoCuerpo);
            Pinceles.Cuchillo(Pinceles.PuntoDeAgarre(agarre, MathF.PI, 1f), -MathF.PI / 2f, Paleta.Cuchillo(skin), sombra: false, 1f, alfa);
        }

        void Reflejo(float alfa)
        {
            // The pending batch is flushed before and after the flip, so the mirror matrix and the
            // culling change apply only to the reflection.
            Rlgl.DrawRenderBatchActive();
            // Scaling Y by -1 reverses triangle winding. Without turning culling off, the flipped
            // triangles would be discarded.
            Rlgl.DisableBackfaceCulling();
            Rlgl.PushMatrix();
            // Translating by twice the foot height and mirroring puts the reflection's feet
            // exactly on the character's feet.
            Rlgl.Translatef(0, pies * 2f, 0);
            Rlgl.Scalef(1f, -1f, 1f);
            Cuerpo(Paleta.ConAlfa(Paleta.Personaje(color).Tono, alfa));
            Rlgl.DrawRenderBatchActive();
            Rlgl.PopMatrix();
            Rlgl.EnableBackfaceCulling();
        }

        void Dibujar()
        {
            for (int i = 0; i < bandas; i++)
            {
                // The alpha falls with distance from the feet. The first band gets about 0.38*0.94
                // and the last about 0.38*0.02.
                float t = MathF.Pow(1f - (i + 0.5f) / (float)bandas, 1.3f);
                Banda(yBanda + hBanda * i, yBanda + hBanda * (i + 1), 0.38f * t);
            }
            // The body is drawn after the bands so it sits above its reflection.
            Cuerpo(Paleta.Personaje(color).Tono);
        }

        void Banda(float desde, float hasta, float alfa)
        {
            // Bands are clipped at yMax, and any band left with no height is skipped.
            hasta = MathF.Min(hasta, yMax);
            int ylo = (int)MathF.Round(Lienzo.Origen.Y + desde * esc);
            int yhi = (int)MathF.Round(Lienzo.Origen.Y + hasta * esc);
            if (yhi <= ylo) return;
            Raylib.BeginScissorMode(sx, ylo, sw, yhi - ylo);
            Reflejo(alfa);
            Raylib.EndScissorMode();
        }
    }

    public static void Pie(string texto) =>
        TextoCentrado(texto, Alto - 34, 16, Paleta.ConAlfa(Paleta.TextoTenue, 0.8f));

    /// <summary>
    /// Botón de salida —atrás al menú— en la esquina superior izquierda: una flechita en una caja chica con
    /// "ESC" debajo. Devuelve si se le hizo clic.
    /// </summary>
    public static bool BotonVolverEsquina()
    {
        var caja = new Rectangle(16, 16, 44, 40);
        bool mouse = Raylib.CheckCollisionPointRec(Mouse, caja);
        Raylib.DrawRectangleLinesEx(caja, mouse ? 2f : 1f, mouse ? Paleta.Texto : Paleta.Pared);
        // La flechita en la caja y "ESC" debajo.
        Texto.Dibujar("<", (int)caja.X + 16, (int)caja.Y + 8, 24, mouse ? Paleta.Texto : Paleta.TextoTenue);
        Texto.Dibujar("ESC", (int)caja.X + 9, (int)caja.Y + 42, 10, Paleta.ConAlfa(Paleta.TextoTenue, 0.6f));
        return mouse && Raylib.IsMouseButtonPressed(MouseButton.Left);
    }
}
