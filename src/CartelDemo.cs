using Rl = Raylib_cs.Raylib;

namespace Stab;

/// El cartel de la versión de demostración: explica que el online está apagado y se
/// cierra al confirmar.
public static class CartelDemo
{
    public static bool Activo { get; private set; }

    // En esta versión el demo siempre está habilitado.
    public static bool Deja() => true;

    // Muestra el cartel.
    public static void Forzar() => Activo = true;

    /// Dibuja el cartel mientras está activo y lo cierra cuando se confirma.
    public static void Dibujar()
    {
        // While active, this draws over everything behind it and takes its own input.
        if (!Activo) return;
        // The near-opaque overlay covers the whole window, so the screen underneath reads as
        // blocked.
        Rl.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Raylib_cs.Color.Black, 0.82f));
        var caja = new Raylib_cs.Rectangle(Ui.Ancho / 2f - 320, Ui.Alto / 2f - 190, 640, 380);
        Rl.DrawRectangleRec(caja, Paleta.Fondo);
        Rl.DrawRectangleLinesEx(caja, 2, Paleta.Acento);
        float cx = caja.X + caja.Width / 2f;
        Ui.TextoEn(Idioma.T("DEMO PARA EVALUACION"), cx, (int)caja.Y + 26, 24, Paleta.Acento);
        Ui.TextoEn(Idioma.T("El modo en linea esta desactivado en esta version."), cx, (int)caja.Y + 72, 18, Paleta.Texto);
        Ui.TextoEn(Idioma.T("STAB todavia no se publico, asi que las salas estan"), cx, (int)caja.Y + 102, 15, Paleta.TextoTenue);
        Ui.TextoEn(Idioma.T("vacias y el online se muestra con datos de ejemplo."), cx, (int)caja.Y + 122, 15, Paleta.TextoTenue);
        Ui.TextoEn(Idioma.T("Puedes recorrer todos los apartados."), cx, (int)caja.Y + 142, 15, Paleta.TextoTenue);
        Ui.TextoEn(Idioma.T("Estamos simulando un entorno real."), cx, (int)caja.Y + 162, 15, Paleta.TextoTenue);
        Ui.TextoEn(Idioma.T("Todo lo demas es la version completa: modos locales,"), cx, (int)caja.Y + 194, 16, Paleta.Texto);
        Ui.TextoEn(Idioma.T("bots y partidas en la misma PC."), cx, (int)caja.Y + 216, 16, Paleta.Texto);
        Ui.TextoEn(Idioma.T("ESCRIBENOS PARA AGENDAR UNA SESION EN LINEA!"), cx, (int)caja.Y + 252, 17, Paleta.Acento);
        Ui.TextoEn(Idioma.T("Te mostramos el online con el equipo adentro."), cx, (int)caja.Y + 276, 15, Paleta.TextoTenue);
        Ui.TextoEn("contacto@estudio.example", cx, (int)caja.Y + 300, 16, Paleta.Texto);
        // Un botón para cerrar, con mouse: en el demo no todos van a saber que
        // el Enter también lo cierra.
        var boton = new Raylib_cs.Rectangle(cx - 90, caja.Y + 328, 180, 40);
        bool encima = Rl.CheckCollisionPointRec(Ui.Mouse, boton);
        Rl.DrawRectangleRec(boton, encima ? Paleta.Acento : Paleta.ConAlfa(Paleta.Acento, 0.85f));
        string etiqueta = Idioma.T("ENTENDIDO");
        int ancho = Texto.Medir(etiqueta, 18);
        float aBoton = Glifos.AnchoAtajo("A");
        // Centres the label and the A glyph as one unit. When the glyph has no width, the 8 px gap
        // is dropped as well.
        float bx = boton.X + boton.Width / 2f - (ancho + (aBoton > 0f ? aBoton + 8f : 0f)) / 2f;
        Texto.Dibujar(etiqueta, (int)bx, (int)boton.Y + 11, 18, Paleta.Fondo);
        Glifos.Atajo(bx + ancho + 8f, boton.Y + 7f, "A", true);
        // También se cierra con Enter, Escape o Espacio en el teclado, y con A o B en el
        // primer mando.
        if ((encima && Rl.IsMouseButtonPressed(Raylib_cs.MouseButton.Left))
            || Rl.IsKeyPressed(Raylib_cs.KeyboardKey.Enter)
            || Rl.IsKeyPressed(Raylib_cs.KeyboardKey.KpEnter)
            || Rl.IsKeyPressed(Raylib_cs.KeyboardKey.Escape)
            || Rl.IsKeyPressed(Raylib_cs.KeyboardKey.Space)
            || (Rl.IsGamepadAvailable(0) && (Rl.IsGamepadButtonPressed(0, Raylib_cs.GamepadButton.RightFaceDown)
                || Rl.IsGamepadButtonPressed(0, Raylib_cs.GamepadButton.RightFaceRight))))
        {
            // Once closed, it stays closed until Forzar is called again.
            Activo = false;
            Sonidos.Reproducir("mover");
        }
    }
}
