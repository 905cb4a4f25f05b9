using System;

namespace Stab;

public static class Ajustes {
    public const int AnchoVentana = 1280;
    public const int AltoVentana = 720;
    public const string Titulo = "STAB YOUR FRIENDS";

    // Arena en azulejos chicos, como los mapas de Stumble Guys; el 16:9 se reparte
    // solo, asi que la arena se ve igual en cualquier ventana.
    public const int Azulejo = 50;
    /// <summary>
    /// A 32 px sprite times 3.125 comes to 100 px of arena, which is two 50 px tiles. Sprite-based
    /// sizes such as RadioCupula scale with this value.
    /// </summary>
    public const float PixelArte = 3.125f; // un pixel de sprite = 3.125 px de arena
    /// <summary>
    /// 1600 x 900 keeps the 16:9 ratio of the 1280 x 720 window, so the arena scales evenly without
    /// bars. The width and height must stay multiples of Azulejo.
    /// </summary>
    public const float AnchoArena = 1600f; // 32 azulejos
    public const float AltoArena = 900f; // 18 azulejos
    public const int TicksPorSegundo = 60;
    /// <summary>
    /// The simulation always advances in steps of 1/60 s, whatever the frame rate.
    /// </summary>
    public const float PasoFijo = 1f / TicksPorSegundo;
    /// <summary>
    /// This caps the catch-up after a slow frame at 5 steps (about 83 ms of game time). Any
    /// remaining time is dropped instead of piling up, which keeps a long stall from turning into a
    /// burst of steps.
    /// </summary>
    public const int MaxTicksPorCuadro = 5;

    // Jugador
    public const float VelocidadJugador = 220f; // px/segundo
    public const float RadioJugador = 16f;
    public const int VidasIniciales = 3;
    public const int VidasEquipos = 2; // vidas de cada equipo en el modo por equipos
    public const float InmunidadTrasGolpe = 2f;

    // Luego de recibir un golpe, el jugador queda empujado hacia atras.
    public const float EmpujeTrasGolpe = 260f; // px/segundo
    public const float RozamientoEmpuje = 8f;

    // Habilidades: esquive y bloqueo.
    public const float DistanciaEsquive = 240f;
    public const float DuracionEsquive = 0.22f;
    public const float InvulnerableEsquive = 0.18f;
    public const float EnfriamientoEsquive = 1.2f;
    public const float DuracionBloqueo = 0.16f;
    public const float EnfriamientoBloqueo = 2.4f;
    public const float RadioBloqueo = 24f;     // alcance de la parada, desde sus centros
    /// <summary>
    /// The same value as π/2. It is written as a literal so it can stay a const.
    /// </summary>
    public const float ArcoBloqueo = 1.5707964f; // 90°
    public const float ImpulsoDevuelto = 1.2f;
    public const float VelocidadCuchillo = 900f;
    public const float AlcanceCuchillo = 700f;
    /// <summary>
    /// Derived from the full range rather than AlcanceCuchillo, so if AlcanceCuchillo changes, this
    /// value has to be updated by hand.
    /// </summary>
    public const float AlcanceRelevo = 700f / 3f; // un cuchillo izado llega 1/3 tan lejos
    public const float LargoArma = 46f;
    public const float RadioArma = 9f;          // el cuchillo arrojado, para pegar con el
    public const float RadioMano = 13.6f;       // la mano
    public const float LargoCuchillo = 34f;     // el arma en la mano
    public const float GiroCuchillo = 28f;      // giro propio del cuchillo en el aire
    public const float DistanciaRecoger = 34f;
    public const float DemoraRecoger = 0.3f; // pausa breve tras tirar, antes de poder agarrar de nuevo

    // Offset del lanzamiento: desde el centro del personaje hasta el costado
    // del cuchillo, para que ambos sprites (radio 16 px) queden pegados al
    // salir en vez de solaparse encima del jugador que lo tiro.
    public const float OffsetLanzamiento = 22f;

    // Animacion de los personajes; la velocidad (idle o caminar) y el frame
    // salen de la deslizada real, no de las teclas que se apretan.
    public const float RitmoIdle = 10f;
    public const float RitmoCaminar = 14f;
    /// <summary>
    /// The gap between 15 and 45 px/s keeps the animation from flickering between idle and walking
    /// around a single threshold.
    /// </summary>
    public const float VelocidadCaminando = 45f; // px/s de deslizada para contar como caminar
    public const float VelocidadQuieto = 15f; // px/s por debajo de la cual no se mueve
    public const float VentanaAnimacion = 0.08f;

    // Menus y juego.
    public const int LargoNombre = 10;
    public const int LargoIdCuenta = 16;

    public const float CuentaRegresiva = 3f;
    public const float CuentaEntreRondas = 2.8f; // corto: el modo no debe perder momentum

    public const float EscudoCada = 15f; // segundos entre escudos
    public const float AvisoEscudo = 3f; // segundos de cartel antes de entregarlo
    public const float SubidaEscudo = 0.55f; // segundos para crecer de la nada a su tamano

    // La burbuja mide lo mismo sea cual sea el personaje: 38 px de sprite.
    public const int CupulaEnPixeles = 38;
    /// <summary>
    /// 38 sprite pixels at 3.125 px each is 118.75 px across, so the radius is 59.375. The dome
    /// size follows PixelArte, not the character's radius.
    /// </summary>
    public const float RadioCupula = CupulaEnPixeles * PixelArte / 2f; // 59.375

    /// <summary>
    /// Tied to RadioCupula so a spawned shield lands exactly on the edge of the bubble. Changing
    /// the bubble size also moves where it spawns.
    /// </summary>
    public const float DistanciaEscudo = RadioCupula; // cuando nace ya toca su cuerpo
    public const float DuracionEscudo = 10f;
    public const float EscudoPalpita = 2.4f; // ciclos por segundo: un latido
    public const float EscudoMinimo = 0.62f;
    public const float EscudoGira = 26f; // radianes por segundo
    public const float EscudoPiruetaCada = 2.6f;
    public const float EscudoPiruetaDura = 0.55f;
    public const float EscudoApagon = 2.2f;
    public const float EscudoTitileo = 5f; // ciclos por segundo cerca del cierre
    public const float EscudoTitileoFinal = 15f;
    public const float PoderRota = 6f;

    public const float RitmoPoder = 12f; // latido del cartel de abajo
    /// <summary>
    /// 12 x 1.2 gives 14.4. Scaling from RitmoPoder keeps the dome's pulse in step with the power
    /// banner.
    /// </summary>
    public const float RitmoCupula = RitmoPoder * (120f / 100f);
    /// <summary>
    /// 12 x 1.7 gives 20.4.
    /// </summary>
    public const float RitmoDevolver = RitmoPoder * (170f / 100f);
    public const float BrilloPalpita = 2.6f;
    public const float BrilloMinimo = 0.55f;
    public const float BrilloGira = 22f;
    public const float PoderFlota = 2.6f; // ciclos por segundo del cartel de arriba
    public const float PoderFlotaRitmo = 1.9f;
    public const float AvisoPoder = 2.5f; // cartel antes de que el poder llegue
    // Tope de pantalla para la burbuja, la bola de viento, el giro del
    // cuchillo y el cartel GOLAZO: si el zoom llega muy
    // arriba dejan de crecer parejo con el juego.
    public const float PoderTopeVisual = 12f;

    /// <summary>
    /// Stored as a byte, so the use count must stay within 0..255.
    /// </summary>
    public const byte DashExtraUsos = 2;
    public const byte DanoExtraUsos = 1;

    public const float EspadonDura = 8f; // el espadon de cada uno
    public const float EspadonAlcance = 2.3f;
    public const float EspadonTamano = 1.8f;
    public const float EspadonEncoge = 0.8f;
    public const float EspadonParpadeo = 0.13f;
    public const float EspadonHoja = 1f;
    public const float EspadonParry = 1.8f;
    public const float AgilidadExtra = 0.45f;
    public const float AgilidadDura = 6f;
    public const float AgilidadApaga = 0.8f; // desde aca hasta que se va, titila
    public const float VientoCada = 0.045f; // segundos entre burbujitas en la corriente


    public const float DevolverDura = 8f; // lo de adelante devuelve los proyectiles lanzados
    public const float DevolverBorde = 7f;
    public const float DevolverCola = 0.024f; // burbujitas cada 0.024 s atras del proyectil
    public const float DevolverVelocidad = 700f;

    // Achicarse: el cuerpo se encoge y al final vuelve a su tamaño solo.
    public const float PequeninDura = 8f;
    public const float PequeninEscala = 0.6f;
    public const float PequeninCrece = 0.45f;
    public const float PequeninAvisa = 0.9f; // titila antes de que crezca sola
    public const float PequeninParpadeo = 0.11f;

    public const int DanoExtraVidas = 2; // dos golpes de un viaje
    public const float DanoExtraGiro = 2f;
    public const float DanoExtraRastro = 0.022f;
    public const float DanoExtraRastroDura = 0.17f;
    public const float DanoExtraRastroAlfa = 0.5f;
    public const float DanoExtraCola = 0.0075f;

    public const float TiempoExtraSegundos = 20f;
    public const float TiempoExtraSube = 1.3f;
    public const float TiempoExtraCartel = 2.2f;

    public const float LentinBaja = 0.4f; // se arrastra a un 40% por 5 segundos
    public const float LentinDura = 5f;
    public const float LentinSeVa = 0.35f;
    public const float RadioChoque = 16f;
    public const float RadioChoqueClavado = 18.4f;
    public const float DuracionPorTiempo = 3f * 60f; // ronda contra el reloj, como stumble guys
    public const float DuracionEquipos = 2f * 60f;
    public const float DuracionRondas = 2f * 60f;
    public const float Reaparicion = 3f; // jugador por jugador sin eliminados
    public const int GolesParaGanar = 3;
    public const float RadioPelota = 22f;
    public const float RadioCirculoCentral = 105f;
    public const float RadioRebotador = 25f; // algo mas grande que la pelota (22)
    public const float ImpulsoRebotador = 0.75f;
    public const float VelocidadMinimaRebote = 260f; // empuje mínimo al rebotar, también en el piso y las paredes
    public const float VentanaEncadenado = 0.8f; // segundos para devolverla con impulso
    public const float ImpulsoEncadenado = 1.5f; // fraccion de la velocidad actual que se suma
    public const float VelocidadMaximaPelota = 3400f;
    public const float AperturaDesvio = 1.5707964f; // 90° en cada lado
    public const float RebotePared = 0.9f;
    public const float EscudoFutbolOffset = 160f;
    public const float EscudoFutbolReaparece = 9;
    public const float EscudoFutbolTrasGol = 2.2f;
    public const int ColorEquipoVerde = 4;
    public const int ColorEquipoRojo = 0;
    public const float VidaEscombro = 26f;
    public const float ReboteTapada = 0.85f;

    public const float PelotazoDash = 1100f;
    public const float PelotazoParry = 1300f;
    public const float PateoCerca = 480f; // mínimo al darle de cerca
    public const float PateoLejos = 2100f; // máximo
    public const float VelocidadPelota = 560f;
    public const float FriccionPelota = 1.1f;
    public const float ParalisisFutbol = 1.6f;
    public const float EntreRondas = 1.8f;

    public const int RondasParaGanarClasico = 2; // el mejor de tres
    public const float EntreRondasClasico = 3.2f; // un poco mas que en futbol

    /// <summary>Fracción que queda de un tiempo que venía restando.</summary>
    public static float SeVa(float restante, float ventana) => Math.Clamp(restante / ventana, 0f, 1f);

    // Ranking: por haber jugado + por haberla ganado + un extra con tope
    // por toques, goles y combo.
    public const int PtsPorJugar = 50;
    public const int PtsPorGanar = 200;
    public const int PtsTopeExtra = 250;
    /// <summary>
    /// The per-stat caps (600, 500 and 450 points) all exceed PtsTopeExtra, so in practice only the
    /// overall cap of 250 limits the extra.
    /// </summary>
    public const int TopeToques = 60;                    // 60×10
    public const int TopeGoles = 10;                     // 10×50
    public const int TopeCombo = 30;                     // 30×15
    public const int PuntosPorToque = 100;
    public const int PuntosPorKill = 300;
    public const int PuntosPorSobrevivir = 100;          // por los segundos que te mantuvo en pie
    public const int PremioPrimero = 1000;
    public const int PremioSegundo = 600;
    public const int PremioTercero = 300;

    public const int PuntosPorGol = 600;

    public const float AperturaRebote = 0.9f;            // ángulo de salida del rebote frontal

    /// <summary>
    /// Each cap is applied separately before the overall cap of PtsTopeExtra. Any one stat can fill
    /// the whole extra on its own: 25 hits already reach 250.
    /// </summary>
    public static int PuntosDeRanking(int toques, int goles, int comboMax, bool gano) {
        int extra = Math.Clamp(toques, 0, TopeToques) * 10
            + Math.Clamp(goles, 0, TopeGoles) * 50
            + Math.Clamp(comboMax, 0, TopeCombo) * 15;
        // Example: 20 hits, 2 goals and a combo of 10 give 200 + 100 + 150 = 450 extra, capped to
        // 250. A winner then gets 50 + 200 + 250 = 500, and a loser gets 300. Negative counts are
        // clamped to zero first, so they never subtract points.
        return PtsPorJugar + (gano ? PtsPorGanar : 0) + Math.Min(PtsTopeExtra, extra);
    }

    /// <summary>
    /// Only places 1 to 3 earn a prize. Zero, negative and any place above 3 all fall through to 0.
    /// </summary>
    public static int PremioPorPuesto(int puesto) => puesto switch {
        1 => PremioPrimero,
        2 => PremioSegundo,
        3 => PremioTercero,
        _ => 0,
    };

    public const float DemoraPantallaFin = 1.2f;
    public const string UrlLibreta = "https://juegos.example/stab/sala.php";
    public const string LlaveLibreta = "LLAVE_LIBRETA";
    public const string UrlLibretaPruebas = "https://juegos.example/stab/sala-pruebas.php";
    public const string LlaveLibretaPruebas = "LLAVE_LIBRETA_PRUEBAS";
    /// <summary>
    /// The leaderboard address is switched together with the test-build flag, so test builds always
    /// post to the test room and never to the live one.
    /// </summary>
    public static string LibretaDeHoy => Actualizacion.DePrueba ? UrlLibretaPruebas : UrlLibreta;
    public const float RitmoApreton = 0.25f; // pausita al tocar un palito del menú
    public const float RitmoPing = 0.5f; // el latido del aviso de conexion del arranque

    public const int ColaDeEntradas = 4;
    public const float EsperaDelLanzamiento = 0.5f;

    // Red: el anfitrion corre el juego en sus ticks, reloj fijo en los dos
    // lados — manda snapshots y recibe las entradas de los demas.
    public const int PuertoJuego = 7777;

    // Puerto aparte para descubrir partidas en la red local.
    public const int PuertoDescubrimiento = 7778;
    /// <summary>
    /// At 60 ticks per second this means 60 snapshots per second. Raising the value cuts bandwidth,
    /// but remotes then see fewer updates.
    /// </summary>
    public const int TicksPorSnapshot = 1; // un snapshot por tick
    public const float TiempoDeEspera = 12f;

    // En la carrera, una caida de WiFi de un par de segundos no cuenta como
    // que se fue: el anfitrion lo espera aca en vez de liberarle el lugar, y
    // le manda el estado otra vez al volver. El HELLO de entrada no espera.
    public const float EsperaReconexion = 20f;

    // Mas breve que eso y el estado simplemente no llego: el que capta va en
    // vivo y lo hubiera visto igual en el siguiente.
    public const float SeNotaLaCaida = 3f;

    /// <summary>
    /// This value is far above EsperaReconexion (20 s), so a reserved seat outlasts the normal
    /// reconnect window.
    /// </summary>
    public const float AsientoReservado = 150f;
    public const float ReintentoHola = 0.35f;

    public const float EsperaAntesDeAvisar = 12f;
    /// <summary>
    /// 0.06 s is about 3.6 ticks. The buffer leaves room for a late snapshot or two before
    /// interpolation runs out of data.
    /// </summary>
    public const float RetrasoInterpolacion = 0.06f; // los remotos se muestran 0.06 s atras
    public const float SaltoCorreccion = 60f;
    /// <summary>
    /// Each correction closes 25% of the remaining gap. A 40 px error drops to 30 px, then 22.5 px,
    /// and so on. Errors above SaltoCorreccion presumably snap instead of easing.
    /// </summary>
    public const float SuavizadoCorreccion = 0.25f; // achica el error porcentualmente
}
