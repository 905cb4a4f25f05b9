/*
 * Draws the weekly ranking screen and handles its input. A tab carousel picks a board. Its rows
 * come either from demo data or from the cached server table, can be re-sorted by a chosen column,
 * and are drawn as a scrolling list with the player's own line pinned at the foot. VistaRanking
 * owns the list, paging and action bar, and passes the board's first row to TarjetaPuntero for the
 * side card. Fields such as _tablaRanking, _ordenRanking, _scrollRanking, _filaRanking and
 * _crecerFila carry state from one call to the next. While the points modal is open it replaces
 * the list entirely.
 */
namespace Stab;

using System.Linq;
using System.Numerics;
using Raylib_cs;

/// <summary>
/// RANKING. Una lista por modo y la cuenta propia al pie.
/// </summary>
public sealed partial class PantallaOnline
{
    /// <summary>
    /// Draws and processes the whole view in one pass. It returns early when the modal is open,
    /// when there are no rows, or when an action leaves the screen, so anything after such a return
    /// is skipped for that call.
    /// </summary>
    private void VistaRanking(Juego juego)
    {
        BarraSuperior(juego, "RANKING", () => Ir(Zona.Modos), Idioma.T("LA SEMANA CIERRA EN") + " " + Maqueta.CierreSemana(), false);

        // The top bar is still drawn, but the list and all of its input are skipped while the
        // modal is open.
        if (_modalPuntos)
        {
            ModalPuntos();
            return;
        }

        // When OrdenDePrueba is set and the dropdown is closed, this opens the sort dropdown with
        // the current order preselected, the same way the RT path further down does.
        if (OrdenDePrueba && _ordenAbierto < 0)
        {
            _ordenAbierto = _ordenRanking;
            _ordenSalto = true;
        }
        // Y SE LUCE LA LISTA QUE SE PIDIÓ.
        if (OrdenadoDePrueba >= 0) _ordenRanking = OrdenadoDePrueba;

        var caja = Contenido;

        // The previous tab is kept to detect a change. Switching boards resets the sort to default
        // and scrolls back to the top. The carousel only takes input while no text is being edited
        // and the sort dropdown is closed.
        var tabla = _tablaRanking;
        _tablaRanking = Carrusel(
            new Rectangle(caja.X, caja.Y, caja.Width, 42),
            ["GENERAL", "AMIGOS", "CLASICO", "SUPERV.", "2V2", "3V3", "FUTBOL", "RONDAS"],
            2, _tablaRanking, ref _carruselRanking, juego.Tiempo,
            !_editando && _ordenAbierto < 0);
        if (_tablaRanking != tabla)
        {
            _ordenRanking = 0;
            _scrollRanking = 0;
        }

        // desde is the global rank of the first row on this page; it offsets rank numbers and
        // medals. puestosTotal drives the page buttons.
        var desde = 0;
        var puestosTotal = 0;
        (string Nombre, string Combo, string Ganadas, string Partidas, int Pts, Aspecto Aspecto, bool ConAspecto, bool Amigo)[] filas;
        if (Maqueta.Demo)
        {
            // Tab 1 shows only friends in both branches. Demo wins scale weekly games by a
            // percentage that falls 2 per row with a floor of 40, e.g. 20 games gives 20*62/100 =
            // 12 on row 0 and 20*40/100 = 8 on row 15. A 7-letter name gives aspect (1, 3, 3). The
            // friend mark is hidden on the friends tab, where it would be redundant.
            var puntajes = _tablaRanking == 1 ? RankingVisible().Where(r => r.Amigo).ToArray() : RankingVisible();
            // Demo rows derive wins and looks from the weekly games and the name. Rank numbers
            // there start at 1 because desde stays 0.
            filas = [.. puntajes.Select((r, i) => (r.Nombre,
                    $"x{r.Combo}",
                    $"{r.PartidasSemana * Math.Max(40, 62 - i * 2) / 100}",
                    $"{r.PartidasSemana}",
                    r.Puntos,
                    new Aspecto(r.Nombre.Length % 6, r.Nombre.Length / 2 % 4, r.Nombre.Length % 4),
                    true,
                    r.Amigo && _tablaRanking != 1))];
            puestosTotal = filas.Length;
        }
        else
        {
            // Server rows are read from _tablaCache after RefrescarTabla. Tab 1 reads Amigos and
            // every other tab reads Top. A null cache yields no rows, and server rows never carry
            // the friend mark.
            RefrescarTabla();
            var ranking = _tablaRanking switch
            {
                1 => _tablaCache?.Amigos ?? [],
                _ => _tablaCache?.Top ?? [],
            };
            filas = [.. ranking.Select(r => (
                r.Nombre,
                $"x{r.Combo}",
                $"{r.Victorias}",
                $"{r.Partidas}",
                r.Puntos,
                new Aspecto(r.AspColor, r.AspSkin, r.AspSombrero),
                true,
                false))];
            desde = _tablaCache?.Desde ?? 0;
            // puestosTotal is never below the rows actually received, so the page count can't hide
            // shown rows.
            puestosTotal = Math.Max(_tablaCache?.Total ?? 0, filas.Length);
        }

        // Three empty cases: a waiting message while the first request is pending; a page past 0
        // that came back empty, which resets to page 0 and clears the cache key as the page
        // buttons do; otherwise the empty-board view. Returning here matters because filas[0] is
        // read at the end.
        if (filas.Length == 0)
        {
            if (!Maqueta.Demo && _tablaPidiendo && _tablaCache == null)
                Texto.Dibujar("BUSCANDO LA TABLA...", (int)caja.X, (int)caja.Y + 80, 18, Paleta.TextoTenue);
            else if (!Maqueta.Demo && _paginaRanking > 0)
            {
                _paginaRanking = 0;
                _tablaCacheClave = "";
            }
            else RankingVacio(juego, caja);
            return;
        }

        // Sort key for a row: order 1 uses the combo without its leading x ("x7" gives 7), 2 uses
        // wins, 3 uses games. Order 0, or text that doesn't parse, falls back to points.
        int ValorOrden(int indice)
        {
            var datos = filas[indice];
            var columna = _ordenRanking switch
            {
                1 => datos.Combo.TrimStart('x'),
                2 => datos.Ganadas,
                3 => datos.Partidas,
                _ => "",
            };
            return int.TryParse(columna, out var valor) ? valor : datos.Pts;
        }

        // orden maps display position to row index. With order 0 it stays the identity, keeping
        // the source order. The comparator sorts descending and breaks ties by index, so equal
        // values keep their original relative order even though Array.Sort is not stable.
        var orden = Enumerable.Range(0, filas.Length).ToArray();
        if (_ordenRanking > 0)
            Array.Sort(orden, (a, b) =>
            {
                int c = ValorOrden(b).CompareTo(ValorOrden(a));
                return c == 0 ? a.CompareTo(b) : c;
            });

        // The header drops 26 pixels when the "sorted by" label is shown above it.
        var y = caja.Y + (_ordenRanking > 0 ? 88 : 62);

        if (_ordenRanking > 0)
            Ui.TextoNeon(Idioma.T("ORDENADO POR") + " " + Idioma.T(OrdenesRanking[_ordenRanking]), caja.X + caja.Width / 2, (int)caja.Y + 56, 16, juego.Tiempo, true, 1.4f, null);

        Texto.Dibujar("PUESTO", (int)caja.X + 8, (int)y, 12, Paleta.TextoTenue);
        Texto.Dibujar("JUGADOR", (int)caja.X + 96, (int)y, 12, Paleta.TextoTenue);
        Texto.Dibujar("COMBO", (int)caja.X + 336, (int)y, 12, Paleta.TextoTenue);
        Texto.Dibujar("GANADAS", (int)caja.X + 420, (int)y, 12, Paleta.TextoTenue);
        Texto.Dibujar("PARTIDAS", (int)caja.X + 512, (int)y, 12, Paleta.TextoTenue);
        var anchoPts = Texto.Medir("PTS SEMANA", 12);
        Texto.Dibujar("PTS SEMANA", (int)(caja.X + caja.Width) - anchoPts - 8, (int)y, 12, Paleta.TextoTenue);
        y += 20;

        var alto = 36;
        // Rows that fit between the header and the footer (44 reserved plus one row's slack),
        // never fewer than 3. For example, caja.Y 100, height 500 and y 182 give
        // (600-44-182-36)/36 = 9 rows.
        var mostradas = Math.Max(3, (int)((caja.Y + caja.Height - 44 - y - 36) / alto));

        // LA RUEDA RECORRE LA TABLA EN LUGAR DE AVANZAR UN RENGLÓN POR CLIC.
        var rueda = (int)Raylib.GetMouseWheelMove();
        // The wheel only acts over the list area and moves by whole notches, clamped to the scroll
        // range. The selection is then pulled into the visible window so it doesn't point off
        // screen.
        if (rueda != 0 && Raylib.CheckCollisionPointRec(Ui.Mouse, new Rectangle(caja.X, y, caja.Width, mostradas * alto)))
        {
            _scrollRanking = Math.Clamp(_scrollRanking - rueda, 0, Math.Max(0, filas.Length - mostradas));
            _filaRanking = Math.Clamp(_filaRanking, _scrollRanking, _scrollRanking + mostradas - 1);
        }

        // Vertical navigation is blocked while editing text, while the dropdown is open, or while
        // the profile card has focus. It stops at the ends instead of wrapping.
        if (!_editando && _ordenAbierto < 0 && !_focoFicha)
        {
            var pedir = _nav.Vertical();
            if (pedir != 0)
            {
                _filaRanking = Math.Clamp(_filaRanking + pedir, 0, filas.Length - 1);
                Sonidos.Reproducir("mover");
            }
        }

        // Keeps the selection in bounds, then drags the scroll window to it. With 9 rows shown,
        // selection 12 and scroll 0, scroll becomes 4.
        _filaRanking = Math.Clamp(_filaRanking, 0, Math.Max(0, filas.Length - 1));
        if (_filaRanking < _scrollRanking) _scrollRanking = _filaRanking;
        if (_filaRanking >= _scrollRanking + mostradas) _scrollRanking = _filaRanking - mostradas + 1;
        _scrollRanking = Math.Clamp(_scrollRanking, 0, Math.Max(0, filas.Length - mostradas));

        // fila is the display position and i the source row. Rank numbers, medals and zebra
        // stripes use i, so a row keeps its true rank after re-sorting.
        for (var fila = _scrollRanking; fila < Math.Min(filas.Length, _scrollRanking + mostradas); fila++)
        {
            var i = orden[fila];
            var r = filas[i];

            // EL RENGLÓN ACTIVO CRECE CON ANIMACIÓN Y SE ACHICA CON LA MISMA, TODA JUNTA.
            _crecerFila.TryGetValue(fila, out var crecer);
            // crecer runs from 0 to 1 per display position and is 0 when absent. It takes the row
            // height from 33 to 66 and the text size from 16 to 22.
            var altoFila = alto - 3 + 33 * crecer;
            var altoTexto = 16 + (int)(6 * crecer);
            var dTexto = (int)(y + (altoFila - altoTexto) / 2);

            var fondo = new Rectangle(caja.X, y, caja.Width, altoFila);
            Raylib.DrawRectangleRec(fondo, Paleta.ConAlfa(Color.White, i % 2 == 0 ? 0.02f : 0f));
            // Medals follow the absolute rank, so they appear only where desde+i+1 gets a medal
            // colour from Paleta.Medalla.
            if (Paleta.Medalla(desde + i + 1) is { } medalla)
            {
                Raylib.DrawRectangleRec(fondo, Paleta.ConAlfa(medalla, 0.06f));
                Raylib.DrawRectangleLinesEx(fondo, 1, Paleta.ConAlfa(medalla, 0.85f));
            }

            Texto.Dibujar($"{desde + i + 1}", (int)caja.X + 8, dTexto, altoTexto, Paleta.Medalla(desde + i + 1) ?? Paleta.TextoTenue);

            bool sobre = Raylib.CheckCollisionPointRec(Ui.Mouse, fondo);
            // Hover takes the selection only when the pointer actually moved, so a resting mouse
            // doesn't override keyboard navigation.
            if (sobre && Ui.MouseSeMovio) _filaRanking = fila;
            // UNA SOLA FILA MARCADA, Y LA DEL TECLADO CEDE APENAS EL MOUSE SE PASA A OTRA.
            var activa = fila == _filaRanking && (Ui.MandaElMouse ? sobre : _ordenAbierto < 0);
            if (activa)
            {
                Raylib.DrawRectangleRec(fondo, Paleta.ConAlfa(Paleta.Acento, 0.06f * crecer));
                Raylib.DrawRectangleLinesEx(fondo, 2, Paleta.ConAlfa(Paleta.Acento, 0.9f));
            }

            if (r.ConAspecto)
                Ui.Vitrina(new Vector2(caja.X + 70 - 6 * crecer, y + altoFila / 2), r.Aspecto.Color,
                    r.Aspecto.Skin, r.Aspecto.Sombrero, juego.Tiempo, 0.44f * (1f + 0.7f * crecer), 0.25f, float.MaxValue, 0f);

            // Eases toward 1 on the active row and toward 0 elsewhere, at a rate of 14 per second
            // capped at a full step; at 60 fps each call covers about 23% of the gap. The new
            // value is used on the next call. Near-zero entries are dropped to keep the dictionary
            // small.
            crecer += ((activa ? 1f : 0f) - crecer) * Math.Min(1, Raylib.GetFrameTime() * 14);
            if (crecer < 0.004f) _crecerFila.Remove(fila);
            else _crecerFila[fila] = crecer;

            // The name shrinks one size at a time from the row's text size until it fits 200
            // pixels, stopping at 12 even if it still overflows.
            var tCorto = altoTexto;

            while (tCorto > 12 && Texto.Medir(r.Nombre, tCorto) > 200) tCorto--;
            var dCorto = (int)(y + (altoFila - tCorto) / 2);
            Texto.Dibujar(r.Nombre, (int)caja.X + 96, dCorto, tCorto, Paleta.Texto);
            // fin tracks where the name, and then the friend label, end, so the friend button
            // lands right after them.
            var fin = Texto.Medir(r.Nombre, tCorto);

            // EL QUE YA ES AMIGO SE MARCA COMO TAL, ASÍ NO SE LE MANDA OTRA VEZ LA SOLICITUD.
            if (r.Amigo)
            {
                var marca = "- " + Idioma.T("AMIGO");
                Texto.Dibujar(marca, (int)caja.X + 104 + fin, dCorto + (tCorto - 12) / 2, 12, Paleta.TextoTenue);
                fin += 8 + Texto.Medir(marca, 12);
            }

            // EL PERFIL DE CADA JUGADOR: SOLO ON DE VERDAD, GENTE REAL Y NO UNO MISMO.
            if (!Maqueta.Demo && r.Nombre != NombreVisible(juego))
            {
                // ya matches existing friends by name, ignoring case, and only picks the greyed
                // icon and border. puedo alone decides whether clicking or confirming sends a
                // request. The button appears only on the active row.
                var ya = _amigosReal.Any(a => a.Nombre.Equals(r.Nombre, StringComparison.OrdinalIgnoreCase));
                var puedo = PuedoAgregarAmigo(r.Nombre);
                if (activa)
                {
                    var marca = new Rectangle(caja.X + 104 + fin, y + (altoFila - 30) / 2, 30, 30);
                    var col = ya ? Paleta.TextoTenue : Paleta.Acento;
                    var tocado = puedo && Raylib.CheckCollisionPointRec(Ui.Mouse, marca);
                    Raylib.DrawRectangleRec(marca, Paleta.ConAlfa(col, tocado ? 0.22f : 0.1f));
                    Raylib.DrawRectangleLinesEx(marca, tocado ? 2 : 1, Paleta.ConAlfa(col, ya ? 0.6f : 1f));
                    IconoAccion(marca, ya ? "yaamigo" : "amigo", col);
                    // A click needs the pointer over the button. Confirm from the pad works only
                    // when the mouse isn't in charge, nothing is being edited and the dropdown is
                    // closed.
                    if (puedo)
                        if (tocado && Raylib.IsMouseButtonPressed(MouseButton.Left) ||
                            !Ui.MandaElMouse && !_editando && _ordenAbierto < 0 && _nav.Confirmar()) MandarSolicitudA(r.Nombre);
                }
            }

            Texto.Dibujar(r.Combo, (int)caja.X + 336, dTexto, altoTexto, Paleta.Acento);
            Texto.Dibujar(r.Ganadas, (int)caja.X + 420, dTexto, altoTexto, Paleta.Texto);
            Texto.Dibujar(r.Partidas, (int)caja.X + 512, dTexto, altoTexto, Paleta.TextoTenue);

            var pts = Maqueta.Miles(r.Pts);
            var xPts = Texto.Medir(pts, altoTexto);
            Texto.Dibujar(pts, (int)(caja.X + caja.Width) - xPts - 8, dTexto, altoTexto, Paleta.Acento);

            y += altoFila + 3;
        }

        if (!Maqueta.Demo && puestosTotal > 100)
        {
            // Pages of 100, rounded up: 250 places give 3 pages. Either arrow resets the scroll
            // and clears the cache key; arrows at the first or last page are dimmed and ignore
            // clicks.
            var paginas = (puestosTotal + 99) / 100;
            var prev = new Rectangle(caja.X + caja.Width - 190, caja.Y + 40, 28, 22);
            var next = new Rectangle(caja.X + caja.Width - 40, caja.Y + 40, 28, 22);
            var sPrev = Raylib.CheckCollisionPointRec(Ui.Mouse, prev);
            var sNext = Raylib.CheckCollisionPointRec(Ui.Mouse, next);
            Texto.Dibujar("<", (int)prev.X + 9, (int)prev.Y + 2, 20, _paginaRanking > 0 ? (sPrev ? Paleta.Acento : Paleta.Texto) : Paleta.ConAlfa(Paleta.TextoTenue, 0.3f));
            Texto.Dibujar(">", (int)next.X + 9, (int)next.Y + 2, 20, _paginaRanking < paginas - 1 ? (sNext ? Paleta.Acento : Paleta.Texto) : Paleta.ConAlfa(Paleta.TextoTenue, 0.3f));
            var cd = Idioma.T("PAGINA") + " " + (_paginaRanking + 1) + "/" + paginas;
            var wCd = Texto.Medir(cd, 12);
            // Centres the page label in the gap between the two arrow boxes.
            Texto.Dibujar(cd, (int)(next.X - 10 - wCd - ((next.X - prev.X - prev.Width - 20) - wCd) / 2), (int)prev.Y + 6, 12, Paleta.TextoTenue);
            if (sPrev && Raylib.IsMouseButtonPressed(MouseButton.Left) && _paginaRanking > 0) { _paginaRanking--; _scrollRanking = 0; _tablaCacheClave = ""; }
            if (sNext && Raylib.IsMouseButtonPressed(MouseButton.Left) && _paginaRanking < paginas - 1) { _paginaRanking++; _scrollRanking = 0; _tablaCacheClave = ""; }
        }

        // TU POSICIÓN
        var rect = new Rectangle(caja.X, caja.Y + caja.Height - 34, caja.Width, 30);
        Raylib.DrawRectangleRec(rect, Paleta.ConAlfa(Color.White, 0.05f));
        Raylib.DrawRectangle((int)rect.X, (int)rect.Y, 4, (int)rect.Height, Paleta.Acento);

        // Own rank comes from the cache only when Lugar is positive, otherwise a dash. Wins and
        // games fall back to Historial.Mios when the cache has no own entry; demo mode shows fixed
        // figures.
        Texto.Dibujar(Maqueta.Demo ? "104" : _tablaCache?.Yo is { Lugar: > 0 } mio ? $"{mio.Lugar}" : "-", (int)caja.X + 12, (int)rect.Y + 7, 16, Paleta.Texto);
        Texto.Dibujar($"{NombreVisible(juego)} - {Idioma.T("TU")}", (int)caja.X + 96, (int)rect.Y + 7, 16, Paleta.Texto);
        Texto.Dibujar(ComboMio(), (int)caja.X + 336, (int)rect.Y + 7, 16, Paleta.Acento);
        Texto.Dibujar(Maqueta.Demo ? "5" : $"{_tablaCache?.Yo?.Victorias ?? Historial.Mios.Victorias}", (int)caja.X + 420, (int)rect.Y + 7, 16, Paleta.Texto);
        Texto.Dibujar(Maqueta.Demo ? "12" : $"{_tablaCache?.Yo?.Partidas ?? Historial.Mios.Partidas}", (int)caja.X + 512, (int)rect.Y + 7, 16, Paleta.TextoTenue);
        var ptsMios = Maqueta.Demo ? PuntosMios() : Maqueta.Miles(_tablaCache?.Yo?.Puntos ?? 0);
        var xMios = Texto.Medir(ptsMios, 16);
        Texto.Dibujar(ptsMios, (int)(caja.X + caja.Width) - xMios - 8, (int)rect.Y + 7, 16, Paleta.Acento);

        _enAccion = false;
        // apretado is compared against the button positions 0 to 3, in the order listed.
        var apretado = BarraAccion([
            new BotonAccion(CuentaLocal.MensajesNuevos > 0 ? "CHATS *" : "CHATS", "LT", false, false, false, "", false),
            new BotonAccion("COMO PUNTUAR", "X", false, false, false, "", false),
            new BotonAccion("PERFIL", "Y", false, false, false, "", false),
            new BotonAccion("ORDENAR POR", "RT", false, false, false, "", false)
        ]);

        // RT or its shortcut opens the dropdown with the current order preselected. While the
        // dropdown is open it is drawn anchored to the fourth button on every call, and the
        // actions below are skipped.
        if ((apretado == 3 || (_ordenAbierto < 0 && !_editando && AtajoOrdenRanking())) && _ordenAbierto < 0)
        {
            _ordenAbierto = _ordenRanking;
            _ordenSalto = true;
            Sonidos.Reproducir("elegir");
        }
        else if (_ordenAbierto >= 0) DesplegableOrden(BotonDeLaBarra(3));

        // Each leaving action returns at once, so the side card is never drawn after the screen
        // changes.
        if (_ordenAbierto < 0)
        {
            if (apretado == 0 || (!_editando && AtajoBuscarSala())) { IrAModulo(Zona.Chats); return; }
            if (apretado == 1 || BotonX())
            {
                _modalPuntos = true;
                Sonidos.Reproducir("elegir");
                return;
            }
            if (apretado == 2 || (!_editando && BotonY()))
            {
                // Opening the profile also focuses the card on its first section, with the grid
                // closed.
                IrAModulo(Zona.Perfil);
                _focoFicha = true;
                _fichaSeccion = 0;
                _fichaGrilla = false;
                return;
            }

            if (_nav.Volver()) { Ir(Zona.Modos); return; }
        }

        Hints("LB/RB: tabla  -  arriba/abajo: recorrer  -  RT: ordenar  -  Y: tu personaje");
        // The card always shows source row 0 ranked desde+1, the top of the current page, not the
        // first row after re-sorting.
        TarjetaPuntero(juego, filas[0], desde + 1);
    }

    /// <summary>
    /// LA TARJETA DEL PUNTERO: muñeco, nombre, pts y los cuatro números.
    /// </summary>
    private void TarjetaPuntero(Juego juego, (string Nombre, string Combo, string Ganadas, string Partidas, int Pts, Aspecto Aspecto, bool ConAspecto, bool Amigo) top, int puesto = 1, string etiquetaPts = "PTS SEMANA")
    {
        // Places 1 to 3 get a neon border and text in their podium colour; other places get a
        // plain outline. A place of 0 or less shows SIN PUESTO in smaller text, set lower.
        var torre = Tarjeta;
        var t = (float)Raylib.GetTime();

        Raylib.DrawRectangleRec(torre, Paleta.ConAlfa(Color.White, 0.02f));

        // EN EL PODIO SE PINTA DEL COLOR DE SU PUESTO.
        var podio = puesto is >= 1 and <= 3;
        var colorPuesto = ColorDePodio(puesto);
        if (podio) Ui.BordeNeon(torre, colorPuesto, t, 1.8f);
        else Raylib.DrawRectangleLinesEx(torre, 1f, Paleta.Pared);

        var textoPuesto = puesto > 0 ? $"#{puesto}" : "SIN PUESTO";
        var tPuesto = puesto > 0 ? 52 : 20;
        var anchoPuesto = Texto.Medir(textoPuesto, tPuesto);
        if (podio)
            Ui.TextoNeon(textoPuesto, torre.X + torre.Width - anchoPuesto - 26, (int)torre.Y + 20, tPuesto, t, false, 1.6f, colorPuesto);
        else
            Texto.Dibujar(textoPuesto, (int)(torre.X + torre.Width - anchoPuesto - 26), (int)torre.Y + (puesto > 0 ? 20 : 38), tPuesto, Paleta.TextoTenue);
        Logo.Dibujar(torre.X + 26 + Logo.Ancho(56) / 2, torre.Y + 20, 56, true, false);

        // MUÑECO, NOMBRE, PTS GRANDE, PTS SEMANA.
        Ui.Vitrina(new Vector2(torre.X + torre.Width / 2, torre.Y + torre.Height * 0.33f), top.ConAspecto ? top.Aspecto.Color : 10, top.ConAspecto ? top.Aspecto.Skin : 4, top.ConAspecto ? top.Aspecto.Sombrero : 3, (float)Raylib.GetTime(), Ui.ZoomQueEntra(torre.Height * 0.4f, 2.6f), 0.7f, float.MaxValue, torre.Y + torre.Height * 0.52f - 6f);
        // The doll above falls back to fixed aspect values when the row carries none. Its last
        // argument keeps it above the name line that starts here.
        var y = torre.Y + torre.Height * 0.52f;

        // Captures y, so every call draws at whatever y holds at that moment; the columns below
        // run after y has moved down.
        void CifraCentrada(float cx, float ancho, string clave, string valor)
        {
            var anchoClave = Texto.Medir(clave, 12);
            Texto.Dibujar(clave, (int)(cx + ancho / 2 - anchoClave / 2f), (int)y + 10, 12, Paleta.TextoTenue);
            var anchoValor = Texto.Medir(valor, 34);
            Texto.Dibujar(valor, (int)(cx + ancho / 2 - anchoValor / 2f), (int)y + 30, 34, Paleta.Texto);
        }
        var anchoNombre = Texto.Medir(top.Nombre, 28);
        Texto.Dibujar(top.Nombre, (int)(torre.X + torre.Width / 2 - anchoNombre / 2f), (int)y, 28, Paleta.Texto);

        y = y + 44;
        var grande = new Rectangle(torre.X + 26, y, torre.Width - 52, 74);
        Raylib.DrawRectangleRec(grande, Paleta.ConAlfa(Color.White, 0.03f));
        Raylib.DrawRectangleLinesEx(grande, 1, Paleta.ConAlfa(Paleta.Pared, 0.9f));
        if (podio) Ui.TextoNeon(etiquetaPts, grande.X + 14, (int)grande.Y + 9, 12, t, false, 1f, colorPuesto);
        else Texto.Dibujar(etiquetaPts, (int)grande.X + 14, (int)grande.Y + 9, 12, Paleta.TextoTenue);
        var puntosGrandes = Maqueta.Miles(top.Pts);
        var anchoPuntos = Texto.Medir(puntosGrandes, 40);
        Texto.Dibujar(puntosGrandes, (int)(grande.X + grande.Width / 2 - anchoPuntos / 2f), (int)grande.Y + 26, 40, Paleta.Texto);

        y = y + 112;
        // The win rate uses integer division, so 7 wins in 12 games shows 58%. Zero games, or text
        // that doesn't parse (read as 0), shows a dash.
        _ = int.TryParse(top.Ganadas, out var gan);
        _ = int.TryParse(top.Partidas, out var par);
        var porc = par > 0 ? $"{gan * 100 / par}%" : "-";
        // Four equal columns across the card width, minus the 26-pixel margins on each side and
        // three 10-pixel gaps.
        var anchoCifra = (torre.Width - 52 - 30) / 4f;
        CifraCentrada(torre.X + 26, anchoCifra, "GANADAS", top.Ganadas);
        CifraCentrada(torre.X + 26 + (anchoCifra + 10) * 1, anchoCifra, "PARTIDAS", top.Partidas);
        CifraCentrada(torre.X + 26 + (anchoCifra + 10) * 2, anchoCifra, "% VICT", porc);

        var x4 = torre.X + 26 + (anchoCifra + 10) * 3;
        var anchoComboMax = Texto.Medir("COMBO MAX", 12);
        Texto.Dibujar("COMBO MAX", (int)(x4 + anchoCifra / 2 - anchoComboMax / 2f), (int)y + 10, 12, Paleta.TextoTenue);
        var anchoCombo = Texto.Medir(top.Combo, 34);
        // The combo frame is 22 pixels wider than its text and centred in the fourth column.
        var marco = new Rectangle(x4 + anchoCifra / 2 - ((float)(anchoCombo + 22) / 2), y + 26, anchoCombo + 22, 44);
        if (podio)
        {
            Raylib.DrawRectangleRec(marco, Paleta.ConAlfa(colorPuesto, 0.1f));
            Ui.BordeNeon(marco, colorPuesto, t, 0.9f);
            Ui.TextoNeon(top.Combo, marco.X + marco.Width / 2, (int)marco.Y + 6, 34, t, true, 1f, colorPuesto);
        }
        else
        {
            Raylib.DrawRectangleLinesEx(marco, 1, Paleta.Pared);
            Ui.TextoEn(top.Combo, marco.X + marco.Width / 2, (int)marco.Y + 6, 34, Paleta.Texto);
        }

        // EL TÍTULO DE LOS TRES PRIMEROS.
        var titulo = puesto switch
        {
            1 => TituloPuntero(top.Nombre),
            2 => "SUBCAMPEON DEL MUNDO",
            3 => "TERCERO DEL MUNDO",
            _ => "",
        };
        if (titulo.Length > 0)
            Ui.TextoNeon(titulo, torre.X + torre.Width / 2, (int)(torre.Y + torre.Height) - 58, 22, t, true, 1.6f, colorPuesto);
    }

    /// <summary>
    /// EL COLOR DEL PUESTO: PLATA Y BRONCE PARA EL 2 Y EL 3. EL RESTO ACENTO, COMO SIEMPRE.
    /// </summary>
    private static Color ColorDePodio(int puesto) => puesto switch
    {
        1 => Paleta.Acento,
        2 => new Color(212, 220, 232, 255),
        3 => new Color(205, 127, 50, 255),
        _ => Paleta.Acento,
    };

    /// <summary>
    /// EL TÍTULO DEL #1, SIEMPRE EL MISMO PARA EL MISMO: SALE DEL NOMBRE.
    /// </summary>
    private static string TituloPuntero(string lider)
    {
        // A multiply-by-31 hash of the name that wraps on overflow. "AB" gives 65, then 65*31+66 =
        // 2081. A null name hashes as empty, giving 0.
        var suma = 0;
        foreach (var letra in lider ?? "")
            suma = unchecked(suma * 31 + letra);
        // The uint cast keeps a negative hash from producing a negative index, so the same name
        // always picks the same title.
        return TitulosPuntero[(int)((uint)suma % (uint)TitulosPuntero.Length)];
    }

    /// <summary>
    /// EL CARTEL DE CÓMO SE SUMAN LOS PUNTOS DE LA SEMANA.
    /// </summary>
    private void ModalPuntos()
    {
        // Dims the whole screen, then draws a 580-pixel panel centred horizontally.
        Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.78f));
        var rect = new Rectangle(Ui.Ancho / 2f - 290, 100, 580, 470);
        Raylib.DrawRectangleRec(rect, Paleta.Fondo);
        Raylib.DrawRectangleLinesEx(rect, 2, Paleta.Acento);

        Ui.TextoEn("COMO SE SUMAN LOS PUNTOS", rect.X + rect.Width / 2, (int)rect.Y + 20, 22, Paleta.Texto);
        Ui.TextoEn("cuentan las partidas ONLINE en sala PUBLICA y con la sala llena", rect.X + rect.Width / 2, (int)rect.Y + 52, 13, Paleta.TextoTenue);

        var x = rect.X + 44;
        var t = rect.Y + 88;
        // Each line advances t by 34; the separate t += 6 steps add small gaps between groups.
        void Renglon(string grande, string chico, Color tono)
        {
            Texto.Dibujar(grande, (int)x, (int)t, 18, tono);
            Texto.Dibujar(chico, (int)x + 150, (int)t + 3, 13, Paleta.TextoTenue);
            t += 34;
        }

        Renglon("+50", "por JUGAR la partida (ganes o pierdas)", Paleta.Texto);
        Renglon("+200", "por la VICTORIA", Paleta.Acento);
        t += 6;
        Texto.Dibujar("Y HASTA +250 POR COMO JUGASTE:", (int)x, (int)t, 13, Paleta.TextoTenue);
        t += 26;
        Renglon("+10", "por cada apuñalada (toque)", Paleta.Texto);
        Renglon("+50", "por cada gol (en futbol)", Paleta.Texto);
        Renglon("+15", "por cada nivel de tu MEJOR combo", Paleta.Texto);
        t += 6;
        Renglon("MAX 500", "por partida: jugar bien vale mas que jugar mucho", Paleta.Acento);
        t += 6;
        Texto.Dibujar("El lunes a las 00:00 la semana vuelve a cero para todos.", (int)x, (int)t, 13, Paleta.TextoTenue);
        t += 20;
        Texto.Dibujar("El combo del ranking es el mas alto que hiciste ESTA semana.", (int)x, (int)t, 13, Paleta.TextoTenue);

        var cerrar = new Rectangle(rect.X + rect.Width / 2 - 90, rect.Y + rect.Height - 54, 180, 40);
        var sobre = Raylib.CheckCollisionPointRec(Ui.Mouse, cerrar);
        Raylib.DrawRectangleLinesEx(cerrar, sobre ? 2 : 1, sobre ? Paleta.Texto : Paleta.Pared);
        Texto.Dibujar("CERRAR", (int)cerrar.X + 56, (int)cerrar.Y + 11, 16, sobre ? Paleta.Texto : Paleta.TextoTenue);

        // Closes on a click on CERRAR, on back or on confirm. The next call then shows the list
        // again.
        if (sobre && Raylib.IsMouseButtonPressed(MouseButton.Left) || _nav.Volver() || _nav.Confirmar()) _modalPuntos = false;
    }

    /// <summary>
    /// Tabs 0 and 1 (general and friends) give -1. From tab 2 on, the result counts from 0: tab 2
    /// gives 0 and tab 7 gives 5.
    /// </summary>
    private int ModoDeTabla() => _tablaRanking < 2 ? -1 : _tablaRanking - 2;
}
