/*
 * Turns the command-line arguments into one Opciones value in a single left-to-right pass. An
 * option that takes a value reads the next argument by advancing the loop index, so that value is
 * never tried as a switch. A word that matches no case is skipped, and so is the value of an
 * option left with nothing after it. Many switches don't touch the returned record: they write
 * static hooks on screen, network and simulation classes as they are read, so those settings take
 * effect even if the result is discarded. The --pantalla helpers at the bottom work the same way:
 * they set a static on the target screen, then return the Vista to start in.
 */
using System.Net;
using System.Runtime.Versioning;


namespace Stab;

/// <summary>
/// Lo que llega por línea de comando. `--captura` guarda el fotograma en un PNG y cierra: es como
/// miramos la pantalla sin tener que sentarnos frente a ella.
/// </summary>
public sealed record Opciones
{
    /// <summary>
    /// Width and height start at 1280x720. --ancho and --alto pass the current value as the
    /// fallback, so "--ancho abc" keeps whatever width was there before.
    /// </summary>
    public int Ancho = 1280;
    public int Alto = 720;
    /// <summary>
    /// Color, Skin and Sombrero stay null unless their option comes with a value. A value that
    /// isn't an integer becomes 0, not null.
    /// </summary>
    public int? Color = null;
    public int? Skin = null;
    public int? Sombrero = null;
    public string Nombre = null;
    public string CarpetaSprites = "";
    public bool Automatico = false;
    public Modo? Modo = null;
    /// <summary>
    /// Both --controles/--sprites and --pantalla write this field. When several appear, the last
    /// one read wins because each one just overwrites it.
    /// </summary>
    public Vista? Pantalla = null;
    public string CodigoSala = null;
    public string Codigo = null;
    /// <summary>
    /// Filled only by --unirse-a. It is null when that option is absent or its text isn't exactly
    /// one "address:port" pair that parses.
    /// </summary>
    public IPEndPoint Directo = null;
    public string Captura = null;
    /// <summary>
    /// --cuadros also raises CuadrosSueltos, so an explicit count can be told apart from this
    /// default even when both are 120.
    /// </summary>
    public int CuadrosCaptura = 120;
    /// <summary>
    /// These start at -1 and keep it while their option is absent. --captura-campeon and
    /// --captura-clavado store 30 and 10 even with no value after them, but --captura-perdedor
    /// changes nothing without a value.
    /// </summary>
    public int CuadrosCampeon = -1;
    public int CuadrosPerdedor = -1;
    public string[] Recortar = null;
    public string[] Convertir = null;
    /// <summary>
    /// This stays 0 until --captura-cortina appears. That option stores the parsed fraction, or 0.5
    /// when the value is missing or not a number.
    /// </summary>
    public float CortinaMinima = 0;
    public int CuadrosClavado = -1;
    public int CapturaSaltar = 0;
    public int PruebaModos = 0;
    public int Estadisticas = 0;
    public string Csv = "estadisticas.csv";
    public int PartidosFutbol = 0;
    public string CapturaTras = null;
    /// <summary>
    /// --prueba sets 5 and --partidas sets its number, with 5 if it can't be read. Whichever comes
    /// later on the command line wins.
    /// </summary>
    public int Partidas = 0;
    public bool Detallado = false;
    public bool Diagnostico = false;
    public bool Servidor = false;
    public bool Desinstalar = false;
    public bool Instalar = false;
    public bool InstalarYAbrir = false;
    public string Iconos = null;
    public string Hoja = null;
    public bool Pausa = false;
    public int PausaActo = -1;
    public bool CuadrosSueltos = false;
    public bool SinSonido = false;
    /// <summary>
    /// -1 means --idioma was not given. Otherwise any value starting with "en", in any case, gives
    /// 1 ("EN-us" → 1) and anything else gives 0.
    /// </summary>
    public int Idioma = -1;
    public int? Mapa = null;
    public int ModoJuego = 0;
    /// <summary>
    /// --poder falls back to -1, so an unreadable value looks the same as leaving the option out.
    /// </summary>
    public int Poder = -1;
    public bool LocalModos = false;
    public bool IntentarModos = false;
    /// <summary>
    /// Set by --tutorial. It is also set by --pausa-acto, --tutorial-escena, --captura-acto and
    /// --tutorial-cumplir, but by those four only when a value follows them.
    /// </summary>
    public bool Tutorial = false;
    public int TutorialEscena = 0;
    public float TutorialCumplir = 0;
    public int CapturaActo = -1;
    public string Libreta = null;

    /// <summary>
    /// Writes the starting step of PantallaLlave as a side effect, then returns Vista.Llave.
    /// Because it sits inside a switch expression, it runs only for the --pantalla arm that
    /// matched.
    /// </summary>
    static Vista PasoDeLlave(int paso)
    {
        PantallaLlave.PasoInicial = paso;
        return Vista.Llave;
    }

    public static Opciones Leer(string[] a)
    {
        Opciones o = new();
        // Arms that consume a value use a[++i], so the loop's own i++ then moves past that value
        // to the next option.
        for (int i = 0; i < a.Length; i++)
        {
            // Option names match exactly and are case-sensitive. An argument that matches no case
            // is skipped without error.
            switch (a[i])
            {
                case "--practica": o.Modo = Stab.Modo.Practica; break;
                case "--duo": o.Modo = Stab.Modo.Duo; break;
                case "--controles": o.Pantalla = Vista.Controles; break;
                case "--sprites":
                    // Most value options use this i + 1 < a.Length guard. If the option is the
                    // last argument it does nothing, so here Pantalla and CarpetaSprites stay
                    // untouched.
                    if (i + 1 < a.Length) { o.Pantalla = Vista.Sprites; o.CarpetaSprites = a[++i]; }
                    break;
                case "--anfitrion": o.Modo = Stab.Modo.Crear; break;
                case "--auto": o.Automatico = true; break;
                case "--unirse":
                    // The room code goes through CodigoSala.Normalizar before it is stored, just
                    // as --codigo does.
                    if (i + 1 < a.Length) { o.Modo = Stab.Modo.Unirse; o.CodigoSala = Stab.CodigoSala.Normalizar(a[++i]); }
                    break;
                case "--unirse-a":
                    // IP:puerto del anfitrión. Sin emparejamiento de por medio, para probar en una
                    // sola máquina.
                    if (i + 1 < a.Length)
                    { o.Modo = Stab.Modo.Unirse; o.CodigoSala ??= "TEST2"; o.Directo = LeerDireccion(a[++i]); }
                    break;
                case "--nombre":
                    if (i + 1 < a.Length) o.Nombre = a[++i];
                    break;
                case "--sombrero":
                    if (i + 1 < a.Length) o.Sombrero = Entero(a[++i], 0);
                    break;
                case "--color":
                    if (i + 1 < a.Length) o.Color = Entero(a[++i], 0);
                    break;
                case "--skin":
                    if (i + 1 < a.Length) o.Skin = Entero(a[++i], 0);
                    break;
                case "--ancho":
                    if (i + 1 < a.Length) o.Ancho = Entero(a[++i], o.Ancho);
                    break;
                case "--alto":
                    if (i + 1 < a.Length) o.Alto = Entero(a[++i], o.Alto);
                    break;
                case "--captura":
                    if (i + 1 < a.Length) o.Captura = a[++i];
                    break;
                case "--vista-mouse":
                    // From here on, many flags set statics on other classes instead of fields of
                    // o. Those values persist for the rest of the process.
                    Ui.MouseForzado = true;
                    break;
                case "--confirmar-salir":
                    PantallaOnline.SalirDePrueba = true;
                    break;
                case "--enfriando":
                    PantallaOnline.EnfriandoDePrueba = true;
                    break;
                case "--aviso-privada":
                    PantallaOnline.AvisoPrivadaDePrueba = true;
                    break;
                case "--confirmar-privada":
                    PantallaOnline.ConfirmarPrivadaDePrueba = true;
                    break;
                case "--sala-cortada":
                    PantallaOnline.CortadaDePrueba = true;
                    break;
                case "--orden-ranking":
                    PantallaOnline.OrdenDePrueba = true;
                    break;
                case "--cerrar-sesion":
                    PantallaOnline.CerrarSesionDePrueba = true;
                    break;
                case "--ordenado":
                    // These four options take a number and fall back to 1 when it can't be parsed.
                    // Each is ignored when nothing follows it.
                    if (i + 1 < a.Length) PantallaOnline.OrdenadoDePrueba = Entero(a[++i], 1);
                    break;
                case "--perfil-puesto":
                    if (i + 1 < a.Length) PantallaOnline.PerfilPuestoDePrueba = Entero(a[++i], 1);
                    break;
                case "--menu-asiento":
                    if (i + 1 < a.Length) PantallaOnline.MenuAsientoDePrueba = Entero(a[++i], 1);
                    break;
                case "--pedir-asiento":
                    if (i + 1 < a.Length) PantallaOnline.PedirAsientoDePrueba = Entero(a[++i], 1);
                    break;
                case "--captura-tras":
                    if (i + 1 < a.Length) o.CapturaTras = a[++i];
                    break;
                case "--captura-saltar":
                    if (i + 1 < a.Length) o.CapturaSaltar = Entero(a[++i], 0);
                    break;
                case "--captura-campeon":
                    // Unlike most options, this one consumes the next argument whenever there is
                    // one, even if it is another option. "--captura-campeon --auto" stores 30, and
                    // --auto is never read as a switch.
                    o.CuadrosCampeon = i + 1 < a.Length ? Entero(a[++i], 30) : 30;
                    break;
                case "--captura-perdedor":
                    if (i + 1 < a.Length) o.CuadrosPerdedor = Entero(a[++i], 30);
                    break;
                case "--recortar":
                    // This needs four following arguments. Array initializer elements are
                    // evaluated left to right, so they land in command-line order. With fewer than
                    // four left, nothing is consumed, and the remaining words are read as options.
                    if (i + 4 < a.Length) o.Recortar = new[] { a[++i], a[++i], a[++i], a[++i] };
                    break;
                case "--convertir":
                    if (i + 2 < a.Length) o.Convertir = new[] { a[++i], a[++i] };
                    break;
                case "--captura-cortina":
                    // The && short-circuits, so with no argument left TryParse never runs and 0.5
                    // is used. Parsing is culture-invariant, so "0.25" reads as a quarter whatever
                    // the machine's locale.
                    o.CortinaMinima = i + 1 < a.Length && float.TryParse(a[++i],
                        System.Globalization.CultureInfo.InvariantCulture, out float corMin)
                            ? corMin : 0.5f;
                    break;
                case "--captura-clavado":
                    o.CuadrosClavado = i + 1 < a.Length
                        ? Entero(a[++i], 10) : 10;
                    break;
                case "--sin-clip":
                    Repeticion.SinClipDePrueba = true;
                    break;
                case "--campeon-fichas":
                    if (i + 1 < a.Length) Hud.FichasForzadas = Entero(a[++i], 1);
                    break;
                case "--cuadros":
                    if (i + 1 < a.Length) { o.CuadrosCaptura = Entero(a[++i], 120); o.CuadrosSueltos = true; }
                    break;
                case "--codigo":
                    if (i + 1 < a.Length) o.Codigo = Stab.CodigoSala.Normalizar(a[++i]);
                    break;
                case "--prueba": o.Partidas = 5; break;
                case "--modos":
                    // This works like --captura-campeon: the value is 2 when nothing follows or
                    // the value can't be read.
                    o.PruebaModos = i + 1 < a.Length ? Entero(a[++i], 2) : 2;
                    break;
                case "--futbol":
                    if (i + 1 < a.Length) o.PartidosFutbol = Entero(a[++i], 100);
                    break;
                case "--partidas":
                    if (i + 1 < a.Length) o.Partidas = Entero(a[++i], 5);
                    break;
                case "--detallado": o.Detallado = true; break;
                case "--red": o.Diagnostico = true; break;
                case "--servidor": o.Servidor = true; break;
                case "--desinstalar": o.Desinstalar = true; break;
                case "--instalar": o.Instalar = true; break;
                case "--instalar-y-abrir": o.InstalarYAbrir = true; break;
                case "--pausa": o.Pausa = true; break;
                case "--pausa-acto":
                    if (i + 1 < a.Length) { o.Tutorial = true; o.PausaActo = Entero(a[++i], 0); }
                    break;
                case "--sin-sonido": o.SinSonido = true; break;
                case "--idioma-faltantes": Stab.Idioma.AnotarFaltantes = true; break;
                case "--idioma":
                    if (i + 1 < a.Length)
                        o.Idioma = a[++i].ToLowerInvariant().StartsWith("en") ? 1 : 0;
                    break;
                case "--mapa":
                    if (i + 1 < a.Length) o.Mapa = Entero(a[++i], 0);
                    break;
                case "--modo-juego":
                    if (i + 1 < a.Length) o.ModoJuego = Entero(a[++i], 0);
                    break;
                case "--poder":
                    if (i + 1 < a.Length) o.Poder = Entero(a[++i], -1);
                    break;
                case "--dificultad-bots":
                    if (i + 1 < a.Length) Juego.DificultadBotsDePrueba = Entero(a[++i], -1);
                    break;
                case "--reloj-equipos":
                    if (i + 1 < a.Length) Simulacion.RelojEquiposDePrueba = Entero(a[++i], 0);
                    break;
                case "--goles-inicio":
                    // "l1,r1": los goles con los que arranca el campeonato.
                    if (i + 1 < a.Length)
                    {
                        var p = a[++i].Split(',');
                        if (p.Length == 2)
                            Simulacion.GolesInicioDePrueba = [Entero(p[0], 0), Entero(p[1], 0)];
                    }
                    break;
                case "--solo-bots":
                    PantallaModosLocal.SoloBotsDePrueba = true;
                    break;
                case "--fingir-mando":
                    PantallaModosLocal.MandoDePrueba = true;
                    break;
                case "--salir-local":
                    PantallaModosLocal.SalirDePrueba = true;
                    break;
                case "--master-mando":
                    PantallaModosLocal.MasterConMando = true;
                    break;
                case "--con-teclado":
                    PantallaModosLocal.ArrancarConTeclado = true;
                    break;
                case "--listo-ya":
                    PantallaModosLocal.ListoDePrueba = true;
                    break;
                case "--tip-modo":
                    if (i + 1 < a.Length) PantallaModosLocal.TipDePrueba = Entero(a[++i], 0);
                    break;
                case "--foco":
                    if (i + 1 < a.Length) PantallaModosLocal.FocoDePrueba = Entero(a[++i], 0);
                    break;
                case "--carta":
                    if (i + 1 < a.Length) PantallaModosLocal.CartaDePrueba = Entero(a[++i], 0);
                    break;
                case "--escribir":
                    PantallaModosLocal.EscribirDePrueba = true;
                    break;
                case "--nombres":
                    // --nombres and --borrar-nombre also raise the flags of the simpler options
                    // above them, so each one includes the flags before it.
                    PantallaModosLocal.EscribirDePrueba = true;
                    PantallaModosLocal.LibretaDePrueba = true;
                    break;
                case "--borrar-nombre":
                    PantallaModosLocal.EscribirDePrueba = true;
                    PantallaModosLocal.LibretaDePrueba = true;
                    PantallaModosLocal.BorrarDePrueba = true;
                    break;
                case "--modal-bots":
                    if (i + 1 < a.Length) PantallaModosLocal.BotsDePrueba = Entero(a[++i], 1);
                    break;
                case "--local-modos": o.LocalModos = true; break;
                case "--estadisticas":
                    if (i + 1 < a.Length) o.Estadisticas = Entero(a[++i], 10);
                    break;
                case "--csv":
                    if (i + 1 < a.Length) o.Csv = a[++i];
                    break;
                case "--intentar-modos": o.IntentarModos = true; break;
                case "--tutorial":
                    o.Tutorial = true;
                    break;
                case "--tutorial-escena":
                    if (i + 1 < a.Length)
                    {
                        o.Tutorial = true;
                        o.TutorialEscena = Entero(a[++i], 1);
                    }
                    break;
                case "--captura-acto":
                    if (i + 1 < a.Length)
                    {
                        o.Tutorial = true;
                        o.CapturaActo = Entero(a[++i], 0);
                    }
                    break;
                case "--tutorial-cumplir":
                    if (i + 1 < a.Length)
                    {
                        o.Tutorial = true;
                        // Parses with NumberStyles.Float in the invariant culture: "1.5" → 1.5f,
                        // and an unreadable value → 2f.
                        o.TutorialCumplir = float.TryParse(a[++i],
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : 2f;
                    }
                    break;
                case "--iconos":
                    if (i + 1 < a.Length) o.Iconos = a[++i];
                    break;
                case "--hoja":
                    if (i + 1 < a.Length) o.Hoja = a[++i];
                    break;
                case "--libreta":
                    if (i + 1 < a.Length) o.Libreta = a[++i];
                    break;
                case "--red-local":
                    // STUN, router y red local en esa máquina, en sus puertos de siempre.
                    if (i + 1 < a.Length && IPAddress.TryParse(a[++i], out var aqui))
                    {
                        // The same parsed address is used for both STUN entries, the router search
                        // endpoint and the LAN broadcast target. An address that doesn't parse is
                        // still consumed and nothing changes.
                        Stun.Servidores = [(aqui.ToString(), 3478), (aqui.ToString(), 3479)];
                        Enrutador.Busqueda = new IPEndPoint(aqui, 1900);
                        DirectorioLan.Difusion = aqui;
                    }
                    break;
                case "--pantalla":
                    // Escenas fuera del menú para poder retratarlas. El nombre va en minúsculas.
                    if (i + 1 < a.Length) o.Pantalla = a[++i].ToLowerInvariant() switch
                    {
                        "seleccion" => Vista.Seleccion,
                        "controles" => Vista.Controles,
                        "duo" => Vista.SeleccionDuo,
                        "instalar" => Vista.Instalar,
                        "conexion" => Vista.Diagnostico,
                        "mapa" => Vista.Mapa,
                        "llave" => Vista.Llave,
                        "local" => Vista.MenuLocal,
                        "llave-cuenta" => PasoDeLlave(1),
                        "llave-entrar" => PasoDeLlave(2),
                        "llave-nuevo" => PasoDeLlave(4),
                        "llave-nombre" => PasoDeLlave(5),
                        "actualizar" => Vista.Actualizar,
                        "ajustes" => Vista.Ajustes,
                        "teclas" => AbrirTeclas(),
                        "teclas-mando" => AbrirTeclas(1),
                        "comojugamos" => AbrirComoJugamos(),
                        "comojugamos-teclado" => AbrirComoJugamos(conTeclado: true),
                        "comojugamos-paleta" => AbrirComoJugamos(conPaleta: true),
                        "modoslocal" => Vista.ModosLocal,
                        "arenas" => AbrirArenas(),
                        "arenas-buscar" => AbrirArenas(buscando: true),
                        "online" => Vista.MenuOnline,
                        "sala" => Vista.Sala,
                        "aviso-nombre" => AbrirAvisoNombre(),
                        "aviso-privada" => AbrirAvisoPrivada(),
                        "demo" => AbrirCartelDemo(),
                        "despedida" => AbrirDespedida(true),
                        "despedida-perdiste" => AbrirDespedida(false),
                        var s when s.StartsWith("stabonline") => MaquetaOnline(s),
                        _ => Vista.Menu,
                    };
                    break;
            }
        }
        return o;
    }

    static Vista AbrirAvisoNombre()
    {
        // Raises the name modal, then starts on the main menu.
        ModalNombre.Forzar();
        return Vista.Menu;
    }

    static Vista AbrirAvisoPrivada()
    {
        // Forces the private-room notice up (in its plain wording, not the leader's), then sends
        // the run to the online gate at the "crear" zone.
        ModalSalaPrivada.Forzar(porElLider: false);
        // La compuerta del online: el aviso solo se ve desde ahí.
        return MaquetaOnline("stabonline-crear");
    }

    static Vista AbrirDespedida(bool gano)
    {
        // gano is true for "despedida" and false for "despedida-perdiste". Both start on the main
        // menu.
        CartelTutorial.Forzar(gano);
        return Vista.Menu;
    }

    static Vista AbrirCartelDemo()
    {
        // Raises the demo notice, then opens the online gate in the "modos" zone.
        CartelDemo.Forzar();
        return MaquetaOnline("stabonline-modos");
    }

    /// <summary>`arenas`: la pestaña Arenas del modoslocal. `arenas-buscar`, con la búsqueda ya
    /// arrancada.</summary>
    static Vista AbrirArenas(bool buscando = false)
    {
        // Both flags are assigned, so "arenas" after "arenas-buscar" turns the search back off.
        // The last --pantalla read decides.
        PantallaModosLocal.ArrancarEnArena = true;
        PantallaModosLocal.ArrancarBuscando = buscando;
        return Vista.ModosLocal;
    }

    /// <summary>La ventanita de las teclas sobre los ajustes, en la pestaña pedida (-1 la de por
    /// defecto, 1 la del mando).</summary>
    static Vista AbrirTeclas(int pestana = -1)
    {
        // pestana is -1 for "teclas" and 1 for "teclas-mando". The returned Vista.Ajustes is the
        // screen the modal opens over.
        ModalTeclas.Abrir(pestana);
        return Vista.Ajustes;
    }

    /// <summary>`comojugamos`: las disposiciones por las que pasa la pantalla, para
    /// no tener que capturarlas accionando la tecla misma.</summary>
    static Vista AbrirComoJugamos(bool conTeclado = false, bool conPaleta = false)
    {
        // Both flags are assigned, not only raised. So "--con-teclado --pantalla comojugamos" ends
        // with ArrancarConTeclado false, while the reverse order leaves it true.
        PantallaModosLocal.ArrancarConTeclado = conTeclado;
        PantallaModosLocal.ArrancarConPaleta = conPaleta;
        return Vista.ModosLocal;
    }

    /// <summary>
    /// La compuerta del online. El nombre tras el guion es el de la zona de arranque.
    /// </summary>
    static Vista MaquetaOnline(string texto)
    {
        // "stabonline-crear" gives the zone "crear", and "stabonline-a-b" gives "a-b", because
        // only the first dash counts. "stabonline" has no dash and gives "".
        int guion = texto.IndexOf('-');
        PantallaOnline.ZonaDeArranque = guion < 0 ? "" : texto[(guion + 1)..];
        return Vista.Online;
    }

    /// <summary>
    /// A value such as "12abc" or "" returns the fallback. Surrounding spaces and a leading sign
    /// are accepted, so " -3 " gives -3.
    /// </summary>
    static int Entero(string texto, int porDefecto) =>
        int.TryParse(texto, out int r) ? r : porDefecto;

    static IPEndPoint? LeerDireccion(string texto)
    {
        string[] partes = texto.Split(':');
        return partes.Length == 2 && IPAddress.TryParse(partes[0], out var ip)
            && int.TryParse(partes[1], out int puerto) ? new IPEndPoint(ip, puerto) : null;
    }
}
