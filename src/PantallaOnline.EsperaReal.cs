using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Las salas online de STAB: crear una, buscar una con su codigo o entrar al azar.
/// El motor de la partida es el mismo de Equipos: la red solo decide que asientos
/// gobierna este equipo y le manda a la sala lo que el jugador mueve.
/// </summary>
public sealed partial class PantallaOnline
{
    /// <summary>Sala de espera real: planilla de la sala, asientos y el boton de empezar.</summary>
    private void VistaEsperaReal(Juego juego, ISesion sesion)
    {
        SonarListos(sesion);

        // === Estado que arrastra el frame anterior ============================
        // Menus y modales abiertos en el frame anterior: congelan la espera.
        bool menuAcc = _paletaEsp.Abierta >= 0 || _menuAsiento >= 0, confirmarAnt = _confirmarSalir, perfilAnt = _perfilSala.Length > 0;
        bool modalMapasAnt = _modalMapas;

        // La privacidad de la sala le llega a este equipo por la foto (SalaPublica);
        // si es privada y el aviso todavia no se vio, mostrarlo.
        bool salaPublica = sesion is SesionInvitado siP ? siP.SalaPublica : sesion is not SesionAnfitrion saP || saP.SalaPublica;
        if (!salaPublica && !_avisoPrivadaEnSala && !PerfilLocal.AvisoPrivadaVisto && !ModalSalaPrivada.Activo && !string.IsNullOrEmpty(sesion.Codigo))
        {
            // The previous frame's privacy goes in, so the notice can tell whether the room has
            // just turned private. The notice is forced only once there is a room code and neither
            // this room nor the player profile has already seen it.
            ModalSalaPrivada.Forzar(_eraPublica);
        }
        // This is stored after the check, so the next frame compares against this frame's value.
        _eraPublica = salaPublica;

        // This is built from last frame's flags. The click that opens or closes a modal therefore
        // never also reaches the room behind it.
        bool modalAnt = _confirmarSalir || _confirmarPrivada || ModalSalaPrivada.Activo || _modalInvitar || _modalMapas;
        bool confirmarPrivAnt = _confirmarPrivada;
        // Mientras hay un modal encima de la sala, sus clics no deben llegarle a
        // las cards chicas de apodo/aspecto del fondo.
        Navegador.Silencio = modalAnt;
        // The room only takes a left click when no modal was open in the previous frame. Every
        // click handler below uses this value instead of reading the mouse again.
        bool clicSala = !modalAnt && Raylib.IsMouseButtonPressed(MouseButton.Left);

        RefrescarAmigos();   // los que NO estan en la sala, espejados por la red

        // === Pruebas ===========================================================
        if (MenuAsientoDePrueba >= 0)
        {
            // This test hook forces the seat menu open on a given seat.
            _menuAsiento = MenuAsientoDePrueba;
        }
        if (SalirDePrueba)
        {
            _confirmarSalir = true;
        }
        if (EnfriandoDePrueba)
        {
            // This places the last change 2 s in the past, so about 3 s of the 5 s cooldown
            // remain.
            _ultimoCambio = juego.Tiempo - 2f;
        }
        if (AvisoPrivadaDePrueba && !ModalSalaPrivada.Activo && !_avisoPrivadaEnSala)
        {
            ModalSalaPrivada.Forzar(false);
        }
        if (ConfirmarPrivadaDePrueba)
        {
            _confirmarPrivada = true;
        }
        if (PerfilPuestoDePrueba >= 0 && _perfilSala.Length == 0)
        {
            // Guardado por apodo, como hace la red (PerfilDeSala indexa por nombre).
            _perfilSala = "LEO";
            _perfilSalaPuesto = PerfilPuestoDePrueba;
            _perfilSalaFila = new RankingRed.Fila("prueba", "LEO", 4820, 96, 61, 7, 2, 3, 5);
            _perfilSalaCargando = false;
        }

        // Whether this end is the host is read once here and used for the rest of the frame.
        bool anfitrion = sesion.SoyAnfitrion;
        BarraSuperior(juego, "SALA DE ESPERA", () => _confirmarSalir = true, null, true);

        // === Sin sala: el host todavia se esta creando la partida ==============
        if (string.IsNullOrEmpty(sesion.Codigo))
        {
            // La sala no existe (negado o recien empezando): no queda modal de
            // espera de privacidad al que esperar, ni de salida.
            _confirmarSalir = false;
            // With no room yet, none of the room's own modals can stay pending. This stops a stale
            // one from appearing when the code arrives.
            _confirmarPrivada = false;
            _avisoPrivadaEnSala = false;
            Rectangle placeholder = Contenido;
            Ui.TextoEn("PREPARANDO LA SALA...", placeholder.X + placeholder.Width / 2f, (int)(placeholder.Y + placeholder.Height / 2f - 20f), 24, Paleta.Texto);
            Ui.TextoEn(sesion.Mensaje, placeholder.X + placeholder.Width / 2f, (int)(placeholder.Y + placeholder.Height / 2f + 14f), 16, Paleta.TextoTenue);
            if (_nav.Volver())
            {
                // The return skips the profile card, so leaving from here draws nothing more.
                ConfirmarSalida();
                return;
            }

            // The profile card still shows while the room is being prepared.
            Ficha(juego, anfitrion ? "ANFITRION" : "INVITADO");
            return;
        }

        // === La planilla de la partida =========================================
        Simulacion sim = sesion.Sim;
        int cupo = sesion.Cupo;
        bool porEquipos = sim.PorEquipos;
        Color verde = new(92, 184, 92, 255);
        ColorPersonaje eq0 = Paleta.Personaje(sesion.Sim.ColoresEquipo[0]), eq1 = Paleta.Personaje(sesion.Sim.ColoresEquipo[1]);
        Color t0 = eq0.Tono, t1 = eq1.Tono;
        // This is the master seat. Sessions that are neither guest nor host use seat 0.
        int master = sesion is SesionInvitado iz ? iz.AsientoMaster : sesion is SesionAnfitrion ia ? ia.AsientoMaster : 0;
        // The host always counts as master, so both of them get the master's controls.
        bool soyMaster = anfitrion || (sesion is SesionInvitado iq && iq.SoyMaster);
        // This is the time left on the seat-change cooldown. Example: a change at t=10 s read at
        // t=12 s gives 5 - 2 = 3 s; once it reaches 0 or less, the player may move again.
        float enfriamiento = SesionAnfitrion.EnfriamientoCambio - (juego.Tiempo - _ultimoCambio);
        bool enfriando = enfriamiento > 0f;

        // Seats use two columns in team mode or with more than two places. Otherwise they are one
        // full-width list.
        bool dosColumnas = porEquipos || cupo > 2;

        // Only a guest counts as connected here. The host never swaps seats through the network.
        bool conectado = sesion is SesionInvitado;
        // The team colours are dimmed to 32% while the cooldown runs.
        float atenuar = enfriando ? 0.32f : 1f;

        // Mi aspecto viaja por la sala: si cambio, avisar.
        if (sesion is SesionInvitado iy)
        {
            Aspecto mio = iy.MiAspecto;
            // The look is sent only when it differs from the room's copy, not every frame.
            if (!mio.Equals(juego.Aspecto1))
            {
                iy.AvisarAspecto(juego.Aspecto1);
            }
        }

        // === Cabecera: el modo y la arena ======================================
        float y = Contenido.Y + 2f;
        Texto.Dibujar(Idioma.T(ModosDeJuego.Nombre(sim.Modo)) + "  -  " + Idioma.T("ARENA") + " " + Idioma.T(sim.Mapa.Nombre), (int)Contenido.X, (int)y, 16, Paleta.Texto);
        string contador = OcupadosReal(sesion) + " / " + cupo + " " + Idioma.T("JUGADORES");
        int contadorAn = Texto.Medir(contador, 16);
        Texto.Dibujar(contador, (int)(Contenido.X + Contenido.Width) - contadorAn, (int)y, 16, Paleta.TextoTenue);
        y += 26f;

        // === Codigo de la sala, invitar amigos y privacidad ====================
        // El codigo se COPIA (ni el host ni el invitado lo pueden escribir), y al
        // lado quedan INVITAR AMIGOS y la privacidad, a la misma altura.
        Rectangle codigoRec = new(Contenido.X, y, 320f, 44f);
        bool sobreCodigo = Raylib.CheckCollisionPointRec(Ui.Mouse, codigoRec);
        Raylib.DrawRectangleRec(codigoRec, Paleta.ConAlfa(Paleta.Acento, sobreCodigo ? 0.16f : 0.06f));
        Raylib.DrawRectangleLinesEx(codigoRec, sobreCodigo ? 2f : 1f, sobreCodigo ? Paleta.Acento : Paleta.Pared);
        Texto.Dibujar("CODIGO DE SALA", (int)codigoRec.X + 10, (int)codigoRec.Y + 5, 10, Paleta.TextoTenue);
        // The code is drawn with a space between characters; a null code draws as empty text.
        Texto.Dibujar(string.Join(" ", (sesion.Codigo ?? "").ToCharArray()), (int)codigoRec.X + 10, (int)codigoRec.Y + 17, 22, Paleta.Acento);
        if (Ui.MandaElMouse)
        {
            // The COPY label and its icon show only when the mouse is in charge. A controller user
            // has no pointer to aim at the box.
            int copiarAn = Texto.Medir("COPIAR", 12);
            Texto.Dibujar("COPIAR", (int)(codigoRec.X + codigoRec.Width) - copiarAn - 12, (int)codigoRec.Y + 17, 12, sobreCodigo ? Paleta.Texto : Paleta.TextoTenue);
            Raylib.DrawRectangleLines((int)(codigoRec.X + codigoRec.Width) - copiarAn - 32, (int)codigoRec.Y + 16, 10, 12, sobreCodigo ? Paleta.Texto : Paleta.TextoTenue);
            Raylib.DrawRectangleLines((int)(codigoRec.X + codigoRec.Width) - copiarAn - 36, (int)codigoRec.Y + 20, 10, 12, sobreCodigo ? Paleta.Texto : Paleta.TextoTenue);
        }
        if (sobreCodigo && clicSala)
        {
            // The clipboard gets an empty string if the code is null.
            Raylib.SetClipboardText(sesion.Codigo ?? "");
            Sonidos.Reproducir("elegir");
            Avisar(Idioma.T("codigo") + " " + sesion.Codigo + " " + Idioma.T("copiado"));
        }

        // INVITAR AMIGOS, a la misma altura que la cajita del codigo.
        Rectangle amigosRec = new(Contenido.X + 336f, y, 200f, 44f);
        bool sobreAmigos = Raylib.CheckCollisionPointRec(Ui.Mouse, amigosRec);
        Raylib.DrawRectangleRec(amigosRec, Paleta.ConAlfa(Bien, sobreAmigos ? 0.22f : 0.08f));
        Raylib.DrawRectangleLinesEx(amigosRec, sobreAmigos ? 2f : 1f, sobreAmigos ? Bien : Paleta.Pared);
        float atajoY = Glifos.AnchoAtajo("Y");
        Texto.Dibujar("INVITAR AMIGOS", (int)amigosRec.X + 20, (int)amigosRec.Y + 14, 16, sobreAmigos ? Paleta.Texto : Bien);
        if (atajoY > 0f)
        {
            Glifos.Atajo(amigosRec.X + amigosRec.Width - atajoY - 10f, amigosRec.Y + 9f, "Y", false);
        }
        // && binds tighter than ||, so the check is: a click on the button, or the Y shortcut when
        // nothing else has focus. Either way it only opens with a signed-in account.
        if ((sobreAmigos && clicSala || (!_editando && !_focoFicha && !_modalInvitar && BotonY())) && CuentaLocal.SesionAbierta)
        {
            _modalInvitar = true;   // con el token al fondo, el modal muestra los amigos al toque
            _amigosReloj = 99f;
        }

        // PUBLICA / PRIVADA: el anfitrion la alterna; los demas la ven.
        Rectangle privacidadRec = new(Contenido.X + 552f, y, 168f, 44f);
        // Both the host and the master get the crown and may switch privacy. Everyone else only
        // sees the state.
        bool soyDuenia = sesion.SoyAnfitrion || soyMaster;   // el que puso la sala y el MASTER: estrella y poder de alternar
        bool enPrivacidad = soyDuenia && Raylib.CheckCollisionPointRec(Ui.Mouse, privacidadRec);
        Raylib.DrawRectangleRec(privacidadRec, Paleta.ConAlfa(salaPublica ? Paleta.Acento : Paleta.Peligro, enPrivacidad ? 0.18f : 0.07f));
        Raylib.DrawRectangleLinesEx(privacidadRec, enPrivacidad ? 2f : 1f, salaPublica ? Paleta.ConAlfa(Paleta.Acento, 0.8f) : Paleta.ConAlfa(Paleta.Peligro, 0.8f));
        Texto.Dibujar("SALA", (int)privacidadRec.X + 12, (int)privacidadRec.Y + 5, 10, Paleta.TextoTenue);
        Texto.Dibujar(salaPublica ? "PUBLICA" : "PRIVADA", (int)privacidadRec.X + 12, (int)privacidadRec.Y + 17, 20, salaPublica ? Paleta.Acento : Paleta.Peligro);
        if (soyDuenia)
        {
            IconoCorona(privacidadRec.X, privacidadRec.Y + privacidadRec.Height + 5f);   // la estrella pintada, no la letra S
            Texto.Dibujar("CAMBIAR", (int)privacidadRec.X + 20, (int)(privacidadRec.Y + privacidadRec.Height) + 4, 11, enPrivacidad ? Paleta.Texto : Paleta.TextoTenue);
        }
        if (enPrivacidad && clicSala)
        {
            if (salaPublica)
            {
                // Going private needs a confirm, because the shared code stops working for
                // outsiders. Going public happens at once.
                _confirmarPrivada = true;   // pasar a privada no se hace de un toque: se confirma
            }
            else
            {
                (sesion as SesionAnfitrion)?.AlternarPublica();
                (sesion as SesionInvitado)?.AlternarPublica();
                // Only one of the two calls above can run, since the session is either host or
                // guest.
                Sonidos.Reproducir("elegir");
            }
        }

        float cartaAncho = dosColumnas ? (Contenido.Width / 2f) - 8f : Contenido.Width;
        float cartaAlto = 54f;
        float huecoAsientos = 10f;
        // In two columns, seats pair up per row: 5 seats give ceil(5/2) = 3 rows.
        float bloques = dosColumnas ? MathF.Ceiling((float)cupo / 2f) : cupo;
        // This estimates the block's total height: team chips, seat rows, base margin, the guest's
        // LISTO button and the host's goal selector. Example: a guest in team mode with 4 seats
        // gets 30 + 2·64 + 68 + 70 = 296.
        float altoBloque = (porEquipos ? 30f : 0f) + (bloques * (cartaAlto + huecoAsientos)) + 68f + (sesion is SesionInvitado ? 70f : 0f) + (anfitrion && ModosDeJuego.EsEquiposStab(sim.Modo) ? 64f : 0f);
        float arriba = y + 62f, abajo = AccionY - 24f;   // AccionY = el borde de arriba de la barra de botones
        // The block is centred between the code row and the action bar. Max(0, …) keeps it from
        // rising above the code row when space runs out.
        y = arriba + MathF.Max(0f, ((abajo - arriba) - altoBloque) / 2f);

        // === CHIPS de color por equipo (nadie puede repetir color con el rival) ============
        Rectangle[] chips = new Rectangle[2];
        bool[] chipLibre = new bool[2];
        if (porEquipos)
        {
            for (int e = 0; e < 2; e++)
            {
                ColorPersonaje cp = e == 0 ? eq0 : eq1;
                // A chip can be used by the host or master, or by a guest who is captain of that
                // team.
                chipLibre[e] = soyMaster || (sesion is SesionInvitado ir && ir.SoyCapitan(e));   // el equipo es del capitan; el anfitrion y el master mandan en los dos
                // Chip 1 starts where the right seat column starts, so each chip sits above its
                // own team's seats.
                chips[e] = new Rectangle(e == 0 ? Contenido.X : Contenido.X + (Contenido.Width / 2f) + 8f, y - 4f, 190f, 26f);
                bool chipSobre = chipLibre[e] && Raylib.CheckCollisionPointRec(Ui.Mouse, chips[e]);
                Color tc = Paleta.ConAlfa(cp.Tono, atenuar);
                Raylib.DrawRectangleRec(chips[e], Paleta.ConAlfa(cp.Tono, (chipSobre ? 0.22f : 0.1f) * atenuar));
                Raylib.DrawRectangleLinesEx(chips[e], chipSobre ? 2f : 1f, Paleta.ConAlfa(cp.Tono, 0.8f * atenuar));
                Raylib.DrawRectangle((int)chips[e].X + 6, (int)chips[e].Y + 6, 14, 14, tc);
                Texto.Dibujar(Idioma.T("EQUIPO") + " " + Idioma.T(cp.Nombre).ToUpperInvariant(), (int)chips[e].X + 26, (int)chips[e].Y + 6, 13, tc);

                if (_focoChip == e && !Ui.MandaElMouse)
                {
                    Raylib.DrawRectangleLinesEx(new Rectangle(chips[e].X - 3f, chips[e].Y - 3f, chips[e].Width + 6f, chips[e].Height + 6f), 2f, Paleta.Acento);
                }

                if (chipSobre && clicSala)
                {
                    _paletaEsp.Alternar(e);
                    Sonidos.Reproducir("elegir");
                }
            }
            // This pushes the seats below the chips, but only when the chips are drawn.
            y += 26f;
        }

        // === El cursor del mando por la sala ===================================
        bool puedeCambiarPuesto = porEquipos && conectado && !enfriando;
        // The cursor only moves the room when nothing else holds input: no editing, profile card,
        // invite modal, seat menu, colour palette or pending seat offer.
        bool cursorLibre = !_editando && !_focoFicha && !_modalInvitar && _menuAsiento < 0 && _paletaEsp.Abierta < 0 && !((sesion as SesionInvitado)?.OfertaAsiento).HasValue;

        bool focoPuedeChip = porEquipos && (chipLibre[0] || chipLibre[1]);
        // This is set when the cursor pushes past the room's right edge, and is handled after the
        // buttons.
        bool llegue = false;   // el cursor quiso ir mas alla del ultimo foco util

        if (cursorLibre)
        {
            int dx = _nav.Horizontal();
            int dy = _nav.Vertical();
            if (_focoListo)
            {
                if (dy < 0)
                {
                    _focoListo = false;
                    if (soyDuenia)
                    {
                        _focoArena = true;
                    }
                    else
                    {
                        // Above LISTO is the arena box for an owner. Anyone else goes straight to
                        // a seat, or to nothing when they cannot act on seats.
                        _focoAsiento = (conectado || soyMaster) ? FocoInicio() : -1;
                    }
                    Sonidos.Reproducir("mover");
                }
                else if (dx > 0)
                {
                    llegue = true;   // a la derecha ya no hay nada: la ficha de al lado
                }
            }
            else if (_focoArena)
            {
                if (dy < 0)
                {
                    _focoArena = false;
                    _focoAsiento = (conectado || soyMaster) ? FocoInicio() : -1;
                    Sonidos.Reproducir("mover");
                }
                else if (dy > 0 && sesion is SesionInvitado)
                {
                    _focoArena = false;
                    _focoListo = true;
                    Sonidos.Reproducir("mover");
                }
                else if (dx > 0)
                {
                    // A la derecha de la arena ya no hay nada que buscar: la ficha de al lado.
                    llegue = true;
                }
            }
            else if (_focoChip >= 0)
            {
                if (dx > 0)
                {
                    if (_focoChip == 0 && chipLibre[1])
                    {
                        _focoChip = 1;
                        Sonidos.Reproducir("mover");
                    }
                    else
                    {
                        llegue = true;   // ultimo chip a la derecha: ya no hay nada util
                    }
                }
                else if (dx < 0 && _focoChip == 1 && chipLibre[0])
                {
                    _focoChip = 0;
                    Sonidos.Reproducir("mover");
                }

                if (dy > 0 && (conectado || soyMaster))
                {
                    // Al primer asiento de la columna del chip en el que pueda actuar;
                    // si no hay, al primer asiento ajeno.
                    int baja = -1;
                    // This walks down the chip's column row by row. The fila*2 < cupo+2 bound
                    // covers every row that can hold a seat, even when the seat count is odd.
                    for (int fila = 0; baja < 0 && fila * 2 < cupo + 2; fila++)
                    {
                        if (PuedoActuar(AsientosDeChip(_focoChip, fila)))
                        {
                            baja = AsientosDeChip(_focoChip, fila);
                        }
                    }
                    // No seat in that column can be acted on, so it falls back to the first seat
                    // that is not the player's. If there is none, focus stays on the chip.
                    if (baja < 0)
                    {
                        baja = PrimerAsientoAjeno();
                    }

                    if (baja >= 0)
                    {
                        _focoChip = -1;
                        _focoAsiento = baja;
                        Sonidos.Reproducir("mover");
                    }
                }

                // The palette opens in controller mode, starting from the team's current colour.
                if (_nav.Confirmar() && chipLibre[_focoChip])
                {
                    _paletaEsp.AbrirConMando(_focoChip, sim.ColoresEquipo[_focoChip]);
                }
            }
            else if (_focoAsiento >= 0)
            {
                // Con dos columnas, izquierda/derecha salta a la otra columna en
                // la misma altura; arriba/abajo recorre la propia.
                int columna = ColumnaDe(_focoAsiento);
                int fila = FilaDe(_focoAsiento);

                if (dx > 0)
                {
                    // Moving right is only possible from the left column, into the same row of the
                    // right column.
                    int derecha = dosColumnas && columna == 0 ? AsientosDeChip(1, fila) : -1;
                    if (PuedoActuar(derecha))
                    {
                        _focoAsiento = derecha;
                        Sonidos.Reproducir("mover");
                    }
                    else
                    {
                        // Moving right onto a seat that cannot be acted on also counts as reaching
                        // the edge, and hands focus to the card.
                        llegue = true;   // ultima columna: ya no hay a donde ir
                    }
                }
                else if (dx < 0 && dosColumnas && columna == 1)
                {
                    int izq = AsientosDeChip(0, fila);
                    if (PuedoActuar(izq))
                    {
                        _focoAsiento = izq;
                        Sonidos.Reproducir("mover");
                    }
                }

                if (dy != 0)
                {
                    int nuevaFila = fila + dy;
                    int encontrado = -1;
                    // This walks rows in the direction pressed and skips seats that cannot be
                    // acted on. It stops past the seat count or below row 0.
                    while (nuevaFila >= 0 && AsientosDeChip(columna, nuevaFila) < cupo + 1 && nuevaFila < cupo)
                    {
                        if (PuedoActuar(AsientosDeChip(columna, nuevaFila)))
                        {
                            encontrado = AsientosDeChip(columna, nuevaFila);
                            break;
                        }
                        nuevaFila += dy;
                    }

                    if (encontrado >= 0)
                    {
                        _focoAsiento = encontrado;
                        Sonidos.Reproducir("mover");
                    }
                    else if (dy > 0 && soyDuenia)
                    {
                        _focoArena = true;
                        _focoAsiento = -1;
                        Sonidos.Reproducir("mover");
                    }
                    else if (dy > 0 && sesion is SesionInvitado)
                    {
                        _focoListo = true;
                        _focoAsiento = -1;
                        Sonidos.Reproducir("mover");
                    }
                    else if (dy < 0 && focoPuedeChip)
                    {
                        // It prefers the chip above its own column, then whichever chip is usable.
                        _focoChip = chipLibre[columna] ? columna : (chipLibre[0] ? 0 : 1);
                        _focoAsiento = -1;
                        Sonidos.Reproducir("mover");
                    }
                }
            }
            else if (dx != 0 || dy != 0)
            {
                // With nothing focused, the first press lands on the first seat that is not the
                // player's, when there is one.
                if ((conectado || soyMaster) && PrimerAsientoAjeno() >= 0)
                {
                    _focoAsiento = PrimerAsientoAjeno();
                    Sonidos.Reproducir("mover");
                }
                else if (focoPuedeChip && dy < 0)
                {
                    _focoChip = chipLibre[0] ? 0 : 1;
                    Sonidos.Reproducir("mover");
                }
                else if (soyDuenia && dy != 0)
                {
                    _focoArena = true;
                    Sonidos.Reproducir("mover");
                }
                else if (sesion is SesionInvitado && dy != 0)
                {
                    _focoListo = true;
                    Sonidos.Reproducir("mover");
                }
                else if (dx > 0)
                {
                    llegue = true;   // no hay nada a la derecha: la ficha de al lado
                }
            }
        }

        // These clean-ups drop focus the player can no longer use, for example after losing master
        // or captain while focused.
        if (!conectado && !soyMaster)
        {
            _focoAsiento = -1;
        }

        if (!focoPuedeChip)
        {
            _focoChip = -1;
        }

        if (!soyDuenia)
        {
            _focoArena = false;
        }

        // === Los asientos ======================================================
        for (int i = 0; i < cupo; i++)
        {
            float asientoX, asientoY;

            if (dosColumnas)
            {
                // Even seats go left (team 0) and odd seats go right (team 1). Example: seat 5 is
                // row 2, right column.
                bool izquierda = i % 2 == 0;
                int fila = i / 2;
                asientoX = izquierda ? Contenido.X : Contenido.X + (Contenido.Width / 2f) + 8f;
                asientoY = y + (fila * (cartaAlto + huecoAsientos));
            }
            else
            {
                asientoX = Contenido.X;
                asientoY = y + (i * (cartaAlto + huecoAsientos));
            }

            Rectangle carta = new(asientoX, asientoY, cartaAncho, cartaAlto);
            bool yoSoy = i == sesion.Yo;
            bool ocupada = sesion.AsientoOcupado(i);
            // The team stripe uses the same even/odd split as the chips.
            Color equipo = porEquipos ? (i % 2 == 0 ? t0 : t1) : Paleta.Pared;
            bool sobreCarta = Raylib.CheckCollisionPointRec(Ui.Mouse, carta);

            string nombre;
            string estado;
            Color estadoColor;

            if (yoSoy)
            {
                nombre = "TU";
                if (sesion.SoyAnfitrion)
                {
                    estado = "ANFITRION";
                    estadoColor = Paleta.Acento;
                }
                else
                {
                    estado = "LISTO";
                    // LISTO works as a toggle, so it shows red until this player marks it.
                    estadoColor = sesion.EstoyListo ? verde : Paleta.Peligro;   // LISTO es toggle: rojo mientras no lo marque
                }
            }
            else if (ocupada)
            {
                // An empty or missing name shows as JUGADOR.
                nombre = (i < sesion.Nombres.Length && !string.IsNullOrEmpty(sesion.Nombres[i])) ? sesion.Nombres[i] : "JUGADOR";
                estado = "LISTO";
                estadoColor = sesion.AsientoListo(i) ? verde : Paleta.Peligro;   // el que falta esta rojo, el que armo verde

                // A bot seat shows its difficulty where a player would show LISTO.
                if (EsBotDeSala(sesion, i))
                {
                    // Un bot muestra su nivel en vez del LISTO.
                    estado = Dificultades.Nombre(DificultadDeBotDeSala(sesion, i));
                    estadoColor = Paleta.Acento;
                }
            }
            else
            {
                nombre = "LIBRE";
                estado = "esperando";
                estadoColor = Paleta.ConAlfa(Paleta.TextoTenue, 0.7f);
            }

            Raylib.DrawRectangleRec(carta, Paleta.ConAlfa(Color.White, yoSoy ? 0.06f : 0.03f));
            // El borde de mi carta va con el tono de mi personaje.
            Raylib.DrawRectangleLinesEx(carta, yoSoy ? 2f : 1f, yoSoy ? Paleta.Personaje(juego.Color).Tono : Paleta.Pared);
            if (porEquipos)
            {
                Raylib.DrawRectangle((int)carta.X, (int)carta.Y, 4, (int)carta.Height, Paleta.ConAlfa(equipo, atenuar));
            }

            // Con su barra de acciones abierta, el asiento la muestra dentro de
            // su propia carta en vez de sus datos.
            bool miraBotonera = _menuAsiento == i;

            if (!miraBotonera)
            {
                if (ocupada)
                {
                    // La carta muestra el sprite quieto del aspecto de ese asiento.
                    Aspecto cartaAsp = sesion.AspectoDeAsiento(i);
                    // In team mode the sprite wears the team colour instead of its own look
                    // colour.
                    int cartaColor = porEquipos ? sesion.Sim.ColoresEquipo[i % 2] : cartaAsp.Color;

                    Ui.Vitrina(new Vector2(carta.X + 36f, carta.Y + cartaAlto * 0.52f), cartaColor, cartaAsp.Skin, cartaAsp.Sombrero, juego.Tiempo, 0.48f, reflejoTope: carta.Y + cartaAlto - 1);
                }

                Texto.Dibujar(nombre, (int)carta.X + 68, (int)carta.Y + 9, 20, Paleta.Texto);
                int estadoAn = Texto.Medir(estado, 12);
                Texto.Dibujar(estado, (int)(carta.X + carta.Width - estadoAn - 12), (int)(carta.Y + 33), 12, estadoColor);

                // Un punto: ocupado o libre.
                int puntoX = (int)(carta.X + carta.Width - 26f);
                int puntoY = (int)(carta.Y + 15f);
                if (ocupada || yoSoy)
                {
                    Raylib.DrawCircle(puntoX, puntoY, 7f, Paleta.ConAlfa(estadoColor, 0.9f));
                }
                else
                {
                    Raylib.DrawCircleLines(puntoX, puntoY, 7f, Paleta.ConAlfa(Paleta.TextoTenue, 0.8f));
                }

                // The crown only shows when the master seat is actually taken.
                if (i == master && (ocupada || yoSoy))
                {
                    IconoCorona(puntoX - 27, carta.Y + 10f);   // la estrella pintada, no la letra M
                }
            }

            // The seat's actions are rebuilt every frame, so the menu follows changes in role,
            // cooldown and privacy.
            List<string> acciones = AccionesDeAsiento(i, ocupada, yoSoy, i == master, puedeCambiarPuesto, soyDuenia, PuedoAgregarAmigo(nombre), EsBotDeSala(sesion, i), !salaPublica);

            // El foco del cursor, la misma cajita naranja que en el menu y que el listo.
            bool focoAqui = _focoAsiento == i && !Ui.MandaElMouse && _menuAsiento < 0;

            if (miraBotonera)
            {
                Raylib.DrawRectangleLinesEx(new Rectangle(carta.X - 2f, carta.Y - 2f, carta.Width + 4f, carta.Height + 4f), 2f, Paleta.Acento);
            }
            else if (focoAqui || (sobreCarta && acciones.Count > 0))
            {
                // A focused seat with actions gets full alpha, a focused seat with none 0.3, and a
                // hover 0.55.
                Raylib.DrawRectangleLinesEx(new Rectangle(carta.X - 2f, carta.Y - 2f, carta.Width + 4f, carta.Height + 4f), 2f, Paleta.ConAlfa(Paleta.Acento, focoAqui ? acciones.Count > 0 ? 1f : 0.3f : 0.55f));
            }

            if (miraBotonera)
            {
                // Abierto: la barra muestra las acciones del asiento; elegir bot o
                // dificultad la cambia por las dificultades del bot en ESE asiento.
                bool saltoMenu = _menuSalto;

                // The frame that opens the menu ignores navigation and confirm. The same press
                // that opened it must not also fire the first action.
                _menuSalto = false;
                // `sinMouse` is true when the mouse is NOT in charge, so keyboard or controller
                // selection applies.
                bool sinMouse = !Ui.MandaElMouse;
                float filaY = carta.Y + 16f;

                // If the seat has lost all its actions, its open menu closes.
                if (acciones.Count == 0)
                {
                    _menuAsiento = -1;
                    _menuDif = false;
                }
                else if (!_menuDif)
                {
                    Texto.Dibujar(ocupada ? nombre.ToUpperInvariant() : "ASIENTO LIBRE", (int)carta.X + 10, (int)carta.Y + 4, 10, Paleta.TextoTenue);
                    // The selection is clamped again because the list can shrink between frames.
                    _menuSel = Math.Clamp(_menuSel, 0, acciones.Count - 1);

                    int moverAcc = saltoMenu || !sinMouse ? 0 : _nav.Horizontal();

                    if (moverAcc != 0)
                    {
                        _menuSel = Math.Clamp(_menuSel + moverAcc, 0, acciones.Count - 1);
                    }

                    bool confirmaMenu = !saltoMenu && _nav.Confirmar();

                    string accionIr = "";

                    for (int a = 0; a < acciones.Count; a++)
                    {
                        // Buttons are 34 px wide on a 40 px step: action a sits at x + 10 + 40·a.
                        Rectangle accion = new(carta.X + 10f + a * 40f, filaY, 34f, 34f);
                        bool encima = Raylib.CheckCollisionPointRec(Ui.Mouse, accion);

                        if (encima)
                        {
                            _menuSel = a;
                        }

                        bool resaltada = encima || (sinMouse && _menuSel == a);
                        Color accionTono = acciones[a] == "expulsar" ? Paleta.Peligro : Paleta.Acento;

                        if (acciones[a] == "dificultad")
                        {
                            // La miniatura muestra la dificultad actual con su color.
                            Dificultad dif = DificultadDeBotDeSala(sesion, i);
                            accionTono = IconosDificultad.Tono(dif);
                            Raylib.DrawRectangleRec(accion, Paleta.ConAlfa(accionTono, resaltada ? 0.26f : 0.07f));
                            Raylib.DrawRectangleLinesEx(accion, resaltada ? 2f : 1f, resaltada ? accionTono : Paleta.ConAlfa(accionTono, 0.45f));
                            IconosDificultad.Dibujar(dif, new Vector2(accion.X + 17f, accion.Y + 17f), 18f, accionTono);
                        }
                        else
                        {
                            Raylib.DrawRectangleRec(accion, Paleta.ConAlfa(accionTono, resaltada ? 0.22f : 0.06f));
                            Raylib.DrawRectangleLinesEx(accion, resaltada ? 2f : 1f, resaltada ? accionTono : Paleta.ConAlfa(accionTono, 0.45f));
                            IconoAccion(accion, acciones[a], accionTono);
                        }

                        if (saltoMenu)
                        {
                            continue;
                        }

                        if (encima && clicSala || (sinMouse && _menuSel == a && confirmaMenu))
                        {
                            accionIr = acciones[a];
                        }
                    }

                    // El label de lo elegido sigue al foco (igual que en el menu).
                    string accionTxt = TextoAccion(acciones[Math.Clamp(_menuSel, 0, acciones.Count - 1)]);
                    Texto.Dibujar(accionTxt, (int)(carta.X + carta.Width - 10f - Texto.Medir(accionTxt, 11)), (int)carta.Y + 4, 11, Paleta.Texto);

                    if (accionIr == "bot" || accionIr == "dificultad")
                    {
                        _menuDif = true;
                        _menuDifPara = accionIr;
                        _menuDifSalto = true;
                        // A new bot starts at difficulty 2. Changing a bot starts from its current
                        // level.
                        _difSel = accionIr == "dificultad" ? (byte)DificultadDeBotDeSala(sesion, i) : 2;
                        Sonidos.Reproducir("elegir");
                    }
                    else if (accionIr != "")
                    {
                        Hacer(accionIr, i, ocupada, nombre);
                    }
                    else if (!saltoMenu && (_nav.Volver() || (clicSala && !sobreCarta)))
                    {
                        _menuAsiento = -1;
                    }
                }
                else
                {
                    // === Dificultades: la barra se reemplaza por los niveles del bot ===
                    bool saltoDif = _menuDifSalto;

                    _menuDifSalto = false;
                    Texto.Dibujar(_menuDifPara == "bot" ? "PONER UN BOT: QUE TAN BUENO" : "QUE TAN BUENO ES EL BOT", (int)carta.X + 10, (int)carta.Y + 4, 10, Paleta.TextoTenue);

                    // Only the empty-seat picker keeps the seat's other actions, placed after the
                    // five difficulties.
                    List<string> extras = _menuDifPara == "bot" ? acciones.Where(a => a != "bot").ToList() : new List<string>();
                    // Focus runs over the five difficulties plus the extras. Example: 2 extras
                    // give 7 slots, 0..6.
                    int difN = 5 + extras.Count;
                    int moverDif = saltoDif || !sinMouse ? 0 : _nav.Horizontal();

                    if (moverDif != 0)
                    {
                        _difSel = Math.Clamp(_difSel + moverDif, 0, difN - 1);
                    }

                    bool confirmaDif = !saltoDif && _nav.Confirmar();
                    int dificultadElegida = -1;
                    string ir = "";

                    for (int a = 0; a < extras.Count; a++)
                    {
                        int casilla = 5 + a;
                        // The extras leave a 10 px gap after the difficulties: slot 5 starts at x
                        // + 10 + 200 + 10.
                        Rectangle accion = new(carta.X + 10f + casilla * 40f + 10f, filaY, 34f, 34f);
                        bool encima = Raylib.CheckCollisionPointRec(Ui.Mouse, accion);

                        if (encima)
                        {
                            _difSel = casilla;
                        }

                        bool resaltada = encima || (sinMouse && _difSel == casilla);
                        Raylib.DrawRectangleRec(accion, Paleta.ConAlfa(Paleta.Acento, resaltada ? 0.22f : 0.06f));
                        Raylib.DrawRectangleLinesEx(accion, resaltada ? 2f : 1f, resaltada ? Paleta.Acento : Paleta.ConAlfa(Paleta.Acento, 0.45f));
                        IconoAccion(accion, extras[a], Paleta.Acento);

                        if (saltoDif)
                        {
                            continue;
                        }

                        if (encima && clicSala || (sinMouse && _difSel == casilla && confirmaDif))
                        {
                            ir = extras[a];
                        }
                    }

                    for (int d = 0; d < 5; d++)
                    {
                        Rectangle bot = new(carta.X + 10f + d * 40f, filaY, 34f, 34f);
                        bool encimaDif = Raylib.CheckCollisionPointRec(Ui.Mouse, bot);

                        if (encimaDif)
                        {
                            _difSel = d;
                        }

                        bool resaltadaDif = encimaDif || (sinMouse && _difSel == d);
                        Color tonoDif = IconosDificultad.Tono((Dificultad)(byte)d);

                        Raylib.DrawRectangleRec(bot, Paleta.ConAlfa(tonoDif, resaltadaDif ? 0.28f : 0.07f));
                        Raylib.DrawRectangleLinesEx(bot, resaltadaDif ? 2f : 1f, resaltadaDif ? tonoDif : Paleta.ConAlfa(tonoDif, 0.45f));
                        IconosDificultad.Dibujar((Dificultad)(byte)d, new Vector2(bot.X + 17f, bot.Y + 17f), 18f, resaltadaDif ? tonoDif : Paleta.ConAlfa(tonoDif, 0.65f));

                        if (saltoDif)
                        {
                            continue;
                        }

                        if (encimaDif && clicSala || (sinMouse && _difSel == d && confirmaDif))
                        {
                            dificultadElegida = d;
                        }
                    }

                    // El label sigue al foco: dificultad con su color, o la accion.
                    bool focoAccion = _difSel >= 5;
                    // The difficulty is clamped to 0..4, so it stays valid while focus is on an
                    // extra.
                    Dificultad difEnFoco = (Dificultad)(byte)Math.Clamp(_difSel, 0, 4);
                    string rotuloFoco = focoAccion ? TextoAccion(extras[Math.Min(_difSel - 5, extras.Count - 1)]) : Dificultades.Nombre(difEnFoco);
                    Texto.Dibujar(rotuloFoco, (int)(carta.X + carta.Width - 10f - Texto.Medir(rotuloFoco, 11)), (int)carta.Y + 4, 11, focoAccion ? Paleta.Texto : IconosDificultad.Tono(difEnFoco));

                    if (dificultadElegida >= 0)
                    {
                        // The chosen difficulty is stored before Hacer runs, because Hacer reads
                        // it for the bot action.
                        _difElegida = (Dificultad)(byte)dificultadElegida;
                        _menuDif = false;
                        Hacer(_menuDifPara, i, ocupada, nombre);
                    }
                    else if (ir != "")
                    {
                        Hacer(ir, i, ocupada, nombre);
                    }
                    else if (!saltoDif && _nav.Volver())
                    {
                        // Vuelve a las opciones (no cierra el menu entero).
                        _menuDif = false;
                        // The bot picker opened straight from an empty seat, so going back closes
                        // the whole menu.
                        if (_menuDifPara == "bot")
                        {
                            _menuAsiento = -1;
                        }
                    }
                    else if (!saltoDif && clicSala && !sobreCarta)
                    {
                        _menuDif = false;
                        _menuAsiento = -1;
                    }
                }
            }
            else if (acciones.Count > 0)
            {
                // Un clic o el foco en el puesto abre su barra de acciones.
                if (sobreCarta && clicSala || (focoAqui && _nav.Confirmar()))
                {
                    // A lone action runs straight away, except "bot", which still needs a
                    // difficulty.
                    if (acciones.Count == 1 && acciones[0] != "bot")
                    {
                        // Un solo camino: directo.
                        Hacer(acciones[0], i, ocupada, nombre);
                    }
                    else
                    {
                        _menuAsiento = i;
                        _menuSel = 0;
                        _menuSalto = true;
                        _menuDif = false;
                        // An empty seat that can take a bot opens directly on the difficulty row.
                        if (!ocupada && acciones.Contains("bot"))
                        {
                            _menuDif = true;
                            _menuDifPara = "bot";
                            _menuDifSalto = true;
                            _difSel = 2;   // default = el de siempre
                        }
                        Sonidos.Reproducir("elegir");
                    }
                }
            }
        }

        // === META DE RONDAS (solo el anfitrion, solo en equipos) ===============
        if (anfitrion && ModosDeJuego.EsEquiposStab(sim.Modo))
        {
            float metaY = y + MathF.Ceiling((float)cupo / 2f) * (cartaAlto + huecoAsientos) + 8f;
            // A goal that is not in the list shows and cycles from the first entry.
            int metaI = Array.IndexOf(MetasEspera, sim.MetaToques);

            if (metaI < 0)
            {
                metaI = 0;
            }

            Texto.Dibujar("1 MINUTO, POR RONDAS (fijo)", (int)Contenido.X, (int)metaY + 18, 14, Paleta.TextoTenue);
            int cambioMeta = Ui.Selector(new Rectangle(Contenido.X + (Contenido.Width / 2f) + 8f, metaY, (Contenido.Width / 2f) - 8f, 56f), "META", MetasEspera[metaI] == 0 ? "SIN META" : (Idioma.Actual == Idioma.Cual.Ingles ? "TO" : "A") + " " + MetasEspera[metaI] + " " + Idioma.T("RONDAS"));

            if (cambioMeta != 0)
            {
                // Adding the array length keeps the index from going negative. Example: index 0
                // moved left goes to the last goal.
                sim.MetaToques = MetasEspera[(metaI + cambioMeta + MetasEspera.Length) % MetasEspera.Length];
            }
        }

        // === CASILLA DE LA ARENA (modo y mapa de la partida) ===================
        // El host la cambia y toda la sala lo ve antes de empezar.
        float arenaY = y + (dosColumnas ? MathF.Ceiling((float)cupo / 2f) : cupo) * (cartaAlto + huecoAsientos);

        if (anfitrion && ModosDeJuego.EsEquiposStab(sim.Modo))
        {
            // The arena box moves down by the height of the goal selector. That selector only
            // exists for the host in team mode.
            arenaY += 64f;   // debajo del selector de la meta
        }

        Rectangle arenaRec = new(Contenido.X + ((Contenido.Width - 260f) / 2f), arenaY + 6f, 260f, 62f);
        bool sobreArena = soyDuenia && Raylib.CheckCollisionPointRec(Ui.Mouse, arenaRec);
        bool arenaFoco = soyDuenia && _focoArena && !Ui.MandaElMouse && _menuAsiento < 0;
        Raylib.DrawRectangleRec(arenaRec, Paleta.ConAlfa(Color.White, sobreArena || arenaFoco ? 0.06f : 0.03f));
        Raylib.DrawRectangleLinesEx(arenaRec, arenaFoco ? 2f : sobreArena ? 2f : 1f, sobreArena || arenaFoco ? Paleta.Acento : Paleta.Pared);

        Rectangle mapaMini = new(arenaRec.X + 8f, arenaRec.Y + 8f, 78f, 46f);
        PantallaMapa.Miniatura(mapaMini, PantallaMapa.Armada(sim.Mapa.Indice));
        Raylib.DrawRectangleLinesEx(mapaMini, 1f, Paleta.ConAlfa(Paleta.Acento, 0.5f));

        Texto.Dibujar("ARENA", (int)arenaRec.X + 96, (int)arenaRec.Y + 9, 10, Paleta.TextoTenue);
        Texto.Dibujar(sim.Mapa.Nombre, (int)arenaRec.X + 96, (int)arenaRec.Y + 22, 18, Paleta.Texto);
        if (soyDuenia)
        {
            Texto.Dibujar("CAMBIAR", (int)arenaRec.X + 96, (int)arenaRec.Y + 45, 10, sobreArena || arenaFoco ? Paleta.Texto : Paleta.TextoTenue);

            if ((sobreArena && clicSala) || (arenaFoco && _nav.Confirmar()))
            {
                _selectorCrear.Reiniciar();
                // In football mode the map picker only offers pitches.
                _selectorCrear.SoloCanchas = sim.Modo == ModoDeJuego.Futbol;
                // En futbol solo se eligen canchas.
                _modalMapas = true;
                Sonidos.Reproducir("elegir");
            }
        }

        // === LISTO (invitado) y la botonera de abajo ===========================
        arenaY = arenaRec.Y + arenaRec.Height;   // que no la tape la casilla cuando cambia

        if (sesion is SesionInvitado)
        {
            Rectangle listoRec = new(Contenido.X + ((Contenido.Width - 220f) / 2f), arenaY + 20f, 220f, 42f);
            bool sobreListo = Raylib.CheckCollisionPointRec(Ui.Mouse, listoRec);
            bool focoListo = _focoListo && !Ui.MandaElMouse && _menuAsiento < 0;
            bool yoListo = sesion.EstoyListo;

            Raylib.DrawRectangleRec(listoRec, Paleta.ConAlfa(Bien, yoListo ? 0.3f : (sobreListo || focoListo ? 0.16f : 0.06f)));
            Raylib.DrawRectangleLinesEx(listoRec, focoListo || sobreListo || yoListo ? 2f : 1f, yoListo ? Bien : (focoListo || sobreListo ? Paleta.Acento : Paleta.ConAlfa(Bien, 0.5f)));

            // With only bots against the player, the button reads JUGAR and starts the match
            // instead of waiting.
            string rotuloListo = !yoListo && SoloContraBots(sesion, salaPublica, cupo) ? "JUGAR" : "LISTO";   // contra bots no hay a quien esperar: arma y arranca
            int listoAn = Texto.Medir(rotuloListo, 18);
            // When ready, the label moves 10 px right to make room for the tick drawn on its left.
            float listoX = (listoRec.X + (listoRec.Width / 2f)) - (listoAn / 2f) + (yoListo ? 10f : 0f);
            Texto.Dibujar(rotuloListo, (int)listoX, (int)listoRec.Y + 12, 18, yoListo ? Bien : Paleta.Texto);
            if (yoListo)
            {
                IconoListo(listoX - 22f, listoRec.Y + 14f);   // el tilde pintado, no un "√"
            }

            float pistaY = listoRec.Y + listoRec.Height + 5f;
            // El aviso del enfriamiento va debajo del boton de listo.
            if (enfriando && porEquipos)
            {
                string aviso = Idioma.T("PUEDES CAMBIAR DE PUESTO EN") + " ";
                // Seconds are rounded up, so 2.1 s left shows as 3s and never 0s while still
                // cooling.
                float segundos = MathF.Ceiling(enfriamiento);
                Ui.TextoEn(aviso + segundos.ToString("0") + "s", listoRec.X + (listoRec.Width / 2f), (int)pistaY, 12, Paleta.Acento);
                pistaY += 16f;
            }

            if (yoListo && (!Ui.MandaElMouse || sobreListo))
            {
                // Con el listo puesto, se avisa como quitarlo.
                Ui.TextoEn(Ui.MandaElMouse ? "clic otra vez para QUITARTE el listo" : "B para QUITARTE el listo", listoRec.X + (listoRec.Width / 2f), (int)pistaY, 11, Paleta.ConAlfa(Paleta.TextoTenue, 0.9f));
            }

            if ((sobreListo && clicSala) || (focoListo && _menuAsiento < 0 && _nav.Confirmar()))
            {
                // Solo contra bots, LISTO arma la partida y arranca directo:
                // no hay nadie a quien esperar.
                if (!yoListo && SoloContraBots(sesion, salaPublica, cupo))
                {
                    JugarSolo(juego, sesion, cupo);
                    // The match has started, so the rest of the waiting room is not drawn.
                    return;
                }

                sesion.CambiarListo();
                Sonidos.Reproducir("elegir");
            }
        }

        if (_menuAsiento < 0)
        {
            // With no seat menu open, a difficulty picker must not stay pending for the next one.
            _menuDif = false;   // nada eligio bot: sin modal pendiente al que volver
        }

        // === Pedir un asiento a la sala ========================================
        // La respuesta a un pedido de asiento llega por la sala.
        if (PedirAsientoDePrueba >= 0 && sesion is SesionInvitado ips)
        {
            ips.PedirAsiento(PedirAsientoDePrueba);
            // The test request is cleared so it is sent only once.
            PedirAsientoDePrueba = -1;
        }

        // The result is taken once here, so each answer shows its notice only once.
        bool? ofertaTomada = (sesion as SesionInvitado)?.TomarResultadoAsiento();

        if (ofertaTomada.HasValue)
        {
            Avisar(ofertaTomada.GetValueOrDefault() ? "asiento cambiado" : "no acepto el cambio");
        }

        // === Botones: empezar (host) y salir ===================================
        bool rivalListoArranca = !sesion.RivalPresente || sesion.RivalListo;
        List<BotonAccion> botones =
        [
            anfitrion
                ? new BotonAccion("EMPEZAR", "A", rivalListoArranca, false, !rivalListoArranca, rivalListoArranca ? "" : "FALTA LISTO", false)
                : new BotonAccion("CONFIRMAR", "A", false, false, false, "", true)
        ];

        if (soyDuenia)
        {
            botones.Add(new BotonAccion(salaPublica ? "HACER PRIVADA" : "HACER PUBLICA", "X", false, false, false, "", false));
        }

        bool conBotonSalir = !Ui.MandaElMouse;   // no hay otro camino en el cel: B/Esc

        if (conBotonSalir)
        {
            botones.Add(new BotonAccion(Idioma.Salir, "B", false, true, false, "", false));
        }

        int accionI = BarraAccion(botones.ToArray());
        // The exit button's index depends on whether the privacy button is there. int.MinValue
        // matches no index when there is no exit button.
        int esperaSalirI = conBotonSalir ? (soyDuenia ? 2 : 1) : int.MinValue;
        // Index 1 is the privacy button only for an owner.
        if (soyDuenia && accionI == 1)
        {
            if (salaPublica)
            {
                _confirmarPrivada = true;   // pasar a privada no se hace de un toque
            }
            else
            {
                (sesion as SesionAnfitrion)?.AlternarPublica();
                (sesion as SesionInvitado)?.AlternarPublica();
                Sonidos.Reproducir("elegir");
            }
        }

        // Sin nada enfocado en la sala, Enter es EMPEZAR para el anfitrion.
        if (anfitrion && !_enAccion && !_focoFicha && _focoAsiento < 0 && !_focoListo && !_focoArena && _focoChip < 0 && _menuAsiento < 0 && _nav.Confirmar())
        {
            (string Nombre, Aspecto Asp, int Pj)? ofertaPendiente = sesion is SesionInvitado iw ? iw.OfertaAsiento : null;
            if (!ofertaPendiente.HasValue)
            {   // con una oferta de asiento pendiente, Enter no arranca nada
                // Enter with nothing focused works as EMPEZAR, unless a seat offer is pending.
                accionI = 0;
            }
        }

        if (accionI == 0 && anfitrion && rivalListoArranca)
        {
            sesion.Arrancar();
        }

        // B tambien vuelve estando listo: primero quita el listo, y salir se
        // confirma antes. Con un menu o un modal abierto, B lo cierra y no
        // sale de la sala.
        bool volverSala = _nav.Volver() && !((sesion as SesionInvitado)?.OfertaAsiento).HasValue && !_modalInvitar && !menuAcc && !confirmarAnt;
        // Back has a fixed order: close the profile card, then drop LISTO, then ask to leave. Only
        // one of these happens per press.
        if (volverSala && perfilAnt)
        {
            _perfilSala = "";   // B cierra la ficha de perfil, no sale de la sala
        }
        else if (volverSala && !anfitrion && sesion.EstoyListo)
        {
            sesion.CambiarListo();
            Avisar("ya no estas listo");
        }
        else if (accionI == esperaSalirI || volverSala)
        {
            _confirmarSalir = true;
        }

        // Ir mas alla del ultimo foco util de la sala lleva el foco a la ficha de al lado.
        if (llegue && !_focoFicha && _perfilSala.Length == 0)
        {
            // Focus moves to the profile card, and every room focus is cleared so only one place
            // holds the cursor.
            _focoFicha = true;
            _fichaSeccion = 0;
            _fichaGrilla = false;
            _focoAsiento = -1;
            _focoChip = -1;
            _focoArena = false;
        }

        // === La ficha de perfil de lo seleccionado (de la sala o del inicio) ===
        if (_perfilSala.Length > 0)
        {
            PanelPerfilSala(juego);
        }
        else
        {
            Ficha(juego, anfitrion ? "ANFITRION" : "INVITADO");
        }

        if (porEquipos && (_paletaEsp.Abierta == 0 || _paletaEsp.Abierta == 1))
        {
            int e = _paletaEsp.Abierta;
            if (!chipLibre[e])
            {
                // If the player lost the right to this team's colour while its palette was open,
                // the palette closes.
                _paletaEsp.Cerrar();   // ya no es mío este equipo
            }
            else
            {
                // The rival's colour goes in so the palette can refuse it, since teams cannot
                // share a colour.
                int elegido = _paletaEsp.Correr(chips[e], sim.ColoresEquipo[e], sim.ColoresEquipo[1 - e], _nav);
                if (elegido >= 0)
                {
                    (sesion as SesionAnfitrion)?.PonerColorEquipo(e, elegido);
                    (sesion as SesionInvitado)?.ElegirColorEquipo(e, elegido);
                }
            }
        }

        if (_confirmarSalir)
        {
            // These modals are exclusive, with leaving first. Each one gets the cursor back
            // because the room was silenced above.
            Navegador.Silencio = false;   // el modal necesita el cursor: la sala queda congelada
            if (ModalSalirSala(confirmarAnt))
            {
                ConfirmarSalida();
                return;
            }
        }
        else if (_confirmarPrivada)
        {
            Navegador.Silencio = false;
            if (ModalPasarAPrivada(confirmarPrivAnt))
            {
                (sesion as SesionAnfitrion)?.AlternarPublica();
                (sesion as SesionInvitado)?.AlternarPublica();
                Sonidos.Reproducir("elegir");
                _avisoPrivadaEnSala = true;   // sera privada: que nadie crea que su codigo sigue abierto
            }
        }
        else if (ModalSalaPrivada.Activo)
        {
            Navegador.Silencio = false;
            if (ModalSalaPrivada.Dibujar())
            {
                // El aviso ya se vio en esta sala: no volver a mostrarlo.
                _avisoPrivadaEnSala = true;
            }
        }
        else if (_modalInvitar)
        {
            Navegador.Silencio = false;
            ModalInvitarAmigos(juego, sesion);
        }
        else if (_modalMapas)
        {
            // The map modal stays silent on the frame it opens, so the click that opened it does
            // not pick a map.
            Navegador.Silencio = !modalMapasAnt;   // el primer frame clica el boton que lo abrio
            ModalMapas(juego, sesion);
        }

        // La oferta de asiento va por encima de todo lo online.
        ModalOfertaAsiento(sesion as SesionInvitado);

        // === Funciones de la sala ===========================================
        void ConfirmarSalida()
        {
            OlvidarSala(sesion.Codigo);
            // The host returns to the create screen. A guest returns to where they came from,
            // or to the room list when that origin is empty.
            juego.CerrarSalaYVolverA(anfitrion ? "crear" : _origenEspera == "" ? "salas" : _origenEspera);
        }

        void Hacer(string cual, int m, bool ocupadoM, string nombreM)
        {
            SesionInvitado? invitado = sesion as SesionInvitado;
            SesionAnfitrion? anfSesion = sesion as SesionAnfitrion;
            switch (cual)
            {
                case "sentarme":
                case "pedir":
                    // The same request covers sitting in an empty seat and asking for an
                    // occupied one. The only difference is the notice text.
                    invitado?.PedirAsiento(m);
                    _ultimoCambio = juego.Tiempo;
                    Avisar(ocupadoM ? Idioma.T("le pediste el puesto a") + " " + nombreM + "..." : "cambiando de asiento...");
                    break;
                case "perfil":
                    AbrirPerfilSala(nombreM);
                    break;
                case "dificultad":
                    // The host applies the change directly, while a guest sends it to the
                    // host. A null invitado makes the guest branch do nothing.
                    if (anfSesion != null)
                        anfSesion.CambiarDificultadBot(m, _difElegida);
                    else
                        invitado?.MandarDificultadBot(m, _difElegida);
                    Avisar(Idioma.T("el bot ahora es") + " " + Idioma.T(Dificultades.Nombre(_difElegida)).ToLowerInvariant());
                    break;
                case "repintar":
                case "sinbot":
                case "bot":
                    if (anfSesion != null)
                        anfSesion.AlternarBot(m, cual == "repintar", _difElegida);
                    else
                        invitado?.MandarBot(m, cual == "repintar", _difElegida);
                    string aviso;
                    switch (cual)
                    {
                        case "bot":
                            aviso = Idioma.T("bot") + " " + Idioma.T(Dificultades.Nombre(_difElegida)).ToLowerInvariant() + " " + Idioma.T("agregado - con bots la sala no puntua");
                            break;
                        case "sinbot":
                            aviso = "bot retirado";
                            break;
                        default:
                            aviso = "el bot cambio de aspecto";
                            break;
                    }
                    Avisar(aviso);
                    break;
                case "amigo":
                    if (CuentaLocal.SesionAbierta)
                    {
                        // The friend request runs in the background without being awaited. The
                        // name is marked as requested right away, whether or not the lookup
                        // finds anyone.
                        SolicitarPorNombre(nombreM);
                        _amigoPedidoEnSala.Add(nombreM.ToUpperInvariant());
                        Avisar(Idioma.T("le mandaste solicitud de amistad a") + " " + nombreM);
                        break;
                    }
                    AvisarSinCuenta();
                    break;
                case "corona":
                    if (anfSesion != null)
                        anfSesion.DarElMaster(m);
                    else
                        invitado?.DarMaster(m);
                    Avisar(nombreM + " " + Idioma.T("es el nuevo master"));
                    break;
                case "expulsar":
                    if (anfSesion != null)
                        anfSesion.ExpulsarAsiento(m);
                    else
                        invitado?.Expulsar(m);
                    Avisar(Idioma.T("expulsaste a") + " " + nombreM);
                    break;
            }
            // Every action, including unknown ones, closes the seat menu and plays the pick
            // sound.
            _menuAsiento = -1;
            Sonidos.Reproducir("elegir");
        }

        // In two-column layout seats fill row by row: seat 5 is column 1, row 2, and AsientosDeChip(1,
        // 2) gives 5 back. In one column the seat number is the row.
        int ColumnaDe(int s) => dosColumnas ? s % 2 : 0;

        int FilaDe(int s) => dosColumnas ? s / 2 : s;

        int AsientosDeChip(int col, int f) => dosColumnas ? f * 2 + col : f;

        // Eligible seats are those within capacity other than the local player's own seat.
        bool PuedoActuar(int s) => s >= 0 && s < cupo && s != sesion.Yo;

        int PrimerAsientoAjeno()
        {
            for (int s = 0; s < cupo; s++)
            {
                if (PuedoActuar(s))
                    return s;
            }
            // -1 means there is no other seat, for example when cupo is 1 or 0.
            return -1;
        }

        int FocoInicio()
        {
            for (int s = cupo - 1; s >= 0; s--)
            {
                if (PuedoActuar(s))
                    return s;
            }
            return -1;
        }
    }
}
