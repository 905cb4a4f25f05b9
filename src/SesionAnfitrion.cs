using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Stab
{
    /// <summary>Host of a LAN session: the only authority. Accepts a guest, runs the simulation and broadcasts.</summary>
    public sealed partial class SesionAnfitrion : ISesion, IDisposable
    {
        private readonly TransporteUdp _transporte;
        private readonly DirectorioLan _directorio;
        private readonly Encuentro _encuentro;
        private const float EsperaRouter = 9.0f;
        private float _proximoApreton;
        private int _llegadas;
        public const float EnfriamientoCambio = 5f;
        private BotonesPendientes _mios;
        private readonly Aspecto _mio;
        private readonly string _nombreRed;
        private Bot[] _bots;
        private float _preparando;
        private int _ticksDesdeSnapshot;
        private float _proximoLatidoLobby;
        private float _proximoAviso;
        private OfertaCambio _ofertaCambio;
        private bool _invitadoListo;
        private bool _revanchaImposible;
        private float _relojAvisoRevanchas;

        private readonly Enrutador _router = new();
        private readonly Reloj _reloj = new();
        private readonly Latencia _latencia = new();
        private readonly List<Evento> _eventos = new();
        private readonly byte[] _buffer = new byte[1024];

        private sealed class Invitado
        {
            public readonly IPEndPoint EndPoint;
            public int Asiento;                       //guests move; via BienvenidoA it is told again
            public Aspecto Aspecto;
            public string Nombre;                     //what the guest typed, for the lobby list
            public string IdCuenta;                   //the Google id it signed in with (blank = it did not sign in)
            public bool Listo;                        //ready to start, as it pressed
            //Round by round, not per match: a rematch is rebuilt from zero (RearmarPartida), so the next one simply
            //doesn't read this flag and asks again.
            public bool ListoSiguiente;               //pressed the arrow to move on FROM the round that just ended
            public bool QuiereRevancha;               //now, after a finished match: seat them again, just like with bots
            public bool QuiereLobby;                  //at the outcome screen: back to the waiting room instead of playing again
            //a human who dropped the connection: the match waits for them a while instead of killing it
            public bool Ausente;
            //what they answered last time was from a round that is over: their envelope is late, that is all.
            public bool AvisoViejo;
            public float SinNoticias;
            public int Llegada;                       //creation order, to give the right one back to the right one
            public float DesdeCambio;                 //time since they last moved, so nobody bounces between seats
            public readonly Queue<EntradaJugador> Entradas = new();
            public EntradaJugador Ultima;
            public int UltimoTick = -1;
            public byte ApretonLanzar, ApretonEsquivar, ApretonBloquear;
            public bool LanzarPendiente, EsquivarPendiente, BloquearPendiente;

            public Invitado(IPEndPoint endPoint, int asiento)
            {
                EndPoint = endPoint;
                Asiento = asiento;
                Nombre = "Rival";
                IdCuenta = "";
                DesdeCambio = 999;
            }

            public void OlvidarLaPartida()
            {
                ListoSiguiente = false;
                AvisoViejo = false;
                QuiereRevancha = false;
                QuiereLobby = false;
                Entradas.Clear();
                LanzarPendiente = EsquivarPendiente = BloquearPendiente = false;
            }
        }

        //Whoever we saved a seat for when it left. If they come back, they get it; if not, it is given away.
        private sealed class Reserva
        {
            public required int Asiento;
            public required string Nombre;
            public required int Llegada;
            public float Queda;
        }

        //A seat swap asked for by one guest and waiting for the answer of the one sitting there.
        private sealed class OfertaCambio
        {
            public required Invitado Solicitante;
            public required Invitado Ocupante;
            public float Expira;
            public float Reenvio;
        }

        //Kept in join order. What JOIN asks for ("a seat is open") is derived from this, never the other way around.
        private readonly List<Invitado> _invitados = new List<Invitado>();
        private readonly int[] _coloresEq = Paleta.SortearColoresDeEquipo();
        private readonly List<Reserva> _reservas = new List<Reserva>();

        private void Reservar(Invitado g)
        {
            //only one reservation per seat: a fluctuating connection must not pile up seats
            _reservas.RemoveAll(r => r.Asiento == g.Asiento);
            _reservas.Add(new Reserva { Asiento = g.Asiento, Nombre = g.Nombre, Llegada = g.Llegada, Queda = Ajustes.AsientoReservado });
            Console.WriteLine($"[srv] ASIENTO {g.Asiento} guardado para '{g.Nombre}' por {Ajustes.AsientoReservado:0}s");
        }

        private void AvanzarReservas(float dt)
        {
            for (int i = _reservas.Count - 1; i >= 0; i--)
            {
                _reservas[i].Queda -= dt;
                if (_reservas[i].Queda <= 0)
                {
                    Console.WriteLine($"[srv] se solto el asiento {_reservas[i].Asiento} de '{_reservas[i].Nombre}'");
                    _reservas.RemoveAt(i);
                }
            }
        }

        /// <summary>Whether the seat is being kept for someone who is not who is asking for it.</summary>
        private bool Guardado(int asiento, string paraQuien)
            => _reservas.Any(r => r.Asiento == asiento && !r.Nombre.Equals(paraQuien, StringComparison.OrdinalIgnoreCase));

        //The master on a dedicated server belongs to whoever was there longest (present ones first).
        private Invitado MasterDedicado
        {
            get
            {
                if (!_dedicado)
                    return null;
                return _invitados.Where(g => !g.Ausente).OrderBy(g => g.Llegada).FirstOrDefault()
                       ?? _invitados.OrderBy(g => g.Llegada).FirstOrDefault();
            }
        }

        /// <summary>The seat that is the master. -1: there is no human in the room.</summary>
        public int AsientoMaster => _dedicado ? (MasterDedicado?.Asiento ?? -1) : 0;

        private Invitado Capitan(int eq)
            => _dedicado ? _invitados.Where(g => g.Asiento % 2 == eq).OrderBy(g => g.Llegada).FirstOrDefault() : null;

        /// <summary>El asiento que manda en un bando: en local el 0 lo manda en los dos. -1: nadie.</summary>
        public int AsientoCapitan(int eq)
            => _dedicado ? (Capitan(eq)?.Asiento ?? -1) : 0;

        /// <summary>Dificultad de un bot que ya está en la sala: Normal para cualquiera que no lo sea.</summary>
        public Dificultad DificultadDeBot(int asiento)
            => _dificultadBot.TryGetValue(asiento, out var d) ? d : Dificultad.Normal;
        public bool ConBots => _botsSala.Count > 0;
        public bool AsientoEsBotSala(int i) => _botsSala.ContainsKey(i);
        public bool AsientoEsMaquina(int asiento) => AsientoEsBotSala(asiento);

        //----- Com -----

        public int Yo => 0;               //the host is always seat 0
        public string Codigo { get; private set; }
        public EstadoSesion Estado { get; private set; } = EstadoSesion.EnSala;

        //Names by seat, taken on arrival.
        public string[] Nombres { get; }
        /// <summary>The account id of each seat: each guest's, as its Hola brought it ("" = the host, a bot or no account).</summary>
        public string[] IdsCuenta => Nombres.Select((_, i) => EnAsiento(i)?.IdCuenta ?? "").ToArray();
        public string Mensaje { get; private set; } = "";
        public IReadOnlyList<Evento> Eventos => _eventos;
        public int Ping => _latencia.Ms;
        public bool EnPausa { get; private set; }
        public EstadoPuerto Puerto => _router.Estado;
        public bool Preparando { get; private set; } = true;

        public bool SoyAnfitrion => true;

        public int Cupo => Estado != EstadoSesion.EnSala && Estado != EstadoSesion.Esperando ? Sim.Jugadores.Length : _cupoLleno;
        public bool RivalPresente => _invitados.Count > 0;
        public bool SePuedePausar => false;
        public bool PuedeArrancarConEstos()
        {
            if (!_dedicado)
                return true;
            if (_botsSala.Count > 0)
                return _invitados.Count + _botsSala.Count
                       >= _cupoLleno; //con bots: ya están todos los que entran
            //A public room waits for the full table.
            if (SalaPublica)
                return _invitados.Count >= _cupoLleno;
            if (_invitados.Count < 2)
                return false;
            if (!ModosDeJuego.PorEquipos(_modoJuego))
                return true;
            (int par, int impar) = PorLado();
            return par > 0 && par == impar; //por equipos: parejas, no los de un lado solo
        }

        //how many are in right now
        public int Presentes => _invitados.Count;

        public bool RivalListo
            => _invitados.All(g => g.Listo);

        public bool AsientoOcupado(int asiento)
            => !_dedicado && asiento == 0 || _invitados.Any(g => g.Asiento == asiento) ||
               _botsSala.ContainsKey(asiento);

        public bool AsientoListo(int asiento)
            => _invitados.FirstOrDefault(g => g.Asiento == asiento)?.Listo ?? false;

        //A guest sits exactly where it says in Asiento.
        private Invitado EnAsiento(int asiento)
            => _invitados.FirstOrDefault(g => g.Asiento == asiento);

        private Invitado DesdeRemitente(IPEndPoint de)
            => de != null ? _invitados.FirstOrDefault(g => g.EndPoint.Equals(de)) : null;

        public EstadoEncuentro Internet => _encuentro.Estado;
        public string DetalleInternet => _encuentro.Detalle;
        public int AsientoEsperado { get; private set; } = -1;

        //What was last told about the rematch votes: -1 nothing yet
        private int _avisoVotos = -1, _avisoCuantos = -1;
        public string DetallePuerto => _router.Detalle;

        //One BOT per seat, each kept in the room until taken off.
        private readonly Dictionary<int, Aspecto> _botsSala = new Dictionary<int, Aspecto>();
        private readonly Dictionary<int, Dificultad> _dificultadBot = new Dictionary<int, Dificultad>();
        private readonly Dictionary<int, Bot> _cerebroBot = new Dictionary<int, Bot>();

        //Who the BOTs are called: a different draw for every table.
        private readonly int _semillaNombres = NombresBot.Semilla();

        /// <summary>A random look for a BOT.</summary>
        private static Aspecto PintaDeBot()
            => new(_sorteoBot.Next(Paleta.Personajes.Length), _sorteoBot.Next(Paleta.Cuchillos.Length),
                _sorteoBot.Next(-1, Paleta.Sombreros.Length));

        private static readonly Random _sorteoBot = new Random();

        public Simulacion Sim { get; } = new Simulacion();
        private int _mapa;
        private readonly ModoDeJuego _modoJuego;
        private int _cupo;
        private readonly int _cupoLleno;
        private readonly bool _dedicado;

        //the NAME of the account that created the room (blank: anonymous)
        private readonly string _dueño = "";

        //Only the first guest with that name gets the rank
        private bool _dueñoTomado = false;

        public SesionAnfitrion(Aspecto mio, string nombre,
            string codigoForzado = null, string urlLibreta = null, int mapa = 0,
            ModoDeJuego modoJuego = ModoDeJuego.Clasico, string nombreSala = null, bool salaPublica = true,
            bool conBots = true,
            int cupoElegido = 0, bool dedicado = false, int puerto = Ajustes.PuertoJuego, string dueño = "")
        {
            _mio = mio;
            _mapa = mapa;
            _modoJuego = modoJuego;
            _dedicado = dedicado;
            _dueño = dueño;
            int cupoModo = ModosDeJuego.Cupo(modoJuego);
            //how many the host sets at home: an even number between 2 and what the mode allows
            int cupoElegir = cupoElegido >= 2
                ? Math.Min(cupoModo, cupoElegido - cupoElegido % 2)
                : cupoModo;
            _cupoLleno = cupoElegir; //lo que pidió juntar
            _cupo = cupoElegir;
            Nombres = new string[cupoElegir];
            Nombres[0] = Aspectos.LimpiarNombre(nombre, "Jugador");
            for (int i = 1; i < cupoElegir; i++)
                Nombres[i] = NombresBot.Elegir(i, _semillaNombres);
            //_cupo arranca igual a _cupoLleno: al hospedar hay que tener los bots de ahí mismo
            _bots = new Bot[Math.Max(0, cupoElegir - 1)];
            for (int b = 0; b < _bots.Length; b++)
                _bots[b] = new Bot(b + 1, 0);
            //the host's own name, as it typed it
            _nombreRed = Aspectos.LimpiarNombre(nombre, "");
            _transporte = new TransporteUdp(puerto);
            _directorio = new DirectorioLan(true);
            RearmarPartida();

            Codigo = CodigoSala.EsValido(codigoForzado) ? codigoForzado : CodigoSala.Generar();
            _directorio.Publicar(Codigo, _transporte.PuertoLocal);

            _encuentro = new Encuentro(new Libreta(urlLibreta ?? Ajustes.LibretaDeHoy), true)
            {
                SalaNombre = string.IsNullOrWhiteSpace(nombreSala) ? Idioma.SalaDe(Nombres[0]) : nombreSala.Trim(),
                SalaModo = (byte)modoJuego,
                SalaPublica = salaPublica,
                SalaCupo = cupoElegir,
                SalaDedicada = dedicado,
            };

            //a room that already has its own valid code is joinable at once
            if (CodigoSala.EsValido(codigoForzado) && !dedicado)
            {
                Preparando = false;
                Mensaje = "Esperando a tu rival";
                return;
            }

            Mensaje = "Preparando la sala...";
            if (!dedicado)
                _router.AbrirPuerto(_transporte.PuertoLocal); //the dedicated one is reached directly (its address is in the room list)
            _encuentro.Comenzar(_transporte.Socket, Codigo);
        }

        /// <summary>A guest leaves for good: the room frees the seat.</summary>
        private void SoltarInvitado(Invitado g, string motivo = "")
        {
            _invitados.Remove(g);
            if (g.Asiento < Nombres.Length) Nombres[g.Asiento] = NombresBot.Elegir(g.Asiento, _semillaNombres);

            //A rematch with somebody gone can never happen: those still there get an answer now, and stop waiting for it.
            if (_dedicado && Estado == EstadoSesion.Jugando && Sim.Fase == FasePartida.Terminada && !_revanchaImposible &&
                _invitados.Count > 0)
            {
                _revanchaImposible = true;
                Console.WriteLine(
                    $"[srv] revancha imposible: se fue '{g.Nombre}' con la partida terminada; aviso a {_invitados.Count}");
                foreach (Invitado o in _invitados)
                {
                    o.QuiereRevancha = false;
                    for (int k = 0; k < 3; k++) MandarSinRevancha(o.EndPoint);
                }
            }

            Console.WriteLine(
                $"[srv] SE FUE '{g.Nombre}' (asiento {g.Asiento}) motivo={motivo} sinNoticias={g.SinNoticias:0.0}s (quedan {_invitados.Count})");
            TerminarSiQuedoSinRival(g.Asiento);
            if (_ofertaCambio is { } oc && (oc.Solicitante == g || oc.Ocupante == g))
            {
                if (oc.Solicitante != g)
                    MandarResultadoCambio(oc.Solicitante,
                        false); //the other one still sees the question open
                _ofertaCambio = null;
            }

            if (Estado is EstadoSesion.EnSala or EstadoSesion.Esperando) MandarLobby();
        }

        //Compacts seats so each team occupies the lower part of its slots: team 0 takes even seats, team 1
        //takes odd seats.
        private void CompactarPorEquipos()
        {
            for (int eq = 0; eq < 2; eq++)
            {
                //par = asientos pares (equipo 0), impar = impares (equipo 1).
                List<Invitado> invitados = _invitados.Where(g => g.Asiento % 2 == eq).OrderBy(g => g.Asiento).ToList();
                for (int i = 0; i < invitados.Count; i++)
                {
                    int deseado = i * 2 + eq; //misma "columna" en el equipo propio
                    if (invitados[i].Asiento != deseado)
                    {
                        invitados[i].Asiento = deseado;
                        invitados[i].UltimoTick = -1;
                        MandarBienvenidoA(invitados[i]);
                    }
                }
            }

            //nombres en orden de asiento
            List<Invitado> ordenados = _invitados.OrderBy(g => g.Asiento).ToList();
            for (int a = 0; a < Nombres.Length; a++)
                Nombres[a] = a < ordenados.Count ? ordenados[a].Nombre : NombresBot.Elegir(a, _semillaNombres);
        }

        /// <summary>Humanos sentados de cada lado (par / impar).</summary>
        private (int par, int impar) PorLado()
        {
            int par = 0, impar = 0;
            foreach (Invitado g in _invitados)
            {
                if (g.Asiento % 2 == 0) par++;
                else impar++;
            }

            return (par, impar);
        }

        /// <summary>Packs guests into the lowest seats, in seat order.</summary>
        private void CompactarAsientos()
        {
            List<Invitado> invitados = _invitados.OrderBy(g => g.Asiento).ToList();
            for (int k = 0; k < invitados.Count; k++)
                if (invitados[k].Asiento != k)
                {
                    invitados[k].Asiento = k;
                    invitados[k].UltimoTick = -1;
                    MandarBienvenidoA(invitados[k]);
                }

            for (int i = 0; i < Nombres.Length; i++)
                Nombres[i] = i < invitados.Count ? invitados[i].Nombre : "BOT";
        }

        private void AtenderPedidoAsiento(Invitado quien, int deseado)
        {
            if (deseado < 0 || deseado >= _cupoLleno) return;
            if (deseado == quien.Asiento) return;
            if (!_dedicado && deseado == 0) return; //0 es del anfitrión
            if (_botsSala.ContainsKey(deseado)) return; //el asiento de un BOT no se pide
            if (quien.DesdeCambio < EnfriamientoCambio) return; //acaba de moverse/intercambiar: que se asiente un rato
            Invitado otro = EnAsiento(deseado);

            //Libre: se mueve derecho.
            if (otro == null)
            {
                Console.WriteLine($"[srv] '{quien.Nombre}' se muda {quien.Asiento} -> {deseado}");
                if (quien.Asiento < Nombres.Length)
                    Nombres[quien.Asiento] = "BOT";
                quien.Asiento = deseado;
                quien.UltimoTick = -1;
                quien.Listo = false;
                quien.DesdeCambio = 0;
                Nombres[deseado] = quien.Nombre;
                RearmarPartida();
                MandarBienvenidoA(quien); //te avisa de tu asiento nuevo
                MandarLobby();
                return;
            }

            //Ocupado: en vez de pisarlo, se abre un intercambio.
            if (_ofertaCambio != null)
            {
                //ya hay uno abierto: si es la misma pareja vigente, espera respuesta; si no, se descarta este.
                if (_ofertaCambio.Solicitante != quien || _ofertaCambio.Ocupante != otro)
                    MandarResultadoCambio(quien, false);
                return;
            }

            _ofertaCambio = new OfertaCambio { Solicitante = quien, Ocupante = otro, Expira = 10f, Reenvio = 0 };
            MandarOfertaCambio();
            Console.WriteLine($"[srv] '{quien.Nombre}' pide el asiento de '{otro.Nombre}' (oferta abierta)");
        }

        /// <summary>Sends the offer to the occupant.</summary>
        private void MandarOfertaCambio()
        {
            OfertaCambio ov = _ofertaCambio;
            if (ov == null) return;
            Span<byte> tmp = stackalloc byte[1024]; //el nombre puede llevar muchos emoji
            var w = new Escritor(tmp);
            w.Byte((byte)Paquete.CambioAsiento);
            w.Byte(1);
            w.Byte((byte)ov.Solicitante.Asiento);
            w.Byte((byte)ov.Solicitante.Aspecto.Color);
            w.Byte((byte)ov.Solicitante.Aspecto.Skin);
            w.Byte((byte)(ov.Solicitante.Aspecto.Sombrero + 1));
            w.Nombre(ov.Solicitante.Nombre);
            _transporte.EnviarA(tmp.Slice(0, w.Largo), ov.Ocupante.EndPoint);
        }

        /// <summary>Result (1 or 0) to the one who asked for it. Nobody else hears about it.</summary>
        private void MandarResultadoCambio(Invitado a, bool acepto)
        {
            Span<byte> tmp = stackalloc byte[3];
            tmp[0] = (byte)Paquete.CambioAsiento;
            tmp[1] = 3;
            tmp[2] = (byte)(acepto ? 1 : 0);
            _transporte.EnviarA(tmp, a.EndPoint);
        }

        private void ResponderIntercambio(Invitado quienResponde, bool acepto)
        {
            OfertaCambio ov = _ofertaCambio;
            if (ov == null || ov.Ocupante != quienResponde) return; //llegó tarde o lo contestó otro
            _ofertaCambio = null;

            if (!acepto)
            {
                MandarResultadoCambio(ov.Solicitante, false);
                return;
            }

            //los dos se quedan con el asiento del otro
            (ov.Solicitante.Asiento, ov.Ocupante.Asiento) = (ov.Ocupante.Asiento, ov.Solicitante.Asiento);
            ov.Solicitante.UltimoTick = -1;
            ov.Ocupante.UltimoTick = -1;
            ov.Solicitante.Listo = false;
            ov.Ocupante.Listo = false;
            ov.Solicitante.DesdeCambio = 0;
            ov.Ocupante.DesdeCambio = 0;
            Nombres[ov.Solicitante.Asiento] = ov.Solicitante.Nombre;
            Nombres[ov.Ocupante.Asiento] = ov.Ocupante.Nombre;
            Console.WriteLine($"[srv] SWAP '{ov.Solicitante.Nombre}' <-> '{ov.Ocupante.Nombre}'");
            RearmarPartida();

            //cada uno se entera de SU asiento nuevo, después el resultado a quien pidió, y el lobby general.
            MandarBienvenidoA(ov.Solicitante);
            MandarBienvenidoA(ov.Ocupante);
            MandarResultadoCambio(ov.Solicitante, true);
            MandarLobby();
        }

        private void Preparar(float dt)
        {
            _preparando += dt;
            if (_encuentro.Estado == EstadoEncuentro.Buscando && _preparando < EsperaRouter)
            {
                Mensaje = _encuentro.Detalle;
                return;
            }

            Preparando = false;
            Mensaje = "Esperando a tu rival";
            Console.WriteLine($"[stab] sala {Codigo} lista | internet: {_encuentro.Estado} ({_encuentro.Detalle})");
        }

        private void Apreton(float dt)
        {
            if (Estado != EstadoSesion.EnSala) return;
            System.Net.IPEndPoint pareja = _encuentro.Pareja;
            if (pareja == null) return;
            Mensaje = "Tu rival llego, abriendo el camino...";

            _proximoApreton -= dt;
            if (_proximoApreton > 0) return;
            _proximoApreton = 0.25f;

            //solo cortesía: abre nuestro router hacia ellos si hay uno; nunca entra en JOIN/WELCOME
            Span<byte> apr = stackalloc byte[1];
            apr[0] = (byte)Paquete.Latido;
            _transporte.EnviarA(apr, pareja);
        }

        private void RecibirTodo()
        {
            while (true)
            {
                int bytes = _transporte.Recibir(_buffer, out System.Net.IPEndPoint remitente);
                if (bytes < 1) break;

                try
                {
                    switch ((Paquete)_buffer[0])
                    {
                        case Paquete.Hola:
                            Invitado aqui = DesdeRemitente(remitente);
                            if (aqui != null)
                            {
                                aqui.SinNoticias = 0;
                                MandarBienvenidoA(aqui);
                                break;
                            } //reenvío: responder sin duplicar

                            if (Estado is EstadoSesion.EnSala or EstadoSesion.Esperando)
                                AceptarInvitado(_buffer.AsSpan(0, bytes), remitente);
                            break;

                        case Paquete.Entrada:
                            if (Estado != EstadoSesion.Jugando || bytes < 11) break;
                            Invitado g = DesdeRemitente(remitente);
                            if (g == null) break;
                            g.SinNoticias = 0;
                            Encolar(g, Protocolo.LeerEntrada(_buffer.AsSpan(0, bytes)));
                            break;

                        case Paquete.Ping:
                            Invitado p = DesdeRemitente(remitente);
                            if (p != null) p.SinNoticias = 0;
                            if (bytes >= 5 && remitente != null)
                                MandarMarcaA(_transporte, Paquete.Pong, LeerMarca(_buffer.AsSpan(0, bytes)), remitente);
                            break;

                        case Paquete.Pong:
                            if (bytes >= 5) _latencia.Anotar(LeerMarca(_buffer.AsSpan(0, bytes)));
                            break;

                        case Paquete.SiguienteRonda:
                            if (Estado != EstadoSesion.Jugando || Sim.Fase != FasePartida.EntreRondas) break;
                            Invitado h = DesdeRemitente(remitente);
                            if (h == null) break;
                            h.SinNoticias = 0;
                            int rondaDelAviso = bytes >= 2 ? _buffer[1] : Sim.Ronda;
                            if (rondaDelAviso != Sim.Ronda)
                            {
                                //from a round that is over already: a late message does not count as a vote for this one.
                                if (!h.AvisoViejo)
                                    Console.WriteLine(
                                        $"[srv] LISTO viejo de '{h.Nombre}' (decia ronda {rondaDelAviso}, vamos por la {Sim.Ronda}): descartado");
                                h.AvisoViejo = true;
                                break;
                            }

                            if (!h.ListoSiguiente)
                                Console.WriteLine($"[srv] LISTO '{h.Nombre}' ronda {Sim.Ronda} fase={Sim.Fase}");
                            h.AvisoViejo = false;
                            h.ListoSiguiente = true;
                            _invitadoListo = true;
                            break;

                        case Paquete.QuieroLobby:
                            //volver a la sala en vez de jugar otra vez.
                            if (Estado != EstadoSesion.Jugando) break;
                            Invitado lob = DesdeRemitente(remitente);
                            if (lob == null) break;
                            lob.SinNoticias = 0;
                            if (!lob.QuiereLobby)
                                Console.WriteLine(
                                    $"[srv] A LA SALA la pide '{lob.Nombre}' (fase={Sim.Fase})");
                            lob.QuiereLobby = true; //decide el latido, en el hilo del bucle
                            break;

                        case Paquete.QuieroRevancha:
                            //partida entera con los mismos de la sala
                            if (Estado != EstadoSesion.Jugando) break;
                            Invitado rev = DesdeRemitente(remitente);
                            if (rev == null) break;
                            rev.SinNoticias = 0;
                            //si ya no hay con quien jugar, se entera apenas lo pide
                            if (_revanchaImposible)
                            {
                                MandarSinRevancha(rev.EndPoint);
                                break;
                            }

                            if (!rev.QuiereRevancha)
                                Console.WriteLine($"[srv] REVANCHA la pide '{rev.Nombre}' (fase={Sim.Fase})");
                            rev.QuiereRevancha = true; //decide el latido, en el hilo del bucle
                            break;

                        case Paquete.Pausa:
                            if (Estado != EstadoSesion.Jugando) break;
                            Invitado pa = DesdeRemitente(remitente);
                            if (pa == null) break;
                            pa.SinNoticias = 0;
                            if (bytes >= 2) Pausar(_buffer[1] != 0);
                            break;

                        case Paquete.Listo:
                            if (Estado != EstadoSesion.EnSala) break;
                            Invitado gg = DesdeRemitente(remitente);
                            if (gg == null) break;
                            gg.SinNoticias = 0;
                            if (bytes >= 2)
                            {
                                gg.Listo = _buffer[1] != 0;
                                Console.WriteLine($"[srv] LISTO '{gg.Nombre}' = {gg.Listo}");
                            }

                            break;

                        case Paquete.Latido:
                            Invitado lat = DesdeRemitente(remitente);
                            if (lat != null) lat.SinNoticias = 0;
                            break;
                        case Paquete.Adios:
                            Invitado chau = DesdeRemitente(remitente); //si se va así, libera el asiento en el acto
                            if (chau != null) SoltarInvitado(chau, "adios");
                            break;
                        case Paquete.Aspecto:
                            if (Estado is not (EstadoSesion.EnSala or EstadoSesion.Esperando) || bytes < 4) break;
                            Invitado asp = DesdeRemitente(remitente);
                            if (asp == null) break;
                            asp.SinNoticias = 0;
                            int color = _buffer[1], skin = _buffer[2], sombrero = _buffer[3] - 1;
                            if (color < Paleta.Personajes.Length && skin < Paleta.Cuchillos.Length && sombrero >= -1)
                            {
                                asp.Aspecto = new Aspecto(color, skin, sombrero);
                                RearmarPartida();
                                MandarLobby();
                            }

                            break;

                        case Paquete.PedirAsiento:
                            if (Estado is not (EstadoSesion.EnSala or EstadoSesion.Esperando) || bytes < 2) break;
                            Invitado pide = DesdeRemitente(remitente);
                            if (pide == null) break;
                            pide.SinNoticias = 0;
                            AtenderPedidoAsiento(pide, _buffer[1]);
                            break;

                        case Paquete.CambioAsiento:
                            //2=answer to a swap offer.
                            if (Estado is not (EstadoSesion.EnSala or EstadoSesion.Esperando) || bytes < 3 || _buffer[1] != 2) break;
                            Invitado resp = DesdeRemitente(remitente);
                            if (resp == null) break;
                            resp.SinNoticias = 0;
                            ResponderIntercambio(resp, _buffer[2] != 0);
                            break;

                        case Paquete.Expulsar:
                            //Only the master does it, and only from the room.
                            if (Estado is not (EstadoSesion.EnSala or EstadoSesion.Esperando) || bytes < 2) break;
                            Invitado echa = DesdeRemitente(remitente);
                            if (echa == null || echa != MasterDedicado) break;
                            echa.SinNoticias = 0;
                            ExpulsarAsiento(_buffer[1]);
                            break;

                        case Paquete.DarMaster:
                            //The master hands the rank to another seat.
                            if (Estado is not (EstadoSesion.EnSala or EstadoSesion.Esperando) || bytes < 2) break;
                            Invitado manda = DesdeRemitente(remitente);
                            if (manda == null || manda != MasterDedicado) break;
                            manda.SinNoticias = 0;
                            DarElMaster(_buffer[1]);
                            break;

                        case Paquete.Arena:
                            if (Estado is not (EstadoSesion.EnSala or EstadoSesion.Esperando) || bytes < 2) break;
                            Invitado pa2 = DesdeRemitente(remitente);
                            if (pa2 == null || pa2 != MasterDedicado) break;
                            pa2.SinNoticias = 0;
                            CambiarArena(_buffer[1]);
                            break;

                        case Paquete.Bot:
                            //toggle or repaint (old 2 bytes), or difficulty (byte 3 = dificultad).
                            if (Estado is not (EstadoSesion.EnSala or EstadoSesion.Esperando) || bytes < 3) break;
                            Invitado pideBot = DesdeRemitente(remitente);
                            if (pideBot == null || pideBot != MasterDedicado)
                                break;
                            pideBot.SinNoticias = 0;
                            Dificultad dif = bytes >= 4 ? Dificultades.DeByte(_buffer[3]) : Dificultad.Normal;
                            if (_buffer[2] == 2) CambiarDificultadBot(_buffer[1], dif);
                            else AlternarBot(_buffer[1], _buffer[2] == 1, dif);
                            break;

                        case Paquete.AlternarPublica:
                            if (Estado is not (EstadoSesion.EnSala or EstadoSesion.Esperando)) break;
                            Invitado pu = DesdeRemitente(remitente);
                            if (pu == null || pu != MasterDedicado)
                                break;
                            pu.SinNoticias = 0;
                            AlternarPublica();
                            break;

                        case Paquete.ColorEquipo:
                            //El master pinta los dos bandos; el capitán de cada bando, el suyo.
                            if (Estado is not (EstadoSesion.EnSala or EstadoSesion.Esperando) || bytes < 3) break;
                            Invitado pideColor = DesdeRemitente(remitente);
                            if (pideColor == null) break;
                            pideColor.SinNoticias = 0;
                            int eqP = _buffer[1];
                            if (eqP > 1) break;
                            if (pideColor == MasterDedicado
                                || pideColor == Capitan(eqP))
                                PonerColorEquipo(eqP, _buffer[2]);
                            break;
                    }
                }
                catch (Exception)
                {
                    //un remitente extraño no tumba el juego
                }
            }
        }

        private void AceptarInvitado(ReadOnlySpan<byte> datos, IPEndPoint remitente)
        {
            if (remitente == null || Codigo == null) return;
            var r = new Lector(datos);
            r.Byte(); //the JOIN header
            if (!r.HayEspacio(18)) return;
            var deElla = new Aspecto(r.Byte(), r.Byte(), r.Byte() - 1);
            if (r.Codigo() != Codigo) return; //a message from another room that moved our way
            string nombre = Aspectos.LimpiarNombre(r.Nombre(), "Rival");
            string idCuenta = r.HayEspacio(Ajustes.LargoIdCuenta) ? r.IdCuenta() : "";

            //Its own seat if it still has it, otherwise the first that is neither taken nor kept for someone else.
            //A rival that walked out and comes back finds its seat waiting for it (typed name: the join key).
            Reserva miAsiento =
                _reservas.FirstOrDefault(r => r.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase));
            int libre = -1; //the one actually given
            int orden = _llegadas++; //join order (a returning rival keeps its original one)
            if (miAsiento != null && !_invitados.Any(g => g.Asiento == miAsiento.Asiento))
            {
                libre = miAsiento.Asiento;
                orden = miAsiento.Llegada;
                _reservas.Remove(miAsiento);
                Console.WriteLine($"[srv] VOLVIO '{nombre}' a su asiento {libre}");
            }
            else
            {
                //Seat 0 belongs to the host, except on a dedicated server, where a human is the master.
                for (int s = _dedicado ? 0 : 1; s < _cupoLleno; s++)
                    if (!_invitados.Any(g => g.Asiento == s) && !_botsSala.ContainsKey(s) && !Guardado(s, nombre))
                    {
                        libre = s;
                        break;
                    }
            }

            if (libre < 0)
            {
                return;
            }

            var g = new Invitado(remitente, libre) { Aspecto = deElla, Nombre = nombre, IdCuenta = idCuenta, Llegada = orden };
            //the first one with the owner's name stands for the room's owner
            if (!_dueñoTomado && _dueño.Length > 0 && nombre.Equals(_dueño, StringComparison.OrdinalIgnoreCase))
            {
                _dueñoTomado = true;
                g.Llegada = _invitados.Count > 0
                    ? _invitados.Min(o => o.Llegada) - 1
                    : g.Llegada; //delante de todos: manda hasta que lo entregue
            }

            _invitados.Add(g);
            Nombres[libre] = nombre;
            Console.WriteLine($"[srv] ENTRO '{nombre}' -> asiento {libre} desde {remitente} (total humanos: {_invitados.Count})");
            Estado = EstadoSesion.EnSala;
            Mensaje = "";
            RearmarPartida();
            MandarBienvenidoA(g);
        }

        public void Arrancar()
        {
            if (Estado != EstadoSesion.EnSala && Estado != EstadoSesion.Esperando) return;

            if (_dedicado)
            {
                if (!PuedeArrancarConEstos()) return;
                if (_botsSala.Count == 0) //con bots los puestos tienen dueño y no se compactan
                {
                    //por equipos, una sala llena arranca como está; con menos humanos que puestos se juntan por bando
                    if (ModosDeJuego.PorEquipos(_modoJuego))
                    {
                        if (_invitados.Count < _cupoLleno) CompactarPorEquipos();
                    }
                    else CompactarAsientos();
                }

                _ofertaCambio = null;
                _cupo = _botsSala.Count > 0
                    ? _cupoLleno
                    : Math.Max(2, _invitados.Count);
                _cerebroBot.Clear();
                foreach (int asiento in
                         _botsSala.Keys)
                    _cerebroBot[asiento] = new Bot(asiento, 0) { Dificultad = DificultadDeBot(asiento) };
            }
            else
            {
                _cupo = _cupoLleno;
                _bots = new Bot[Math.Max(0, _cupo - 1)];
                for (int i = 0; i < _bots.Length; i++) _bots[i] = new Bot(i + 1, 0);
            }

            MandarLobby(); //los asientos compactados: que cada uno sepa quién quedó dónde
            MandarArrancar();
            RearmarPartida(); //recién ahora la simulación usa el aspecto FINAL (después de Bienvenido y compactado de asientos)
            _reloj.Reiniciar();
            Estado = EstadoSesion.Jugando;
        }

        /// <summary>Pushes the current roster to the room listing.</summary>
        public void RepublicarLibreta()
        {
            _encuentro.SalaJugadores = (_dedicado ? 0 : 1) + _invitados.Count;
            _encuentro.Republicar();
        }

        /// <summary>The master turns someone away: the message goes out before the seat is freed.</summary>
        public void ExpulsarAsiento(int asiento)
        {
            _reservas.RemoveAll(r => r.Asiento == asiento); //que no vuelva por una reserva de su nombre
            Invitado a = EnAsiento(asiento);
            if (a == null) return; //un BOT o nadie
            if (_dedicado && a == MasterDedicado) return; //el master no se echa a sí mismo
            Span<byte> adios = stackalloc byte[1];
            adios[0] = (byte)Paquete.Expulsado;
            _transporte.EnviarA(adios, a.EndPoint);
            SoltarInvitado(a, "expulsado");
        }

        /// <summary>The master hands the room over: that seat is the one the rank looks at from now on.</summary>
        public void DarElMaster(int asiento)
        {
            if (!_dedicado) return; //en local el master es fijo
            Invitado a = EnAsiento(asiento);
            if (a == null) return; //un puesto vacío o un BOT: no se le puede mandar
            if (a == MasterDedicado) return;
            a.Llegada = _invitados.Min(o => o.Llegada) - 1;
            Console.WriteLine($"[srv] MASTER entregado a '{a.Nombre}' (asiento {asiento})");
            MandarLobby();
        }

        /// <summary>El master pone un BOT en un asiento, lo repinta o lo saca. Se queda en la sala hasta que lo saquen.</summary>
        public void AlternarBot(int asiento, bool repintar, Dificultad dificultad = Dificultad.Normal)
        {
            if (!_dedicado) return;
            if (SalaPublica) return; //una sala pública no lleva BOTs
            if (asiento < 0 || asiento >= _cupoLleno) return;
            if (EnAsiento(asiento) != null) return; //un BOT no le tapa el asiento a un humano
            if (_botsSala.ContainsKey(asiento))
            {
                if (repintar)
                {
                    _botsSala[asiento] = PintaDeBot();
                    Console.WriteLine($"[srv] BOT {asiento} repintado");
                }
                else
                {
                    _botsSala.Remove(asiento);
                    _dificultadBot.Remove(asiento);
                    Console.WriteLine($"[srv] BOT {asiento} fuera");
                }
            }
            else if (!repintar)
            {
                _botsSala[asiento] = PintaDeBot();
                _dificultadBot[asiento] = dificultad;
                Console.WriteLine(
                    $"[srv] BOT nuevo en el asiento {asiento} ({Dificultades.Nombre(dificultad)})");
            }

            RearmarPartida();
            MandarLobby();
        }

        /// <summary>Dificultad de un BOT ya sentado. A uno humano no, y a uno que no está ahí, tampoco.</summary>
        public void CambiarDificultadBot(int asiento, Dificultad dificultad)
        {
            if (!_dedicado || !_botsSala.ContainsKey(asiento)) return;
            if (DificultadDeBot(asiento) == dificultad) return; //nada que anunciar
            _dificultadBot[asiento] = dificultad;
            Console.WriteLine($"[srv] BOT {asiento} ahora es {Dificultades.Nombre(dificultad)}");
            RearmarPartida();
            MandarLobby();
        }

        /// <summary>El master cambia la arena desde la sala.</summary>
        public void CambiarArena(int mapa)
        {
            if (!Stab.Mapa.Existe(mapa) || mapa == _mapa) return;
            //una arena de otro modo no se toma
            if ((_modoJuego == ModoDeJuego.Futbol) != Stab.Mapa.EsCancha(mapa)) return;
            _mapa = mapa;
            Sim.CambiarMapa(mapa); //en la sala generalmente ni hay partida aún
            Console.WriteLine($"[srv] arena cambiada a {mapa}");
            RepublicarLibreta(); //el anuncio en el buscador no se queda con la vieja
            MandarLobby();
        }

        public int Arena => _mapa;
        public bool SalaPublica => _encuentro.SalaPublica;

        public void AlternarPublica()
        {
            _encuentro.SalaPublica = !_encuentro.SalaPublica;
            if (_encuentro.SalaPublica && _botsSala.Count > 0)
            {
                //una sala pública no lleva BOTs: se retiran
                Console.WriteLine($"[srv] sala publica otra vez: se retiran {_botsSala.Count} bots");
                _botsSala.Clear();
                RearmarPartida();
            }

            RepublicarLibreta();
            MandarLobby();
        }

        //Colores de cada bando; los dos bandos no pueden tener el mismo.
        public void PonerColorEquipo(int eq, int color)
        {
            if (eq is < 0 or > 1 || color < 0 || color >= Paleta.Personajes.Length || color == _coloresEq[1 - eq])
                return;
            _coloresEq[eq] = color;
            Sim.PonerColoresEquipo(_coloresEq[0], _coloresEq[1]);
            MandarLobby();
        }

        public int ColorEquipo(int eq) => _coloresEq[Math.Clamp(eq, 0, 1)];
        public void AlternarBotAsiento(int i)
        {
        }

        public bool AsientoEsBot(int i) =>
            i >= 1 && i < _cupoLleno && !AsientoOcupado(i);

        private void MandarArrancar()
        {
            Span<byte> datos = stackalloc byte[1];
            datos[0] = (byte)Paquete.Arrancar;
            Difundir(datos);
        }

        private static void Encolar(Invitado g,
            (int tick, EntradaJugador entrada, byte lanzar, byte esquivar, byte bloquear) llego)
        {
            if (llego.tick <= g.UltimoTick) return; //dup or out of order
            g.UltimoTick = llego.tick;

            //A press never gets lost: each change of the counter becomes a pending press.
            if (Protocolo.ApretonNuevo(llego.lanzar, g.ApretonLanzar)) g.LanzarPendiente = true;
            if (Protocolo.ApretonNuevo(llego.esquivar, g.ApretonEsquivar)) g.EsquivarPendiente = true;
            if (Protocolo.ApretonNuevo(llego.bloquear, g.ApretonBloquear)) g.BloquearPendiente = true;
            g.ApretonLanzar = llego.lanzar;
            g.ApretonEsquivar = llego.esquivar;
            g.ApretonBloquear = llego.bloquear;

            EntradaJugador entrada = llego.entrada;
            entrada.Lanzar = entrada.Esquivar =
                entrada.Bloquear = false; //movement only, buttons in own queues

            if (g.Entradas.Count >= Ajustes.ColaDeEntradas) g.Entradas.Dequeue(); //cap to stay current under packet loss
            g.Entradas.Enqueue(entrada);
        }

        private void MandarSinRevancha(System.Net.IPEndPoint a)
        {
            Span<byte> datos = stackalloc byte[2];
            datos[0] = (byte)Paquete.SinRevancha;
            datos[1] = (byte)Sim.Modo;
            _transporte.EnviarA(datos, a);
        }

        private void Difundir(ReadOnlySpan<byte> datos)
        {
            foreach (Invitado g in _invitados) _transporte.EnviarA(datos, g.EndPoint);
        }

        private void MandarLobby()
        {
            Span<byte> datos = stackalloc byte[1024];
            var w = new Escritor(datos);
            w.Byte((byte)Paquete.Lobby);
            w.Byte((byte)_cupoLleno); //capacity of the game being set up
            int n = (_dedicado ? 0 : 1) + _invitados.Count + _botsSala.Count; //los BOTs de la sala cuentan para los puestos
            w.Byte((byte)n);
            if (!_dedicado)
            {
                //the host's own row, with the identity it signed in with
                w.Byte(0);
                w.Byte(1);
                w.Byte((byte)_mio.Color);
                w.Byte((byte)_mio.Skin);
                w.Byte((byte)(_mio.Sombrero + 1));
                w.Byte(0);
                w.Nombre(Nombres[0]);
                w.IdCuenta(CuentaLocal.Id);
            }

            foreach (Invitado g in _invitados)
            {
                w.Byte((byte)g.Asiento);
                w.Byte((byte)(g.Listo ? 1 : 0));
                w.Byte((byte)g.Aspecto.Color);
                w.Byte((byte)g.Aspecto.Skin);
                w.Byte((byte)(g.Aspecto.Sombrero + 1));
                w.Byte(0);
                w.Nombre(g.Nombre);
                w.IdCuenta(g.IdCuenta);
            }

            //cada BOT de la sala con su dificultad
            foreach ((int i, Aspecto a) in _botsSala)
            {
                w.Byte((byte)i);
                w.Byte(2);
                w.Byte((byte)a.Color);
                w.Byte((byte)a.Skin);
                w.Byte((byte)(a.Sombrero + 1));
                w.Byte((byte)DificultadDeBot(i));
                w.Nombre("BOT");
                w.IdCuenta("");
            }

            w.Byte((byte)(AsientoMaster + 1)); //the master's seat (+1: 0 is without a master)
            w.Bandera(_encuentro.SalaPublica);
            w.Byte((byte)_coloresEq[0]); //los colores de cada bando
            w.Byte((byte)_coloresEq[1]);
            w.Byte((byte)(AsientoCapitan(0) +
                          1)); //who is in command of each team
            w.Byte((byte)(AsientoCapitan(1) + 1));
            w.Byte((byte)_mapa); //and which arena
            Difundir(datos.Slice(0, w.Largo));
        }

        public void Pausar(bool pausa)
        {
            EnPausa = pausa;
            _reloj.Reiniciar(); //no puede llegar cobrando el tiempo de la pausa

            //Guest inputs queued up during the pause will no longer be used.
            foreach (Invitado g in _invitados)
            {
                g.Entradas.Clear();
                g.LanzarPendiente = g.EsquivarPendiente = g.BloquearPendiente = false;
            }

            AvisarPausa();
        }

        private void AvisarPausa()
        {
            _proximoAviso = 0.25f;
            Span<byte> datos = stackalloc byte[4];
            datos[0] = (byte)Paquete.Pausa;
            datos[1] = (byte)(EnPausa ? 1 : 0);
            datos[2] = (byte)(AsientoEsperado >= 0 ? AsientoEsperado : 255); //255: nadie a quien esperar
            datos[3] = (byte)Math.Clamp(SegundosParaVolver, 0, 255);
            Difundir(datos);
        }

        private void MandarMarca(Paquete tipo, int marca)
        {
            Span<byte> datos = stackalloc byte[5];
            var w = new Escritor(datos);
            w.Byte((byte)tipo);
            w.Entero(marca);
            Difundir(datos.Slice(0, w.Largo));
        }

        internal static void MandarMarcaA(TransporteUdp transporte, Paquete tipo, int marca, System.Net.IPEndPoint destino)
        {
            Span<byte> datos = stackalloc byte[5];
            var w = new Escritor(datos);
            w.Byte((byte)tipo);
            w.Entero(marca);
            transporte.EnviarA(datos.Slice(0, w.Largo), destino);
        }

        internal static int LeerMarca(ReadOnlySpan<byte> datos)
        {
            var r = new Lector(datos);
            r.Byte();
            return r.Entero();
        }

        private void MandarBienvenidoA(Invitado invitado)
        {
            Span<byte> datos = stackalloc byte[1024];
            var w = new Escritor(datos);
            w.Byte((byte)Paquete.Bienvenido);
            w.Byte((byte)invitado
                .Asiento); //where they sit NOW
            w.Byte((byte)_mio.Color);
            w.Byte((byte)_mio.Skin);
            w.Byte((byte)(_mio.Sombrero + 1));
            w.Nombre(_nombreRed); //the host's name (blank if unknown)
            w.Byte((byte)_modoJuego); //the mode and the arena must be the same at both
            w.Byte((byte)_mapa);
            w.Byte((byte)_cupoLleno); //how many the room was set for
            _transporte.EnviarA(datos.Slice(0, w.Largo), invitado.EndPoint);
        }

        /// <summary>The match rebuilt for the current seats. 0 is the host (or the guest/BOT there on a dedicated server).</summary>
        private void RearmarPartida()
        {
            int cupoEste = _cupo;
            var aspectos = new Aspecto[cupoEste];
            aspectos[0] = !_dedicado ? _mio
                : EnAsiento(0) is { } maestro ? maestro.Aspecto
                : _botsSala.TryGetValue(0, out Aspecto botMaster) ? botMaster
                  : _mio;
            for (int i = 1; i < cupoEste; i++)
            {
                Invitado h = EnAsiento(i);
                if (h != null) aspectos[i] = h.Aspecto;
                else aspectos[i] = _botsSala.TryGetValue(i, out Aspecto bot)
                    ? bot
                    : new Aspecto((_mio.Color + i * 3) % Paleta.Personajes.Length,
                        (_mio.Skin + i) % Paleta.Cuchillos.Length, -1);
            }

            //Lives by seat: the room's BOTs get theirs from their difficulty.
            var vidas = new int[cupoEste];
            foreach (int i in _botsSala.Keys)
                if (i < cupoEste) vidas[i] = Dificultades.Vidas(DificultadDeBot(i), _modoJuego);
            Sim.Reiniciar(aspectos, _mapa, _modoJuego, null, _coloresEq, vidas);
        }

        private void MandarEstado()
        {
            Span<byte> datos = stackalloc byte[1024];
            int largo = Protocolo.EscribirEstado(datos, Sim);
            Difundir(datos.Slice(0, largo));
        }

        private void Cortar(string motivo)
        {
            Estado = EstadoSesion.Cortada;
            Mensaje = motivo;
        }

        /// <summary>Segundos que le quedan a la persona que reconecta; 0 si nadie espera.</summary>
        public int SegundosParaVolver { get; private set; } = 0;

        private bool _pausaPorCaida = false; //se pausó el partido por una caída de red: se reanuda solo cuando vuelve

        private void DecidirLosAusentes(float dt)
        {
            AsientoEsperado = -1;
            SegundosParaVolver = 0;
            if (Estado != EstadoSesion.Jugando)
            {
                DespausarSiHaceFalta();
                return;
            }

            Invitado peor = null;
            for (int i = _invitados.Count - 1; i >= 0; i--)
            {
                Invitado g = _invitados[i];
                if (!g.Ausente) continue;
                if (g.SinNoticias < 1f)
                {
                    g.Ausente = false;
                    Console.WriteLine($"[srv] VOLVIO '{g.Nombre}'");
                    continue;
                }

                //Seat already eliminated: not in the match. Keep the seat for them, but never pause everyone for them.
                if (g.Asiento >= 0 && g.Asiento < Sim.Jugadores.Length && Sim.Jugadores[g.Asiento].Fuera)
                {
                    Console.WriteLine($"[srv] SE FUE '{g.Nombre}' (ya eliminado): la partida sigue sin esperarlo");
                    Reservar(g);
                    SoltarInvitado(g, "se fue eliminado");
                    continue;
                }

                if (g.SinNoticias < Ajustes.EsperaReconexion)
                {
                    if (peor == null) peor = g;
                    continue;
                }

                //no vuelve: se va de verdad
                Console.WriteLine($"[srv] NO VOLVIO '{g.Nombre}': partida abandonada");
                Reservar(g);
                SoltarInvitado(g, "no volvio");
            }

            if (peor != null)
            {
                AsientoEsperado = peor.Asiento;
                SegundosParaVolver = (int)MathF.Ceiling((Ajustes.EsperaReconexion - peor.SinNoticias));
                if (!EnPausa)
                {
                    _pausaPorCaida = true;
                    Pausar(true); //pausó el partido: avisa a los demás que está esperando a alguien
                }
            }
            else
            {
                DespausarSiHaceFalta();
            }
        }

        private void DespausarSiHaceFalta()
        {
            if (!EnPausa || !_pausaPorCaida) return;
            _pausaPorCaida = false;
            Pausar(false);
        }

        /// <summary>Humanos presentes y aún no eliminados, el host incluido en local.</summary>
        private int HumanosVivos()
        {
            int n = 0;
            foreach (Invitado inv in _invitados)
                if (!inv.Ausente && inv.Asiento >= 0 && inv.Asiento < Sim.Jugadores.Length && !Sim.Jugadores[inv.Asiento].Fuera)
                    n++;
            if (!_dedicado && Sim.Jugadores.Length > 0 && !Sim.Jugadores[0].Fuera) n++;
            return n;
        }

        /// <summary>Everyone present, the host included when not dedicated.</summary>
        private int HumanosDeVerdad()
        {
            int n = 0;
            foreach (Invitado inv in _invitados) if (!inv.Ausente) n++;
            if (!_dedicado) n++;
            return n;
        }

        private void TerminarSiQuedoSinRival(int asientoQueSeFue)
        {
            if (Estado != EstadoSesion.Jugando || Sim.Fase == FasePartida.Terminada) return;
            if (asientoQueSeFue >= 0 && asientoQueSeFue < Sim.Jugadores.Length &&
                Sim.Jugadores[asientoQueSeFue].Fuera) return;
            if (HumanosVivos() >= 2) return;

            //gana el primer humano que queda
            int ganador = PrimerAsientoPresente(null);
            if (ganador < 0) return;
            Console.WriteLine($"[srv] se quedo sin rival: gana el asiento {ganador} por abandono");
            if (EnPausa) Pausar(false); //the one who paused may be the one who left
            Sim.TerminarPorAbandono(ganador);
        }

        /// <summary>El asiento del primer humano presente y aún no eliminado distinto de <paramref name="menosEste"/>; 0 es el host.</summary>
        private int PrimerAsientoPresente(Invitado menosEste)
        {
            foreach (Invitado inv in _invitados)
                if (inv != menosEste && !inv.Ausente && inv.Asiento >= 0 && inv.Asiento < Sim.Jugadores.Length && !Sim.Jugadores[inv.Asiento].Fuera) return inv.Asiento;
            return _dedicado ? -1 : 0; //en local el host está siempre
        }

        private void DecidirLaRevancha()
        {
            if (Sim.Fase != FasePartida.Terminada)
            {
                foreach (Invitado g in _invitados)
                {
                    if (g.QuiereRevancha)
                        Console.WriteLine($"[srv] pedido de revancha de '{g.Nombre}' descartado (la partida sigue)");
                    g.QuiereRevancha = false;
                    g.QuiereLobby = false;
                }

                return;
            }

            if (!_dedicado || _invitados.Count == 0) return;

            //Tell the room how many agree to a rematch, whenever it changes and once a second.
            int votos = QuierenRevancha;
            _relojAvisoRevanchas += Ajustes.PasoFijo;
            if (votos != _avisoVotos || _invitados.Count != _avisoCuantos || _relojAvisoRevanchas >= 1f)
            {
                _avisoVotos = votos;
                _avisoCuantos = _invitados.Count;
                _relojAvisoRevanchas = 0f;
                Span<byte> m = stackalloc byte[3];
                m[0] = (byte)Paquete.Revanchas;
                m[1] = (byte)votos;
                m[2] = (byte)_invitados.Count;
                Difundir(m);
            }

            bool todosQuierenLobby = true;
            foreach (Invitado g in _invitados)
                if (!g.QuiereLobby)
                {
                    todosQuierenLobby = false;
                    break;
                }

            bool alguienQuiere = false;
            foreach (Invitado g in _invitados) if (g.QuiereLobby)
            {
                alguienQuiere = true;
                break;
            }

            if (_revanchaImposible)
            {
                if (alguienQuiere)
                {
                    Console.WriteLine($"[srv] sin revancha: a la sala de espera van los {_invitados.Count} que quedan");
                    VolverTodosALaSala();
                }

                return;
            }

            bool todosAmbos = true;
            foreach (Invitado g in _invitados) if (!g.QuiereRevancha && !g.QuiereLobby)
            {
                todosAmbos = false;
                break;
            }

            if (todosAmbos && alguienQuiere)
            {
                Console.WriteLine($"[srv] a la sala de espera: la pidieron {_invitados.Count} (alguno queria otra)");
                VolverTodosALaSala();
            }
            else if (todosQuierenLobby)
            {
                Console.WriteLine($"[srv] a la sala de espera: la pidieron los {_invitados.Count}");
                VolverTodosALaSala();
            }
            else
            {
                foreach (Invitado g in _invitados) if (!g.QuiereRevancha) return; //falta alguien
                //un humano solo no tiene contra quien jugar la revancha
                if (HumanosDeVerdad() < 2)
                {
                    foreach (Invitado g in _invitados) g.QuiereRevancha = false;
                    Console.WriteLine("[srv] revancha pedida sin rival: no hay contra quien jugar");
                    return;
                }

                Console.WriteLine($"[srv] otra partida: la pidieron los {_invitados.Count}");
                foreach (Invitado g in _invitados) g.QuiereRevancha = false;
                Revancha();
            }
        }

        /// <summary>Between rounds on a dedicated server: the next round starts when every guest is ready, or after a limit.</summary>
        private void DecidirLaRondaQueViene(float dt)
        {
            if (!_dedicado || Sim.Fase != FasePartida.EntreRondas)
            {
                _esperandoRonda = 0;
                return;
            }

            _esperandoRonda += dt;

            bool todosListos = _invitados.Count > 0; //a room with nobody in it does not deal rounds alone
            foreach (Invitado g in _invitados)
                if (!g.ListoSiguiente)
                {
                    todosListos = false;
                    break;
                }

            //not everyone always presses NEXT: past the limit the round comes along with whoever is there
            if (!todosListos && _esperandoRonda < EsperaMaximaRonda) return;

            Console.WriteLine(
                $"[srv] ronda {Sim.Ronda} -> siguiente ({(todosListos ? "listos los " + _invitados.Count : "por tiempo")})");
            Sim.SeguirRonda = true;
            _esperandoRonda = 0;
            foreach (Invitado g in _invitados) g.ListoSiguiente = false;
            _invitadoListo = false;
        }

        //How long to wait between rounds before moving on without someone who is not ready.
        private const float EsperaMaximaRonda = 45f;
        private float _esperandoRonda = 0;

        public void AvisarListo()
        {
        }

        public bool RemotoListo
        {
            get
            {
                foreach (Invitado g in _invitados) if (!g.ListoSiguiente) return false;
                return true;
            }
        }

        public void ReiniciarListos()
        {
            _invitadoListo = false;
            foreach (Invitado g in _invitados) g.ListoSiguiente = false;
        }

        /// <summary>Match again with whoever is here: same names and seats, new match and everyone back.</summary>
        public void Revancha()
        {
            RearmarPartida();
            _reloj.Reiniciar();
            _esperandoRonda = 0;
            _invitadoListo = false;
            foreach (Invitado g in _invitados) g.OlvidarLaPartida();
            MandarEstado();
        }

        public void Dispose()
        {
            Span<byte> adios = stackalloc byte[1];
            adios[0] = (byte)Paquete.Adios;
            Difundir(adios);

            _encuentro.Terminar();
            _transporte.Dispose();
            _directorio.Dispose();
            _router.Dispose();
        }
    }
}
