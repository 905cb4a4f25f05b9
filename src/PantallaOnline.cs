/*
 * Runs the online lobby as one screen whose current module lives in `_zona`. `Correr` is the
 * per-frame entry point: it advances navigation, keeps a live session ticking behind the menu, and
 * lets the name modal, demo sign or profile card take input first. It then draws the view for
 * `_zona` and layers the cut-room banner, toast, on-screen keyboard and settings shortcut on top.
 * Moving between modules goes through `Ir`, which resets row, button and edit state; `IrAModulo`
 * also pushes the current module onto `_camino`, which `DesandarUnPaso` pops to go back.
 * `Maqueta.Demo` switches every data helper here between sample data and real or empty values.
 */
using System.Collections.Generic;
using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// La sala online manejada COMO menú de TV: módulos en columna, una sola barra arriba y
/// volver SIEMPRE al paso anterior. No son menús sueltos apilados: es un programa.
/// </summary>
public sealed partial class PantallaOnline
{
    /// <summary>
    /// The module being shown; `Correr` dispatches on it every frame, and it starts on the account
    /// module until one of the `Abrir` methods picks another.
    /// </summary>
    private Zona _zona = Zona.Cuenta;
    /// <summary>
    /// Focused row and button inside the module; `Ir`, `AbrirEnEspera` and `AbrirEnCola` put both
    /// back to 0.
    /// </summary>
    private int _fila;
    private int _boton;
    /// <summary>
    /// `AbrirEnCola` sets this to true, while `Ir`, `Abrir` and `AbrirEnEspera` clear it.
    /// </summary>
    private bool _enAccion;
    private bool _editando;
    private bool _verClave;
    private int _modoElegido;
    private float _relojBusqueda;
    private Libreta.EstadoCola? _colaEstado;
    private bool _colaPidiendo;
    private bool _colaFallo;
    private int _filtroSalas;
    private bool _focoArena;
    private bool _menuDif;
    private bool _menuDifSalto;
    private int _menuSel;
    private bool _menuSalto;
    private bool _confirmarSalir;
    private bool _confirmarPrivada;
    private bool _avisoPrivadaEnSala;
    private bool _focoListo;

    /// <summary>
    /// Of these static flags, only `CortadaDePrueba` is read in this code: while it is set,
    /// `Correr` writes a fixed kick message into `_salaCortada` after the views are drawn, so the
    /// banner shows every frame.
    /// </summary>
    public static bool SalirDePrueba, EnfriandoDePrueba, AvisoPrivadaDePrueba,
        ConfirmarPrivadaDePrueba, CortadaDePrueba, OrdenDePrueba, CerrarSesionDePrueba;
    private int _crearModo;
    private bool _crearPrivada;
    private int _tablaRanking;
    private float _relojMesa;
    private int _modoDeLaMesa;
    private bool _mesaPrivada;
    private bool _mesaConAmigos;
    private bool _focoFicha;
    private bool _editandoNombre;
    private int _fichaSeccion;
    private bool _fichaGrilla;
    private int _fichaBoton;
    private int _scrollSalas;
    private bool _focoBuscarSala;
    private Libreta _libretaSalas;
    private bool _pidiendoSalas;

    private bool _detallePorTeclas;
    private float _animDetalle;   // 0 no le queda nada al detalle; 1 ya cayó
    private float _deslizPanel;
    private float _respuestaEn;
    private int _cualRespuesta;
    private const long VidaInvitacion = 60L;
    /// <summary>
    /// Seconds left on the toast message: `Avisar` sets it to 2.6 and `Correr` subtracts `dt` each
    /// frame while it is positive.
    /// </summary>
    private float _avisoReloj;
    /// <summary>
    /// False until `SonarListos` has taken its first snapshot of the seats, so the ready states
    /// already present when a table opens make no sound; `AbrirEnEspera` clears it again.
    /// </summary>
    private bool _listosSincronizados;
    /// <summary>
    /// Set by `AbrirModulo` when the lobby is opened straight on a module; `VolverDeModulo` then
    /// leaves to the main menu instead of walking `_camino`, and any `Ir` to Modos clears it.
    /// </summary>
    private bool _vineDelMenu;

    private bool _charlasPidiendo;
    private bool _chatAbiertoCon;
    private bool _chatPidiendo;
    private bool _pedirAjustes;
    private int _ordenRanking;
    private int _filaRanking;
    private bool _recientesPedidos;
    private bool _ordenSalto;
    private int _olvideFase;
    private bool _olvidePidiendo;
    private bool _cuentaPidiendo;
    private bool _cuentaListo;
    private bool _modalInvitar;
    private int _focoInvitar;
    private bool _modalMapas;
    private bool _modalPuntos;
    // El ranking es un objeto de la sala: la tabla viene una sola vez y se guarda.
    private RankingRed.Tabla _tablaCache;
    private float _tablaCacheReloj;
    private bool _tablaPidiendo;
    private int _paginaRanking;
    private int _scrollRanking;
    private bool _confirmarSalirCuenta;

    private bool _iconosAmigo;
    private int _iconoAmigo;
    private bool _focoLimpiar;
    private RankingRed.Puesto? _perfilYo;
    private int _perfilAmigos;
    private bool _perfilPidiendo;
    private List<AmigosRed.Jugador> _busquedaAmigos;
    private bool _amigosPidiendo;
    private RankingRed.Fila? _perfilSalaFila;
    private int _perfilSalaPuesto;
    private bool _perfilSalaCargando;
    private int _scrollAmigos;
    private bool _perfilAmigoCon;
    private RankingRed.Fila? _perfilAmigoFila;
    private bool _perfilAmigoCargando;

    /// <summary>Las acciones que ofrece un asiento de la mesa según quién lo ocupa y quién mira.</summary>
    private static List<string> AccionesDeAsiento(int i, bool ocupado, bool yo, bool esMaster, bool conCambio,
        bool soyMaster, bool puedeAmigo, bool esBot, bool salaPrivada)
    {
        // Your own seat offers nothing.
        var acciones = new List<string>();
        if (yo) return acciones;
        // A bot seat returns here in every case: the master gets the three bot actions and anyone
        // else gets none, whatever the other flags say.
        if (esBot)
        {
            if (soyMaster)
            {
                acciones.Add("dificultad");
                acciones.Add("repintar");
                acciones.Add("sinbot");
            }
            return acciones;
        }
        // With seat changes allowed, an occupied seat can be asked for and an empty one taken. For
        // example, a master looking at an occupied seat of a non-master human, with `conCambio`
        // and `puedeAmigo` both true, gets `pedir`, `perfil`, `amigo`, `corona` and `expulsar`, in
        // that order.
        if (conCambio) acciones.Add(ocupado ? "pedir" : "sentarme");
        if (ocupado) acciones.Add("perfil");
        if (ocupado && puedeAmigo) acciones.Add("amigo");
        if (soyMaster && ocupado && !esMaster)
        {
            acciones.Add("corona");
            acciones.Add("expulsar");
        }
        // Only the master can fill an empty seat with a bot, and only in a private room.
        if (soyMaster && !ocupado && salaPrivada) acciones.Add("bot");
        return acciones;
    }

    /// <summary>La caja de un asiento: en dos columnas por equipos, o en una sola lista.</summary>
    private static Rectangle CajaAsiento(Rectangle c, int i, bool porEquipos, int cupo, float y, float cw, float ch, float hueco)
    {
        float x, arriba;
        if (porEquipos)
        {
            // Team layout puts even seats in the left column and odd seats in the right, two per
            // row. Seat 3, for example, lands in the right column at `c.X + c.Width/2 + 8`, on row
            // 1, so its top is `y + (ch + hueco)`.
            bool izquierda = i % 2 == 0;
            int fila = i / 2;
            x = izquierda ? c.X : c.X + c.Width / 2f + 8f;
            arriba = y + fila * (ch + hueco);
        }
        else
        {
            x = c.X;
            // Single-list layout stacks every seat in its own row.
            arriba = y + i * (ch + hueco);
        }
        return new Rectangle(x, arriba, cw, ch);
    }

    /// <summary>
    /// Turns the action keys produced by `AccionesDeAsiento` into button labels; any key not
    /// listed, `expulsar` among them, falls to the last label.
    /// </summary>
    private static string TextoAccion(string cual) => cual switch
    {
        "sentarme" => "CAMBIAR PUESTO",
        "pedir" => "PEDIR EL PUESTO",
        "perfil" => "VER SU PERFIL",
        "amigo" => "AGREGAR A AMIGOS",
        "bot" => "PONER UN BOT",
        "sinbot" => "QUITAR EL BOT",
        "repintar" => "CAMBIAR SU ASPECTO",
        "dificultad" => "CAMBIAR SU DIFICULTAD",
        "corona" => "ENTREGAR EL MASTER",
        _ => "EXPULSAR"
    };

    /// <summary>
    /// Keyboard id for the name field on the card: it opens `TecladoModal` and matches its
    /// `Termino` result in `Correr`.
    /// </summary>
    private static long IdFichaNombre => Ui.Id("ficha-nombre", 0);

    /// <summary>El ícono de cada modo, dibujado dentro del rectángulo con el tono del modo.</summary>
    public static void IconoModo(Rectangle r, int modo, Color tono)
    {
        // Shapes are placed on a 10×10 grid derived from the width alone, so the icon expects a
        // square box; the 88-pixel box used by `DetalleModo` gives a step of 8.8. A mode outside
        // 0–5 draws nothing.
        float paso = r.Width / 10f;
        float cx = r.X + r.Width / 2f;
        float cy = r.Y + r.Height / 2f;
        switch (modo)
        {
            case 0:
                Raylib.DrawLineEx(new Vector2(r.X + paso * 2f, r.Y + paso * 2f), new Vector2(r.X + paso * 8f, r.Y + paso * 8f), paso, tono);
                Raylib.DrawLineEx(new Vector2(r.X + paso * 8f, r.Y + paso * 2f), new Vector2(r.X + paso * 2f, r.Y + paso * 8f), paso, tono);
                Raylib.DrawRectangle((int)(r.X + paso * 1.4f), (int)(r.Y + paso * 1.4f), (int)(paso * 1.6f), (int)(paso * 1.6f), Paleta.Texto);
                Raylib.DrawRectangle((int)(r.X + paso * 7f), (int)(r.Y + paso * 1.4f), (int)(paso * 1.6f), (int)(paso * 1.6f), Paleta.Texto);
                break;
            case 1:
                for (int j = 0; j < 4; j++)
                    Raylib.DrawRectangleLinesEx(new Rectangle(r.X + paso * (1f + j * 2.2f), cy + paso, paso * 1.6f, paso * 2.4f), 1f, Paleta.ConAlfa(tono, 0.45f));
                Raylib.DrawRectangle((int)(cx - paso * 0.9f), (int)(r.Y + paso * 1.2f), (int)(paso * 1.8f), (int)(paso * 3.4f), tono);
                break;
            case 2:
            {
                // The team modes 2, 3 and 4 all take their two side colours from characters 4 and
                // 0 of the palette.
                Color equipoA = Paleta.Personaje(4).Tono;
                Color equipoB = Paleta.Personaje(0).Tono;
                Raylib.DrawRectangle((int)(r.X + paso), (int)(r.Y + paso * 2f), (int)(paso * 2f), (int)(paso * 2f), equipoA);
                Raylib.DrawRectangle((int)(r.X + paso * 2.2f), (int)(r.Y + paso * 5f), (int)(paso * 2f), (int)(paso * 2f), equipoA);
                Raylib.DrawRectangle((int)(r.X + paso * 7f), (int)(r.Y + paso * 2f), (int)(paso * 2f), (int)(paso * 2f), equipoB);
                Raylib.DrawRectangle((int)(r.X + paso * 5.8f), (int)(r.Y + paso * 5f), (int)(paso * 2f), (int)(paso * 2f), equipoB);
                Raylib.DrawLineEx(new Vector2(cx + paso, r.Y + paso), new Vector2(cx - paso, r.Y + paso * 9f), paso * 0.5f, Paleta.ConAlfa(Paleta.TextoTenue, 0.5f));
                break;
            }
            case 3:
            {
                Color equipoA = Paleta.Personaje(4).Tono;
                Color equipoB = Paleta.Personaje(0).Tono;
                for (int fila = 0; fila < 3; fila++)
                {
                    float y = r.Y + paso * (1.1f + fila * 2.7f);
                    Raylib.DrawRectangle((int)(r.X + paso * 1.1f), (int)y, (int)(paso * 1.8f), (int)(paso * 1.8f), equipoA);
                    Raylib.DrawRectangle((int)(r.X + paso * 7.1f), (int)y, (int)(paso * 1.8f), (int)(paso * 1.8f), equipoB);
                }
                Raylib.DrawLineEx(new Vector2(cx + paso, r.Y + paso), new Vector2(cx - paso, r.Y + paso * 9f), paso * 0.5f, Paleta.ConAlfa(Paleta.TextoTenue, 0.5f));
                break;
            }
            case 4:
            {
                Color equipoA = Paleta.Personaje(4).Tono;
                Color equipoB = Paleta.Personaje(0).Tono;
                Raylib.DrawRectangle((int)(r.X + paso * 0.4f), (int)(cy - paso * 0.9f), (int)(paso * 1.8f), (int)(paso * 1.8f), equipoA);
                Raylib.DrawRectangle((int)(r.X + paso * 7.8f), (int)(cy - paso * 0.9f), (int)(paso * 1.8f), (int)(paso * 1.8f), equipoB);
                Raylib.DrawCircleLines((int)cx, (int)cy, paso * 2.8f, tono);
                Raylib.DrawCircleLines((int)cx, (int)cy, paso * 2.7f, tono);
                Raylib.DrawPoly(new Vector2(cx, cy), 5, paso * 1.3f, -18f, tono);
                break;
            }
            case 5:
                // Five bars: the first three are filled, with the third in the full tone and the
                // other two at 0.55 alpha; the last two are outlines only.
                for (int n = 0; n < 5; n++)
                {
                    var barra = new Rectangle(r.X + paso * (0.8f + n * 1.8f), cy - paso * 1.4f, paso * 1.4f, paso * 2.8f);
                    if (n < 3) Raylib.DrawRectangleRec(barra, n == 2 ? tono : Paleta.ConAlfa(tono, 0.55f));
                    else Raylib.DrawRectangleLinesEx(barra, 1f, Paleta.ConAlfa(tono, 0.45f));
                }
                break;
        }
    }

    /// <summary>La tarjeta del modo: ícono, nombre, las reglas que muestra bajo su nombre, jugadores y puesto.</summary>
    private void DetalleModo(Juego juego, int modo, float entrada = 1f)
    {
        // `entrada` animates the card from 0 to 1. The card is shifted right by `(1 - entrada) *
        // 26` and the top stripe grows out from the centre; at 0.5 the card sits 13 px right and
        // the stripe covers the middle half.
        Rectangle tarjeta = Tarjeta;
        Color tono = TonoModo[modo];
        Maqueta.ModoOnline datos = Maqueta.Modos[modo];
        tarjeta.X += (1f - entrada) * 26f;
        Raylib.DrawRectangleRec(tarjeta, Paleta.ConAlfa(Color.White, 0.02f));
        Raylib.DrawRectangleLinesEx(tarjeta, 1f, Paleta.ConAlfa(Paleta.Pared, 0.9f));
        float anchoTope = tarjeta.Width * entrada;
        Raylib.DrawRectangle((int)(tarjeta.X + (tarjeta.Width - anchoTope) / 2f), (int)tarjeta.Y, (int)anchoTope, 4, tono);

        var icono = new Rectangle(tarjeta.X + tarjeta.Width / 2f - 44f, tarjeta.Y + 34f, 88f, 88f);
        Raylib.DrawRectangleRec(icono, Paleta.ConAlfa(tono, 0.1f));
        Raylib.DrawRectangleLinesEx(icono, 1f, Paleta.ConAlfa(tono, 0.5f));
        IconoModo(icono, modo, tono);

        int nombreAncho = Texto.Medir(datos.Nombre, 28);
        Texto.Dibujar(datos.Nombre, (int)(tarjeta.X + tarjeta.Width / 2f - nombreAncho / 2f), (int)tarjeta.Y + 138, 28, Paleta.Texto);

        float y = tarjeta.Y + 186f;
        Texto.Dibujar("COMO SE JUEGA", (int)tarjeta.X + 26, (int)y, 12, Paleta.ConAlfa(tono, 0.9f));
        y += 22f;
        // Each rule line goes 24 px below the last, starting 22 px under the heading; the player
        // and rank footer below is anchored to the card bottom, whatever the number of rules.
        foreach (string regla in Maqueta.Reglas[modo])
        {
            Texto.Dibujar(regla, (int)tarjeta.X + 26, (int)y, 16, Paleta.TextoTenue);
            y += 24f;
        }

        y = tarjeta.Y + tarjeta.Height - 96f;
        IconoJugador(tarjeta.X + 26f, y, tono);
        Texto.Dibujar(datos.Jugadores, (int)tarjeta.X + 44, (int)y, 16, Paleta.Texto);
        // Outside demo the rank always reads SIN PUESTO, and the colour is picked by comparing
        // against that same string, so it is drawn dimmed.
        string puesto = Maqueta.Demo ? datos.Puesto : "SIN PUESTO";
        IconoPuntos(tarjeta.X + 32f, y + 32f, 6f);
        Texto.Dibujar(puesto, (int)tarjeta.X + 44, (int)y + 25, 16, puesto == "SIN PUESTO" ? Paleta.TextoTenue : Paleta.Texto);
        Ui.TextoEn("A: buscar partida en este modo", tarjeta.X + tarjeta.Width / 2f, (int)(tarjeta.Y + tarjeta.Height) - 30, 12, Paleta.ConAlfa(Paleta.TextoTenue, 0.8f));
    }

    /// <summary>Suena cuando otro jugador de la mesa se marca listo (no en la primera foto).</summary>
    private void SonarListos(ISesion sesion)
    {
        // Compares each seat's ready state with the snapshot in `_listoAntes`; seats at or beyond
        // `Cupo` count as not ready. A sound plays only for a not-ready-to-ready change on another
        // player's seat, and only after the first snapshot.
        for (int i = 0; i < _listoAntes.Length; i++)
        {
            bool listo = i < sesion.Cupo && sesion.AsientoOcupado(i) && sesion.AsientoListo(i);
            if (_listosSincronizados && listo && !_listoAntes[i] && i != sesion.Yo)
                Sonidos.Reproducir("elegir");
            _listoAntes[i] = listo;
        }
        _listosSincronizados = true;
    }

    public void AbrirModulo(string cual)
    {
        // The module name must be stored before `Abrir`, which parses and then clears it; the flag
        // is set after `Abrir` so the back button leads to the main menu.
        _moduloForzado = cual;
        Abrir();
        _vineDelMenu = true;
    }

    /// <summary>Los módulos a los que lleva el pie de la tarjeta, sin el que ya se está mirando.</summary>
    private List<Zona> BotonesDeFicha()
    {
        // Fixed order Chats, Perfil, Amigos, minus the module being viewed, so `_fichaBoton`
        // indexes two or three entries.
        var modulos = new List<Zona>();
        if (_zona != Zona.Chats) modulos.Add(Zona.Chats);
        if (_zona != Zona.Perfil) modulos.Add(Zona.Perfil);
        if (_zona != Zona.Amigos) modulos.Add(Zona.Amigos);
        return modulos;
    }

    /// <summary>La vuelta de un modo o una sala dentro del play online: todo lo de esa ronda se va.</summary>
    private void VolverDeModulo(Juego juego, Zona siNormal)
    {
        if (_vineDelMenu)
        {
            // Se entró directo desde el menú: el atrás vuelve al menú.
            _vineDelMenu = false;
            juego.VolverAlMenu();
            return;
        }
        // Without the menu flag, back walks one step along `_camino`, with `siNormal` as the
        // fallback.
        Ir(DesandarUnPaso(siNormal));
    }

    /// <summary>Un módulo anterior del camino que se andaba (avanzar a Salas y volver es Salas→Modos).</summary>
    private Zona DesandarUnPaso(Zona siNoHayCamino)
    {
        // Pops entries until one differs from the current module, throwing away any equal to it.
        // With `_camino` = [Modos, Salas] while in Salas, Salas is dropped and Modos returned. An
        // empty path gives the fallback, or Modos if the fallback is the current module.
        while (_camino.Count > 0)
        {
            Zona anterior = _camino[^1];
            _camino.RemoveAt(_camino.Count - 1);
            if (anterior != _zona) return anterior;
        }
        return siNoHayCamino != _zona ? siNoHayCamino : Zona.Modos;
    }

    /// <summary>Un módulo dentro de online quedó apilado: el atrás vuelve a éste.</summary>
    private void IrAModulo(Zona destino)
    {
        // Pushes only on a real change of module, and keeps at most 8 entries by dropping the
        // oldest.
        if (_zona != destino)
        {
            _camino.Add(_zona);
            if (_camino.Count > 8) _camino.RemoveAt(0);
        }
        Ir(destino);
    }

    public void AbrirEnEspera()
    {
        // Resetting the sync flag makes the first snapshot of the new table silent.
        _listosSincronizados = false;
        _zona = Zona.Espera;
        _fila = 0;
        _boton = 0;
        _enAccion = false;
        _editando = false;
        _focoFicha = false;
    }

    public void AbrirEnCola(int modo, string evitar = "")
    {
        // When `CartelDemo.Deja` refuses, the queue is not entered and the modes list opens
        // instead.
        if (!CartelDemo.Deja()) { Ir(Zona.Modos); return; }
        _colaEvitar = evitar;
        // A mode index out of range or a locked mode falls back to mode 0.
        bool disponible = modo >= 0 && modo < Maqueta.Modos.Length && !Maqueta.Modos[modo].Bloqueado;
        _modoElegido = disponible ? modo : 0;
        _relojBusqueda = 0f;
        _colaEstado = null;
        _colaReloj = 9f;
        _colaPidiendo = false;
        _colaFallo = false;
        _zona = Zona.Buscando;
        _fila = 0;
        _boton = 0;
        _enAccion = true;
        _editando = false;
        _focoFicha = false;
    }

    public void Abrir()
    {
        // "real-" arranca con los datos reales y la red de verdad.
        bool pidioReal = ZonaDeArranque.StartsWith("real-");
        // Strips the `real-` prefix, so `real-salas2` continues as `salas2` with real data.
        string pedida = pidioReal ? ZonaDeArranque[5..] : ZonaDeArranque;
        if (pedida == "crearfutbol") { pedida = "crear"; _crearModo = 4; }
        // A six-character `modos<digit>` name picks the starting row, e.g. `modos3` gives
        // `_filaPedida` 3 and opens Modos; only a single digit is read.
        if (pedida.Length == 6 && pedida.StartsWith("modos") && char.IsDigit(pedida[5]))
        { _filaPedida = pedida[5] - '0'; pedida = "modos"; }
        // The same for rooms: `salas2` sets filter 2 and opens Salas.
        if (pedida.Length == 6 && pedida.StartsWith("salas") && char.IsDigit(pedida[5]))
        { _filtroSalas = pedida[5] - '0'; pedida = "salas"; }
        // El preview arranca la sala online parada en el módulo pedido.
        if (pedida != "" && System.Enum.TryParse(pedida, true, out Zona forzada))
        {
            // El preview arranca con datos demo; "real-<modulo>" arranca con los reales.
            Maqueta.Demo = !pidioReal;
            RefrescarDemo();
            if (forzada == Zona.Espera) ArmarMesa(2, true, true, 2, "");
            if (forzada == Zona.Buscando) { _modoElegido = 1; _relojBusqueda = 0f; }
            _zona = forzada;
        }
        else
        {
            // Normal start: the modes list if a local session is open, otherwise the account
            // module.
            _zona = CuentaLocal.SesionAbierta ? Zona.Modos : Zona.Cuenta;
        }
        // A negative `_solapaCuenta` means no tab is chosen yet: tab 0 when a local account
        // exists, tab 1 otherwise, with the stored e-mail prefilled.
        if (_zona == Zona.Cuenta && _solapaCuenta < 0)
        {
            _solapaCuenta = CuentaLocal.Existe ? 0 : 1;
            _correo = CuentaLocal.Correo;
        }
        // A module asked for through `AbrirModulo` overrides everything chosen above, the preview
        // included, and is cleared so it applies once.
        if (_moduloForzado != "" && System.Enum.TryParse(_moduloForzado, true, out Zona modulo)) _zona = modulo;
        _moduloForzado = "";
        _fila = 0;
        // El preview sube el foquito sobre el modo en particular.
        if (_filaPedida >= 0) { _fila = _filaPedida; _detallePorTeclas = true; _filaPedida = -1; }
        _enAccion = false;
        _editando = false;
        _editandoNombre = false;
    }

    /// <summary>Un módulo: barra de arriba, contenido, y acción abajo. Tres partes siempre visibles.</summary>
    private const int Margen = 48;

    /// <summary>
    /// All boxes derive from the screen size. On a 1280×720 screen the card starts at x =
    /// 1280−48−432 = 800, the column is 800−96 = 704 wide, `AccionY` = 720−48−32−24−44 = 572, and
    /// the content box is 572−16−112 = 444 tall.
    /// </summary>
    private static Rectangle Barra => new(Margen, 40, AnchoColumna, 56);
    private static Rectangle Contenido => new(Margen, 112, AnchoColumna, AccionY - 16 - 112);
    private static Rectangle Accion => new(Margen, AccionY, AnchoColumna, 44);
    private static Rectangle Sistema => new(Margen, Ui.Alto - Margen - 32, AnchoColumna, 32);

    private static Rectangle Tarjeta => new(Ui.Ancho - Margen - 432, 40, 432, Ui.Alto - 80);

    private static float AccionY => Ui.Alto - Margen - 32 - 24 - 44;
    private static float AnchoColumna => Tarjeta.X - Margen - Margen;

    public void Correr(Juego juego, float dt)
    {
        _nav.Avanzar(dt);
        if (_avisoReloj > 0f) _avisoReloj -= dt;

        // La sala se sigue actualizando detrás del menú.
        ISesion sesion = juego.Sesion;
        // Only the waiting and in-room states are ticked here. A cut session stores its message,
        // closes the lobby session, clears the room confirmations and returns to Salas. Any other
        // state hands control to the match and returns before anything is drawn.
        if (sesion is not null)
        {
            switch (sesion.Estado)
            {
                case EstadoSesion.EnSala:
                case EstadoSesion.Esperando:
                    sesion.Avanzar(dt, default, default);
                    break;
                case EstadoSesion.Cortada:
                    _salaCortada = sesion.Mensaje;
                    juego.CerrarSesionDeLobby();
                    _confirmarSalir = false;
                    _confirmarPrivada = false;
                    _avisoPrivadaEnSala = false;
                    _perfilSala = "";
                    _relojSalas = 99f;
                    Ir(Zona.Salas);
                    break;
                default:
                    juego.IrAPartidaDesdeLobby();
                    return;
            }
        }

        // The name modal takes the whole frame; when `Dibujar` returns true, the name is marked as
        // being edited.
        if (ModalNombre.Activo)
        {
            Ui.Fondo();
            if (ModalNombre.Dibujar()) { _editandoNombre = true; _editando = true; }
            return;
        }
        if (CartelDemo.Activo) { Ui.Fondo(); return; }

        // F1 swaps demo and real data and rebuilds the request list to match.
        if (Raylib.IsKeyPressed(KeyboardKey.F1))
        {
            Maqueta.Demo = !Maqueta.Demo;
            RefrescarDemo();
            Avisar(Maqueta.Demo ? "DATOS DE DEMOSTRACION (F1 vuelve a lo real)" : "DATOS REALES");
        }

        Ui.Fondo();

        // Editar abre y cierra la tarjeta; al cerrarla se manda la pinta al servidor.
        if (!_editando && Dispositivos.PidenEditar())
        {
            _focoFicha = !_focoFicha;
            _fichaSeccion = 0;
            _fichaGrilla = false;
            if (!_focoFicha) MandarPintaAlServidor(juego);
        }

        // Captured before the card logic, so a card closed during this frame still silences the
        // module navigation for the rest of it.
        bool enFicha = _focoFicha;
        if (_focoFicha)
        {
            bool enPintura = _fichaGrilla;
            bool lateral = false;
            if (!_fichaGrilla && !_editandoNombre && !TecladoModal.Activo && !ModalNombre.Activo)
            {
                // La tarjeta tiene tres secciones (nombre, pinta y los módulos del pie):
                // arriba y abajo se mueve entre ellas, y el lado izquierdo la cierra.
                int vertical = _nav.Vertical();
                if (vertical != 0)
                {
                    // Up and down move between the three sections, clamped to 0–2.
                    _fichaSeccion = System.Math.Clamp(_fichaSeccion + vertical, 0, 2);
                    Sonidos.Reproducir("mover");
                }
                int horizontal = _nav.Horizontal();
                // In the footer section, left on the first button sets `lateral` to close the
                // card; in the other two sections any left press closes it.
                if (_fichaSeccion == 2)
                {
                    int cuantos = System.Math.Max(1, BotonesDeFicha().Count);
                    if (horizontal > 0) _fichaBoton = System.Math.Min(_fichaBoton + 1, cuantos - 1);
                    else if (horizontal < 0)
                    {
                        if (_fichaBoton > 0) _fichaBoton--; else lateral = true;
                    }
                }
                else if (horizontal < 0) lateral = true;
                // The keyboard opens only when both `Confirmar` and `ModalNombre.Pedir` return
                // true.
                if (_fichaSeccion == 0 && _nav.Confirmar() && ModalNombre.Pedir())
                    TecladoModal.Abrir(IdFichaNombre, juego.Nombre, Ajustes.LargoNombre, "TU NOMBRE", false);
                else if (_fichaSeccion == 1 && _nav.Confirmar())
                {
                    _fichaGrilla = true;
                    _pinta.IrAlApartado(0);
                    Sonidos.Reproducir("elegir");
                }
                // El pie de la tarjeta lleva a otro módulo y lo apila.
                else if (_fichaSeccion == 2 && _nav.Confirmar())
                {
                    List<Zona> modulos = BotonesDeFicha();
                    if (modulos.Count > 0)
                    {
                        _focoFicha = false;
                        MandarPintaAlServidor(juego);
                        // The clamp keeps a leftover `_fichaBoton` valid when the list is shorter;
                        // the return skips the rest of the frame after the module change.
                        IrAModulo(modulos[System.Math.Clamp(_fichaBoton, 0, modulos.Count - 1)]);
                        return;
                    }
                }
            }
            // When the name keyboard for this id finishes, an accepted text becomes the player
            // name and is confirmed and sent; a cancel leaves the name as it was.
            if (TecladoModal.Termino(IdFichaNombre, out bool aceptado))
                if (aceptado)
                {
                    juego.Nombre = TecladoModal.Texto;
                    juego.ConfirmarNombre();
                    MandarPintaAlServidor(juego);
                }
            // The card can't close while the keyboard is open or the paint grid has focus; closing
            // it confirms the name and sends the appearance.
            if (!TecladoModal.Activo && !enPintura && (lateral || _nav.Volver() || Dispositivos.PidenVolver()))
            {
                _editandoNombre = false;
                _editando = false;
                _focoFicha = false;
                juego.ConfirmarNombre();
                MandarPintaAlServidor(juego);
            }
        }

        // Module navigation stays muted while the card or the cut banner has input; `finally`
        // clears it even if a view throws.
        Navegador.Silencio = enFicha || _salaCortada.Length > 0;
        try
        {
            switch (_zona)
            {
                case Zona.Cuenta: VistaCuenta(juego); break;
                case Zona.Modos: VistaModos(juego); break;
                case Zona.Buscando: VistaBuscando(juego, dt); break;
                case Zona.Salas: VistaSalas(juego); break;
                case Zona.Crear: VistaCrear(juego); break;
                case Zona.Espera:
                    if (juego.Sesion is not null) VistaEsperaReal(juego, juego.Sesion);
                    else VistaEspera(juego, dt);
                    break;
                case Zona.Ranking: VistaRanking(juego); break;
                case Zona.Perfil: VistaPerfil(juego); break;
                case Zona.Amigos: VistaAmigos(juego); break;
                case Zona.Chats: VistaChats(juego); break;
            }
        }
        finally { Navegador.Silencio = false; }

        if (CortadaDePrueba) _salaCortada = "Te expulsaron de la sala";
        if (_salaCortada.Length > 0) CartelSalaCortada();

        SelloMuestra();
        Toast();

        // Drawn after the views so the keyboard sits above them.
        TecladoModal.Dibujar(_nav, juego.Tiempo);

        // Los ajustes se abren desde acá, pero no mientras una tarjeta de texto está encima.
        bool tecladoEncima = _editando || TecladoModal.Activo || _salaCortada.Length > 0;
        // The gear click from `BarraSuperior` only sets `_pedirAjustes` during this frame's view;
        // it is acted on here unless text or the banner is on top, and cleared either way so a
        // blocked click does not fire later.
        if ((_pedirAjustes || (!tecladoEncima && AtajoAjustes())) && !tecladoEncima)
        {
            _pedirAjustes = false;
            Sonidos.Reproducir("elegir");
            juego.AjustesDesdeOnline();
            return;
        }
        _pedirAjustes = false;
    }

    private void RefrescarDemo()
    {
        // The request list holds the sample requests in demo and is empty otherwise.
        _solicitudes.Clear();
        if (Maqueta.Demo) _solicitudes.AddRange(Maqueta.Solicitudes);
    }

    private void Ir(Zona zona)
    {
        // Reaching Modos ends the came-from-menu path; entering Amigos starts with a blank search
        // and no icon or clear-button focus.
        if (zona == Zona.Modos) _vineDelMenu = false;
        if (zona == Zona.Amigos)
        {
            _buscarAmigo = "";
            _busquedaAmigos = null;
            _iconosAmigo = false;
            _focoLimpiar = false;
        }
        _zona = zona;
        _fila = 0;
        _boton = 0;
        _enAccion = false;
        _editando = false;
        _editandoNombre = false;
    }

    private void Avisar(string texto) { _aviso = texto; _avisoReloj = 2.6f; }

    /// <summary>
    /// Demo shows fixed sample figures; real mode reads this week's points and best combo from
    /// `Historial`.
    /// </summary>
    private static string PuntosMios() => Maqueta.Miles(Maqueta.Demo ? 4200 : Historial.PuntosDeEstaSemana());
    private static string ComboMio() => Maqueta.Demo ? $"x{14}" : $"x{Historial.Mios.MejorCombo}";
    /// <summary>Tu puesto de la semana: en el demo uno inventado, en la vida real todavía sin puesto.</summary>
    private static string PuestoMio() => Maqueta.Demo ? $"#{104}" : "SIN PUESTO";

    /// <summary>
    /// With demo off, rooms, ranking and friends come back as empty arrays rather than null.
    /// </summary>
    private static Maqueta.Sala[] SalasVisibles() => Maqueta.Demo ? Maqueta.Salas : System.Array.Empty<Maqueta.Sala>();
    private static Maqueta.Puntaje[] RankingVisible() => Maqueta.Demo ? Maqueta.Ranking : System.Array.Empty<Maqueta.Puntaje>();
    private static Maqueta.Amigo[] AmigosVisibles() => Maqueta.Demo ? Maqueta.Amigos : System.Array.Empty<Maqueta.Amigo>();

    /// <summary>Barra del módulo: volver a la izquierda del título, y a la derecha logo, ajustes y atajo.</summary>
    private void BarraSuperior(Juego juego, string titulo, System.Action volver, string neonDerecha = null, bool conLogo = false)
    {
        Rectangle barra = Barra;
        Raylib.DrawRectangleLinesEx(barra, 1f, Paleta.ConAlfa(Paleta.Pared, 0.8f));

        // With a back button the title moves right by 8 + 44 + 14 = 66 px from the bar edge.
        float tituloX = barra.X + 16f;
        if (volver is not null)
        {
            var vuelve = new Rectangle(barra.X + 8f, barra.Y + 8f, 44f, 40f);
            bool encima = Raylib.CheckCollisionPointRec(Ui.Mouse, vuelve);
            Raylib.DrawRectangleLinesEx(vuelve, encima ? 2f : 1f, encima ? Paleta.Texto : Paleta.Pared);
            Texto.Dibujar("<", (int)vuelve.X + 16, (int)vuelve.Y + 8, 24, encima ? Paleta.Texto : Paleta.TextoTenue);
            // Back fires on a left-button press while the mouse is over the box.
            if (encima && Raylib.IsMouseButtonPressed(MouseButton.Left)) volver();
            tituloX = vuelve.X + vuelve.Width + 14f;
        }

        Texto.Dibujar("ONLINE", (int)tituloX, (int)barra.Y + 8, 10, Paleta.ConAlfa(Paleta.TextoTenue, 0.7f));
        Texto.Dibujar(titulo, (int)tituloX, (int)barra.Y + 20, 28, Paleta.Texto);
        // The right side is filled right to left: logo if asked for, then the 34 px gear plus an 8
        // px gap, then the START glyph, then the neon text or the latency label.
        int derechaX = (int)(barra.X + barra.Width) - 14;

        int tituloAncho = Texto.Medir(titulo, 28);
        int tituloFin = (int)tituloX + tituloAncho + 24;
        if (conLogo)
        {
            // El logo va arriba a la derecha de la barra, y a su izquierda el ícono de ajustes.
            float altoLogo = barra.Height - 20f;
            float anchoLogo = Logo.Ancho(altoLogo);
            Logo.Dibujar(barra.X + barra.Width - 16f - anchoLogo / 2f, barra.Y + 10f, altoLogo, true, false);
            derechaX -= (int)anchoLogo + 16;
        }

        var tuerca = new Rectangle(derechaX - 34, barra.Y + (barra.Height - 34f) / 2f, 34, 34);
        bool tuercaEncima = Raylib.CheckCollisionPointRec(Ui.Mouse, tuerca);
        Raylib.DrawRectangleRec(tuerca, Paleta.ConAlfa(Paleta.Acento, tuercaEncima ? 0.16f : 0f));
        Raylib.DrawRectangleLinesEx(tuerca, tuercaEncima ? 2f : 1f, tuercaEncima ? Paleta.Acento : Paleta.ConAlfa(Paleta.Pared, 0.9f));
        // The gear's angle is the clock times 55 when hovered and times 9 otherwise, so it spins
        // faster under the mouse.
        IconoTuerca(tuerca, tuercaEncima ? Paleta.Acento : Paleta.TextoTenue, (float)Raylib.GetTime() * (tuercaEncima ? 55f : 9f));
        if (tuercaEncima && Raylib.IsMouseButtonPressed(MouseButton.Left)) _pedirAjustes = true;
        derechaX -= 42;

        float atajo = Glifos.AnchoAtajo("START");
        // A zero glyph width means no START glyph is shown, and no room is taken for it.
        if (atajo > 0)
        {
            Glifos.Atajo(derechaX - atajo, barra.Y + (barra.Height - 26) / 2f, "START", false);
            derechaX -= (int)atajo + 8;
        }

        // The neon text returns early, so the demo latency label is not drawn alongside it.
        if (neonDerecha is not null)
        {
            // El texto en grande de la barra, con el mismo neón de la sala.
            int anchoNeon = Texto.Medir(neonDerecha, 22);
            Ui.TextoNeon(neonDerecha, derechaX - anchoNeon, (int)(barra.Y + (barra.Height - 22) / 2), 22, (float)Raylib.GetTime(), false);
            return;
        }

        if (Maqueta.Demo)
        {
            string etiqueta = "32 " + Idioma.T("MS");
            int anchoEtiqueta = Texto.Medir(etiqueta, 16);
            // The latency label is drawn only if its left edge stays past the end of the title
            // plus a 24 px gap.
            derechaX -= anchoEtiqueta; if (derechaX > tituloFin) Texto.Dibujar(etiqueta, derechaX, (int)barra.Y + 22, 16, Bien);
        }
    }

    /// <summary>El nombre de un rival, con lo que sobre cortado al ancho disponible: el puntaje
    /// se alinea a la derecha y nunca puede encimarse con un nombre largo.</summary>
    private static string Cortado(string texto, int tamano, int ancho)
    {
        // Text that fits is returned unchanged. Otherwise the translated text is trimmed one
        // character at a time until it plus `...` fits, always keeping at least one character.
        if (Texto.Medir(texto, tamano) <= ancho) return texto;
        string corto = Idioma.T(texto);
        while (corto.Length > 1 && Texto.Medir(corto + "...", tamano) > ancho)
            corto = corto[..^1];
        return corto + "...";
    }
}
