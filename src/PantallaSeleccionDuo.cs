using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// El 1v1 local: los dos eligen en esta misma pantalla y combaten en la misma PC.
///
/// Cada bando tiene su panel con su propio mando, y debajo dice qué mando lleva. Un jugador puede estar
/// usando el teclado y el otro el control; cada uno puede cambiar el suyo haciendo clic sobre su chip o con
/// T (teclado) / Y (control). Hace falta al menos un control.
///
/// Apenas ambos confirmaron arranca: son dos personas distintas, y obligarlas a esperarse se siente mal.
/// </summary>
public sealed partial class PantallaSeleccionDuo
{
    private readonly bool[] _listo = new bool[2];

    private readonly PanelPinta[] _pintas = { new(), new() };
    private Navegador[] _navegadores;
    private IMando[] _mandos;
    private readonly int[] _asignado = { Libre, Libre };
    private string _firma = "";

    private const float ZoomVitrina = 3f;

    public void Reiniciar()
    {
        _listo[0] = _listo[1] = false;
        _firma = "";
        foreach (var pinta in _pintas) pinta.Reiniciar();
        Repartir();
    }

    // -2 = sin asignar; -1 = teclado y mouse; 0+ = el control con ese índice. Solo se reparten dispositivos
    // que están enchufados.
    private const int Libre = -2;
    private const int Teclado = -1;

    private static System.Collections.Generic.List<int> Disponibles()
    {
        // The keyboard is always listed first, so there are at least two devices only when at
        // least one gamepad is connected.
        var d = new System.Collections.Generic.List<int> { Teclado };
        d.AddRange(Dispositivos.Controles());
        return d;
    }

    private static IMando Armar(int cual) => cual == Teclado ? new MandoTeclado() : new MandoControl(cual);

    private void Repartir()
    {
        var disponibles = Disponibles();
        if (disponibles.Count < 2) { _mandos = null; _navegadores = null; _firma = ""; return; }

        // Cada bando conserva el suyo si sigue ahí; si no, toma el primero que no tenga el otro.
        for (int i = 0; i < 2; i++)
            if (!disponibles.Contains(_asignado[i]) || (_asignado[1 - i] == _asignado[i] && i == 1))
                _asignado[i] = disponibles.FirstOrDefault(c => c != _asignado[1 - i], Teclado);

        // La primera vez, cada jugador con su control si hay para los dos; con uno solo, el jugador 1 juega
        // con el teclado y el 2 con el control.
        if (_firma == "")
        {
            var controles = Dispositivos.Controles();
            if (controles.Count >= 2) { _asignado[0] = controles[0]; _asignado[1] = controles[1]; }
            else { _asignado[0] = Teclado; _asignado[1] = controles[0]; }
        }

        string firma = $"{_asignado[0]}|{_asignado[1]}";
        // The handlers are rebuilt only when the pairing changes, so polling every frame keeps the
        // same navigators and their state.
        if (firma == _firma) return;
        _firma = firma;
        _mandos = new IMando[] { Armar(_asignado[0]), Armar(_asignado[1]) };
        _navegadores = new Navegador[] { Navegador.DeMando(_mandos[0]), Navegador.DeMando(_mandos[1]) };
    }

    private void Cambiar(int quien)
    {
        var disponibles = Disponibles();
        if (disponibles.Count < 2) return;

        // El otro se lleva lo que dejó el que cambia, para que dos bandos no puedan quedar con el mismo.
        int i = disponibles.IndexOf(_asignado[quien]);
        // Cycles to the next device in the list and wraps around; a device that is not present
        // (index -1) starts from the first one.
        int nuevo = disponibles[(i + 1 + disponibles.Count) % disponibles.Count];
        // Swap instead of sharing: if the new device belonged to the other side, that side takes
        // the one being released.
        if (nuevo == _asignado[1 - quien])
            _asignado[1 - quien] = _asignado[quien];
        _asignado[quien] = nuevo;
        _firma = "";                       // fuerza a rearmar
        _firma = $"{_asignado[0]}|{_asignado[1]}";
        _mandos = new IMando[] { Armar(_asignado[0]), Armar(_asignado[1]) };
        _navegadores = new Navegador[] { Navegador.DeMando(_mandos[0]), Navegador.DeMando(_mandos[1]) };
    }

    public void Correr(Juego juego, float dt)
    {
        // Once someone has confirmed, the devices stay frozen so that player does not lose the
        // controller they confirmed with.
        if (!_listo[0] && !_listo[1])
            Repartir();                    // mientras nadie confirmó, se siguen los controles que se enchufan
        Ui.Fondo();
        Ui.TextoCentrado("1 V 1 EN ESTA PC", 26, 28, Paleta.Texto);

        if (_mandos == null || _navegadores == null)
        {
            SinControles(juego);
            return;
        }

        foreach (var nav in _navegadores) nav.Avanzar(dt);
        Panel(juego, 0, Ui.Ancho * 0.26f);
        Panel(juego, 1, Ui.Ancho * 0.74f);

        string falta = Dispositivos.QueFalta();
        if (!string.IsNullOrEmpty(falta))
            Ui.TextoCentrado(falta, Ui.Alto - 58, 15, Paleta.TextoTenue);

        // The match starts on the frame both sides are ready, and it hands over the current
        // controllers.
        if (_listo[0] && _listo[1])
        {
            juego.MandosDuo = _mandos;
            juego.ConfirmarEleccion();
            return;
        }

        // Backing out from here is only allowed while nobody has confirmed.
        if (!_listo[0] && !_listo[1] && Dispositivos.PidenVolver())
            juego.VolverAlMenu();
    }

    /// <summary>
    /// La columna de un bando: su personaje en la vitrina, el chip de su mando, su panel de pinta
    /// (que se maneja con su propio mando) y el LISTO. Confirmar con su mando, o el clic en el
    /// botón, lo marca o lo desmarca; listo, el panel queda quieto.
    /// </summary>
    private void Panel(Juego juego, int quien, float centroX)
    {
        bool listo = _listo[quien];
        int color = quien == 0 ? juego.Color : juego.Color2;
        int skin = quien == 0 ? juego.Skin : juego.Skin2;
        int sombrero = quien == 0 ? juego.Sombrero : juego.Sombrero2;
        var tono = Paleta.Personaje(color).Tono;

        Ui.TextoEn(quien == 0 ? "JUGADOR 1" : "JUGADOR 2", centroX, (int)(Ui.Alto * 0.09f), 22, tono);
        float zoom = Ui.ZoomQueEntra(Ui.Alto * 0.3f, ZoomVitrina);
        Ui.Vitrina(new Vector2(centroX, Ui.Alto * 0.27f), color, skin, sombrero, juego.Tiempo, zoom);

        float yChip = Ui.Alto * 0.43f;
        ChipDeMando(centroX, yChip, _mandos[quien], quien, listo);
        // ChipDeMando may have swapped the devices; the rest of the panel uses the new ones.
        var nav = _navegadores[quien];
        bool conTeclado = _mandos[quien] is MandoTeclado;

        float ancho = MathF.Min(460f, Ui.Ancho * 0.44f);
        var caja = new Rectangle(centroX - ancho / 2f, yChip + 40f, ancho, 0);
        var pinta = _pintas[quien];
        // The cells shrink on short windows so the ready button still fits below.
        pinta.LadoMaximo = Math.Clamp((Ui.Alto - 120f - caja.Y - 76f - 42f) / 3f - 6f, 24f, 52f);
        // Ready, the panel is only drawn: no navigator, no mouse.
        int que = pinta.Correr(caja, ref color, ref skin, ref sombrero, listo ? null : nav,
            !listo, !listo && conTeclado, juego.Tiempo, true, conTeclado);
        if (quien == 0) { juego.Color = color; juego.Skin = skin; juego.Sombrero = sombrero; }
        else { juego.Color2 = color; juego.Skin2 = skin; juego.Sombrero2 = sombrero; }

        float y = caja.Y + pinta.Alto(caja) + 12f;
        var boton = new Rectangle(centroX - ancho / 2f, y, ancho, 44);
        bool click = Ui.Boton(boton, listo ? "LISTO" : "CONFIRMAR", listo, 24, false, listo,
            Ui.Id("listoDuo", quien), listo ? Paleta.Bueno : null);
        // The same press that the panel took this frame does not also toggle ready.
        if (click || que == 3 || (!pinta.TomoConfirmar && nav.Confirmar()))
            _listo[quien] = !listo;
    }

    /// <summary>La caja clicable con el botón que le toca y qué mando juega.</summary>
    private void ChipDeMando(float centroX, float y, IMando mando, int quien, bool listo)
    {
        string txt = mando.Conectado ? mando.Nombre : mando.Nombre + " (" + Idioma.T("desenchufado") + ")";
        int anchoTxt = Texto.Medir(txt, 14);
        var caja = new Rectangle(centroX - (anchoTxt + 54) / 2f, y, anchoTxt + 54f, 26);
        bool encima = !listo && Raylib.CheckCollisionPointRec(Ui.Mouse, caja);

        Raylib.DrawRectangleRounded(caja, 0.4f, 8, Paleta.ConAlfa(Color.White, encima ? 0.12f : 0.05f));
        Raylib.DrawRectangleRoundedLinesEx(caja, 0.4f, 8, 1.5f, mando.Conectado ? Paleta.ConAlfa(Paleta.TextoTenue, 0.5f) : Paleta.Peligro);
        int w = Texto.Medir(txt, 14);
        Texto.Dibujar(txt, (int)(caja.X + 14), (int)(caja.Y + 6), 14, mando.Conectado ? Paleta.Texto : Paleta.Peligro);

        if (!listo)
        {
            var cambiar = new Rectangle(caja.X + 22 + w, caja.Y + 4, 22, 18);
            Raylib.DrawRectangleRounded(cambiar, 0.35f, 6, Paleta.ConAlfa(Color.White, 0.07f));
            Raylib.DrawRectangleRoundedLinesEx(cambiar, 0.35f, 6, 1, Paleta.ConAlfa(Paleta.TextoTenue, 0.45f));
            string letra = mando is MandoTeclado ? "T" : "Y";
            int lw = Texto.Medir(letra, 12);
            Texto.Dibujar(letra, (int)(cambiar.X + cambiar.Width / 2 - lw / 2f), (int)cambiar.Y + 3, 12, Paleta.TextoTenue);
        }

        // After confirming, the chip is only drawn. It takes no click, no T and no Y.
        if (listo) return;

        // Cambiar rebuilds _mandos, so the handler passed in is stale from here on. The method
        // returns right away.
        if (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)) { Cambiar(quien); return; }
        if (mando is MandoTeclado)
        {
            if (Raylib.IsKeyPressed(KeyboardKey.T)) { Cambiar(quien); return; }
        }
        else if (mando is MandoControl ctrl && Raylib.IsGamepadAvailable(ctrl.Indice)
                 && Raylib.IsGamepadButtonPressed(ctrl.Indice, GamepadButton.RightFaceUp)) Cambiar(quien);
    }

    private void SinControles(Juego juego)
    {
        Ui.TextoCentrado("Hace falta al menos un control", 260, 30, Paleta.Peligro);
        Ui.TextoCentrado("Enchufa un control de Xbox y vuelve a entrar.", 310, 20, Paleta.TextoTenue);
        Ui.TextoCentrado("Con un solo control, el jugador 1 juega con teclado y mouse.", 344, 18, Paleta.TextoTenue);
        Ui.TextoCentrado("Apenas enchufes uno, esta pantalla lo toma sola.", 386, 16, Paleta.ConAlfa(Paleta.TextoTenue, 0.8f));

        if (Ui.Boton(Ui.CajaCentrada(440, 320, 54), "VOLVER", true, 28, true)) juego.VolverAlMenu();
        if (Dispositivos.PidenVolver()) juego.VolverAlMenu();
    }
}
