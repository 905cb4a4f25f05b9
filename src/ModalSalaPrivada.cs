namespace Stab;

/// <summary>
/// EL AVISO DE LA SALA PRIVADA: una sala privada no puntua y tiene el ranking
/// desactivado. Sale mientras no se haya marcado su casilla "no volver a mostrar
/// este aviso".
///
/// MISMA ESTRUCTURA QUE ModalNombre: el cartel se dibuja encima de todo y, mientras
/// esta activo, manda sobre lo de debajo.
/// </summary>
public static class ModalSalaPrivada
{
    /// <summary>MIENTRAS ESTA MONTADO MANDA sobre lo que se dibuje debajo.</summary>
    public static bool Activo { get; private set; }
    /// <summary>
    /// Only a checked box at confirm time saves the seen flag, just as in the name notice.
    /// </summary>
    private static bool _marcado;
    /// <summary>
    /// This is set only by Forzar; Pedir leaves it as it was, so the leader wording can remain from
    /// an earlier forced showing.
    /// </summary>
    private static bool _porElLider;

    /// <summary>
    /// MUESTRA EL AVISO SI TOCA: true si ya esta visto; si no, lo monta y devuelve
    /// false y quien llama espera a que se cierre.
    /// </summary>
    public static bool Pedir()
    {
        // Once seen, this returns true and mounts nothing; only Forzar shows it again.
        if (PerfilLocal.AvisoPrivadaVisto)
            return true;
        Activo = true;
        _marcado = false;
        return false;
    }

    /// <summary>
    /// MONTA EL AVISO aunque ya este visto. Con <paramref name="porElLider"/> explica
    /// que ha sido el lider quien cambio la sala a privada.
    /// </summary>
    public static void Forzar(bool porElLider = false)
    {
        Activo = true;
        _marcado = false;
        // This chooses which message line is drawn, the leader's change or a plain private room.
        _porElLider = porElLider;
    }

    /// <summary>
    /// TRUE UNA SOLA VEZ, cuando la persona lo acaba de entender y se puede seguir.
    /// </summary>
    public static bool Dibujar()
    {
        // When inactive, nothing is drawn or read, so it can be called every frame.
        if (!Activo)
            return false;

        float cx = Ui.Ancho / 2f, cy = Ui.Alto / 2f;
        Raylib_cs.Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Raylib_cs.Color.Black, 0.78f));

        // This panel is 236 px tall, not 260 like the name notice, so the box and button sit 16 px
        // higher (146 and 184).
        var panel = new Raylib_cs.Rectangle(cx - 260, cy - 118, 520, 236);
        Raylib_cs.Raylib.DrawRectangleRec(panel, Paleta.Fondo);
        Raylib_cs.Raylib.DrawRectangleLinesEx(panel, 2f, Paleta.Peligro);

        Ui.TextoEn("LA SALA PRIVADA NO PUNTUA", panel.X + panel.Width / 2f, (int)panel.Y + 30, 24, Paleta.Peligro);
        Ui.TextoEn(_porElLider ? "El lider de la sala cambio la sala a privada." : "Esta sala es privada.",
            panel.X + panel.Width / 2f, (int)panel.Y + 80, 17, Paleta.Texto);
        Ui.TextoEn("RANKING DESACTIVADO", panel.X + panel.Width / 2f, (int)panel.Y + 108, 17, Paleta.Peligro);

        var casilla = new Raylib_cs.Rectangle(panel.X + 96, panel.Y + 146, 20, 20);
        // TODA LA FILA, no solo el cuadradito, igual que en el aviso del nombre.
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
            // Each press toggles the box, so it can be unticked again.
            _marcado = !_marcado;
            Sonidos.Reproducir("mover");
        }

        var ok = new Raylib_cs.Rectangle(panel.X + panel.Width / 2f - 90, panel.Y + 184, 180, 40);
        bool okSobre = Raylib_cs.Raylib.CheckCollisionPointRec(Ui.Mouse, ok);
        Raylib_cs.Raylib.DrawRectangleRec(ok, okSobre ? Paleta.Acento : Paleta.ConAlfa(Paleta.Acento, 0.85f));
        // ENTENDIDO con el glifo de la A del mando al lado.
        int anchoOk = Texto.Medir("ENTENDIDO", 18);
        float anchoAOk = Glifos.AnchoAtajo("A");
        // The label and glyph are centred together; without a glyph, only the text width counts.
        float xOk = ok.X + ok.Width / 2f - (anchoOk + (anchoAOk > 0 ? anchoAOk + 8 : 0)) / 2f;
        Texto.Dibujar("ENTENDIDO", (int)xOk, (int)ok.Y + 11, 18, Paleta.Fondo);
        Glifos.Atajo(xOk + anchoOk + 8, ok.Y + 7, "A", true);

        if ((okSobre && Raylib_cs.Raylib.IsMouseButtonPressed(Raylib_cs.MouseButton.Left)) ||
            Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.Enter) ||
            Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.KpEnter) ||
            (Raylib_cs.Raylib.IsGamepadAvailable(0) &&
             Raylib_cs.Raylib.IsGamepadButtonPressed(0, Raylib_cs.GamepadButton.RightFaceDown)))
        {
            // The seen flag is saved only if the box is ticked when confirming.
            if (_marcado)
                PerfilLocal.AvisoPrivadaVisto = true;
            Activo = false;
            Sonidos.Reproducir("elegir");
            // There is no Escape or B branch here, so the only way to close this notice is to
            // confirm it.
            return true;
        }
        return false;
    }
}
