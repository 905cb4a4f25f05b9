/*
 * Settings screen drawn every frame from a list of rows rebuilt each time. Every non-empty group
 * adds a header row written as "@" plus its index, only the open group `_grupo` lists its options,
 * and "VOLVER" closes the list. Keyboard or pad moves `_fila`, and a moving mouse takes over
 * focus. Each option reads a slider, arrows or confirm and writes into `AjustesVivos`,
 * `Sensibilidad`, `FiltroCrt` or `PerfilLocal`, marking `cambio` so preferences are saved once at
 * the end of the frame. Window modes go through `AplicarModoPantalla`, which undoes the old mode
 * first and tracks raylib's borderless toggle in `_borderlessNativo`.
 */
using Raylib_cs;

namespace Stab;

/// <summary>Ajustes agrupados en bloques plegables. Dibujada encima de una
/// partida (overlay) esconde las opciones que solo tienen sentido desde el menú.</summary>
public sealed class PantallaAjustes
{
    /// <summary>
    /// `AjustesVivos.Resolucion` is an index into this array. `ResolucionQueCabe` steps toward
    /// lower indexes looking for one that fits, so order matters.
    /// </summary>
    public static readonly (int W, int H)[] Resoluciones =
    {
        (1280, 720), (1366, 768), (1600, 900), (1920, 1080), (2560, 1080),
        (2560, 1440), (3440, 1440), (3840, 2160),
    };
    /// <summary>
    /// Indexed by `AjustesVivos.ModoPantalla`; the code treats 1 as borderless and 2 as full
    /// screen.
    /// </summary>
    private static readonly string[] NombresModo = { "VENTANA", "SIN BORDES", "COMPLETA" };
    /// <summary>
    /// Index into the row list, which is rebuilt every frame and can change length, so it is
    /// wrapped and clamped after each rebuild.
    /// </summary>
    private int _fila;
    /// <summary>
    /// Index of the open group in `bloques`; starts at 0, so the language group opens first.
    /// </summary>
    private int _grupo;
    public bool Overlay; // dibujada encima de una partida: sin video ni salida al menú
    public Action? AlVolver; // en lugar de _juego.VolverAlMenu() cuando hay overlay
    private readonly Navegador _nav = Navegador.Global();

    /// <summary>
    /// Compares with the current monitor; on a 1920x1080 monitor index 4 (2560x1080) does not fit.
    /// </summary>
    public static bool Cabe(int indice)
    {
        var (ancho, alto) = Resoluciones[indice];
        int monitor = Raylib.GetCurrentMonitor();
        return ancho <= Raylib.GetMonitorWidth(monitor) && alto <= Raylib.GetMonitorHeight(monitor);
    }

    /// <summary>
    /// Steps down from the clamped index until one fits, stopping at 0 even if that one does not
    /// fit either. With index 7 on a 2560x1440 monitor: 7 and 6 fail, 5 fits.
    /// </summary>
    public static int ResolucionQueCabe(int indice)
    {
        indice = Math.Clamp(indice, 0, Resoluciones.Length - 1);
        while (indice > 0 && !Cabe(indice)) indice--;
        return indice;
    }

    /// <summary>
    /// `ToggleBorderlessWindowed` flips state, so this flag records which side it is on, letting
    /// each toggle go the right way.
    /// </summary>
    private static bool _borderlessNativo; // ¿la ventana vive en BorderlessWindowed?

    /// <summary>
    /// Only focus goes back to the top; the open group stays as it was.
    /// </summary>
    public void Reiniciar() => _fila = 0;

    private void Salir(Juego juego)
    {
        if (AlVolver != null) AlVolver();
        else juego.VolverAlMenu();
    }

    public void Correr(Juego juego, float dt)
    {
        _nav.Avanzar(dt);

        // Como sobre pausa: el mundo se queda de telón y esto oscurece lo demás.
        if (Overlay)
            Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.85f));
        else
            Ui.Fondo();
        float cx = Ui.Ancho / 2f;
        Ui.TextoCentrado("AJUSTES", 44, 40, Paleta.Texto);
        // While the key modal is open it owns the frame: rows are neither built nor read, and
        // closing it saves immediately.
        if (ModalTeclas.Activo)
        {
            ModalTeclas.Dibujar(dt);
            // Apenas se cierra, guarda.
            if (ModalTeclas.Cerro()) GuardarYa(juego);
            return;
        }
        if (Ui.BotonVolverEsquina()) { Salir(juego); return; }

        // The array index of each block is its group number, matched with `nombres` and encoded in
        // the header rows. The content depends on `FiltroCrt.Activo` and `Overlay`, so the row
        // count changes between frames.
        var bloques = new[]
        {
            new[] { "IDIOMA DEL JUEGO" },
            new[] { "EFECTOS DE SONIDO", "MUSICA" },
            new[] { "MODO DE PANTALLA", "RESOLUCION" },
            FiltroCrt.Activo
                ? new[] { "FILTRO CRT", "CRT: LINEAS", "CRT: CURVATURA", "CRT: ESQUINAS", "CRT: COLOR CORRIDO", "CRT: RAYITA", "CRT: DE FABRICA" }
                : new[] { "FILTRO CRT" },
            Overlay
                ? new[] { "SENSIBILIDAD DEL JOYSTICK", "AYUDA DE PUNTERIA", "CONFIGURAR TECLAS Y MANDO" }
                : new[] { "SENSIBILIDAD DEL JOYSTICK", "AYUDA DE PUNTERIA", "CONFIGURAR TECLAS Y MANDO", "PROBAR CONTROLES" },
            Overlay ? Array.Empty<string>()
                    : new[] { "ACTIVAR CON MI LLAVE", "AVISAR SOLICITUDES" },
        };
        // Header labels, aligned one to one with `bloques`.
        var nombres = new[] { "IDIOMA", "SONIDO", "PANTALLA", "FILTRO CRT", "CONTROL", "PERFIL" };

        var filas = new List<string>();
        for (int grupo = 0; grupo < bloques.Length; grupo++)
            if (bloques[grupo].Length > 0)
            {
                filas.Add("@" + grupo); // cabecera: se la elige en vez de abrir todos juntos
                // Only the open group's options are listed, right below its header.
                if (grupo == _grupo) filas.AddRange(bloques[grupo]);
            }
        filas.Add("VOLVER");

        bool cambio = false;
        int ir = _nav.Vertical();
        // Wraps both ways; the double modulo keeps negatives positive. With 5 rows, focus 0 and a
        // step of -1 gives ((-1 % 5) + 5) % 5 = 4.
        if (ir != 0) _fila = ((_fila + ir) % filas.Count + filas.Count) % filas.Count;
        // Covers a shorter list, such as when turning the CRT filter off removes six rows under
        // the focus.
        if (_fila >= filas.Count) _fila = filas.Count - 1;

        float y = 116;
        for (int i = 0; i < filas.Count; i++)
        {
            string fila = filas[i];
            bool cabeza = fila.StartsWith('@');
            // Header boxes are wider and taller than option boxes, and advance y by 50 instead of
            // 46.
            var caja = cabeza ? new Rectangle(cx - 270, y, 540, 42) : new Rectangle(cx - 252, y, 522, 40);
            bool foco = _fila == i;
            bool encima = Raylib.CheckCollisionPointRec(Ui.Mouse, caja);
            // Focus follows the mouse only when it moves, so a still cursor does not undo keyboard
            // navigation.
            if (encima && Ui.MouseSeMovio) _fila = i;
            // The highlight follows whichever input is currently in charge: the mouse box under
            // the cursor, or the focused row.
            bool resaltada = Ui.MandaElMouse ? encima : foco;

            if (cabeza)
            {
                // Reads a single digit after "@", which covers the six groups 0 to 5.
                int grupo = fila[1] - '0';
                bool abierto = grupo == _grupo;
                Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Paleta.Acento, abierto ? 0.10f : resaltada ? 0.06f : 0.03f));
                Raylib.DrawRectangleLinesEx(caja, resaltada || abierto ? 2 : 1, abierto ? Paleta.Acento : resaltada ? Paleta.ConAlfa(Paleta.Acento, 0.8f) : Paleta.Pared);
                Texto.Dibujar(abierto ? "-" : "+", (int)caja.X + 16, (int)caja.Y + 10, 22, abierto ? Paleta.Acento : Paleta.TextoTenue);
                Texto.Dibujar(nombres[grupo], (int)caja.X + 44, (int)caja.Y + 12, 18, abierto || resaltada ? Paleta.Acento : Paleta.Texto);
                // Opening a header closes the previous group; the rows below change on the next
                // frame.
                if ((foco && _nav.Confirmar()) || (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)))
                { _grupo = grupo; _fila = i; Sonidos.Reproducir("elegir"); }
                y += 50; continue;
            }

            Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, resaltada ? 0.05f : 0.02f));
            Raylib.DrawRectangleLinesEx(caja, resaltada ? 2 : 1, resaltada ? Paleta.Acento : Paleta.Pared);
            Texto.Dibujar(fila, (int)caja.X + 18, (int)caja.Y + (int)caja.Height / 2 - 9, 18, resaltada ? Paleta.Acento : Paleta.Texto);
            // Only these rows get arrows; `Flechas` draws them and returns -1, 0 or 1.
            int flecha = fila is "IDIOMA DEL JUEGO" or "MODO DE PANTALLA" or "EFECTOS DE SONIDO" or "MUSICA" or "SENSIBILIDAD DEL JOYSTICK" or "RESOLUCION" or "FILTRO CRT" or "AVISAR SOLICITUDES" or "CRT: COLOR CORRIDO" or "CRT: LINEAS" or "CRT: RAYITA" or "CRT: CURVATURA" or "CRT: ESQUINAS" ? Flechas(caja, foco) : 0;

            switch (fila)
            {
                case "EFECTOS DE SONIDO":
                    // `Barra` draws the slider and returns a dragged value or null. `Nuevo`
                    // returns null when nothing changed, so volume, sound and save only happen on
                    // a real change. The 0..10 scale is divided by 10 for the audio volume.
                    if (Nuevo(Barra(caja, AjustesVivos.VolumenEfectos), AjustesVivos.VolumenEfectos, flecha) is int nuevoEf)
                    { AjustesVivos.VolumenEfectos = nuevoEf; Sonidos.AplicarVolumen(nuevoEf / 10f); Sonidos.Reproducir("recoger"); cambio = true; }
                    break;
                case "MUSICA":
                    if (Nuevo(Barra(caja, AjustesVivos.VolumenMusica), AjustesVivos.VolumenMusica, flecha) is int nuevoMus)
                    { AjustesVivos.VolumenMusica = nuevoMus; Musica.AplicarVolumen(nuevoMus / 10f); cambio = true; }
                    break;
                case "IDIOMA DEL JUEGO":
                    Valor(caja, Idioma.Nombre(Idioma.Actual), Paleta.Acento);
                    if ((foco && _nav.Confirmar()) || (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)) || flecha != 0)
                    { Idioma.Actual = Idioma.Actual == Idioma.Cual.Espanol ? Idioma.Cual.Ingles : Idioma.Cual.Espanol; Sonidos.Reproducir("elegir"); cambio = true; }
                    break;
                case "SENSIBILIDAD DEL JOYSTICK":
                    // The minimum passed here is 1, so sensitivity never reaches 0.
                    if (Nuevo(Barra(caja, Sensibilidad.Punteria), Sensibilidad.Punteria, flecha, 1) is int nuevaSens)
                    { Sensibilidad.Punteria = nuevaSens; cambio = true; }
                    break;
                case "AYUDA DE PUNTERIA":
                    Valor(caja, Sensibilidad.AyudaPunteria ? "PRENDIDA" : "APAGADA", Sensibilidad.AyudaPunteria ? Paleta.Acento : Paleta.TextoTenue);
                    if ((foco && _nav.Confirmar()) || (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)) || flecha != 0)
                    { Sensibilidad.AyudaPunteria = !Sensibilidad.AyudaPunteria; Sonidos.Reproducir("elegir"); cambio = true; }
                    break;
                case "MODO DE PANTALLA":
                    Valor(caja, NombresModo[AjustesVivos.ModoPantalla]);
                    // Arrows cycle through the three modes in both directions (from 0 with -1 to
                    // 2); confirm or click only moves forward.
                    if (flecha != 0) { AplicarModoPantalla(((AjustesVivos.ModoPantalla + flecha) % 3 + 3) % 3); cambio = true; }
                    else if ((foco && _nav.Confirmar()) || (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)))
                    { AplicarModoPantalla((AjustesVivos.ModoPantalla + 1) % 3); cambio = true; }
                    break;
                case "RESOLUCION":
                    // Se saltan las que no entran en el monitor.
                    var (ancho, alto) = Resoluciones[AjustesVivos.Resolucion];
                    // In full screen the resolution is neither shown nor changed, since full
                    // screen uses the monitor size.
                    Valor(caja, AjustesVivos.ModoPantalla == 2 ? "(la maneja el monitor)" : $"{ancho} x {alto}");
                    if (flecha != 0 && AjustesVivos.ModoPantalla != 2)
                    {
                        int pedida = AjustesVivos.Resolucion;
                        // At most one full lap, skipping resolutions that do not fit. If none
                        // fits, the lap ends back on the current index.
                        for (int paso = 0; paso < Resoluciones.Length; paso++)
                        {
                            pedida = ((pedida + flecha) % Resoluciones.Length + Resoluciones.Length) % Resoluciones.Length;
                            if (Cabe(pedida)) break;
                        }
                        AjustesVivos.Resolucion = pedida;
                        // Borderless is rebuilt rather than resized, because the new size may
                        // switch between raylib's borderless and an undecorated window.
                        if (AjustesVivos.ModoPantalla == 1) ArmarSinBordes();
                        else { var (a, al) = Resoluciones[pedida]; Raylib.SetWindowSize(a, al); Centrar(a, al); }
                        cambio = true;
                    }
                    break;
                case "FILTRO CRT":
                    Valor(caja, FiltroCrt.Activo ? "PRENDIDO" : "APAGADO", FiltroCrt.Activo ? Paleta.Acento : Paleta.TextoTenue);
                    if ((foco && _nav.Confirmar()) || (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)) || flecha != 0)
                    { FiltroCrt.Activo = !FiltroCrt.Activo; Sonidos.Reproducir("elegir"); cambio = true; }
                    break;
                case "CRT: LINEAS":
                    if (Nuevo(Barra(caja, FiltroCrt.Scan), FiltroCrt.Scan, flecha) is int nuevaScan)
                    { FiltroCrt.Scan = nuevaScan; cambio = true; }
                    break;
                case "CRT: CURVATURA":
                    if (Nuevo(Barra(caja, FiltroCrt.Curva), FiltroCrt.Curva, flecha) is int nuevaCurva)
                    { FiltroCrt.Curva = nuevaCurva; cambio = true; }
                    break;
                case "CRT: ESQUINAS":
                    if (Nuevo(Barra(caja, FiltroCrt.Vineta), FiltroCrt.Vineta, flecha) is int nuevaVineta)
                    { FiltroCrt.Vineta = nuevaVineta; cambio = true; }
                    break;
                case "CRT: COLOR CORRIDO":
                    if (Nuevo(Barra(caja, FiltroCrt.Desfase), FiltroCrt.Desfase, flecha) is int nuevoDesfase)
                    { FiltroCrt.Desfase = nuevoDesfase; cambio = true; }
                    break;
                case "CRT: RAYITA":
                    if (Nuevo(Barra(caja, FiltroCrt.Rayita), FiltroCrt.Rayita, flecha) is int nuevaRayita)
                    { FiltroCrt.Rayita = nuevaRayita; cambio = true; }
                    break;
                case "CRT: DE FABRICA":
                    if ((foco && _nav.Confirmar()) || (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)))
                    { FiltroCrt.DeFabrica(); Sonidos.Reproducir("recoger"); cambio = true; }
                    break;
                case "CONFIGURAR TECLAS Y MANDO":
                    if ((foco && _nav.Confirmar()) || (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)))
                    { ModalTeclas.Abrir(); return; }
                    break;
                case "PROBAR CONTROLES":
                    if ((foco && _nav.Confirmar()) || (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)))
                    { juego.IrA(Vista.Controles); return; }
                    break;
                case "ACTIVAR CON MI LLAVE":
                    if ((foco && _nav.Confirmar()) || (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)))
                    { juego.PedirLlave(); return; }
                    break;
                case "AVISAR SOLICITUDES":
                    Valor(caja, PerfilLocal.AvisarSolicitudes ? "SI" : "NO", PerfilLocal.AvisarSolicitudes ? Paleta.Acento : Paleta.TextoTenue);
                    if ((foco && _nav.Confirmar()) || (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)) || flecha != 0)
                    { PerfilLocal.AvisarSolicitudes = !PerfilLocal.AvisarSolicitudes; Sonidos.Reproducir("elegir"); cambio = true; }
                    break;
                case "VOLVER":
                    if ((foco && _nav.Confirmar()) || (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)))
                    { Salir(juego); return; }
                    break;
            }
            y += fila == "VOLVER" ? 50 : 46;
            // Un hueco tras la última fila del grupo abierto.
            if (fila == bloques[_grupo][^1]) y += 10;
        }

        // At most one save per frame, however many options changed.
        if (cambio) GuardarYa(juego);
        // Volver también saca de la pantalla.
        if (_nav.Volver()) { Salir(juego); return; }
    }

    /// <summary>Entre ventana / sin bordes / completa: deshace el modo viejo
    /// antes de armar el nuevo.</summary>
    private static void AplicarModoPantalla(int nuevo)
    {
        int viejo = AjustesVivos.ModoPantalla;
        // Picking the current mode does nothing, so toggles are not flipped twice.
        if (nuevo == viejo) return;
        // Uno a la vez: primero se deshace el anterior.
        if (viejo == 1) DeshacerSinBordes();
        else if (viejo == 2) Raylib.ToggleFullscreen(); // la completa de raylib
        AjustesVivos.ModoPantalla = nuevo;
        // True for both borderless and full screen.
        AjustesVivos.PantallaCompleta = nuevo != 0;
        if (nuevo == 1) ArmarSinBordes();
        else if (nuevo == 2)
        {
            int monitor = Raylib.GetCurrentMonitor();
            // The window is resized to the monitor before toggling, so full screen comes up at
            // native size.
            Raylib.SetWindowSize(Raylib.GetMonitorWidth(monitor), Raylib.GetMonitorHeight(monitor));
            Raylib.ToggleFullscreen(); // al tamaño nativo del monitor
        }
        else
        {
            // Back to windowed: restores the chosen resolution and centres it.
            var (a, al) = Resoluciones[AjustesVivos.Resolucion];
            Raylib.SetWindowSize(a, al);
            Centrar(a, al);
        }
    }

    /// <summary>Sin bordes: si la resolución elegida es la del monitor usa el
    /// borderless de raylib; si no, una ventana sin decoración del tamaño
    /// pedido, centrada.</summary>
    public static void ArmarSinBordes()
    {
        var (a, al) = Resoluciones[AjustesVivos.Resolucion];
        int monitor = Raylib.GetCurrentMonitor();
        // Only an exact match with the monitor uses raylib's borderless mode.
        if (a == Raylib.GetMonitorWidth(monitor) && al == Raylib.GetMonitorHeight(monitor))
        {
            // Drops the undecorated flag from the other path before toggling borderless on.
            Raylib.ClearWindowState(ConfigFlags.UndecoratedWindow);
            if (!_borderlessNativo) { Raylib.ToggleBorderlessWindowed(); _borderlessNativo = true; }
        }
        else
        {
            if (_borderlessNativo) { Raylib.ToggleBorderlessWindowed(); _borderlessNativo = false; }
            Raylib.SetWindowState(ConfigFlags.UndecoratedWindow);
            Raylib.SetWindowSize(a, al);
            Centrar(a, al);
        }
    }

    private static void DeshacerSinBordes()
    {
        // Undoes whichever of the two borderless paths `ArmarSinBordes` left active.
        if (_borderlessNativo) { Raylib.ToggleBorderlessWindowed(); _borderlessNativo = false; }
        else Raylib.ClearWindowState(ConfigFlags.UndecoratedWindow);
    }

    private static void Centrar(int ancho, int alto)
    {
        int monitor = Raylib.GetCurrentMonitor();
        int x = Math.Max(0, (Raylib.GetMonitorWidth(monitor) - ancho) / 2);
        // In windowed mode the top never goes above 36. A 1080-tall window on a 1080 monitor gives
        // 0, so windowed uses 36 and the other modes use 0.
        int y = Math.Max(
            AjustesVivos.ModoPantalla == 0 ? 36 : 0,
            (Raylib.GetMonitorHeight(monitor) - alto) / 2);
        Raylib.SetWindowPosition(x, y);
    }

    private int Flechas(Rectangle caja, bool foco)
    {
        // Keyboard or pad arrows count only on the focused row. A click on either arrow overrides
        // them and works on any row.
        int cambio = foco ? _nav.Horizontal() : 0;
        var izq = new Rectangle(caja.X + caja.Width - 240, caja.Y + (caja.Height - 32) / 2, 32, 32);
        var der = new Rectangle(caja.X + caja.Width - 44, caja.Y + (caja.Height - 32) / 2, 32, 32);
        bool sobreI = Raylib.CheckCollisionPointRec(Ui.Mouse, izq), sobreD = Raylib.CheckCollisionPointRec(Ui.Mouse, der);
        Texto.Dibujar("<", (int)izq.X + 10, (int)izq.Y + 5, 22, sobreI ? Paleta.Acento : Paleta.TextoTenue);
        Texto.Dibujar(">", (int)der.X + 10, (int)der.Y + 5, 22, sobreD ? Paleta.Acento : Paleta.TextoTenue);
        if (sobreI && Raylib.IsMouseButtonPressed(MouseButton.Left)) cambio = -1;
        if (sobreD && Raylib.IsMouseButtonPressed(MouseButton.Left)) cambio = 1;
        return cambio;
    }

    /// <summary>null si el valor no cambió: así cada opción dice si hubo algo que
    /// guardar. Un valor directo (la barra) manda sobre las flechas.</summary>
    private static int? Nuevo(int? directo, int actual, int cambioFlechas, int min = 0)
    {
        // A dragged value wins over the arrows. With actual 10 and +1 the request is 11, clamped
        // to 10, equal to actual, so null comes back.
        int pedido = directo ?? (cambioFlechas != 0 ? actual + cambioFlechas : actual);
        pedido = Math.Clamp(pedido, min, 10);
        return pedido == actual ? null : pedido;
    }

    /// <summary>Muestra el valor de la opción a la derecha de su fila.</summary>
    private static void Valor(Rectangle caja, string texto) => Valor(caja, texto, Paleta.Texto);

    private static void Valor(Rectangle caja, string texto, Color tono)
    {
        // Centres the text on a point 126 pixels from the right edge, between the two arrows.
        int ancho = Texto.Medir(texto, 18);
        Texto.Dibujar(texto, (int)(caja.X + caja.Width - 126 - ancho / 2f), (int)caja.Y + (int)caja.Height / 2 - 9, 18, tono);
    }

    private static int? Barra(Rectangle caja, int valor)
    {
        // The bar is 148 pixels wide and sits between the arrows.
        var barra = new Rectangle(caja.X + caja.Width - 200, caja.Y + caja.Height / 2 - 5, 148, 10);
        Raylib.DrawRectangleRec(barra, Paleta.ConAlfa(Color.White, 0.07f));
        Raylib.DrawRectangleLinesEx(barra, 1, Paleta.ConAlfa(Paleta.Pared, 0.8f));

        // Relleno, borde superior más marcado y una marca donde termina; a 0 no se dibuja nada.
        if (valor > 0)
        {
            float relleno = barra.Width * (valor / 10f);
            Raylib.DrawRectangleRec(new Rectangle(barra.X, barra.Y, relleno, barra.Height), Paleta.ConAlfa(Paleta.Acento, 0.45f));
            Raylib.DrawRectangleRec(new Rectangle(barra.X, barra.Y, relleno, 3), Paleta.ConAlfa(Paleta.Acento, 0.9f));
            Raylib.DrawRectangle((int)(barra.X + relleno) - 2, (int)barra.Y - 3, 4, (int)barra.Height + 6, Paleta.Acento);
        }

        // The hit strip is 6 pixels wider on each side and almost as tall as the row, so the ends
        // are easy to reach.
        var franja = new Rectangle(barra.X - 6, caja.Y + 3, barra.Width + 12, caja.Height - 6);
        if (Raylib.CheckCollisionPointRec(Ui.Mouse, franja) && Raylib.IsMouseButtonDown(MouseButton.Left))
            return Math.Clamp((int)MathF.Round((Ui.Mouse.X - barra.X) / barra.Width * 10f), 0, 10);
        return null;
    }

    /// <summary>Guarda las preferencias, salvo que el juego tenga el guardado
    /// bloqueado.</summary>
    private static void GuardarYa(Juego juego)
    {
        // Returns before loading when saving is blocked; otherwise the player's name, colour, skin
        // and hat are recorded along with the preferences.
        if (juego.GuardadoBloqueado) return;
        var p = Preferencias.Cargar();
        p.Anotar(juego.Nombre, juego.Color, juego.Skin, juego.Sombrero);
        p.Guardar();
    }
}
