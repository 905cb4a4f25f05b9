/*
 * Draws each modal of the online screen and reads its input in the same call: the seat-swap offer,
 * the leave-room and go-private confirmations, the dropped-room notice, the friend invite list and
 * the arena picker. Each one dims the whole screen, paints a centred box with buttons, then checks
 * mouse clicks and the `_nav` confirm/back input. Answers come back as a true return value or by
 * clearing shared fields (`_confirmarSalir`, `_confirmarPrivada`, `_modalInvitar`, `_modalMapas`,
 * `_salaCortada`) that the rest of the screen reads. Drawing and input share one call, so a modal
 * only reacts while it keeps being called. `BotonModal` centres most buttons' label together with
 * its shortcut glyph.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Raylib_cs;

namespace Stab
{
    /// <summary>
    /// La Play online: eliges cómo armar la partida (sala pública o privada) y vas al lobby
    /// donde te unís a una sala con un código, salvo que ya estés en alguna (no podés tener dos
    /// salas a la vez). Una sola pantalla que navega todo.
    /// </summary>
    public sealed partial class PantallaOnline
    {
        /// <summary>"Quiere tu asiento": oferta para cambiar asiento. SÍ/NO con
        /// teclado A/B, Enter/Esc; el botón Volver responde NO.</summary>
        void ModalOfertaAsiento(SesionInvitado invitado)
        {
            var oferta = invitado?.OfertaAsiento;
            // Returns without drawing anything when there is no guest session or no pending offer;
            // of the offer's three elements only the first, the requester's name, is used here.
            if (oferta is not (var nombre, _, _))
            {
                return;
            }
            Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.72f));
            var caja = new Rectangle(Ui.Ancho / 2f - 240, Ui.Alto / 2f - 110, 480, 220);
            Raylib.DrawRectangleRec(caja, Paleta.Fondo);
            Raylib.DrawRectangleLinesEx(caja, 2f, Paleta.Acento);
            Ui.TextoEn("CAMBIO DE ASIENTO", caja.X + caja.Width / 2f, (int)caja.Y + 22, 22, Paleta.Acento);
            Ui.TextoEn($"{nombre} {Idioma.T("quiere tu asiento")}", caja.X + caja.Width / 2f, (int)caja.Y + 62, 18, Paleta.Texto);
            Ui.TextoEn("si aceptas, intercambian lugares (y equipos)", caja.X + caja.Width / 2f, (int)caja.Y + 90, 13, Paleta.TextoTenue);
            var si = new Rectangle(caja.X + 60, caja.Y + 140, 170, 44);
            var no = new Rectangle(caja.X + 250, caja.Y + 140, 170, 44);
            var encimaSi = Raylib.CheckCollisionPointRec(Ui.Mouse, si);
            var encimaNo = Raylib.CheckCollisionPointRec(Ui.Mouse, no);
            var gSi = Glifos.AnchoAtajo("A");
            var gNo = Glifos.AnchoAtajo("B");
            var wSi = Texto.Medir("ACEPTAR", 18);
            var wNo = Texto.Medir("NO", 18);
            // Centres the label plus its shortcut glyph as one group, with an 8 px gap only when
            // the glyph has width: label 80, glyph 20 gives a 108 px group starting 54 px left of
            // the button's centre.
            var xSi = si.X + si.Width / 2 - (wSi + (gSi > 0 ? gSi + 8 : 0)) / 2f;
            var xNo = no.X + no.Width / 2 - (wNo + (gNo > 0 ? gNo + 8 : 0)) / 2f;
            Raylib.DrawRectangleRec(si, encimaSi ? Paleta.Acento : Paleta.ConAlfa(Paleta.Acento, 0.85f));
            Texto.Dibujar("ACEPTAR", (int)xSi, (int)si.Y + 13, 18, Paleta.Fondo);
            Glifos.Atajo(xSi + wSi + 8, si.Y + 9, "A", sobreClaro: true);
            Raylib.DrawRectangleLinesEx(no, encimaNo ? 2f : 1f, Paleta.Peligro);
            Texto.Dibujar("NO", (int)xNo, (int)no.Y + 13, 18, Paleta.Peligro);
            Glifos.Atajo(xNo + wNo + 8, no.Y + 9, "B", sobreClaro: false);
            // Accepting is checked first, so if confirm and back both fire in the same frame only
            // the acceptance is sent.
            if ((encimaSi && Raylib.IsMouseButtonPressed(MouseButton.Left)) || _nav.Confirmar())
            {
                invitado.ResponderCambio(true);
            }
            else if ((encimaNo && Raylib.IsMouseButtonPressed(MouseButton.Left)) || _nav.Volver())
            {
                invitado.ResponderCambio(false);
            }
        }

        /// <summary>Modal "abandonar la sala" (sala ABIERTA): SALIR-CERRAR sigue, QUEDARME vuelve.
        /// true cuando el anfitrión eligió salir.</summary>
        bool ModalSalirSala(bool abiertaAlEmpezar)
        {
            Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.78f));
            var caja = new Rectangle(Ui.Ancho / 2f - 230, Ui.Alto / 2f - 76, 460, 152);
            Raylib.DrawRectangleRec(caja, Paleta.Fondo);
            Raylib.DrawRectangleLinesEx(caja, 2f, Paleta.Peligro);
            Ui.TextoEn("ABANDONAR LA SALA", caja.X + caja.Width / 2f, (int)caja.Y + 30, 22, Paleta.Peligro);
            var si = new Rectangle(caja.X + 34, caja.Y + 80, 186, 46);
            var no = new Rectangle(caja.X + 240, caja.Y + 80, 186, 46);
            var encimaSi = Raylib.CheckCollisionPointRec(Ui.Mouse, si);
            var encimaNo = Raylib.CheckCollisionPointRec(Ui.Mouse, no);
            var gSi = Glifos.AnchoAtajo("A");
            var gNo = Glifos.AnchoAtajo("B");
            BotonModal(si, Idioma.Salir, encimaSi, Paleta.Peligro, "A", gSi);
            BotonModal(no, "QUEDARME", encimaNo, Paleta.Acento, "B", gNo);
            var clic = Raylib.IsMouseButtonPressed(MouseButton.Left);
            // Input only counts when `abiertaAlEmpezar` is true; otherwise the modal is still
            // drawn but every answer is ignored and false is returned.
            if (abiertaAlEmpezar && (_nav.Confirmar() || (clic && encimaSi)))
            {
                _confirmarSalir = false;
                return true;
            }
            // Choosing to stay clears `_confirmarSalir` but still returns false, so the caller
            // sees the modal close only through that field.
            if (abiertaAlEmpezar && (_nav.Volver() || (clic && encimaNo)))
            {
                _confirmarSalir = false;
            }
            return false;
        }

        /// <summary>Modal "pasar a privada": confirma con la
        /// cara Sur/A (CONFIRMAR) o las Este/B/Volver (CANCELAR). true cuando confirmó.</summary>
        bool ModalPasarAPrivada(bool abiertaAlEmpezar)
        {
            Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.78f));
            var caja = new Rectangle(Ui.Ancho / 2f - 250, Ui.Alto / 2f - 92, 500, 184);
            Raylib.DrawRectangleRec(caja, Paleta.Fondo);
            Raylib.DrawRectangleLinesEx(caja, 2f, Paleta.Peligro);
            Ui.TextoEn("PASAR LA SALA A PRIVADA", caja.X + caja.Width / 2f, (int)caja.Y + 30, 22, Paleta.Peligro);
            Ui.TextoEn("en privado la partida NO suma ranking", caja.X + caja.Width / 2f, (int)caja.Y + 72, 15, Paleta.Texto);
            var si = new Rectangle(caja.X + 34, caja.Y + 118, 196, 46);
            var no = new Rectangle(caja.X + 270, caja.Y + 118, 196, 46);
            var encimaSi = Raylib.CheckCollisionPointRec(Ui.Mouse, si);
            var encimaNo = Raylib.CheckCollisionPointRec(Ui.Mouse, no);
            var gSi = Glifos.AnchoAtajo("A");
            var gNo = Glifos.AnchoAtajo("B");
            BotonModal(si, "CONFIRMAR", encimaSi, Paleta.Peligro, "A", gSi);
            BotonModal(no, "CANCELAR", encimaNo, Paleta.Acento, "B", gNo);
            var clic = Raylib.IsMouseButtonPressed(MouseButton.Left);
            // Same gating as the leave modal: with `abiertaAlEmpezar` false the buttons are drawn
            // but cannot answer.
            if (abiertaAlEmpezar && (_nav.Confirmar() || (clic && encimaSi)))
            {
                _confirmarPrivada = false;
                return true;
            }
            // Cancelling clears `_confirmarPrivada` and returns false; only confirming returns
            // true.
            if (abiertaAlEmpezar && (_nav.Volver() || (clic && encimaNo)))
            {
                _confirmarPrivada = false;
            }
            return false;
        }

        /// <summary>Cartel fijo: tu sala se cerró (perdiste la conexión, te expulsaron, etc.).</summary>
        void CartelSalaCortada()
        {
            Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.8f));
            // `_salaCortada` is the message shown; the text's Y uses integer division of
            // `Ui.Alto`, while the button below uses float division.
            Ui.TextoEn(_salaCortada, Ui.Ancho / 2f, Ui.Alto / 2 - 40, 28, Paleta.Peligro);
            var btn = new Rectangle(Ui.Ancho / 2f - 100, Ui.Alto / 2f + 16, 200, 46);
            var encima = Raylib.CheckCollisionPointRec(Ui.Mouse, btn);
            var gAce = Glifos.AnchoAtajo("A");
            BotonModal(btn, "ENTENDIDO", encima, Paleta.Acento, "A", gAce);
            // Confirm, back or a click on the button all dismiss the notice by resetting the
            // message text.
            if (_nav.Confirmar() || _nav.Volver() || (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)))
            {
                _salaCortada = "";
            }
        }

        /// <summary>Botón de modal con su atajo de control dibujado (Sur A / Este B) al lado.</summary>
        static void BotonModal(Rectangle r, string texto, bool encima, Color color, string boton, float g)
        {
            var w = Texto.Medir(texto, 18);
            // Same centring as the seat offer: label width plus glyph width plus 8 px gap when the
            // glyph has width, with the group centred in `r`.
            var x = r.X + r.Width / 2f - (w + (g > 0 ? g + 8 : 0)) / 2f;
            // Hover raises the fill's opacity from 0.06 to 0.20 and the border from 1 to 2 px.
            Raylib.DrawRectangleRec(r, Paleta.ConAlfa(color, encima ? 0.20f : 0.06f));
            Raylib.DrawRectangleLinesEx(r, encima ? 2f : 1f, color);
            Texto.Dibujar(texto, (int)x, (int)r.Y + 14, 18, color);
            // Unlike the accept button in the seat offer, this always passes sobreClaro false.
            Glifos.Atajo(x + w + 8, r.Y + 10, boton, sobreClaro: false);
        }

        /// <summary>Modal de la sala ABIERTA: invitar amigos logueados (los que están en línea primero,
        /// se actualizan solos cada rato). En cada fila se dibuja su estado online (punto verde/gris) y
        /// "EN LINEA" si está conectado ahora mismo.</summary>
        void ModalInvitarAmigos(Juego juego, ISesion sesion)
        {
            if (!_modalInvitar)
            {
                return;
            }
            // The friend list is refreshed on every call while the modal is open, before it is
            // sorted and drawn.
            RefrescarAmigos();
            Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.78f));
            var caja = new Rectangle(Ui.Ancho / 2f - 240, 120, 480, 480);
            Raylib.DrawRectangleRec(caja, Paleta.Fondo);
            Raylib.DrawRectangleLinesEx(caja, 2f, Paleta.Acento);
            Ui.TextoEn("INVITAR AMIGOS", caja.X + caja.Width / 2f, (int)caja.Y + 18, 22, Paleta.Texto);

            // En línea primero, y después en orden alfabético.
            var lista = _amigosReal.OrderByDescending(a => a.Con).ThenBy(a => a.Nombre).ToList();
            // `OrderByDescending` on a bool puts online friends (true) first, and `ThenBy` sorts
            // each group by name: offline "Ana" and online "Zoe" come out as Zoe, Ana.
            if (lista.Count == 0)
            {
                Ui.TextoEn("todavia no tienes amigos agregados", caja.X + caja.Width / 2f, (int)caja.Y + 200, 15, Paleta.TextoTenue);
            }
            // At most nine rows are drawn and handled; friends past the ninth in the sorted order
            // cannot be invited from here.
            var filas = lista.Take(9).ToList();
            if (filas.Count > 0)
            {
                var mv = _nav.Vertical();
                if (mv != 0)
                {
                    // The focus moves by the vertical input and stays within the rows: with 3 rows
                    // and focus 2, moving down keeps it at 2.
                    _focoInvitar = Math.Clamp(_focoInvitar + mv, 0, filas.Count - 1);
                }
            }
            // Clamped again every call because the list can shrink after a refresh; with no rows
            // the focus resets to 0.
            _focoInvitar = filas.Count == 0 ? 0 : Math.Clamp(_focoInvitar, 0, filas.Count - 1);
            var y = caja.Y + 60;
            for (var i = 0; i < filas.Count; i++)
            {
                var a = filas[i];
                var r = new Rectangle(caja.X + 20, y, caja.Width - 40, 40);
                // Keyboard focus only highlights when the mouse is not in charge; the
                // non-short-circuit `&` gives the same result as `&&` here.
                var foco = _focoInvitar == i & !Ui.MandaElMouse;
                // A row counts as highlighted either when the mouse is over it or when it has
                // keyboard focus.
                var encima = Raylib.CheckCollisionPointRec(Ui.Mouse, r) || foco;
                Raylib.DrawRectangleRec(r, Paleta.ConAlfa(Color.White, encima ? 0.06f : 0.03f));
                Raylib.DrawRectangleLinesEx(r, foco ? 2f : 1f, encima ? Paleta.Acento : Paleta.Pared);
                // Estado online: punto verde si está en línea ahora, gris si no.
                if (a.Con)
                {
                    Raylib.DrawCircle((int)r.X + 18, (int)r.Y + 20, 5, Bien);
                }
                else
                {
                    Raylib.DrawCircleLines((int)r.X + 18, (int)r.Y + 20, 5, Paleta.ConAlfa(Paleta.TextoTenue, 0.6f));
                }
                Texto.Dibujar(a.Nombre, (int)r.X + 32, (int)r.Y + 11, 16, a.Con ? Paleta.Texto : Paleta.ConAlfa(Paleta.TextoTenue, 0.8f));
                if (a.Con)
                {
                    var anch = Texto.Medir(a.Nombre, 16);
                    Texto.Dibujar("EN LINEA", (int)r.X + 40 + anch, (int)r.Y + 14, 11, Paleta.ConAlfa(Bien, 0.8f));
                }
                // `_invitadosASala` holds the friend ids invited during this opening of the modal
                // and decides the INVITADO/INVITAR label.
                var yaInvitado = _invitadosASala.Contains(a.Id);
                var est = yaInvitado ? "INVITADO" : "INVITAR";
                var anc = Texto.Medir(est, 14);
                Texto.Dibujar(est, (int)(r.X + r.Width) - anc - 12, (int)r.Y + 12, 14, yaInvitado ? Bien : encima ? Paleta.Acento : Paleta.TextoTenue);
                // An invite goes out only once per friend while the modal stays open, because of
                // the !yaInvitado check. It also needs a non-empty room code, and without one the click
                // does nothing.
                if (((Raylib.CheckCollisionPointRec(Ui.Mouse, r) && Raylib.IsMouseButtonPressed(MouseButton.Left)) || (foco && _nav.Confirmar())) && !yaInvitado)
                {
                    var miCodigo = sesion.Codigo;
                    if (miCodigo != null && miCodigo.Length > 0)
                    {
                        _invitadosASala.Add(a.Id);
                        var quien = a.Id;
                        // The id is copied into `quien` before the lambda, and the invite runs on
                        // the thread pool without being awaited, so this frame does not wait on
                        // the network and the friend is marked invited even before it completes.
                        Task.Run(() => AmigosRed.Invitar(quien, miCodigo));
                        Sonidos.Reproducir("elegir");
                        Avisar(Idioma.T("invitacion mandada a") + " " + a.Nombre);
                    }
                }
                y += 46;
            }
            // Cerrar la lista (queda la sala abierta).
            var cerrar = new Rectangle(caja.X + caja.Width / 2f - 90, caja.Y + caja.Height - 60, 180, 40);
            var encCerrar = Raylib.CheckCollisionPointRec(Ui.Mouse, cerrar);
            var gB = Glifos.AnchoAtajo("B");
            var wC = Texto.Medir("CERRAR", 16);
            var xC = cerrar.X + cerrar.Width / 2f - (wC + (gB > 0 ? gB + 8 : 0)) / 2f;
            Raylib.DrawRectangleLinesEx(cerrar, encCerrar ? 2f : 1f, encCerrar ? Paleta.Texto : Paleta.Pared);
            Texto.Dibujar("CERRAR", (int)xC, (int)cerrar.Y + 11, 16, encCerrar ? Paleta.Texto : Paleta.TextoTenue);
            Glifos.Atajo(xC + wC + 8, cerrar.Y + 8, "B", sobreClaro: false);
            // Closing is allowed by click or back input at any time, even with no rows.
            if ((encCerrar && Raylib.IsMouseButtonPressed(MouseButton.Left)) || _nav.Volver())
            {
                _modalInvitar = false;
                // Clearing the invited set and the focus means that reopening the modal shows
                // every friend as invitable again, starting at the first row.
                _invitadosASala.Clear();
                _focoInvitar = 0;
            }
        }

        /// <summary>Modal de eleccion de arena: grilla de mapas con preview pintado.
        /// `salaViva`: cambia la arena en vivo de la sala abierta.</summary>
        void ModalMapas(Juego juego, ISesion salaViva = null)
        {
            Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.78f));
            var caja = new Rectangle(Ui.Ancho / 2f - 430, 60, 860, 580);
            Raylib.DrawRectangleRec(caja, Paleta.Fondo);
            Raylib.DrawRectangleLinesEx(caja, 2f, Paleta.Acento);
            Ui.TextoEn("ELIGE LA ARENA", caja.X + caja.Width / 2f, (int)caja.Y + 14, 22, Paleta.Texto);
            var tablero = new Rectangle(caja.X + 30, caja.Y + 52, caja.Width - 60, caja.Height - 106);
            // `Correr` draws the map grid inside `tablero` and handles its input; it yields an
            // index only on the frame a map is picked, otherwise nothing.
            var elegido = _selectorCrear.Correr(tablero, _nav, juego.Tiempo);
            if (elegido is int ar)
            {
                if (salaViva != null)
                {
                    // Con la sala abierta se cambia en vivo: indice directo (-1 = al azar).
                    int mapa = ar >= 0 ? ar : salaViva.Sim.Modo == ModoDeJuego.Futbol ? Mapa.CanchaAlAzar() : Random.Shared.Next(Mapa.Cuantos);
                    (salaViva as SesionAnfitrion)?.CambiarArena(mapa);
                    (salaViva as SesionInvitado)?.MandarArena(mapa);
                    Avisar(Idioma.T("arena:") + " " + Idioma.T(PantallaMapa.Armada(mapa).Nombre));
                }
                else
                {
                    // Without a live room the pick, including -1 for random, is only stored in
                    // `_crearArena`.
                    _crearArena = ar;
                }
                _modalMapas = false;
                Sonidos.Reproducir("elegir");
                // Returning here skips drawing and checking the VOLVER button on the frame a map
                // is chosen.
                return;
            }
            // VOLVER (raton).
            var btnv = new Rectangle(caja.X + caja.Width / 2f - 90, caja.Y + caja.Height - 46, 180, 36);
            var encV = Raylib.CheckCollisionPointRec(Ui.Mouse, btnv);
            Raylib.DrawRectangleLinesEx(btnv, encV ? 2f : 1f, encV ? Paleta.Texto : Paleta.Pared);
            var ancV = Texto.Medir("VOLVER", 16);
            Texto.Dibujar("VOLVER", (int)(btnv.X + btnv.Width / 2 - ancV / 2f), (int)btnv.Y + 9, 16, encV ? Paleta.Texto : Paleta.TextoTenue);
            // A mouse click on VOLVER always closes the modal; back input is ignored while the
            // selector is taking text or the on-screen keyboard is active, so those keystrokes do
            // not close it.
            if ((encV && Raylib.IsMouseButtonPressed(MouseButton.Left))
                || (!_selectorCrear.Escribiendo && !TecladoModal.Activo && _nav.Volver()))
            {
                _modalMapas = false;
            }
        }
    }
}
