using System.Numerics;
using Raylib_cs;

namespace Stab;

public sealed partial class PantallaPartida
{
    /// <summary>El tiempo desde que reventó el golpe del final, para el cartel del KO.</summary>
    private float _relojKo;
    /// <summary>Si el cuadro anterior se pintó la repetición.</summary>
    private bool _mirabaRepe;

    /// <summary>
    /// Un cuadro de la partida: lee los mandos de los que juegan aquí, avanza la sesión, reparte
    /// lo que pasó (efectos, sonidos, público, HUD, tutorial y repetición), pinta la partida y lo
    /// que va encima: el entreacto, la pausa, los avisos y el final con sus botones.
    /// </summary>
    public void Correr(Juego juego, float dt)
    {
        if (juego.Sesion is not ISesion sesion) { juego.VolverAlMenu(); return; }
        var sim = sesion.Sim;
        _nav.Avanzar(dt);
        Tutorial.Corriendo = juego.Modo == Modo.Tutorial;
        if (Tutorial.Corriendo) Tutorial.ConControl = _mandos[0].ConControl;

        // Arrancar en pausa (o pausar al llegar a un acto del tutorial): una sola vez.
        if (juego.PausaDeArranque)
        {
            juego.PausaDeArranque = false;
            if (!_enMenu) Abrir(sesion);
        }

        // The camera is set up before sampling, so the mouse aim is read in this frame's world.
        _render.Preparar(Ui.Ancho, Ui.Alto);
        int yo = sesion.Yo;
        // With the match frozen by the other side (only a room has one), ESC or B is the way out.
        bool congelado = sesion.EnPausa && !_enMenu && !Tutorial.Corriendo && sesion is (SesionAnfitrion or SesionInvitado);
        if (congelado && Dispositivos.PidenVolver()) { juego.VolverAlMenu(); return; }
        if (!_enMenu && sim.Fase != FasePartida.Terminada && sesion.Estado != EstadoSesion.Cortada && PidenMenu())
            Abrir(sesion);

        // Las entradas de los que juegan en esta PC: con varios, los asientos 0, 1...; solo, el suyo.
        int locales = Math.Max(1, sesion.JugadoresLocales);
        Span<EntradaJugador> entradas = stackalloc EntradaJugador[locales];
        for (int i = 0; i < locales; i++)
        {
            int asiento = locales > 1 ? i : yo;
            var miPos = EsJugador(sim, asiento) ? sim.Jugadores[asiento].Pos : sim.Mapa.Centro;
            // Every controller is sampled every frame, even when its input is thrown away: it
            // latches its button edges between samples.
            if (i < _mandos.Length) _mandos[i].Muestrear(miPos, _render.Camara, RivalesDe(sim, asiento));
            entradas[i] = _pilotos != null && i < _pilotos.Length ? _pilotos[i].Pensar(sim, dt) : Tomar(i);
            // Nothing from the players reaches the match while the pause menu or an intermission
            // is on screen.
            if (_enMenu || _entreacto != Entreacto.Nada) entradas[i] = EntradaJugador.Nada;
        }
        sesion.Avanzar(dt, entradas);

        // Lo que pasó en este cuadro.
        for (int i = 0; i < sim.Jugadores.Length; i++)
            _render.Efectos.TonoDe(i, Paleta.Personaje(sim.Jugadores[i].Color).Tono);
        // The win or loss sound compares the winner with this side: a seat, or a team.
        int miLado = sim.PorEquipos && EsJugador(sim, yo) ? sim.Jugadores[yo].Equipo : yo;
        foreach (var e in sesion.Eventos)
        {
            _render.Efectos.Reaccionar(e);
            Sonidos.Reaccionar(e, miLado);
            switch (e.Tipo)
            {
                case TipoEvento.Lanza:
                    if (e.Quien >= 0 && e.Quien < _ultimoLanza.Length) _ultimoLanza[e.Quien] = sim.Tick;
                    break;
                case TipoEvento.Golpe:
                    TribunaAlGolpe(sim, e.Quien);
                    break;
                case TipoEvento.Gol:
                    foreach (int i in MiembrosDe(sim, e.Quien)) Publico.Festejan(i);
                    foreach (int i in MiembrosDe(sim, 1 - e.Quien)) Publico.SeLamentan(i);
                    break;
                case TipoEvento.TiempoExtra:
                    Hud.SumoTiempo(e.Angulo);
                    break;
                case TipoEvento.FinRonda:
                case TipoEvento.Fin:
                    _ganadorFestejo = e.Quien;
                    break;
            }
        }
        if (sim.Desempate && !_desempateAvisado)
        {
            _desempateAvisado = true;
            Sonidos.Reproducir("cuenta");
            Diario("DESEMPATE");
        }

        bool fin = sim.Fase is FasePartida.EntreRondas or FasePartida.Terminada;
        // The frame that closes the round is still recorded, so the clip ends on the hit.
        if (_entreacto == Entreacto.Nada && !_rondaCerrada) _repe.Grabar(sim, _render.Efectos.Reloj);
        if (!fin && _rondaCerrada)
        {
            // Empezó otra ronda: todos vuelven a su sitio, así que nada se anima desde donde estaba.
            _rondaCerrada = false;
            _render.ReiniciarAnimacion();
            _render.Efectos.LimpiarRonda();
        }
        else if (fin && !_rondaCerrada)
        {
            _rondaCerrada = true;
            EmpezarEntreacto(sesion);
        }
        if (sim.Fase == FasePartida.Terminada && !_anotoFinal)
        {
            _anotoFinal = true;
            // Bots driving, the tutorial and the captures leave the history alone.
            bool jugue = !juego.GuardadoBloqueado && _pilotos == null && !Tutorial.Corriendo;
            Historial.Anotar(jugue, LosQueGanaron(sim, sim.Ganador).Contains(yo), (int)sim.Modo,
                EsJugador(sim, yo) ? sim.Jugadores[yo].ComboMax : 0);
        }

        if (_entreacto == Entreacto.Nada)
        {
            Cantar(sesion);
            CantarEscudo(sesion);
        }
        // With bots driving, the local seats have seen enough once the clip has played through.
        if (_pilotos != null && _entreacto == Entreacto.Repeticion && _repe.Vueltas > 0)
        {
            Array.Fill(_vioSuficiente, true);
            AvisarListoUnaVez(sesion);
        }
        CorrerEntreacto(sesion, dt);
        _render.CerrarCortina = _entreacto == Entreacto.Cortina;
        if (Tutorial.Corriendo) Tutorial.Mirar(sesion, _render, dt);

        Impacto.Avanzar(dt);
        _render.Efectos.CaidasQuietas = _enMenu;

        // La repetición pisa la partida mientras se pinta; después se devuelve lo de verdad.
        bool repe = _entreacto == Entreacto.Repeticion && _repe.Hay;
        if (repe != _mirabaRepe)
        {
            // Entering or leaving the clip jumps every position, which must not read as walking.
            _mirabaRepe = repe;
            _render.ReiniciarAnimacion();
            _clavabaAntes = false;
            if (!repe) { Impacto.Apagar(); _reventada = false; }
        }
        if (repe)
        {
            GuardarYPoner(sim);
            Camara.ZoomCine = _repe.Zoom;
            Camara.CentroCine = _repe.Foco;
            _render.Efectos.RelojDeRepeticion = _repe.RelojDelCuadro;
            _render.Efectos.Ritmo = _repe.Ritmo;
            _render.ClavadoEncima = _repe.Clavando ? _repe.CuchilloDelGolpe : -1;
            // El golpe que cerró la partida revienta la pantalla cuando el cuchillo llega.
            if (_repe.Clavando && !_clavabaAntes && !_reventada && sim.Fase == FasePartida.Terminada
                && EsJugador(sim, _repe.Victima))
            {
                _reventada = true;
                Impacto.Golpe(sim.Jugadores[_repe.Victima].Pos, sim.Jugadores[_repe.Victima].Sombrero);
            }
            _clavabaAntes = _repe.Clavando;
        }
        else
        {
            if (!Tutorial.Corriendo && Camara.ZoomCine != 1f) Camara.SinCine();
            _render.Efectos.RelojDeRepeticion = -1;
            _render.Efectos.Ritmo = 1f;
            _render.ClavadoEncima = -1;
        }
        if (Impacto.Revienta) _relojKo = 0f;
        _relojKo += dt;
        _render.Efectos.Avanzar(dt);
        _render.AvanzarAnimacion(sim, dt);

        bool duo = sesion.JugadoresLocales == 2;
        _render.Dibujar(sim, new Vistazo(
            Yo: yo,
            Tiempo: juego.Tiempo,
            CodigoSala: sesion.Codigo,
            MostrarMira: !repe && !_enMenu,
            MostrarHud: !repe,
            Duo: duo,
            Ayuda: Ayuda(duo),
            Nombres: sesion.Nombres,
            Ping: sesion.Ping,
            Locales: locales,
            Espectador: !EsJugador(sim, yo),
            FinalListo: _entreacto == Entreacto.Nada,
            Entreacto: _relojCartel,
            Cortina: _render.Cortina));

        if (repe)
        {
            Impacto.Dibujar(_render.Camara);
            if (Impacto.HayMuneco && EsJugador(sim, _repe.Victima))
                _render.ElGolpeadoEncima(sim, juego.Tiempo, _repe.Victima, Impacto.Temblor);
            if (Impacto.HaySombrero) _render.SombreroEnElPiso();
            if (_reventada && (Impacto.Reventado || !Impacto.Activo))
                Carteles.Ko(_render.Efectos, _relojKo, Carteles.TonoDelGanador(sim), Carteles.SemillaDe(sim), Ui.Ancho, Ui.Alto);
            Devolver(sim);
            bool esperando = _vioSuficiente[0] && (sesion.LaRondaLaDecideOtro || !sesion.RemotoListo);
            CartelRepeticion(sim.Fase == FasePartida.Terminada, esperando);
        }

        if (sesion.Estado == EstadoSesion.Esperando)
        {
            // Todavía sin la partida: se espera al resto, con unos puntitos que van y vienen.
            _relojLobby += dt;
            int puntos = (int)(_relojLobby * 3f) % 4;
            Ui.TextoCentrado(Idioma.T("ESPERANDO A LOS DEMAS") + new string('.', puntos), Ui.Alto / 2 - 20, 28, Paleta.Texto);
        }
        else _relojLobby = 0f;

        if (!_enMenu) AvisarDesconectados();
        SinSenal(sesion);
        if (congelado) Congelado(sesion);
        if (sesion.Estado == EstadoSesion.Cortada) Cortada(sesion);

        if (_enMenu) { Menu(juego, sesion); return; }
        Salidas(juego, sesion);
    }

    /// <summary>
    /// Se cerró una ronda (o la partida): el público de los que ganaron festeja, se corta la
    /// repetición del golpe (o del gol) y arranca el entreacto con el festejo.
    /// </summary>
    private void EmpezarEntreacto(ISesion sesion)
    {
        var sim = sesion.Sim;
        bool final = sim.Fase == FasePartida.Terminada;
        if (final) _ganadorFestejo = sim.Ganador;
        // Los que ganaron: un asiento, o todo un equipo.
        var ganaron = LosQueGanaron(sim, _ganadorFestejo);
        foreach (int i in ganaron) Publico.Festejan(i);
        Diario($"RONDA {sim.Ronda} {(final ? "FINAL" : "cerrada")}: gana {_ganadorFestejo}");

        // The clip follows whoever threw last among the winners. Rounds of Rondas are too quick
        // for a clip: only its last one gets one.
        if (_rondaGrabada != sim.Ronda && (sim.Modo != ModoDeJuego.Rondas || final))
        {
            _rondaGrabada = sim.Ronda;
            int quien = -1;
            foreach (int i in ganaron)
                if (i < _ultimoLanza.Length && (quien < 0 || _ultimoLanza[i] > _ultimoLanza[quien])) quien = i;
            int tiro = quien >= 0 ? _ultimoLanza[quien] : 0;
            _repe.Cortar(tiro, sim.Tick, _render.Efectos.Reloj, quien, sim.HayPelota);
        }
        else _repe.Olvidar();

        _entreacto = Entreacto.Festejo;
        _trasLaCortina = Entreacto.Nada;
        _relojEntreacto = 0;
        _relojCartel = 0;
        _reventada = false;
        Array.Fill(_vioSuficiente, false);
        _listoAvisado = false;
        FestejarConSonido(final);
    }
}
