/*
 * Two menu screens. PantallaDiagnostico starts a background check on its first frame: it reads the
 * local address and asks Stun.Diagnosticar, over a fresh UDP socket, for the public endpoint and
 * two router flags. Every frame it shows a waiting message until the check sets _listo, then draws
 * the rows and a verdict from those fields. PantallaInstalar offers two shortcut checkboxes and
 * two buttons, reachable by mouse or by moving _elegido with the navigator. Installing calls
 * Instalacion.Instalar, and on success launches the installed copy and sets juego.Salir.
 */
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Threading.Tasks;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Stab;

/// <summary>
/// La pantalla que le dice al jugador, en corto y sin jerga, si puede jugar
/// online o no, y por que.
/// </summary>
public sealed class PantallaDiagnostico
{
    /// <summary>
    /// Stays null until the first frame; the ??= in Correr then starts Revisar once for the life of
    /// this screen, not once per frame.
    /// </summary>
    private Task? _trabajo;
    /// <summary>
    /// Set only as Revisar's last step, after the result fields are written, so Correr switches to
    /// the results only once they are filled.
    /// </summary>
    private bool _listo;

    /// <summary>
    /// Null when no answer came or the check threw; Detalle and Estado both treat null as
    /// "unknown".
    /// </summary>
    private IPEndPoint? _publica;
    private bool _simetrico, _compartida;
    private string _local = "";

    private readonly Navegador _nav = Navegador.Global();

    public void Correr(Juego juego, float dt)
    {
        _nav.Avanzar(dt);
        // Task.Run keeps the network wait off the drawing loop, so the waiting text keeps
        // rendering.
        _trabajo ??= Task.Run(Revisar);

        Ui.Fondo();
        Ui.TextoCentrado("TU CONEXION", 70, 44, Paleta.Texto);

        // El mouse sigue sirviendo.
        if (Ui.BotonVolverEsquina()) { juego.VolverAlMenu(); return; }

        if (!_listo)
        {
            Ui.TextoCentrado("Revisando...", 300, 30, Paleta.Acento);
            Ui.TextoCentrado("Le estamos preguntando a internet como te ve desde afuera.",
                             350, 18, Paleta.TextoTenue);
        }
        else
        {
            Detalle();
            Veredicto();
        }

        if (Ui.Boton(Ui.CajaCentrada(Ui.Alto - 150, 300, 52), "VOLVER", true) || _nav.Volver())
            juego.IrA(Vista.Menu);
        Ui.Pie("ESC o B para volver");
    }

    private void Detalle()
    {
        // Rows start at y 170 and sit 34 px apart. With no public address only the first two rows
        // are drawn, since port and router type mean nothing without it.
        int y = 170;
        Fila(380, y, "En tu red local", _local);
        y += 34;
        if (_publica is null)
        {
            Fila(380, y, "IP publica", "no pude averiguarla");
            return;
        }
        Fila(380, y, "IP publica", _publica.Address.ToString());
        y += 34;
        Fila(380, y, "Puerto que ve afuera", _publica.Port.ToString());
        y += 34;
        Fila(380, y, "Tipo de router", _simetrico ? "simetrico" : "normal (cone)");
        y += 34;
        Fila(380, y, "IP compartida", _compartida ? "SI (CGNAT)" : "no, es tuya");
    }

    /// <summary>
    /// Label at x and value 300 px to its right, so every row lines up in two columns.
    /// </summary>
    private static void Fila(int x, int y, string etiqueta, string valor)
    {
        Texto.Dibujar(etiqueta, x, y, 20, Paleta.TextoTenue);
        Texto.Dibujar(valor, x + 300, y, 20, Paleta.Texto);
    }

    private void Veredicto()
    {
        (string titulo, string detalle, Color color) = Estado();
        Ui.TextoCentrado(titulo, 400, 30, color);
        Ui.TextoCentrado(detalle, 448, 18, Paleta.TextoTenue);
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins, so a shared IP is reported even
    /// when the router is also symmetric. Only the last case uses the accent color; the other three
    /// use the danger color.
    /// </summary>
    private (string, string, Color) Estado()
    {
        if (_publica is null)
            return ("NO PUDE AVERIGUARLO",
                    "Ningun servidor contesto. Puede ser un firewall o que no haya internet.",
                    Paleta.Peligro);
        if (_compartida)
            return ("TU PROVEEDOR TE COMPARTE LA IP",
                    "Con CGNAT no hay puerto propio que abrir: haria falta un servidor intermedio.",
                    Paleta.Peligro);
        if (_simetrico)
            return ("TU ROUTER CAMBIA EL PUERTO",
                    "Con NAT simetrico hay que abrir el 7777 a mano, o usar un servidor intermedio.",
                    Paleta.Peligro);
        return ("PUEDES JUGAR ONLINE",
                "Tu router deja abrir la puerta sobre la marcha. No hay que configurar nada.",
                Paleta.Acento);
    }

    private void Revisar()
    {
        // Done outside the try, so the local row is filled even when the socket work fails.
        _local = Direcciones.Local() is { } local ? local.ToString() : "no hay red";
        try
        {
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            TransporteUdp.SilenciarResetDeWindows(socket);
            // Port 0 lets the system pick a free port, so the check never collides with a game
            // socket already bound.
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            (_publica, _simetrico, _compartida) = Stun.Diagnosticar(socket);
        }
        catch
        {
            // Any failure in creating, binding or diagnosing lands here; a null public address
            // makes Estado say that no server answered.
            _publica = null;
        }
        // Reached on both paths, so the screen never stays stuck on "Revisando...".
        _listo = true;
    }
}

/// <summary>
/// La pantalla que ofrece instalar el juego antes de jugar.
/// </summary>
public sealed class PantallaInstalar
{
    /// <summary>
    /// Both checkboxes start checked and are passed as they stand to Instalacion.Instalar.
    /// </summary>
    private bool _escritorio = true;
    private bool _menu = true;

    // 0 escritorio, 1 menu, 2 instalar, 3 no instalar. ENTER le da al que
    // esta elegido.
    private int _elegido = 2;
    /// <summary>
    /// Empty means no error; only a non-empty message is drawn in red.
    /// </summary>
    private string _error = "";

    private readonly Navegador _nav = Navegador.Global();

    // Mientras copia, solo muestra el aviso.
    private bool _instalando;

    public void Correr(Juego juego, float dt)
    {
        _nav.Avanzar(dt);
        Ui.Fondo();
        Ui.Titulo(36);

        Ui.TextoCentrado("un cuchillo, tres vidas, un solo tiro por vez", 210, 20, Paleta.TextoTenue);

        if (_instalando)
        {
            Ui.TextoCentrado("Instalando...", 330, 28, Paleta.Acento);
            return;
        }

        Ui.TextoCentrado("Se instala en tu carpeta de usuario. No pide permisos de administrador", 256, 16, Paleta.TextoTenue);
        Ui.TextoCentrado("y no toca nada del sistema.", 278, 16, Paleta.TextoTenue);

        int vertical = _nav.Vertical();
        // Adding 4 keeps the value non-negative before the modulo, so it wraps: from 0 with -1 it
        // gives (0-1+4)%4 = 3, the last button; from 3 with +1 it gives 8%4 = 0.
        if (vertical != 0) _elegido = (_elegido + vertical + 4) % 4;
        // Read once and shared by all four controls; only the one whose index equals _elegido acts
        // on it.
        bool confirmar = _nav.Confirmar();

        // A mouse click toggles a box whatever _elegido is, because Casilla checks the click
        // separately from the highlight.
        _escritorio = Casilla(Ui.CajaCentrada(320, 420, 40), "Acceso directo en el escritorio", _escritorio, _elegido == 0, confirmar);
        _menu       = Casilla(Ui.CajaCentrada(366, 420, 40), "Acceso en el menu de inicio",     _menu,       _elegido == 1, confirmar);

        if (Ui.Boton(Ui.CajaCentrada(428, 420, 56), "INSTALAR Y JUGAR", _elegido == 2) || (_elegido == 2 && confirmar))
        {
            Instalar(juego);
            return;
        }
        if (Ui.Boton(Ui.CajaCentrada(496, 420, 46), "JUGAR SIN INSTALAR", _elegido == 3, 20) || (_elegido == 3 && confirmar))
        {
            juego.IrA(Vista.Menu);
            return;
        }

        if (!string.IsNullOrEmpty(_error))
            Ui.TextoCentrado(_error, 562, 17, Paleta.Peligro);

        // Dice dónde queda. Se avisa antes de copiar, no después.
        Ui.TextoCentrado($"{Idioma.T("Se va a copiar en")} {Instalacion.Carpeta}",
                         Ui.Alto - 96, 14, Paleta.ConAlfa(Paleta.TextoTenue, 0.7f));

        Ui.Pie("W/S o mouse para moverte  |  ENTER o A para elegir");
    }

    private void Instalar(Juego juego)
    {
        _instalando = true;
        // A null return counts as success and becomes an empty string.
        _error = Instalacion.Instalar(_escritorio, _menu) ?? "";

        if (_error.Length > 0)
        {
            _instalando = false;   // falló: no deja el aviso de "instalando" colgado
            return;
        }

        // Arrancamos la copia instalada, y cerramos esta copia suelta.
        Instalacion.AbrirInstalado();
        // Ends this loose copy once the installed one has been started.
        juego.Salir = true;
    }

    /// <summary>
    /// Draws one checkbox row and returns its new state. Since &amp;&amp; binds tighter than || and
    /// both bind tighter than ?:, the value flips on a left click over the row, or on confirm while
    /// the row is highlighted; otherwise it stays the same.
    /// </summary>
    private static bool Casilla(Rectangle caja, string texto, bool marcada, bool resaltado, bool confirmar)
    {
        bool sobre = CheckCollisionPointRec(Ui.Mouse, caja);
        bool enFoco = sobre || resaltado;

        // Platito de check.
        var chica = new Rectangle(caja.X + 10, caja.Y + 10, 20, 20);
        DrawRectangleRec(chica, marcada ? Paleta.Acento : Paleta.ConAlfa(Color.White, 0.06f));
        DrawRectangleLinesEx(chica, 2, enFoco ? Paleta.Acento : Paleta.ConAlfa(Paleta.TextoTenue, 0.5f));
        if (marcada)
        {
            // The two strokes of the check mark inside the 20x20 box, black over the accent fill.
            DrawLineEx(new Vector2(chica.X + 5, chica.Y + 10), new Vector2(chica.X + 9, chica.Y + 15), 3, Color.Black);
            DrawLineEx(new Vector2(chica.X + 9, chica.Y + 15), new Vector2(chica.X + 16, chica.Y + 5), 3, Color.Black);
        }

        Texto.Dibujar(texto, (int)caja.X + 44, (int)caja.Y + 12, 18, enFoco ? Paleta.Texto : Paleta.TextoTenue);
        // Clic sobre la fila o ENTER con esta seleccionada: marca o desmarca.
        return sobre && IsMouseButtonPressed(MouseButton.Left) || resaltado && confirmar ? !marcada : marcada;
    }
}
