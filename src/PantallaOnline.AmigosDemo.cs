/*
 * Holds the state of the online screen and draws its demo friends view and a friend-profile modal.
 * VistaAmigosDemo numbers its rows in one index space: the search field is row 0, then pending
 * requests, then friends. It shares that space with Navegar, _fila and the action bar, and it
 * handles confirm, X and back input on each frame. RefrescarAmigos runs a background poll every
 * ten seconds that replaces the real pending, friends and world-ranking lists, and
 * LanzarBusquedaAmigo sends name searches the same way. Both background tasks write into fields
 * that the drawing code reads on later frames.
 */
using Raylib_cs;
using System.Numerics;

namespace Stab;

public sealed partial class PantallaOnline
{
    private readonly Navegador _nav = Navegador.Global();
    private int _solapaCuenta = -1;
    private string _correo = "";
    private string _clave = "";
    private string _clave2 = "";
    // Solicitudes y amigos de verdad, traídos del servidor. Se refrescan cada diez segundos.
    private List<AmigosRed.Jugador> _pendientesReal = new();
    private List<AmigosRed.Jugador> _amigosReal = new();
    // El ranking de verdad, traído del servidor.
    private List<RankingRed.Fila> _mundoReal = new();
    /// <summary>
    /// Starting at 99 puts the clock past the ten-second threshold, so the first RefrescarAmigos
    /// call with an open session fetches at once.
    /// </summary>
    private float _amigosReloj = 99f;
    private readonly HashSet<string> _solicitadosPorMi = new();
    private readonly HashSet<string> _amigoPedidoEnSala = new();
    private string _perfilSala = "";
    private float _perfilReloj = 99f;

    /// <summary>
    /// Fixed sample chats: contact name, last message, a ready-made relative-time label and an
    /// unread count.
    /// </summary>
    private static readonly (string nombre, string mensaje, string cuando, int sinLeer)[] Charlas =
    {
        ("PABLO_99", "jugamos otra?", "HACE 5 MIN", 2),
        ("LA_TIJERA", "GG la ultima, casi me la das", "AYER", 0),
        ("O_BRIEN", "pasa el codigo de la sala", "HACE 2 H", 1),
        ("BJORN_K", "mañana a las 9 va de nuevo", "HACE 3 DIAS", 0),
    };
    private static readonly Color Violeta = new(88, 101, 242, 255);
    private static readonly Color Bien = new(92, 184, 92, 255);
    /// <summary>
    /// NombresModo and TonoModo both hold six entries, so any mode index from 0 to 5 is valid in
    /// both.
    /// </summary>
    private static readonly string[] NombresModo = { "CLASICO", "SUPERVIVENCIA", "EQUIPOS 2V2", "EQUIPOS 3V3", "FUTBOL 3V3", "RONDAS" };
    public static readonly Color[] TonoModo =
    {
        new(242, 193, 78, 255), new(228, 87, 46, 255), new(92, 184, 92, 255),
        new(64, 132, 223, 255), new(23, 190, 187, 255), new(155, 93, 229, 255),
    };
    public static string ZonaDeArranque = "";
    private static readonly string[] OrdenesRanking = { "PUNTOS", "COMBO", "GANADAS", "PARTIDAS" };
    private static readonly float[] DuracionesEspera = { 60f, 120f, 180f, 300f };
    private static readonly int[] MetasEspera = { 0, 3, 5 };
    private static readonly string[] TitulosPuntero =
    {
        "APUÑALA ESPALDAS DE LA SEMANA", "EL MEJOR TIRANDO CUCHILLOS", "NINJA MAYOR", "EL TERROR DE LAS ESPALDAS",
        "MAESTRO DEL FILO", "EL QUE NUNCA FALLA", "VERDUGO DE LA SEMANA", "EL REY DEL PUÑAL",
        "FRANCOTIRADOR DE CUCHILLOS", "EL CARNICERO SEMANAL", "DOCTOR EN PUÑALADAS", "CAMPEON DEL FILO",
        "EL CIRUJANO", "EL CHEF", "EL HALCON", "SAMURAI DE OCASION",
        "EL ESCALOFRIO DE LA SEMANA", "EL COBRADOR DE ESPALDAS", "GERENTE GENERAL DEL PUÑAL", "EL RAYO CON MANGO",
        "ARTISTA DEL TIRO LEJANO", "EL SASTRE", "MAGO SIN TRUCO", "PROFESOR DE ANATOMIA",
        "LA MAQUINA DE APUÑALAR", "EL SILENCIOSO QUE MAS DUELE", "CAPITAN CUCHILLO EN PERSONA", "EL COLECCIONISTA DE COMBOS",
        "EL VECINO MAS PELIGROSO", "LANZACUCHILLOS PROFESIONAL", "ESTRELLA DEL APUÑALAMIENTO", "EL BISTURI",
        "DEPREDADOR DE LA ARENA", "EL PATRON", "PUNTA FINA", "EL RELOJERO",
    };

    /// <summary>
    /// Centers the text and the glyph as one group. Their combined width is the text width, plus
    /// the glyph width and an 8 px gap when anchoGlifo is positive. Example: a 200 px button at x 0
    /// with 100 px text and a 20 px glyph gives a 128 px group, so the text starts at 36 and the
    /// glyph at 144. The glyph is drawn after the text even when anchoGlifo is 0; only the
    /// centering leaves it out.
    /// </summary>
    internal static void BotonConGlifo(Rectangle r, string texto, bool marcado, Color color, string boton, float anchoGlifo)
    {
        int ancho = Texto.Medir(texto, 18);
        float x = r.X + r.Width / 2f - (ancho + (anchoGlifo > 0 ? anchoGlifo + 8f : 0f)) / 2f;
        Raylib.DrawRectangleRec(r, Paleta.ConAlfa(color, marcado ? 0.20f : 0.06f));
        Raylib.DrawRectangleLinesEx(r, marcado ? 2f : 1f, color);
        Texto.Dibujar(texto, (int)x, (int)r.Y + 14, 18, color);
        Glifos.Atajo(x + ancho + 8f, r.Y + 10, boton, false);
    }
    private string _perfilAmigoId = "";
    private string _perfilAmigoNombre = "";
    /// <summary>
    /// Draws a dark overlay and a 460 by 330 box, then shows one of three states: still loading, no
    /// ranking row (never played online), or the avatar with four stats. Closing clears only
    /// _perfilAmigoId; the name, status and loaded row stay as they were.
    /// </summary>
    private void ModalPerfilAmigo(Juego juego)
    {
        // Ventanita flotante con el perfil del amigo.
        Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.78f));
        var caja = new Rectangle(Ui.Ancho / 2f - 230f, 170, 460f, 330f);
        Raylib.DrawRectangleRec(caja, Paleta.Fondo);
        Raylib.DrawRectangleLinesEx(caja, 2f, Paleta.Acento);
        Ui.TextoEn(_perfilAmigoNombre, caja.X + caja.Width / 2f, (int)caja.Y + 22, 24, Paleta.Texto);
        string estado = _perfilAmigoCon ? "CONECTADO" : "DESCONECTADO";
        var colorEstado = _perfilAmigoCon ? Bien : Paleta.TextoTenue;
        int anchoEstado = Texto.Medir(estado, 12);
        // The status text is centered by subtracting half its measured width, and the dot sits 12
        // px to the left of where that text starts.
        Raylib.DrawCircle((int)(caja.X + caja.Width / 2f) - anchoEstado / 2 - 12, (int)caja.Y + 64, 4f, colorEstado);
        Texto.Dibujar(estado, (int)(caja.X + caja.Width / 2f) - anchoEstado / 2, (int)caja.Y + 58, 12, colorEstado);
        if (_perfilAmigoCargando) Ui.TextoEn("BUSCANDO SUS NUMEROS...", caja.X + caja.Width / 2f, (int)caja.Y + 160, 16, Paleta.TextoTenue);
        else if (_perfilAmigoFila is not RankingRed.Fila fila)
            Ui.TextoEn("TODAVIA NO JUGO ONLINE", caja.X + caja.Width / 2f, (int)caja.Y + 160, 16, Paleta.TextoTenue);
        else
        {
            Ui.Vitrina(new Vector2(caja.X + 104, caja.Y + 185), fila.AspColor, fila.AspSkin, fila.AspSombrero, juego.Tiempo, 1.15f, 0.5f);
            float x = caja.X + 208, y = caja.Y + 96;
            // The four label/value pairs stack 46 px apart from y + 96. The last value then ends
            // around y + 271, above the close button, which starts at y + 276.
            foreach (var (et, v) in new (string e, string v)[] {
                ("PTS TOTALES", Maqueta.Miles(fila.Puntos)), ("PARTIDAS", $"{fila.Partidas}"), ("VICTORIAS", $"{fila.Victorias}"), ("MEJOR COMBO", $"x{fila.Combo}") })
            {
                Texto.Dibujar(et, (int)x, (int)y, 12, Paleta.TextoTenue);
                // Only the MEJOR COMBO value gets the accent color, chosen by comparing the label
                // string.
                Texto.Dibujar(v, (int)x, (int)y + 15, 22, et == "MEJOR COMBO" ? Paleta.Acento : Paleta.Texto);
                y += 46;
            }
        }
        var cerrar = new Rectangle(caja.X + caja.Width / 2f - 90f, caja.Y + caja.Height - 54f, 180f, 40f);
        bool sobre = Raylib.CheckCollisionPointRec(Ui.Mouse, cerrar);
        Raylib.DrawRectangleLinesEx(cerrar, sobre ? 2f : 1f, sobre ? Paleta.Texto : Paleta.Pared);
        Texto.Dibujar("CERRAR", (int)cerrar.X + 56, (int)cerrar.Y + 11, 16, sobre ? Paleta.Texto : Paleta.TextoTenue);
        // && binds tighter than ||, so the back or confirm input closes the modal wherever the
        // mouse is; only the click needs the pointer over CERRAR.
        if (sobre && Raylib.IsMouseButtonPressed(MouseButton.Left) || _nav.Volver() || _nav.Confirmar()) _perfilAmigoId = "";
    }
    /// <summary>
    /// Does nothing without an open session. Otherwise it adds frame time to the clock and starts a
    /// fetch only when no request is in flight and at least ten seconds have passed. The finally
    /// block resets the clock and the busy flag, so a failed request also waits ten seconds before
    /// the next try. The empty catch leaves the earlier lists in place.
    /// </summary>
    private void RefrescarAmigos()
    {
        if (!CuentaLocal.SesionAbierta) return;
        _amigosReloj += Raylib.GetFrameTime();
        if (_amigosPidiendo || _amigosReloj < 10f) return;
        _amigosPidiendo = true;
        Task.Run(async () =>
        {
            try
            {
                // The two calls run one after the other, and each assignment replaces the whole
                // list rather than merging into it.
                _pendientesReal = await AmigosRed.Pendientes(); _amigosReal = await AmigosRed.Lista();
                // Se pide la tabla TOTAL: ahí vienen ganadas y partidas. Bastan 50 filas.
                var tabla = await RankingRed.PedirTabla("total", -1, false, "", 0, 50);
                // A null table keeps the previous world ranking instead of emptying it.
                _mundoReal = tabla?.Top ?? _mundoReal;
            }
            catch { }
            finally { _amigosReloj = 0f; _amigosPidiendo = false; }
        });
    }
    // El buscador le pregunta al servidor.
    private void LanzarBusquedaAmigo()
    {
        // A query shorter than two characters after trimming clears the results to null and sends
        // nothing; for example, " a " becomes "a", which has length 1.
        string t = _buscarAmigo.Trim();
        if (t.Length < 2) { _busquedaAmigos = null; return; }
        // Nothing here awaits the task; _busquedaAmigos changes whenever the server reply arrives.
        Task.Run(async () => { _busquedaAmigos = await AmigosRed.Buscar(t); });
    }
    private string _chatAbiertoId = "";
    private string _chatAbiertoNombre = "";
    private List<AmigosRed.Mensaje> _chatMensajes = new();
    private float _chatReloj = 99f;
    private List<AmigosRed.Charla> _charlasReal = new();
    private float _charlasReloj = 99f;

    /// <summary>
    /// Row count example: 2 requests and 3 friends give n = 6, with the requests on rows 1 and 2
    /// and the first friend on row 3.
    /// </summary>
    private void VistaAmigosDemo(Juego juego)
    {
        BarraSuperior(juego, "AMIGOS", () => VolverDeModulo(juego, Zona.Modos));
        Rectangle c = Contenido;
        Maqueta.Amigo[] amigos = AmigosVisibles();
        int n = 1 + _solicitudes.Count + amigos.Length;
        // The bar gets 2 buttons without friends and 3 with friends, matching the two arrays built
        // further down.
        Navegar(n, conBotones: true); NavegarBotones(amigos.Length == 0 ? 2 : 3);
        float y = c.Y + 44;
        Texto.Dibujar("BUSCAR", (int)c.X, (int)y + 2, 12, Paleta.TextoTenue);
        _buscarAmigo = CampoEditable(new Rectangle(c.X + 76, y - 8, 320, 36), _buscarAmigo, !_enAccion && _fila == 0, false, "nombre del jugador", out bool tocado, out bool cerrado);
        // Touching the field moves focus to row 0, leaves the action bar and turns on editing,
        // which blocks the row actions below.
        if (tocado) { _fila = 0; _enAccion = false; _editando = true; _editandoNombre = false; }
        if (cerrado)
        {
            bool enter = Raylib.IsKeyPressed(KeyboardKey.Enter) || Raylib.IsKeyPressed(KeyboardKey.KpEnter);
            _editando = false;
            // Enter with non-blank text only shows a notice; no request is sent from here.
            if (enter && _buscarAmigo.Trim() != "")
                Avisar(Maqueta.Demo ? Idioma.T("demo: se le mandaria solicitud a") + " " + _buscarAmigo.ToUpperInvariant() : "el buscador de jugadores llega con el servidor");
        }
        y += 42;
        if (_solicitudes.Count > 0)
        {
            Texto.Dibujar(Idioma.T("TE QUIEREN AGREGAR") + " - " + _solicitudes.Count, (int)c.X, (int)y, 12, Paleta.Acento);
            y += 20;
            for (int i = 0; i < _solicitudes.Count; i++)
            {
                int fi = 1 + i;
                var f = new Rectangle(c.X, y, c.Width, 36);
                bool sel = !_enAccion && _fila == fi;
                Raylib.DrawRectangleRec(f, Paleta.ConAlfa(Paleta.Acento, sel ? 0.08f : 0.04f));
                if (sel) Raylib.DrawRectangleLinesEx(f, 2f, Paleta.Acento);
                Texto.Dibujar(_solicitudes[i], (int)c.X + 12, (int)y + 9, 16, Paleta.Texto);
                Texto.Dibujar("ACEPTAR (A)    NO (X)", (int)(c.X + c.Width) - 210, (int)y + 11, 12, sel ? Paleta.Texto : Paleta.TextoTenue);
                // Returning right after RemoveAt ends this frame's drawing, so the loop never goes
                // on with indices shifted by the removal.
                if (sel && !_editando && _nav.Confirmar()) { Avisar(_solicitudes[i] + " " + Idioma.T("ahora es tu amigo") + " (demo)"); _solicitudes.RemoveAt(i); return; }
                if (sel && !_editando && BotonX()) { _solicitudes.RemoveAt(i); return; }
                y += 40;
            }
            y += 8;
        }
        if (amigos.Length == 0)
        {
            // The empty-state panel fills the height left under the header minus 14 px, with a
            // minimum of 70 px.
            var v = new Rectangle(c.X, y + 6, c.Width, Math.Max(70, c.Height - (y - c.Y) - 14));
            Rayada(v, Paleta.TextoTenue);
            Ui.TextoEn("TODAVIA NO TIENES AMIGOS", c.X + c.Width / 2f, (int)(v.Y + v.Height / 2f) - 24, 20, Paleta.Texto);
            Ui.TextoEn("Cuando el servidor este vivo, aqui se buscan por nombre y se aceptan solicitudes.", c.X + c.Width / 2f, (int)(v.Y + v.Height / 2f) + 6, 12, Paleta.TextoTenue);
        }
        else
        {
            Texto.Dibujar(Idioma.T("MIS AMIGOS") + " - " + amigos.Length, (int)c.X, (int)y, 12, Paleta.TextoTenue);
            // The online count is the constant 3, not a count taken from amigos.
            string cuantos = 3 + " " + Idioma.T("EN LINEA");
            int anchoCuantos = Texto.Medir(cuantos, 12);
            Texto.Dibujar(cuantos, (int)(c.X + c.Width) - anchoCuantos, (int)y, 12, Bien);
            y += 20;
            for (int k = 0; k < amigos.Length; k++)
            {
                Maqueta.Amigo a = amigos[k];
                int fi = 1 + _solicitudes.Count + k;
                var f = new Rectangle(c.X, y, c.Width, 34);
                bool sel = !_enAccion && _fila == fi;
                // Selected rows get 0.05 white, and the others alternate between 0.02 for even k
                // and transparent for odd k.
                Raylib.DrawRectangleRec(f, Paleta.ConAlfa(Color.White, sel ? 0.05f : (k % 2 == 0 ? 0.02f : 0f)));
                if (sel) Raylib.DrawRectangleLinesEx(f, 2f, Paleta.Acento);
                Texto.Dibujar(a.Nombre, (int)c.X + 12, (int)y + 8, 16, a.Conectado ? Paleta.Texto : Paleta.ConAlfa(Paleta.TextoTenue, 0.6f));
                Texto.Dibujar(a.Estado, (int)c.X + 220, (int)y + 10, 12, a.Conectado ? Bien : Paleta.ConAlfa(Paleta.TextoTenue, 0.55f));
                Texto.Dibujar(Maqueta.Miles(a.Puntos), (int)c.X + 470, (int)y + 8, 16, Paleta.TextoTenue);
                int anchoAccion = Texto.Medir(a.Accion, 12);
                Texto.Dibujar(a.Accion, (int)(c.X + c.Width) - anchoAccion - 12, (int)y + 10, 12, sel ? Paleta.Acento : Paleta.TextoTenue);
                // A friend whose action is MIRAR gets a spectator notice and any other friend an
                // invite notice; both only show text.
                if (sel && !_editando && _nav.Confirmar())
                    Avisar(a.Accion == "MIRAR" ? "demo: aqui entrarias de espectador" : Idioma.T("invitacion mandada a") + " " + a.Nombre + " (demo)");
                y += 40;
            }
        }
        // The order here must match the botonRanking and botonVolver indices worked out below.
        var botones = amigos.Length == 0 ? new[] { new BotonAccion("RANKING DE AMIGOS", "Y", false), new BotonAccion("VOLVER", "B", false) }
            : new[] { new BotonAccion("ACEPTAR / INVITAR", "A", true), new BotonAccion("RANKING DE AMIGOS", "Y", false), new BotonAccion("VOLVER", "B", false) };
        int pulsado = BarraAccion(botones);
        int botonRanking = amigos.Length != 0 ? 1 : 0, botonVolver = amigos.Length == 0 ? 1 : 2;
        // Sets _tablaRanking to 1 before switching zones and returns, so nothing more is drawn
        // this frame.
        if (pulsado == botonRanking) { _tablaRanking = 1; Ir(Zona.Ranking); return; }
        // The back input counts only while not editing, so Escape while typing leaves the field
        // rather than the screen.
        if (pulsado == botonVolver || (!_editando && _nav.Volver())) { VolverDeModulo(juego, Zona.Modos); return; }
        Hints(_editando ? "ENTER busca  -  ESC deja de escribir" : "flechas: mover  -  A: aceptar o invitar  -  X: rechazar");
        // Turns the row into a friend index; it is negative on the search and request rows.
        // Example: 2 requests and _fila 4 give friend 1.
        int sobreAmigo = _fila - 1 - _solicitudes.Count;
        if (sobreAmigo >= 0 && sobreAmigo < amigos.Length && !_enAccion)
        {
            Maqueta.Amigo a = amigos[sobreAmigo];
            // Appearance indices come from the friend index, so each row keeps a stable but varied
            // look; friend 1 gives 7, 4 and 2 and shows 5 games played together.
            TarjetaPersonaje(juego, a.Nombre, a.Conectado ? "EN LINEA" : "DESCONECTADO", (sobreAmigo * 5 + 2) % 14, (sobreAmigo * 3 + 1) % 17, sobreAmigo * 2 % 14, [("", a.Nombre), ("PTS SEMANA", Maqueta.Miles(a.Puntos)), ("JUGARON JUNTOS", (3 + sobreAmigo * 2) + " " + Idioma.T("VECES"))], "la tarjeta muestra al amigo resaltado");
        }
        else TarjetaMia(juego, "");
    }
    private readonly List<string> _solicitudes = new();
    private string _buscarSala = "";
    private List<Libreta.SalaListada> _salasReales = new();
    private float _relojSalas = 99f;
    private string _salaCortada = "";
    private string _ultimaBusqueda = "\0";
    private readonly PanelPinta _pinta = new() { LadoMaximo = 54f };

    public static int MenuAsientoDePrueba = -1;
    public static int PerfilPuestoDePrueba = -1;
    public static int OrdenadoDePrueba = -1;
    public static int PedirAsientoDePrueba = -1;
    private readonly List<Puesto> _mesa = new();  // la mesa de la partida.
    private bool _eraPublica = true;
    private int _focoAsiento = -1;
    private int _focoChip = -1;
    private int _menuAsiento = -1;
    private int _difSel = 2;
    private Dificultad _difElegida = Dificultad.Normal;
    private string _menuDifPara = "bot";
    private float _ultimoCambio = -99f;
    private string _crearNombre = "";
    private string _codigoSala = "";
    private int _crearArena = -1;
    private string _arenaDeLaMesa = "";
    private string _buscarAmigo = "";

    private int _filaPedida = -1;

    private readonly float[] _animModo = new float[7];
    private int _hoverAccion = -1;

    private int _detalleUltimo = -1;
    private int _charla = -1;
    private readonly List<(bool mio, string texto)> _mensajes = new();
    private string _mensajeNuevo = "";
    private string _aviso = "";

    private string _cuentaProblema = "";
    private string _olvideCodigo = "";
    private string _olvideClave = "";

    private string _moduloForzado = "";
    private string _origenEspera = "";
    private readonly PaletaColorEquipo _paletaEsp = new();
    private readonly bool[] _listoAntes = new bool[8];
    private readonly List<Zona> _camino = new();
    private readonly List<Rectangle> _cajasAccion = new();
    private int _ordenAbierto = -1;
    private readonly Dictionary<int, float> _crecerFila = new();
    private readonly HashSet<string> _invitadosASala = new();
    private readonly SelectorMapas _selectorCrear = new();

    private float _colaReloj = 9f;
    private string _colaEvitar = "";

    private string _tablaCacheClave = "";
    private string _tablaBase = "";
    private float _carruselSalas = float.NaN;
    private float _carruselRanking = float.NaN;
    private float _carruselCrear = float.NaN;

    private string _quitarAmigoId = "";
    private string _quitarAmigoNombre = "";

    /// <summary>
    /// A mutable seat at the match table: points, ready flag, whether it is the local player,
    /// whether it is a friend, and a name that defaults to empty.
    /// </summary>
    private sealed class Puesto
    {
        public int Puntos;
        public bool Listo;
        public bool EsVos;
        public bool Amigo;
        public string Nombre = "";
    }

    /// <summary>
    /// One action-bar button: its label, the key letter shown with it, and display flags. This view
    /// sets only Texto, Letra and Principal, and the rest keep their defaults.
    /// </summary>
    private readonly record struct BotonAccion(string Texto, string Letra, bool Principal = false, bool Peligro = false, bool Deshabilitado = false, string Motivo = "", bool Info = false);
}
