/*
 * Draws the new-version notice every frame, showing the installed and latest versions and any
 * release notes. Confirming starts `Actualizacion.Bajar` on a background task and sets `_bajando`.
 * From then on, each frame draws only the progress bar and status text. A successful download sets
 * `juego.Salir`; a failed one clears `_bajando` so the buttons come back. The "DESPUES" exit and
 * its key hint appear only when the update is not mandatory.
 */
using Raylib_cs;

namespace Stab;

/// <summary>Avisa que hay una versión nueva. Dos salidas: actualizar, o seguir,
/// salvo que sea obligatoria y entonces solo hay una.</summary>
public sealed class PantallaActualizar
{
    private bool _bajando;
    private readonly Navegador _nav = Navegador.Global();

    public void Correr(Juego juego, float dt)
    {
        _nav.Avanzar(dt);
        Ui.Fondo();
        Ui.Titulo(60);

        bool obligatoria = Actualizacion.Obligatoria;
        Ui.TextoCentrado(obligatoria ? "HAY QUE ACTUALIZAR" : "HAY UNA VERSION NUEVA", 230, 34,
                         obligatoria ? Paleta.Peligro : Paleta.Acento);
        Ui.TextoCentrado(Idioma.T("tienes la") + " " + Actualizacion.Actual + "  " + Idioma.T("y esta la") + " " + Actualizacion.Ultima, 278, 18, Paleta.TextoTenue);
        if (!string.IsNullOrEmpty(Actualizacion.Notas))
            Ui.TextoCentrado(Actualizacion.Notas, 306, 17, Paleta.ConAlfa(Paleta.TextoTenue, 0.85f));

        // While downloading, the frame returns here, so no button is drawn or read and a second
        // download cannot start.
        if (_bajando)
        {
            Barra();
            Ui.TextoCentrado(Actualizacion.Estado, 420, 20, Paleta.Texto);
            return;
        }

        if (Ui.Boton(Ui.CajaCentrada(360, 460, 58), "ACTUALIZAR AHORA", true) || _nav.Confirmar())
        {
            _bajando = true;
            // The task is not awaited: the frame returns at once, and `_bajando` is written later
            // from the task and read by the next frames.
            _ = Task.Run(async () =>
            {
                if (await Actualizacion.Bajar()) juego.Salir = true;
                else _bajando = false;
            });
            return;
        }
        else if (!obligatoria && (Ui.Boton(Ui.CajaCentrada(430, 460, 46), "DESPUES", false, 20) || _nav.Volver()))
        {
            juego.VolverAlMenu();
            return;
        }

        Ui.TextoCentrado(obligatoria
            ? "Con la version vieja no se puede jugar online: los dos tienen que tener la misma."
            : "Puedes seguir jugando con esta, pero la nueva trae mejoras.",
                         Ui.Alto - 130, 16, Paleta.ConAlfa(Paleta.TextoTenue, 0.8f));
        Ui.Pie(obligatoria ? "ENTER o A para actualizar" : "ENTER o A para actualizar  |  ESC o B para seguir");
    }

    private static void Barra()
    {
        var caja = Ui.CajaCentrada(370, 460, 26);
        Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, 0.06f));
        // `Avance` is clamped to 0..1 so the fill never leaves the box; at 0.5 it fills 230 of the
        // 460 pixels.
        Raylib.DrawRectangleRec(new Rectangle(caja.X, caja.Y, caja.Width * Math.Clamp(Actualizacion.Avance, 0f, 1f), caja.Height), Paleta.Acento);
        Raylib.DrawRectangleLinesEx(caja, 2f, Paleta.ConAlfa(Paleta.TextoTenue, 0.5f));
    }
}
