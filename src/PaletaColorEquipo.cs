using System.Numerics;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Stab;

// Paleta de color para un equipo concreto, colgando justo bajo el botón que la pide.
public sealed class PaletaColorEquipo
{
    // −1 cerrada; si no, el equipo cuya paleta se está eligiendo.
    public int Abierta = -1;
    // Abierta con el mando: un cursor recorre las celdas.
    private bool _conMando;
    // Celda señalada con el mando; _salto deja pasar el fotograma en que se abre.
    private int _sel;
    private bool _salto;
    public void Alternar(int e)
    {
        Abierta = Abierta == e ? -1 : e;
        _conMando = false;
    }
    // Con el mando entra abierta y señalando el color que ya llevas.
    public void AbrirConMando(int e, int actual)
    {
        Abierta = e;
        _conMando = true;
        _sel = actual;
        _salto = true;
    }
    public void Cerrar()
    {
        Abierta = -1;
        _conMando = false;
    }
    // Pinta la paleta bajo el ancla y devuelve el color elegido, o −1 si no se eligió ninguno.
    public int Correr(Rectangle ancla, int actual, int otro, Navegador? nav = null)
    {
        if (Abierta < 0) return -1;
        // Only the first 14 colours fit the two rows of seven cells, whatever the length of
        // Paleta.Personajes.
        int n = Math.Min(Paleta.Personajes.Length, 14);
        bool cogio = false;
        // Con el mando, VOLVER la cierra sin elegir.
        if (_conMando && nav != null)
        {
            // The frame that opened the palette is skipped, so the same press that opened it is
            // not read again as a confirm or a move.
            if (_salto) _salto = false;
            else
            {
                int h = nav.Horizontal(), v = nav.Vertical();
                if (h != 0) _sel = Math.Clamp(_sel + h, 0, n - 1);
                // Vertical steps jump a whole row of seven, clamped to the existing cells; from
                // index 10, down goes to 13, not past the end.
                if (v != 0) _sel = Math.Clamp(_sel + v * 7, 0, n - 1);
                cogio = nav.Confirmar();
                if (nav.Volver()) { Cerrar(); Sonidos.Reproducir("mover"); return -1; }
            }
        }
        // The panel's X is clamped so its 236 px width stays inside the screen edge, even when the
        // anchor sits far to the right.
        Rectangle panel = new(MathF.Min(ancla.X, Ui.Ancho - 248), ancla.Y + ancla.Height + 6,
            236, 76);
        DrawRectangleRec(panel, Paleta.Fondo);
        DrawRectangleLinesEx(panel, 2, Paleta.Personaje(actual).Tono);
        bool pulsar = IsMouseButtonPressed(MouseButton.Left);
        // The anchor button counts as inside, so a click on it is not also taken as a click
        // outside that closes the palette.
        bool dentro = CheckCollisionPointRec(Ui.Mouse, panel)
            || CheckCollisionPointRec(Ui.Mouse, ancla);
        int elegido = -1;
        for (int i = 0; i < n; i++)
        {
            Rectangle c = new(panel.X + 8 + i % 7 * 32, panel.Y + 8 + i / 7 * 32, 26, 26);
            bool yaLoTiene = i == otro;
            bool encima = CheckCollisionPointRec(Ui.Mouse, c);
            DrawRectangleRec(c, Paleta.Personaje(i).Tono);
            // El color que lleva el otro equipo sale velado y tachado, y no se puede escoger.
            if (yaLoTiene)
            {
                DrawRectangleRec(c, Paleta.ConAlfa(Paleta.Fondo, 0.55f));
                DrawLineEx(new Vector2(c.X + 4, c.Y + 4),
                    new Vector2(c.X + 22, c.Y + 22), 3, Paleta.ConAlfa(Color.White, 0.85f));
            }
            if (i == actual)
                // El color que ya llevas, con un contorno más ancho que el de la celda señalada.
                DrawRectangleLinesEx(new Rectangle(c.X - 2, c.Y - 2, 30, 30), 2, Color.White);
            else if (encima && !yaLoTiene)
                DrawRectangleLinesEx(c, 2, Color.White);
            if (_conMando && i == _sel)
                DrawRectangleLinesEx(new Rectangle(c.X - 4, c.Y - 4, 34, 34), 2, Paleta.Acento);
            // A mouse click and a gamepad confirm both pick through this line, and the other
            // team's colour is refused either way.
            if ((encima && pulsar || cogio && i == _sel) && !yaLoTiene) { elegido = i; Cerrar(); Sonidos.Reproducir("elegir"); }
        }
        // Clic fuera de la paleta (y de su botón) la cierra sin tocar nada.
        if (elegido < 0 && pulsar && !dentro) Cerrar();
        return elegido;
    }
}
