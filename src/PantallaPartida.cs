using System.Numerics;
using System.Runtime.InteropServices;
using Raylib_cs;

namespace Stab;

/// Pantalla de partida, multijugador.

public sealed partial class PantallaPartida
{
    private readonly Renderizador _render = new();
    private IMando[] _mandos = [new MandoTeclado()];
    private readonly Navegador _nav = Navegador.Global();
    private readonly bool[] _dashListo = [true, true, true, true];
    private Bot[]? _pilotos;
    private readonly Repeticion _repe = new();
    private readonly int[] _ultimoLanza = new int[8];
    private int _rondaGrabada = -1;
    private readonly bool[] _vioSuficiente = new bool[4];
    private int _ganadorFestejo = -1;
    private bool _enMenu, _recienAbierto, _anotada, _anotoFinal;
    private int _elegido, _cantado = -1, _cantadoEscudo = -1;
    private bool _desempateAvisado;

    private DatosJugador[] _jugadoresReales = Array.Empty<DatosJugador>();
    private DatosCuchillo[] _cuchillosReales = Array.Empty<DatosCuchillo>();

    private readonly List<Blanco> _rivalesTmp = new();
    private Blanco[] _rivalesBuf = Array.Empty<Blanco>();

    public PantallaPartida()
    {
    }

    private static bool EsJugador(Simulacion sim, int quien) =>
        quien >= 0 && quien < sim.Jugadores.Length;

    /// <summary>Los asientos de un equipo.</summary>
    private static List<int> MiembrosDe(Simulacion sim, int equipo)
    {
        var lista = new List<int>(6);
        for (int i = 0; i < sim.Jugadores.Length; i++)
            if (sim.Jugadores[i].Equipo == equipo) lista.Add(i);
        return lista;
    }

    /// <summary>Quienes ganaron, tenga la forma que tenga el ganador: un asiento o un equipo.</summary>
    private static List<int> LosQueGanaron(Simulacion sim, int ganador)
    {
        var lista = new List<int>(6);
        // A negative winner means the round had none, and the list comes back empty.
        if (ganador < 0) return lista;
        if (sim.PorEquipos) return MiembrosDe(sim, ganador);
        if (EsJugador(sim, ganador)) lista.Add(ganador);
        return lista;
    }

    /// <summary>
    /// La cara del público a lo que le pasa a una víctima: se lamenta su equipo y
    /// festejan los demás.
    /// </summary>
    private static void TribunaAlGolpe(Simulacion sim, int victima)
    {
        // Seats outside the player range make no crowd reaction.
        if (!EsJugador(sim, victima)) return;
        if (!sim.PorEquipos)
        {
            Publico.SeLamentan(victima);
            Publico.FestejanTodosMenos(victima);
            return;
        }
        int miEquipo = sim.Jugadores[victima].Equipo;
        for (int i = 0; i < sim.Jugadores.Length; i++)
        {
            if (sim.Jugadores[i].Equipo == miEquipo) Publico.SeLamentan(i);
            else Publico.Festejan(i);
        }
    }

    /// <summary>Diario para reconstruir QUE caso del entreacto paso.</summary>
    private static void Diario(string linea)
    {
        try
        {
            string ruta = Path.Combine(AppContext.BaseDirectory, "diario-entreacto.txt");
            // Each line carries a millisecond timestamp; write failures are ignored so logging
            // never interrupts a frame.
            File.AppendAllText(ruta, $"{DateTime.Now:HH:mm:ss.fff}  {linea}{Environment.NewLine}");
        }
        catch { }
    }

    private bool _listoAvisado;

    /// <summary>
    /// Se avisa una sola vez, y sólo cuando la ronda la decide otro.
    /// </summary>
    private void AvisarListoUnaVez(ISesion sesion)
    {
        // The ready notice goes out at most once until _listoAvisado is reset, and only when
        // another machine decides the round.
        if (_listoAvisado || !sesion.LaRondaLaDecideOtro) return;
        _listoAvisado = true;
        sesion.AvisarListo();
    }

    public void Reiniciar(bool automatico, IMando[]? mandos)
    {
        _mandos = mandos ?? [new MandoTeclado()];
        // In automatic mode seats 0 and 1 are driven by bots.
        _pilotos = automatico ? [new Bot(0, 1), new Bot(1, 0)] : null;
        _enMenu = false;
        _elegido = 0;
        _cantado = _cantadoEscudo = -1;
        Array.Fill(_dashListo, true);
        Array.Fill(_vioSuficiente, false);
        Array.Fill(_ultimoLanza, 0);
        _entreacto = _trasLaCortina = Entreacto.Nada;
        _relojEntreacto = 0;
        _relojCartel = 0;
        _repe.Limpiar();
        Publico.Olvidar();
        _render.Efectos.Limpiar();
        _render.ReiniciarAnimacion();
    }

    private EntradaJugador Tomar(int indice)
    {
        // Seats without a controller get an empty input.
        if (indice >= _mandos.Length) return default;
        return _mandos[indice].Tomar();
    }

    private string Ayuda(bool duo)
    {
        if (duo)
            return "stick izquierdo para moverte  |  stick derecho para apuntar  |  RT lanza  |  LT es el dash  |  LB es el parry";
        if (_mandos[0].ConControl)
            return "sticks para moverte y apuntar  |  RT lanza  |  LT es el dash  |  LB es el parry";
        return "WASD para moverte  |  clic izq lanza  |  espacio es el dash  |  clic der es el parry";
    }

    private void AvisarDesconectados()
    {
        for (int i = 0; i < _mandos.Length; i++)
        {
            if (_mandos[i].Conectado) continue;
            string texto = Idioma.T("JUGADOR") + " " + (i + 1) + Idioma.T(": se desconecto el control");
            int ancho = Texto.Medir(texto, 20);
            Texto.Dibujar(texto, Ui.Ancho / 2 - ancho / 2, 120 + i * 26, 20, Paleta.Peligro);
        }
    }

    private void GuardarYPoner(Simulacion sim)
    {
        // The buffers are rebuilt only when the player count changes.
        if (_jugadoresReales.Length != sim.Jugadores.Length)
        {
            _jugadoresReales = new DatosJugador[sim.Jugadores.Length];
            _cuchillosReales = new DatosCuchillo[sim.Cuchillos.Length];
        }
        // Before the replay overwrites the simulation, the live players, knives and ball are
        // copied out here; Devolver puts them back.
        Array.Copy(sim.Jugadores, _jugadoresReales, sim.Jugadores.Length);
        Array.Copy(sim.Cuchillos, _cuchillosReales, sim.Cuchillos.Length);
        _pelotaReal = sim.Pelota;
        _repe.Aplicar(sim);
    }

    private void Devolver(Simulacion sim)
    {
        // If the sizes don't match, nothing valid was saved, so nothing is restored.
        if (_jugadoresReales.Length != sim.Jugadores.Length) return;
        Array.Copy(_jugadoresReales, sim.Jugadores, sim.Jugadores.Length);
        Array.Copy(_cuchillosReales, sim.Cuchillos, sim.Cuchillos.Length);
        sim.Pelota = _pelotaReal;
    }

    private void CorrerEntreacto(ISesion sesion, float dt)
    {
        if (_entreacto == Entreacto.Nada) return;
        // If the phase has already moved past the round end (a new round started), the
        // intermission is dropped and the ready marks are cleared so they don't carry over.
        if (sesion.Sim.Fase is not (FasePartida.EntreRondas or FasePartida.Terminada))
        {
            _entreacto = Entreacto.Nada;
            sesion.ReiniciarListos();
            return;
        }
        _relojEntreacto += dt;
        _relojCartel += dt;
        if (_entreacto == Entreacto.Repeticion && !Impacto.Activo) _repe.Avanzar(dt);
        if (_entreacto is Entreacto.Festejo or Entreacto.Cortina) Publico.MantenerFiesta();

        if (_entreacto == Entreacto.Cortina)
        {
            // The curtain only finishes when the renderer reports it fully closed; until then
            // nothing else in the intermission advances, because this branch always returns.
            if (_render.CortinaCerrada)
            {
                Diario($"CORTINA cerrada -> {_trasLaCortina}");
                _entreacto = _trasLaCortina;
                // On entering the replay, the ready notice goes out right away only if local
                // player 0 has already marked that they've seen enough.
                if (_entreacto == Entreacto.Repeticion && _vioSuficiente.Length != 0 && _vioSuficiente[0])
                    AvisarListoUnaVez(sesion);
                _relojEntreacto = 0;
                // With nothing after the curtain, the saved clip is discarded and the simulation
                // is told it may resume the round.
                if (_entreacto == Entreacto.Nada)
                {
                    _repe.Olvidar();
                    sesion.Sim.SeguirRonda = true;
                }
            }
            return;
        }

        // Each local player confirms at most once per stage. The remote side is told only during
        // the replay, or during a celebration that has no clip to show.
        for (int i = 0; i < sesion.JugadoresLocales && i < _vioSuficiente.Length; i++)
        {
            if (_vioSuficiente[i] || !QuiereSeguir(i)) continue;
            _vioSuficiente[i] = true;
            if (_entreacto == Entreacto.Repeticion || (_entreacto == Entreacto.Festejo && !_repe.Hay))
                AvisarListoUnaVez(sesion);
        }

        bool listos;
        // When this machine decides the round and has several local players, one confirmation is
        // enough. Otherwise every local player must confirm and the remote side must be ready too.
        if (sesion.JugadoresLocales > 1 && !sesion.LaRondaLaDecideOtro)
        {
            // Con varios en el mismo equipo alcanza con que uno quiera seguir.
            listos = false;
            for (int i = 0; i < sesion.JugadoresLocales && i < _vioSuficiente.Length; i++)
                if (_vioSuficiente[i]) listos = true;
        }
        else
        {
            listos = sesion.RemotoListo;
            for (int i = 0; i < sesion.JugadoresLocales && i < _vioSuficiente.Length; i++)
                if (!_vioSuficiente[i]) listos = false;
        }
        // The wait is capped: after EsperaMaxima (25 s) of intermission the clip closes even if
        // nobody confirmed.
        bool agotado = _relojEntreacto > EsperaMaxima;

        if (_entreacto == Entreacto.Festejo)
        {
            // In Rondas mode the celebration lasts 1.4 s; in other modes it lasts DuraFestejo (3
            // s).
            float dura = sesion.Sim.Modo == ModoDeJuego.Rondas ? 1.4f : DuraFestejo;
            if (_relojEntreacto < dura) return;
            Diario("FESTEJO listo -> " + (_repe.Hay ? "cortina/clip" : "SIN CLIP, cortina y a la ronda"));
            Sonidos.Apagar("aplausoronda", 0.45f);
            _entreacto = Entreacto.Cortina;
            // The choice of what follows the curtain is fixed here: the replay if a clip exists,
            // otherwise straight back to the round.
            _trasLaCortina = _repe.Hay ? Entreacto.Repeticion : Entreacto.Nada;
            _relojEntreacto = 0;
            Publico.CortarFiesta();
            // Confirmations given during the celebration are wiped so they don't skip the replay
            // that follows.
            Array.Fill(_vioSuficiente, false);
            _listoAvisado = false;
            sesion.ReiniciarListos();
            // Without a clip there is no replay to wait on, so readiness is announced at once.
            if (!_repe.Hay) AvisarListoUnaVez(sesion);
            return;
        }

        bool seAcabo = sesion.Sim.Fase == FasePartida.Terminada;
        // When another machine decides the round, this client never closes the clip on its own
        // before the time runs out, except when the match is over.
        if (sesion.LaRondaLaDecideOtro && !seAcabo && !agotado) return;
        if (listos || agotado)
        {
            Diario($"CLIP se cierra ({(agotado ? "por tiempo" : "listos")}) seAcabo={seAcabo}");
            _entreacto = Entreacto.Cortina;
            _trasLaCortina = Entreacto.Nada;
            _ganadorFestejo = -1;
            _relojEntreacto = 0;
            sesion.ReiniciarListos();
        }
    }

    private DatosPelota _pelotaReal;

    private enum Entreacto { Nada, Festejo, Cortina, Repeticion }
    private Entreacto _entreacto = Entreacto.Nada;

    /// <summary>
    /// A qué entramos cuando la cortina se cierra: la repetición (clip pendiente) o
    /// directo a la siguiente ronda (sin clip). Se decide al terminar el festejo.
    /// </summary>
    private Entreacto _trasLaCortina = Entreacto.Nada;
    private float _relojEntreacto, _relojCartel;
    private bool _rondaCerrada;
    private bool _clavabaAntes;
    private bool _reventada;

    private bool _pediRevancha, _pediSala;

    /// <summary>
    /// Tiempo que acumulo mirando la pantalla de fin de partida, sin entreacto en curso.
    /// </summary>
    private float _desdeElFinal;

    private const float DuraFestejo = 3.0f;

    /// <summary>Lo más que se espera a los listos antes de cerrar el clip.</summary>
    private const float EsperaMaxima = 25f;

    private float _relojLobby;

    /// <summary>
    /// Oye el público cuando contamos los 3-2-1-YA. Es local: cada cliente lo canta
    /// en su propio reloj, sin mandar nada por la red.
    /// </summary>
    private void Cantar(ISesion sesion)
    {
        // Outside the countdown the mark resets to -1, so the next countdown sounds from its first
        // second.
        if (sesion.Sim.Fase != FasePartida.CuentaRegresiva) { _cantado = -1; return; }
        // Ceiling turns the clock into whole seconds left, so each second sounds once. For
        // example, 2.3 becomes 3 and 0.4 becomes 1; at 0 or below it plays "ya".
        int falta = (int)MathF.Ceiling(sesion.Sim.Reloj);
        if (falta == _cantado) return;
        _cantado = falta;
        Sonidos.Reproducir(falta > 0 ? "cuenta" : "ya");
    }

    /// <summary>Lo mismo para las ráfagas: suena mientras sigue el aviso.</summary>
    private void CantarEscudo(ISesion sesion)
    {
        if (sesion.Sim.Escudo != EstadoEscudo.Avisando) { _cantadoEscudo = -1; return; }
        // The same once-per-whole-second rule applies to the warning clock, and -1 is restored
        // when the warning ends.
        int falta = (int)MathF.Ceiling(sesion.Sim.EscudoReloj);
        if (falta == _cantadoEscudo) return;
        _cantadoEscudo = falta;
        Sonidos.Reproducir("cuenta");
    }

    private void FestejarConSonido(bool ganoLaPartida)
    {
        // Pending fireworks are forgotten first so a previous celebration's bursts don't pile onto
        // this one.
        Sonidos.Olvidar("fuego");
        // El aplauso corto es el de la ronda.
        if (!ganoLaPartida) { Sonidos.Reproducir("aplausoronda"); return; }
        // Y los petardos se amontonan detrás del aplauso largo de la victoria,
        // arrancando 0,35s después de que se enciende.
        Sonidos.Reproducir("aplauso");
        // Eight bursts are scheduled. The first is at 0.35 s and each gap is between 0.6 and 1.4
        // s, so the last lands between 4.55 s and 10.15 s.
        float t = 0.35f;
        for (int i = 0; i < 8; i++)
        {
            Sonidos.Programar("fuego", t);
            t += 0.6f + (float)Random.Shared.NextDouble() * 0.8f;
        }
    }

    /// <summary>
    /// El jugador local pide seguir: el teclado y el mouse sólo cuentan para el
    /// jugador 0; los controles, para cualquiera.
    /// </summary>
    private bool QuiereSeguir(int local)
    {
        // Keyboard and mouse confirmations are credited only to local player 0.
        if (local == 0)
        {
            if (Raylib.IsKeyPressed(KeyboardKey.Enter) || Raylib.IsKeyPressed(KeyboardKey.KpEnter)
                || Raylib.IsKeyPressed(KeyboardKey.Space) || Raylib.IsMouseButtonPressed(MouseButton.Left))
                return true;
        }
        // Any connected gamepad counts for any local player, so one press can confirm for all.
        for (int i = 0; i < Dispositivos.MaximoControles; i++)
        {
            if (!Raylib.IsGamepadAvailable(i)) continue;
            if (Raylib.IsGamepadButtonPressed(i, GamepadButton.RightFaceDown) ||
                Raylib.IsGamepadButtonPressed(i, GamepadButton.RightFaceLeft))
                return true;
        }
        return false;
    }

    private void CartelSeguir()
    {
    }

    /// <summary>
    /// El cartel de la repetición: o se espera al otro jugador, o un CONTINUAR.
    /// </summary>
    private void CartelRepeticion(bool final, bool esperando)
    {
        float t = (float)Raylib.GetTime();
        // Va lento, suave, y siempre visible.
        float a = 0.6f + 0.4f * MathF.Sin(t * 3.4f);

        if (esperando)
        {
            Ui.TextoCentrado("esperando al otro jugador", Ui.Alto - 74, 20,
                Paleta.ConAlfa(Paleta.TextoTenue, a));
            return;
        }

        float ancho = Ui.AnchoDeBotonConGlifo("CONTINUAR", "A");
        Ui.BotonConGlifo(new Rectangle(Ui.Ancho / 2f - ancho / 2f, Ui.Alto - 86, ancho, 44),
            "CONTINUAR", "A", true, false);
    }

    /// <summary>
    /// Quién pidió la revancha: un puntito por jugador, llenos los que ya la pidieron.
    /// </summary>
    private static void PuntitosDeRevancha(float cx, float y, int votos, int cuantos)
    {
        // The dots are centred on cx with a 14 px pitch. For example, 4 dots around cx sit at
        // cx-21, cx-7, cx+7 and cx+21.
        float x = cx - (cuantos - 1) * 14f / 2f;
        for (int i = 0; i < cuantos; i++)
        {
            if (i < votos) Raylib.DrawCircle((int)x, (int)y, 4, Paleta.Oro);
            else Raylib.DrawCircleLines((int)x, (int)y, 4, Paleta.ConAlfa(Paleta.Oro, 0.55f));
            x += 14;
        }
    }

    /// <summary>
    /// Returns 1 for rematch or next, 2 for the room, 3 for find a match, -1 for exit and 0 for
    /// nothing. In the tutorial it returns only -1 or 0.
    /// </summary>
    private static int BotonesDelFinal(bool haySala, bool hayRival, bool siguiente, int votos = 0, int cuantos = 0, string aviso = "", bool salaLocal = false)
    {
        if (Tutorial.Corriendo)
        {
            float an = Ui.AnchoDeBotonConGlifo("VOLVER AL MENU", "A");
            float yA = Hud.AbajoDelCampeon > 0 ? MathF.Min(Hud.AbajoDelCampeon + 14f, Ui.Alto - 46 - 12) : Ui.Alto - 84;
            return Ui.BotonConGlifo(new Rectangle(Ui.Ancho / 2f - an / 2f, yA, an, 46),
                       "VOLVER AL MENU", "A", true, true) || BotonRevancha()
                ? -1 : 0;
        }
        // Con SIGUIENTE manda ese botón y nada más.
        if (siguiente) { hayRival = false; haySala = false; salaLocal = false; }
        string nRevancha = siguiente ? "SIGUIENTE" : "REVANCHA";
        bool revancha = hayRival || siguiente;
        string nVolver = salaLocal ? "VOLVER A LA SALA" : "SALA DE ESPERA";
        bool volver = haySala || salaLocal;
        bool hayOtros = haySala;
        float anchoR = revancha ? Ui.AnchoDeBotonConGlifo(nRevancha, "A") : 0;
        float anchoV = Ui.AnchoDeBotonConGlifo(nVolver, "X");
        float anchoB = Ui.AnchoDeBotonConGlifo("BUSCAR PARTIDA", "Y");
        float anchoS = Ui.AnchoDeBotonConGlifo("SALIR", "B");
        // The total width includes a 14 px gap after every visible button except the last, so the
        // row stays centred.
        float total = (revancha ? anchoR + 14 : 0) + (volver ? anchoV + 14 : 0) +
            (hayOtros ? anchoB + 14 : 0) + anchoS;
        float x = Ui.Ancho / 2f - total / 2f;
        // The buttons sit 14 px below the champion block, clamped so the 46 px button keeps a 12
        // px bottom margin.
        float y = Hud.AbajoDelCampeon > 0 ? MathF.Min(Hud.AbajoDelCampeon + 14f, Ui.Alto - 46 - 12) : Ui.Alto - 84;

        bool clickRevancha = false;
        if (aviso.Length > 0) Ui.TextoCentrado(aviso, (int)y - 24, 16, Paleta.Peligro);
        if (revancha)
        {
            clickRevancha = Ui.BotonConGlifo(new Rectangle(x, y, anchoR, 46),
                nRevancha, "A", true, true);
            // Con varios, se cuenta quiénes ya pidieron.
            if (!siguiente && cuantos > 1) PuntitosDeRevancha(x + anchoR / 2f, y - 10, votos, cuantos);
            x += anchoR + 14;
        }

        bool clickVolver = false, clickBuscar = false;
        if (volver) { clickVolver = Ui.BotonConGlifo(new Rectangle(x, y, anchoV, 46), nVolver, "X", false, true) || BotonX(); x += anchoV + 14; }
        if (hayOtros) { clickBuscar = Ui.BotonConGlifo(new Rectangle(x, y, anchoB, 46), "BUSCAR PARTIDA", "Y", false, true) || BotonY(); x += anchoB + 14; }
        bool clickSalir = Ui.BotonConGlifo(new Rectangle(x, y, anchoS, 46), "SALIR", "B", false, true);

        // If several buttons fire in the same frame, this order decides which one wins.
        if (clickRevancha) return 1;
        if (clickVolver) return 2;
        if (clickBuscar) return 3;
        if (clickSalir) return -1;
        return 0;
    }

    /// <summary>
    /// La pantalla de FIN se despliega por páginas: primero la de los perdedores, y
    /// la siguiente recién cuando el jugador la pide.
    /// </summary>
    private bool FaltaElPerdedor() =>
        _entreacto == Entreacto.Nada && !_pediRevancha && Hud.PaginaFinal == 0 && Hud.HayPerdedores;

    /// <summary>
    /// Quieto un instante al cambiar de página: el mismo botón que cambió la página
    /// no cuenta en la siguiente.
    /// </summary>
    private static bool RecienCambioDePagina =>
        Raylib.GetTime() - Hud.CambioFinalDesde < 0.5;

    private static void Cortada(ISesion sesion)
    {
        Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.78f));
        Ui.TextoCentrado(sesion.Mensaje, Ui.Alto / 2 - 40, 28, Paleta.Peligro);
        Ui.TextoCentrado("ESC o B para volver al menu", Ui.Alto / 2 + 20, 20, Paleta.TextoTenue);
    }

    private void Salidas(Juego juego, ISesion sesion)
    {
        // A back request is honoured at any time except during a match still being played.
        if (!(sesion.Estado == EstadoSesion.Jugando && sesion.Sim.Fase != FasePartida.Terminada)
            && Dispositivos.PidenVolver())
        {
            // El anfitrión que todavía está en su sala la cierra y vuelve a crear una.
            if (sesion.Estado is EstadoSesion.Esperando or EstadoSesion.EnSala
                && sesion is SesionAnfitrion)
                juego.CerrarSalaYVolverACrear();
            else juego.VolverAlMenu();
            return;
        }
        if (sesion.Sim.Fase == FasePartida.Terminada)
        {
            // El presentador necesita su ventana de hablar.
            if (sesion.Sim.Reloj < 1.2f) return;

            // Durante la repetición nadie cierra nada: se espera a que salga sola.
            if (_entreacto != Entreacto.Nada) { _desdeElFinal = 0; return; }
            // The accumulated time restarts whenever an intermission is running, so the 0.45 s
            // delay counts from when the replay ends.
            _desdeElFinal += Raylib.GetFrameTime();

            // Un instante de «quieto» antes de aceptar elegir: la tecla de la última
            // jugada seguía viéndose apretada.
            bool ready = _desdeElFinal > 0.45f;
            // Local and duo sessions restart on this machine; the others ask the session for a
            // rematch.
            bool local = sesion is SesionLocal or SesionDuo;
            bool pedido = _pediRevancha;

            // Cayeron todos los contrarios: no hay revancha posible, se busca partida.
            if (sesion.RevanchaImposible && pedido && !_pediSala) { juego.BuscarPartida((byte)sesion.Sim.Modo); return; }
            // With bots driving, the rematch is requested by itself after 6 s on the final screen,
            // as long as two humans are present.
            if (_pilotos != null && _desdeElFinal > 6f && !pedido && sesion.Sim.HumanosPresentes >= 2)
            {
                if (local) juego.RevanchaLocal();
                else { _pediRevancha = true; sesion.Revancha(); }
                return;
            }

            int click = 0;
            if (pedido)
            {
                float t = (float)Raylib.GetTime();
                float a = 0.6f + 0.4f * MathF.Sin(t * 3f);
                float yA = Hud.AbajoDelCampeon > 0 ? MathF.Min(Hud.AbajoDelCampeon + 16f, Ui.Alto - 86) : Ui.Alto - 106;
                int quierenAhora = sesion.QuierenRevancha;
                int enLaSala = sesion.JugadoresEnLaSala;
                Ui.TextoCentrado(enLaSala > 1 ? Idioma.T("ESPERANDO A LOS DEMAS") + "  " + quierenAhora + "/" + enLaSala
                    : "ESPERANDO AL OTRO JUGADOR", (int)yA, 20, Paleta.ConAlfa(Paleta.Oro, a));
                if (enLaSala > 1) PuntitosDeRevancha(Ui.Ancho / 2f, yA - 12, quierenAhora, enLaSala);
                float an = Ui.AnchoDeBotonConGlifo("SALIR", "B");
                float yB = Hud.AbajoDelCampeon > 0 ? MathF.Min(Hud.AbajoDelCampeon + 44f, Ui.Alto - 58) : Ui.Alto - 74;
                if (Ui.BotonConGlifo(new Rectangle(Ui.Ancho / 2f - an / 2f, yB, an, 46), "SALIR", "B", false, true))
                    click = -1;
            }
            else click = BotonesDelFinal(sesion.HaySalaDeEspera, sesion.Sim.HumanosPresentes >= 2
                    && !sesion.RevanchaImposible,
                    FaltaElPerdedor(), sesion.QuierenRevancha, sesion.JugadoresEnLaSala,
                    sesion.RevanchaImposible && !FaltaElPerdedor() ? "SE FUE UN JUGADOR: NO HAY REVANCHA" : "",
                    juego.DeLaSalaLocal);

            if (click < 0) { juego.VolverAlMenu(); return; }
            // Enter, R and the gamepad A also trigger the action, besides a click on the button.
            bool accion = click == 1 || Raylib.IsKeyPressed(KeyboardKey.Enter)
                || Raylib.IsKeyPressed(KeyboardKey.KpEnter) || Raylib.IsKeyPressed(KeyboardKey.R)
                || BotonRevancha();

            // El tutorial solo ofrece volver al menú: Enter hace lo que dice su botón.
            if (Tutorial.Corriendo) { if (accion) juego.VolverAlMenu(); return; }
            // Página 1 del final: la acción sólo cambia la página.
            if (FaltaElPerdedor()) { if (accion) Hud.PasarAlPerdedor(); return; }
            // El mismo botón que cambió la página en esta frame no cuenta en la 2.
            if (RecienCambioDePagina) return;

            // A match from the local room goes back to that room without waiting for the delay.
            if (click == 2 && juego.DeLaSalaLocal) { juego.VolverALaSalaLocal(); return; }
            if (ready && !pedido && click == 2)
            {
                // Both flags are set so the rematch buttons stop being offered and the "no
                // rematch" fallback doesn't fire after choosing the room.
                _pediRevancha = true;
                _pediSala = true;
                sesion.VolverALaSala(); return;
            }
            if (ready && click == 3) { juego.BuscarPartida((byte)sesion.Sim.Modo); return; }
            if (ready && !pedido && (click > 0 || accion))
            {
                if (local) juego.RevanchaLocal();
                else
                {
                    Diario($"REVANCHA la pedi yo (llevaba {_desdeElFinal:0.00}s de menu)");
                    _pediRevancha = true;
                    sesion.Revancha();
                    // Only this round's effects are cleared, to keep the final screen clean while
                    // waiting.
                    _render.Efectos.LimpiarRonda();
                }
            }
        }
    }

    /// <summary>ESC o START: abrir o cerrar el menú de pausa.</summary>
    private static bool PidenMenu()
    {
        if (Raylib.IsKeyPressed(KeyboardKey.Escape)) return true;
        for (int i = 0; i < Dispositivos.MaximoControles; i++)
        {
            if (!Raylib.IsGamepadAvailable(i)) continue;
            if (Raylib.IsGamepadButtonPressed(i, GamepadButton.MiddleRight)) return true;
        }
        return false;
    }

    private void Cerrar(ISesion sesion)
    {
        _enMenu = false;
        _enAjustes = false;
        // En el tutorial la pausa se queda si el tutorial está congelado.
        if (sesion.SePuedePausar)
            sesion.Pausar(Tutorial.Corriendo && Tutorial.Congelada);
    }

    /// <summary>
    /// Abre el menú de pausa y, si se puede, avisa la pausa por la red (`Pausar(true)`).
    /// </summary>
    private void Abrir(ISesion sesion)
    {
        _enMenu = true;
        _elegido = 0;
        _recienAbierto = true;
        if (sesion.SePuedePausar) sesion.Pausar(true);
    }

    private bool _enAjustes;
    private PantallaAjustes? _ajustesPausa;

    private void Menu(Juego juego, ISesion sesion)
    {
        // Dentro de los ajustes, lo que se pinta es AJUSTES y no la pausa.
        if (_enAjustes)
        {
            // The settings screen is created once and reused; the back callback is reassigned
            // every frame.
            _ajustesPausa ??= new PantallaAjustes { Overlay = true };
            _ajustesPausa.AlVolver = () => _enAjustes = false;
            _ajustesPausa.Correr(juego, Raylib.GetFrameTime());
            return;
        }
        Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.80f));
        Ui.TextoCentrado("EN PAUSA", 178, 52, Paleta.Texto);
        // El aviso sólo existe cuando esta partida es en red.
        if (sesion.Codigo != null)
        {
            Ui.TextoCentrado(
                sesion.EnPausa ? "tu rival tambien esta en pausa" : "avisandole a tu rival...",
                244, 18, Paleta.TextoTenue);
        }
        string[] items = juego.DeLaSalaLocal
            ? ["SEGUIR JUGANDO", "REINICIAR LA PARTIDA",
               "VOLVER A LA SALA", "AJUSTES", Salida(sesion)]
            : ["SEGUIR JUGANDO", "AJUSTES", Salida(sesion)];
        // Con más filas, botones más finos y letra más chica.
        float altoBoton = items.Length > 3 ? 50 : 58, sep = items.Length > 3 ? 10f : 12;
        int tamAlto = items.Length > 3 ? 24 : 26;
        // The list is centred on y = 400. For example, 3 items of 58 px with 12 px gaps are 198 px
        // tall, so the first starts at 301.
        float y0 = 400 - (items.Length * altoBoton + (items.Length - 1) * sep) / 2f;

        // El frame en que se abre, la tecla que vino a ABRIRLO sigue cayendo: no se
        // atiende nada.
        if (_recienAbierto)
        {
            _recienAbierto = false;
            for (int k = 0; k < items.Length; k++)
                Ui.Boton(Ui.CajaCentrada((int)(y0 + k * (altoBoton + sep)), 420, (int)altoBoton),
                    items[k], k == 0, tamAlto);
            return;
        }

        if (PidenMenu() || _nav.Volver()) { Cerrar(sesion); return; }
        // The clamp is needed because the item count changes with DeLaSalaLocal.
        _elegido = Math.Clamp(_elegido, 0, items.Length - 1);
        int mover = _nav.Vertical();
        // Movement wraps around. For example, with 3 items, moving up from 0 lands on 2.
        if (mover != 0) _elegido = (_elegido + mover + items.Length) % items.Length;
        bool apretoMenu = _nav.Confirmar();
        for (int k = 0; k < items.Length; k++)
        {
            if (Ui.Boton(Ui.CajaCentrada((int)(y0 + k * (altoBoton + sep)), 420, (int)altoBoton),
                    items[k], _elegido == k, tamAlto, false, false, Ui.Id("pausa", k))
                || (_elegido == k && apretoMenu))
            {
                // Actions are matched by label, so these strings must match the items array
                // exactly.
                switch (items[k])
                {
                    case "SEGUIR JUGANDO": Cerrar(sesion); break;
                    case "REINICIAR LA PARTIDA": _enMenu = false; juego.RepetirPartidaLocal(); break;
                    case "VOLVER A LA SALA": _enMenu = false; juego.VolverALaSalaLocal(); break;
                    case "AJUSTES": _enAjustes = true; _ajustesPausa?.Reiniciar(); break;
                    default: _enMenu = false; juego.VolverAlMenu(); break;
                }
                return;
            }
        }
        // El presentador espera a los remotos: su salida los devuelve a su menú.
        if (sesion is SesionAnfitrion)
            Ui.TextoCentrado("al cerrar la sala, tu rival vuelve a su menu", 540, 16,
                Paleta.ConAlfa(Paleta.TextoTenue, 0.80f));
    }

    /// <summary>
    /// El aviso del servidor callado, con la cuenta de lo que queda para que vuelva.
    /// </summary>
    private static void SinSenal(ISesion sesion)
    {
        float s = sesion.SinSenal;
        // Under 2.5 s of silence nothing is shown.
        if (s < 2.5f) return;
        float a = 0.6f + 0.4f * MathF.Sin((float)Raylib.GetTime() * 3f);
        Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.55f));
        Ui.TextoCentrado("SIN SEÑAL DEL SERVIDOR", Ui.Alto / 2 - 40, 30,
            Paleta.ConAlfa(Paleta.Oro, a));
        Ui.TextoCentrado("la partida sigue si vuelve", Ui.Alto / 2 + 2, 18, Paleta.TextoTenue);
        // The countdown runs to 12 s of silence. For example, at 4.2 s it shows 8, and it never
        // goes below 0.
        int quedan = (int)MathF.Ceiling(MathF.Max(0f, 12f - s));
        Ui.TextoCentrado($"{quedan}", Ui.Alto / 2 + 34, 40, Paleta.Texto);
    }

    /// <summary>
    /// El aviso de que el otro jugador se pausó o se cortó y mi partida quedó congelada.
    /// </summary>
    private static void Congelado(ISesion sesion)
    {
        // Los mensajes guía del tutorial son más importantes que este aviso.
        if (Tutorial.Corriendo) return;
        Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.72f));
        int asiento = sesion.AsientoEsperado;
        if (asiento < 0)
        {
            // No se sabe quién pausó: mensaje genérico.
            Ui.TextoCentrado("PAUSA", Ui.Alto / 2 - 60, 52, Paleta.Texto);
            Ui.TextoCentrado("la puso tu rival", Ui.Alto / 2 + 8, 20, Paleta.TextoTenue);
        }
        else
        {
            string[] nombres = sesion.Nombres;
            // A missing, short or empty name list falls back to "TU RIVAL".
            string quien = nombres != null && asiento < nombres.Length && nombres[asiento].Length > 0
                ? nombres[asiento].ToUpperInvariant() : "TU RIVAL";
            float a = 0.6f + 0.4f * MathF.Sin((float)Raylib.GetTime() * 3f);
            Ui.TextoCentrado("SE CORTO LA CONEXION DE", Ui.Alto / 2 - 74, 20,
                Paleta.ConAlfa(Paleta.Oro, a));
            Ui.TextoCentrado(quien, Ui.Alto / 2 - 46, 44, Paleta.Texto);
            Ui.TextoCentrado("la partida sigue si vuelve", Ui.Alto / 2 + 12, 18,
                Paleta.TextoTenue);
            int quedan = sesion.SegundosParaVolver;
            // Zero or less shows no number.
            if (quedan > 0)
                Ui.TextoCentrado($"{quedan}", Ui.Alto / 2 + 40, 30, Paleta.ConAlfa(Paleta.Oro, 0.9f));
        }
        // El único escape mientras dura: levantarse con ESC o el B.
        Ui.TextoCentrado("ESC o B para salir de la sala", Ui.Alto / 2 + 60, 17,
            Paleta.ConAlfa(Paleta.TextoTenue, 0.8f));
    }

    private static string Salida(ISesion sesion) => sesion switch
    {
        SesionAnfitrion => "CERRAR LA SALA",
        SesionInvitado => "SALIR DE LA SALA",
        _ => "VOLVER AL MENU",
    };

    private static bool BotonRevancha()
    {
        for (int i = 0; i < Dispositivos.MaximoControles; i++)
        {
            if (!Raylib.IsGamepadAvailable(i)) continue;
            if (Raylib.IsGamepadButtonPressed(i, GamepadButton.RightFaceDown)) return true;
        }
        return false;
    }

    /// <summary>
    /// La X del control o la tecla X; no cuenta mientras la navegación está en silencio.
    /// </summary>
    private static bool BotonX()
    {
        if (Navegador.Silencio) return false;
        if (Raylib.IsKeyPressed(KeyboardKey.X)) return true;
        for (int i = 0; i < Dispositivos.MaximoControles; i++)
        {
            if (!Raylib.IsGamepadAvailable(i)) continue;
            if (Raylib.IsGamepadButtonPressed(i, GamepadButton.RightFaceLeft)) return true;
        }
        return false;
    }

    private static bool BotonY()
    {
        if (Navegador.Silencio) return false;
        if (Raylib.IsKeyPressed(KeyboardKey.Y)) return true;
        for (int i = 0; i < Dispositivos.MaximoControles; i++)
        {
            if (!Raylib.IsGamepadAvailable(i)) continue;
            if (Raylib.IsGamepadButtonPressed(i, GamepadButton.RightFaceUp)) return true;
        }
        return false;
    }

    /// <summary>Los rivales en juego del jugador «yo».</summary>
    private Blanco[] RivalesDe(Simulacion sim, int yo)
    {
        _rivalesTmp.Clear();
        if (yo >= 0 && yo < sim.Jugadores.Length)
        {
            byte miEquipo = sim.Jugadores[yo].Equipo;
            for (int i = 0; i < sim.Jugadores.Length; i++)
            {
                // Players who are out, and the player themself, are never targets; in team mode
                // teammates are skipped as well.
                if (i == yo || sim.Jugadores[i].Fuera) continue;
                if (sim.PorEquipos && sim.Jugadores[i].Equipo == miEquipo) continue;
                _rivalesTmp.Add(new Blanco(i, sim.Jugadores[i].Pos));
            }
        }
        // The array is reused and replaced only when the count changes, so the returned array is
        // overwritten by the next call.
        if (_rivalesBuf.Length != _rivalesTmp.Count) _rivalesBuf = new Blanco[_rivalesTmp.Count];
        _rivalesTmp.CopyTo(_rivalesBuf);
        return _rivalesBuf;
    }
}
