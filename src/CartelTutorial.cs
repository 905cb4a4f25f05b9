using Raylib_cs;

namespace Stab;

/// <summary>
///   El cartel de cierre del tutorial local.
///
///   Sale al terminar la partida guiada, se gane o se pierda, una sola
///   vez por perfil: el flag (<see
///   cref="PerfilLocal.DespedidaGanoVista"/> y
///   <see cref="PerfilLocal.DespedidaPerdioVista"/>) se guarda al
///   cerrar el cartel.
/// </summary>
public static class CartelTutorial
{
    public static bool Activo
    {
        get; private set;
    }

    private static bool _gano;

    public static void Mirar()
    {
        // While the panel is open the pending result stays untouched until it closes.
        if (Activo)
        {
            return;
        }

        // Lo primero, venga la victoria o no: el estado SIEMPRE se gasta.
        if (Tutorial.Gano is not bool gano)
        {
            return;
        }

        // Cleared before the already-seen check so a seen result never triggers the panel later.
        Tutorial.Gano = null;

        if (gano ? PerfilLocal.DespedidaGanoVista : PerfilLocal.DespedidaPerdioVista)
        {
            return;
        }

        _gano = gano;
        Activo = true;
        Sonidos.Reproducir("poder");
    }

    /// <summary>
    /// Skips the profile flags and pending result, so it shows even when the farewell was already
    /// seen and nothing is marked until it closes.
    /// </summary>
    public static void Forzar(bool gano)
    {
        _gano = gano;
        Activo = true;
    }

    // ── dibujo ─────────────────────────────────────────────────────────

    public static void Dibujar()
    {
        if (!Activo)
        {
            return;
        }

        Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.82f));

        Rectangle caja = new(Ui.Ancho / 2f - 320f, Ui.Alto / 2f - 150f, 640f, 300f);
        Raylib.DrawRectangleRec(caja, Paleta.Fondo);
        Raylib.DrawRectangleLinesEx(caja, 2f, _gano ? Paleta.Bueno : Paleta.Acento);

        float cx = caja.X + caja.Width / 2f;

        Ui.TextoEn(Idioma.T(_gano ? "FELICIDADES!" : "TRANQUILO!"), cx, (int)caja.Y + 34, 26,
            _gano ? Paleta.Bueno : Paleta.Acento);

        string[] texto = _gano
            ? ["ganaste tu primer encuentro,", "esperamos que consigas mas victorias en la arena!"]
            : ["la derrota es parte del proceso,", "sigue practicando y venceras!"];

        int y = (int)caja.Y + 92;
        foreach (string linea in texto)
        {
            Ui.TextoEn(Idioma.T(linea), cx, y, 17, Paleta.Texto);
            y += 26;
        }

        Ui.TextoEn(Idioma.T("ahora sabes todo lo que necesitas, buena suerte"), cx, y + 18, 16, Paleta.TextoTenue);

        Rectangle boton = new(cx - 90f, caja.Y + caja.Height - 58f, 180f, 40f);
        bool encima = Raylib.CheckCollisionPointRec(Ui.Mouse, boton);
        Raylib.DrawRectangleRec(boton, encima ? Paleta.Acento : Paleta.ConAlfa(Paleta.Acento, 0.85f));

        // El texto y el atajo de mando van centrados juntos en el botón
        string continuar = Idioma.T("CONTINUAR");
        int anchoTexto = Texto.Medir(continuar, 18);
        float anchoAtajo = Glifos.AnchoAtajo("A");
        // Text and button glyph are centred as one group; with no glyph width the 8 px gap is
        // dropped too.
        float x = boton.X + boton.Width / 2f - (anchoTexto + (anchoAtajo > 0f ? anchoAtajo + 8f : 0f)) / 2f;
        Texto.Dibujar(continuar, (int)x, (int)boton.Y + 11, 18, Paleta.Fondo);
        Glifos.Atajo(x + anchoTexto + 8f, boton.Y + 7f, "A", true);

        // Espacio y sigue, como el resto del juego
        bool cerrar = encima && Raylib.IsMouseButtonPressed(MouseButton.Left)
                      || Raylib.IsKeyPressed(KeyboardKey.Enter)
                      || Raylib.IsKeyPressed(KeyboardKey.KpEnter)
                      || Raylib.IsKeyPressed(KeyboardKey.Escape)
                      || Raylib.IsKeyPressed(KeyboardKey.Space)
                      || Raylib.IsGamepadAvailable(0)
                         && (Raylib.IsGamepadButtonPressed(0, GamepadButton.RightFaceDown)
                             || Raylib.IsGamepadButtonPressed(0, GamepadButton.RightFaceRight));

        if (!cerrar)
        {
            return;
        }

        // The seen flag is written only here, on closing, so leaving mid-panel brings it back next
        // time.
        Activo = false;

        if (_gano)
        {
            PerfilLocal.DespedidaGanoVista = true;
        }
        else
        {
            PerfilLocal.DespedidaPerdioVista = true;
        }

        Sonidos.Reproducir("mover");
    }
}
