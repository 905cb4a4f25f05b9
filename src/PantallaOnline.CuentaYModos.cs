/*
 * Runs the online screen's account view, password-reset modal and game-mode list, along with small
 * widgets they share: an editable text field, an upward dropdown for the ranking order, a toast
 * notice, and fire-and-forget friend requests. Each view method is called once per frame and both
 * draws and reads input in that same call. Focus and editing live in shared fields: `_fila` is the
 * focused row, `_enAccion` means the action bar has focus, and `_editando` means a field has the
 * keyboard. Input widgets only report what the user did, and the view decides where focus goes
 * next. Server calls run on background tasks that set flags such as `_cuentaListo`,
 * `_cuentaProblema` and `_olvidePidiendo`, and later frames of the views read and clear those
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stab
{
public sealed partial class PantallaOnline
{
    // =========== recientes, solicitudes y piezas comunes ===========
    void RefrescarRecientes()
    {
        // Does nothing while there is no session, and nothing is marked in that case, so a later
        // call tries again. Once a session exists the request is made only once while
        // `_recientesPedidos` stays true.
        if (_recientesPedidos || !CuentaLocal.SesionAbierta)
        {
            return;
        }
        // The flag is set before the list is checked, so an empty recent list also counts as
        // already asked.
        _recientesPedidos = true;
        // Recent entries with an empty Id are skipped; only their ids are sent to the name lookup.
        var ids = PerfilLocal.Recientes
            .Where(r => r.Id.Length > 0)
            .Select(r => r.Id)
            .ToList();
        if (ids.Count == 0)
        {
            return;
        }
        // The lookup is not awaited, so the frame goes on at once. Names come back on a pool
        // thread and are passed to PerfilLocal as (Id, Nombre) pairs.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            var vistos = await AmigosRed.NombresDe(ids);
            var pares = new List<(string Id, string Nombre)>();
            pares.AddRange(vistos.Select(v => (v.Id, v.Nombre)));
            PerfilLocal.RefrescarRecientes(pares);
        });
    }

    // Abre la solicitud de amistad contra un nombre, sea del modo que sea.
    void MandarSolicitudA(string nombre)
    {
        // Without an open session the user is told so, and nothing is sent or recorded.
        if (!CuentaLocal.SesionAbierta)
        {
            AvisarSinCuenta();
            return;
        }
        // The search and the request run in the background. The sound and notice below play right
        // away, before anyone knows whether the name exists.
        SolicitarPorNombre(nombre);
        // The name is stored upper-cased, so later checks against `_amigoPedidoEnSala` have to
        // upper-case too.
        _amigoPedidoEnSala.Add(nombre.ToUpperInvariant());
        Sonidos.Reproducir("elegir");
        Avisar(Idioma.T("le mandaste solicitud de amistad a") + " " + nombre);
    }

    // La búsqueda del nombre y la solicitud, en segundo plano y sin esperarlas.
    static void SolicitarPorNombre(string busco)
    {
        // Returns to the caller at once. The id lookup and the request run one after the other
        // inside the task.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            // The match is the exact name, ignoring case; without one no request goes.
            string? id = await AmigosRed.IdPorNombre(busco);
            // A null or empty id means no exact match was found, and in that case no request is
            // sent.
            if (!string.IsNullOrEmpty(id))
                await AmigosRed.Solicitar(id);
        });
    }

    // Abre la solicitud contra el ID que ya viene en la fila
    // (el Id de la cuenta del jugador).
    void MandarSolicitudAId(string id, string nombre)
    {
        if (!CuentaLocal.SesionAbierta)
        {
            AvisarSinCuenta();
            return;
        }
        // The id from the row is used as is, so unlike MandarSolicitudA there is no name lookup
        // first.
        _ = System.Threading.Tasks.Task.Run(() => AmigosRed.Solicitar(id));
        _amigoPedidoEnSala.Add(nombre.ToUpperInvariant());
        Sonidos.Reproducir("elegir");
        Avisar(Idioma.T("le mandaste solicitud de amistad a") + " " + nombre);
    }

    // El número suelto de un texto ("#61" da 61, "" da 0).
    static int Numero(string texto)
    {
        // Every ASCII digit in the text is appended in order and everything else is skipped. For
        // "#61": '#' is skipped, '6' gives 6, then '1' gives 6*10+1 = 61. "a1b2" gives 12, and
        // text with no digits gives 0.
        var valor = 0;
        foreach (var c in texto)
        {
            if (char.IsAsciiDigit(c))
            {
                valor = valor * 10 + (c - '0');
            }
        }
        return valor;
    }

    // El filtro del salto, desplegado hacia arriba sobre su botón.
    // Comparte puntero y foco con la grilla de abajo. Devuelve true cuando
    // eligió opción (para que el clic no caiga en la fila de detrás).
    bool DesplegableOrden(Raylib_cs.Rectangle ancla)
    {
        // Each option is 30 px tall, plus 10 px of padding. The box sits that far above the anchor
        // with a further 6 px gap, so it opens upward.
        var alto = OrdenesRanking.Length * 30f + 10f;
        var caja = new Raylib_cs.Rectangle(ancla.X, ancla.Y - alto - 6f, 190f, alto);
        Raylib_cs.Raylib.DrawRectangleRec(caja, Paleta.Fondo);
        Raylib_cs.Raylib.DrawRectangleLinesEx(caja, 2f, Paleta.Acento);

        // `_ordenSalto` lasts one frame only. On that frame arrow steps, confirm and back are
        // ignored, so the same input that opened the list is not read again by it.
        var brinco = _ordenSalto;
        _ordenSalto = false;
        var pasos = brinco ? 0 : _nav.Vertical();
        if (pasos != 0)
        {
            // el tope se come "arriba": no da vueltas al revés
            _ordenAbierto = Math.Clamp(_ordenAbierto + pasos, 0, OrdenesRanking.Length - 1);
        }

        // -1 means nothing was chosen this frame.
        var elegida = -1;
        for (var i = 0; i < OrdenesRanking.Length; i++)
        {
            // Rows start 5 px inside the box and stack every 30 px. Their index matches the index
            // in OrdenesRanking.
            var fila = new Raylib_cs.Rectangle(caja.X + 5, caja.Y + 5 + i * 30f, 180f, 30f);
            var bajo = Raylib_cs.Raylib.CheckCollisionPointRec(Ui.Mouse, fila);
            // Las dos vías se pisan: el mouse no gana foco
            // ajeno aunque su celda esté bajo el cursor.
            var marcas = _ordenAbierto == i && !Ui.MandaElMouse;
            // The ordering in use is drawn in the accent color and gets a check icon near the
            // right edge (190 px wide box minus 34 px).
            var actual = _ordenRanking == i;
            if (bajo || marcas)
            {
                Raylib_cs.Raylib.DrawRectangleRec(fila, Paleta.ConAlfa(Paleta.Acento, 0.18f));
            }
            Texto.Dibujar(OrdenesRanking[i], (int)fila.X + 10, (int)fila.Y + 8, 14,
                actual ? Paleta.Acento : (bajo || marcas) ? Paleta.Texto : Paleta.TextoTenue);
            if (actual)
            {
                IconoListo(fila.X + 190f - 34f, fila.Y + 7f);
            }
            // A click picks the row under the cursor. A keyboard confirm later in the same frame
            // overrides it.
            if (bajo && Raylib_cs.Raylib.IsMouseButtonPressed(Raylib_cs.MouseButton.Left))
            {
                elegida = i;
            }
        }
        // Confirm picks the keyboard-highlighted row, except on the skip frame.
        if (!brinco && _nav.Confirmar())
        {
            elegida = _ordenAbierto;
        }
        if (elegida >= 0)
        {
            // A new ordering sends the ranking scroll back to the top, and setting `_ordenAbierto`
            // to -1 closes the list.
            _ordenRanking = elegida;
            _scrollRanking = 0;
            _ordenAbierto = -1;
            Sonidos.Reproducir("elegir");
            // True tells the caller the click was used here, so it must not also act on the row
            // behind the list.
            return true;
        }
        if (!brinco)
        {
            // el clic fuera la cierra; tampoco se queda atras-atras
            if (_nav.Volver()
                || (Raylib_cs.Raylib.IsMouseButtonPressed(Raylib_cs.MouseButton.Left)
                    && !Raylib_cs.Raylib.CheckCollisionPointRec(Ui.Mouse, caja)))
            {
                // Closing just sets -1, and `_ordenRanking` keeps its old value.
                _ordenAbierto = -1;
            }
        }
        return false;
    }

    // El aviso que sube y se apaga.
    void Toast()
    {
        // `_avisoReloj` is the notice's remaining time; at zero or below nothing is drawn.
        if (_avisoReloj <= 0f)
        {
            return;
        }
        var ancho = Texto.Medir(_aviso, 16);
        // The box is centered horizontally, 96 px above the bottom edge, with 18 px of padding on
        // each side of the measured text.
        var caja = new Raylib_cs.Rectangle(Ui.Ancho / 2f - ancho / 2f - 18, Ui.Alto - 96, ancho + 36, 36);
        Raylib_cs.Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Raylib_cs.Color.Black, 0.85f));
        Raylib_cs.Raylib.DrawRectangleLinesEx(caja, 1f, Paleta.Acento);
        Texto.Dibujar(_aviso, (int)caja.X + 18, (int)caja.Y + 10, 16, Paleta.Texto);
    }

    // Un campo que se edita con el teclado de siempre. Devuelve el texto.
    string CampoEditable(Raylib_cs.Rectangle caja, string actual, bool foco, bool secreto,
        string vacio, out bool pidioEntrar, out bool pidioSalir, int largo = 40)
    {
        // Both flags start false every frame. This method never changes `_editando` or `_fila`
        // itself: it only reports that the user wants to start (pidioEntrar) or stop (pidioSalir)
        // typing, and the caller moves focus.
        pidioEntrar = false;
        pidioSalir = false;
        // A field is in typing mode only when it has focus and the shared `_editando` flag is on.
        var escribiendo = foco && _editando;
        var encima = Raylib_cs.Raylib.CheckCollisionPointRec(Ui.Mouse, caja);

        var colorBorde = escribiendo ? Paleta.Acento : foco ? Raylib_cs.Color.White : Paleta.Pared;
        Raylib_cs.Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Raylib_cs.Color.White,
            escribiendo ? 0.07f : foco ? 0.04f : 0.02f));
        Raylib_cs.Raylib.DrawRectangleLinesEx(caja, foco || escribiendo ? 2 : 1, colorBorde);

        // con control el teclado sale de STAB: ya no se
        // escribe con el teclado ajeno.
        var id = Ui.Id("campo", vacio.GetHashCode());
        // The modal keyboard is checked first. When it finishes for this field, accepted text
        // replaces the value, a cancel keeps the old one, and either way the field reports that
        // typing ended.
        if (TecladoModal.Termino(id, out var respondio))
        {
            if (respondio)
            {
                actual = TecladoModal.Texto;
            }
            pidioSalir = true;
        }
        else if (escribiendo && Dispositivos.HayControl)
        {
            // With a controller attached the modal keyboard is opened only once. While it is up,
            // this method reads no typed characters of its own.
            if (!TecladoModal.Activo)
            {
                TecladoModal.Abrir(id, actual, largo, vacio.ToUpperInvariant(), secreto);
            }
        }
        else if (escribiendo)
        {
            // solo cuando está editando: el teclado no mueve los campos
            for (var c = Raylib_cs.Raylib.GetCharPressed(); c > 0; c = Raylib_cs.Raylib.GetCharPressed())
            {
                // Only printable ASCII from 32 to 126 is accepted, and only while the text is
                // shorter than `largo`. Anything else, or anything past the limit, is dropped
                // without notice.
                if (c >= 32 && c < 127 && actual.Length < largo)
                {
                    actual += (char)c;
                }
            }
            if (Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.Backspace)
                || Raylib_cs.Raylib.IsKeyPressedRepeat(Raylib_cs.KeyboardKey.Backspace))
            {
                if (actual.Length > 0)
                {
                    // Removes the last character, and does nothing on empty text. Held Backspace
                    // repeats through IsKeyPressedRepeat.
                    actual = actual[..^1];
                }
            }
            // enter agarra el campo; esc solo suelta
            if (Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.Enter)
                || Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.KpEnter)
                || Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.Escape)
                || Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.Tab))
            {
                // All four keys end typing the same way. Callers check which key was pressed to
                // decide whether to move on or submit.
                pidioSalir = true;
            }
        }
        else if ((foco && !_editando && _nav.Confirmar()) || encima && Raylib_cs.Raylib.IsMouseButtonPressed(Raylib_cs.MouseButton.Left))
        {
            pidioEntrar = true;
        }

        // An empty field shows the placeholder, or nothing while typing. Secret text shows one
        // asterisk per character, so "abc" becomes "***".
        var mostrado = actual.Length == 0
            ? (escribiendo ? "" : vacio)
            : (secreto ? new string('*', actual.Length) : actual);
        var tono = actual.Length == 0 && !escribiendo
            ? Paleta.ConAlfa(Paleta.TextoTenue, 0.5f) : Paleta.Texto;
        Texto.Dibujar(mostrado, (int)caja.X + 14, (int)caja.Y + (int)caja.Height / 2 - 10, 20, tono);

        // The cursor blinks on a one-second cycle: it is visible for the first 0.55 s of each
        // second.
        if (escribiendo && Raylib_cs.Raylib.GetTime() % 1 < 0.55)
        {
            // el cursor se corre donde termina el texto de verdad
            var antes = mostrado.Length == 0 ? 0 : Texto.Medir(mostrado, 20);
            Raylib_cs.Raylib.DrawRectangle((int)caja.X + 16 + antes,
                (int)caja.Y + (int)caja.Height / 2 - 12, 2, 24, Paleta.Acento);
        }
        // The caller has to store the returned text; the passed-in string is not changed.
        return actual;
    }

    // ========================= la cuenta =========================

    void VistaCuenta(Juego juego)
    {
        BarraSuperior(juego, "CUENTA", () => juego.VolverAlMenu(), null, false);
        var caja = Contenido;

        // el olvide manda sobre lo de abajo mientras dura
        if (_olvideFase > 0)
        {
            ModalOlvide(juego);
            return;
        }

        // Shoulder buttons switch between the two tabs, but only while not typing. Switching
        // always clears the confirm-password field.
        if (!_editando && HombrosMando() != 0)
        {
            // Tab 0 is log in and tab 1 is create account.
            _solapaCuenta = (_solapaCuenta + 1) % 2;
            _clave2 = "";
        }
        var crear = _solapaCuenta == 1;

        // solapas: entrar / crear
        string[] solapas = { "ENTRAR", "CREAR CUENTA" };
        var sx = caja.X;
        for (var i = 0; i < 2; i++)
        {
            // Each tab is its text width plus 36 px wide, and the next tab starts 10 px after it.
            var ancho = Texto.Medir(solapas[i], 20) + 36;
            var solapa = new Raylib_cs.Rectangle(sx, caja.Y, ancho, 40);
            var sel = _solapaCuenta == i;
            var encima = Raylib_cs.Raylib.CheckCollisionPointRec(Ui.Mouse, solapa);
            if (sel)
            {
                Raylib_cs.Raylib.DrawRectangleRec(solapa, Paleta.ConAlfa(Paleta.Acento, 0.16f));
                Raylib_cs.Raylib.DrawRectangleLinesEx(solapa, 2, Paleta.Acento);
                Raylib_cs.Raylib.DrawRectangle((int)solapa.X, (int)(solapa.Y + solapa.Height - 3), ancho, 3, Paleta.Acento);
            }
            else
            {
                Raylib_cs.Raylib.DrawRectangleLinesEx(solapa, 1, encima ? Paleta.Texto : Paleta.Pared);
            }
            Texto.Dibujar(solapas[i], (int)solapa.X + 18, (int)solapa.Y + 10, 20,
                sel ? Paleta.Texto : encima ? Paleta.Texto : Paleta.TextoTenue);
            if (encima && Raylib_cs.Raylib.IsMouseButtonPressed(Raylib_cs.MouseButton.Left))
            {
                _solapaCuenta = i;
                _clave2 = "";
            }
            sx += ancho + 10;
        }

        // el formulario: las mismas pachas de siempre
        Navegar(3, true);
        NavegarBotones(2);

        var y = caja.Y + 64;
        Texto.Dibujar("CORREO", (int)caja.X, (int)y, 12, Paleta.TextoTenue);
        // The email field has focus when row 0 is selected and the action bar is not.
        _correo = CampoEditable(new Raylib_cs.Rectangle(caja.X, y + 18, 400, 44), _correo,
            !_enAccion && _fila == 0, false, "tu@correo.com",
            out var entroC, out var saleC, 40);
        if (entroC)
        {
            _fila = 0;
            _enAccion = false;
            _editando = true;
            _editandoNombre = false;
        }
        // Ending email typing always clears `_editando` first. Any exit other than Escape then
        // moves straight to the password row and turns typing back on.
        if (saleC)
        {
            _editando = false;
            // Leaving the email with anything but Escape goes straight on to editing the password;
            // Escape just stops editing. The password takes the keyboard from the next frame, so
            // the same Enter is not read twice.
            if (!Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.Escape))
            {
                _fila = 1;
                _editando = true;
            }
        }
        y += 84;

        Texto.Dibujar("CONTRASEÑA", (int)caja.X, (int)y, 12, Paleta.TextoTenue);
        _clave = CampoEditable(new Raylib_cs.Rectangle(caja.X, y + 18, 400, 44), _clave,
            !_enAccion && _fila == 1 && !saleC, !_verClave, "", out var entroK, out var saleK, 40);
        if (entroK)
        {
            _fila = 1;
            _enAccion = false;
            _editando = true;
            _editandoNombre = false;
        }
        // Only Enter moves on: in the create tab it goes to the confirm field, in the login tab it
        // submits. Tab or Escape just stop typing.
        if (saleK)
        {
            var paso = Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.Enter)
                       || Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.KpEnter);
            _editando = false;
            if (paso)
            {
                if (crear)
                {
                    _fila = 2;
                    _editando = true;
                }
                else
                {
                    // A request has started, so the rest of this frame is skipped.
                    Confirmar(juego);
                    return;
                }
            }
        }
        // el ojo ahí mismo, a la derecha del campo: sin buscarlo
        // en otro lado ni entrar a editar para verlo
        var ojo = new Raylib_cs.Rectangle(caja.X + 410, y + 18, 52, 44);
        var ojoEnc = Raylib_cs.Raylib.CheckCollisionPointRec(Ui.Mouse, ojo);
        var tonoOjo = _verClave ? Paleta.Acento : (ojoEnc ? Paleta.Texto : Paleta.TextoTenue);
        Raylib_cs.Raylib.DrawRectangleLinesEx(ojo, (ojoEnc || _verClave) ? 2 : 1, tonoOjo);
        DibujarOjo(ojo.X + ojo.Width / 2, ojo.Y + ojo.Height / 2, 11f, tonoOjo, _verClave);
        Texto.Dibujar("(X)", (int)ojo.X + 14, (int)(ojo.Y + ojo.Height) + 4, 10, Paleta.TextoTenue);
        // The eye flips with a click, or with the X button only while not typing. It changes how
        // both password fields are masked.
        if ((ojoEnc && Raylib_cs.Raylib.IsMouseButtonPressed(Raylib_cs.MouseButton.Left))
            || (!_editando && BotonX()))
        {
            _verClave = !_verClave;
        }
        y += 84;

        if (crear)
        {
            Texto.Dibujar("CONFIRMA LA CONTRASEÑA", (int)caja.X, (int)y, 12, Paleta.TextoTenue);
            // As with the password field, `!saleK` stops this field from reading the same Enter on
            // the frame the password field let go.
            _clave2 = CampoEditable(new Raylib_cs.Rectangle(caja.X, y + 18, 400, 44), _clave2,
                !_enAccion && _fila == 2 && !saleK, !_verClave, "otra vez", out var entroR, out var saleR, 40);
            if (entroR)
            {
                _fila = 2;
                _enAccion = false;
                _editando = true;
                _editandoNombre = false;
            }
            if (saleR)
            {
                // Enter here submits the account creation. Escape or Tab only stop typing.
                var paso = Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.Enter)
                           || Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.KpEnter);
                _editando = false;
                if (paso)
                {
                    Confirmar(juego);
                    return;
                }
            }
            // The mismatch note shows only once something has been typed in the confirm field.
            if (_clave2.Length > 0 && _clave2 != _clave)
            {
                Texto.Dibujar("no coinciden todavia", (int)caja.X + 414, (int)y + 32, 12,
                    Paleta.Peligro);
            }
        }
        else
        {
            // el olvide desde la solapa de entrar
            var donde = new Raylib_cs.Rectangle(caja.X, y - 4,
                Texto.Medir("OLVIDE MI CONTRASEÑA", 16) + 8, 26);
            var foco = !_enAccion && _fila == 2;
            var enc = Raylib_cs.Raylib.CheckCollisionPointRec(Ui.Mouse, donde);
            Texto.Dibujar("OLVIDE MI CONTRASEÑA", (int)caja.X, (int)y, 16,
                foco || enc ? Paleta.Acento : Paleta.TextoTenue);
            if ((foco && !_editando && _nav.Confirmar())
                || (enc && Raylib_cs.Raylib.IsMouseButtonPressed(Raylib_cs.MouseButton.Left)))
            {
                // AbrirOlvide may refuse because of a bad email, but the frame still ends here.
                AbrirOlvide();
                return;
            }
        }

        // y por qué hace falta una cuenta: el privilegio de la bolita
        var aviso = new Raylib_cs.Rectangle(caja.X + 500, caja.Y + 64, caja.Width - 500, 150);
        Raylib_cs.Raylib.DrawRectangleLinesEx(aviso, 1, Paleta.ConAlfa(Paleta.Pared, 0.8f));
        Texto.Dibujar("TU LLAVE VIVE EN", (int)aviso.X + 16, (int)aviso.Y + 14, 16, Paleta.Texto);
        Texto.Dibujar("TU CUENTA", (int)aviso.X + 16, (int)aviso.Y + 36, 16, Paleta.Texto);
        Texto.Dibujar("Activala una vez: con tu", (int)aviso.X + 16, (int)aviso.Y + 66, 12, Paleta.TextoTenue);
        Texto.Dibujar("correo y tu contraseña,", (int)aviso.X + 16, (int)aviso.Y + 84, 12, Paleta.TextoTenue);
        Texto.Dibujar("te sigue a cualquier PC.", (int)aviso.X + 16, (int)aviso.Y + 102, 12, Paleta.TextoTenue);

        // While a request is in flight, the first button's label changes to the waiting text.
        var op = BarraAccion(new BotonAccion(_cuentaPidiendo ? "HABLANDO CON EL SERVIDOR..."
            : crear ? "CREAR LA CUENTA" : "ENTRAR", "A", true, false, _cuentaPidiendo, "", false),
            new BotonAccion("VOLVER", "B", false, false, false, "", false));
        // `_cuentaListo` is set by the task in Confirmar. It is read and cleared here once, on the
        // next frame after the server answers.
        if (_cuentaListo)
        {
            _cuentaListo = false;
            // A non-empty problem string means failure: it is shown as a notice and the typed
            // fields are kept.
            if (_cuentaProblema != "")
            {
                Avisar(_cuentaProblema);
            }
            else
            {
                // On success both passwords are cleared, the account's name is adopted if it has
                // one, and the appearance is sent. Then either the key is asked for (lock still
                // closed) or the view goes to the modes.
                _clave = "";
                _clave2 = "";
                if (CuentaLocal.Nombre != "")
                {
                    juego.Nombre = CuentaLocal.Nombre;
                }
                MandarPintaAlServidor(juego);
                if (!Cerradura.Abierta)
                {
                    juego.PedirLlave();
                }
                else
                {
                    Ir(Zona.Modos);
                }
                return;
            }
        }
        // Button 0 submits; Confirmar itself ignores repeats while a request is pending.
        if (op == 0)
        {
            Confirmar(juego);
            return;
        }
        // Back from the bar, or the back input while not typing, leaves to the main menu.
        if (op == 1 || (!_editando && _nav.Volver()))
        {
            juego.VolverAlMenu();
            return;
        }
        Hints(_editando ? "ENTER sigue  -  ESC deja de escribir" : "flechas: campo  -  A: escribir  -  ESC: volver");
        Ficha(juego, "");
    }

    // El ojo de mostrar/tapar.
    static void DibujarOjo(float cx, float cy, float r, Raylib_cs.Color tono, bool abierto)
    {
        // The eye is an ellipse with radii r and 0.62r plus a pupil of 0.3r. With r = 11 that is
        // 11 by 6.82, with a 3.3 pupil.
        Raylib_cs.Raylib.DrawEllipseLines((int)cx, (int)cy, r, r * 0.62f, tono);
        Raylib_cs.Raylib.DrawCircle((int)cx, (int)cy, r * 0.3f, tono);
        // When the password is hidden, a slash runs from lower left to upper right across the eye.
        if (!abierto)
        {
            Raylib_cs.Raylib.DrawLineEx(new System.Numerics.Vector2(cx - r, cy + r * 0.75f),
                new System.Numerics.Vector2(cx + r, cy - r * 0.75f), 2, tono);
        }
    }

    // El aspecto de la corrida registrada.
    static void MandarPintaAlServidor(Juego juego)
    {
        // Sends the player's color, skin and hat to the account.
        CuentaLocal.MandarAspecto(juego.Color, juego.Skin, juego.Sombrero);
    }

    // El camino del olvide: se entra desde la fila de abajo de la
    // CONTRASEÑA (la que dice OLVIDE MI CONTRASEÑA), no desde encima
    // del campo.
    void AbrirOlvide()
    {
        var correo = _correo.Trim();
        if (correo.Length < 5 || !correo.Contains('@'))
        {
            Avisar("escribe tu correo arriba primero");
            return;
        }
        Sonidos.Reproducir("elegir");
        // Phase 1 opens the modal on the next frame. The code and new-password fields start empty,
        // and focus goes back to the first row with typing off.
        _olvideFase = 1;
        _olvideCodigo = "";
        _olvideClave = "";
        _fila = 0;
        _enAccion = false;
        _editando = false;
        // The reset email is requested without waiting. The modal opens whether or not the address
        // exists.
        _ = System.Threading.Tasks.Task.Run(() => CuentaLocal.Olvide(correo));
    }

    void ModalOlvide(Juego juego)
    {
        // Two rows (code, new password) and two bar buttons, on the same shared focus fields as
        // the form.
        Navegar(2, true);
        NavegarBotones(2);

        // A dark overlay over the whole screen, then a 460 by 360 box centered horizontally.
        Raylib_cs.Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Raylib_cs.Color.Black, 0.78f));
        var caja = new Raylib_cs.Rectangle(Ui.Ancho / 2f - 230, 140, 460, 360);
        Raylib_cs.Raylib.DrawRectangleRec(caja, Paleta.Fondo);
        Raylib_cs.Raylib.DrawRectangleLinesEx(caja, 2, Paleta.Acento);
        Ui.TextoEn("CAMBIAR LA CONTRASEÑA", caja.X + caja.Width / 2, (int)caja.Y + 20, 22, Paleta.Texto);
        Ui.TextoEn(Idioma.T("si") + " " + _correo.Trim() + " " + Idioma.T("existe, le llego"),
            caja.X + caja.Width / 2, (int)caja.Y + 54, 12, Paleta.TextoTenue);
        Ui.TextoEn("un codigo de 6 numeros (vale 15 minutos)", caja.X + caja.Width / 2, (int)caja.Y + 70,
            12, Paleta.TextoTenue);

        var cx = caja.X + 60;
        var y = caja.Y + 108;
        Texto.Dibujar("CODIGO DEL CORREO", (int)cx, (int)y, 12, Paleta.TextoTenue);
        // Leaving the code field with anything but Escape moves typing on to the new-password
        // field.
        _olvideCodigo = CampoEditable(new Raylib_cs.Rectangle(cx, y + 18, 340, 44), _olvideCodigo,
            !_enAccion && _fila == 0, false, "los 6 numeros", out var ec, out var sc, 40);
        if (ec)
        {
            _fila = 0;
            _enAccion = false;
            _editando = true;
            _editandoNombre = false;
        }
        if (sc)
        {
            _editando = false;
            if (!Raylib_cs.Raylib.IsKeyPressed(Raylib_cs.KeyboardKey.Escape))
            {
                _fila = 1;
                _editando = true;
            }
        }
        y += 84;
        Texto.Dibujar("CONTRASEÑA NUEVA", (int)cx, (int)y, 12, Paleta.TextoTenue);
        // Leaving the new-password field only stops typing, so Enter here does not submit.
        _olvideClave = CampoEditable(new Raylib_cs.Rectangle(cx, y + 18, 340, 44), _olvideClave,
            !_enAccion && _fila == 1, !_verClave, "la nueva", out var en2, out var sa2, 40);
        if (en2)
        {
            _fila = 1;
            _enAccion = false;
            _editando = true;
            _editandoNombre = false;
        }
        if (sa2)
        {
            _editando = false;
        }

        var op = BarraAccion(new BotonAccion(_olvidePidiendo ? "HABLANDO CON EL SERVIDOR..."
            : "CAMBIARLA", "A", true, false, _olvidePidiendo, "", false),
            new BotonAccion("VOLVER", "B", false, false, false, "", false));
        // Ignored while a reset is already in flight.
        if (op == 0 && !_olvidePidiendo)
        {
            var codigo = _olvideCodigo.Trim();
            var nueva = _olvideClave;
            // The code must be exactly 6 characters once trimmed, all digits. The new password is
            // checked untrimmed and needs at least 6 characters.
            if (codigo.Length != 6 || !codigo.All(char.IsDigit))
            {
                Avisar("el codigo son 6 numeros");
                return;
            }
            if (nueva.Length < 6)
            {
                Avisar("la contraseña nueva: minimo 6");
                return;
            }
            // The pending flag is set before the task starts, and the task clears it whatever the
            // result.
            _olvidePidiendo = true;
            var correo = _correo.Trim();
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                var malo = await CuentaLocal.Resetear(correo, codigo, nueva);
                _olvidePidiendo = false;
                // On failure the modal stays open with the server's message. On success it closes,
                // and the old typed password is cleared.
                if (malo != "")
                {
                    Avisar(malo);
                }
                else
                {
                    _olvideFase = 0;
                    _clave = "";
                    Avisar("contraseña cambiada: entra con la nueva");
                }
            });
            return;
        }
        // Back is ignored while the modal keyboard is up, so dismissing that keyboard does not
        // also close the modal.
        if (op == 1 || (!_editando && !TecladoModal.Activo && _nav.Volver()))
        {
            _olvideFase = 0;
            return;
        }
        Hints(_editando ? "ENTER sigue  -  ESC deja de escribir" : "A: escribir  -  B: volver");
    }

    void Confirmar(Juego juego)
    {
        // Repeated submits are ignored until the current request's task clears `_cuentaPidiendo`.
        if (_cuentaPidiendo)
        {
            return; // el botón se queda esperando hasta que el servidor conteste
        }
        // Only the create tab compares the two passwords; the login tab sends just the first.
        if (_solapaCuenta == 1 && _clave != _clave2)
        {
            Avisar("las contraseñas no coinciden");
            return;
        }
        _cuentaPidiendo = true;
        var entrar = _solapaCuenta == 0;
        // The values are copied into locals before the task starts, so edits made while waiting do
        // not change what is sent.
        var correo = _correo;
        var clave = _clave;
        var nombre = juego.Nombre;
        var llavePendiente = PantallaLlave.Pendiente;
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            // Log in sends email and password. Create also sends the current player name and the
            // pending key from PantallaLlave.
            var problema = entrar
                ? await CuentaLocal.Entrar(correo, clave)
                : await CuentaLocal.Crear(correo, clave, nombre, llavePendiente);
            // The problem string is stored before `_cuentaListo` is raised, so VistaCuenta reads
            // the final result when it sees the flag.
            _cuentaProblema = problema;
            _cuentaListo = true;
            _cuentaPidiendo = false;
        });
    }

    // ========================= los modos =========================

    void VistaModos(Juego juego)
    {
        BarraSuperior(juego, "MODOS", () => juego.VolverAlMenu(), null, true);
        var caja = Contenido;

        // Focus is saved before navigation runs, so any change made by keys or buttons can be
        // spotted and handed to the keyboard-driven detail panel.
        var antesFila = _fila;
        var antesEnAccion = _enAccion;
        Navegar(Maqueta.Modos.Length, true);
        NavegarBotones(Ui.MandaElMouse ? 3 : 4);
        if (_fila != antesFila || _enAccion != antesEnAccion)
        {
            _detallePorTeclas = true;
        }
        // Con el teclado: → entra al detalle desde la fila elegida; ya no
        // cambia de modo con → (el cambio es solo con ←/A fuera del
        // detalle, como en la ficha).
        if (!_enAccion && _nav.Horizontal() > 0)
        {
            _focoFicha = true;
            _fichaSeccion = 0;
            _fichaGrilla = false;
            _detallePorTeclas = false; // reabre de 0 y arranca de abajo
        }
        // If focus lands on a locked mode, it steps up until an unlocked row or row 0.
        while (!_enAccion && Maqueta.Modos[_fila].Bloqueado && _fila > 0)
        {
            _fila--;
        }

        // Rows are 56 px tall with 8 px between them.
        var y = caja.Y;
        var alto = 56f;
        var pasoFila = alto + 8;
        var resaltado = -1;
        var dt = Raylib_cs.Raylib.GetFrameTime();
        for (var i = 0; i < Maqueta.Modos.Length; i++)
        {
            var modo = Maqueta.Modos[i];
            var rect = new Raylib_cs.Rectangle(caja.X, y, caja.Width, alto);
            var resalta = !_enAccion && _fila == i;
            var sobre = Raylib_cs.Raylib.CheckCollisionPointRec(Ui.Mouse, rect);
            if (sobre && !modo.Bloqueado)
            {
                resaltado = i;
            }
            // Hovering only takes focus when the mouse actually moved, so a still cursor does not
            // steal focus from the keys. The move sound plays only when the row changes.
            if (sobre && Ui.MouseSeMovio && !modo.Bloqueado)
            {
                if (_fila != i)
                {
                    Sonidos.Reproducir("mover");
                }
                _fila = i;
                _enAccion = false;
                _detallePorTeclas = false;    // las flechas toman el detalle de vuelta
            }
            // animación por modo: el prendido crece y el gris se apaga
            // con suavidad, en vez de saltar de color.
            var meta = (sobre || resalta) && !modo.Bloqueado ? 1f : 0f;
            // Exponential easing: each frame closes a fraction min(1, dt*14) of the gap to the
            // target. At 60 fps that is about 23% per frame.
            _animModo[i] += (meta - _animModo[i]) * MathF.Min(1f, dt * 14f);
            // At full highlight the row grows by 4 px on each side and by 2 px above and below.
            var empuje = _animModo[i] * 4f;
            rect = new Raylib_cs.Rectangle(rect.X - empuje, rect.Y - empuje * 0.5f,
                rect.Width + empuje * 2, rect.Height + empuje);
            if (modo.Bloqueado)
            {
                // PROXIMO (sin los renglones vivos): los modos
                // de turno se ven pero no se eligen, hasta que el juego
                // los tenga hechos.
                var gris = Paleta.TextoTenue;
                Raylib_cs.Raylib.DrawRectangleRec(rect, Paleta.ConAlfa(Raylib_cs.Color.White, 0.015f));
                Raylib_cs.Raylib.DrawRectangleLinesEx(rect, 1, Paleta.ConAlfa(gris, 0.35f));
                Raylib_cs.Raylib.DrawRectangle((int)rect.X, (int)rect.Y, 4, (int)rect.Height, Paleta.ConAlfa(gris, 0.5f));
                var cy = rect.Y + rect.Height / 2;
                Glifos.Candado(rect.X + 32f, cy, 34f, Paleta.ConAlfa(gris, 0.9f));
                Texto.Dibujar("PROXIMAMENTE", (int)rect.X + 70, (int)cy - 10, 20, Paleta.ConAlfa(gris, 0.85f));
            }
            else
            {
                var tono = TonoModo[i];
                Raylib_cs.Raylib.DrawRectangleRec(rect, Paleta.ConAlfa(tono, resalta ? 0.10f : 0.05f));
                Raylib_cs.Raylib.DrawRectangleLinesEx(rect, resalta ? 2 : 1,
                    resalta ? (_enAccion ? Raylib_cs.Color.White : Paleta.Acento) : Paleta.ConAlfa(tono, 0.45f));
                Raylib_cs.Raylib.DrawRectangle((int)rect.X, (int)rect.Y, 4, (int)rect.Height, tono);

                var cy = rect.Y + rect.Height / 2;

                // el glifo grande del modo
                IconoModo(new Raylib_cs.Rectangle(rect.X + 12, cy - 20, 40, 40), i, tono);

                Texto.Dibujar(modo.Nombre, (int)rect.X + 70, (int)cy - 10, 20, resalta ? Paleta.Acento : Paleta.Texto);

                // The word " JUGADORES" is removed from the count, so "8 JUGADORES" shows as "8".
                // The count is right-aligned 18 px from the edge, with its icon 20 px to the left.
                var jug = modo.Jugadores.Replace(" JUGADORES", "");
                var tj = Texto.Medir(jug, 16);
                var bx = (int)(rect.X + rect.Width) - tj - 18;
                Texto.Dibujar(jug, bx, (int)cy - 8, 16, Paleta.TextoTenue);
                IconoJugador(bx - 20, cy - 6f, Paleta.ConAlfa(tono, 0.8f));

                // Clicking an unlocked mode picks it and starts the search at once. Locked rows
                // never reach this point.
                if (sobre && Raylib_cs.Raylib.IsMouseButtonPressed(Raylib_cs.MouseButton.Left))
                {
                    _modoElegido = i;
                    Buscar();
                    return;
                }
            }
            y += pasoFila;
        }

        if (!_enAccion && _nav.Confirmar())
        {
            // Rows from index 6 on fall back to mode 0.
            _modoElegido = _fila < 6 ? _fila : 0;
            Buscar();
            return;
        }

        // Con teclado o mando la barra trae BUSCAR PARTIDA; con el puntero
        // se busca con clic en el modo y la barra empieza en VER SALAS.
        var porTeclado = !Ui.MandaElMouse;
        // With keyboard or controller the bar starts with BUSCAR PARTIDA. With the mouse that
        // button is left out and VER SALAS comes first.
        var botones = porTeclado
            ? new[] { new BotonAccion("BUSCAR PARTIDA", "A", true),
                      new BotonAccion("VER SALAS", "X", false),
                      new BotonAccion("RANKING", "Y", false),
                      new BotonAccion("VOLVER", "B", false) }
            : new[] { new BotonAccion("VER SALAS", "X", true),
                      new BotonAccion("RANKING", "Y", false),
                      new BotonAccion("VOLVER", "B", false) };
        var op = BarraAccion(botones);
        // sin BUSCAR en la barra los demás corren un lugar
        var baseOp = porTeclado ? 0 : -1;
        if (porTeclado && op == 0)
        {
            _modoElegido = _fila < 6 ? _fila : 0;
            Buscar();
            return;
        }
        if (op == 1 + baseOp) // ver salas
        {
            Ir(Zona.Salas);
            return;
        }
        if (op == 2 + baseOp) // ranking
        {
            Ir(Zona.Ranking);
            return;
        }
        // Back first closes a keyboard-opened detail and stays in the list. Only a second back
        // leaves to the menu.
        if (op == 3 + baseOp || _nav.Volver())
        {
            if (_detallePorTeclas)
            {
                // B cierra el detalle y se queda en la lista; el segundo
                // B ya sale de los modos
                _detallePorTeclas = false;
            }
            else
            {
                juego.VolverAlMenu();
                return;
            }
        }
        Hints(porTeclado ? ""
            : "clic en un modo para buscar partida");

        // El panel entra por la derecha y la tarjeta ya no juega a
        // esconderse: tapaba una opción cada vez que asomaba.
        if (Ui.MouseSeMovio && resaltado < 0)
        {
            _detallePorTeclas = false;
        }
        // The hovered usable row wins. Otherwise the keyboard row is shown if its detail is on and
        // the mode is not locked. Otherwise -1 means no detail.
        var mostrado = resaltado >= 0 ? resaltado
            : (_detallePorTeclas && !_enAccion && !Maqueta.Modos[_fila].Bloqueado ? _fila : -1);
        // A different target restarts the slide-in from zero.
        if (mostrado != _detalleUltimo)
        {
            _animDetalle = 0f;
            _detalleUltimo = mostrado;
        }
        // Progress rises 5 per second, so it completes in 0.2 s. The cubic ease-out turns 0.5 into
        // 1 - 0.5^3 = 0.875.
        _animDetalle = MathF.Min(1f, _animDetalle + dt * 5f);
        var e = 1f - MathF.Pow(1f - _animDetalle, 3f); // desacelera al asentarse
        if (mostrado >= 0)
        {
            DetalleModo(juego, mostrado, e);
        }
        else
        {
            // With no detail, the player card slides in from a 26 px offset down to 0. The offset
            // is reset afterwards so other drawing is not shifted.
            _deslizPanel = (1f - e) * 26f;
            TarjetaMia(juego, "");
            _deslizPanel = 0f;
        }
    }
}
}
