using System;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Threading.Tasks;
using Raylib_cs;
using static Raylib_cs.Raylib;
using Tex = Raylib_cs.Texture2D;

namespace Stab
{
    /// <summary>La vista que el jugador está mirando.</summary>
    public sealed class Juego : IDisposable
    {
        // Cada vista tiene la suya, y el juego manda de una a otra sin mezclarlas.
        private readonly PantallaMenu _menu = new();
        private readonly PantallaOnline _online = new();
        private readonly PantallaAjustes _ajustes = new();
        private readonly PantallaModosLocal _modosLocal = new();
        private readonly PantallaSeleccion _seleccion = new();
        private readonly PantallaSeleccionDuo _seleccionDuo = new();
        private readonly PantallaSala _sala = new();
        private PantallaPartida _partida = new();
        private readonly PantallaReconectar _reconectar = new();
        private readonly PantallaControles _controles = new();
        private readonly PantallaDiagnostico _diagnostico = new();
        private readonly PantallaMapa _mapa = new();
        private readonly PantallaLlave _llave = new();
        private readonly PantallaActualizar _actualizar = new();
        private readonly PantallaInstalar _instalar = new();
        private readonly PantallaSprites _sprites = new();
        private float _relojSala;
        public Vista Actual
        {
            get => _actual;
            private set
            {
                if (value == _actual) return;
                // The view changes inside the transition's cover callback, not immediately, so
                // _actual still holds the old value until the screen is covered. Setting the same
                // view again does nothing, and leaving a match silences every sound before the
                // switch.
                Transicion.Tapar(() =>
                {
                    if (_actual == Vista.Partida) Sonidos.CallarTodo();
                    _actual = value;
                });
            }
        }
        private Vista _actual;
        public string Nombre = "";
        public int Color, Skin, Sombrero;
        /// <summary>El segundo color y skin que eligió quien mira: para el modo Duo.</summary>
        public int Color2 = 1, Skin2 = 1;
        /// <summary>El mensaje que se deja ver fuera de una partida: si algo salió mal, te lo dice.</summary>
        public string Aviso = "";
        /// <summary>El segundo sombrero.</summary>
        public int Sombrero2;
        private int _mapaAnterior = -1;

        /// <summary>Cuántos jugan en este mismo aparato: 1 solo, 2 o 4 (Duo y Locales). El resto, bots.</summary>
        public int HumanosLocales = 1;
        /// <summary>Cuántos bots, en Modos locales: -1 azar (lo de siempre), 0 ninguno, o un número fijo.</summary>
        public int BotsLocal = -1;

        // Las opciones de la sala online.
        public string NombreSalaOnline = "";
        public bool SalaPublicaOnline = true;
        public bool ConBotsOnline = true;
        private string _trasLlaveOnline = "";
        /// <summary>La carpeta de los sprites.</summary>
        public string CarpetaSprites = "";
        /// <summary>La libreta de salas que usa el juego.</summary>
        public string UrlLibreta = Ajustes.LibretaDeHoy;
        /// <summary>El tiempo que lleva corriendo el juego.</summary>
        public float Tiempo;
        public bool Salir;
        /// <summary>Los controles con los que se juega cuando son varios en este mismo aparato.</summary>
        public IMando[] MandosDuo;
        /// <summary>Sin pasar por los menús.</summary>
        public bool Automatico;
        public bool GuardadoBloqueado;

        /// <summary>
        /// Si se da, entrar a una sala va directo ahí. Null = por la libreta.
        /// </summary>
        public IPEndPoint DestinoDirecto;
        public string CodigoForzado;
        /// <summary>Arranca en la partida, antes de la cuenta atrás.</summary>
        public bool PausaDeArranque;
        public Modo Modo { get; private set; }

        public Aspecto Aspecto1 => new Aspecto(Color, Skin, Sombrero);
        public Aspecto Aspecto2 => new Aspecto(Color2, Skin2, Sombrero2);
        public string NombreLimpio => Aspectos.LimpiarNombre(Nombre, "TU");

        /// <summary>El mapa apuntado en el selector: -1 (cualquiera) o el índice del mapa.</summary>
        public int MapaElegido;
        public ModoDeJuego ModoDeJuegoElegido;
        public float DuracionLocal;
        /// <summary>Para el fútbol por equipos: el equipo de cada uno, en el orden de unirse.</summary>
        public byte[] EquiposLocal;

        /// <summary>El color de cada equipo.</summary>
        public int[] ColoresEquipoLocal;

        /// <summary>La pinta de cada bot.</summary>
        public Aspecto[] PintasBotsLocal;
        /// <summary> la dificultad de cada bot, tal cual en la caja</summary>
        public Dificultad[] DificultadesBotsLocal;
        public Dificultad? PilotoLocal;
        /// <summary>Cuántos jugadores has apuntado al crear la partida en una sala.</summary>
        public int CupoOnlineElegido;

        /// <summary>Se pone cuando la llave ya está lista.</summary>
        public bool LlaveLista;

        /// <summary>Qué quería el jugador antes de que le dejaran entrar.</summary>
        private Modo? _trasLaLlave;

        /// <summary>Con un valor de 0 o más, los bots de prueba son todos de esa dificultad.</summary>
        public static int DificultadBotsDePrueba = -1;

        private const string PistaBatalla = "batalla1";

        public ISesion Sesion { get; private set; }
        public bool RevanchaPendiente { get; private set; }

        /// <summary>Cuánto se ve la invitación, y cuánto tarda en encogerse al final.</summary>
        private const float DuracionInvitacion = 4f;
        private const float EncogeInvitacion = 0.8f;
        private (string Sala, string De, float Queda)? _invitacion;
        /// <summary>
        /// Cuántos llevaba la cuenta cuando se le miró por última vez: si sube, avisa.
        /// </summary>
        private int _mensajesVistos;
        private float _avisoChat;
        public void EmpezarModoLocal(ModoDeJuego modoJuego, int arena, int humanos)
        {
            PintasBotsLocal = null; PilotoLocal = null;

            // Con una dificultad de prueba, todos los bots son de esa dificultad.
            DificultadesBotsLocal = DificultadBotsDePrueba >= 0
                ? Enumerable.Repeat(Dificultades.DeByte(DificultadBotsDePrueba), 8).ToArray()
                : null;
            EmpezarModoLocal(modoJuego, arena, PintasLocales(humanos), NombresLocales(humanos));
        }

        public void EmpezarModoLocal(ModoDeJuego modoJuego, int arena, Aspecto[] pintas, string[] nombres, int cupoFutbol = 0, IMando[] mandos = null)
        {
            if (!Cerradura.Abierta) { PedirLlave(); return; }
            // Por el menú Modos.
            Modo = Modo.Modos;
            ModoDeJuegoElegido = modoJuego; MapaElegido = arena; HumanosLocales = pintas.Length;
            // Several local players need a controller each. Controllers passed in are used as they
            // are, otherwise Dispositivos deals them out. If that returns null, there are not
            // enough devices, so the message asks for players minus one and nothing starts.
            if (pintas.Length > 1)
            {
                MandosDuo = mandos != null && mandos.Length > 0 ? mandos : Dispositivos.Repartir(pintas.Length);
                if (MandosDuo == null)
                {
                    Aviso = Idioma.T("Para") + " " + pintas.Length + " " + Idioma.T("jugadores hacen falta") + " " + (pintas.Length - 1) + " " + Idioma.T("controles.");
                    return;
                }
            }
            else if (mandos != null && mandos.Length == 1) MandosDuo = mandos;
            // The fields are copied into locals so the session factory uses the values as they are
            // now, even if the fields change before the factory runs.
            int bots = BotsLocal; byte[] equipos = EquiposLocal;
            int[] coloresEq = ColoresEquipoLocal;
            Aspecto[] pintasBots = PintasBotsLocal; Dificultad[] difBots = DificultadesBotsLocal; Dificultad? piloto = PilotoLocal;
            Empezar(() => new SesionModoLocal(pintas, nombres, modoJuego, MapaDeLaPartida, bots, cupoFutbol, equipos, coloresEq, pintasBots, difBots, piloto, false));
        }

        public Aspecto[] PintasLocales(int humanos)
        {
            // Always between 1 and 4 players. Slot 0 is the viewer and the rest are guest looks
            // built from the viewer's own look.
            var p = new Aspecto[Math.Clamp(humanos, 1, 4)];
            p[0] = Aspecto1;
            for (var i = 1; i < p.Length; i++) p[i] = PerfilLocal.PintaInvitado(i, Aspecto1);
            return p;
        }

        public string[] NombresLocales(int humanos)
        {
            var n = new string[Math.Clamp(humanos, 1, 4)];
            n[0] = NombreLimpio;
            for (var i = 1; i < n.Length; i++) n[i] = Idioma.T("JUGADOR") + " " + (i + 1);
            return n;
        }

        public void CrearSalaOnline(ModoDeJuego modoJuego, int arena, int cupoElegido = 0)
        {
            Modo = Modo.Crear;
            ModoDeJuegoElegido = modoJuego;
            CupoOnlineElegido = cupoElegido;
            MapaElegido = arena < 0 ? -1 : arena;
            // The mode, map and size are saved before the key check so that, once the key is
            // ready, IniciarModo(Crear) can go on with the same choices.
            if (!Cerradura.Abierta) { _trasLaLlave = Modo.Crear; LlaveLista = false; _llave.Reiniciar(); Actual = Vista.Llave; return; }
            ArmarSalaOnlineEnVps();
        }

        private void ArmarSalaOnlineEnVps()
        {
            if (!CartelDemo.Deja()) return; // se acabó la demo
            var codigo = CodigoSala.EsValido(CodigoForzado) ? CodigoForzado : CodigoSala.Generar();
            var tope = ModosDeJuego.Cupo(ModoDeJuegoElegido);
            // An asked-for size of 2 or more is rounded down to an even number and capped at the
            // mode's limit. For example, 7 with a limit of 8 gives 6, and 9 with a limit of 6
            // gives 6. Any value below 2 uses the limit.
            var cupo = CupoOnlineElegido >= 2 ? Math.Min(tope, CupoOnlineElegido - (CupoOnlineElegido % 2)) : tope;
            var sala = string.IsNullOrWhiteSpace(NombreSalaOnline) ? Idioma.SalaDe(Nombre) : NombreSalaOnline.Trim();
            // The room is registered in the list before the session is created. The creator then
            // joins its own code as a guest, with the last argument true, and goes to the online
            // lobby.
            new Libreta(UrlLibreta).PedirSala(codigo, (byte)ModoDeJuegoElegido, cupo, sala, SalaPublicaOnline, NombreLimpio);
            // Pasa por la espera online antes de la partida.
            Empezar(() => new SesionInvitado(codigo, Aspecto1, Nombre, DestinoDirecto, UrlLibreta, true), lobbyOnline: true);
        }

        public void ElegirArenaDeRevancha()
        {
            RevanchaPendiente = true;
            _mapa.Reiniciar();
            Actual = Vista.Mapa;
        }

        public void Correr(float dt)
        {
            Tiempo += dt;
            // La UI tiene que correr en todas las vistas, y este es el único sitio.
            Ui.Tick(dt);

            Musica.Poner(Actual == Vista.Partida ? PistaBatalla : "menu");

            // La obligatoria vuelve siempre; la sugerida se ofrece una sola vez.
            if (Actual == Vista.Menu && (Actualizacion.Obligatoria || (Actualizacion.Sugerida && !_ofreciActualizar))) { _ofreciActualizar = true; Actual = Vista.Actualizar; }
            else if (Actual == Vista.Menu && !Automatico && !Cerradura.Abierta) PedirLlave();

            // The three checks consume LlaveLista in priority order: a remembered Modo first, then
            // a remembered online module, and only if neither was pending does a ready key just
            // close the key screen. Each branch clears LlaveLista so the action runs once.
            if (LlaveLista && _trasLaLlave is { } quiso) { LlaveLista = false; _trasLaLlave = null; IniciarModo(quiso); }
            if (LlaveLista && _trasLlaveOnline != "") { LlaveLista = false; var mod = _trasLlaveOnline; _trasLlaveOnline = ""; if (mod == "modos") IrA(Vista.Online); else IrAOnlineModulo(mod); }
            else if (LlaveLista) { LlaveLista = false; if (Actual == Vista.Llave) VolverAlMenu(); }

            // Cada quince segundos se apunta la sala en la que se está.
            if (Sesion?.Codigo is { Length: > 0 } codSala)
            {
                // The room code is written about every 15 seconds while a session has a non-empty
                // code. Outside a room the clock is zeroed, so the first frame back in a room
                // writes it straight away.
                _relojSala -= dt;
                if (_relojSala <= 0f) { _relojSala = 15f; SalaPendiente.Anotar(codSala); }
            }
            else _relojSala = 0f; // fuera de la sala, cuenta entera el día que vuelvas

            // Offered at most once per run: _ofreciVolver is never reset, so after declining the
            // reconnect prompt the player is not asked again even if SalaPendiente still has a
            // code.
            if (!_ofreciVolver && Actual == Vista.Menu && !Actualizacion.Obligatoria && SalaPendiente.Hay() is { } cod)
            {
                _ofreciVolver = true;
                _reconectar.Abrir(cod);
                Actual = Vista.Reconectar;
            }

            Transicion.Avanzar(dt);
            ClearBackground(Paleta.Fondo);
            Lienzo.Comenzar();
            if (Actual == Vista.Partida && Sesion is ISesion vivo)
            {
                // Si el tick de la partida vuelve atrás, la partida volvió a empezar: se rehace la escena.
                if (vivo.Sim.Tick < _tickPartida - 60) RehacerEscenaDePartida();
                _tickPartida = vivo.Sim.Tick;
                // Waits for any transition to finish so the return to the online lobby is not
                // requested again on every frame while the screen is covered.
                if (vivo.EnLobby || vivo.Estado == EstadoSesion.Esperando) { if (!Transicion.Activa) VolverALaEspera(); }
            }
            switch (Actual)
            {
                case Vista.Menu: _menu.Correr(this, dt); break;
                case Vista.Seleccion: _seleccion.Correr(this, dt); break;
                case Vista.SeleccionDuo: _seleccionDuo.Correr(this, dt); break;
                case Vista.Sala: _sala.Correr(this, dt); break;
                case Vista.Partida: _partida.Correr(this, dt); break;
                case Vista.Controles: _controles.Correr(this, dt); break;
                case Vista.Diagnostico: _diagnostico.Correr(this, dt); break;
                case Vista.Mapa: _mapa.Correr(this, dt); break;
                case Vista.Online: _online.Correr(this, dt); break;
                case Vista.Ajustes: _ajustes.Correr(this, dt); break;
                case Vista.ModosLocal: _modosLocal.Correr(this, dt); break;
                case Vista.Llave: _llave.Correr(this, dt); break;
                case Vista.Actualizar: _actualizar.Correr(this, dt); break;
                case Vista.Instalar: _instalar.Correr(this, dt); break;
                case Vista.Sprites: _sprites.Correr(this, dt); break;
                case Vista.Reconectar: _reconectar.Correr(this, dt); break;
            }
            LatirYMostrarInvitacion(dt);
            CartelDemo.Dibujar();
            CartelTutorial.Dibujar();

            Transicion.Dibujar();
            Lienzo.Terminar();
        }

        private void DibujarAvisoChat(float dt)
        {
            if (_avisoChat <= 0f) return;
            _avisoChat -= dt;
            // En partida y en la vista online no se avisa.
            if (Actual == Vista.Partida || Actual == Vista.Online) { _avisoChat = 0f; return; }
            if (CuentaLocal.MensajesNuevos <= 0) { _avisoChat = 0f; return; }
            var caja = new Rectangle(Ui.Ancho - 340, Ui.Alto - 210, 320, 68);
            DrawRectangleRec(caja, Paleta.ConAlfa(Paleta.Fondo, 0.97f));
            DrawRectangleLinesEx(caja, 2f, Paleta.Peligro);
            Texto.Dibujar("MENSAJE NUEVO", (int)caja.X + 14, (int)caja.Y + 10, 12, Paleta.Peligro);
            var n = CuentaLocal.MensajesNuevos;
            Texto.Dibujar(n == 1 ? "un amigo te escribio" : Idioma.T("tienes") + " " + n + " " + Idioma.T("mensajes sin leer"), (int)caja.X + 14, (int)caja.Y + 30, 15, Paleta.Texto);
            var boton = new Rectangle(caja.X + caja.Width - 84, caja.Y + 18, 70, 32);
            bool encima = CheckCollisionPointRec(Ui.Mouse, boton);
            DrawRectangleRec(boton, Paleta.ConAlfa(Paleta.Acento, encima ? 1f : 0.85f));
            Texto.Dibujar("VER", (int)boton.X + 20, (int)boton.Y + 8, 16, Paleta.Fondo);
            if (encima && IsMouseButtonPressed(MouseButton.Left))
            {
                _avisoChat = 0f;
                Sonidos.Reproducir("elegir");
                EntrarOnline("chats");
            }
        }
        /// <summary>
        /// Starts at 14 so the first heartbeat goes out about one second after an account session
        /// opens, then every 15 seconds.
        /// </summary>
        private float _latidoReloj = 14f;      // para mandar el primer latido casi enseguida
        private int _tickPartida;          // el último tick para el que vino a pintar la partida
        private bool _ofreciVolver;         // se ofrece volver a la sala una sola vez
        private bool _ofreciActualizar;     // la actualización sugerida, también una sola vez
        private void LatirYMostrarInvitacion(float dt)
        {
            _latidoReloj += dt;
            if (_latidoReloj >= 15f && CuentaLocal.SesionAbierta)
            {
                _latidoReloj = 0f;
                // The heartbeat runs off the frame loop and nothing waits for its result. Sending
                // the appearance stays on this thread.
                _ = Task.Run(CuentaLocal.Latido);
                CuentaLocal.MandarAspecto(Color, Skin, Sombrero);
            }

            // The chat notice is raised only when the unread count grows, and never during a match
            // or in the online view. A count that drops or stays the same just updates the last
            // seen value.
            if (CuentaLocal.MensajesNuevos > _mensajesVistos && Actual != Vista.Partida && Actual != Vista.Online)
                _avisoChat = 7f;
            _mensajesVistos = CuentaLocal.MensajesNuevos;
            DibujarAvisoChat(dt);

            // Invitations that arrive during a match are taken from the account and thrown away,
            // not kept for later. Each one lasts 4 s at full size plus 0.8 s while shrinking.
            if (CuentaLocal.TomarInvitacion() is { } inv) { if (Actual != Vista.Partida) _invitacion = (inv.Item1, inv.Item2, DuracionInvitacion + EncogeInvitacion); }
            if (_invitacion is not (var s, var de, var queda)) return;

            queda -= dt;
            _invitacion = (s, de, queda);
            if (queda <= 0f || Actual == Vista.Partida) { _invitacion = null; return; }

            // Los últimos 0,8 segundos se encoge hacia la esquina.
            const float cajaAncho = 320f, cajaAlto = 68f;
            float x = Ui.Ancho - cajaAncho - 20, y = Ui.Alto - cajaAlto - 62;
            float opacidad = 1f;
            if (queda < EncogeInvitacion)
            {
                // Example: with queda at 0.4, k is 0.5, t is 0.5, the box is half way to its
                // corner target, the width scale is 0.59 and the opacity is 0.575, so the text
                // still shows. The text is hidden once opacity falls to 0.55 or below, which
                // happens at t of about 0.53.
                float k = 1f - queda / EncogeInvitacion;     // de 0 (recién sale) a 1 (la esquina)
                float t = k * k * (3f - 2f * k);             // suavizado, que no es a tirones
                float blancoX = Ui.Ancho - 400f, blancoY = Ui.Alto - 70f;   // dónde queda al terminar
                x += (blancoX - x) * t;
                y += (blancoY - y) * t;
                float escala = 1f - t * 0.82f;
                float aAncho = cajaAncho * escala, aAlto = cajaAlto * (1f - t * 0.6f);
                // Se aclara.
                opacidad = 1f - t * 0.85f;
                var compacta = new Rectangle(x, y, aAncho, aAlto);
                DrawRectangleRec(compacta, Paleta.ConAlfa(Paleta.Fondo, 0.97f * opacidad));
                DrawRectangleLinesEx(compacta, 2f, Paleta.ConAlfa(Paleta.Acento, opacidad));
                if (opacidad > 0.55f)
                {
                    Texto.Dibujar("INVITACION", (int)compacta.X + 14, (int)compacta.Y + 10, 12, Paleta.ConAlfa(Paleta.Acento, opacidad));
                    Texto.Dibujar(de + Idioma.T(" te invita a su sala"), (int)compacta.X + 14, (int)compacta.Y + 28, 16, Paleta.ConAlfa(Paleta.Texto, opacidad));
                    Texto.Dibujar("te queda en el chat con el", (int)compacta.X + 14, (int)compacta.Y + 48, 11, Paleta.ConAlfa(Paleta.TextoTenue, opacidad));
                }
                // During the shrink only the compact box is drawn, so the full-size box below
                // never overlaps it.
                return;   // la de pleno tamaño no se vuelve a pintar encima
            }

            var caja = new Rectangle(x, y, cajaAncho, cajaAlto);
            DrawRectangleRec(caja, Paleta.ConAlfa(Paleta.Fondo, 0.97f));
            DrawRectangleLinesEx(caja, 2f, Paleta.ConAlfa(Paleta.Acento, opacidad));
            Texto.Dibujar("INVITACION", (int)caja.X + 14, (int)caja.Y + 10, 12, Paleta.ConAlfa(Paleta.Acento, opacidad));
            Texto.Dibujar(de + Idioma.T(" te invita a su sala"), (int)caja.X + 14, (int)caja.Y + 28, 16, Paleta.ConAlfa(Paleta.Texto, opacidad));
            Texto.Dibujar("te queda en el chat con el", (int)caja.X + 14, (int)caja.Y + 48, 11, Paleta.ConAlfa(Paleta.TextoTenue, opacidad));
        }

        public void IniciarModo(Modo modo)
        {
            Modo = modo;
            Aviso = "";
            RevanchaPendiente = false;
            // Sin llave, primero la llave: se recuerda qué quería el jugador.
            if (!Cerradura.Abierta) { _trasLaLlave = modo; LlaveLista = false; _llave.Reiniciar(); Actual = Vista.Llave; return; }
            if (modo == Modo.Tutorial)
            {
                ArrancarTutorial();
                return;
            }
            if (modo == Modo.Modos)
            {
                _modosLocal.Reiniciar();
                Actual = Vista.ModosLocal;
                return;
            }
            if (modo == Modo.Unirse) { _sala.Reiniciar(); Actual = Vista.Sala; return; }
            _mapa.Reiniciar();
            Actual = Vista.Mapa;
        }

        /// <summary>Pide la llave antes de seguir.</summary>
        public void PedirLlave()
        {
            LlaveLista = false; _trasLaLlave = default; _trasLlaveOnline = "";
            _llave.Reiniciar();
            Actual = Vista.Llave;
        }

        /// <summary>
        /// La cuenta se deja entrar sin llave; lo demás pide la llave antes y se
        /// recuerda a qué módulo se quería ir.
        /// </summary>
        /// <param name="modulo">"" (lo de siempre), "modos", "cuenta", "chats" u otro módulo.</param>
        public void EntrarOnline(string modulo = "")
        {
            if (!Cerradura.Abierta && modulo != "cuenta")
            {
                // The account module is the only one allowed in without the key. The plain entry
                // is remembered as "modos", and the pending Modo is cleared so only the online
                // target runs after the key.
                _trasLlaveOnline = modulo is "" ? "modos" : modulo; _trasLaLlave = default;
                LlaveLista = false; _llave.Reiniciar(); Actual = Vista.Llave;
                return;
            }

            if (modulo is "") IrA(Vista.Online);
            else IrAOnlineModulo(modulo);
        }

        /// <summary>En Duo se eligen los controles antes, salvo en la revancha.</summary>
        public void ConfirmarMapa()
        {
            // A rematch keeps the controllers already chosen, so only the first Duo match goes
            // through controller selection.
            if (Modo == Modo.Duo && !RevanchaPendiente) { _seleccionDuo.Reiniciar(); Actual = Vista.SeleccionDuo; }
            else ConfirmarEleccion();
        }
        /// <summary>
        /// -1 means any map. Football gets a random pitch from Mapa.CanchaAlAzar, and every other
        /// mode gets any index from 0 to Mapa.Cuantos - 1. The choice is made again on each read.
        /// </summary>
        private int MapaDeLaPartida => MapaElegido == -1 && ModoDeJuegoElegido != ModoDeJuego.Futbol
            ? System.Random.Shared.Next(Mapa.Cuantos) : MapaElegido == -1 ? Mapa.CanchaAlAzar() : MapaElegido;

        public void ConfirmarEleccion()
        {
            switch (Modo)
            {
                case Modo.Practica: Empezar(() => new SesionLocal(Aspecto1, NombreLimpio, MapaDeLaPartida)); break;
                case Modo.Duo: Empezar(() => new SesionDuo(Aspecto1, Aspecto2, NombreLimpio, "JUGADOR 2", MapaDeLaPartida)); break;
                case Modo.Crear: ArmarSalaOnlineEnVps(); break;
                case Modo.Unirse: _sala.Reiniciar(); Actual = Vista.Sala; break;
                case Modo.Modos:
                    Empezar(() => new SesionModoLocal(PintasLocales(HumanosLocales), NombresLocales(HumanosLocales), ModoDeJuegoElegido, MapaDeLaPartida, BotsLocal, 0, EquiposLocal, ColoresEquipoLocal, PintasBotsLocal, DificultadesBotsLocal, null, false));
                    break;
            }
        }

        /// <summary>
        /// Tú solo contra bots, con el modo y la arena elegidos.
        /// </summary>
        public void JugarSoloContraBots(ModoDeJuego modoJuego, int arena, Aspecto miPinta, string miNombre, int bots,
            byte[] equipos, int[] coloresEq, Aspecto[] pintasBots, Dificultad[] dificultades = null)
        {
            CerrarSesion(); RevanchaPendiente = false;
            Modo = Modo.Modos;
            ModoDeJuegoElegido = modoJuego; MapaElegido = arena; HumanosLocales = 1;
            MandosDuo = null;
            BotsLocal = bots; EquiposLocal = equipos; ColoresEquipoLocal = coloresEq; PintasBotsLocal = pintasBots;
            DificultadesBotsLocal = dificultades;
            Empezar(() => new SesionModoLocal(new[] { miPinta }, new[] { miNombre }, modoJuego, arena, bots, 0, equipos, coloresEq, pintasBots, DificultadesBotsLocal, null, false));
        }

        /// <summary>El tutorial: tú solo contra un bot.</summary>
        public void ArrancarTutorial()
        {
            CerrarSesion();
            RevanchaPendiente = false;
            Modo = Modo.Tutorial;
            ModoDeJuegoElegido = ModoDeJuego.Clasico;
            // -7: no es un mapa de la lista.
            MapaElegido = Mapa.SalaTutorial;
            HumanosLocales = 1;
            MandosDuo = null;
            BotsLocal = 1;
            EquiposLocal = null; ColoresEquipoLocal = null; PintasBotsLocal = null;
            DificultadesBotsLocal = new Dificultad[1];
            Empezar(() => new SesionModoLocal(new[] { Aspecto1 }, new[] { Nombre }, ModoDeJuego.Clasico,
                Mapa.SalaTutorial, 1, 0, null, null, null, new Dificultad[1], null, true));
            Tutorial.Reiniciar();
            // The tutorial hooks are attached after Empezar has set the session. If creating the
            // session failed, Sesion is null and this is skipped.
            if (Sesion is ISesion solo) { solo.Sim.CuraTutorial = 1f; Tutorial.Montar(solo.Sim); }
        }

        /// <summary>Entra a la sala con ese código.</summary>
        public void EntrarACodigo(string codigo)
        {
            CerrarSesion();
            Modo = Modo.Unirse;
            Unirse(codigo);
        }

        /// <summary>Entra a la sala, creándola si hace falta.</summary>
        public void UnirseCreando(string codigo)
        {
            if (!CartelDemo.Deja()) return;
            Empezar(() => new SesionInvitado(codigo, Aspecto1, Nombre, DestinoDirecto, UrlLibreta, true), lobbyOnline: !Automatico);
        }

        public void Unirse(string codigo)
        {
            if (!CartelDemo.Deja()) return;
            Empezar(() => new SesionInvitado(codigo, Aspecto1, Nombre, DestinoDirecto, UrlLibreta, false), lobbyOnline: !Automatico);
        }

        /// <summary>Arranca directamente en un modo, sin pasar por los menús.</summary>
        public void Arrancar(Modo modo, string codigo = null)
        {
            Modo = modo;
            if (!Cerradura.Abierta) { PedirLlave(); return; }
            switch (modo)
            {
                case Modo.Practica: Empezar(() => new SesionLocal(Aspecto1, NombreLimpio, MapaDeLaPartida)); break;
                case Modo.Duo: ArrancarDuo(); break;
                case Modo.Crear:
                    // Direct start as host: the code is CodigoForzado as given, with a fixed port
                    // of 7777. The lobby is skipped when Automatico is set.
                    Empezar(() => new SesionAnfitrion(Aspecto1, Nombre, CodigoForzado, UrlLibreta, MapaDeLaPartida, ModoDeJuegoElegido, null, true, true, 0, false, Ajustes.PuertoJuego, ""), lobbyOnline: !Automatico);
                    break;
                case Modo.Unirse: Unirse(codigo ?? "TEST"); break;
            }
        }

        private void ArrancarDuo()
        {
            MandosDuo = Dispositivos.RepartirDuo();     // null = hay que preguntarlo
            // In automatic mode the match starts even when no controllers were dealt out, leaving
            // MandosDuo null.
            if (MandosDuo == null && !Automatico) { _seleccionDuo.Reiniciar(); Actual = Vista.SeleccionDuo; return; }
            Empezar(() => new SesionDuo(Aspecto1, Aspecto2, NombreLimpio, "JUGADOR 2", MapaDeLaPartida));
        }

        public void IrA(Vista vista)
        {
            if (vista == Vista.Sala) _sala.Reiniciar();
            if (vista == Vista.Online) _online.Abrir();
            if (vista == Vista.Ajustes) _ajustes.Reiniciar();
            if (vista == Vista.SeleccionDuo) _seleccionDuo.Reiniciar();
            if (vista == Vista.Sprites) _sprites.Cargar(CarpetaSprites);
            // Un solo menú con dos entradas.
            if (vista == Vista.MenuLocal || vista == Vista.MenuOnline)
            {
                if (vista == Vista.MenuLocal) _menu.AbrirLocal();
                else _menu.AbrirOnline();
                Actual = Vista.Menu;
                return;
            }
            Actual = vista;
        }

        public void AjustesDesdeOnline()
        {
            _ajustes.Reiniciar();
            // The callback removes itself, so later visits to Settings from elsewhere do not come
            // back to the online view.
            _ajustes.AlVolver = () => { _ajustes.AlVolver = null; Actual = Vista.Online; };
            Actual = Vista.Ajustes;
        }

        public void IrAOnlineModulo(string cual)
        {
            _online.AbrirModulo(cual);
            Actual = Vista.Online;
        }

        /// <summary>Vuelta a la espera online.</summary>
        public void VolverALaEspera()
        {
            _online.AbrirEnEspera();
            Actual = Vista.Online;
        }

        public void BuscarPartida(int modo)
        {
            // The room code is read before CerrarSesion, which sets Sesion to null.
            var sala = Sesion?.Codigo ?? "";
            CerrarSesion();
            _online.AbrirEnCola(modo, sala);
            Actual = Vista.Online;
        }

        /// <summary>Arranque desde el lobby, con la sesión que ya está hecha.</summary>
        public void IrAPartidaDesdeLobby()
        {
            if (Sesion == null) { VolverAlMenu(); return; }
            PerfilLocal.AnotarRecientes(Sesion);
            MontarEscenaDePartida();
            Actual = Vista.Partida;
            Aviso = "";
        }

        /// <summary>
        /// Para arrancar de nuevo: se olvidan el HUD, los carteles, los sonidos y el público
        /// de la partida anterior, y la cámara sale del modo cine.
        /// </summary>
        private void MontarEscenaDePartida()
        {
            // Each match gets a new screen object, and the shared systems are cleared so nothing
            // is left over from the previous match. MandosDuo is used only when the session has
            // more than one local player. Otherwise a single combined controller is used.
            _partida = new();
            Hud.OlvidarPartida();
            Carteles.Olvidar();
            Sonidos.Olvidar();
            Publico.Olvidar();
            Impacto.Apagar();
            Camara.SinCine();
            Musica.Olvidar();
            _partida.Reiniciar(Automatico, Sesion is { JugadoresLocales: > 1 } ? MandosDuo : new IMando[] { new MandoCombinado() });
            _tickPartida = Sesion?.Sim.Tick ?? 0;
        }

        /// <summary>La partida que volvió a empezar sola: una escena nueva, SIN cerrar la sesión.</summary>
        private void RehacerEscenaDePartida()
        {
            MontarEscenaDePartida();
            Transicion.Abrir();
        }

        /// <summary>Otra partida con los mismos jugadores en una arena al azar; la sesión se
        /// rehace mientras la transición tapa la pantalla.</summary>
        public void RevanchaLocal()
        {
            var duo = Sesion is SesionDuo;
            var arena = Random.Shared.Next(Mapa.Cuantos);
            // The rematch arena is chosen before the cover, and the session is rebuilt out of
            // sight. Unlike Empezar, an exception here is not caught.
            Transicion.Tapar(() =>
            {
                CerrarSesion();
                Sesion = duo
                    ? new SesionDuo(Aspecto1, Aspecto2, NombreLimpio, "JUGADOR 2", arena)
                    : new SesionLocal(Aspecto1, NombreLimpio, arena);
                _mapaAnterior = arena;
                MontarEscenaDePartida();
            });
        }

        private void Empezar(Func<ISesion> crear) => Empezar(crear, lobbyOnline: false);

        /// <param name="lobbyOnline">Abre la espera online en vez de la partida.</param>
        private void Empezar(Func<ISesion> crear, bool lobbyOnline)
        {
            // The previous session is always closed first. If the factory throws, Sesion stays
            // null and the error is shown on the menu.
            CerrarSesion();
            try
            {
                Sesion = crear();
                _mapaAnterior = Sesion.Sim.Mapa.Indice;
                RevanchaPendiente = false;
                if (lobbyOnline)
                {
                    _online.AbrirEnEspera();
                    Actual = Vista.Online;
                    Aviso = "";
                    return;
                }
                MontarEscenaDePartida();
                Actual = Vista.Partida;
                Aviso = "";
            }
            catch (Exception e)
            {
                Aviso = "No pude abrir la partida: " + e.Message;
                Console.WriteLine("[stab] " + Aviso);
                Console.WriteLine(e);
                Actual = Vista.Menu;
            }
        }

        /// <summary>Cambia el nombre de la cuenta, si hay sesión abierta y el nombre es otro.</summary>
        public void ConfirmarNombre()
        {
            if (!CuentaLocal.SesionAbierta) return;
            var pedido = NombreLimpio;
            if (pedido == CuentaLocal.Nombre) return;
            // The rename runs in the background. On failure it writes Nombre and Aviso from that
            // background thread, putting back the name the account holds.
            _ = Task.Run(async () =>
            {
                var fallo = await CuentaLocal.CambiarNombre(pedido);
                if (fallo != "") { Nombre = CuentaLocal.Nombre; Aviso = fallo; }
            });
        }

        /// <summary>La partida es de este aparato: modos locales sin código de sala.</summary>
        public bool DeLaSalaLocal => Modo == Modo.Modos && Sesion?.Codigo is null;

        /// <summary>Repite la partida local.</summary>
        public void RepetirPartidaLocal() => _modosLocal.RepetirPartida(this);

        /// <summary>Vuelve a la sala local para cambiar el reparto antes de otra partida.</summary>
        public void VolverALaSalaLocal()
        {
            CerrarSesion();                 // también suelta los mandos que se llevó la sesión
            RevanchaPendiente = false;
            Aviso = "";
            _modosLocal.VolverAEditar();    // el reparto queda donde estaba
            Actual = Vista.ModosLocal;
        }

        public void VolverAlMenu()
        {
            // The reason is read before CerrarSesion clears the session. It is kept only for a
            // session that was cut off, otherwise it is empty.
            var motivo = Sesion?.Estado == EstadoSesion.Cortada ? Sesion.Mensaje : "";
            CerrarSesion();
            RevanchaPendiente = false;
            Aviso = motivo;               // el motivo del corte se ve en el menú
            Actual = Vista.Menu;
        }
        public void CerrarSalaYVolverACrear()
        {
            CerrarSalaYVolverA("crear");
        }

        public void CerrarSalaYVolverA(string modulo)
        {
            CerrarSesion();
            RevanchaPendiente = false;
            _online.AbrirModulo(modulo);
            Actual = Vista.Online;
        }
        public void CerrarSesionDeLobby()
        {
            CerrarSesion();
            RevanchaPendiente = false;
        }

        private void CerrarSesion()
        {
            // Uses the current Modo, so anything that changes Modo before calling this skips
            // shutting down the tutorial.
            if (Modo == Modo.Tutorial) Tutorial.Apagar();
            SalaPendiente.Olvidar();
            Sesion?.Dispose();
            Sesion = null;
        }

        /// <summary>Cierra la sesión y descarga los sprites.</summary>
        public void Dispose()
        {
            CerrarSesion();
            _sprites.Descargar();
        }
    }
}
