/*
 * Runs a map picker overlay that is driven one frame at a time. Each call to Correr rebuilds the
 * visible list from Mapa.Disenos, with favorites first and the list filtered by the search text.
 * It then handles the search box, the favorites toggle and the random button, draws a four-column
 * grid of thumbnails, and returns a design index, Aleatorio, or null. Search text, typing flags,
 * focus, scroll row and top-bar focus persist in fields between calls. Reiniciar clears them and
 * makes the next frame ignore its click. Text comes either from raw key presses or from a modal
 * keyboard tagged with IdTeclado.
 */
namespace Stab;

using System.Numerics;
using Raylib_cs;

/// <summary>
/// El selector de mapas de la instalación: miniaturas de cada diseño.
///
/// Las arenas favoritas van primero en la grilla. Todo el conjunto se
/// puede filtrar por nombre y achicar a favoritos.
/// </summary>
public sealed class SelectorMapas
{
    /// <summary>-1: aleatorio.</summary>
    public const int Aleatorio = -1;

    /// <summary>
    /// Search query as typed; direct typing caps it at 14 characters, and it is upper-cased only
    /// when compared or shown.
    /// </summary>
    private string _busqueda = "";
    /// <summary>
    /// True while the physical keyboard types straight into the search box, as opposed to the modal
    /// keyboard.
    /// </summary>
    private bool _escribiendo;
    /// <summary>Si escribía al empezar el cuadro: la tecla que abre o cierra la caja no es texto ni "volver".</summary>
    private bool _escribia;
    /// <summary>
    /// When true, ArmarLista keeps only favorite designs.
    /// </summary>
    private bool _soloFavoritos;
    /// <summary>
    /// Design indices shown in the grid, in display order; rebuilt on every call to Correr.
    /// </summary>
    private readonly List<int> _visibles = new();

    /// <summary>
    /// Limita la lista a los diseños desde Mapa.Cuantos en adelante.
    /// </summary>
    public bool SoloCanchas { get; set; }

    /// <summary>
    /// Foco de la grilla y de la barra de arriba (buscar, favoritos,
    /// aleatorio), que también se recorre con el mando.
    /// </summary>
    private int _foco;
    /// <summary>
    /// Index of the first grid row drawn; clamped against the row count every frame.
    /// </summary>
    private int _scrollFila;
    /// <summary>
    /// True when gamepad or keyboard focus sits on the top bar instead of the grid.
    /// </summary>
    private bool _enBarra;
    /// <summary>
    /// Which bar item has focus: 0 search, 1 favorites, 2 random, matching the sel argument of
    /// MarcoBarra.
    /// </summary>
    private int _barraSel;
    /// <summary>
    /// Frame countdown for opening the modal keyboard; set to 2, it reaches 0 two calls later, so
    /// the modal does not open in the frame of the confirm press.
    /// </summary>
    private int _abrirBusca;

    /// <summary>
    /// El clic que abrió el overlay no elige mapa en el primer cuadro.
    /// </summary>
    private bool _recienAbierto;
    /// <summary>
    /// Puts every picker field back to its opening state; SoloCanchas and _escribia are left as
    /// they are.
    /// </summary>
    public void Reiniciar()
    {
        _busqueda = "";
        _escribiendo = false;
        _soloFavoritos = false;
        _foco = 0;
        _scrollFila = 0;
        _enBarra = false;
        _barraSel = 0;
        _abrirBusca = 0;
        _recienAbierto = true;
    }

    /// <summary>Si se está escribiendo la búsqueda, en la caja o en el teclado modal.</summary>
    public bool Escribiendo => _escribiendo || _escribia || TecladoModal.EsDe(IdTeclado);

    /// <summary>Id del teclado modal de esta búsqueda.</summary>
    private static long IdTeclado => Ui.Id("selector-mapas", 0);

    /// <summary>
    /// Dibuja y devuelve el mapa confirmado. El indice es el del DISENO,
    /// o Aleatorio; null mientras no se elige.
    /// </summary>
    public int? Correr(Rectangle zona, Navegador nav, float tiempo)
    {
        // The list is built before any input, so filter or favorite changes made by clicks in this
        // frame show on the next one.
        ArmarLista();
        // Snapshot of the typing state at frame start. Typing that begins this frame does not take
        // characters until the next one, so the key or click that opened the box is not typed.
        // Typing that ends this frame still blocks navigation, so Enter or Escape does not also
        // confirm a map.
        _escribia = _escribiendo;
        // A left click is ignored on the first frame after Reiniciar, and every later handler
        // reads this single value.
        bool clic = Raylib.IsMouseButtonPressed(MouseButton.Left) && !_recienAbierto;
        _recienAbierto = false;
        if (_abrirBusca > 0 && --_abrirBusca == 0)
        {
            TecladoModal.Abrir(IdTeclado, _busqueda, 14, "BUSCAR ARENA", false);
        }

        // Bar navigation runs only when nothing is being typed.
        if (_enBarra && !Escribiendo && !_escribiendo)
        {
            int dxb = nav.Horizontal();
            // Left and right stop at the ends instead of wrapping.
            if (dxb != 0) _barraSel = Math.Clamp(_barraSel + dxb, 0, 2);
            // Pressing down returns focus to the grid.
            if (nav.Vertical() > 0) _enBarra = false;
            else if (nav.Confirmar())
            {
                // Opening search from the bar is deferred through the _abrirBusca countdown.
                if (_barraSel == 0) _abrirBusca = 2;
                else if (_barraSel == 1)
                {
                    // Toggling the filter changes the list, so focus and scroll restart from the
                    // top.
                    _soloFavoritos = !_soloFavoritos;
                    _foco = 0;
                    _scrollFila = 0;
                    Sonidos.Reproducir("elegir");
                }
                else
                {
                    Sonidos.Reproducir("elegir");
                    _enBarra = false;
                    return Aleatorio;
                }
            }
        }

        // The search box leaves 276 px on the right for the favorites button (128) and the random
        // button (132), with 8 px gaps between them.
        Rectangle busq = new(zona.X, zona.Y, zona.Width - 276, 40);
        bool sobreBusq = Raylib.CheckCollisionPointRec(Ui.Mouse, busq);

        // Once the modal closes, only a confirmed result replaces the query; a cancelled one keeps
        // the old text.
        if (TecladoModal.Termino(IdTeclado, out bool confirmada))
        {
            if (confirmada)
            {
                _busqueda = TecladoModal.Texto;
                _foco = 0;
                _scrollFila = 0;
            }
        }
        else if (!_escribiendo && !TecladoModal.Activo && BotonX())
        {
            // X abre la busqueda. Mientras ya escribe, la X es texto y no
            // entra aca.
            if (Dispositivos.HayControl) TecladoModal.Abrir(IdTeclado, _busqueda, 14, "BUSCAR ARENA", false);
            else _escribiendo = true;
        }

        if (sobreBusq && clic)
        {
            // A click on the box opens the modal only if a gamepad is connected and no modal is
            // already up; otherwise it starts direct typing.
            if (Dispositivos.HayControl && !TecladoModal.Activo) TecladoModal.Abrir(IdTeclado, _busqueda, 14, "BUSCAR ARENA", false);
            else _escribiendo = true;
        }
        else if (_escribiendo && clic && !sobreBusq)
        {
            // Clicking anywhere outside the box ends direct typing.
            _escribiendo = false;
        }

        if (_escribiendo && _escribia)
        {
            // GetCharPressed returns queued characters until it gives 0; only printable ASCII 32
            // to 126 is accepted, up to 14 characters.
            for (int k = Raylib.GetCharPressed(); k > 0; k = Raylib.GetCharPressed())
            {
                if (k >= 32 && k < 127 && _busqueda.Length < 14)
                {
                    _busqueda += (char)k;
                    _foco = 0;
                    _scrollFila = 0;
                }
            }
            // Key repeat lets a held Backspace keep deleting.
            if ((Raylib.IsKeyPressed(KeyboardKey.Backspace) || Raylib.IsKeyPressedRepeat(KeyboardKey.Backspace))
                && _busqueda.Length > 0)
            {
                _busqueda = _busqueda[..^1];
                _foco = 0;
                _scrollFila = 0;
            }
            // Enter and Escape only end typing; the snapshot in _escribia keeps the rest of this
            // frame from treating them as navigation.
            if (Raylib.IsKeyPressed(KeyboardKey.Enter) || Raylib.IsKeyPressed(KeyboardKey.KpEnter)
                || Raylib.IsKeyPressed(KeyboardKey.Escape))
            {
                _escribiendo = false;
            }
        }
        Raylib.DrawRectangleRec(busq, Paleta.ConAlfa(Color.White, _escribiendo ? 0.08f : 0.03f));
        Raylib.DrawRectangleLinesEx(busq, _escribiendo ? 2f : 1f, _escribiendo ? Paleta.Acento : sobreBusq ? Paleta.Texto : Paleta.Pared);
        Lupa(busq.X + 18f, busq.Y + 18f, 7f, _escribiendo ? Paleta.Acento : Paleta.TextoTenue);
        // The placeholder shows only when the query is empty and not being typed; while typing, an
        // empty query shows nothing.
        string mostrar = _busqueda.Length == 0 && !_escribiendo ? "BUSCAR ARENA" : _busqueda.ToUpperInvariant();
        Texto.Dibujar(mostrar, (int)busq.X + 38, (int)busq.Y + 11, 18,
            _busqueda.Length == 0 && !_escribiendo ? Paleta.ConAlfa(Paleta.TextoTenue, .6f) : Paleta.Texto);
        // The cursor blinks, visible for 0.55 s of each second of GetTime.
        if (_escribiendo && Raylib.GetTime() % 1.0 < 0.55)
        {
            int anchoTexto = _busqueda.Length == 0 ? 0 : Texto.Medir(mostrar, 18);
            Raylib.DrawRectangle((int)busq.X + 40 + anchoTexto, (int)busq.Y + 10, 2, 20, Paleta.Acento);
        }
        // Draws the focus ring when bar item 0 is selected.
        MarcoBarra(busq, 0);

        // La tacha del campo borra la busqueda con el mouse.
        if (_busqueda.Length > 0)
        {
            // A 40 px square at the right end of the search box; it lies inside the box, so the
            // same click was also handled as a click on the box above.
            Rectangle tacha = new(busq.X + busq.Width - 40f, busq.Y, 40f, 40f);
            bool sobreTacha = Raylib.CheckCollisionPointRec(Ui.Mouse, tacha);
            Texto.Dibujar("X", (int)tacha.X + 15, (int)tacha.Y + 10, 20, sobreTacha ? Paleta.Texto : Paleta.TextoTenue);
            if (sobreTacha && clic) { _busqueda = ""; _foco = 0; _scrollFila = 0; }
        }

        Rectangle fav = new(zona.X + zona.Width - 268, zona.Y, 128, 40);
        bool sobreFav = Raylib.CheckCollisionPointRec(Ui.Mouse, fav);
        // Each button passes its own Ui id so hover sounds are tracked separately.
        Ui.SonarHover(Ui.Id("selector-favs", 0), sobreFav);
        Raylib.DrawRectangleRec(fav, Paleta.ConAlfa(Paleta.Acento, _soloFavoritos ? .18f : sobreFav ? .08f : .03f));
        Raylib.DrawRectangleLinesEx(fav, _soloFavoritos || sobreFav ? 2f : 1f,
            _soloFavoritos ? Paleta.Acento : sobreFav ? Paleta.ConAlfa(Paleta.Acento, .8f) : Paleta.Pared);
        Estrella(fav.X + 20, fav.Y + 20, 9f, _soloFavoritos ? Paleta.Acento : Paleta.TextoTenue, _soloFavoritos);
        Texto.Dibujar("FAVORITOS", (int)fav.X + 36, (int)fav.Y + 13, 14,
            _soloFavoritos ? Paleta.Acento : Paleta.TextoTenue);
        MarcoBarra(fav, 1);
        // Same toggle as bar item 1, with the same reset of focus and scroll.
        if (sobreFav && clic)
        {
            _soloFavoritos = !_soloFavoritos;
            _foco = 0;
            _scrollFila = 0;
            Sonidos.Reproducir("elegir");
        }

        Rectangle azar = new(zona.X + zona.Width - 132, zona.Y, 132, 40);
        bool sobreAzar = Raylib.CheckCollisionPointRec(Ui.Mouse, azar);
        Ui.SonarHover(Ui.Id("selector-azar", 0), sobreAzar);
        Raylib.DrawRectangleRec(azar, Paleta.ConAlfa(Paleta.Acento, sobreAzar ? .1f : .04f));
        Raylib.DrawRectangleLinesEx(azar, sobreAzar ? 2f : 1f, sobreAzar ? Paleta.Acento : Paleta.Pared);
        Texto.Dibujar("?", (int)azar.X + 14, (int)azar.Y + 9, 22, sobreAzar ? Paleta.Acento : Paleta.TextoTenue);
        Texto.Dibujar("ALEATORIO", (int)azar.X + 36, (int)azar.Y + 13, 14,
            sobreAzar ? Paleta.Acento : Paleta.TextoTenue);
        MarcoBarra(azar, 2);
        // Returns before the grid is drawn, so nothing else runs in this frame.
        if (sobreAzar && clic)
        {
            Sonidos.Reproducir("elegir");
            return Aleatorio;
        }

        // Shortcut keys are ignored while text is being entered, since letters like F or R would
        // be typed.
        if (!Escribiendo && !_escribiendo)
        {
            if (BotonLB())
            {
                _soloFavoritos = !_soloFavoritos;
                _foco = 0;
                _scrollFila = 0;
                Sonidos.Reproducir("elegir");
                // Rebuilt at once so the grid below uses the new filter in this same frame.
                ArmarLista();
            }
            if (BotonRB())
            {
                Sonidos.Reproducir("elegir");
                return Aleatorio;
            }
        }

        Ayudas(zona);

        // With an empty list the message depends on the cause (no favorites versus no name match),
        // and grid handling is skipped.
        if (_visibles.Count == 0)
        {
            if (_soloFavoritos)
            {
                Ui.TextoEn("TODAVIA SIN FAVORITAS", zona.X + zona.Width / 2f,
                    (int)zona.Y + 120, 20, Paleta.Texto);
                Ui.TextoEn("marca la estrella de una arena para tenerla aqui", zona.X + zona.Width / 2f,
                    (int)zona.Y + 150, 12, Paleta.TextoTenue);
            }
            else
            {
                Ui.TextoEn("NINGUNA ARENA CON ESE NOMBRE", zona.X + zona.Width / 2f,
                    (int)zona.Y + 120, 20, Paleta.Texto);
                Ui.TextoEn("prueba con menos letras", zona.X + zona.Width / 2f,
                    (int)zona.Y + 150, 12, Paleta.TextoTenue);
            }
            return null;
        }

        const int gap = 22;
        // Four columns share three gaps, and height is 0.61 of width; a zone 1000 px wide gives
        // ancho = (1000 - 66) / 4 = 233.5, alto about 142.4 and paso about 164.4.
        float ancho = (zona.Width - 3 * gap) / 4;
        float alto = ancho * .61f;
        float y0 = zona.Y + 56;
        float paso = alto + gap;
        // Rows rounded up: 5 maps give 2 rows.
        int filas = (_visibles.Count + 3) / 4;
        // Rows that fit below y0, reserving 34 px at the bottom and adding one gap because the
        // last row needs none. A 600 px zone with paso 164.4 gives (600 - 56 + 22 - 34) / 164.4 =
        // 3.2, so 3 rows; never fewer than 1.
        int filasVis = Math.Max(1, (int)((zona.Y + zona.Height - y0 + gap - 34) / paso));
        // The list may have shrunk since the last frame, so focus is pulled back into range.
        _foco = Math.Clamp(_foco, 0, _visibles.Count - 1);

        bool cambio = false;
        if (!Escribiendo && !_escribiendo && !_enBarra)
        {
            int dx = nav.Horizontal();
            if (dx != 0)
            {
                // Horizontal moves wrap through the whole list: right on the last map goes to the
                // first.
                _foco = (_foco + dx + _visibles.Count) % _visibles.Count;
                cambio = true;
            }
            int dy = nav.Vertical();
            if (dy != 0)
            {
                // Vertical moves jump four slots, one row. Out of range upward moves focus to the
                // bar at the search item, while out of range downward does nothing.
                int f = _foco + dy * 4;
                if (f >= 0 && f < _visibles.Count)
                {
                    _foco = f;
                    cambio = true;
                }
                else if (dy < 0)
                {
                    _enBarra = true;
                    _barraSel = 0;
                }
            }
        }

        // The wheel scrolls only when the mouse is over the zone; a positive wheel move scrolls
        // up.
        if (Raylib.CheckCollisionPointRec(Ui.Mouse, zona)) _scrollFila -= (int)Raylib.GetMouseWheelMove();
        // Only keyboard or gamepad moves pull the scroll to keep the focused row in view; wheel
        // scrolling can leave focus off screen.
        if (cambio)
        {
            int fila = _foco / 4;
            if (fila < _scrollFila) _scrollFila = fila;
            if (fila >= _scrollFila + filasVis) _scrollFila = fila - filasVis + 1;
        }
        _scrollFila = Math.Clamp(_scrollFila, 0, Math.Max(0, filas - filasVis));

        // Draws only the maps in the visible rows, from the first slot of _scrollFila up to
        // filasVis rows or the end of the list.
        for (int i = _scrollFila * 4; i < Math.Min(_visibles.Count, (_scrollFila + filasVis) * 4); i++)
        {
            int fila = i / 4 - _scrollFila;
            int col = i % 4;
            Rectangle caja = new(zona.X + col * (ancho + gap), y0 + fila * paso, ancho, alto);
            bool sobre = Raylib.CheckCollisionPointRec(Ui.Mouse, caja);
            // Hover takes focus only when the mouse moved, so a resting cursor does not override
            // gamepad focus.
            if (sobre && Ui.MouseSeMovio) _foco = i;
            int visible = _visibles[i];
            // While the bar has focus, no grid card is highlighted.
            bool elegido = i == _foco && !_enBarra;
            string nombre = visible == Aleatorio ? "ALEATORIO" : Mapa.Disenos[visible].Nombre;
            // Favorites are keyed by the design's untranslated Nombre, the same key ArmarLista
            // uses.
            bool esFav = visible != Aleatorio && PerfilLocal.EsMapaFavorito(nombre);

            Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, elegido ? .07f : .03f));
            Raylib.DrawRectangleLinesEx(caja, elegido ? 3f : 1f,
                elegido ? Paleta.Acento : Paleta.ConAlfa(Paleta.TextoTenue, .4f));

            // Inner thumbnail area with a 12 px margin, leaving 44 px at the bottom for the name.
            Rectangle dentro = new(caja.X + 12, caja.Y + 12, caja.Width - 24, caja.Height - 44);
            if (visible == Aleatorio) Interrogacion(dentro, elegido, tiempo);
            else PantallaMapa.Miniatura(dentro, PantallaMapa.Armada(visible));

            int wid = Texto.Medir(nombre, 20);
            Texto.Dibujar(nombre, (int)(caja.X + caja.Width / 2 - wid / 2f), (int)(caja.Y + caja.Height - 27), 20,
                elegido ? Paleta.Texto : Paleta.TextoTenue);

            if (visible != Aleatorio)
            {
                // Star toggle in the card's top-right corner, 30 px square.
                Rectangle boton = new(caja.X + caja.Width - 34, caja.Y + 4, 30, 30);
                bool sobreF = Raylib.CheckCollisionPointRec(Ui.Mouse, boton);
                Color tonoF = esFav ? Paleta.Acento : sobreF ? Paleta.Texto : Paleta.ConAlfa(Paleta.TextoTenue, elegido || sobre ? .9f : .45f);
                Estrella(boton.X + 15, boton.Y + 15, 10f, tonoF, esFav);
                if (sobreF && clic)
                {
                    PerfilLocal.AlternarMapaFavorito(nombre);
                    Sonidos.Reproducir("mover");
                    _foco = i;
                    // The star lies inside the card, so continue keeps the click from also
                    // choosing the map; the reordered list appears next frame.
                    continue;
                }
            }

            if (sobre && clic) return visible;
        }

        // Y toggles the favorite of the focused map; the grid reorders on the next call when
        // ArmarLista runs again.
        if (!Escribiendo && !_escribiendo && BotonY() && _visibles[_foco] != Aleatorio)
        {
            PerfilLocal.AlternarMapaFavorito(Mapa.Disenos[_visibles[_foco]].Nombre);
            Sonidos.Reproducir("mover");
        }

        if (filas > filasVis)
        {
            // For example, scroll row 2 with 3 visible rows out of 7 gives "3-5 DE 7 FILAS".
            string s = $"{_scrollFila + 1}-{Math.Min(filas, _scrollFila + filasVis)} DE {filas} FILAS";
            int w = Texto.Medir(s, 12);
            Texto.Dibujar(s, (int)(zona.X + zona.Width) - w, (int)(zona.Y + zona.Height) - 19, 12, Paleta.TextoTenue);
        }

        // Confirming the grid requires focus off the bar; bar confirmation was handled near the
        // top of Correr.
        if (!Escribiendo && !_escribiendo && !_enBarra && nav.Confirmar()) return _visibles[_foco];
        return null;
    }

    /// <summary>
    /// Draws a 2 px ring 3 px outside the bar item, only when that item has bar focus and glyphs
    /// are not hidden.
    /// </summary>
    private void MarcoBarra(Rectangle caja, int sel)
    {
        if (!_enBarra || _barraSel != sel || Glifos.Escondidos) return;
        Raylib.DrawRectangleLinesEx(new Rectangle(caja.X - 3, caja.Y - 3, caja.Width + 6, caja.Height + 6), 2f, Paleta.Acento);
    }

    /// <summary>Mapa con foco, o Aleatorio si la lista esta vacia.</summary>
    public int Enfocado => _visibles.Count == 0 ? Aleatorio : _visibles[Math.Clamp(_foco, 0, _visibles.Count - 1)];

    /// <summary>
    /// Normal designs span [0, Mapa.Cuantos) and SoloCanchas uses [Mapa.Cuantos, Disenos.Length).
    /// The trimmed, upper-cased query must be a substring of the translated, upper-cased name.
    /// Favorites go first, and both groups keep index order.
    /// </summary>
    private void ArmarLista()
    {
        _visibles.Clear();
        string busqueda = _busqueda.Trim().ToUpperInvariant();
        List<int> favoritos = new();
        List<int> otros = new();
        int indice = SoloCanchas ? Mapa.Cuantos : 0;
        int tope = SoloCanchas ? Mapa.Disenos.Length : Mapa.Cuantos;
        for (int i = indice; i < tope; i++)
        {
            string nombre = Idioma.T(Mapa.Disenos[i].Nombre).ToUpperInvariant();
            if (busqueda.Length > 0 && !nombre.Contains(busqueda)) continue;
            bool fav = PerfilLocal.EsMapaFavorito(Mapa.Disenos[i].Nombre);
            (fav ? favoritos : otros).Add(i);
        }
        _visibles.AddRange(favoritos);
        if (!_soloFavoritos) _visibles.AddRange(otros);
    }

    /// <summary>
    /// La opción aleatoria en una caja de las mismas medidas: un "?" con
    /// un pulso suave.
    /// </summary>
    private static void Interrogacion(Rectangle caja, bool elegido, float tiempo)
    {
        Raylib.DrawRectangleRec(caja, Paleta.Piso);
        // Alpha pulses between 0.5 and 1.0 when the card has focus, and stays at 0.5 otherwise.
        float pulso = elegido ? .75f + .25f * MathF.Sin(tiempo * 5f) : .5f;
        const string t = "?";
        int s = Texto.Medir(t, 64);
        Texto.Dibujar(t, (int)(caja.X + caja.Width / 2 - s / 2f), (int)(caja.Y + caja.Height / 2 - 34), 64,
            Paleta.ConAlfa(Paleta.Acento, pulso));
    }

    /// <summary>
    /// Ten points every 36 degrees, starting at the top, alternate between radius r and 0.45 r. The
    /// fill is ten triangles from the center, and the outline is always drawn.
    /// </summary>
    public static void Estrella(float cx, float cy, float r, Color tono, bool llena)
    {
        Span<Vector2> pts = stackalloc Vector2[10];
        for (int i = 0; i < 10; i++)
        {
            float ang = -MathF.PI / 2 + i * MathF.PI / 5;
            float rr = i % 2 == 0 ? r : r * .45f;
            pts[i] = new Vector2(cx + MathF.Cos(ang) * rr, cy + MathF.Sin(ang) * rr);
        }
        if (llena)
        {
            for (int i = 0; i < 10; i++) Raylib.DrawTriangle(new Vector2(cx, cy), pts[(i + 1) % 10], pts[i], tono);
        }
        for (int i = 0; i < 10; i++) Raylib.DrawLineEx(pts[i], pts[(i + 1) % 10], 1.6f, tono);
    }

    private static void Lupa(float cx, float cy, float r, Color tono)
    {
        Raylib.DrawCircleLines((int)cx, (int)cy, r, tono);
        // The handle runs along the 45 degree diagonal from about the circle edge (0.72 r) out to
        // 1.7 r.
        Raylib.DrawLineEx(new Vector2(cx + r * .72f, cy + r * .72f), new Vector2(cx + r * 1.7f, cy + r * 1.7f), 2f, tono);
    }

    /// <summary>
    /// Atajos del overlay: Y marca favorito, LB filtra sólo favoritos,
    /// RB elige aleatorio y X busca.
    /// </summary>
    private static bool BotonY()
    {
        // A key press or the matching button on any available gamepad counts; the X, LB and RB
        // helpers below follow the same pattern with keys X, F and R.
        if (Raylib.IsKeyPressed(KeyboardKey.Y)) return true;
        for (int i = 0; i < Dispositivos.MaximoControles; i++)
            if (Raylib.IsGamepadAvailable(i) && Raylib.IsGamepadButtonPressed(i, GamepadButton.RightFaceUp)) return true;
        return false;
    }

    private static bool BotonX()
    {
        if (Raylib.IsKeyPressed(KeyboardKey.X)) return true;
        for (int i = 0; i < Dispositivos.MaximoControles; i++)
            if (Raylib.IsGamepadAvailable(i) && Raylib.IsGamepadButtonPressed(i, GamepadButton.RightFaceLeft)) return true;
        return false;
    }

    private static bool BotonLB()
    {
        if (Raylib.IsKeyPressed(KeyboardKey.F)) return true;
        for (int i = 0; i < Dispositivos.MaximoControles; i++)
            if (Raylib.IsGamepadAvailable(i) && Raylib.IsGamepadButtonPressed(i, GamepadButton.LeftTrigger1)) return true;
        return false;
    }

    private static bool BotonRB()
    {
        if (Raylib.IsKeyPressed(KeyboardKey.R)) return true;
        for (int i = 0; i < Dispositivos.MaximoControles; i++)
            if (Raylib.IsGamepadAvailable(i) && Raylib.IsGamepadButtonPressed(i, GamepadButton.RightTrigger1)) return true;
        return false;
    }

    private static void Ayudas(Rectangle zona)
    {
        // Nothing is drawn when glyphs are muted or hidden.
        if (Glifos.Mudos || Glifos.Escondidos) return;
        Dispositivos.TipoControl familia = Glifos.Familia;
        (string Boton, string Texto)[] items =
        {
            ("Y", "FAVORITO"), ("LB", "SOLO FAVORITOS"), ("RB", "ALEATORIO"), ("X", "BUSCAR"),
        };
        // Total width is measured first so the hint row can be centered; the trailing 18 px
        // spacing after the last item is removed.
        float ancho = 0;
        foreach ((string boton, string texto) in items)
            ancho += Glifos.Ancho(boton, familia) + 6f + Texto.Medir(texto, 12) + 18f;
        ancho -= 18;
        float x = zona.X + zona.Width / 2f - ancho / 2f;
        float y = zona.Y + zona.Height - 26f;
        foreach ((string boton, string texto) in items)
        {
            Glifos.Dibujar(x, y, boton, familia);
            x += Glifos.Ancho(boton, familia) + 6f;
            Texto.Dibujar(texto, (int)x, (int)y + 7, 12, Paleta.ConAlfa(Paleta.TextoTenue, .85f));
            x += Texto.Medir(texto, 12) + 18;
        }
    }
}
