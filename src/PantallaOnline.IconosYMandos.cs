/*
 * Draws parts of the online screen: the chat list, a set of small vector icons, the account
 * summary, a small button, arrow chevrons and a looping label carousel. It also reads keyboard and
 * gamepad shortcuts. Drawing and click tests run together in immediate mode, so each method must
 * be called every frame for its result to count. The list views share the selection fields _fila,
 * _enAccion, _boton and _editando. Navegar and NavegarBotones move focus between list rows and the
 * bottom action bar, and the row loops read that state right after Navegar updates it.
 */
using System;
using System.Linq;
using System.Numerics;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Stab;

public sealed partial class PantallaOnline
{
    /// <summary>
    /// Renders the chat list or hands off to an open chat. Live mode reads _charlasReal and demo
    /// mode reads the fixed Charlas tuples. Both modes end with the same action bar, hints and
    /// player card.
    /// </summary>
    void VistaChats(Juego juego)
    {
        // An open live chat is marked by a non-empty _chatAbiertoId, while demo mode uses an index
        // in _charla. Either one replaces the list for this frame.
        if (!Maqueta.Demo && _chatAbiertoId != "") { VistaCharlaReal(juego); return; }
        if (Maqueta.Demo && _charla >= 0) { VistaCharla(juego); return; }
        BarraSuperior(juego, "CHATS", () => VolverDeModulo(juego, Zona.Modos));
        var contenido = Contenido;

        if (!Maqueta.Demo)
        {
            // The live list is refreshed before it is counted, so the empty state and the row loop
            // see the same data.
            RefrescarCharlas();
            if (_charlasReal.Count == 0)
            {
                Rayada(new Rectangle(contenido.X, contenido.Y + 8, contenido.Width, contenido.Height - 16), Paleta.TextoTenue);
                Ui.TextoEn("TODAVIA NO HAY CHATS", contenido.X + contenido.Width / 2, (int)(contenido.Y + contenido.Height / 2) - 24, 20, Paleta.Texto);
                Ui.TextoEn("Agrega amigos en el apartado AMIGOS: aqui hablas con ellos.",
                    contenido.X + contenido.Width / 2, (int)(contenido.Y + contenido.Height / 2) + 6, 12, Paleta.TextoTenue);
            }
            else
            {
                // The row count is passed so that moving down past the last row hands focus to the
                // action bar.
                Navegar(_charlasReal.Count);
                float y0 = contenido.Y + 8;
                // Rows are 56 px tall on a 60 px pitch, and the loop stops once a row would cross
                // the content bottom. Example: with a content height of 300, rows start at offsets
                // 8, 68, 128 and 188, and the next at 248 needs 304, so four rows are drawn.
                for (int i = 0; i < _charlasReal.Count && y0 + 56 <= contenido.Y + contenido.Height; y0 += 60, i++)
                {
                    var ch = _charlasReal[i];
                    var caja = new Rectangle(contenido.X, y0, contenido.Width, 56);
                    // A row counts as selected only while focus is in the list, not in the action
                    // bar.
                    bool seleccionada = !_enAccion && _fila == i;
                    bool encima = CheckCollisionPointRec(Ui.Mouse, caja);
                    // Hovering takes the selection only when the mouse actually moved, so a
                    // resting cursor does not override keyboard or pad navigation.
                    if (encima && Ui.MouseSeMovio) { _fila = i; _enAccion = false; }
                    // A selected or hovered row gets the strongest tint, and otherwise even rows
                    // get a faint stripe.
                    DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, seleccionada || encima ? 0.05f : i % 2 == 0 ? 0.02f : 0f));
                    if (seleccionada) DrawRectangleLinesEx(caja, 2, Paleta.Acento);
                    // The status dot uses Bien when ch.Con is true and a faded dim text colour
                    // otherwise.
                    DrawCircle((int)caja.X + 18, (int)caja.Y + 20, 4, ch.Con ? Bien : Paleta.ConAlfa(Paleta.TextoTenue, 0.45f));
                    Texto.Dibujar(ch.Nombre, (int)caja.X + 34, (int)caja.Y + 8, 20, Paleta.Texto);
                    Texto.Dibujar(ch.Ultimo == "" ? "todavia sin mensajes - escribele!" : ch.Ultimo, (int)caja.X + 34, (int)caja.Y + 34, 12, Paleta.TextoTenue);
                    if (ch.Nuevos > 0)
                    {
                        var nu = new Rectangle(caja.X + caja.Width - 44, caja.Y + 18, 28, 20);
                        DrawRectangleRec(nu, Paleta.Peligro);
                        // The unread badge is capped, so 12 new messages shows "9+" and 4 shows
                        // "4".
                        string cu = ch.Nuevos > 9 ? "9+" : $"{ch.Nuevos}";
                        int wu = Texto.Medir(cu, 12);
                        // The label is centred in the 28 px badge using its measured width.
                        Texto.Dibujar(cu, (int)(nu.X + nu.Width / 2 - wu / 2f), (int)nu.Y + 4, 12, Color.White);
                    }
                    // Confirm is ignored while _editando is set. Returning straight after opening
                    // the chat skips the action bar and hints for this frame.
                    if ((seleccionada && !_editando && _nav.Confirmar()) || (encima && IsMouseButtonPressed(MouseButton.Left)))
                    { AbrirCharlaReal(ch); return; }
                }
            }
        }
        else
        {
            // The demo list has no height cap. Every tuple becomes a row, and the time is
            // right-aligned 14 px from the row's right edge.
            var charlas = Charlas;
            Navegar(charlas.Length);
            float y = contenido.Y + 8;
            for (int i = 0; i < charlas.Length; i++)
            {
                var (nombre, ultimo, hora, sinLeer) = charlas[i];
                var caja = new Rectangle(contenido.X, y, contenido.Width, 56);
                bool seleccionada = !_enAccion && _fila == i;
                bool encima = CheckCollisionPointRec(Ui.Mouse, caja);
                if (encima && Ui.MouseSeMovio) { _fila = i; _enAccion = false; }
                DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, seleccionada ? 0.05f : i % 2 == 0 ? 0.02f : 0f));
                if (seleccionada) DrawRectangleLinesEx(caja, 2, Paleta.Acento);
                Texto.Dibujar(nombre, (int)caja.X + 16, (int)caja.Y + 8, 20, Paleta.Texto);
                Texto.Dibujar(ultimo, (int)caja.X + 16, (int)caja.Y + 34, 12, Paleta.TextoTenue);
                int wh = Texto.Medir(hora, 12);
                Texto.Dibujar(hora, (int)(caja.X + caja.Width) - wh - 14, (int)caja.Y + 10, 12, Paleta.ConAlfa(Paleta.TextoTenue, 0.7f));
                if (sinLeer > 0)
                {
                    var burbuja = new Rectangle(caja.X + caja.Width - 40, caja.Y + 30, 24, 18);
                    DrawRectangleRec(burbuja, Paleta.Acento);
                    Texto.Dibujar($"{sinLeer}", (int)burbuja.X + 8, (int)burbuja.Y + 3, 12, Paleta.Fondo);
                }
                // Demo chats are opened by their index in Charlas, not by a chat record.
                if ((seleccionada && _nav.Confirmar()) || (encima && IsMouseButtonPressed(MouseButton.Left)))
                { AbrirCharla(i); return; }
                y += 60;
            }
        }
        // The bar holds a single button, so index 0 means VOLVER. The back input leaves to the
        // same zone.
        var accion = BarraAccion(new[] { new PantallaOnline.BotonAccion("VOLVER", "B") });
        if (accion == 0 || _nav.Volver()) { VolverDeModulo(juego, Zona.Modos); return; }
        Hints("flechas: charla  -  A: abrir  -  ESC: volver");
        TarjetaMia(juego);
    }

    /// <summary>
    /// Forwards to Ficha, with an empty label by default.
    /// </summary>
    void TarjetaMia(Juego juego, string etiqueta = "") => Ficha(juego, etiqueta);

    /// <summary>
    /// A diamond made from a 4-sided polygon rotated 45 degrees, with a smaller half-transparent
    /// background diamond inside it.
    /// </summary>
    static void IconoPuntos(float x, float y, float s = 5)
    {
        DrawPoly(new Vector2(x, y), 4, s, 45, Paleta.Acento);
        DrawPoly(new Vector2(x, y), 4, s * 0.45f, 45, Paleta.ConAlfa(Paleta.Fondo, 0.55f));
    }

    /// <summary>Icono minimo de conexion en tres barritas.</summary>
    static void IconoPing(float x, float y, int ms)
    {
        // Above 150 ms gives one bar in Peligro, 81 to 150 ms gives two bars in dim text, and 80
        // ms or less gives three bars in Bien. Example: 100 ms fills two bars and leaves the third
        // as a faint outline.
        Color tono = ms > 150 ? Paleta.Peligro : ms > 80 ? Paleta.TextoTenue : Bien;
        int barras = ms > 150 ? 1 : ms > 80 ? 2 : 3;
        for (int b = 0; b < 3; b++)
        {
            // Bars grow 4, 8 and 12 px tall from a shared baseline at y, each 4 px wide on a 6 px
            // pitch.
            int alto = 4 + b * 4;
            var barra = new Rectangle(x + b * 6, y - alto, 4, alto);
            if (b < barras) DrawRectangleRec(barra, tono);
            else DrawRectangleLinesEx(barra, 1, Paleta.ConAlfa(tono, 0.4f));
        }
    }

    /// <summary>
    /// A 6x5 head sits over a 10x7 body with one pixel between them.
    /// </summary>
    static void IconoJugador(float x, float y, Color color)
    {
        DrawRectangle((int)x + 2, (int)y, 6, 5, color);
        DrawRectangle((int)x, (int)y + 6, 10, 7, color);
    }

    /// <summary>
    /// A 14x5 base with three 5 px prongs at the left, middle and right.
    /// </summary>
    static void IconoCorona(float x, float y)
    {
        DrawRectangle((int)x, (int)y + 5, 14, 5, Paleta.Acento);
        DrawRectangle((int)x, (int)y, 3, 5, Paleta.Acento);
        DrawRectangle((int)x + 5, (int)y, 4, 5, Paleta.Acento);
        DrawRectangle((int)x + 11, (int)y, 3, 5, Paleta.Acento);
    }

    /// <summary>Los simbolitos de cada boton, centrados en su cuadradito.</summary>
    static void IconoAccion(Rectangle c, string cual, Color tono)
    {
        // Every glyph is laid out around the box centre. A name not matched by a case draws
        // nothing.
        float cx = c.X + c.Width / 2, cy = c.Y + c.Height / 2;
        switch (cual)
        {
            case "sentarme":    // flecha para abajo sobre una mesita
                DrawLineEx(new Vector2(cx, cy - 10), new Vector2(cx, cy + 1), 2.5f, tono);
                DrawTriangle(new Vector2(cx, cy + 6), new Vector2(cx - 5, cy - 1), new Vector2(cx + 5, cy - 1), tono);
                DrawRectangleLinesEx(new Rectangle(cx - 9, cy + 8, 18, 6), 2, tono);
                break;
            case "pedir":       // flechas que se cruzan = cambiar
                DrawLineEx(new Vector2(cx - 9, cy - 5), new Vector2(cx + 6, cy - 5), 2.5f, tono);
                DrawTriangle(new Vector2(cx + 10, cy - 5), new Vector2(cx + 5, cy - 9), new Vector2(cx + 5, cy - 1), tono);
                DrawLineEx(new Vector2(cx + 9, cy + 5), new Vector2(cx - 6, cy + 5), 2.5f, tono);
                DrawTriangle(new Vector2(cx - 10, cy + 5), new Vector2(cx - 5, cy + 1), new Vector2(cx - 5, cy + 9), tono);
                break;
            case "corona":      // el "corona" de la lista, pero centrado en su cuadradito
                DrawRectangle((int)(cx - 9), (int)(cy + 2), 18, 6, tono);
                DrawRectangle((int)(cx - 9), (int)(cy - 6), 4, 8, tono);
                DrawRectangle((int)(cx - 2), (int)(cy - 6), 4, 8, tono);
                DrawRectangle((int)(cx + 5), (int)(cy - 6), 4, 8, tono);
                break;
            case "amigo":       // uno con su mano levantada: hacerse amigo
                DrawCircleV(new Vector2(cx - 4, cy - 5), 4.5f, tono);
                DrawRectangleRounded(new Rectangle(cx - 12, cy + 1, 16, 9), 0.5f, 6, tono);
                DrawRectangle((int)(cx + 5), (int)(cy - 3), 10, 3, tono);
                DrawRectangle((int)(cx + 8.5f), (int)(cy - 3 - 3.5f), 3, 10, tono);     // la manito
                break;
            case "sinbot": case "bot":   // el cuadrado con antena y ojitos; el de SIN BOT lleva una X encima
                DrawRectangleLinesEx(new Rectangle(cx - 10, cy - 5, 16, 14), 2, tono);
                DrawRectangle((int)(cx - 3), (int)(cy - 11), 2, 6, tono);
                DrawCircleV(new Vector2(cx - 2, cy - 12), 2, tono);
                DrawRectangle((int)(cx - 6), (int)cy, 3, 3, tono);
                DrawRectangle((int)(cx + 1), (int)cy, 3, 3, tono);
                if (cual == "sinbot")
                {
                    DrawLineEx(new Vector2(cx + 8, cy - 8), new Vector2(cx + 15, cy - 1), 2, tono);
                    DrawLineEx(new Vector2(cx + 15, cy - 8), new Vector2(cx + 8, cy - 1), 2, tono);
                }
                break;
            case "repintar":    // flecha curvada (pintura): que repinte
                DrawCircleLinesV(new Vector2(cx, cy), 9, tono);
                // A background-coloured bar cuts a gap in the ring, so the circle reads as an open
                // loop that the triangle then caps as an arrowhead.
                DrawRectangle((int)(cx - 2), (int)(cy - 12), 12, 4, Paleta.Fondo);
                DrawTriangle(new Vector2(cx + 12, cy - 10), new Vector2(cx + 4, cy - 13), new Vector2(cx + 5, cy - 5), tono);
                DrawCircleV(new Vector2(cx, cy), 3, tono);
                break;
            case "perfil":      // una tarjeta de visita
                DrawRectangleLinesEx(new Rectangle(cx - 13, cy - 10, 26, 20), 2, tono);
                DrawCircleV(new Vector2(cx - 6, cy - 3), 3.2f, tono);
                DrawRectangleRounded(new Rectangle(cx - 10, cy + 1, 8, 5), 0.5f, 6, tono);
                DrawRectangle((int)(cx + 1), (int)(cy - 5), 9, 2, tono);
                DrawRectangle((int)(cx + 1), (int)cy, 9, 2, tono);
                DrawRectangle((int)(cx + 1), (int)(cy + 5), 6, 2, tono);
                break;
            case "chat":        // una burbuja de charla
                DrawRectangleRounded(new Rectangle(cx - 12, cy - 9, 24, 15), 0.35f, 6, tono);
                DrawTriangle(new Vector2(cx - 6, cy + 5), new Vector2(cx - 1, cy + 5), new Vector2(cx - 7, cy + 11), tono);
                // The three dots are cut out of the filled bubble by painting them in the
                // background colour.
                DrawRectangle((int)(cx - 7), (int)(cy - 4), 3, 3, Paleta.Fondo);
                DrawRectangle((int)(cx - 1), (int)(cy - 4), 3, 3, Paleta.Fondo);
                DrawRectangle((int)(cx + 5), (int)(cy - 4), 3, 3, Paleta.Fondo);
                break;
            case "yaamigo":     // un amiguito con el visto bueno
                DrawCircleV(new Vector2(cx - 5, cy - 5), 4.5f, tono);
                DrawRectangleRounded(new Rectangle(cx - 13, cy + 1, 16, 9), 0.5f, 6, tono);
                DrawLineEx(new Vector2(cx + 5, cy - 1), new Vector2(cx + 9, cy + 3), 2.5f, tono);
                DrawLineEx(new Vector2(cx + 9, cy + 3), new Vector2(cx + 15, cy - 6), 2.5f, tono);
                break;
            case "sinamigo":    // un amiguito con una X
                DrawCircleV(new Vector2(cx - 5, cy - 5), 4.5f, tono);
                DrawRectangleRounded(new Rectangle(cx - 13, cy + 1, 16, 9), 0.5f, 6, tono);
                DrawLineEx(new Vector2(cx + 6, cy - 7), new Vector2(cx + 14, cy + 1), 2, tono);
                DrawLineEx(new Vector2(cx + 14, cy - 7), new Vector2(cx + 6, cy + 1), 2, tono);
                break;
            case "aceptar":     // un visto bueno
                DrawLineEx(new Vector2(cx - 9, cy + 1), new Vector2(cx - 3, cy + 7), 3, tono);
                DrawLineEx(new Vector2(cx - 3, cy + 7), new Vector2(cx + 9, cy - 7), 3, tono);
                break;
            case "rechazar":    // una X
                DrawLineEx(new Vector2(cx - 8, cy - 8), new Vector2(cx + 8, cy + 8), 3, tono);
                DrawLineEx(new Vector2(cx + 8, cy - 8), new Vector2(cx - 8, cy + 8), 3, tono);
                break;
            case "limpiar":     // una papelera: fuera el chat entero
                DrawLineEx(new Vector2(cx - 10, cy + 8), new Vector2(cx + 10, cy + 8), 2, tono);
                DrawRectangleLinesEx(new Rectangle(cx - 8, cy - 8, 16, 12), 2, tono);               // el cuerpo
                DrawLineEx(new Vector2(cx - 2, cy - 8), new Vector2(cx - 2, cy + 4), 2, tono);
                break;
            case "expulsar":    // fuera: una flecha que sale de una puerta
                DrawRectangleLinesEx(new Rectangle(cx - 11, cy - 10, 9, 20), 2, tono);
                DrawLineEx(new Vector2(cx - 1, cy), new Vector2(cx + 7, cy), 2.5f, tono);
                DrawTriangle(new Vector2(cx + 11, cy), new Vector2(cx + 6, cy - 4), new Vector2(cx + 6, cy + 4), tono);
                break;
        }
    }

    /// <summary>
    /// True on the frame K is pressed, or the middle-right button of any available pad. It always
    /// returns false while Navegador.Silencio is set.
    /// </summary>
    static bool AtajoAjustes()
    {
        if (Navegador.Silencio) return false;
        if (IsKeyPressed(KeyboardKey.K)) return true;
        for (int slot = 0; slot < Dispositivos.MaximoControles; slot++)
            if (IsGamepadAvailable(slot) && IsGamepadButtonPressed(slot, GamepadButton.MiddleRight)) return true;
        return false;
    }

    /// <summary>
    /// Six bars, each 0.44r wide and 2r long, are rotated about their own centre in 60-degree
    /// steps, so each bar gives two opposite teeth. A disc of 0.62r then covers their middle, and a
    /// background disc of 0.30r punches the hole. Example: a 30x30 box gives r = 13 and teeth 5.72
    /// by 26. giro spins the whole nut in degrees.
    /// </summary>
    static void IconoTuerca(Rectangle c, Color tono, float giro)
    {
        var centro = new Vector2(c.X + c.Width / 2, c.Y + c.Height / 2);
        float radio = MathF.Min(c.Width, c.Height) * 0.5f - 2f;
        for (int d = 0; d < 6; d++)
            DrawRectanglePro(new Rectangle(centro.X, centro.Y, radio * 0.44f, radio * 2f),
                new Vector2(radio * 0.22f, radio), giro + d * 60, tono);
        DrawCircleV(centro, radio * 0.62f, tono);
        DrawCircleV(centro, radio * 0.30f, Paleta.Fondo);
    }

    /// <summary>Un visto bueno pequeño.</summary>
    static void IconoListo(float x, float y)
    {
        // Two strokes in Bien: a short one down to the right, then a longer one up to the top
        // right.
        DrawLineEx(new Vector2(x, y + 5), new Vector2(x + 4, y + 9), 3, Bien);
        DrawLineEx(new Vector2(x + 4, y + 9), new Vector2(x + 11, y), 3, Bien);
    }

    /// <summary>
    /// Shows the player name, the signed-in mail or a sign-in hint, four stat tiles and a bar chart
    /// of recent weeks.
    /// </summary>
    void ResumenCuenta(Juego juego)
    {
        var contenido = Contenido;
        DrawRectangleLinesEx(contenido, 1, Paleta.ConAlfa(Paleta.Pared, 0.5f));
        float x = contenido.X + 26, y = contenido.Y + 24;
        Texto.Dibujar(NombreVisible(juego), (int)x, (int)y, 28, Paleta.Texto);
        Texto.Dibujar(CuentaLocal.SesionAbierta ? CuentaLocal.Correo : "entra con tu cuenta para el ranking", (int)x, (int)y + 36, 12, Paleta.TextoTenue);
        y += 72;
        // Demo mode shows fixed numbers in place of the stored history.
        int partidas = Maqueta.Demo ? 96 : Historial.Mios.Partidas;
        int victorias = Maqueta.Demo ? 50 : Historial.Mios.Victorias;
        // Four 150 px tiles on a 162 px pitch; only the combo tile passes true.
        Cifra(new Rectangle(x, y, 150, 74), "MEJOR COMBO", ComboMio(), true);
        Cifra(new Rectangle(x + 162, y, 150, 74), "PTS SEMANA", PuntosMios(), false);
        Cifra(new Rectangle(x + 324, y, 150, 74), "PARTIDAS", $"{partidas}", false);
        Cifra(new Rectangle(x + 486, y, 150, 74), "VICTORIAS", $"{victorias}", false);
        y += 100;
        Texto.Dibujar("TUS SEMANAS", (int)x, (int)y, 12, Paleta.TextoTenue);
        int[] semanas = Maqueta.Demo ? Maqueta.Semanas : Historial.UltimasSemanas();
        // The tallest week sets the scale, raised to at least 1 so that all-zero weeks do not
        // divide by zero.
        int tope = Math.Max(1, semanas.Max());
        for (int i = 0; i < semanas.Length; i++)
        {
            // Bars are scaled to 44 px, with a minimum of 3 so empty weeks stay visible. Example:
            // weeks 10, 20 and 40 give heights 11, 22 and 44.
            int alto = Math.Max(3, (int)(44f * semanas[i] / tope));
            // Bars sit 26 px apart on a baseline 64 px below the label, and only the last week is
            // drawn in Acento.
            DrawRectangle((int)(x + i * 26), (int)(y + 64 - alto), 18, alto, i == semanas.Length - 1 ? Paleta.Acento : Paleta.Pared);
        }
        Ui.TextoEn("estas editando tu personaje  -  B, P o el boton LISTO para volver",
            contenido.X + contenido.Width / 2, (int)(contenido.Y + contenido.Height) - 26, 12, Paleta.ConAlfa(Paleta.TextoTenue, 0.7f));
    }

    /// <summary>
    /// Draws a button that grows on hover. It returns true only on the frame the left mouse button
    /// is pressed over it.
    /// </summary>
    static bool BotonChico(Rectangle caja, string texto, string tecla = "")
    {
        bool encima = CheckCollisionPointRec(Ui.Mouse, caja);
        // The id mixes the text with the position, as X shifted left 12 bits XOR Y. This lets
        // buttons with the same text at different places keep separate hover sound and grow state.
        long id = Ui.Id(texto, (int)caja.X << 12 ^ (int)caja.Y);
        Ui.SonarHover(id, encima);
        var crecida = Ui.Crecer(id, caja, encima, 1.06f);
        DrawRectangleRec(crecida, Paleta.ConAlfa(Color.White, encima ? 0.07f : 0.03f));
        DrawRectangleLinesEx(crecida, encima ? 2 : 1, encima ? Paleta.Acento : Paleta.Pared);
        int wt = Texto.Medir(texto, 16);
        // The optional key hint adds its width plus a 10 px gap, and the text and hint are centred
        // as one block. Example: text 40 px, hint 20 px (so 30 with the gap) and box 100 px give
        // xt = X + 15.
        int wk = tecla == "" ? 0 : Texto.Medir(tecla, 12) + 10;
        float xt = caja.X + (caja.Width - wt - wk) / 2;
        Texto.Dibujar(texto, (int)xt, (int)caja.Y + (int)(caja.Height / 2) - 8, 16, encima ? Paleta.Acento : Paleta.Texto);
        if (tecla != "")
            Texto.Dibujar(tecla, (int)(xt + wt + 10), (int)caja.Y + (int)(caja.Height / 2) - 6, 12, Paleta.ConAlfa(Paleta.TextoTenue, 0.9f));
        return encima && IsMouseButtonPressed(MouseButton.Left);
    }

    /// <summary>Carrusel de etiquetas: LB/RB o las flechitas cambian la elegida, y un clic elige la mas cercana.</summary>
    int Carrusel(Rectangle zona, string[] etiquetas, int sinIcono, int elegido, ref float desliz, float tiempo, bool activo)
    {
        // Shoulder buttons count only for the active carousel. The double modulo wraps negative
        // values, so with 5 labels, index 0 and LB give ((-1 % 5) + 5) % 5 = 4.
        if (activo)
            if (HombrosMando() is var hm && hm != 0)
                elegido = ((elegido + hm) % etiquetas.Length + etiquetas.Length) % etiquetas.Length;

        // The clipping strip is 12 px taller than a chip and centred on it, leaving room for the
        // halo around the chosen chip.
        float hChip = zona.Height, altoTira = hChip + 12;
        bool hayMouse = Ui.MandaElMouse;
        // With the mouse in charge, the sides hold 30 px clickable arrows. Otherwise they hold the
        // LB and RB glyphs, which only label the pad input.
        float anchoIzq = hayMouse ? 30f : Glifos.AnchoAtajo("LB");
        float anchoDer = hayMouse ? 30f : Glifos.AnchoAtajo("RB");
        if (hayMouse)
        {
            int delta = 0;
            // If both arrows report a click in the same frame, the right one wins because it is
            // checked last.
            if (Flecha(new Rectangle(zona.X, zona.Y, anchoIzq, hChip), -1)) delta = -1;
            if (Flecha(new Rectangle(zona.X + zona.Width - anchoDer, zona.Y, anchoDer, hChip), 1)) delta = 1;
            if (delta != 0)
            {
                elegido = ((elegido + delta) % etiquetas.Length + etiquetas.Length) % etiquetas.Length;
                Sonidos.Reproducir("mover");
            }
        }
        else
        {
            Glifos.Atajo(zona.X, zona.Y + 8, "LB", false);
            Glifos.Atajo(zona.X + zona.Width - anchoDer, zona.Y + 8, "RB", false);
        }
        // The strip spans the space between the side areas, with 8 px of margin on each side.
        var tira = new Rectangle(zona.X + anchoIzq + 8, zona.Y - (altoTira - hChip) / 2, zona.Width - anchoIzq - anchoDer - 16, altoTira);

        float centroTira = tira.X + tira.Width / 2;
        const float anchoPaso = 134;                            // chip + hueco, en pixeles de pantalla
        // The labels form a loop of cicloPx pixels, and desliz is the current scroll, kept within
        // half a loop of zero.
        float cicloPx = etiquetas.Length * anchoPaso;
        float objetivo = -elegido * anchoPaso;
        // A NaN slide snaps straight to the target with no animation.
        if (float.IsNaN(desliz)) desliz = objetivo;
        else
        {
            while (objetivo - desliz > cicloPx / 2) objetivo -= cicloPx;
            while (objetivo - desliz < -cicloPx / 2) objetivo += cicloPx;
            // Exponential easing covers about a tenth of the gap per 1/100 s. The factor is capped
            // at 1 so a long frame lands on the target instead of overshooting.
            desliz += (objetivo - desliz) * MathF.Min(1, Ui.Dt * 10);
            if (desliz > cicloPx / 2) desliz -= cicloPx;
            if (desliz < -cicloPx / 2) desliz += cicloPx;
        }

        float desplazado = desliz;
        int clicEn = -1; float clicCerca = float.MaxValue;
        // The chosen index is captured before any click, so the highlight drawn this frame matches
        // the state at its start.
        int elegidoAhora = elegido;                             // el que toca mientras se dibuja
        // Chips are drawn clipped to the strip. The selected chip is drawn last so it overlaps its
        // neighbours.
        Ui.Recortar(tira, () =>
        {
            // Each chip sits at its own offset from the slide, wrapped round the cycle; the chosen
            // one is drawn last, on top of the rest.
            for (int k = 0; k < etiquetas.Length; k++)
                if (k != elegidoAhora) DibujarChip(k, centroTira + Envuelto(k), false);
            DibujarChip(elegidoAhora, centroTira + Envuelto(elegidoAhora), true);
        });
        // A click chosen while drawing is applied only after the clipped pass, and it becomes the
        // return value.
        if (clicEn >= 0) { elegido = clicEn; Sonidos.Reproducir("mover"); }
        return elegido;

        // Gives chip k's offset from the strip centre, wrapped into the half-open range from minus
        // half a loop to plus half a loop. Example: with a slide of -134 and a 670 px loop, chip 1
        // gets (0 + 335) % 670 - 335 = 0, so it sits centred.
        float Envuelto(int k) => ((desplazado + k * anchoPaso + cicloPx / 2) % cicloPx + cicloPx) % cicloPx - cicloPx / 2;

        void DibujarChip(int i, float cxChip, bool activa)
        {
            // Distance is measured in steps. Closeness falls from 1 at the centre to 0 one step
            // away and is eased with smoothstep.
            float distancia = MathF.Abs(cxChip - centroTira) / anchoPaso;
            float cercania = Math.Clamp(1f - distancia, 0f, 1f);
            float suave = cercania * cercania * (3f - 2f * cercania);
            // Scale runs from 0.7 to 1, so a centred chip is 152 px wide and its neighbour 106.4
            // px. Together that is 129.2 px across a 134 px step, so resting chips do not touch.
            float escala = 0.7f + 0.3f * suave;
            float ancho = 152f * escala;
            float alto = hChip * escala;
            Rectangle rect = new Rectangle(cxChip - ancho / 2f, zona.Y + (hChip - alto) / 2f, ancho, alto);
            // Chips entirely outside the strip are skipped before any drawing or hit test.
            if (rect.X > tira.X + tira.Width || rect.X + rect.Width < tira.X)
                return;

            // Hover also needs the cursor inside the strip, since the clipped parts of a chip
            // cannot be seen.
            bool encima = Raylib.CheckCollisionPointRec(Ui.Mouse, rect) && Raylib.CheckCollisionPointRec(Ui.Mouse, tira);
            // The first sinIcono labels are plain and use Acento. Later labels take the tone and
            // icon at i - sinIcono.
            Color tono = i < sinIcono ? Paleta.Acento : TonoModo[i - sinIcono];
            // Inactive chips fade by 0.45 per step from the centre, down to a floor of 0.28.
            float opacidad = activa ? 1f : MathF.Max(0.28f, 1f - distancia * 0.45f);

            if (activa)
            {
                // The pulse swings between 0.6 and 1.0. Three outlines sit 3, 6 and 9 px out, and
                // each fainter than the last as alpha 0.22 / v.
                float pulso = 0.8f + 0.2f * MathF.Sin(tiempo * 4f);
                for (int v = 1; v <= 3; v++)
                {
                    Raylib.DrawRectangleLinesEx(new Rectangle(rect.X - v * 3, rect.Y - v * 3, rect.Width + v * 6, rect.Height + v * 6), 1f, Paleta.ConAlfa(tono, 0.22f / v * pulso * suave));
                }
            }
            Raylib.DrawRectangleRec(rect, activa ? Paleta.ConAlfa(tono, 0.16f + 0.1f * suave) : Paleta.ConAlfa(Paleta.Fondo, 0.92f));
            if (!activa && encima)
                Raylib.DrawRectangleRec(rect, Paleta.ConAlfa(tono, 0.07f));
            Raylib.DrawRectangleLinesEx(rect, activa ? 2f : 1f, Paleta.ConAlfa(activa ? tono : i < sinIcono ? Paleta.Pared : tono, activa ? 1f : 0.45f * opacidad));

            int tamLetra = (int)MathF.Round(17f * escala);
            float tamIcono = 19f * escala;
            // Chips with an icon indent the text by the icon size plus 7 px, and the icon and text
            // are centred together.
            float sangria = i < sinIcono ? 0f : tamIcono + 7f;
            int anchoTexto = Texto.Medir(etiquetas[i], tamLetra);
            float x = rect.X + (rect.Width - anchoTexto - sangria) / 2f;
            if (i >= sinIcono)
                IconoModo(new Rectangle(x, rect.Y + (rect.Height - tamIcono) / 2f, tamIcono, tamIcono), i - sinIcono, Paleta.ConAlfa(tono, opacidad));
            Texto.Dibujar(etiquetas[i], (int)(x + sangria), (int)(rect.Y + (rect.Height - tamLetra) / 2f), tamLetra, Paleta.ConAlfa(activa ? Paleta.Texto : Paleta.TextoTenue, opacidad));

            // When clicked chips overlap, the one nearest the centre wins.
            if (encima && Raylib.IsMouseButtonPressed(MouseButton.Left) && distancia < clicCerca)
            {
                clicCerca = distancia;
                clicEn = i;
            }
        }
    }

    /// <summary>
    /// Draws a chevron pointing left for dir -1 or right for dir 1, 9 px deep and 22 px tall. It
    /// returns true on the frame it is clicked.
    /// </summary>
    static bool Flecha(Rectangle caja, int dir)
    {
        bool encima = CheckCollisionPointRec(Ui.Mouse, caja);
        float brillo = encima ? 1f : 0.8f;
        float centroX = caja.X + caja.Width / 2, cy = caja.Y + caja.Height / 2;
        float xPunta = centroX + dir * 9f * 0.5f;
        float xCola = centroX - dir * 9f * 0.5f;
        void Punta(float grosor, Color color)
        {
            DrawLineEx(new Vector2(xCola, cy - 11), new Vector2(xPunta, cy), grosor, color);
            DrawLineEx(new Vector2(xPunta, cy), new Vector2(xCola, cy + 11), grosor, color);
        }
        // Three wider, fainter passes build a glow before the solid 3 px stroke. Hover raises
        // every pass by a quarter.
        for (int c = 3; c >= 1; c--)
            Punta(3.5f + c * 2, Paleta.ConAlfa(Color.White, 0.09f * brillo / c));
        Punta(3f, Paleta.ConAlfa(Color.White, brillo));
        return encima && IsMouseButtonPressed(MouseButton.Left);
    }

    /// <summary>Atajo de buscar sala: TAB o el gatillo izquierdo de abajo del mando.</summary>
    static bool AtajoBuscarSala()
    {
        // True on the frame Tab is pressed, or the lower left trigger of any available pad.
        if (IsKeyPressed(KeyboardKey.Tab)) return true;
        for (int slot = 0; slot < Dispositivos.MaximoControles; slot++)
            if (IsGamepadAvailable(slot) && IsGamepadButtonPressed(slot, GamepadButton.LeftTrigger2)) return true;
        return false;
    }

    /// <summary>Cambiar el orden de la tabla: O (mando: el gatillo derecho de abajo).</summary>
    static bool AtajoOrdenRanking()
    {
        if (Navegador.Silencio) return false;
        if (IsKeyPressed(KeyboardKey.O)) return true;
        for (int slot = 0; slot < Dispositivos.MaximoControles; slot++)
            if (IsGamepadAvailable(slot) && IsGamepadButtonPressed(slot, GamepadButton.RightTrigger2)) return true;
        return false;
    }

    /// <summary>Los hombros del mando (LB/RB): -1/+1, o 0 si no se pulso ninguno.</summary>
    static int HombrosMando()
    {
        // The first available pad with a shoulder press decides. LB is checked before RB, so
        // pressing both on one pad gives -1.
        if (Navegador.Silencio) return 0;
        for (int slot = 0; slot < Dispositivos.MaximoControles; slot++) if (IsGamepadAvailable(slot))
        {
            if (IsGamepadButtonPressed(slot, GamepadButton.LeftTrigger1)) return -1;
            if (IsGamepadButtonPressed(slot, GamepadButton.RightTrigger1)) return 1;
        }
        return 0;
    }

    /// <summary>Pulsar el stick derecho del mando.</summary>
    static bool BotonStick()
    {
        if (Navegador.Silencio) return false;
        for (int slot = 0; slot < Dispositivos.MaximoControles; slot++)
            if (IsGamepadAvailable(slot) && IsGamepadButtonPressed(slot, GamepadButton.RightThumb)) return true;
        return false;
    }

    /// <summary>X del teclado o el boton izquierdo de la cara derecha del mando.</summary>
    static bool BotonX()
    {
        if (Navegador.Silencio) return false;
        if (IsKeyPressed(KeyboardKey.X)) return true;
        for (int slot = 0; slot < Dispositivos.MaximoControles; slot++)
            if (IsGamepadAvailable(slot) && IsGamepadButtonPressed(slot, GamepadButton.RightFaceLeft)) return true;
        return false;
    }

    /// <summary>Y del teclado o el boton de arriba de la cara derecha del mando.</summary>
    static bool BotonY()
    {
        if (Navegador.Silencio) return false;
        if (IsKeyPressed(KeyboardKey.Y)) return true;
        for (int slot = 0; slot < Dispositivos.MaximoControles; slot++)
            if (IsGamepadAvailable(slot) && IsGamepadButtonPressed(slot, GamepadButton.RightFaceUp)) return true;
        return false;
    }

    /// <summary>
    /// Moves the row selection by the vertical input and can hand focus to the action bar. It does
    /// nothing while _editando is set.
    /// </summary>
    void Navegar(int filas, bool conBotones = true)
    {
        if (_editando) return;
        // Without an action bar, focus is pulled back to the list and the row is clamped to the
        // last valid row.
        if (!conBotones && _enAccion)
        {
            _enAccion = false;
            _fila = Math.Min(_fila, Math.Max(0, filas - 1));
        }
        int paso = _nav.Vertical();
        if (paso == 0) return;
        if (!_enAccion)
        {
            _fila += paso;
            // Stepping past the last row moves focus to the first bar button, or stops at the last
            // row. Example: with 3 rows and _fila at 2, down makes _fila 3 and enters the bar.
            if (_fila >= filas)
            {
                if (conBotones) { _enAccion = true; _boton = 0; }
                else _fila = filas - 1;
            }
            if (_fila < 0) _fila = 0;
        }
        else if (paso < 0)
        {
            _enAccion = false;
            _fila = Math.Max(0, filas - 1);
        }
    }

    /// <summary>
    /// Moves the bar button with wraparound, so with 3 buttons, left from 0 gives 2. It acts only
    /// while focus is in the bar and not editing.
    /// </summary>
    void NavegarBotones(int cuantos)
    {
        if (!_enAccion || _editando) return;
        int paso = _nav.Horizontal();
        if (paso != 0) _boton = ((_boton + paso) % cuantos + cuantos) % cuantos;
    }
}
