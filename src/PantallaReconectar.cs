using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// La pantalla que aparece cuando se cae la red. En vez de tirarte al menú, espera con una cuenta a la vista
/// y dos botones: volver a la sala o ir al menú. Si la cuenta se termina, vuelve sola al menú.
/// </summary>
public sealed class PantallaReconectar
{
    private string _codigo = "";
    private float _reloj;

    public void Abrir(string codigo) { _codigo = codigo; _reloj = 0f; }

    public void Correr(Juego juego, float dt)
    {
        // _reloj only drives the title's pulse; the countdown itself comes from
        // SalaPendiente.Quedan(), so reopening resets the animation but not the time left.
        _reloj += dt;
        int quedan = SalaPendiente.Quedan();

        // Se venció el tiempo: ya no hay nada que esperar, nos vamos al menú. Not while the screen is
        // being left: a choice already made forgot the room (0 s left) and goes on under the transition.
        if (quedan <= 0 && !Transicion.Activa)
        {
            // Forget the pending room before leaving, so the menu does not bring this screen back
            // for a room whose wait already ran out.
            SalaPendiente.Olvidar();
            juego.VolverAlMenu();
            return;
        }

        Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.Fondo);

        // El título late suave: se ve que está vivo mientras espera, sin llamar la atención de más.
        float latido = 0.6f + 0.4f * MathF.Sin(_reloj * 3f);
        Ui.TextoCentrado("TE QUEDASTE AFUERA", Ui.Alto / 2 - 130, 22, Paleta.ConAlfa(Paleta.Oro, latido));

        Ui.TextoCentrado($"{Idioma.T("SALA")} {_codigo}", Ui.Alto / 2 - 96, 54, Paleta.Texto);
        Ui.TextoCentrado("te estan guardando el asiento", Ui.Alto / 2 - 30, 19, Paleta.TextoTenue);
        Ui.TextoCentrado($"{quedan}s", Ui.Alto / 2 + 4, 30, Paleta.ConAlfa(Paleta.Oro, 0.9f));

        float ancho = Ui.AnchoDeBotonConGlifo("VOLVER A LA SALA", "A");
        float anchoMenu = Ui.AnchoDeBotonConGlifo("AL MENU", "B");
        // Both buttons plus the 16 px gap between them are centred as one group, e.g. widths 200
        // and 120 at 1280 wide start at 640 - 168 = 472.
        float x = Ui.Ancho / 2f - (ancho + 16f + anchoMenu) / 2f;
        float y = Ui.Alto / 2f + 60f;

        bool reintentar = Ui.BotonConGlifo(new Rectangle(x, y, ancho, 46), "VOLVER A LA SALA", "A", true);
        bool menu = Ui.BotonConGlifo(new Rectangle(x + ancho + 16, y, anchoMenu, 46), "AL MENU", "B", false);

        reintentar |= Raylib.IsKeyPressed(KeyboardKey.Enter) || Raylib.IsKeyPressed(KeyboardKey.KpEnter) || BotonA();
        menu |= Dispositivos.PidenVolver();

        // Retry is checked first, so pressing both in the same frame rejoins. Every exit forgets
        // the pending room before switching screens.
        if (reintentar) { SalaPendiente.Olvidar(); juego.Unirse(_codigo); return; }
        if (menu) { SalaPendiente.Olvidar(); juego.VolverAlMenu(); }
    }

    private static bool BotonA()
    {
        // Only gamepad indices 0 to 3 are polled; the first connected pad that pressed the bottom
        // face button counts.
        for (int i = 0; i < Dispositivos.MaximoControles; i++)
            if (Raylib.IsGamepadAvailable(i) && Raylib.IsGamepadButtonPressed(i, GamepadButton.RightFaceDown))
                return true;
        return false;
    }
}
