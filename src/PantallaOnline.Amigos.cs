using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Stab;

public sealed partial class PantallaOnline
{
    /// <summary>Arranca en MIS AMIGOS: la lista con cada "te quieren agregar" arriba, los amigos y los que jugaron
    /// recientemente.</summary>
    private void VistaAmigos(Juego juego)
    {
        if (Maqueta.Demo)
        {
            VistaAmigosDemo(juego);
            return;
        }

        BarraSuperior(juego, "AMIGOS", () => VolverDeModulo(juego, Zona.Modos));

        // quitando, iconosOn and foco are read before anything in this frame changes them, so the
        // Back handling and the removal modal below act on the state the frame started with.
        var contenido = Contenido; bool quitando = _quitarAmigoId.Length > 0, iconosOn = _iconosAmigo,
                                    foco  = _focoLimpiar;
        RefrescarAmigos(); RefrescarRecientes();
        // The open profile is drawn on its own and the frame ends here, so no list input is
        // handled underneath it.
        if (_perfilAmigoId != "") { ModalPerfilAmigo(juego); return; }   // el jugador abierto de MIS AMIGOS ocupa todo

        //  buscador de amigos: primero lo que MANDA la tabla de tu cuenta (te quieren agregar + amigos),
        //  después los jugadores que jugaron con vos recientemente, después todos los jugadores del mundo
        var pend = _pendientesReal;   // las solicitudes no se tocan con el buscador: son lo más nuevo
        var amigosIds = _amigosReal.Select(a => a.Id).ToHashSet();
        var filas = new List<(char t, string id, string nom, int p, bool b, int pos)>();
        int seleccionables = 0;

        if (_busquedaAmigos != null)
        {
            filas.Add((t: 't', id: "", nom: Idioma.T("RESULTADOS") + " - " + _busquedaAmigos.Count, p: 0, false, 0));
            foreach (var j in _busquedaAmigos)
                filas.Add((t: 'b', id: j.Id, nom: j.Nombre, p: -1, j.Con, 0));
        }
        else
        {
            if (_amigosReal.Count > 0)
            {
                filas.Add((t: 't', id: "", nom: Idioma.T("MIS AMIGOS") + " - " + _amigosReal.Count, p: 0, true, 0));
                foreach (var a in _amigosReal.OrderByDescending(x => x.Con).ThenBy(x => x.Nombre))
                    filas.Add((t: 'a', id: a.Id, nom: a.Nombre, p: -1, a.Con, 0));
            }

            var nombresAmigos = _amigosReal.Select(a => a.Nombre.ToUpperInvariant()).ToHashSet();
            // Recent players with an id are filtered by id, also dropping the local account; those
            // without an id can only be compared by name, case-insensitively, against the friends'
            // names.
            var recientes = PerfilLocal.Recientes.Where(r => r.Id.Length > 0
                ? !amigosIds.Contains(r.Id) && r.Id != CuentaLocal.Id
                : !nombresAmigos.Contains(r.Nombre.ToUpperInvariant())).ToList();
            if (recientes.Count > 0)
            {
                filas.Add((t: 't', id: "", nom: Idioma.T("JUGADOS RECIENTEMENTE") + " - " + recientes.Count, p: 0, false, 0));
                foreach (var r in recientes)
                    filas.Add((t: 'r', id: r.Id, nom: r.Nombre, p: -1, false, 0));
            }

            // The world ranking drops the local account and current friends; pos is 1-based within
            // this filtered list, not the server's global rank.
            var delMundo = _mundoReal.Where(f => f.Id != CuentaLocal.Id && !amigosIds.Contains(f.Id)).ToList();
            filas.Add((t: 't', id: "", nom: Idioma.T("JUGADORES DEL MUNDO") + " - " + delMundo.Count, p: 0, false, 0));
            for (int i = 0; i < delMundo.Count; i++)
                filas.Add((t: 'm', id: delMundo[i].Id, nom: delMundo[i].Nombre, p: delMundo[i].Puntos, false, i + 1));
        }
        //  Dónde queda cada título de grupo entre las filas que SÍ se eligen (el cursor no cae en un título)
        var aFila = new int[filas.Count];
        int nf = 0;
        for (int i = 0; i < filas.Count; i++) aFila[i] = filas[i].t == 't' ? -1 : nf++;

        // The cursor range is the search field plus every pending request plus every non-title
        // row, which is why Navegar gets 1 + seleccionables.
        seleccionables = pend.Count + nf;
        Navegar(1 + seleccionables, false);

        // Left and right only move between the search field, the Clear button and the side card
        // while no text is being edited, no card has focus and no row icons are open.
        if (!_editando && !_focoFicha && !_iconosAmigo)
        {
            int dh = _nav.Horizontal();
            // The Clear button exists only while search results are shown, so the cursor can move
            // onto it only from the search field row.
            bool conBus = _busquedaAmigos != null && _fila == 0;
            if (dh > 0 && conBus && !_focoLimpiar) { _focoLimpiar = true; Sonidos.Reproducir("mover"); }
            else if (dh > 0)      { _focoLimpiar = false; _focoFicha = true; _fichaSeccion = 0; _fichaGrilla = false; Sonidos.Reproducir("mover"); }
            else if (dh < 0 && _focoLimpiar) { _focoLimpiar = false; Sonidos.Reproducir("mover"); }
        }
        // Focus on Clear is dropped whenever its button is not drawn or the cursor has left the
        // field row, so a hidden button can never keep focus.
        if (_fila != 0 || _busquedaAmigos == null || _focoFicha) _focoLimpiar = false;

        float y = contenido.Y + 44;
        Texto.Dibujar("BUSCAR", (int)contenido.X, (int)y + 2, 12, Paleta.TextoTenue);
        _buscarAmigo = CampoEditable(new Rectangle(contenido.X + 76, y - 8, 320, 36), _buscarAmigo,
            !_enAccion && _fila == 0 && !_focoLimpiar, false, "nombre del jugador", out bool tocaBus, out bool soltoBus);
        if (tocaBus) { _fila = 0; _enAccion = false; _editando = true; _editandoNombre = false; }
        if (soltoBus)
        {
            bool enter = IsKeyPressed(KeyboardKey.Enter) || IsKeyPressed(KeyboardKey.KpEnter)
                         || (Dispositivos.HayControl && TecladoModal.UltimoAcepto);
            _editando = false;
            // Enter runs the search; leaving an empty field without Enter goes back to the normal
            // grouped lists.
            if (enter) LanzarBusquedaAmigo(); else if (_buscarAmigo.Trim().Length == 0) _busquedaAmigos = null;
        }
        if (_busquedaAmigos != null)
        {
            var lim = new Rectangle(contenido.X + 408, y - 8, 110, 36);
            bool manoL = CheckCollisionPointRec(Ui.Mouse, lim);
            bool focoL = _focoLimpiar && !Ui.MandaElMouse;
            bool enL   = manoL || focoL;
            DrawRectangleRec(lim, Paleta.ConAlfa(Paleta.Acento, focoL ? 0.18f : 0f));
            DrawRectangleLinesEx(lim, focoL ? 2 : 1, focoL ? Paleta.Acento : (enL ? Paleta.Texto : Paleta.Pared));
            Texto.Dibujar("LIMPIAR", (int)lim.X + 22, (int)lim.Y + 11, 14, focoL ? Paleta.Acento : (enL ? Paleta.Texto : Paleta.TextoTenue));
            if ((manoL && IsMouseButtonPressed(MouseButton.Left)) || (focoL && !_editando && _nav.Confirmar()))
            {
                _busquedaAmigos = null; _buscarAmigo = ""; _focoLimpiar = false;
            }
        }
        y += 42;

        const int rowH = 42, headerH = 26;
        if (pend.Count > 0)
        {
            Texto.Dibujar(Idioma.T("TE QUIEREN AGREGAR") + " - " + pend.Count, (int)contenido.X, (int)y, 12, Paleta.Acento);
            y += 20;
            for (int i = 0; i < pend.Count; i++)
            {
                int idf = 1 + i;
                var ra = new Rectangle(contenido.X, y, contenido.Width, rowH);
                bool sel = !_enAccion && _fila == idf, mano = CheckCollisionPointRec(Ui.Mouse, ra);
                DrawRectangleRec(ra, Paleta.ConAlfa(Paleta.Acento, sel || mano ? 0.08f : 0.04f));
                if (sel && _iconosAmigo)       //  con los iconos marcados la fila se pinta con el acento
                {
                    DrawRectangleRec(ra, Paleta.ConAlfa(Paleta.Acento, 0.10f));
                    DrawRectangleLinesEx(ra, 2, Paleta.Acento);                        //  el borde rojo, igual que el foco de la fila del mundo
                    DrawRectangle((int)ra.X, (int)ra.Y, 4, (int)ra.Height, Paleta.Acento);   //  la barra roja a la izquierda de toda la fila
                }
                else if (sel) DrawRectangleLinesEx(ra, 2, Paleta.ConAlfa(Paleta.Acento, 0.55f));
                Texto.Dibujar(pend[i].Nombre, (int)contenido.X + 12, (int)y + 12, 16, Paleta.Texto);

                string[] accionesSol = { "aceptar", "rechazar" };
                bool iconosP = sel && _iconosAmigo;
                if (iconosP)
                {
                    // The icon index is clamped to the two actions, accept and reject, so holding
                    // a direction never steps past the ends.
                    int hp = _nav.Horizontal(); if (hp != 0) { _iconoAmigo = Math.Clamp(_iconoAmigo + hp, 0, accionesSol.Length - 1); Sonidos.Reproducir("mover"); }
                }
                string solPend = ""; float xiniSol = contenido.X + contenido.Width - 14 - accionesSol.Length * 36;
                for (int j3 = 0; j3 < accionesSol.Length; j3++)
                {
                    var ria = new Rectangle(xiniSol + j3 * 36, y + 6, 30, 30);
                    bool manoA = CheckCollisionPointRec(Ui.Mouse, ria), focoA = iconosP && _iconoAmigo == j3 && !Ui.MandaElMouse;
                    Color col = j3 == 0 ? Bien : Paleta.Peligro;
                    if (sel || mano || focoA)
                    {
                        // The animation id packs the row into the high bits and the icon into the
                        // low four bits; row 3, icon 1 gives 49. This stays unique while a row has
                        // fewer than 16 icons.
                        var btn = Ui.CrecerRebote(Ui.Id("pendicono", idf << 4 | j3), ria, manoA || focoA);
                        DrawRectangleRec(btn, Paleta.ConAlfa(col, (manoA || focoA) ? 0.22f : 0.08f));
                        DrawRectangleLinesEx(btn, (manoA || focoA) ? 2 : 1, col);
                        IconoAccion(btn, accionesSol[j3], col);
                    }
                    if ((manoA && IsMouseButtonPressed(MouseButton.Left)) || (focoA && !_editando && _nav.Confirmar()))
                                                                        solPend = accionesSol[j3];
                }
                if (sel && !_iconosAmigo && !_editando && _nav.Confirmar()) { _iconosAmigo = true; _iconoAmigo = 0; Sonidos.Reproducir("elegir"); }
                var quien = pend[i].Id; var nomPend = pend[i].Nombre;
                if (solPend == "aceptar")
                {   //  sale de la lista enseguida; el servidor confirma de fondo
                    Sonidos.Reproducir("elegir");
                    // The request leaves the local list before the server answers; setting
                    // _amigosReloj to 99 forces the next RefrescarAmigos to reload the friends
                    // from the server once it confirms.
                    _ = Task.Run(async () => { await AmigosRed.Aceptar(quien); _amigosReloj = 99f; });
                    Avisar(nomPend + " " + Idioma.T("ahora es tu amigo"));
                    // The loop returns right after RemoveAt, because continuing would read pend[i]
                    // past the changed list in this same frame; the next frame redraws from the
                    // shortened list.
                    _pendientesReal.RemoveAt(i); _iconosAmigo = false; return;
                }
                if (solPend == "rechazar")
                {
                    _ = Task.Run(async () => { await AmigosRed.Rechazar(quien); _amigosReloj = 99f; });
                    _pendientesReal.RemoveAt(i);
                    _iconosAmigo = false; return;
                }
                y += rowH + 4;
            }
            y += 8;
        }

        if (nf == 0)
        {
            //  Ninguna fila que seguir: un aviso nada más.
            var ad = new Rectangle(contenido.X, y + 6, contenido.Width, Math.Max(70, contenido.Height - (y - contenido.Y) - 14));
            Rayada(ad, Paleta.TextoTenue);
            Ui.TextoEn(_busquedaAmigos != null ? "NADIE CON ESE NOMBRE" : "TODAVIA NO HAY JUGADORES ANOTADOS",
                ad.X + ad.Width / 2, (int)(ad.Y + ad.Height / 2) - 24, 20, Paleta.Texto);
            Ui.TextoEn(_busquedaAmigos != null ? "prueba con otro nombre (minimo 2 letras)" : "los que jueguen online van a aparecer aqui, por puntos",
                ad.X + ad.Width / 2, (int)(ad.Y + ad.Height / 2) + 6, 12, Paleta.TextoTenue);
        }
        else
        {
        //    Scroll en fila: la fila seleccionada siempre entra y arriba de ella se ve el título de su grupo.
        float fin = contenido.Y + contenido.Height - 8;
        // At least three rows are always counted as visible, even when little height remains, so
        // the scroll math never works with zero.
        int visibles = Math.Max(3, (int)((fin - y) / (rowH + 3)));
        if (CheckCollisionPointRec(Ui.Mouse, new Rectangle(contenido.X, y, contenido.Width, fin - y)))   //  la rueda en la lista la mueve
            _scrollAmigos -= (int)GetMouseWheelMove();
        // _fila 0 is the search field and rows 1..pend.Count are the pending requests, so this
        // maps the cursor into the selectable rows of filas; it is negative while the cursor is on
        // the field or a request.
        int fMia = _fila - 1 - pend.Count;      // 0-based dentro de nf
        if (!_enAccion && fMia >= 0)
        {
            int itMia = Array.IndexOf(aFila, fMia);
            if (itMia >= 0)
            {
                // When the selected row is the first of its group, the scroll stops on the group
                // title above it so the title stays visible together with the row.
                int topF = itMia > 0 && filas[itMia - 1].t == 't' ? itMia - 1 : itMia;
                if (topF < _scrollAmigos) _scrollAmigos = topF;
                if (itMia >= _scrollAmigos + visibles) _scrollAmigos = itMia - visibles + 1;
            }
        }
        // The clamp runs after the cursor adjustments, so a wheel move or a short list can never
        // leave the first drawn index past the last window; with 10 rows and 4 visible the top
        // index stays within 0..6.
        _scrollAmigos = Math.Clamp(_scrollAmigos, 0, Math.Max(0, filas.Count - visibles));
        // A title row needs only 24 pixels to be drawn while a normal row needs rowH, so a title
        // can appear at the bottom without its first row.
        for (int i = _scrollAmigos; i < filas.Count && y + 24 <= fin; i++)
        {
            var fila = filas[i];
            if (fila.t == 't')
            {
                Texto.Dibujar(fila.nom, (int)contenido.X, (int)y + 6, 12, fila.b ? Bien : Paleta.TextoTenue);
                y += headerH;
                continue;
            }
            if (y + rowH > fin) break;
            int idf = 1 + pend.Count + aFila[i];
            var ra = new Rectangle(contenido.X, y, contenido.Width, rowH);
            bool sel = !_enAccion && _fila == idf, mano = CheckCollisionPointRec(Ui.Mouse, ra);
            DrawRectangleRec(ra, Paleta.ConAlfa(Color.White, sel || mano ? 0.05f : (i % 2 == 0 ? 0.02f : 0f)));
            if (sel && _iconosAmigo)       //  con los iconos marcados la fila se pinta con el acento
            {
                DrawRectangleRec(ra, Paleta.ConAlfa(Paleta.Acento, 0.10f));
                DrawRectangleLinesEx(ra, 2, Paleta.Acento);                        //  el borde rojo, igual que el foco de la fila del mundo
                DrawRectangle((int)ra.X, (int)ra.Y, 4, (int)ra.Height, Paleta.Acento);   //  la barra roja a la izquierda de toda la fila
            }
            else if (sel) DrawRectangleLinesEx(ra, 2, Paleta.ConAlfa(Paleta.Acento, 0.55f));

            // A row counts as a friend when it comes from the friends group or when its id is
            // among the friends, which covers search results that are friends.
            bool yaEs = fila.t == 'a' || amigosIds.Contains(fila.id);
            if (fila.t == 'a' || (fila.t == 'b' && yaEs))
                DrawCircle((int)contenido.X + 18, (int)y + rowH / 2, 4, fila.b ? Bien : Paleta.ConAlfa(Paleta.TextoTenue, 0.45f));
            if (fila.t == 'm') Texto.Dibujar($"{fila.pos}", (int)contenido.X + 10, (int)y + 12, 16, Paleta.TextoTenue);
            float x = contenido.X + (fila.t == 'm' ? 56 : 34);
            Texto.Dibujar(fila.nom, (int)x, (int)y + 12, 16, Paleta.Texto);
            if (fila.p >= 0) Texto.Dibujar(Maqueta.Miles(fila.p) + " " + Idioma.Pts, (int)contenido.X + 380, (int)y + 14, 12, Paleta.TextoTenue);

            bool ya = _solicitadosPorMi.Contains(fila.id);
            //  Los RECIENTES pueden llegar sin id: se busca por nombre en el ranking del mundo.
            string idR = fila.id;
            if (fila.t == 'r' && idR.Length == 0)
                idR = _mundoReal.FirstOrDefault(m => m.Nombre.Equals(fila.nom, StringComparison.OrdinalIgnoreCase)).Id
                      ?? "";
            var acc = new List<string>();
            if (yaEs)                        //  el amigo confirmado: charlar, abrir la ficha o quitarlo
            { acc.Add("chat"); acc.Add("perfil"); acc.Add("sinamigo"); }
            else
            {
                //  Un reciente sin id no tiene perfil que abrir: solo el pedido de amistad por nombre.
                if (fila.t == 'r') { if (idR.Length > 0) acc.Add("perfil"); acc.Add("amigo"); }
                else                              { acc.Add("perfil"); acc.Add(ya ? "yaamigo" : "amigo"); }
            }
            bool ic = sel && _iconosAmigo;
            if (ic) { int hx = _nav.Horizontal(); if (hx != 0) { _iconoAmigo = Math.Clamp(_iconoAmigo + hx, 0, acc.Count - 1); Sonidos.Reproducir("mover"); } }
            string accSel = ""; float xini = contenido.X + contenido.Width - 14 - acc.Count * 36;
            for (int j = 0; j < acc.Count; j++)
            {
                var ri = new Rectangle(xini + j * 36, y + 6, 30, 30);
                bool manoI = CheckCollisionPointRec(Ui.Mouse, ri), focoI = ic && _iconoAmigo == j && !Ui.MandaElMouse;
                // An already requested player shows a dimmed icon that can never be chosen.
                bool yaSol = acc[j] == "yaamigo";
                Color colI = yaSol ? Paleta.TextoTenue : (acc[j] == "sinamigo" ? Paleta.Peligro : Paleta.Acento);
                if (sel || mano || focoI)
                {
                    var btn = Ui.CrecerRebote(Ui.Id("amigoicono", idf << 4 | j), ri, manoI || focoI);
                    DrawRectangleRec(btn,         Paleta.ConAlfa(colI, (manoI || focoI) ? 0.22f : 0.08f));
                    DrawRectangleLinesEx(btn, (manoI || focoI) ? 2 : 1, Paleta.ConAlfa(colI, yaSol ? 0.6f : 1f));
                    IconoAccion(btn, acc[j], colI);
                }
                if (!yaSol && ((manoI && IsMouseButtonPressed(MouseButton.Left))
                               || (focoI && !_editando && _nav.Confirmar())))    accSel = acc[j];
            }
            if (accSel == "chat")   { IrAModulo(Zona.Chats); AbrirCharlaReal(idR, fila.nom, fila.b); return; }
            if (accSel == "perfil") { AbrirPerfilAmigo(idR, fila.nom, fila.b); return; }
            // Removal only records who is being removed here; ModalQuitarAmigo at the end of the
            // frame asks for confirmation.
            if (accSel == "sinamigo") { _quitarAmigoId = fila.id; _quitarAmigoNombre = fila.nom; Sonidos.Reproducir("elegir"); }
            if (sel && !_iconosAmigo && !_editando && _nav.Confirmar() && acc.Count > 0)
                                                                                   { _iconosAmigo = true; _iconoAmigo = 0; Sonidos.Reproducir("elegir"); }
            if (accSel == "amigo")
            {
                // A recent player without an id is sent a request by name; any other player is
                // sent one by id, only once, and is marked at once so the icon turns to already
                // requested.
                if (fila.t == 'r' && idR.Length > 0) MandarSolicitudAId(idR, fila.nom);
                else if (fila.t == 'r') MandarSolicitudA(fila.nom);
                else if (!ya) { Sonidos.Reproducir("elegir"); _solicitadosPorMi.Add(fila.id); var quien = fila.id; var nomFila = fila.nom;
                                _ = Task.Run(async () => { await AmigosRed.Solicitar(quien); _amigosReloj = 99f; });
                                Avisar(Idioma.T("solicitud mandada a") + " " + nomFila); }
            }
            y += rowH + 3;
            }

        }   //   cierra el ELSE de la tabla de avisos (con filas que mirar)

        int accA = BarraAccion(new BotonAccion("RANKING DE AMIGOS", "Y"), new BotonAccion("VOLVER", "B"));
        if (accA == 0 || (!_editando && BotonY())) { _tablaRanking = 1; Ir(Zona.Ranking); return; }
        // Back closes one layer at a time: first focus on Clear, then the row icons, and only then
        // leaves the screen.
        if (!_editando && _nav.Volver()) { if (foco) { _focoLimpiar = false; Sonidos.Reproducir("mover"); } else if (iconosOn) { _iconosAmigo = false; Sonidos.Reproducir("mover"); } else { VolverDeModulo(juego, Zona.Modos); return; } }
        if (accA == 1) { VolverDeModulo(juego, Zona.Modos); return; }
        Hints(_editando ? "ENTER busca  -  ESC deja de escribir" : "flechas: mover  -  A: los iconos  -  B: volver a la lista");
        TarjetaMia(juego);

        if (_quitarAmigoId.Length > 0)
        {
            ModalQuitarAmigo(quitando);
        }
    }

    /// <summary>Abre el perfil de un jugador de la sala: primero lo busca en el ranking del mundo ya cargado
    /// y después pide sus números al servidor.</summary>
    private void AbrirPerfilSala(string nombre)
    {
        // The local world list fills the card at once when the name appears there; the server
        // request below then overwrites the row and the position.
        _perfilSala = nombre; _perfilSalaFila = null; _perfilSalaPuesto = 0;
        _perfilSalaCargando = true; _focoFicha = false;
        for (int k = 0; k < _mundoReal.Count; k++)
            if (_mundoReal[k].Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase))
            { _perfilSalaPuesto = k + 1; _perfilSalaFila = _mundoReal[k]; break; }
        _ = Task.Run(async () =>
        {
            try
            {
                string? id = await AmigosRed.IdPorNombre(nombre);
                if (string.IsNullOrEmpty(id))
                    return;
                // The player's id is passed in and the rows are then searched in tabla.Amigos
                // for a matching Id. If none matches, _perfilSalaFila is left unchanged.
                RankingRed.Tabla tabla = await RankingRed.PedirTabla("total", -1, false, id, 0, 50);
                if (tabla == null)
                    return;
                foreach (RankingRed.Fila fila in tabla.Amigos)
                {
                    if (fila.Id == id)
                    {
                        _perfilSalaFila = fila;
                        return;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                // The loading flag is cleared on every path, including an early return and a
                // swallowed exception, so the profile view never stays stuck loading.
                _perfilSalaCargando = false;
            }
        });
    }

    private void PanelPerfilSala(Juego juego)
    {
        if (_perfilSalaFila is RankingRed.Fila f)
            TarjetaPuntero(juego,
                (_perfilSala, "x" + f.Combo, f.Victorias.ToString(), f.Partidas.ToString(), f.Puntos,
                 new Aspecto(f.AspColor, f.AspSkin, f.AspSombrero), true, false), _perfilSalaPuesto,
                "PTS TOTALES");
        else
        {
            DrawRectangleRec(Tarjeta, Paleta.ConAlfa(Color.White, 0.02f));
            DrawRectangleLinesEx(Tarjeta, 1, Paleta.Pared);
            Ui.TextoEn(_perfilSala.ToUpperInvariant(), Tarjeta.X + Tarjeta.Width / 2, (int)Tarjeta.Y + 40, 24, Paleta.Texto);
            Ui.TextoEn(_perfilSalaCargando ? "BUSCANDO SUS NUMEROS..." : "TODAVIA NO JUGO ONLINE",
                Tarjeta.X + Tarjeta.Width / 2, (int)(Tarjeta.Y + Tarjeta.Height / 2), 16, Paleta.TextoTenue);
        }
        var tarjeta = Tarjeta;
        float wv = Glifos.AnchoAtajo("B");
        int tv = Texto.Medir("VOLVER A TU PERSONAJE", 12);
        // The label and the B glyph are centred as one unit; with no glyph width the eight-pixel
        // gap is left out as well.
        float xv = tarjeta.X + tarjeta.Width / 2 - (tv + (wv > 0 ? wv + 8 : 0)) / 2;
        Texto.Dibujar("VOLVER A TU PERSONAJE", (int)xv, (int)(tarjeta.Y + tarjeta.Height) - 22, 12, Paleta.TextoTenue);
        Glifos.Atajo(xv + tv + 8, tarjeta.Y + tarjeta.Height - 26, "B", false);
    }

    /// <summary>Una sala privada llena donde el único humano sos vos y el resto son bots de la sala:
    /// ahí se puede jugar solo contra la compu.</summary>
    private static bool SoloContraBots(ISesion sesion, bool salaPublica, int cupo)
    {
        // A public room or a session without a code never counts.
        if (salaPublica || string.IsNullOrEmpty(sesion.Codigo)) return false;
        int hum = 0, bots = 0;
        for (int i = 0; i < cupo; i++)
        {
            // Any empty seat rules out playing alone: the room has to be full.
            if (!sesion.AsientoOcupado(i)) return false;
            if (EsBotDeSala(sesion, i)) bots++; else hum++;
        }
        // Exactly one human and at least one bot is required, so a room of humans only, or one
        // with two humans, never qualifies.
        return hum == 1 && bots > 0;
    }

    private void JugarSolo(Juego juego, ISesion sesion, int cupo)
    {
        var sim = sesion.Sim;
        var asp = new List<Aspecto>();
        var dif = new List<Dificultad>();
        var eq  = new byte[cupo];
        for (int i = 0; i < cupo; i++)
        {
            // Teams alternate by seat, 0,1,0,1, and are passed on only when the mode plays by
            // teams.
            eq[i] = (byte)(i % 2);
            // The local player's own seat is skipped, so the looks and difficulty lists hold only
            // the cupo - 1 bots, in seat order.
            if (i == sesion.Yo) continue;
            asp.Add(sesion.AspectoDeAsiento(i)); dif.Add(DificultadDeBotDeSala(sesion, i));
        }
        OlvidarSala(sesion.Codigo);
        Sonidos.Reproducir("elegir");
        juego.JugarSoloContraBots(sim.Modo, sim.Mapa.Indice, juego.Aspecto1, juego.NombreLimpio,
            cupo - 1, sim.PorEquipos ? eq : null,
            sim.PorEquipos ? new[] { sim.ColoresEquipo[0], sim.ColoresEquipo[1] } : null,
            asp.ToArray(), dif.ToArray());
    }

    /// <summary>
    /// Se deja la sala: sale de la lista, las salas se vuelven a pedir enseguida y ningún modal ni
    /// marca de esta sala pasa a la siguiente.
    /// </summary>
    private void OlvidarSala(string codigo)
    {
        if (!string.IsNullOrEmpty(codigo)) _salasReales.RemoveAll(s => s.Codigo == codigo);   //  esa sala se cerró: sale de la lista
        _relojSalas = 99f;                    //  vuelve a pedir las salas
        _confirmarSalir = false; _confirmarPrivada = false; _avisoPrivadaEnSala = false; _modalMapas = false; _perfilSala = "";
        _amigoPedidoEnSala.Clear();
    }

    /// <summary>La dificultad del bot puesto en el asiento <paramref name="i"/> de la sala; Normal si la sesión no la sabe.</summary>
    private static Dificultad DificultadDeBotDeSala(ISesion sesion, int i) => sesion switch
    {
        SesionInvitado invitado   => invitado.DificultadDeBot(i),
        SesionAnfitrion anfitrion => anfitrion.DificultadDeBot(i),
        _                         => Dificultad.Normal,
    };

    /// <summary>Si el asiento <paramref name="i"/> de la sala lo ocupa un bot.</summary>
    private static bool EsBotDeSala(ISesion sesion, int i) => sesion switch
    {
        SesionInvitado invitado   => invitado.AsientoEsBotSala(i),
        SesionAnfitrion anfitrion => anfitrion.AsientoEsBotSala(i),
        _                         => false,
    };

    /// <summary>Se le puede mandar pedido de amistad desde la sala: no se le pidió ya en esta sala, no es amigo
    /// y no te mandó él uno que esté esperando.</summary>
    private bool PuedoAgregarAmigo(string nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) return false;
        // Names already asked in this room are stored in upper case, so this check ignores case.
        if (_amigoPedidoEnSala.Contains(nombre.ToUpperInvariant())) return false;
        return !_amigosReal.Any(a => a.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase))
               && !_pendientesReal.Any(a => a.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Cuántas solicitudes de amistad se avisan (cero si el aviso está apagado).</summary>
    private int CuantasSolicitudes()
    {
        if (!PerfilLocal.AvisarSolicitudes) return 0;
        // Outside the demo the count is the real pending requests; the demo uses its own list.
        if (!Maqueta.Demo) return _pendientesReal.Count;
        return _solicitudes.Count;
    }

    /// <summary>Abre la tarjeta del amigo elegido y pide su fila del ranking al servidor.</summary>
    private void AbrirPerfilAmigo(string id, string nombre, bool con)
    {
        Sonidos.Reproducir("elegir");
        _perfilAmigoId = id; _perfilAmigoNombre = nombre;
        _perfilAmigoCon = con; _perfilAmigoFila = null; _perfilAmigoCargando = true;
        _ = Task.Run(async () =>
        {
            try
            {
                // The profile is looked for among the friends returned with the table; if the id
                // is not among them the card stays without a row.
                var tb = await RankingRed.PedirTabla("total", -1, false, id, 0, 50);
                RankingRed.Fila? fPerfil = null;
                if (tb != null) foreach (var a in tb.Amigos) if (a.Id == id) { fPerfil = a; break; }
                _perfilAmigoFila = fPerfil;
            }
            finally { _perfilAmigoCargando = false; }
        });
    }
}
