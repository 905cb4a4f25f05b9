using System.Numerics;
using Raylib_cs;
using Rl = Raylib_cs.Raylib;

namespace Stab;

/// Un botón de la barra: su texto, la letra del atajo, si es el principal, si es
/// peligroso, y si está deshabilitado junto con el motivo que se muestra a su lado.
public readonly record struct AccionBarra(
    string Texto, string Letra, bool Principal,
    bool Peligro = false, bool Deshabilitado = false, string Motivo = "");

public sealed class BarraAcciones
{
    private int _hover = -1;
    private AccionBarra[] _botones = Array.Empty<AccionBarra>();

    /// Dibuja la barra y dice cuál se apretó este frame (-1 si ninguna).
    /// `confirmar` hace que el botón con foco cuente como apretado.
    public int Correr(Rectangle zona, int foco = -1, bool confirmar = false)
        => Correr(zona, foco, confirmar, _botones);

    /// `botones` queda guardado para las llamadas que no pasan botones.
    public int Correr(Rectangle zona, int foco, bool confirmar, params AccionBarra[] botones)
    {
        // Storing the array lets the overload without buttons redraw the same bar on later frames.
        _botones = botones;
        float x = zona.X;
        int apretado = -1;
        int quedaBajo = -1;
        var tipo = Dispositivos.Tipo();
        for (int i = 0; i < botones.Length; i++)
        {
            var b = botones[i];
            // Shortcut glyphs are hidden while the mouse is in control, and the width shrinks to
            // match.
            bool hayGlifo = b.Letra != "" && !Ui.MandaElMouse;
            float glifoAncho = hayGlifo ? Glifos.Ancho(b.Letra, tipo) : 0f;
            // Width is text at size 18, plus 24 of padding, plus the glyph and a 10 px gap when a
            // glyph is shown.
            int ancho = Texto.Medir(b.Texto, 18) + 24 + (hayGlifo ? (int)glifoAncho + 10 : 0);
            if (b.Deshabilitado && b.Motivo != "")
            {
                ancho += Texto.Medir(b.Motivo, 12) + 18;
            }
            var r = new Rectangle(x, zona.Y, ancho, 44);
            bool foca = foco == i && !Ui.MandaElMouse;
            bool encima = Rl.CheckCollisionPointRec(Ui.Mouse, r);
            // The key mixes this bar's hash with the button index, so each button keeps its own
            // grow animation separate from other bars.
            var dr = Ui.Crecer((long)GetHashCode() << 8 | (uint)i, r, (foca || encima) && !b.Deshabilitado, 1.06f);

            if (b.Deshabilitado)
            {
                Rl.DrawRectangleLinesEx(dr, 1, Paleta.ConAlfa(Paleta.TextoTenue, 0.35f));
                Texto.Dibujar(b.Texto, (int)dr.X + 16, (int)dr.Y + 13, 18, Paleta.ConAlfa(Paleta.TextoTenue, 0.50f));
                if (b.Motivo != "")
                {
                    Texto.Dibujar(b.Motivo, (int)(dr.X + dr.Width) - Texto.Medir(b.Motivo, 12) - 12,
                        (int)dr.Y + 16, 12, Paleta.Peligro);
                }
            }
            else if (b.Principal)
            {
                Rl.DrawRectangleRec(dr, foca || encima ? Paleta.Acento : Paleta.ConAlfa(Paleta.Acento, 0.88f));
                Texto.Dibujar(b.Texto, (int)dr.X + 16, (int)dr.Y + 13, 18, Paleta.Fondo);
            }
            else
            {
                var color = b.Peligro ? Paleta.Peligro : (foca || encima) ? Paleta.Texto : Paleta.TextoTenue;
                Rl.DrawRectangleLinesEx(dr, foca ? 2 : 1,
                    b.Peligro ? Paleta.Peligro : foca ? Color.White : Paleta.Pared);
                Texto.Dibujar(b.Texto, (int)dr.X + 16, (int)dr.Y + 13, 18, color);
            }
            if (hayGlifo && !b.Deshabilitado)
            {
                Glifos.Dibujar(dr.X + dr.Width - glifoAncho - 12, dr.Y + 9, b.Letra, tipo, b.Principal);
            }

            // Only enabled buttons count as hovered, so moving over a disabled button plays no
            // sound.
            if (encima && !b.Deshabilitado) quedaBajo = i;
            if (encima && Rl.IsMouseButtonPressed(Raylib_cs.MouseButton.Left) && !b.Deshabilitado)
            {
                apretado = i;
            }
            // Keyboard or gamepad confirm can override a mouse click from the same frame, because
            // it is checked later.
            if (foco == i && confirmar && !b.Deshabilitado)
            {
                apretado = i;
            }

            x += ancho + 10;
        }
        // The sound plays only when the hovered button changes to a new one, not on every frame
        // and not when the mouse leaves.
        if (quedaBajo != _hover)
        {
            if (quedaBajo >= 0) Sonidos.Reproducir("mover");
            _hover = quedaBajo;
        }

        // Los botones con letra X o Y también se disparan con esos botones del mando.
        for (int i = 0; i < botones.Length; i++)
        {
            if (botones[i].Deshabilitado) continue;
            // Gamepad shortcuts run after the drawing loop, so they win over both the mouse and
            // confirm; a later matching button wins over an earlier one.
            if (botones[i].Letra == "X" && ApretaronMando(Raylib_cs.GamepadButton.RightFaceLeft)) apretado = i;
            if (botones[i].Letra == "Y" && ApretaronMando(Raylib_cs.GamepadButton.RightFaceUp)) apretado = i;
        }
        return apretado;
    }

    private static bool ApretaronMando(Raylib_cs.GamepadButton boton)
    {
        // Se miran los cuatro mandos.
        for (int i = 0; i < Dispositivos.MaximoControles; i++)
        {
            if (Rl.IsGamepadAvailable(i) && Rl.IsGamepadButtonPressed(i, boton)) return true;
        }
        return false;
    }

}
