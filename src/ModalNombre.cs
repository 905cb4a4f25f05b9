namespace Stab;

/// <summary>
/// EL AVISO DEL NOMBRE: el nombre solo se puede cambiar una vez por semana, y asi
/// te van a ver tus amigos y el ranking. Sale mientras no se haya marcado su
/// casilla "no volver a mostrar este aviso".
///
/// El cartel se dibuja encima de todo; mientras esta activo manda sobre lo de debajo.
/// </summary>
public static class ModalNombre
{
    /// <summary>MIENTRAS ESTA MONTADO MANDA sobre lo que se dibuje debajo.</summary>
    public static bool Activo { get; private set; }
    /// <summary>
    /// Only a checked box makes the notice count as seen; closing it without the mark brings it
    /// back the next time Pedir is called.
    /// </summary>
    private static bool _marcado;

    /// <summary>
    /// FUERZA EL AVISO aunque ya este visto.
    /// </summary>
    public static void Forzar() { Activo = true; _marcado = false; }

    /// <summary>
    /// TRUE SI YA SE PUEDE SEGUIR: el aviso ya esta visto.
    /// Si hay que mostrarlo, lo MONTA y devuelve false: quien llama solo tiene que
    /// esperar a que se cierre.
    /// </summary>
    public static bool Pedir()
    {
        // Once seen, this returns true every time and never mounts the notice again, unless Forzar
        // is used.
        if (PerfilLocal.AvisoNombreVisto)
            return true;
        Activo = true;
        // The box starts unticked on every showing, so a tick from an earlier showing never
        // carries over.
        _marcado = false;
        return false;
    }

    /// <summary>
    /// TRUE UNA VEZ QUE SE ACABA DE ENTENDER el aviso.
    /// </summary>
    public static bool Dibujar()
    {
        // When inactive, nothing is drawn and no input is read, so calling this every frame costs
        // nothing.
        if (!Activo)
            return false;

        float cx = Ui.Ancho / 2f, cy = Ui.Alto / 2f;
        // The dark overlay covers the whole screen so the notice visibly sits above everything
        // drawn before it.
        Raylib_cs.Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Raylib_cs.Color.Black, 0.78f));

        var panel = new Raylib_cs.Rectangle(cx - 260, cy - 130, 520, 260);
        Raylib_cs.Raylib.DrawRectangleRec(panel, Paleta.Fondo);
        Raylib_cs.Raylib.DrawRectangleLinesEx(panel, 2f, Paleta.Acento);

        Ui.TextoEn("TU NOMBRE", panel.X + panel.Width / 2f, (int)panel.Y + 26, 26, Paleta.Acento);
        Ui.TextoEn("El nombre se puede cambiar UNA vez por semana.", panel.X + panel.Width / 2f, (int)panel.Y + 74, 17, Paleta.Texto);
        Ui.TextoEn("El proximo cambio queda libre cada lunes.", panel.X + panel.Width / 2f, (int)panel.Y + 100, 15, Paleta.TextoTenue);
        Ui.TextoEn("Elige bien: asi te van a ver tus amigos y el ranking.", panel.X + panel.Width / 2f, (int)panel.Y + 124, 15, Paleta.TextoTenue);

        // The box sits 96 px in from the panel edge, and the click row is 340 px wide, so the
        // label text falls inside the row.
        var casilla = new Raylib_cs.Rectangle(panel.X + 96, panel.Y + 162, 20, 20);
        // LA ZONA DE CLIC ES TODA LA FILA, no solo el cuadradito: 20 px no se aciertan
        // con facilidad.
        var fila = new Raylib_cs.Rectangle(casilla.X, casilla.Y - 4, 340, casilla.Height + 8);
        bool sobre = Raylib_cs.Raylib.CheckCollisionPointRec(Ui.Mouse, fila);
        Raylib_cs.Raylib.DrawRectangleLinesEx(casilla, 2f, sobre ? Paleta.Acento : Paleta.TextoTenue);
        if (_marcado)
        {
            Raylib_cs.Raylib.DrawLine((int)casilla.X + 4, (int)casilla.Y + 10, (int)casilla.X + 8, (int)casilla.Y + 15, Paleta.Acento);
            Raylib_cs.Raylib.DrawLine((int)casilla.X + 8, (int)casilla.Y + 15, (int)casilla.X + 16, (int)casilla.Y + 4, Paleta.Acento);
        }
        Texto.Dibujar("no volver a mostrar este aviso", (int)casilla.X + 30, (int)casilla.Y + 3, 15, sobre ? Paleta.Texto : Paleta.TextoTenue);
        if (Dispositivos.HayControl)
            Glifos.Atajo(casilla.X + 38 + Texto.Medir("no volver a mostrar este aviso", 15), casilla.Y - 3, "Y", false);

        // LA CASILLA SE MARCA CON EL RATON o con la Y del mando.
        if ((sobre && Raylib_cs.Raylib.IsMouseButtonPressed(Raylib_cs.MouseButton.Left)) ||
            (Raylib_cs.Raylib.IsGamepadAvailable(0) &&
             Raylib_cs.Raylib.IsGamepadButtonPressed(0, Raylib_cs.GamepadButton.RightFaceUp)))
        {
            // Each press toggles the box, so a second click or Y press unticks it again.
            _marcado = !_marcado;
            Sonidos.Reproducir("mover");
        }

        var ok = new Raylib_cs.Rectangle(panel.X + panel.Width / 2f - 90, panel.Y + 200, 180, 40);
        bool okSobre = Raylib_cs.Raylib.CheckCollisionPointRec(Ui.Mouse, ok);
        Raylib_cs.Raylib.DrawRectangleRec(ok, okSobre
            ? Paleta.Acento : Paleta.ConAlfa(Paleta.Acento, 0.85f));
        // ENTENDIDO con el glifo de la A del mando al lado.
        int anchoOk = Texto.Medir("ENTENDIDO", 18);
        float anchoAOk = Glifos.AnchoAtajo("A");
        // The label and glyph are centred as a pair: with a 20 px glyph and 100 px of text, the
        // block is 128 px wide and starts 64 px left of the button centre. With no glyph (width
        // 0), only the text is centred.
        float xOk = ok.X + ok.Width / 2f - (anchoOk + (anchoAOk > 0 ? anchoAOk + 8 : 0)) / 2f;
        Texto.Dibujar("ENTENDIDO", (int)xOk, (int)ok.Y + 11, 18, Paleta.Fondo);
        Glifos.Atajo(xOk + anchoOk + 8, ok.Y + 7, "A", true);

        if (okSobre && Raylib_cs.Raylib.IsMouseButtonPressed(Raylib_cs.MouseButton.Left) ||
            Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.Enter) ||
            Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.KpEnter) ||
            (Raylib_cs.Raylib.IsGamepadAvailable(0) &&
             Raylib_cs.Raylib.IsGamepadButtonPressed(0, Raylib_cs.GamepadButton.RightFaceDown)))
        {
            // The flag is saved only when the box is ticked at the moment of confirming;
            // confirming without the tick leaves the notice pending.
            if (_marcado)
                PerfilLocal.AvisoNombreVisto = true;
            Activo = false;
            Sonidos.Reproducir("elegir");
            // True is returned only in the frame of confirming, never on an Escape or B close.
            return true;
        }

        // ESC Y EL B DEL MANDO: cierran el aviso sin darlo por visto.
        if (Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.Escape) ||
            (Raylib_cs.Raylib.IsGamepadAvailable(0) &&
             Raylib_cs.Raylib.IsGamepadButtonPressed(0, Raylib_cs.GamepadButton.RightFaceRight)))
        {
            // Closing this way returns false, so a caller waiting for true does not go on.
            Activo = false;
        }
        return false;
    }
}
