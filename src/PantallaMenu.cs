using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Menu principal: los modos al medio, el top semanal a la izquierda y a la derecha tu personaje con el nombre, la
/// pintura y los botones del perfil. Tambien muestra la frase del dia bajo el titulo. <see cref="PantallaOnline"/>.
/// </summary>
public sealed class PantallaMenu
{
    private const float AnchoPanel = 440f;
    private const float MargenDerecho = 55f;
    private const float ZoomVitrina = 4f;

    private static RankingRed.Tabla? _topGlobal;
    private static RankingRed.Tabla? _topAmigos;
    private static double _topGlobalProximo, _topAmigosProximo;
    private static bool _topPidiendo;

    /// <summary>0 global, 1 amigos.</summary>
    private static int _topVista;

    // =================================================================== TOP

    private void BloqueTop(Juego juego)
    {
        // Only one ranking request runs at a time across both views, and each view waits at least
        // 60 seconds between requests; the next deadline is set before the request starts, so a
        // failed request is also not retried for a minute.
        if (!_topPidiendo && _topVista == 0 && Raylib.GetTime() > _topGlobalProximo)
        {
            _topPidiendo = true;
            _topGlobalProximo = Raylib.GetTime() + 60;
            RankingRed.PedirTabla("semana", -1, false, "", 0, 10).ContinueWith(t =>
            {
                // A failed or empty answer keeps the previous table, so the panel never goes blank
                // after a list was shown once.
                if (t.IsCompletedSuccessfully && t.Result != null) _topGlobal = t.Result;
                // The flag is cleared from the continuation thread even on failure; without this
                // the top would never be asked for again.
                _topPidiendo = false;
            });
        }
        if (!_topPidiendo && _topVista == 1 && CuentaLocal.SesionAbierta && Raylib.GetTime() > _topAmigosProximo)
        {
            _topPidiendo = true;
            _topAmigosProximo = Raylib.GetTime() + 60;
            Task.Run(async () =>
            {
                try
                {
                    var amigos = await AmigosRed.Lista();
                    string ids = string.Join(",", amigos.Select(a => a.Id));
                    // The player's own id goes first so the friends table also shows the player;
                    // with no friends only the player's id is sent.
                    ids = ids.Length > 0 ? CuentaLocal.Id + "," + ids : CuentaLocal.Id;
                    var tabla = await RankingRed.PedirTabla("semana", -1, false, ids, 0, 1);
                    if (tabla != null) _topAmigos = tabla;
                }
                catch { }
                _topPidiendo = false;
            });
        }

        // Con el foco en el top, confirmar cambia de vista y la derecha o volver regresan a los modos.
        var panel = new Rectangle(36, 140, 212, 528);
        if (_foco == Foco.Top)
        {
            // Confirm toggles between the two views because there are only two: 0 becomes 1 and 1
            // becomes 0.
            if (_nav.Confirmar()) { _topVista = 1 - _topVista; Sonidos.Reproducir("elegir"); }
            if (_nav.Horizontal() > 0 || _nav.Volver()) _foco = Foco.Modos;
            Ui.BordeNeon(new Rectangle(panel.X - 10, 70, panel.Width + 20, panel.Height + 84), Paleta.Acento, juego.Tiempo);
        }
        Ui.TextoNeon("TOP SEMANAL", panel.X, 78, 16, juego.Tiempo, false, 1.8f);

        // Conmutador: cambiar entre mirar a todos y ver a tus amigos.
        string[] nombres = ["GLOBAL", "AMIGOS"];
        for (int i = 0; i < 2; i++)
        {
            var b = new Rectangle(panel.X + i * 66, 104, 62, 22);
            bool elegida = _topVista == i, encima = Raylib.CheckCollisionPointRec(Ui.Mouse, b);
            Ui.SonarHover(Ui.Id("menu-top-pestana", i), encima);
            if (elegida) Raylib.DrawRectangleRec(b, Paleta.ConAlfa(Paleta.Acento, 0.16f));
            Raylib.DrawRectangleLinesEx(b, elegida ? 2 : 1, elegida ? Paleta.Acento : encima ? Paleta.ConAlfa(Paleta.Acento, 0.7f) : Paleta.Pared);
            int wt = Texto.Medir(nombres[i], 10);
            Texto.Dibujar(nombres[i], (int)(b.X + b.Width / 2 - wt / 2), (int)b.Y + 6, 10, elegida ? Paleta.Acento : Paleta.TextoTenue);
            // Clicking the tab already chosen does nothing, so no sound plays twice.
            if (encima && Raylib.IsMouseButtonPressed(MouseButton.Left) && !elegida)
            {
                _topVista = i;
                Sonidos.Reproducir("elegir");
            }
        }

        Raylib.DrawRectangleRec(panel, Paleta.ConAlfa(Raylib_cs.Color.White, 0.02f));
        Raylib.DrawRectangleLinesEx(panel, 1, Paleta.ConAlfa(Paleta.Pared, 0.9f));
        Raylib.DrawRectangle((int)panel.X, (int)panel.Y, (int)panel.Width, 3, Paleta.ConAlfa(Paleta.Acento, 0.8f));

        List<RankingRed.Fila>? lista;
        string vacio;
        if (_topVista == 0)
        {
            lista = _topGlobal?.Top;
            vacio = _topGlobal == null ? "buscando el ranking..." : "semana nueva: todo por pelear";
        }
        else if (!CuentaLocal.SesionAbierta)
        {
            lista = null;
            vacio = "entra con tu cuenta para ver a tus amigos";
        }
        else
        {
            // The friends table is sorted here by points; the global one is used in the order it
            // arrives.
            lista = _topAmigos?.Amigos.OrderByDescending(f => f.Puntos).ToList();
            vacio = _topAmigos == null ? "buscando a tus amigos..." : "todavia sin amigos con puntos";
        }
        if (lista == null || lista.Count == 0)
        {
            vacio = Idioma.T(vacio);
            // Los avisos largos se parten en dos renglones en el ultimo espacio que entra.
            int corte = vacio.LastIndexOf(' ', Math.Min(vacio.Length - 1, 24));
            // Only notices longer than 26 characters are split, and only when a space was found
            // after the first character; otherwise the whole text goes on one line even if it
            // overflows the panel.
            if (vacio.Length > 26 && corte > 0)
            {
                Texto.Dibujar(vacio[..corte], (int)panel.X + 12, (int)panel.Y + 44, 11, Paleta.ConAlfa(Paleta.TextoTenue, 0.7f));
                Texto.Dibujar(vacio[(corte + 1)..], (int)panel.X + 12, (int)panel.Y + 60, 11, Paleta.ConAlfa(Paleta.TextoTenue, 0.7f));
            }
            else Texto.Dibujar(vacio, (int)panel.X + 12, (int)panel.Y + 44, 11, Paleta.ConAlfa(Paleta.TextoTenue, 0.7f));
            return;
        }

        float y = panel.Y + 12;
        // At most ten rows are drawn, matching the ten rows asked for in the global request; each
        // row takes 50 pixels, so ten rows fill about 500 of the panel's 528.
        for (int i = 0; i < lista.Count && i < 10; i++)
        {
            var f = lista[i];
            bool primero = i == 0;
            var fila = new Rectangle(panel.X + 6, y, panel.Width - 12, 46);
            Raylib_cs.Color? medalla = Paleta.Medalla(i + 1);
            if (medalla.HasValue) { Raylib.DrawRectangleRec(fila, Paleta.ConAlfa(medalla.Value, 0.07f)); Raylib.DrawRectangleLinesEx(fila, 1, Paleta.ConAlfa(medalla.Value, 0.8f)); }
            Texto.Dibujar($"{i + 1}", (int)fila.X + 6, (int)fila.Y + 15, primero ? 18 : 14, Paleta.Medalla(i + 1) ?? Paleta.TextoTenue);
            Ui.Vitrina(new Vector2(fila.X + 42, fila.Y + 23), f.AspColor, f.AspSkin, f.AspSombrero, juego.Tiempo, 0.48f, reflejoTope: fila.Y + fila.Height - 1);
            Texto.Dibujar(f.Nombre, (int)fila.X + 68, (int)fila.Y + 7, 12, Paleta.Texto);
            Texto.Dibujar(Maqueta.Miles(f.Puntos) + " " + Idioma.Pts, (int)fila.X + 68, (int)fila.Y + 25, 11, primero ? Paleta.Acento : Paleta.TextoTenue);
            y += 50;
        }
    }

    // ================================================================= MENU

    private enum Seccion {  Principal, Local, Online }

    // Lo que recibe las flechas y el confirmar: la columna de modos, el panel del personaje o el top.
    private enum Foco { Modos, Personaje, Top }

    private readonly Navegador _nav = Navegador.Global();
    private Seccion _seccion = Seccion.Principal;
    private Foco _foco = Foco.Modos;
    private int _elegido = 0;
    private readonly PanelPinta _pinta = new() { LadoMaximo = 64 };
    private bool _escribiendoNombre;

    public void AbrirLocal() => Ir(Seccion.Local);
    public void AbrirOnline() => Ir(Seccion.Online);

    private static long IdTecladoNombre => Ui.Id("menu-nombre", 0);

    /// <summary>
    /// Parte del panel del personaje en la que estas parado: 0 el nombre, 1 la pintura, 2 los botones de abajo.
    /// </summary>
    private int _seccionPanel;
    private bool _editandoGrilla;

    /// <summary>0 chats, 1 perfil, 2 amigos.</summary>
    private int _botonSel;

    private bool _mouseMandaba;

    /// <summary>Si la grilla se estaba editando al empezar el cuadro.</summary>
    private bool _grillaAlEmpezar;

    private void Ir(Seccion seccion)
    {
        _seccion = seccion; _elegido = 0; _foco = Foco.Modos;
    }

    public void Correr(Juego juego, float dt)
    {
        _nav.Avanzar(dt);
        // Al pasar a usar el mouse se suelta todo lo elegido con teclado o control.
        if (Ui.MandaElMouse && !_mouseMandaba)
        {
            _foco = Foco.Modos;
            _elegido = 0;
            _seccionPanel = 0;
            _editandoGrilla = false;
            _botonSel = 0;
        }
        _mouseMandaba = Ui.MandaElMouse;

        Ui.Fondo();

        if (ModalNombre.Activo)
        {
            // Mientras el pedido del nombre esta abierto no se dibuja nada mas.
            if (ModalNombre.Dibujar())
            {
                // With a controller and the name field selected, the name is typed on the
                // on-screen keyboard; otherwise the physical keyboard writes into the field.
                if (_foco == Foco.Personaje && _seccionPanel == 0 && Dispositivos.HayControl)
                    TecladoModal.Abrir(IdTecladoNombre, juego.Nombre, Ajustes.LargoNombre, "TU NOMBRE", false);
                else _escribiendoNombre = true;
            }
            // While the name request is open, the rest of the menu is neither drawn nor updated,
            // so no input leaks to the buttons underneath.
            return;
        }

        // Captures the edit state before ColumnaPersonaje can clear it this frame, so the Volver
        // check in ColumnaModos does not also throw focus back to the modes on the same press that
        // just closed the grid.
        _grillaAlEmpezar = _editandoGrilla;
        ColumnaPersonaje(juego);
        ColumnaModos(juego);
        PieDePantalla(juego);
        BotonIdioma();
        TecladoModal.Dibujar(_nav, juego.Tiempo);
    }

    /// <summary>
    /// Columna derecha: el campo del nombre arriba, el panel de pintura debajo, la vitrina del personaje en el
    /// espacio que sobra y los botones del perfil al pie.
    /// </summary>
    private void ColumnaPersonaje(Juego juego)
    {
        float x = Ui.Ancho - MargenDerecho - AnchoPanel;
        float centro = x + AnchoPanel / 2f;

        var caja = new Rectangle(x, 46, AnchoPanel, 54);
        if (Raylib.IsMouseButtonPressed(MouseButton.Left) && !ModalNombre.Activo)
        {
            bool encima = Raylib.CheckCollisionPointRec(Ui.Mouse, caja);
            // Clicking the field starts writing only if the name request allows it; clicking
            // anywhere else while writing confirms the name.
            if (encima && !_escribiendoNombre) { if (ModalNombre.Pedir()) _escribiendoNombre = true; }
            else if (!encima && _escribiendoNombre) { _escribiendoNombre = false; juego.ConfirmarNombre(); }
            if (encima) _foco = Foco.Personaje;
        }
        juego.Nombre = Ui.CampoTexto(caja, juego.Nombre, _escribiendoNombre, juego.Tiempo, "click para escribir");
        if (_escribiendoNombre && (Raylib.IsKeyPressed(KeyboardKey.Enter) || Raylib.IsKeyPressed(KeyboardKey.KpEnter)))
        { _escribiendoNombre = false; juego.ConfirmarNombre(); }

        bool enElPersonaje = _foco == Foco.Personaje && !_escribiendoNombre && !TecladoModal.Activo && !ModalNombre.Activo;
        // Mientras se edita la grilla, las flechas son de ella.
        if (enElPersonaje && !_editandoGrilla)
        {
            int bajada = _nav.Vertical();
            // The three parts of the panel do not wrap: moving up from the name or down from the
            // buttons stays put.
            if (bajada != 0) { _seccionPanel = Math.Clamp(_seccionPanel + bajada, 0, 2); Sonidos.Reproducir("mover"); }
            // La izquierda vuelve a los modos; en la fila de botones la maneja BotonesPerfil.
            if (_seccionPanel != 2 && _nav.Horizontal() < 0) { _foco = Foco.Modos; _seccionPanel = 0; Sonidos.Reproducir("mover"); }
            if (_seccionPanel == 0)
            {
                Raylib.DrawRectangleLinesEx(new Rectangle(caja.X - 4, caja.Y - 4, caja.Width + 8, caja.Height + 8), 2, Paleta.Acento);
                if (_nav.Confirmar() && ModalNombre.Pedir())
                    TecladoModal.Abrir(IdTecladoNombre, juego.Nombre, Ajustes.LargoNombre, "TU NOMBRE", false);
            }
        }
        if (TecladoModal.Termino(IdTecladoNombre, out bool acepto))
        {
            if (acepto) { juego.Nombre = TecladoModal.Texto; juego.ConfirmarNombre(); }
        }

        // Fuera del panel, Q/E cambian el apartado de la pintura.
        int color = juego.Color, skin = juego.Skin, sombrero = juego.Sombrero;
        var panelPintura = new Rectangle(x, 116, AnchoPanel, 0);
        // Q and E change the paint tab only while the panel does not have the focus and no name is
        // being typed, so they do not fight with editing or typing.
        if (_foco != Foco.Personaje && !_escribiendoNombre)
        {
            if (Raylib.IsKeyPressed(KeyboardKey.Q)) _pinta.CambiarApartado(-1);
            if (Raylib.IsKeyPressed(KeyboardKey.E)) _pinta.CambiarApartado(+1);
        }
        bool pinta = enElPersonaje && _editandoGrilla;
        int cual = _pinta.Correr(panelPintura, ref color, ref skin, ref sombrero,
            pinta ? _nav : null, activo: true, conMouse: true, juego.Tiempo, envolver: false,
            conTeclado: !Dispositivos.HayControl);
        juego.Color = color;
        juego.Skin = skin;
        juego.Sombrero = sombrero;
        // Return values of the paint panel: -1 sends focus to the modes, while -2 or 3 close the
        // grid and leave the selection on the paint part.
        if (cual == -1) _foco = Foco.Modos;
        else if (cual == -2 || cual == 3) { _editandoGrilla = false; _seccionPanel = 1; }
        if (enElPersonaje && _seccionPanel == 1)
        {
            // Marco de la pintura: neon mientras se edita; si no, confirmar entra a editarla.
            var marco = new Rectangle(panelPintura.X - 8, 110, 456, _pinta.Alto(panelPintura) + 12);
            if (_editandoGrilla) Ui.BordeNeon(marco, Paleta.Acento, juego.Tiempo, 1);
            else
            {
                Raylib.DrawRectangleLinesEx(marco, 2, Paleta.Acento);
                if (_nav.Confirmar()) { _editandoGrilla = true; _pinta.IrAlApartado(0); Sonidos.Reproducir("elegir"); }
            }
        }

        // La vitrina va centrada en el espacio libre entre la pintura y los botones, con el zoom que entra ahi.
        float piso = Ui.Alto - 92, techo = 116 + _pinta.Alto(panelPintura) + 24;
        // Free height between the paint panel and the buttons, minus 16 pixels of air; the zoom is
        // chosen so the preview fits in it, capped at ZoomVitrina.
        float altoLibre = piso - 16 - techo;
        float esc = Ui.ZoomQueEntra(altoLibre, ZoomVitrina);
        float centroLibre = techo + altoLibre * 0.5f;
        Ui.Vitrina(new Vector2(centro, centroLibre), juego.Color, juego.Skin, juego.Sombrero, juego.Tiempo, esc,
            0.35f, piso - 6);
        BotonesPerfil(juego, x, piso);

        if (_foco != Foco.Personaje) return;
        // Marco de todo el panel derecho cuando tiene el foco, dibujado al final para quedar por delante.
        float bajo = MathF.Max(centroLibre + Ui.AlcanceVitrina * esc + 12, piso + 46);
        Ui.BordeNeon(new Rectangle(x - 16, 12, AnchoPanel + 32, bajo - 12), Paleta.Acento, juego.Tiempo);
    }

    /// <summary>
    /// CHATS, PERFIL y AMIGOS en una fila debajo del personaje; cada uno entra a su parte de lo online. Con el
    /// control se llega bajando por el panel y se cambia con las flechas.
    /// </summary>
    private void BotonesPerfil(Juego juego, float x, float y)
    {
        var nombres = new[] { ("CHATS", "chats"), ("PERFIL", "perfil"), ("AMIGOS", "amigos") };
        bool enFila = _foco == Foco.Personaje && _seccionPanel == 2 && !_editandoGrilla && !_escribiendoNombre && !TecladoModal.Activo && !ModalNombre.Activo;
        if (enFila)
        {
            int lado = _nav.Horizontal();
            // Moving right stops at the last button; moving left from the first button leaves the
            // row and returns to the modes.
            if (lado > 0) _botonSel = Math.Min(_botonSel + 1, 2);
            else if (lado < 0)
            {
                if (_botonSel > 0) _botonSel--;
                else { _foco = Foco.Modos; _seccionPanel = 0; Sonidos.Reproducir("mover"); }
            }
            // Marco de la fila cuando esta elegida.
            Raylib.DrawRectangleLinesEx(new Rectangle(x - 8, y - 6, 456, 52), 2, Paleta.Acento);
        }

        const float ancho = 140;
        for (int i = 0; i < nombres.Length; i++)
        {
            var b = new Rectangle(x + i * (ancho + 10), y, ancho, 40);
            bool sel = enFila && _botonSel == i;
            bool apretado = Ui.Boton(b, nombres[i].Item1, sel, 16, false, false, Ui.Id("menuperfil", i)) || (sel && _nav.Confirmar());
            if (apretado) { Sonidos.Reproducir("elegir"); juego.EntrarOnline(nombres[i].Item2); }
            // Aviso de mensajes nuevos sobre CHATS y de solicitudes sobre AMIGOS.
            if (i == 0) PantallaOnline.PuntitoAviso(b, CuentaLocal.MensajesNuevos);
            if (i == 2) PantallaOnline.PuntitoAviso(b, CuentaLocal.Solicitudes);
        }
    }

    private static void BotonIdioma()
    {
        // Muestra el nombre del idioma actual y al tocarlo alterna entre espanol e ingles.
        string texto = Idioma.Nombre(Idioma.Actual);
        int ancho = Texto.Medir(texto, 16);
        var b = new Rectangle(36, 20, 44 + ancho + 14, 34);
        bool encima = Raylib.CheckCollisionPointRec(Ui.Mouse, b);
        Raylib.DrawRectangleRec(b, Paleta.ConAlfa(Raylib_cs.Color.White, encima ? 0.10f : 0.04f));
        Raylib.DrawRectangleLinesEx(b, 1, Paleta.ConAlfa(encima ? Paleta.Acento : Paleta.Pared, encima ? 1f : 0.85f));
        Raylib_cs.Color c = encima ? Paleta.Acento : Paleta.TextoTenue;
        IconoIdioma.Dibujar(new Vector2(b.X + 14 + 10, b.Y + 17), 10, 1.6f, c);
        Texto.Dibujar(texto, (int)(b.X + 14 + 20 + 10), (int)(b.Y + 17) - 8, 16, c);
        if (encima && Raylib.IsMouseButtonPressed(MouseButton.Left))
        {
            Idioma.Actual = Idioma.Actual == Idioma.Cual.Espanol ? Idioma.Cual.Ingles : Idioma.Cual.Espanol;
            Sonidos.Reproducir("elegir");
        }
    }

    /// <summary>
    /// Boton a la comunidad de Discord: reportar errores, proponer cosas y armar partidas. Va debajo de los modos
    /// del menu principal. Si no hay enlace cargado no se dibuja.
    /// </summary>
    private static void BotonDiscord(float centro, float y)
    {
        string url = Actualizacion.Discord;
        // Without a link loaded the button and its caption are not drawn and take no clicks.
        if (url.Length == 0 || string.IsNullOrWhiteSpace(url)) return;
        var caja = new Rectangle(centro - 190, y, 380, 42);
        bool encima = Raylib.CheckCollisionPointRec(Ui.Mouse, caja);
        var azul = new Raylib_cs.Color(88, 101, 242, 255);
        var claro = new Raylib_cs.Color(140, 150, 250, 255);
        Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(azul, encima ? 0.42f : 0.22f));
        Raylib.DrawRectangleLinesEx(caja, 2, encima ? claro : Paleta.ConAlfa(claro, 0.75f));
        int ancho = Texto.Medir("COMUNIDAD EN DISCORD", 19);
        Texto.Dibujar("COMUNIDAD EN DISCORD", (int)(caja.X + caja.Width / 2f - ancho / 2f), (int)(caja.Y + 12),
            19, encima ? Raylib_cs.Color.White : Paleta.Texto);
        Ui.TextoEn("reportar errores, proponer ideas y armar partidas", centro, (int)(y + 46), 13,
            Paleta.ConAlfa(Paleta.TextoTenue, encima ? 0.95f : 0.55f));
        if (encima && Raylib.IsMouseButtonPressed(MouseButton.Left))
        {
            Sonidos.Reproducir("elegir");
            Instalacion.AbrirEnlace(url);
        }
    }

    /// <summary>
    /// Columna del medio: el titulo, la frase o el subtitulo de la seccion, los botones de la seccion actual y,
    /// en el menu principal, el boton de la comunidad. Tambien dibuja el top y reparte el foco con las flechas.
    /// </summary>
    private void ColumnaModos(Juego juego)
    {
        Opcion[] opciones = _seccion switch
        {
            Seccion.Local => Local,
            Seccion.Online => Online,
            _ => Principal,
        };
        // The centre of the middle column lies between x 248, the right edge of the top panel (36
        // + 212), and the left edge of the character column.
        float centro = (248 + (Ui.Ancho - AnchoPanel - MargenDerecho)) / 2f;
        bool enTop = _foco == Foco.Top;
        BloqueTop(juego);

        bool activo = _foco == Foco.Modos && !enTop && !_escribiendoNombre;
        // The edit request flips focus between the modes and the character panel from anywhere,
        // and always starts the panel on the name with the grid closed.
        if (!_escribiendoNombre && Dispositivos.PidenEditar())
        {
            _foco = _foco == Foco.Personaje ? Foco.Modos : Foco.Personaje;
            _seccionPanel = 0;
            _editandoGrilla = false;
        }
        if (activo)
        {
            int paso = _nav.Vertical();
            // Vertical movement in the modes wraps; adding the option count before the modulo
            // keeps the index positive when moving up from 0.
            if (paso != 0) _elegido = (_elegido + paso + opciones.Length) % opciones.Length;
            int lado = _nav.Horizontal();
            if (lado > 0) { _foco = Foco.Personaje; _seccionPanel = 0; _editandoGrilla = false; }
            else if (lado < 0) _foco = Foco.Top;
        }
        // Confirm is ignored while the paint panel has taken it, so one press does not both edit
        // the paint and start a mode.
        bool confirmo = activo && !_pinta.TomoConfirmar && _nav.Confirmar();

        Ui.TituloAnimado(centro, 30, 190, juego.Tiempo);
        switch (_seccion)
        {
            case Seccion.Local:
                Ui.TextoEn("JUGAR LOCAL", centro, 228, 21, Paleta.Acento);
                break;
            case Seccion.Online:
                Ui.TextoEn("JUGAR ONLINE", centro, 228, 21, Paleta.Acento);
                Ui.TextoEn("sirve en tu red y por internet", centro, 254, 15, Paleta.TextoTenue);
                break;
            default:
                float pulso = MathF.Sin(juego.Tiempo * 1.6f);
                // The phrase size pulses between 15 and 17, and its y moves up by the same amount
                // so it grows upward and stays clear of the buttons below.
                int tam = 15 + (int)(2.2f * (0.5f + 0.5f * pulso));
                Ui.TextoEn(FraseDeHoy, centro, 232 - (tam - 15), tam, Paleta.ConAlfa(Paleta.TextoTenue, 0.75f + 0.25f * pulso));
                break;
        }
        if (_seccion == Seccion.Principal) CartelTutorial.Mirar();

        int arriba = _seccion == Seccion.Principal ? 284 : 282;
        // With five or more options in the main menu the rows are 62 pixels apart instead of 66,
        // which leaves room for the Discord button below them.
        int salto = _seccion == Seccion.Principal && opciones.Length >= 5 ? 62 : 66;
        for (int i = 0; i < opciones.Length; i++)
        {
            var opcion = opciones[i];
            var b = new Rectangle(centro - 190, arriba + i * salto, 380, 46);
            bool elegida = activo && _elegido == i;
            bool resaltada = elegida && !Ui.MandaElMouse;
            bool apretada = Ui.Boton(b, opcion.Texto, resaltada, 21, false, opcion.Destacada, Ui.Id("menu", i), opcion.Tono, opcion.Parpadea)
                || (elegida && confirmo);
            if (opcion.Icono >= 0)
                PantallaOnline.IconoModo(new Rectangle(b.X + 14, b.Y + 9, 28, 28), opcion.Icono, PantallaOnline.TonoModo[opcion.Icono]);
            if (!string.IsNullOrEmpty(opcion.Pie))
                Ui.TextoEn(opcion.Pie, centro, arriba + i * salto + 48, 13,
                    Paleta.ConAlfa(opcion.Tono ?? Paleta.TextoTenue, resaltada ? 0.95f : 0.5f));
            if (apretada) opcion.Hacer(this, juego);
        }
        if (_seccion == Seccion.Principal) BotonDiscord(centro, arriba + opciones.Length * salto + 14);

        if (_escribiendoNombre) return;
        // Back or Escape leaves, in order: the character panel, unless the grid was open at the
        // start of this frame; then the top; then a sub-section, back to the main menu. In the
        // main menu with focus on the modes it does nothing.
        if (!_nav.Volver() && !Raylib.IsKeyPressed(KeyboardKey.Escape)) return;
        if (_foco == Foco.Personaje)
        {
            if (!_grillaAlEmpezar) { _foco = Foco.Modos; _seccionPanel = 0; _editandoGrilla = false; }
        }
        else if (enTop || _foco == Foco.Top) _foco = Foco.Modos;
        else if (_seccion != Seccion.Principal) Ir(Seccion.Principal);
    }

    /// <summary>El aviso del juego abajo a la izquierda y la version abajo a la derecha.</summary>
    private void PieDePantalla(Juego juego)
    {
        if (!string.IsNullOrEmpty(juego.Aviso))
            Ui.TextoEn(juego.Aviso, Ui.Ancho * 0.3f, Ui.Alto - 30, 17, Paleta.Peligro);
        string version = Actualizacion.DePrueba ? "PRUEBA " + Actualizacion.Actual : "v" + Actualizacion.Actual;
        Raylib_cs.Color tono = Actualizacion.DePrueba ? Paleta.Acento : Paleta.TextoTenue;
        int ancho = Texto.Medir(version, 13);
        var caja = new Rectangle(Ui.Ancho - ancho - 26, Ui.Alto - 30, ancho + 14, 20);
        Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(tono, 0.16f));
        Raylib.DrawRectangleLinesEx(caja, 1, Paleta.ConAlfa(tono, 0.7f));
        Texto.Dibujar(version, (int)(caja.X + 7), (int)(caja.Y + 4), 13, tono);
    }

    /// <summary>
    /// Icono -1 means no icon; any other value indexes PantallaOnline.TonoModo, so it must be a
    /// valid index there.
    /// </summary>
    private readonly record struct Opcion(string Texto, string Pie, Action<PantallaMenu, Juego> Hacer, bool Destacada = false,
        int Icono = -1, Raylib_cs.Color? Tono = null, bool Parpadea = false);

    private static readonly Opcion[] Principal =
    [
        new("INICIAR TUTORIAL", "altamente recomendado", (_, j) => j.IniciarModo(Modo.Tutorial), Tono: Paleta.Bueno, Parpadea: true),
        new("JUGAR LOCAL", "", (_, j) => j.IniciarModo(Modo.Modos)),
        new("JUGAR ONLINE", "", (_, j) => j.EntrarOnline("")),
        new("AJUSTES", "", (_, j) => j.IrA(Vista.Ajustes)),
        new("SALIR", "", (_, j) => j.Salir = true),
    ];

    private static readonly Opcion[] Local =
    [
        new("CLASICO 1V1", "dos en esta PC", (_, j) => j.IniciarModo(Modo.Duo), Destacada: true, Icono: 0),
        new("CLASICO PVE", "contra un bot", (_, j) => j.IniciarModo(Modo.Practica), Destacada: true, Icono: 0),
        new("MODOS", "supervivencia, equipos, futbol y rondas", (_, j) => j.IniciarModo(Modo.Modos)),
        new("VOLVER", "", (m, _) => m.Ir(Seccion.Principal)),
    ];

    /// <summary>Al arrancar el juego se elige una de esta lista y se muestra bajo el titulo del menu principal.</summary>
    private static readonly string[] Frases =
    [
        "Oh, volviste. Pensabamos que habias desinstalado.",
        "Que hermoso dia para elegir la violencia.",
        "Tres vidas, un cuchillo y cero excusas.",
        "El que pestañea, respawnea.",
        "Hora de arruinar una amistad de años.",
        "Tu cuchillo necesita amor. Ve a clavarselo a alguien.",
        "Spamear el dash no cuenta como estrategia (bueno, a veces si)",
        "Nadie nace sabiendo esquivar, pero lo tuyo ya es preocupante.",
        "Pegale al rival, la pared no te hizo nada malo.",
        "Agua, estiramientos y a repartir cuchillazos.",
        "Otro dia, otra oportunidad para que te carreen.",
        "Atinarle es facil, lo dificil es que no te lo devuelvan.",
        "El filo esta limpio... por ahora.",
        "Lanzar el cuchillo es facil, lo dificil es buscarlo sin morir.",
        "Agradece que tenias escudo, porque ese golpe iba con odio.",
    ];

    /// <summary>
    /// Chosen once when the type is first used, so the phrase stays the same for the whole run.
    /// </summary>
    private static readonly string FraseDeHoy = Frases[Random.Shared.Next(Frases.Length)];

    private static readonly Opcion[] Online =
    [
        new("CREAR SALA", "tu PC hace de servidor y te da un codigo", (_, j) => j.IniciarModo(Modo.Crear)),
        new("UNIRSE CON CODIGO", "escribes el codigo que te pasaron", (_, j) => j.IniciarModo(Modo.Unirse)),
        new("PROBAR MI CONEXION", "dice si vas a poder jugar por internet", (_, j) => j.IrA(Vista.Diagnostico)),
        new("MI LLAVE", "la que habilita el juego online", (_, j) => j.PedirLlave()),
        new("VOLVER", "", (m, _) => m.Ir(Seccion.Principal)),
    ];
}
