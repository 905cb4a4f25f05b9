/*
 * Three online screens are drawn once per frame: matchmaking search, the room list and the
 * room-creation form, each switching screens through Ir(Zona...). They share one lazily built
 * Libreta, created from juego.UrlLibreta and reused by the queue, the list and dequeueing. Server
 * calls run on Task.Run and only write fields such as _colaEstado, _colaFallo and _salasReales,
 * which later frames read. Busy flags (_colaPidiendo, _pidiendoSalas) and timers keep requests
 * from overlapping. When Maqueta.Demo is on, the network is skipped and made-up rooms and fill-up
 * progress are shown instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Raylib_cs;

namespace Stab;

public sealed partial class PantallaOnline
{
    // Buscar partida: se anota en la cola del servidor y pregunta cada segundo; cuando le toca una sala, entra en ella.
    // Con B cancela y vuelve atras.
    private void Buscar()
    {
        // If CartelDemo.Deja() is false, nothing is reset and the screen stays where it was.
        if (!CartelDemo.Deja()) return;
        // _colaEvitar is sent as the last argument of every Encolar poll, so a new search starts
        // it empty.
        _colaEvitar = "";
        _relojBusqueda = 0;
        _colaEstado = null;
        _colaReloj = 9.0f; // tiempo de sobra para que la primera vuelta ya haya ido a preguntar
        _colaPidiendo = false;
        _colaFallo = false;
        Ir(Zona.Buscando);
    }
    // Id de este jugador como lo conoce el servidor: con cuenta es el Id de la cuenta, sin ella el de esta copia. Lo usan la cola y las salas de amigos.
    private static string ColaId() => CuentaLocal.SesionAbierta ? CuentaLocal.Id : Licencia.Maquina;
    /// <summary>
    /// Takes the player out of the server queue without blocking the frame. The Libreta is copied
    /// to a local so the background lambda keeps using the instance that existed when it started.
    /// </summary>
    private void SalirDeCola(Juego juego)
    {
        _libretaSalas ??= new Libreta(juego.UrlLibreta);
        Libreta lib = _libretaSalas;
        string quien = ColaId();
        _ = Task.Run(() => lib.Desencolar(quien));   // no hace falta esperar la respuesta, el servidor lo limpia solo igual
    }
    /// <summary>
    /// Runs every frame while searching. It advances the search clock and draws the player slots
    /// and counters. In live mode it polls the queue once per second and jumps into the room as
    /// soon as the server assigns one. In demo mode it fakes players arriving.
    /// </summary>
    private void VistaBuscando(Juego juego, float dt)
    {
        _relojBusqueda += dt;
        Maqueta.ModoOnline dato = Maqueta.Modos[_modoElegido];
        // The top-bar back action leaves the queue before returning to Modos, matching the cancel
        // button below.
        BarraSuperior(juego, Idioma.T("BUSCANDO") + " - " + Idioma.T(dato.Nombre), () => { SalirDeCola(juego); Ir(Zona.Modos); });
        Rectangle a = Contenido;
        int cupo = Maqueta.Cupos[_modoElegido];
        int adentro;
        // Live mode shows 1 slot until the first reply arrives. Once a room is assigned, all
        // e.Cupo slots are filled. Otherwise e.Cuantos is used, floored at 1. Demo mode adds one
        // slot every 3.2 s, so at 7 s that is 1 + 2 = 3, capped at cupo.
        if (!Maqueta.Demo) adentro = _colaEstado is { } e ? (e.Sala.Length > 0 ? e.Cupo : Math.Max(1, e.Cuantos)) : 1;
        else adentro = Math.Min(cupo, 1 + (int)(_relojBusqueda / 3.2f));

        Texto.Dibujar("BUSCANDO PARTIDA", (int)a.X, (int)a.Y + 12, 44, Paleta.Texto);
        Texto.Dibujar(Idioma.T(dato.Nombre) + " - " + cupo + " " + Idioma.T("JUGADORES"), (int)a.X, (int)a.Y + 70, 16, Paleta.TextoTenue);

        // Slot 0 is always this player in their own colour. Other filled slots take
        // Paleta.Personaje((i*3)+1), so slot 2 uses 7. Empty slots are drawn hatched.
        for (int i = 0; i < cupo; i++)
        {
            Rectangle r = new(a.X + i * 74, a.Y + 112, 60, 60);
            if (i < adentro)
            {
                Color tono = i == 0 ? Paleta.Personaje(juego.Color).Tono : Paleta.Personaje((i * 3) + 1).Tono;
                Raylib.DrawRectangleRec(r, Paleta.ConAlfa(tono, 0.85f));
                Raylib.DrawRectangleLinesEx(r, 2, tono);
                if (i == 0) Texto.Dibujar("TU", (int)r.X + 20, (int)r.Y + 24, 12, Paleta.Fondo);
            }
            else Rayada(r, Paleta.TextoTenue);
        }

        Texto.Dibujar(adentro + " " + Idioma.T("DE") + " " + cupo + " " + Idioma.T("LISTOS"), (int)a.X, (int)a.Y + 186, 20, Paleta.Texto);
        // Elapsed time is shown as minutes:seconds, so 75.4 s becomes "1:15".
        TimeSpan reloj = TimeSpan.FromSeconds(_relojBusqueda);
        Texto.Dibujar($"{(int)reloj.TotalMinutes}:{reloj.Seconds:00}", (int)a.X, (int)a.Y + 228, 44, Paleta.Texto);
        Texto.Dibujar("ESPERANDO", (int)a.X + 128, (int)a.Y + 248, 12, Paleta.TextoTenue);
        // In live mode the count excludes this player and never goes below 0. Before any reply,
        // Cuantos defaults to 1, so the counter reads 0.
        Texto.Dibujar(Maqueta.Demo ? "" + (47) : $"{Math.Max(0, (_colaEstado?.Cuantos ?? 1) - 1)}", (int)a.X + 300, (int)a.Y + 228, 44, Paleta.Texto);
        Texto.Dibujar("MAS EN COLA ESTE MODO", (int)a.X + 300, (int)a.Y + 276, 12, Paleta.TextoTenue);
        Texto.Dibujar(Maqueta.Demo ? "~0:25" : "--:--", (int)a.X + 490, (int)a.Y + 228, 44, Paleta.Texto);
        Texto.Dibujar("ESPERA HABITUAL", (int)a.X + 490, (int)a.Y + 276, 12, Paleta.TextoTenue);

        if (!Maqueta.Demo)
        {
            // The poll timer grows every frame, but it is reset only when a request is sent. So
            // the one-second gap is measured from each send, and nothing is sent while a reply is
            // still pending.
            _colaReloj += dt;
            if (!_colaPidiendo && _colaReloj >= 1.0f)
            {
                _colaPidiendo = true;
                _colaReloj = 0;
                _libretaSalas ??= new Libreta(juego.UrlLibreta);
                Libreta lib = _libretaSalas;
                // Aca se le da una sala y se le espera en ella hasta que el cupo se completa.
                string quien = ColaId();
                // Mode, cupo and the avoid value are copied before the task starts, so later
                // frames cannot change what this request sends. A mode index outside Maqueta.Cupos
                // falls back to a cupo of 2.
                int modo = _modoElegido;
                int cupoModo = modo >= 0 && modo < Maqueta.Cupos.Length ? Maqueta.Cupos[modo] : 2;
                string menos = _colaEvitar;
                _ = Task.Run(async () =>
                {
                    // A null reply only sets _colaFallo and keeps the last _colaEstado.
                    // _colaPidiendo is cleared either way, so the next second tries again.
                    Libreta.EstadoCola? resp = await lib.Encolar(quien, modo, cupoModo, menos);
                    if (resp is { } r) { _colaEstado = r; _colaFallo = false; }
                    else _colaFallo = true;
                    _colaPidiendo = false;
                });
            }
            // A non-empty Sala means the server placed this player. The player leaves the queue
            // and joins that code, and the return skips the rest of this frame's drawing.
            if (_colaEstado is { } res && res.Sala is { Length: > 0 } clave)
            {
                // Ya tiene sala: se sale de la cola y cae en ella como si la hubiera elegido tipeando el codigo.
                _origenEspera = "modos";
                SalirDeCola(juego);
                juego.UnirseCreando(clave);
                return;
            }
            Rectangle err = new(a.X, a.Y + 304, a.Width, 40);
            // When the last request failed, Libreta.Problema is shown if it has text, and a
            // generic connection message otherwise.
            if (_colaFallo) { Rayada(err, Paleta.Peligro); Texto.Dibujar(_libretaSalas?.Problema is { Length: > 0 } pb ? pb : "No pude llegar al servidor. Revisa tu internet.", (int)err.X + 12, (int)err.Y + 13, 13, Paleta.Peligro); }
            else Texto.Dibujar(Idioma.T("Esperando el cupo completo: la partida arranca con") + " " + cupo + " " + Idioma.T("jugadores."), (int)err.X + 12, (int)err.Y + 13, 14, Paleta.TextoTenue);
        }
        else if (adentro >= cupo) { ArmarMesa(_modoElegido, false, false); Ir(Zona.Espera); return; }

        // Pressing right moves focus to the player card, unless a field is being edited or the
        // card already has focus.
        if (!_editando && !_focoFicha && _nav.Horizontal() > 0) { _focoFicha = true; _fichaSeccion = 0; _fichaGrilla = false; }
        _enAccion = true;
        NavegarBotones(2);
        int sel = BarraAccion(new("CANCELAR BUSQUEDA", "B", false, Peligro: true), new("MIRAR SALAS", "X"));
        // Both exits, cancel or Back and watching rooms, call SalirDeCola first, so no way out of
        // this screen leaves the queue entry behind.
        if (sel == 0 || _nav.Volver()) { SalirDeCola(juego); Ir(Zona.Modos); return; }
        if (sel == 1) { SalirDeCola(juego); Ir(Zona.Salas); return; }
        Hints("ESC o B: cancelar la busqueda");
        TarjetaMia(juego);
    }

    // Salas: lista con codigo, modo, integrantes y ping, mas filtros y busqueda. Las salas de verdad se piden a la libreta
    // cada dos segundos o al cambiar la busqueda; en modo demo ve unas de mentira para que la pantalla tenga como llenarse.
    private void RefrescarSalas(Juego juego, string termino)
    {
        // Called every frame from VistaSalas, but it sends a request only when none is pending and
        // either the search term changed or 2 s have passed. _ultimaBusqueda is updated on send,
        // so one edit triggers at most one immediate request. An empty term asks for the full
        // list; any other term searches.
        _libretaSalas ??= new Libreta(juego.UrlLibreta);
        _relojSalas += Raylib.GetFrameTime();
        bool escribio = termino != _ultimaBusqueda;
        if (_pidiendoSalas || (!escribio && _relojSalas < 2.0f)) return;
        _relojSalas = 0; _ultimaBusqueda = termino; _pidiendoSalas = true;
        Libreta lib = _libretaSalas;                     // copia local: el click podria cerrar la pantalla mientras responde
        _ = Task.Run(async () =>
        {
            // An exception leaves _salasReales as it was, and finally always clears the busy flag
            // so the next interval can ask again.
            try { _salasReales = termino.Length > 0 ? await lib.Buscar(termino) : await lib.Lista(); }
            catch { /* sin datos nuevos la pantalla deja el ultimo que tuviera */ }
            finally { _pidiendoSalas = false; }
        });
    }
    /// <summary>
    /// Draws the room list each frame: a mode filter carousel, a search field, scrollable rows and
    /// an action bar whose buttons depend on whether any room is shown.
    /// </summary>
    private void VistaSalas(Juego juego)
    {
        BarraSuperior(juego, "SALAS", () => Ir(Zona.Modos), conLogo: true);
        // While the modal keyboard or a text field is active, Back is not used to leave the
        // screen.
        bool dialogo = TecladoModal.Activo || _editando;
        if (!_editando && _nav.Horizontal() > 0) { _focoFicha = true; _fichaSeccion = 0; _fichaGrilla = false; }
        Rectangle a = Contenido;
        string[] pastillas = ["TODOS", "CLASICO", "SUPERV.", "2V2", "3V3", "FUTBOL", "RONDAS"];
        _filtroSalas = Carrusel(new(a.X, a.Y, a.Width, 42), pastillas, 1, _filtroSalas, ref _carruselSalas, juego.Tiempo, !_editando);

        Rectangle buscador = new(a.X, a.Y + 48, a.Width, 36);
        // The LT shortcut focuses the search field and starts editing it, the same as clicking it.
        if (!_editando && !_focoBuscarSala && AtajoBuscarSala()) { _focoBuscarSala = true; _editando = true; _editandoNombre = false; }
        _buscarSala = CampoEditable(buscador, _buscarSala, _focoBuscarSala, false, "buscar por nombre o codigo", out bool tocoBuscar, out bool soltoBuscar);
        // LT a la derecha, sin tapar el texto: asi se ve que ese gatillo sirve para buscar.
        if (Glifos.AnchoAtajo("LT") > 0 && (!_focoBuscarSala || !_editando)) Glifos.Atajo(buscador.X + buscador.Width - Glifos.AnchoAtajo("LT") - 10, buscador.Y + 5, "LT");
        if (tocoBuscar) { _focoBuscarSala = true; _editando = true; _editandoNombre = false; }
        if (soltoBuscar) { _focoBuscarSala = false; _editando = false; }
        // The trimmed term feeds both the demo filter and RefrescarSalas, so extra spaces alone do
        // not count as a new search.
        string termino = _buscarSala.Trim();
        // En demo la lista es de mentira: armada aca para que los filtros y la busqueda se vean andar. En vivo la trae la
        // libreta y aca solo se filtra por modo.
        List<(string Codigo, string Nombre, int Modo, int Adentro, int Cupo, bool Privada, int Ping)> salas = [];
        if (Maqueta.Demo)
        {
            // Demo rows get an empty Codigo, so Entrar always sends them down the private/no-code
            // path.
            foreach (Maqueta.Sala s in SalasVisibles())
                if (termino == "" || s.Nombre.Contains(termino, StringComparison.OrdinalIgnoreCase))
                    salas.Add(("", s.Nombre, s.Modo, s.Adentro, Maqueta.Cupos[s.Modo], s.Privada, s.Ping));
        }
        else
        {
            RefrescarSalas(juego, termino);
            // Rooms with no players are skipped. An empty name becomes "SALA PRIVADA" for private
            // rooms or the room code otherwise. Ping is always 0 for live rows.
            foreach (Libreta.SalaListada s in _salasReales!)
                if (s.Jugadores > 0)
                    salas.Add((s.Codigo, s.Nombre == "" ? (s.Privada ? "SALA PRIVADA" : s.Codigo) : s.Nombre, s.Modo, s.Jugadores, s.Cupo, s.Privada, 0));
        }
        // With the list empty, Navegar still gets 1 row. The selected row is pulled back to the
        // last entry when filtering shrinks the list.
        salas = [.. salas.Where(s => _filtroSalas == 0 || s.Modo == _filtroSalas - 1)];
        Navegar(Math.Max(salas.Count, 1));
        if (_fila >= salas.Count) _fila = Math.Max(0, salas.Count - 1);

        float y = a.Y + 106;
        Texto.Dibujar("#", (int)a.X + 8, (int)y, 12, Paleta.TextoTenue);
        Texto.Dibujar("SALA", (int)a.X + 44, (int)y, 12, Paleta.TextoTenue);
        Texto.Dibujar("MODO", (int)a.X + 300, (int)y, 12, Paleta.TextoTenue);
        Texto.Dibujar("JUGADORES", (int)a.X + 452, (int)y, 12, Paleta.TextoTenue);
        Texto.Dibujar("TIPO", (int)a.X + 560, (int)y, 12, Paleta.TextoTenue);
        Texto.Dibujar("PING", (int)(a.X + a.Width) - 44, (int)y, 12, Paleta.TextoTenue);
        y += 22;

        // Rows are 40 px tall and at least 3 are always laid out; for example, 300 px of free
        // height fits 7 rows.
        int visibles = Math.Max(3, (int)((a.Y + a.Height - 24 - y) / 40));
        var rueda = (int)Raylib.GetMouseWheelMove();
        if (rueda != 0 && Raylib.CheckCollisionPointRec(Ui.Mouse, a))
        {
            // A positive wheel value scrolls toward the top. The selection is then clamped into
            // the visible window so it never sits off-screen.
            _scrollSalas = Math.Clamp(_scrollSalas - rueda, 0, Math.Max(0, salas.Count - visibles));
            _fila = Math.Clamp(_fila, _scrollSalas, _scrollSalas + visibles - 1);
        }
        // Con el foco en la lista, el scroll sigue a la fila elegida.
        if (!_enAccion)
        {
            // With focus on the list, the window moves just enough to keep _fila visible. The
            // clamp after it corrects a window left past the end when the list shrinks.
            if (_fila < _scrollSalas) _scrollSalas = _fila;
            if (_fila >= _scrollSalas + visibles) _scrollSalas = _fila - visibles + 1;
        }
        _scrollSalas = Math.Clamp(_scrollSalas, 0, Math.Max(0, salas.Count - visibles));

        for (int idx = _scrollSalas; idx < Math.Min(salas.Count, _scrollSalas + visibles); idx++)
        {
            (string Codigo, string Nombre, int Modo, int Adentro, int Cupo, bool Privada, int Ping) s = salas[idx];
            Rectangle row = new(a.X, y, a.Width, 36);
            bool sel = !_enAccion && _fila == idx;
            bool llena = s.Adentro >= s.Cupo;
            bool sobre = Raylib.CheckCollisionPointRec(Ui.Mouse, row);
            // Moving the mouse over a row selects it and takes focus away from the action bar; a
            // still cursor changes nothing.
            if (sobre && Ui.MouseSeMovio) { _fila = idx; _enAccion = false; }

            Raylib.DrawRectangleRec(row, Paleta.ConAlfa(Raylib_cs.Color.White, sel ? 0.06f : (idx % 2 == 0 ? 0.02f : 0)));
            if (sel) Raylib.DrawRectangleLinesEx(row, 2, _enAccion ? Raylib_cs.Color.White : Paleta.Acento);
            Color tono = llena ? Paleta.ConAlfa(Paleta.TextoTenue, 0.55f) : Paleta.Texto;
            Texto.Dibujar($"{idx + 1:00}", (int)a.X + 8, (int)y + 10, 16, Paleta.TextoTenue);
            Texto.Dibujar(Cortado(s.Nombre, 20, 248), (int)a.X + 44, (int)y + 8, 20, sel ? Paleta.Acento : tono);
            Texto.Dibujar(NombresModo[s.Modo], (int)a.X + 300, (int)y + 12, 12, Paleta.TextoTenue);
            Texto.Dibujar($"{s.Adentro} / {s.Cupo}", (int)a.X + 452, (int)y + 10, 16, tono);
            Texto.Dibujar(s.Privada ? "PRIVADA" : "PUBLICA", (int)a.X + 560, (int)y + 12, 12, s.Privada ? Paleta.Peligro : Paleta.TextoTenue);
            IconoPing(a.X + a.Width - 34, y + 26, s.Ping);
            // Ping above 150 is drawn in the danger colour, 81 to 150 dimmed, and 80 or below in
            // Bien.
            Color tonoPing = s.Ping > 150 ? Paleta.Peligro : s.Ping > 80 ? Paleta.TextoTenue : Bien;
            int anchoPing = Texto.Medir($"{s.Ping}", 16);
            Texto.Dibujar($"{s.Ping}", (int)(a.X + a.Width) - anchoPing - 42, (int)y + 10, 16, tonoPing);

            // Clicking a room that is not full enters it at once. The return stops drawing the
            // remaining rows this frame.
            if (sobre && Raylib.IsMouseButtonPressed(MouseButton.Left) && !llena) { Entrar(juego, s); return; }
            y += 40;
        }
        if (salas.Count > visibles)
        {
            // The scrollbar thumb is proportional, with a minimum of 24 px. With 7 visible rows of
            // 14, alto is 280 and marca is 140. The thumb then moves 140 px over the 7 scroll
            // steps, starting at a.Y + 128, where the rows begin.
            float alto = visibles * 40, marca = MathF.Max(24, alto * visibles / salas.Count);
            float arriba = a.Y + 128 + (alto - marca) * _scrollSalas / (salas.Count - visibles);
            Raylib.DrawRectangle((int)(a.X + a.Width - 4), (int)arriba, 4, (int)marca, Paleta.ConAlfa(Paleta.TextoTenue, 0.5f));
        }

        if (salas.Count == 0)
        {
            bool hayBusqueda = termino.Length > 0;
            Rectangle vacio = new(a.X, y + 8, a.Width, a.Height - (y - a.Y) - 40);
            // The empty-state box is drawn only if more than 60 px remain below the header.
            if (vacio.Height > 60)
            {
                Rayada(vacio, Paleta.TextoTenue);
                Ui.TextoEn(hayBusqueda ? "NO ENCONTRE ESA SALA" : "NO HAY SALAS ABIERTAS", a.X + a.Width / 2, (int)(vacio.Y + vacio.Height / 2) - 26, 20, Paleta.Texto);
                Ui.TextoEn(hayBusqueda ? "Prueba con el nombre exacto o el codigo, o crea la tuya." : "Crea una sala, o pide el codigo a un amigo y buscalo aqui.", a.X + a.Width / 2, (int)(vacio.Y + vacio.Height / 2) + 6, 12, Paleta.TextoTenue);
            }
        }
        else
        {
            int hasta = Math.Min(salas.Count, _scrollSalas + visibles);
            // The footer shows the visible range; scrolled to 7 with 14 rooms and 7 visible, it
            // reads "08-14 DE 14 SALAS".
            string rango = (_scrollSalas + 1).ToString("00") + "-" + hasta.ToString("00") + " " + Idioma.T("DE") + " " + salas.Count + " " + Idioma.T("SALAS") + (Maqueta.Demo ? "   -   " + Maqueta.Miles(Maqueta.EnLinea) + " " + Idioma.T("EN LINEA") : "");
            Texto.Dibujar(rango, (int)a.X, (int)(a.Y + a.Height) - 16, 12, Paleta.ConAlfa(Paleta.TextoTenue, 0.7f));
        }

        // Index 0 is the primary A button in both layouts, but the other indices mean different
        // actions. That is why the handling below branches on salas.Count again.
        BotonAccion[] acciones = salas.Count == 0
            ? [new("CREAR SALA", "A", Principal: true), new("VOLVER", "B")]
            : [new(Idioma.Entrar, "A", Principal: true), new("CREAR SALA", "X"), new("ACTUALIZAR", "Y")];
        int sel2 = BarraAccion(acciones);
        // Confirm while the list has focus acts like button 0: enter the selected room, or create
        // one when the list is empty.
        if (!_enAccion && _nav.Confirmar()) sel2 = 0;
        if (salas.Count == 0)
        {
            if (sel2 == 0) { Ir(Zona.Crear); return; }
            if (sel2 == 1 || (!dialogo && _nav.Volver())) { Ir(Zona.Modos); return; }
        }
        else
        {
            if (sel2 == 0)
            {
                (string Codigo, string Nombre, int Modo, int Adentro, int Cupo, bool Privada, int Ping) s = salas[Math.Min(_fila, salas.Count - 1)];
                if (s.Adentro >= s.Cupo) Avisar("esa sala esta llena"); else { Entrar(juego, s); return; }
            }
            if (sel2 == 1) { Ir(Zona.Crear); return; }
            // Pushing the timer past 2 s makes the next RefrescarSalas call request the list
            // straight away.
            if (sel2 == 2) { _relojSalas = 99; Avisar("actualizando la lista..."); }
            if (!dialogo && _nav.Volver()) { Ir(Zona.Modos); return; }
        }
        Hints("flechas: sala  -  LB/RB: filtro  -  A: entrar");
        TarjetaMia(juego);
    }
    /// <summary>
    /// Chooses how to join a picked room. Private rooms, or rooms without a code, go through the
    /// join-by-code screen in live mode, or a fake wait in demo mode. Public rooms with a code are
    /// joined directly.
    /// </summary>
    private void Entrar(Juego juego, (string Codigo, string Nombre, int Modo, int Adentro, int Cupo, bool Privada, int Ping) s)
    {
        if (!CartelDemo.Deja()) return;
        // Sala privada o sin codigo: se entra por la pantalla de unirse con codigo; en demo se arma la espera de mentira.
        if (s.Privada || string.IsNullOrEmpty(s.Codigo))
        {
            if (!Maqueta.Demo) juego.IniciarModo(Modo.Unirse);
            else { ArmarMesa(s.Modo, true, false, s.Adentro); Ir(Zona.Espera); }
            return;
        }
        // The origin is set before joining, marking this wait as reached from the list.
        _origenEspera = "salas"; juego.Unirse(s.Codigo);
    }

    /// <summary>
    /// Draws the creation form. Rows are counted by _fila: 1 is the name, 2 the arena and 3
    /// public/private. While the map modal is open, it replaces the whole form for that frame.
    /// </summary>
    private void VistaCrear(Juego juego)
    {
        BarraSuperior(juego, "CREAR SALA", () => Ir(Zona.Salas), conLogo: true);
        if (_modalMapas) { ModalMapas(juego); return; }
        Rectangle a = Contenido;
        Navegar(4, conBotones: true);
        NavegarBotones(2);

        // El modo se elige con una pastilla en carrusel (izquierda/derecha), no como lista: son seis y se ven enteros de un golpe, con el
        // nombre grande del modo elegido y su descripcion al lado.
        string[] descripciones = ["1v1 a 3 vidas, el duelo de siempre", "4 jugadores, 3 vidas, gana el ultimo vivo", "4 jugadores, 2 minutos, el equipo que mas apuñala gana",
                                 "6 jugadores, 2 minutos, el equipo que mas apuñala gana", "3 contra 3, a 3 goles o el que gana a los 5 minutos", "4 jugadores, mueres de un toque, rondas contra reloj, gana el de mas puntos"];
        string[] carrusel = ["CLASICO", "SUPERV.", "2V2", "3V3", "FUTBOL", "RONDAS"];
        float y0 = a.Y + 4;
        Texto.Dibujar("MODO", (int)a.X, (int)y0, 12, Paleta.TextoTenue);
        // _crearModo indexes descripciones, TonoModo, NombresModo and the ModoDeJuego cast alike,
        // so the six entries in each must stay in the same order.
        _crearModo = Carrusel(new(a.X, y0 + 16, a.Width, 42), carrusel, 0, _crearModo, ref _carruselCrear, juego.Tiempo, !_editando);
        y0 += 70;
        // Sello del modo elegido: cuadradito con su color, nombre en grande y descripcion al lado.
        Color tonoModo = TonoModo[_crearModo];
        Rectangle selloModo = new(a.X, y0, a.Width, 34);
        Raylib.DrawRectangleRec(selloModo, Paleta.ConAlfa(tonoModo, 0.06f));
        Raylib.DrawRectangle((int)selloModo.X, (int)selloModo.Y, 4, (int)selloModo.Height, tonoModo);
        IconoModo(new(selloModo.X + 14, selloModo.Y + 7, 20, 20), _crearModo, tonoModo);
        Texto.Dibujar(NombresModo[_crearModo], (int)selloModo.X + 44, (int)selloModo.Y + 9, 16, Paleta.Texto);
        int ancho = Texto.Medir(NombresModo[_crearModo], 16);
        Texto.Dibujar(descripciones[_crearModo], (int)selloModo.X + 44 + ancho + 16, (int)selloModo.Y + 12, 13, Paleta.TextoTenue);
        y0 += 44;

        Texto.Dibujar("NOMBRE DE LA SALA", (int)a.X, (int)y0, 12, Paleta.TextoTenue);
        Rectangle campo = new(a.X, y0 + 14, a.Width, 38);
        // When the name is left empty, the placeholder shows Idioma.SalaDe with the player's name.
        _crearNombre = CampoEditable(campo, _crearNombre, !_enAccion && _fila == 1, false, Idioma.SalaDe(juego.Nombre), out bool tocoCampo, out bool soltoCampo);
        if (tocoCampo) { _fila = 1; _enAccion = false; _editando = true; _editandoNombre = false; }
        if (soltoCampo) _editando = false;
        y0 += 14;

        y0 += 48;
        bool filaArena = !_enAccion && _fila == 2;
        Texto.Dibujar("ARENA", (int)a.X, (int)y0, 12, Paleta.TextoTenue);
        // FUTBOL se juega solo en canchas y el resto en los mapas comunes: si la arena elegida no es del tipo, vuelve a ALEATORIO.
        bool futbol = (ModoDeJuego)(byte)_crearModo == ModoDeJuego.Futbol;
        // Football uses only the designs from Mapa.Cuantos to the end of Mapa.Disenos; every other
        // mode uses designs 0 to Cuantos-1.
        int desdeUsual = futbol ? Mapa.Cuantos : 0;
        int hastaUsual = futbol ? Mapa.Disenos.Length : Mapa.Cuantos;
        // If switching modes leaves a chosen arena of the wrong kind, the choice reverts to -1
        // (random).
        if (_crearArena >= 0 && Mapa.EsCancha(_crearArena) != futbol) _crearArena = -1;
        Texto.Dibujar(_crearArena < 0 ? "ALEATORIO" : Mapa.Disenos[_crearArena].Nombre, (int)a.X + 60, (int)y0, 12, filaArena ? Paleta.Acento : Paleta.Texto);
        // Hasta siete pastillas: ALEATORIO, despues los mapas favoritos y luego el resto; al final va VER TODAS.
        List<int> pastillasArena = [-1];
        for (int i = desdeUsual; i < hastaUsual; i++) if (PerfilLocal.EsMapaFavorito(Mapa.Disenos[i].Nombre)) pastillasArena.Add(i);
        for (int i = desdeUsual; i < hastaUsual; i++) if (!pastillasArena.Contains(i)) pastillasArena.Add(i);
        if (pastillasArena.Count > 7) pastillasArena.RemoveRange(7, pastillasArena.Count - 7);
        // Favourites come first, then the remaining maps, cut to 7 pills. If the current choice is
        // not among them, for example a map picked in the modal, it takes the last pill so it
        // stays visible and selectable.
        if (!pastillasArena.Contains(_crearArena)) pastillasArena[^1] = _crearArena;
        // One extra pill is added for VER TODAS; the width splits the row evenly with 8 px gaps
        // between pills.
        int total = pastillasArena.Count + 1;
        float ancho2 = (a.Width - (total - 1) * 8) / total;
        for (int i = 0; i < total; i++)
        {
            Rectangle pastilla = new(a.X + i * (ancho2 + 8), y0 + 16, ancho2, 58);
            bool encima = Raylib.CheckCollisionPointRec(Ui.Mouse, pastilla);
            if (i == total - 1)
            {
                Raylib.DrawRectangleRec(pastilla, Paleta.ConAlfa(Paleta.Acento, encima ? 0.14f : 0.06f));
                Raylib.DrawRectangleLinesEx(pastilla, encima ? 2 : 1, encima ? Paleta.Acento : Paleta.Pared);
                int t1 = Texto.Medir("VER", 14), t2 = Texto.Medir("TODAS", 14);
                Texto.Dibujar("VER", (int)(pastilla.X + pastilla.Width / 2 - t1 / 2f), (int)pastilla.Y + 14, 14, encima ? Paleta.Acento : Paleta.Texto);
                Texto.Dibujar("TODAS", (int)(pastilla.X + pastilla.Width / 2 - t2 / 2f), (int)pastilla.Y + 31, 14, encima ? Paleta.Acento : Paleta.Texto);
                // Opening the modal resets the selector and limits it to courts only in football
                // mode. The return hands the next frames to ModalMapas.
                if (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)) { _selectorCrear.Reiniciar(); _selectorCrear.SoloCanchas = futbol; _modalMapas = true; Sonidos.Reproducir("elegir"); return; }
                continue;
            }
            int m = pastillasArena[i];
            bool elegida = m == _crearArena;
            Raylib.DrawRectangleRec(pastilla, Paleta.ConAlfa(Paleta.Fondo, 0.9f));
            if (m < 0) { Rayada(pastilla, Paleta.TextoTenue); int at = Texto.Medir("?", 24); Texto.Dibujar("?", (int)(pastilla.X + pastilla.Width / 2 - at / 2f), (int)(pastilla.Y + pastilla.Height / 2 - 12), 24, elegida ? Paleta.Acento : Paleta.TextoTenue); }
            else { PantallaMapa.Miniatura(new(pastilla.X + 4, pastilla.Y + 3, pastilla.Width - 8, pastilla.Height - 6), PantallaMapa.Armada(m)); if (PerfilLocal.EsMapaFavorito(Mapa.Disenos[m].Nombre)) SelectorMapas.Estrella(pastilla.X + pastilla.Width - 11, pastilla.Y + 11, 6, Paleta.Acento, true); }
            // Pills that are neither chosen nor hovered are darkened.
            if (!elegida && !encima) Raylib.DrawRectangleRec(pastilla, Paleta.ConAlfa(Raylib_cs.Color.Black, 0.35f));
            Raylib.DrawRectangleLinesEx(pastilla, elegida ? 2 : 1, elegida ? (filaArena ? Paleta.Acento : Raylib_cs.Color.White) : Paleta.ConAlfa(Paleta.Pared, encima ? 1 : 0.6f));
            if (encima && Raylib.IsMouseButtonPressed(MouseButton.Left) && !elegida) { _crearArena = m; Sonidos.Reproducir("mover"); }
        }
        if (filaArena && !_editando)
        {
            int ladoMapa = _nav.Horizontal();
            if (ladoMapa != 0)
            {
                // Moving right past the last arena pill opens the full map selector; moving left
                // stops at ALEATORIO.
                int destino = Math.Max(0, pastillasArena.IndexOf(_crearArena)) + ladoMapa;
                if (destino >= pastillasArena.Count) { _selectorCrear.Reiniciar(); _selectorCrear.SoloCanchas = futbol; _modalMapas = true; Sonidos.Reproducir("elegir"); return; }
                _crearArena = pastillasArena[Math.Clamp(destino, 0, pastillasArena.Count - 1)];
            }
        }
        y0 += 96;

        bool filaTipo = !_enAccion && _fila == 3;
        float anchoB = (a.Width - 12) / 2;
        Rectangle pub = new(a.X, y0, anchoB, 58), prv = new(a.X + anchoB + 12, y0, anchoB, 58);
        DibujarTipo(pub, "PUBLICA", "abierta a todos, suma ranking", !_crearPrivada, filaTipo, Bien);
        DibujarTipo(prv, "PRIVADA", "sin ranking", _crearPrivada, filaTipo, Paleta.Peligro);
        // Any left or right press on this row flips between public and private; a click only
        // toggles when it lands on the side not already chosen.
        if (filaTipo && !_editando && _nav.Horizontal() != 0) CambiarTipo();
        if (Raylib.CheckCollisionPointRec(Ui.Mouse, pub) && Raylib.IsMouseButtonPressed(MouseButton.Left) && _crearPrivada) CambiarTipo();
        if (Raylib.CheckCollisionPointRec(Ui.Mouse, prv) && Raylib.IsMouseButtonPressed(MouseButton.Left) && !_crearPrivada) CambiarTipo();

        int sel = BarraAccion(new("CREAR Y ENTRAR", "A", Principal: true), new("VOLVER", "B"));
        // Confirm creates the room only from the arena and type rows, so it does not fire from the
        // mode or name rows.
        if (!_enAccion && !_editando && _fila > 1 && _nav.Confirmar()) sel = 0;
        if (sel == 0) { CrearLaSala(juego); return; }
        // Back returns to the room list only while no text field is being edited.
        if (sel == 1 || (!_editando && _nav.Volver())) { Ir(Zona.Salas); return; }
        Hints(_editando ? "ENTER o ESC terminan" : "flechas: campo y opcion  -  A: crear");
        Ficha(juego, "ANFITRION");
    }
}
