using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Quién sos: nombre, color, filo y sombrero. A la izquierda la vitrina con el personaje, a la derecha la
/// caja del nombre, el panel de apariencia y el botón para seguir.
///
/// Mientras se escribe el nombre el mando no navega el panel ni confirma: ENTER, ESC o un clic afuera de la
/// caja confirman el nombre y devuelven el control al panel.
/// </summary>
public sealed class PantallaSeleccion
{
    private readonly PanelPinta _panel = new();
    private readonly Navegador _nav = Navegador.Global();
    private bool _escribiendoNombre;

    public void Reiniciar()
    {
        _escribiendoNombre = false;
        _panel.Reiniciar();
    }

    public void Correr(Juego juego, float dt)
    {
        _nav.Avanzar(dt);

        Ui.Fondo();

        // While the name modal is open it draws alone and nothing else reacts this frame. If it
        // returns true, the panel stays in name-typing mode.
        if (ModalNombre.Activo)
        {
            if (ModalNombre.Dibujar()) _escribiendoNombre = true;
            return;
        }

        // La vitrina ocupa la columna izquierda, con el nombre del color, del filo y del sombrero debajo.
        float xVitrina = Ui.Ancho * 0.27f;
        float zoom = Ui.ZoomQueEntra(MathF.Min(Ui.Ancho * 0.50f, Ui.Alto * 0.62f), 3.4f);
        Ui.Vitrina(new Vector2(xVitrina, Ui.Alto * 0.46f), juego.Color, juego.Skin, juego.Sombrero, juego.Tiempo, zoom);

        string nombreColor = Idioma.T(Paleta.Personaje(juego.Color).Nombre);
        Ui.TextoEn($"{nombreColor}  ·  {Idioma.T(Paleta.Cuchillo(juego.Skin).Nombre)}", xVitrina, (int)(Ui.Alto * 0.46f) + (int)(Ui.AlcanceVitrina * zoom) + 22,
            18, Paleta.TextoTenue);
        Ui.TextoEn(Paleta.SombreroDe(juego.Sombrero).Nombre, xVitrina, (int)(Ui.Alto * 0.46f) + (int)(Ui.AlcanceVitrina * zoom) + 46,
            18, Paleta.TextoTenue);

        float x = Ui.Ancho * 0.47f;
        float ancho = MathF.Min(560f, Ui.Ancho - x - 60f);

        // El nombre: una caja de texto de verdad.
        var caja = new Rectangle(x, 92, ancho, 60);

        // Un clic sobre la caja pide el nombre; un clic afuera mientras se escribe lo confirma.
        if (Raylib.IsMouseButtonPressed(MouseButton.Left))
        {
            bool adentro = Raylib.CheckCollisionPointRec(Ui.Mouse, caja);
            if (adentro && !_escribiendoNombre)
            {
                // The panel only switches to typing when the modal accepts the request. A click
                // inside the box while already typing does nothing here.
                if (ModalNombre.Pedir()) _escribiendoNombre = true;
            }
            else if (!adentro && _escribiendoNombre)
            {
                _escribiendoNombre = false;
                juego.ConfirmarNombre();
            }
        }

        juego.Nombre = Ui.CampoTexto(caja, juego.Nombre, _escribiendoNombre, juego.Tiempo, "click para escribir");

        // ENTER confirma el nombre y sale de la caja.
        if (_escribiendoNombre && (Raylib.IsKeyPressed(KeyboardKey.Enter) || Raylib.IsKeyPressed(KeyboardKey.KpEnter)))
        {
            _escribiendoNombre = false;
            juego.ConfirmarNombre();
        }

        var panel = new Rectangle(x, 178, ancho, 0);
        int color = juego.Color, skin = juego.Skin, sombrero = juego.Sombrero;
        // Mientras se escribe el nombre, el mando no mueve el panel.
        Navegador entrada = _escribiendoNombre ? null : _nav;

        _panel.Correr(panel, ref color, ref skin, ref sombrero, entrada, true, true, juego.Tiempo, true, !Dispositivos.HayControl);
        juego.Color = color;
        juego.Skin = skin;
        juego.Sombrero = sombrero;

        string textoBoton = juego.Modo switch
        {
            Modo.Crear => "CREAR LA SALA",
            Modo.Unirse => "SIGUIENTE",
            _ => "A LA ARENA",
        };

        float y = 178f + _panel.Alto(panel) + 16f;
        // _panel.TomoConfirmar stops the same A press from also confirming the whole choice when
        // the panel already used it this frame.
        if (Ui.Boton(new Rectangle(x, y, ancho, 52), textoBoton, true, 24, false)
            || (!_escribiendoNombre && !_panel.TomoConfirmar && _nav.Confirmar()))
            juego.ConfirmarEleccion();

        // ESC while typing only closes the name box. Leaving to the menu takes a second press.
        if (Raylib.IsKeyPressed(KeyboardKey.Escape) || (!_escribiendoNombre && _nav.Volver()))
        {
            // Leaving the box always confirms the name as it was typed, never discards it.
            if (_escribiendoNombre) { _escribiendoNombre = false; juego.ConfirmarNombre(); }
            else juego.VolverAlMenu();
        }

        Ui.Pie("LB y RB cambian de apartado  |  abajo o A para entrar  |  arriba para volver a las pestañas");

        // El teclado del mando se dibuja al final, encima de todo, para que no lo tape nada de lo de atrás.
        TecladoModal.Dibujar(_nav, juego.Tiempo);
    }
}
