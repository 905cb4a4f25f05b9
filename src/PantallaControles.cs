/*
 * Gamepad tester. Each frame it draws one panel per connected pad: both sticks with their raw
 * values, both triggers as bars, nine buttons and a rest verdict for the left stick. The same 0.26
 * dead zone is used for the ring drawn on each stick and for the moved/at-rest tests. Once per
 * second Volcar also writes every pad's raw axes to the console.
 */
using System.Collections.Generic;
using System.Numerics;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Stab;

/// <summary>
/// Pantalla para ver con el ojo si el control marca bien. Si estos puntos NO
/// se quedan en el centro solos, el problema es el control o el driver; si se
/// quedan, el control esta sano.
/// </summary>
public sealed class PantallaControles
{
    // Cada boton con su nombre, en el orden que salen.
    private static readonly (GamepadButton Boton, string Nombre)[] Botones =
    {
        (GamepadButton.RightFaceDown,   "A"),
        (GamepadButton.RightFaceRight,  "B"),
        (GamepadButton.RightFaceLeft,   "X"),
        (GamepadButton.RightFaceUp,     "Y"),
        (GamepadButton.LeftTrigger1,    "LB"),
        (GamepadButton.RightTrigger1,   "RB"),
        (GamepadButton.LeftTrigger2,    "LT"),
        (GamepadButton.RightTrigger2,   "RT"),
        (GamepadButton.MiddleRight,     "START"),
    };

    /// <summary>
    /// Seconds until the next console dump; it starts at 0, so the first frame dumps at once.
    /// </summary>
    private float _proximoVolcado;

    public void Correr(Juego juego, float dt)
    {
        Ui.Fondo();
        Ui.TextoCentrado("PROBADOR DE CONTROLES", 40, 30, Paleta.Texto);

        // Esta pantalla existe para depurar, asi que el mouse la sigue
        // sirviendo.
        if (Ui.BotonVolverEsquina()) { juego.VolverAlMenu(); return; }

        var pads = Dispositivos.Controles();
        if (pads.Count == 0)
        {
            Ui.TextoCentrado("No veo ningun control conectado.", 300, 24, Paleta.Peligro);
        }
        else
        {
            // Un panel por control, uno al lado del otro.
            float paso = Ui.Ancho / (float)pads.Count;
            // Panels split the width evenly: with 2 pads and a width of 1280, paso is 640 and the
            // centers are 320 and 960.
            for (int i = 0; i < pads.Count; i++)
                Panel(pads[i], paso * i + paso / 2f);
        }

        Ui.TextoCentrado("Suelta los sticks: los dos puntos tienen que quedar en el centro del circulo.",
                         Ui.Alto - 82, 16, Paleta.TextoTenue);
        Ui.Pie("ESC para volver al menu");
        // Runs with no pads too, and then logs the "none detected" line each second.
        Volcar(pads, dt);
        if (Dispositivos.PidenVolver()) juego.VolverAlMenu();
    }

    private static void Panel(int pad, float centroX)
    {
        Centrado($"{Idioma.T("CONTROL")} {pad + 1}", centroX, 96, 24, Paleta.Acento);

        Stick(pad, GamepadAxis.LeftX,  GamepadAxis.LeftY,  new Vector2(centroX - 90, 220), "IZQUIERDO");
        Stick(pad, GamepadAxis.RightX, GamepadAxis.RightY, new Vector2(centroX + 90, 220), "DERECHO");

        Gatillo(pad, GamepadAxis.LeftTrigger,  new Rectangle(centroX - 150, 346, 130, 14), "LT");
        Gatillo(pad, GamepadAxis.RightTrigger, new Rectangle(centroX + 20,  346, 130, 14), "RT");

        // Nueve botones, en dos filas de cinco.
        for (int i = 0; i < Botones.Length; i++)
        {
            bool apretado = IsGamepadButtonDown(pad, Botones[i].Boton);
            // Column i%5 and row i/5: nine entries give A, B, X, Y and LB on the first row and RB,
            // LT, RT and START on the second. A 62 px step with 54 px boxes leaves an 8 px gap,
            // and labels are centered on x+27, half the box width.
            float x = centroX - 150 + (i % 5) * 62;
            float y = 406 + (i / 5) * 42;
            var caja = new Rectangle(x, y, 54, 32);
            DrawRectangleRec(caja, apretado ? Paleta.Acento : Paleta.ConAlfa(Color.White, 0.05f));
            DrawRectangleLinesEx(caja, 2, apretado ? Color.White : Paleta.ConAlfa(Paleta.TextoTenue, 0.4f));
            int ancho = Texto.Medir(Botones[i].Nombre, 16);
            Texto.Dibujar(Botones[i].Nombre, (int)(x + 27 - ancho / 2f), (int)y + 8, 16,
                          apretado ? Color.Black : Paleta.TextoTenue);
        }

        // Only the left stick is judged; it counts as at rest when Sticks.ZonaMuerta with 0.26
        // returns exactly zero.
        bool centrado = Sticks.ZonaMuerta(new Vector2(
            GetGamepadAxisMovement(pad, GamepadAxis.LeftX),
            GetGamepadAxisMovement(pad, GamepadAxis.LeftY)), 0.26f) == Vector2.Zero;
        Centrado(centrado ? "en reposo, todo bien" : "el stick izquierdo NO esta en el centro",
                 centroX, 500, 16, centrado ? Paleta.TextoTenue : Paleta.Peligro);
    }

    private static void Stick(int pad, GamepadAxis ejeX, GamepadAxis ejeY, Vector2 centro, string nombre)
    {
        // El circulo, la zona muerta y el punto que pintan donde Stab lo ve.
        DrawCircleLines((int)centro.X, (int)centro.Y, 52, Paleta.ConAlfa(Paleta.TextoTenue, 0.5f));
        // Dead-zone ring: 52 × 0.26 ≈ 13.5 px, the same threshold as the moved test below.
        DrawCircleLines((int)centro.X, (int)centro.Y, 52 * 0.26f, Paleta.ConAlfa(Paleta.TextoTenue, 0.25f));

        var crudo = new Vector2(GetGamepadAxisMovement(pad, ejeX), GetGamepadAxisMovement(pad, ejeY));
        // Uses the raw value, not the dead-zoned one, so a little drift inside the ring is still
        // visible; ±1 reaches the outer circle.
        var punto = centro + crudo * 52;
        bool movido = Sticks.ZonaMuerta(crudo, 0.26f) != Vector2.Zero;
        DrawCircleV(punto, 7, movido ? Paleta.Acento : Paleta.TextoTenue);

        Centrado(nombre, centro.X, (int)(centro.Y + 52 + 12), 14, Paleta.TextoTenue);
        Centrado($"{crudo.X:F2} , {crudo.Y:F2}", centro.X, (int)(centro.Y + 52 + 30), 14,
                 movido ? Paleta.Peligro : Paleta.ConAlfa(Paleta.TextoTenue, 0.7f));
    }

    private static void Gatillo(int pad, GamepadAxis eje, Rectangle caja, string nombre)
    {
        float valor = GetGamepadAxisMovement(pad, eje);
        // Maps -1→0, 0→0.5 and 1→1; the clamp keeps the bar inside its box if a reading leaves
        // that range.
        float largo = Math.Clamp((valor + 1) * 0.5f, 0, 1);   // se leen de -1 a 1, y reposan en -1
        DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, 0.08f));
        DrawRectangleRec(new Rectangle(caja.X, caja.Y, caja.Width * largo, caja.Height), Paleta.Acento);
        Texto.Dibujar($"{nombre} {valor:F2}", (int)caja.X, (int)caja.Y - 18, 14, Paleta.TextoTenue);
    }

    private void Volcar(List<int> controles, float dt)
    {
        _proximoVolcado -= dt;
        if (_proximoVolcado > 0) return;
        // Reset to 1 rather than adding 1, so an overshoot is dropped and dumps come at about one
        // second plus at most a frame.
        _proximoVolcado = 1;
        foreach (int pad in controles)
            Console.WriteLine($"[stab] control {pad}: " +
                $"izq({GetGamepadAxisMovement(pad, GamepadAxis.LeftX):F3}, {GetGamepadAxisMovement(pad, GamepadAxis.LeftY):F3}) " +
                $"der({GetGamepadAxisMovement(pad, GamepadAxis.RightX):F3}, {GetGamepadAxisMovement(pad, GamepadAxis.RightY):F3}) " +
                $"LT={GetGamepadAxisMovement(pad, GamepadAxis.LeftTrigger):F3} " +
                $"RT={GetGamepadAxisMovement(pad, GamepadAxis.RightTrigger):F3}");
        if (controles.Count == 0) Console.WriteLine("[stab] ningun control detectado");
    }

    private static void Centrado(string texto, float centroX, int y, int tamano, Color color)
    {
        // Measures first so the text can be shifted left by half its width and centered on
        // centroX.
        int ancho = Texto.Medir(texto, tamano);
        Texto.Dibujar(texto, (int)(centroX - ancho / 2f), y, tamano, color);
    }
}
