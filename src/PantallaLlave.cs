using Raylib_cs;

namespace Stab;

/// <summary>
/// La primera foto de un jugador nuevo: el programa está cerrado hasta que pone su llave y una
/// cuenta. Tres tiempos, cada uno en lo suyo: (1) la LLAVE — el código que le dimos por Discord,
/// se mira antes de pedirle nada más; (2) la CUENTA — entra en una que ya tiene o crea una nueva,
/// y la llave queda guardada en ella y le sigue a cualquier PC; (3) el NOMBRE, al crear. Y después
/// el juego. Sin cuenta la llave no entra por ninguna parte: eso es la puerta.
/// </summary>
public sealed class PantallaLlave
{
    private enum Paso
    { Llave, Cuenta, Entrar, Olvide, Crear, Nombre, Listo }

    // -------- navegación: mando y teclado --------
    private readonly Navegador _nav = Navegador.Global();

    private Paso _paso;
    private string _llave = "", _correo = "", _clave = "", _clave2 = "", _nombre = "", _codigo = "";
    private int _foco;                // campo resaltado: lo mueven TAB y las flechas
    private bool _ocupado;
    private string _error = "";
    private string _aviso = "";
    private float _listoDesde;
    private bool _arranco;            // la primera vez: el paso inicial, si lo hay

    /// <summary>Llave que quedó escrita en el paso de la llave; se vacía al terminar.</summary>
    public static string Pendiente { get; private set; } = "";

    /// <summary>Número del paso con el que arranca la pantalla; con él la llave es la de prueba.</summary>
    public static int PasoInicial;

    private const string PaginaLlave = "https://discord.gg/ejemplo";

    /// <summary>Ya se mandó el código al correo: el botón pasa a cambiar la contraseña.</summary>
    private bool _codigoPedido;

    public void Reiniciar()
    {
        // _codigoPedido, the fields and _listoDesde are not reset, so a reopened screen can still
        // show a code already requested or a previous email.
        _paso = Paso.Llave; _foco = 0; _ocupado = false; _error = _aviso = "";
        _arranco = false;
    }

    public void Correr(Juego juego, float dt)
    {
        _nav.Avanzar(dt);
        Ui.Fondo();

        // La primera vez de la pantalla: si se pidió un paso inicial, se arranca en él
        // con la llave de prueba.
        if (!_arranco)
        {
            _arranco = true;
            if (PasoInicial > 0)
            {
                // The clamp keeps any out-of-range PasoInicial on a real step: 0..6 spans
                // Llave..Listo, so a value of 9 opens Listo and a negative value never gets here.
                _paso = (Paso)Math.Clamp(PasoInicial, 0, 6);
                _llave = "TESTTEST";
            }
        }

        // con el juego cerrado solo se puede salir; abierto, se vuelve al menú
        if (!Cerradura.Abierta)
        {
            // no hay a dónde volver, solo se elige entre escribirla o salir
            if (Ui.Boton(new Rectangle(Ui.Ancho - 150, 20, 130, 40), "SALIR", true, 16, false))
            { juego.Salir = true; return; }
        }
        else if (Ui.BotonVolverEsquina())
        {
            // la licencia válida abrió el camino que estaba trancado: ya no es un
            // requisito más, se vuelve como a cualquier parte del juego
            juego.VolverAlMenu();
            return;
        }

        switch (_paso)
        {
            case Paso.Llave: PasoLlave(juego); break;
            case Paso.Cuenta: PasoCuenta(); break;
            case Paso.Entrar: PasoEntrar(juego); break;
            case Paso.Olvide: PasoOlvide(); break;
            case Paso.Crear: PasoCrear(); break;
            case Paso.Nombre: PasoNombre(juego); break;
            case Paso.Listo: PasoListo(juego); break;
        }

        if (_ocupado) Ui.TextoCentrado("hablando con el servidor...", Ui.Alto - 96, 16, Paleta.Acento);
        else if (_error.Length > 0) Ui.TextoCentrado(_error, Ui.Alto - 96, 17, Paleta.Peligro);
        else if (_aviso.Length > 0) Ui.TextoCentrado(_aviso, Ui.Alto - 96, 17, Paleta.Bueno);
    }

    // ============ LA LLAVE, sola ============

    private void PasoLlave(Juego juego)
    {
        Ui.TextoCentrado("ACTIVA EL JUEGO", 56, 40, Paleta.Texto);
        Ui.TextoCentrado("escribe la llave que te dieron; despues entras o creas tu cuenta, y a jugar", 104, 16, Paleta.TextoTenue);

        bool conSesion = CuentaLocal.SesionAbierta;

        // la llave, sola y en mayúsculas para que se lea igual en todos lados, y dos caminos debajo:
        // entrar a una cuenta ya canjeada o pedir una gratis en el canal
        var caja = new Rectangle(Ui.Ancho / 2f - 330, 160, 660, 150);
        Marco(caja, "TU LLAVE");

        if (!_ocupado) EscribirLlave();
        // Pendiente mirrors the key every frame, so other code can read what is typed before it is
        // checked.
        Pendiente = _llave;
        var cajaLlave = new Rectangle(caja.X + 20, caja.Y + 44, 400, 62);
        Raylib.DrawRectangleRec(cajaLlave, Paleta.ConAlfa(Color.White, 0.05f));
        Raylib.DrawRectangleLinesEx(cajaLlave, 2, Paleta.Acento);
        // The placeholder is shown only while the key is empty.
        var texto = _llave.Length > 0 ? Licencia.LimpiarLlave(_llave) : "STAB-____-____";
        int ancho = Texto.Medir(texto, 34);
        Texto.Dibujar(texto, (int)(cajaLlave.X + cajaLlave.Width / 2 - ancho / 2f), (int)cajaLlave.Y + 16,
            34, _llave.Length > 0 ? Paleta.Texto : Paleta.ConAlfa(Paleta.TextoTenue, 0.5f));

        bool puedeSeguir = _llave.Length >= 8 && !_ocupado;
        var sigue = Ui.Boton(new Rectangle(caja.X + 440, caja.Y + 44, 200, 62), "CONTINUAR", puedeSeguir, 22);
        // puedeSeguir is tested again after the OR because Ui.Boton may report a click even with
        // its button disabled; this keeps a short key or a busy screen from starting a check.
        if ((sigue || (puedeSeguir && _nav.Confirmar())) && puedeSeguir) MirarLlave(conSesion);

        Texto.Dibujar("escribela o pegala con CTRL+V", (int)caja.X + 20, (int)caja.Y + 118, 13, Paleta.TextoTenue);

        // si ya la canjeó, que entre a su cuenta: su llave va con ella, no hay por que volver a escribirla
        var caja2 = new Rectangle(Ui.Ancho / 2f - 330, 330, 660, 62);
        Raylib.DrawRectangleLinesEx(caja2, 1, Paleta.ConAlfa(Paleta.Pared, 0.8f));
        Texto.Dibujar("¿YA CANJEASTE TU LLAVE EN UNA CUENTA?", (int)caja2.X + 20, (int)caja2.Y + 22, 15, Paleta.Texto);
        if (Ui.Boton(new Rectangle(caja2.X + 440, caja2.Y + 11, 200, 40), "ENTRAR", !_ocupado, 17, false))
        { _llave = ""; Pendiente = ""; Ir(Paso.Entrar); }

        // sin llave: el canal de Discord, que es donde se piden
        var caja3 = new Rectangle(Ui.Ancho / 2f - 330, 420, 660, 66);
        bool arriba = Raylib.CheckCollisionPointRec(Ui.Mouse, caja3);
        Raylib.DrawRectangleRec(caja3, Paleta.ConAlfa(Paleta.Acento, arriba ? 0.12f : 0.05f));
        Raylib.DrawRectangleLinesEx(caja3, arriba ? 2 : 1, arriba ? Paleta.Acento : Paleta.Pared);
        Texto.Dibujar("¿TODAVIA SIN LLAVE?  PIDELA GRATIS EN EL DISCORD", (int)caja3.X + 20, (int)caja3.Y + 14,
            17, arriba ? Paleta.Acento : Paleta.Texto);
        Texto.Dibujar(PaginaLlave + Idioma.T("  -  clic para abrirlo"), (int)caja3.X + 20, (int)caja3.Y + 40, 13, Paleta.TextoTenue);
        // The whole box is the link: a left click while the mouse is over it opens the Discord
        // page.
        if (arriba && Raylib.IsMouseButtonPressed(MouseButton.Left)) Raylib.OpenURL(PaginaLlave);

        Ui.Pie("Escribe o pega tu llave  |  ENTER o A para continuar");
    }

    /// <summary>Mira la llave. Sin sesión pasa a la cuenta; con sesión la canjea y se entra.</summary>
    private void MirarLlave(bool conSesion)
    {
        string llave = Licencia.LimpiarLlave(_llave);
        Empezar();
        // The check runs off the frame loop, so Correr keeps drawing "hablando con el servidor..."
        // while _ocupado is true; Terminar and Ir are then called from the worker thread, not the
        // frame.
        Task.Run(async () =>
        {
            string error = await Licencia.Ver(llave);
            if (error.Length > 0) { Terminar(error); return; }
            // Without a session the key is only checked here; it is redeemed later, by Entrar or
            // Crear, once there is an account.
            if (!conSesion) { Terminar(""); Ir(Paso.Cuenta); return; }

            string e = await CuentaLocal.Canjear(llave);
            // An error that contains "ya tiene" counts as success, so a key already on this
            // account still opens the game; every other error stops on screen.
            if (e.Length > 0 && !e.Contains("ya tiene")) { Terminar(e); return; }
            Terminar("");
            Ir(Paso.Listo);
        });
    }

    // ============ tiempo 2: la cuenta ============

    private void PasoCuenta()
    {
        Ui.TextoCentrado(Idioma.T("LLAVE VALIDA"), 56, 40, Paleta.Bueno);
        Ui.TextoCentrado(Idioma.T("ahora tu cuenta: la llave queda guardada en ella y te sigue a cualquier PC"), 104, 16, Paleta.TextoTenue);

        Ui.TextoCentrado(Idioma.T("¿TIENES CUENTA?"), 220, 26, Paleta.Texto);
        var siTiene = new Rectangle(Ui.Ancho / 2f - 330, 276, 310, 70);
        var noTiene = new Rectangle(Ui.Ancho / 2f + 20, 276, 310, 70);
        if (Ui.Boton(siTiene, Idioma.T("SI, ENTRAR"), _foco == 0, 22) || (_foco == 0 && _nav.Confirmar())) { Ir(Paso.Entrar); return; }
        if (Ui.Boton(noTiene, Idioma.T("NO, CREAR UNA"), _foco == 1, 22) || (_foco == 1 && _nav.Confirmar())) { Ir(Paso.Crear); return; }

        int dc = _nav.Horizontal();
        // The double modulo keeps the focus at 0 or 1 even when dc is negative: (0 - 1) % 2 = -1,
        // and (-1 + 2) % 2 = 1.
        if (dc != 0) _foco = ((_foco + dc) % 2 + 2) % 2;
        if (_nav.Volver()) Ir(Paso.Llave);

        Ui.Pie(Idioma.T("Izquierda / derecha para elegir  |  ENTER o A para seguir  |  ESC o B para volver"));
    }

    private void PasoEntrar(Juego juego)
    {
        Ui.TextoCentrado("ENTRA CON TU CUENTA", 56, 40, Paleta.Texto);
        Ui.TextoCentrado(_llave.Length > 0 ? "la llave se canjea en esta cuenta apenas entres" : "tu llave ya esta en la cuenta: con entrar alcanza", 104, 16, Paleta.TextoTenue);

        var box = new Rectangle(Ui.Ancho / 2f - 330, 160, 660, 250);
        Marco(box, "TU CUENTA");
        Campo(0, ref _correo, new Rectangle(box.X + 20, box.Y + 44, 620, 56), "CORREO", 80, false);
        Campo(1, ref _clave, new Rectangle(box.X + 20, box.Y + 112, 620, 56), "CONTRASEÑA", 40, true);

        // TAB cambia de campo; flechas también (con control o teclado)
        Teclas(campos: 2);

        bool puede = _correo.Length > 0 && _clave.Length > 0 && !_ocupado;
        // The same double guard applies here; it also ignores Confirmar while the controller
        // keyboard is open, since that confirmation belongs to the keyboard.
        if ((Ui.Boton(new Rectangle(box.X + 440, box.Y + 182, 200, 48), "ENTRAR", puede, 20) ||
            (puede && _nav.Confirmar() && !TecladoModal.Activo)) && puede)
            Entrar(juego);

        if (Ui.Boton(new Rectangle(box.X + 20, box.Y + 182, 260, 48), "OLVIDE MI CONTRASEÑA", !_ocupado, 14, false))
            Ir(Paso.Olvide);
        // con llave escrita se vuelve a la pregunta de la cuenta; sin llave, a escribirla
        if (_nav.Volver() && !TecladoModal.Activo) Ir(_llave.Length > 0 ? Paso.Cuenta : Paso.Llave);

        Ui.Pie("TAB cambia de campo  |  ENTER o A para entrar  |  ESC o B para volver");
    }

    private void Entrar(Juego juego)
    {
        // Copies are taken before Task.Run so the worker never reads fields the frame loop may
        // change while it runs.
        string correo = _correo, clave = _clave, llave = Licencia.LimpiarLlave(_llave);
        Empezar();
        Task.Run(async () =>
        {
            string error = await CuentaLocal.Entrar(correo, clave);
            if (error.Length > 0) { Terminar(error); return; }
            // An empty llave means the player came in through ENTRAR on the key screen, which
            // clears it; then the account has to carry a key already, checked through Latido and
            // LlaveOk.
            if (llave.Length > 0)
            {
                string e = await CuentaLocal.Canjear(llave);
                if (e.Length > 0 && !e.Contains("ya tiene")) { Terminar(e); return; }
            }
            else
            {
                // sin llave escrita: mira la cuenta y sigue si ya tiene
                await CuentaLocal.Latido();
                if (!CuentaLocal.LlaveOk) { Terminar("esa cuenta no tiene llave: vuelve y escribe la tuya"); return; }
            }

            // The server's name wins; the local name is kept only when the account returns none.
            juego.Nombre = CuentaLocal.Nombre.Length > 0 ? CuentaLocal.Nombre : juego.Nombre;
            Terminar("");
            Ir(Paso.Listo);
        });
    }

    // ------------------------------------------------------------------
    // ¿OLVIDASTE TU CONTRASEÑA? — el correo trae un código y con él se cambia
    // ------------------------------------------------------------------

    private void PasoOlvide()
    {
        Ui.TextoCentrado("RECUPERAR LA CONTRASEÑA", 56, 40, Paleta.Texto);
        Ui.TextoCentrado(_codigoPedido ? "te mandamos un codigo al correo: escribelo y elige una contraseña nueva" :
            "escribe tu correo y te mandamos un codigo", 104, 16, Paleta.TextoTenue);
        var box = new Rectangle(Ui.Ancho / 2f - 330, 160, 660, 318);
        Marco(box, "TU CUENTA");
        Campo(0, ref _correo, new Rectangle(box.X + 20, box.Y + 44, 620, 56), "CORREO", 80, false);
        if (!_codigoPedido)
        {
            bool listo = _correo.Length > 0 && !_ocupado;
            if (Ui.Boton(new Rectangle(box.X + 440, box.Y + 112, 200, 48), "MANDAR CODIGO", listo, 16) || (listo && _nav.Confirmar() && !TecladoModal.Activo))
            {
                string correo = _correo;
                Empezar();
                Task.Run(async () =>
                {
                    string e = await CuentaLocal.Olvide(correo);
                    if (e.Length > 0) { Terminar(e); return; }
                    // _foco = 1 puts the focus on the code field that shows up once the code has
                    // been sent.
                    _codigoPedido = true; _foco = 1; Terminar("");
                });
            }
            Teclas(1);
        }
        else
        {
            Campo(1, ref _codigo, new Rectangle(box.X + 20, box.Y + 112, 300, 56), "CODIGO", 12, false);
            Campo(2, ref _clave, new Rectangle(box.X + 20, box.Y + 180, 620, 56), "CONTRASEÑA NUEVA", 40, true);
            Teclas(campos: 3);
            bool listo = _codigo.Length > 0 && _clave.Length >= 4 && !_ocupado;
            if (Ui.Boton(new Rectangle(box.X + 440, box.Y + 250, 200, 48), "CAMBIARLA", listo, 18) || (listo && _nav.Confirmar() && !TecladoModal.Activo))
            {
                string correo = _correo, codigo = _codigo, clave = _clave;
                Empezar();
                Task.Run(async () =>
                {
                    string e = await CuentaLocal.Resetear(correo, codigo, clave);
                    if (e.Length > 0) { Terminar(e); return; }
                    _codigoPedido = false; _codigo = "";
                    Terminar("");
                    // _aviso is set after Terminar, and Ir only clears _error, so the notice
                    // survives into the Entrar step.
                    _aviso = "contraseña cambiada: entra con la nueva";
                    Ir(Paso.Entrar);
                });
            }
        }
        // Going back drops the sent-code state, so the next visit starts again with the email.
        if (_nav.Volver() && !TecladoModal.Activo) { _codigoPedido = false; Ir(Paso.Entrar); }
        Ui.Pie("TAB cambia de campo  |  ENTER o A para seguir  |  ESC o B para volver");
    }

    // ============ tiempo 3: crear la cuenta ============

    private void PasoCrear()
    {
        Ui.TextoCentrado("CREA TU CUENTA", 56, 40, Paleta.Texto);
        Ui.TextoCentrado("con tu correo y una contraseña; la llave queda guardada en la cuenta", 104, 16, Paleta.TextoTenue);

        var box = new Rectangle(Ui.Ancho / 2f - 330, 160, 660, 318);
        Marco(box, "TU CUENTA NUEVA");
        Campo(0, ref _correo, new Rectangle(box.X + 20, box.Y + 44, 620, 56), "CORREO", 80, false);
        Campo(1, ref _clave, new Rectangle(box.X + 20, box.Y + 112, 620, 56), "CONTRASEÑA", 40, true);
        Campo(2, ref _clave2, new Rectangle(box.X + 20, box.Y + 180, 620, 56), "REPITE LA CONTRASEÑA", 40, true);

        Teclas(campos: 3);

        bool puede = _correo.Length > 0 && _clave.Length > 0 && _clave2.Length > 0 && !_ocupado;
        if ((Ui.Boton(new Rectangle(box.X + 440, box.Y + 250, 200, 48), "CONTINUAR", puede, 20) ||
            (puede && _nav.Confirmar() && !TecladoModal.Activo)) && puede)
        {
            string n = _correo.Trim().ToLowerInvariant();
            // This is only a rough shape check on the trimmed, lowercased copy: at least 5
            // characters, one '@' and one '.'. The account is created later, in the name step,
            // with the untrimmed _correo.
            if (n.Length < 5 || !n.Contains('@') || !n.Contains('.')) _error = "escribe un correo valido";
            else if (_clave.Length < 4) _error = "la contraseña necesita al menos 4 caracteres";
            else if (_clave != _clave2) _error = "las contraseñas no coinciden";
            else { _error = ""; Ir(Paso.Nombre); }
        }
        if (_nav.Volver() && !TecladoModal.Activo) Ir(Paso.Cuenta);

        Ui.Pie("TAB cambia de campo  |  ENTER o A para seguir  |  ESC o B para volver");
    }

    private void PasoNombre(Juego juego)
    {
        Ui.TextoCentrado("¿COMO TE LLAMAS EN LA ARENA?", 56, 40, Paleta.Texto);
        Ui.TextoCentrado("es el nombre que van a ver tus rivales y el ranking; hasta 10 letras, unico", 104, 16, Paleta.TextoTenue);

        var box = new Rectangle(Ui.Ancho / 2f - 330, 180, 660, 190);
        Marco(box, "TU NOMBRE DE JUEGO");
        Campo(0, ref _nombre, new Rectangle(box.X + 20, box.Y + 50, 400, 62), "NOMBRE", 10, false, true);

        Teclas(campos: 1);

        // At least 2 non-space characters; Campo already caps the name at 10 and blocks spaces and
        // control characters.
        bool puede = _nombre.Trim().Length >= 2 && !_ocupado;
        if ((Ui.Boton(new Rectangle(box.X + 440, box.Y + 50, 200, 62), "CREAR CUENTA", puede, 18) ||
            (puede && _nav.Confirmar() && !TecladoModal.Activo)) && puede)
            Crear(juego);
        Texto.Dibujar("letras y numeros, sin espacios raros; se puede cambiar mas adelante", (int)box.X + 20, (int)box.Y + 128, 13, Paleta.TextoTenue);

        if (_nav.Volver() && !TecladoModal.Activo) Ir(Paso.Crear);

        Ui.Pie("ENTER o A para crear la cuenta  |  ESC o B para volver");
    }

    private void Crear(Juego juego)
    {
        string correo = _correo, clave = _clave, nombre = _nombre.Trim(), llave = Licencia.LimpiarLlave(_llave);
        Empezar();
        Task.Run(async () =>
        {
            // Crear receives the key and Canjear is still called right after; a "ya tiene" answer
            // from the second call is accepted, so both paths end in Listo.
            string error = await CuentaLocal.Crear(correo, clave, nombre, llave);
            if (error.Length > 0) { Terminar(error); return; }

            string e = await CuentaLocal.Canjear(llave);
            if (e.Length > 0 && !e.Contains("ya tiene")) { Terminar(e); return; }

            // On a new account the name typed here is the fallback when the server returns no
            // name.
            juego.Nombre = CuentaLocal.Nombre.Length > 0 ? CuentaLocal.Nombre : nombre;
            Terminar("");
            Ir(Paso.Listo);
        });
    }

    // ============ final: listo, ya se puede jugar ============

    private void PasoListo(Juego juego)
    {
        // _listoDesde is 0 outside this step; the first frame of Listo stamps the time, and after
        // 1.4 s the door opens and the stamp goes back to 0.
        if (_listoDesde <= 0) _listoDesde = (float)Raylib.GetTime();
        Ui.TextoCentrado("LISTO, A JUGAR", 250, 44, Paleta.Bueno);
        Ui.TextoCentrado(CuentaLocal.Nombre.Length > 0 ? "bienvenido, " + CuentaLocal.Nombre :
            "bienvenido", 310, 20, Paleta.Texto);
        if ((float)Raylib.GetTime() - _listoDesde > 1.4f)
        {
            // Keys and passwords are cleared before the game opens. _correo and _nombre are kept.
            Pendiente = "";
            _llave = _clave = _clave2 = _codigo = ""; _listoDesde = 0;
            juego.LlaveLista = true;              // puerta abierta: se entra al menú
        }
    }

    // ---- ayudantes ----

    private void Ir(Paso paso) { _paso = paso; _foco = 0; _error = ""; }
    private void Empezar() { _ocupado = true; _error = ""; _aviso = ""; }
    private void Terminar(string error) { _ocupado = false; _error = error; }
    private static void Marco(Rectangle caja, string titulo)
    {
        Raylib.DrawRectangleLinesEx(caja, 1, Paleta.Acento);
        Texto.Dibujar(titulo, (int)caja.X + 20, (int)caja.Y + 14, 12, Paleta.Acento);
    }

    /// <summary>TAB cambia de campo; flechas también. Con el teclado del mando abierto no hace nada.</summary>
    private void Teclas(int campos)
    {
        if (TecladoModal.Activo) return;           // el teclado grande del mando es el que manda
        // TAB only moves forward and wraps to the first field.
        if (Raylib.IsKeyPressed(KeyboardKey.Tab)) _foco = (_foco + 1) % campos;
        // Con una caja escribiendo, W y S son letras: mueven TAB, las flechas y el mando.
        int delta = Raylib.IsKeyDown(KeyboardKey.W) || Raylib.IsKeyDown(KeyboardKey.S) ? 0 : _nav.Vertical();
        // The same wrap with any number of fields: with 3 fields, moving up from 0 gives ((0 - 1)
        // % 3 + 3) % 3 = 2.
        if (delta != 0) _foco = ((_foco + delta) % campos + campos) % campos;
    }

    /// <summary>Caja de texto propia: dibuja, cambia de foco al pasarle el mouse y, mientras tiene
    /// el foco del teclado, captura las letras, borra y pega con Ctrl+V.</summary>
    private void Campo(int cual, ref string valor, Rectangle caja, string etiqueta, int largo, bool secreto, bool grande = false)
    {
        bool enfocado = _foco == cual;
        if (Raylib.CheckCollisionPointRec(Ui.Mouse, caja) && Raylib.IsMouseButtonPressed(MouseButton.Left))
        { _foco = cual; enfocado = true; }

        Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, enfocado ? 0.08f : 0.04f));
        Raylib.DrawRectangleLinesEx(caja, 2, enfocado ? Paleta.Acento : Paleta.ConAlfa(Paleta.TextoTenue, 0.5f));
        Texto.Dibujar(etiqueta, (int)caja.X + 14, (int)caja.Y + 6, 12, Paleta.TextoTenue);

        long id = Ui.Id("activacion", cual);
        // A controller keyboard that has finished takes priority over typing: the result is
        // applied only if it was accepted, and it is cut to largo.
        if (TecladoModal.Termino(id, out bool listo))
        {
            if (listo) valor = TecladoModal.Texto.Length > largo ? TecladoModal.Texto[..largo] : TecladoModal.Texto;
        }
        else if (enfocado && !_ocupado && Dispositivos.HayControl && !TecladoModal.Activo && _nav.Confirmar())
        {
            // con control no se escribe en la caja: se abre el teclado y manda el mando
            TecladoModal.Abrir(id, valor, largo, etiqueta, secreto);
        }
        else if (enfocado && !_ocupado && !TecladoModal.Activo)
        {
            int c;
            while ((c = Raylib.GetCharPressed()) > 0)
                if (c >= 33 && c < 127 && valor.Length < largo) valor += (char)c;   // sin espacios
            if (Raylib.IsKeyPressed(KeyboardKey.Backspace) && valor.Length > 0)
                valor = valor[..^1];
            if (Raylib.IsKeyDown(KeyboardKey.LeftControl) && Raylib.IsKeyPressed(KeyboardKey.V))
            {
                // Pasting replaces the whole value, filtered to the same range as typing and cut
                // to largo.
                string pegado = new(((Raylib.GetClipboardText_() ?? "")).Where(ch => ch >= '!' && ch < 127).ToArray());
                valor = pegado.Length > largo ? pegado[..largo] : pegado;
            }
        }

        int sizeTexto = grande ? 30 : 22;
        var mostrado = secreto ? new string('•', valor.Length) : valor;
        // A non-empty secret is always drawn with '*'; the '•' string only stands when the value
        // is empty, and then it is empty too.
        if (secreto && valor.Length > 0) mostrado = new string('*', valor.Length);
        // The cursor blinks twice a second: the whole number of half-seconds picks on or off.
        bool cursor = enfocado && (int)(Raylib.GetTime() * 2) % 2 == 0 && !TecladoModal.Activo;
        Texto.Dibujar(mostrado + (cursor ? "_" : ""), (int)caja.X + 14, (int)caja.Y + 24, sizeTexto, Paleta.Texto);
    }

    /// <summary>Teclas que van armando la llave a medida que se escriben: solo letras y números,
    /// siempre en mayúsculas, en el grupo correcto. Con CTRL+V pega y recoge lo que sirve.</summary>
    private void EscribirLlave()
    {
        int c;
        while ((c = Raylib.GetCharPressed()) > 0)
        {
            // The key tops out at 8 characters; once it is full, the rest of this frame's keys are
            // not read.
            if (_llave.Length >= 8) break;
            if (char.IsAsciiLetterOrDigit((char)c)) _llave += char.ToUpperInvariant((char)c);
        }
        if (Raylib.IsKeyPressed(KeyboardKey.Backspace) && _llave.Length > 0) _llave = _llave[..^1];
        // Pasting replaces the typed key instead of appending to it.
        if (Raylib.IsKeyDown(KeyboardKey.LeftControl) && Raylib.IsKeyPressed(KeyboardKey.V))
            _llave = SoloLlave(Raylib.GetClipboardText_() ?? "");
    }

    /// <summary>Recoge del pegado solo lo que sirve ("STAB-54DS-4NA3" → "54DS4NA3"): letras y
    /// números en mayúsculas, sin el prefijo de marca y sin pasarse de largo.</summary>
    internal static string SoloLlave(string pegado)
    {
        string limpio = new(pegado.ToUpperInvariant().Where(char.IsAsciiLetterOrDigit).ToArray());
        // The prefix is stripped only after removing dashes and uppercasing, so "stab-54ds-4na3"
        // gives "54DS4NA3" as well; a key whose own characters begin with STAB would also lose
        // them.
        if (limpio.StartsWith("STAB", StringComparison.Ordinal))
            limpio = limpio[4..];
        // Anything past 8 characters is cut, matching the typing limit.
        return limpio.Length <= 8 ? limpio : limpio[..8];
    }
}
