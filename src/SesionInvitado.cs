/*
 * Runs the guest end of a room over one UDP socket. While Esperando it sends Hola along one route
 * at a time: the direct address, the LAN finder or the directory pairing. The first Bienvenido
 * fixes its sender as the only host heard. Each Avanzar drains the socket through Atender, which
 * dispatches on the first byte to readers that fill the seat tables, the Simulacion and the pause
 * and rematch fields. Wishes such as ready, next round, rematch or lobby are kept in fields and
 * re-sent on timers. In a match it sends one input packet per fixed step and builds events by
 * comparing each snapshot with a Foto of the last one.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace Stab
{
    /// <summary>
    /// The guest of a room: finds the host (direct address, LAN or the room directory), sends its input and
    /// shows what the host's snapshots say. Decides nothing of the match itself.
    /// </summary>
    public sealed class SesionInvitado : ISesion, IDisposable
    {
        /// <summary>
        /// Bounds every seat table; seat numbers read from packets at or above it are skipped.
        /// </summary>
        private const int MaxAsientos = 8;

        private readonly TransporteUdp _transporte;
        private readonly DirectorioLan _directorio;   //null with a direct address
        private readonly Encuentro _encuentro;        //null with a direct address
        private readonly IPEndPoint _directo;
        private readonly string _codigoSala;
        private readonly Aspecto _mio;
        private readonly string _nombre;
        private readonly bool _esperarCreacion;
        private readonly Reloj _reloj = new();
        private readonly Latencia _latencia = new();
        private readonly List<Evento> _eventos = new();
        private readonly byte[] _buffer = new byte[1024];
        /// <summary>
        /// One shared goodbye byte: Dispose sends it, and RecibirTodo sends it to turn away a
        /// second welcome.
        /// </summary>
        private static readonly byte[] Adios = { (byte)Paquete.Adios };

        /// <summary>
        /// Countdown to the next Hola; _turnoHola picks the route that Hola starts trying from.
        /// </summary>
        private float _proximoHola;
        private int _turnoHola;
        /// <summary>
        /// Seconds spent searching, measured against the limit in Buscar.
        /// </summary>
        private float _buscando;
        /// <summary>
        /// Throttles AvisarAspecto to one packet every half second.
        /// </summary>
        private float _proximoAspecto;
        /// <summary>
        /// Re-send timer for Listo, restarted to one second on every send.
        /// </summary>
        private float _proximoListo;
        /// <summary>
        /// Half-second timer for repeating the round, rematch and lobby wishes during a match.
        /// </summary>
        private float _proximoPedido;
        /// <summary>
        /// Room size from Bienvenido or Lobby, 2 until one arrives; it is what Cupo reports outside
        /// a match.
        /// </summary>
        private int _cupoLleno = 2;
        /// <summary>
        /// Kept so that VolverALaEspera and a resized Lobby can rebuild the Simulacion.
        /// </summary>
        private ModoDeJuego _modo;
        private int _mapa;

        //the room as the last Lobby told it, by seat: -1 = nobody, 0/1 = human (not) ready, 2 = room BOT
        private readonly int[] _tipo = new int[MaxAsientos];
        /// <summary>
        /// Filled only for the seats listed in the last Lobby; a seat left out reads as empty
        /// through _tipo, whatever stays here.
        /// </summary>
        private readonly Aspecto[] _aspecto = new Aspecto[MaxAsientos];
        private readonly Dificultad[] _dificultad = new Dificultad[MaxAsientos];
        /// <summary>
        /// The captain seat of each team, -1 for none; it arrives as a byte one higher, so byte 0
        /// means none.
        /// </summary>
        private readonly int[] _capitan = { -1, -1 };
        /// <summary>
        /// Null until a Lobby brings valid team colours; after that, snapshots and rebuilds reapply
        /// it.
        /// </summary>
        private int[] _coloresEq;

        //what this end wants and repeats until the host agrees
        private bool _quieroListo;
        /// <summary>
        /// The round this end declared itself ready to leave, or -1; it is repeated while the
        /// Simulacion is still between rounds in that round.
        /// </summary>
        private int _rondaAvisada = -1;
        private bool _quieroRevancha;
        private bool _quieroLobby;
        /// <summary>
        /// Seconds left on the seat offer shown to the player; it starts at 10.
        /// </summary>
        private float _ofertaQueda;
        /// <summary>
        /// The host's answer to our own seat request, kept until TomarResultadoAsiento takes it.
        /// </summary>
        private bool? _resultadoAsiento;

        //input: a sequence for the whole session, and the presses counted so none gets lost
        private int _secuencia;
        /// <summary>
        /// Byte counters that wrap from 255 to 0.
        /// </summary>
        private byte _cntLanzar, _cntEsquivar, _cntBloquear;
        /// <summary>
        /// int.MinValue means no snapshot has been taken since the match started.
        /// </summary>
        private int _ultimoTick = int.MinValue;

        /// <summary>
        /// With a direct address the LAN finder and Encuentro stay null and only that address is
        /// tried. Otherwise the LAN search and the directory pairing start together on the same
        /// socket.
        /// </summary>
        public SesionInvitado(string codigo, Aspecto mio, string nombre, IPEndPoint destinoDirecto, string urlLibreta, bool esperarCreacion)
        {
            // A null code becomes an empty one before normalising.
            _codigoSala = CodigoSala.Normalizar(codigo ?? "");
            _mio = mio;
            _nombre = Aspectos.LimpiarNombre(nombre, "TU"); //as the owner of the room is written down
            _directo = destinoDirecto;
            _esperarCreacion = esperarCreacion;
            // Every seat starts as nobody until the first Lobby fills them.
            for (int i = 0; i < MaxAsientos; i++) _tipo[i] = -1;

            Nombres = new string[MaxAsientos];
            for (int i = 0; i < Nombres.Length; i++) Nombres[i] = "";
            IdsCuenta = Enumerable.Repeat("", MaxAsientos).ToArray();
            _transporte = new TransporteUdp(0);
            if (_directo != null)
            {
                Mensaje = "Conectando...";
                return;
            }

            //a la vez: la red local y, por internet, la libreta
            _directorio = new DirectorioLan(false);
            _directorio.Buscar(_codigoSala);
            // A null urlLibreta falls back to the libreta of the day.
            _encuentro = new Encuentro(new Libreta(urlLibreta ?? Ajustes.LibretaDeHoy), false) { EsperarCreacion = esperarCreacion };
            _encuentro.Comenzar(_transporte.Socket, _codigoSala);
            Mensaje = _encuentro.Detalle;
        }

        //----- ISesion -----

        public Simulacion Sim { get; } = new Simulacion();
        /// <summary>
        /// The seat from the latest Bienvenido; it is 0 before any arrives.
        /// </summary>
        public int Yo { get; private set; }
        public string[] Nombres { get; }
        /// <summary>The account id of each seat, as the roster brings it ("" = a bot or no account).</summary>
        public string[] IdsCuenta { get; }
        /// <summary>
        /// Null until the first Bienvenido; LeerBienvenido reads it as "already in the room".
        /// </summary>
        public string Codigo { get; private set; }
        public EstadoSesion Estado { get; private set; } = EstadoSesion.Esperando;
        public string Mensaje { get; private set; } = "";
        public IReadOnlyList<Evento> Eventos => _eventos;
        /// <summary>
        /// Seconds since any accepted packet from the host; Atender resets it and Avanzar cuts the
        /// session past TiempoDeEspera.
        /// </summary>
        public float SinSenal { get; private set; }
        public int Ping => _latencia.Ms;
        public bool EnPausa { get; private set; }
        public int AsientoEsperado { get; private set; } = -1;
        public int SegundosParaVolver { get; private set; }
        public bool HaySalaDeEspera => true;
        public bool LaRondaLaDecideOtro => true;
        public int QuierenRevancha { get; private set; }
        public int JugadoresEnLaSala { get; private set; }
        public bool RevanchaImposible { get; private set; }
        public bool EstoyListo => _quieroListo;

        /// <summary>
        /// During a match the Simulacion's player count, otherwise the room size.
        /// </summary>
        public int Cupo => Estado == EstadoSesion.Jugando ? Sim.Jugadores.Length : _cupoLleno;
        public bool AsientoOcupado(int i) => i >= 0 && i < MaxAsientos && _tipo[i] >= 0;
        public bool AsientoListo(int i) => i >= 0 && i < MaxAsientos && _tipo[i] == 1;

        /// <summary>
        /// Outside a match an occupied seat shows the aspect from the Lobby. Otherwise the aspect
        /// comes from the Simulacion's player, and a seat out of range gives color 0, skin 0 and no
        /// hat (-1).
        /// </summary>
        public Aspecto AspectoDeAsiento(int i)
        {
            if (Estado != EstadoSesion.Jugando && i >= 0 && i < MaxAsientos && _tipo[i] >= 0) return _aspecto[i];
            return i >= 0 && i < Sim.Jugadores.Length
                ? new Aspecto(Sim.Jugadores[i].Color, Sim.Jugadores[i].Skin, Sim.Jugadores[i].Sombrero)
                : new Aspecto(0, 0, -1);
        }

        /// <summary>
        /// True if another seat holds a human, ready or not; room bots (type 2) do not count.
        /// </summary>
        public bool RivalPresente
        {
            get
            {
                for (int i = 0; i < MaxAsientos; i++)
                    if (i != Yo && _tipo[i] is 0 or 1) return true;
                return false;
            }
        }

        /// <summary>
        /// False only if another human is not ready. With no other humans it is true, so an empty
        /// room counts as ready.
        /// </summary>
        public bool RivalListo
        {
            get
            {
                for (int i = 0; i < MaxAsientos; i++)
                    if (i != Yo && _tipo[i] == 0) return false;
                return true;
            }
        }

        //----- lo de la sala de espera -----

        public bool SalaPublica { get; private set; } = true;
        public int AsientoMaster { get; private set; } = -1;
        public bool SoyMaster => AsientoMaster >= 0 && AsientoMaster == Yo;
        public bool SoyCapitan(int eq) => eq is 0 or 1 && _capitan[eq] >= 0 && _capitan[eq] == Yo;
        /// <summary>
        /// Once the Lobby lists our seat, the host's record wins over the aspect chosen locally.
        /// </summary>
        public Aspecto MiAspecto => AsientoOcupado(Yo) ? _aspecto[Yo] : _mio;
        public (string Nombre, Aspecto Asp, int Pj)? OfertaAsiento { get; private set; }
        /// <summary>
        /// Any seat that is not a room bot reports Normal.
        /// </summary>
        public Dificultad DificultadDeBot(int i) => AsientoEsBotSala(i) ? _dificultad[i] : Dificultad.Normal;
        public bool AsientoEsBotSala(int i) => i >= 0 && i < MaxAsientos && _tipo[i] == 2;

        /// <summary>
        /// Returns the answer and clears it, so each result is seen once; it is null while none is
        /// pending.
        /// </summary>
        public bool? TomarResultadoAsiento()
        {
            bool? r = _resultadoAsiento;
            _resultadoAsiento = null;
            return r;
        }

        /// <summary>
        /// The hat goes as Sombrero + 1, so no hat (-1) fits in a byte as 0.
        /// </summary>
        public void AvisarAspecto(Aspecto a)
        {
            //lo llaman en cada cuadro hasta que vuelve el eco: uno cada tanto alcanza
            if (_proximoAspecto > 0) return;
            _proximoAspecto = 0.5f;
            Mandar(stackalloc byte[] { (byte)Paquete.Aspecto, (byte)a.Color, (byte)a.Skin, (byte)(a.Sombrero + 1) });
        }

        public void AlternarPublica() => Mandar(stackalloc byte[] { (byte)Paquete.AlternarPublica });
        public void PedirAsiento(int asiento) => Mandar(stackalloc byte[] { (byte)Paquete.PedirAsiento, (byte)asiento });
        public void ElegirColorEquipo(int eq, int color) => Mandar(stackalloc byte[] { (byte)Paquete.ColorEquipo, (byte)eq, (byte)color });
        public void MandarArena(int mapa) => Mandar(stackalloc byte[] { (byte)Paquete.Arena, (byte)mapa });
        /// <summary>
        /// The third byte is 1 or 0 for repaint; MandarDificultadBot reuses the same packet with 2
        /// to change only the difficulty.
        /// </summary>
        public void MandarBot(int asiento, bool repintar, Dificultad dif)
            => Mandar(stackalloc byte[] { (byte)Paquete.Bot, (byte)asiento, (byte)(repintar ? 1 : 0), (byte)dif });
        public void MandarDificultadBot(int asiento, Dificultad dif)
            => Mandar(stackalloc byte[] { (byte)Paquete.Bot, (byte)asiento, 2, (byte)dif });
        public void DarMaster(int asiento) => Mandar(stackalloc byte[] { (byte)Paquete.DarMaster, (byte)asiento });
        public void Expulsar(int asiento) => Mandar(stackalloc byte[] { (byte)Paquete.Expulsar, (byte)asiento });

        /// <summary>
        /// Subtype 2 is the answer. The offer itself arrives as subtype 1 and the host's result as
        /// 3; the offer is cleared locally at once.
        /// </summary>
        public void ResponderCambio(bool acepto)
        {
            OfertaAsiento = null;
            Mandar(stackalloc byte[] { (byte)Paquete.CambioAsiento, 2, (byte)(acepto ? 1 : 0) });
        }

        /// <summary>
        /// Sending right away also restarts the one-second re-send timer in MandarListo.
        /// </summary>
        public void CambiarListo()
        {
            _quieroListo = !_quieroListo;
            MandarListo();
        }

        //----- la partida -----

        public void Pausar(bool pausa) => Mandar(stackalloc byte[] { (byte)Paquete.Pausa, (byte)(pausa ? 1 : 0) });

        /// <summary>
        /// Remembering the round lets Avanzar repeat the notice while the Simulacion stays between
        /// rounds in that same round.
        /// </summary>
        public void AvisarListo()
        {
            _rondaAvisada = Sim.Ronda;
            MandarSiguienteRonda();
        }

        public void ReiniciarListos() => _rondaAvisada = -1;

        /// <summary>
        /// The wish is repeated every half second once the match has ended, unless
        /// RevanchaImposible arrives.
        /// </summary>
        public void Revancha()
        {
            _quieroRevancha = true;
            Mandar(stackalloc byte[] { (byte)Paquete.QuieroRevancha });
        }

        /// <summary>
        /// In the repeats a lobby wish takes precedence over a rematch wish.
        /// </summary>
        public void VolverALaSala()
        {
            _quieroLobby = true;
            Mandar(stackalloc byte[] { (byte)Paquete.QuieroLobby });
        }

        /// <summary>
        /// The order matters: packets are read first, and a packet may cut the session or start the
        /// match. The searching state only runs Buscar. After that come the silence timeout, the
        /// ping, the re-sends, and only in a match the input packets.
        /// </summary>
        public void Avanzar(float dt, EntradaJugador local0, EntradaJugador local1)
        {
            _eventos.Clear();
            if (Estado == EstadoSesion.Cortada) return;

            //STUN asks on this same socket from its own thread: while it does, the datagrams are its
            if (_encuentro == null || !_encuentro.Ocupado) RecibirTodo();
            // Atender may have just cut the session (Adios or Expulsado).
            if (Estado == EstadoSesion.Cortada) return;

            // Counts down in every state, so the aspect throttle keeps working while searching
            // too.
            _proximoAspecto -= dt;
            if (Estado == EstadoSesion.Esperando)
            {
                Buscar(dt);
                return;
            }

            // Silence is counted only after the welcome; while searching, Buscar applies its own
            // limit.
            SinSenal += dt;
            if (SinSenal >= Ajustes.TiempoDeEspera)
            {
                Cortar("Se perdio la conexion con la sala");
                return;
            }

            //the ping, every half second, is also what tells the host this end is still there
            if (_latencia.Toca(dt)) MandarMarca(Paquete.Ping, _latencia.Marca);

            //lo que se repite hasta que el host diga que sí
            //the room echoes "ready" in its next roster: only a wish still unheard after a second goes again
            _proximoListo -= dt;
            // Listo goes again only when the roster's ready flag for our seat disagrees with the
            // wish. For example, wish true but the Lobby still shows 0 a second later.
            if (Estado == EstadoSesion.EnSala && _proximoListo <= 0 && AsientoOcupado(Yo) && AsientoListo(Yo) != _quieroListo)
                MandarListo();

            // An unanswered offer disappears after its 10 seconds.
            if (OfertaAsiento != null)
            {
                _ofertaQueda -= dt;
                if (_ofertaQueda <= 0) OfertaAsiento = null;
            }

            if (Estado != EstadoSesion.Jugando) return;

            _proximoPedido -= dt;
            if (_proximoPedido <= 0)
            {
                _proximoPedido = 0.5f;
                if (_rondaAvisada >= 0 && Sim.Fase == FasePartida.EntreRondas && Sim.Ronda == _rondaAvisada) MandarSiguienteRonda();
                if (Sim.Fase == FasePartida.Terminada)
                {
                    if (_quieroLobby) Mandar(stackalloc byte[] { (byte)Paquete.QuieroLobby });
                    else if (_quieroRevancha && !RevanchaImposible) Mandar(stackalloc byte[] { (byte)Paquete.QuieroRevancha });
                }
            }

            //the host throws away what was pressed during the pause; so does this end
            if (EnPausa)
            {
                // Steps owed during the pause are thrown away, so no burst of input packets
                // follows the resume.
                _reloj.Reiniciar();
                return;
            }

            //every press counts once, and goes in every packet until the next one
            if (local0.Lanzar) _cntLanzar++;
            if (local0.Esquivar) _cntEsquivar++;
            if (local0.Bloquear) _cntBloquear++;

            // One packet per fixed step owed, each with a new sequence number; a frame that owes
            // no step sends nothing.
            int pasos = _reloj.Pendientes(dt);
            Span<byte> datos = stackalloc byte[16];
            for (int p = 0; p < pasos; p++)
            {
                int largo = Protocolo.EscribirEntrada(datos, ++_secuencia, local0, _cntLanzar, _cntEsquivar, _cntBloquear);
                Mandar(datos.Slice(0, largo));
            }
        }

        private void Buscar(float dt)
        {
            //the LAN is only asked while searching: once in the room nothing reads what it finds
            _directorio?.Avanzar(dt);
            _buscando += dt;
            //los caminos a la sala que hay hasta ahora
            IPEndPoint lan = _directorio?.Encontrado;
            IPEndPoint pareja = _encuentro?.Pareja;
            // True as soon as any route to the room is known.
            bool alguno = _directo != null || lan != null || pareja != null;

            _proximoHola -= dt;
            // Hola layout: type, color, skin, hat + 1, room code, name and account id; it is
            // repeated every ReintentoHola seconds.
            if (alguno && _proximoHola <= 0)
            {
                _proximoHola = Ajustes.ReintentoHola;
                Span<byte> hola = stackalloc byte[64];
                var w = new Escritor(hola);
                w.Byte((byte)Paquete.Hola);
                w.Byte((byte)_mio.Color);
                w.Byte((byte)_mio.Skin);
                w.Byte((byte)(_mio.Sombrero + 1));
                w.Codigo(_codigoSala);
                w.Nombre(_nombre);
                w.IdCuenta(CuentaLocal.Id);
                //one way at a time, taking turns: two at once could sit us twice in the same room
                IPEndPoint[] caminos = { _directo, lan, pareja };
                // Starts at _turnoHola, skips the null routes and sends to the first one set. With
                // only lan and pareja known, successive Holas go lan, pareja, lan and so on.
                for (int k = 0; k < caminos.Length; k++)
                {
                    IPEndPoint a = caminos[_turnoHola++ % caminos.Length];
                    if (a == null) continue;
                    _transporte.EnviarA(hola.Slice(0, w.Largo), a);
                    break;
                }
            }

            // While no route exists the message shows the directory's progress.
            if (alguno) Mensaje = "Conectando con la sala...";
            else if (_encuentro != null) Mensaje = _encuentro.Detalle;

            //the libreta alone can take about 20 s while the room is being created
            float limite = _esperarCreacion ? 30f : Ajustes.TiempoDeEspera;
            // No cut while the directory is still searching and no route is known. When the cut
            // comes, a directory failure with no route gives its own detail.
            bool sigueBuscando = !alguno && _encuentro is { Estado: EstadoEncuentro.Buscando };
            if (_buscando >= limite && !sigueBuscando)
            {
                Cortar(!alguno && _encuentro is { Estado: EstadoEncuentro.Fallo } ? _encuentro.Detalle : "No encontre esa sala");
            }
        }

        /// <summary>
        /// Reads datagrams until Recibir returns less than one byte. Reading stops as soon as a
        /// packet cuts the session, leaving the rest unread.
        /// </summary>
        private void RecibirTodo()
        {
            while (true)
            {
                int bytes = _transporte.Recibir(_buffer, out IPEndPoint remitente);
                if (bytes < 1) break;
                // Once the host is fixed, datagrams from any other sender are ignored.
                if (_transporte.Destino != null && !_transporte.Destino.Equals(remitente))
                {
                    //the same room answering by another way: that second seat is let go at once
                    if (_buffer[0] == (byte)Paquete.Bienvenido && remitente != null)
                        _transporte.EnviarA(Adios, remitente);
                    continue;
                }
                // The exception is swallowed per packet, so a malformed datagram loses only
                // itself.
                try
                {
                    Atender(_buffer.AsSpan(0, bytes), remitente);
                }
                catch (Exception)
                {
                    //un paquete corto o raro no tumba el juego
                }

                if (Estado == EstadoSesion.Cortada) break;
            }
        }

        private void Atender(ReadOnlySpan<byte> d, IPEndPoint remitente)
        {
            var tipo = (Paquete)d[0];
            // Before the host is fixed, only a Bienvenido of at least 18 bytes is accepted, and
            // its sender becomes the only address heard from then on.
            if (_transporte.Destino == null)
            {
                //before the welcome, only the welcome matters; from then on only whoever sent it is heard
                if (tipo != Paquete.Bienvenido || d.Length < 18) return;
                _transporte.Destino = remitente;
            }

            // Any packet that reaches here resets the silence, even a type the switch ignores.
            SinSenal = 0;
            switch (tipo)
            {
                case Paquete.Bienvenido:
                    LeerBienvenido(d);
                    break;
                case Paquete.Lobby:
                    LeerLobby(d);
                    break;
                case Paquete.Arrancar:
                    // Only acts in the room, so a repeated Arrancar during a match does nothing.
                    if (Estado == EstadoSesion.EnSala) EmpezarPartida();
                    break;
                case Paquete.Estado:
                    LeerEstado(d);
                    break;
                case Paquete.Pausa:
                    if (d.Length < 2) break;
                    EnPausa = d[1] != 0;
                    // 255 in the third byte means no seat is being waited for.
                    AsientoEsperado = d.Length >= 3 && d[2] != 255 ? d[2] : -1;
                    SegundosParaVolver = d.Length >= 4 ? d[3] : 0;
                    break;
                case Paquete.Ping:
                    // A Ping is answered with a Pong carrying the same mark; a Pong feeds the
                    // latency average.
                    if (d.Length >= 5) MandarMarca(Paquete.Pong, SesionAnfitrion.LeerMarca(d));
                    break;
                case Paquete.Pong:
                    if (d.Length >= 5) _latencia.Anotar(SesionAnfitrion.LeerMarca(d));
                    break;
                case Paquete.CambioAsiento:
                    // Offer layout after type and subtype: seat, color, skin, hat + 1, name. The
                    // offer stays open for 10 seconds.
                    if (d.Length >= 16 && d[1] == 1)
                    {
                        var r = new Lector(d);
                        r.Byte();
                        r.Byte();
                        int pj = r.Byte();
                        var asp = new Aspecto(r.Byte(), r.Byte(), r.Byte() - 1);
                        OfertaAsiento = (r.Nombre(), asp, pj);
                        _ofertaQueda = 10f;
                    }
                    else if (d.Length >= 3 && d[1] == 3) _resultadoAsiento = d[2] != 0;
                    break;
                case Paquete.Revanchas:
                    if (d.Length < 3) break;
                    QuierenRevancha = d[1];
                    JugadoresEnLaSala = d[2];
                    break;
                case Paquete.SinRevancha:
                    // The rematch wish is dropped so it is no longer repeated.
                    RevanchaImposible = true;
                    _quieroRevancha = false;
                    break;
                case Paquete.AlLobby:
                    // Only leaves a match; in the room a late AlLobby is ignored.
                    if (Estado == EstadoSesion.Jugando) VolverALaEspera();
                    break;
                case Paquete.Expulsado:
                    Cortar("Te expulsaron de la sala");
                    break;
                case Paquete.Adios:
                    Cortar("La sala se cerro");
                    break;
            }
        }

        private void LeerBienvenido(ReadOnlySpan<byte> d)
        {
            // Layout: type, seat, three skipped bytes, the host's name, mode, map and room size. A
            // seat at or above MaxAsientos, or a size outside 2..8, drops the packet.
            var r = new Lector(d);
            r.Byte();
            int asiento = r.Byte();
            r.Byte();
            r.Byte();
            r.Byte();
            r.Nombre(); //"SERVIDOR" en una sala dedicada: los nombres vienen del Lobby
            var modo = (ModoDeJuego)r.Byte();
            int mapa = r.Byte();
            int cupo = r.Byte();
            if (asiento >= MaxAsientos || cupo < 2 || cupo > MaxAsientos) return;

            //a seat that changed: the host cleared our "ready" too
            if (Codigo != null && asiento != Yo) _quieroListo = false;
            Yo = asiento;
            // Later welcomes only update the seat. The first one sets up the room, with
            // placeholder aspects: with size 4 and Yo 1, seats 0, 2 and 3 get color i modulo the
            // palette size and no hat.
            if (Codigo != null) return;

            Codigo = _codigoSala;
            _cupoLleno = cupo;
            _modo = modo;
            _mapa = mapa;
            Estado = EstadoSesion.EnSala;
            Mensaje = "";
            var aspectos = new Aspecto[cupo];
            for (int i = 0; i < cupo; i++) aspectos[i] = i == Yo ? _mio : new Aspecto(i % Paleta.Personajes.Length, i % Paleta.Cuchillos.Length, -1);
            Sim.Reiniciar(aspectos, mapa, modo);
            Console.WriteLine($"[stab] en la sala {Codigo} desde {_transporte.Destino}: asiento {Yo} de {cupo}");
        }

        private void LeerLobby(ReadOnlySpan<byte> d)
        {
            // Layout: type, size, n entries (seat, type, color, skin, hat + 1, difficulty, name,
            // id), then master + 1, public flag, two team colours, two captains + 1 and the map.
            // The space check allows 32 bytes per entry plus those 7 trailing bytes.
            var r = new Lector(d);
            r.Byte();
            int cupo = r.Byte();
            int n = r.Byte();
            if (cupo < 2 || cupo > MaxAsientos || !r.HayEspacio(n * 32 + 7)) return;

            //only sent from the room: the host is back there even if AlLobby got lost
            if (Estado == EstadoSesion.Jugando) VolverALaEspera();
            // A Lobby before any welcome is ignored.
            if (Estado != EstadoSesion.EnSala) return;

            _cupoLleno = cupo;
            // Every seat is cleared first, so a seat missing from this roster reads as empty.
            for (int i = 0; i < MaxAsientos; i++)
            {
                _tipo[i] = -1;
                Nombres[i] = "";
                IdsCuenta[i] = "";
            }

            for (int k = 0; k < n; k++)
            {
                int asiento = r.Byte();
                int tipo = r.Byte();
                var asp = new Aspecto(r.Byte(), r.Byte(), r.Byte() - 1);
                int extra = r.Byte();
                string nombre = r.Nombre();
                string id = r.IdCuenta();
                // Out-of-range seats are still read in full, so the reader stays aligned for the
                // next entry.
                if (asiento >= MaxAsientos) continue;
                _tipo[asiento] = tipo;
                _aspecto[asiento] = asp;
                _dificultad[asiento] = Dificultades.DeByte(extra);
                Nombres[asiento] = nombre;
                IdsCuenta[asiento] = id;
            }

            AsientoMaster = r.Byte() - 1;
            SalaPublica = r.Bandera();
            int c0 = r.Byte(), c1 = r.Byte();
            _capitan[0] = r.Byte() - 1;
            _capitan[1] = r.Byte() - 1;
            int mapa = r.Byte();

            // The Simulacion is rebuilt only when the room size changed. AspectoDeAsiento already
            // returns the roster's aspects here, because _tipo was just filled.
            if (Sim.Jugadores.Length != cupo)
            {
                var aspectos = new Aspecto[cupo];
                for (int i = 0; i < cupo; i++) aspectos[i] = AspectoDeAsiento(i);
                Sim.Reiniciar(aspectos, mapa, _modo);
            }

            for (int i = 0; i < Sim.Jugadores.Length && i < MaxAsientos; i++)
                if (_tipo[i] >= 0)
                {
                    Sim.Jugadores[i].Color = _aspecto[i].Color;
                    Sim.Jugadores[i].Skin = _aspecto[i].Skin;
                    Sim.Jugadores[i].Sombrero = _aspecto[i].Sombrero;
                }

            // Team colours outside the palette are ignored and the previous ones kept.
            if (c0 < Paleta.Personajes.Length && c1 < Paleta.Personajes.Length)
            {
                _coloresEq = new[] { c0, c1 };
                Sim.PonerColoresEquipo(c0, c1);
            }
            // The map changes only if it differs and exists, but _mapa takes the byte either way
            // for later rebuilds.
            if (mapa != Sim.Mapa.Indice && Stab.Mapa.Existe(mapa)) Sim.CambiarMapa(mapa);
            _mapa = mapa;
        }

        /// <summary>
        /// TickDe signals an unreadable packet with int.MinValue. Ticks are compared against a
        /// 60-tick window around the last one heard.
        /// </summary>
        private void LeerEstado(ReadOnlySpan<byte> d)
        {
            int tick = Protocolo.TickDe(d);
            if (tick == int.MinValue) return;
            if (Estado == EstadoSesion.EnSala)
            {
                //the start got lost (or a rematch): the match is on. An old one from before the room does not count.
                if (_ultimoTick != int.MinValue && tick >= _ultimoTick - 60) return;
                EmpezarPartida();
            }

            if (Estado != EstadoSesion.Jugando) return;
            //a late one is dropped; a big jump back is a new match
            if (_ultimoTick != int.MinValue && tick <= _ultimoTick && tick >= _ultimoTick - 60) return;
            // More than 60 ticks back means the host restarted. For example, last 1000 and
            // incoming 3: the match state is forgotten and no events are derived from the jump.
            bool nueva = _ultimoTick != int.MinValue && tick < _ultimoTick - 60;
            _ultimoTick = tick;
            if (nueva) OlvidarLaPartida();
            EnPausa = false; //the host only simulates out of the pause

            // Writes the snapshot straight into the Simulacion; the Foto taken in Despues keeps
            // the state before it for the comparison.
            Protocolo.LeerEstado(d, Sim);
            //the snapshot has no team colours: a match rebuilt from it keeps the room's
            if (_coloresEq != null && (Sim.ColoresEquipo[0] != _coloresEq[0] || Sim.ColoresEquipo[1] != _coloresEq[1]))
                Sim.PonerColoresEquipo(_coloresEq[0], _coloresEq[1]);
            // Passing nueva keeps a restart from being compared with the old match.
            Despues(nueva);
        }

        /// <summary>
        /// Resetting _ultimoTick lets the first snapshot through; resetting the clock makes input
        /// steps count from now.
        /// </summary>
        private void EmpezarPartida()
        {
            Estado = EstadoSesion.Jugando;
            _ultimoTick = int.MinValue;
            OlvidarLaPartida();
            EnPausa = false;
            AsientoEsperado = -1;
            SegundosParaVolver = 0;
            _reloj.Reiniciar();
        }

        /// <summary>
        /// Clearing _previo makes the next snapshot a fresh baseline instead of a comparison.
        /// </summary>
        private void OlvidarLaPartida()
        {
            _quieroRevancha = false;
            _quieroLobby = false;
            _rondaAvisada = -1;
            RevanchaImposible = false;
            QuierenRevancha = 0;
            JugadoresEnLaSala = 0;
            _previo = null;
        }

        /// <summary>
        /// The Simulacion is rebuilt at full room size with the roster's aspects and the saved team
        /// colours; ready is cleared because the host clears it too.
        /// </summary>
        private void VolverALaEspera()
        {
            Estado = EstadoSesion.EnSala;
            OlvidarLaPartida();
            _quieroListo = false;
            EnPausa = false;
            AsientoEsperado = -1;
            SegundosParaVolver = 0;
            var aspectos = new Aspecto[_cupoLleno];
            for (int i = 0; i < _cupoLleno; i++) aspectos[i] = AspectoDeAsiento(i);
            Sim.Reiniciar(aspectos, _mapa, _modo, null, _coloresEq);
        }

        /// <summary>
        /// Cortada is final: Avanzar returns at its top and Mandar sends nothing from then on.
        /// </summary>
        private void Cortar(string motivo)
        {
            Estado = EstadoSesion.Cortada;
            Mensaje = motivo;
            Console.WriteLine($"[stab] sala cortada: {motivo}");
        }

        //----- los eventos: ningún paquete los trae, salen de comparar una foto con la anterior -----

        private sealed class Foto
        {
            /// <summary>
            /// The parts of the last snapshot that Despues compares against; the arrays are copies,
            /// rebuilt only when a length changes.
            /// </summary>
            public FasePartida Fase;
            public int Goles0, Goles1;
            public DatosJugador[] Jugadores;
            public DatosCuchillo[] Cuchillos;
            public DatosProp[] Props;
        }

        /// <summary>Copia <paramref name="de"/> en <paramref name="a"/>, que se rehace solo si cambia de largo.</summary>
        private static void Copiar<T>(ref T[] a, T[] de)
        {
            // Reuses the array while the length stays the same, so the per-snapshot copy allocates
            // only when a count changes.
            if (a == null || a.Length != de.Length) a = new T[de.Length];
            Array.Copy(de, a, de.Length);
        }

        private Foto _previo;

        /// <summary>
        /// Compares only when the match is not new and every count matches the Foto. Otherwise it
        /// just stores the Foto, so a resize or restart produces no events.
        /// </summary>
        private void Despues(bool nueva)
        {
            Foto f = _previo ??= new Foto();
            int n = Sim.Jugadores.Length, nc = Sim.Cuchillos.Length, np = Sim.Props.Length;
            bool comparable = !nueva && f.Jugadores != null && f.Jugadores.Length == n && f.Cuchillos.Length == nc && f.Props.Length == np;
            if (comparable)
            {
                for (int i = 0; i < n; i++)
                {
                    ref var j = ref Sim.Jugadores[i];
                    ref var antes = ref f.Jugadores[i];
                    // Fewer lives means a hit, and a flip of Fuera means out or back in.
                    if (j.Vidas < antes.Vidas) _eventos.Add(new Evento(TipoEvento.Golpe, j.Pos, i, 0f));
                    if (j.Fuera && !antes.Fuera) _eventos.Add(new Evento(TipoEvento.Eliminado, j.Pos, i, 0f));
                    if (!j.Fuera && antes.Fuera) _eventos.Add(new Evento(TipoEvento.Reaparece, j.Pos, i, 0f));
                    // A remaining time that grows means a new dodge or block began since the last
                    // snapshot.
                    if (j.EsquiveRestante > antes.EsquiveRestante) _eventos.Add(new Evento(TipoEvento.Esquiva, j.Pos, i, 0f));
                    if (j.BloqueoRestante > antes.BloqueoRestante) _eventos.Add(new Evento(TipoEvento.Bloquea, j.Pos, i, 0f));
                }

                for (int k = 0; k < nc; k++)
                {
                    ref var c = ref Sim.Cuchillos[k];
                    // Only a change of state counts. For Recoge the knife's own index goes in the
                    // event instead of its thrower.
                    if (c.Estado == f.Cuchillos[k].Estado) continue;
                    switch (c.Estado)
                    {
                        case EstadoCuchillo.Volando:
                            _eventos.Add(new Evento(TipoEvento.Lanza, c.Pos, c.Lanzador, c.Angulo));
                            break;
                        case EstadoCuchillo.Clavado:
                            _eventos.Add(new Evento(TipoEvento.Clava, c.Pos, c.Lanzador, c.Angulo));
                            break;
                        case EstadoCuchillo.EnSuelo:
                            _eventos.Add(new Evento(TipoEvento.Cae, c.Pos, c.Lanzador, 0f));
                            break;
                        case EstadoCuchillo.EnMano:
                            _eventos.Add(new Evento(TipoEvento.Recoge, c.Pos, k, 0f));
                            break;
                    }
                }

                // A prop counts once, on the snapshot where Roto first turns true.
                for (int p = 0; p < np; p++)
                    if (Sim.Props[p].Roto && !f.Props[p].Roto)
                        _eventos.Add(new Evento(TipoEvento.PropRoto, Sim.Props[p].Pos, (byte)Sim.Props[p].Familia, 0f));

                // Goles cuenta goles solo en el futbol; en el Clasico de a dos y por equipos son rondas ganadas.
                if (Sim.HayPelota && (Sim.Goles[0] > f.Goles0 || Sim.Goles[1] > f.Goles1))
                    _eventos.Add(new Evento(TipoEvento.Gol, Sim.Pelota.Pos, Sim.Goles[0] > f.Goles0 ? 0 : 1, 0f));
                // A phase change gives an end of round or the end of the match, placed at the
                // map's centre.
                if (Sim.Fase != f.Fase)
                {
                    if (Sim.Fase == FasePartida.EntreRondas) _eventos.Add(new Evento(TipoEvento.FinRonda, Sim.Mapa.Centro, -1, 0f));
                    if (Sim.Fase == FasePartida.Terminada) _eventos.Add(new Evento(TipoEvento.Fin, Sim.Mapa.Centro, Sim.Ganador, 0f));
                }
            }

            // The Foto is updated on every snapshot, including the ones that were not compared.
            f.Fase = Sim.Fase;
            f.Goles0 = Sim.Goles[0];
            f.Goles1 = Sim.Goles[1];
            Copiar(ref f.Jugadores, Sim.Jugadores);
            Copiar(ref f.Cuchillos, Sim.Cuchillos);
            Copiar(ref f.Props, Sim.Props);
        }

        //----- mandar -----

        private void Mandar(ReadOnlySpan<byte> datos)
        {
            // Nothing is sent once the session is cut.
            if (Estado != EstadoSesion.Cortada) _transporte.Enviar(datos);
        }

        private void MandarListo()
        {
            // Every send restarts the one-second wait before Avanzar may repeat it.
            _proximoListo = 1f;
            Mandar(stackalloc byte[] { (byte)Paquete.Listo, (byte)(_quieroListo ? 1 : 0) });
        }
        /// <summary>
        /// The current round travels in the second byte.
        /// </summary>
        private void MandarSiguienteRonda() => Mandar(stackalloc byte[] { (byte)Paquete.SiguienteRonda, (byte)Sim.Ronda });

        private void MandarMarca(Paquete tipo, int marca)
        {
            if (Estado != EstadoSesion.Cortada) SesionAnfitrion.MandarMarcaA(_transporte, tipo, marca, _transporte.Destino);
        }

        /// <summary>
        /// If the session is still live, three goodbyes go out in a row before the directory
        /// search, the socket and the LAN finder are closed.
        /// </summary>
        public void Dispose()
        {
            //que el asiento se libere ya, sin esperar a que la sala se dé cuenta sola
            if (Estado != EstadoSesion.Cortada)
                for (int i = 0; i < 3; i++) _transporte.Enviar(Adios);
            _encuentro?.Terminar();
            _transporte.Dispose();
            _directorio?.Dispose();
        }
    }
}
