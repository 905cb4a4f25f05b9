using System;
using System.Linq;
using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// El tutorial del modo principal. Recorre el HUD y las habilidades básicas sobre un escenario
/// práctico por etapa, y al final arranca un combate de verdad contra un bot fácil.
/// </summary>
public static class Tutorial
{
    public enum Acto
    {
        /// <summary>Pausar la simulación.</summary>
        Congelar,
        /// <summary>Soltarla.</summary>
        Soltar,
        /// <summary>Acercar la cámara a <see cref="Paso.Foco"/>.</summary>
        Acercar,
        /// <summary>Devolverla a su sitio.</summary>
        Alejar,
        /// <summary>Encender las piezas del HUD de <see cref="Paso.Piezas"/>.</summary>
        Hud,
        /// <summary>Mostrar letras y esperar una tecla; sin letras, esperar <see cref="Paso.Segundos"/>.</summary>
        Decir,
        /// <summary>La misión de esta etapa (<see cref="Paso.Evento"/>/<see cref="Paso.Movimiento"/>).</summary>
        Mision,
        /// <summary>Un cuchillo cae junto al centro de la arena.</summary>
        CaeCuchillo,
        /// <summary>El rival aterriza a la derecha del centro.</summary>
        CaeRival,
        /// <summary>Cierra la cortina, rehace la arena con <see cref="Paso.Escena"/> y vuelve a abrir.</summary>
        Cambiar,
        /// <summary>El poder del cristal gira antes de quedarse en el escudo.</summary>
        Ruleta,
        /// <summary>El público se llena antes de empezar el combate.</summary>
        Gradas,
        /// <summary>El combate de verdad contra un bot fácil.</summary>
        Combate,
    }

    /// <summary>Adónde mira la cámara durante la etapa.</summary>
    public enum Foco
    {
        /// <summary>El personaje del jugador.</summary>
        Jugador,
        /// <summary>El primer cuchillo que esté en el suelo, o de no haber ninguno el centro.</summary>
        Cuchillo,
        /// <summary>El primer cristal, o de no haber ninguno el centro.</summary>
        Cristal,
    }

    /// <summary>Qué piezas del HUD muestra este paso. <see cref="Todo"/> es el HUD de siempre.</summary>
    [System.Flags]
    public enum PiezaHud
    {
        Nada = 0,
        Vida = 1,
        Dash = 2,
        Parry = 4,
        Arriba = 8,
        Mira = 16,
        Todo = Vida | Dash | Parry | Arriba | Mira,
    }

    public readonly record struct Paso(
        Acto Que,
        string Texto = "",
        string Ayuda = "",
        float Segundos = 0f,
        TipoEvento? Evento = null,
        int Meta = 0,
        TipoEvento? Evento2 = null,
        int Meta2 = 0,
        Accion? Boton = null,
        bool Movimiento = false,
        Foco Foco = Foco.Jugador,
        PiezaHud Piezas = PiezaHud.Nada,
        int Escena = 0,
        bool Destacar = false
    );

    /// <summary>
    /// Una pieza del escenario práctico: qué mapa es, quién es el rival y las piezas opcionales
    /// que se le suman a la arena.
    /// </summary>
    private readonly record struct Escenario(
        int Mapa,
        Dificultad Rival,
        bool Sparring = false,
        bool AlMuro = false,
        bool Torreta = false,
        bool Estatua = false,
        bool CristalComoEsta = false,
        bool Pedestal = false,
        bool RivalAlCentro = false,
        bool SinCuchillo = false
    );

    /// <summary>
    /// A property rather than a field, so every read builds a fresh array and looks up CruceIndice
    /// again; entries are addressed by Paso.Escena, and ArmarEscenario clamps out-of-range values
    /// to the last entry.
    /// </summary>
    private static Escenario[] Escenarios => new Escenario[]
    {
        // 0: el cuadrado liso.
        new(Mapa.SalaTutorial, Dificultad.Practica),

        // 1: el rival como torreta, para practicar el parry.
        new(Mapa.SalaTutorial, Dificultad.Practica, Torreta: true),

        // 2: el rival como estatua al centro, para los cuchillos clavados.
        new(Mapa.SalaTutorial, Dificultad.Practica, Estatua: true, RivalAlCentro: true),

        // 3: sin cuchillo en mano, para el robo.
        new(Mapa.SalaTutorial, Dificultad.Practica, SinCuchillo: true),

        // 4: el cruce con su cristal encendido, para el combate final.
        new(CruceIndice, Dificultad.Facil, CristalComoEsta: true, Pedestal: true),

        // 5: el cuadrado con el pedestal, para los power ups.
        new(Mapa.SalaTutorial, Dificultad.Practica, Pedestal: true),
    };

    private static int CruceIndice
    {
        get
        {
            for (int i = 0; i < Mapa.Cuantos; i++)
                if (Mapa.Disenos[i].Nombre.Equals("CRUCE", System.StringComparison.OrdinalIgnoreCase))
                    return i;
            // Si el mapa no existe, el cruce cae sobre el primero.
            return 0;
        }
    }

    /// <summary>
    /// El guion entero, en orden. Los índices que reciben <c>SaltarA</c> y <c>Reiniciar</c> son
    /// las posiciones en este arreglo.
    /// </summary>
    public static readonly Paso[] Guion =
    {
        // LA VIDA y el primer paseo.
        new(Acto.Congelar),
        new(Acto.Acercar),
        new(Acto.Hud, Piezas: PiezaHud.Vida),
        new(Acto.Decir, "ESTA ES TU BARRA DE VIDA", "hay modos de juego que varian esto", Segundos: 3.4f),
        new(Acto.Alejar),
        new(Acto.Soltar),
        new(Acto.Mision, "MUEVETE", "muevete con {}", Meta: 1, Movimiento: true),

        // LA ESQUIVA.
        new(Acto.Congelar),
        new(Acto.Acercar),
        new(Acto.Hud, Piezas: PiezaHud.Dash),
        new(Acto.Decir, "ESTE ES TU INDICADOR DE ESQUIVA", "se recarga cada poco luego de usarlo, pruebalo!", Segundos: 3.8f),
        new(Acto.Alejar),
        new(Acto.Soltar),
        new(Acto.Mision, "HAZ 3 ESQUIVAS", "pulsa {} hacia donde te estes moviendo", Evento: TipoEvento.Esquiva, Meta: 3, Boton: Accion.Esquivar),

        // EL CUCHILLO.
        new(Acto.CaeCuchillo),
        new(Acto.Hud, Piezas: PiezaHud.Mira),
        new(Acto.Congelar),
        new(Acto.Acercar, Foco: Foco.Cuchillo),
        new(Acto.Decir, "QUE OPORTUNO", "ve por ella", Segundos: 2.6f),
        new(Acto.Alejar),
        new(Acto.Soltar),
        new(Acto.Mision, "RECOGE EL CUCHILLO", "se levanta caminandole encima", Evento: TipoEvento.Recoge, Meta: 1),
        new(Acto.Decir, "ESE ES TU CUCHILLO", "usa {} para tirarlo y no te olvides de recogerlo, tambien puedes recoger el arma de tus enemigos", Segundos: 5f, Boton: Accion.Lanzar),
        new(Acto.CaeRival),
        new(Acto.Mision, "LANZA Y RECOGE 3 VECES", "apunta y lanza con {}", Evento: TipoEvento.Lanza, Meta: 3, Evento2: TipoEvento.Recoge, Meta2: 3, Boton: Accion.Lanzar),

        // EL PARRY, contra la torreta.
        new(Acto.Cambiar, Escena: 1),
        new(Acto.Congelar),
        new(Acto.Acercar),
        new(Acto.Hud, Piezas: PiezaHud.Parry),
        new(Acto.Decir, "ESTE ES TU PARRY", "pulsa {} para devolver los ataques enemigos, tambien puedes chocar cuchillos en el aire!", Segundos: 5f, Boton: Accion.Bloquear),
        new(Acto.Alejar),
        new(Acto.Soltar),
        new(Acto.Mision, "3 PARRYS Y UN CHOQUE EN EL AIRE", "pulsa {} justo antes de que te llegue", Evento: TipoEvento.Rebote, Meta: 3, Evento2: TipoEvento.ChoqueAereo, Meta2: 1, Boton: Accion.Bloquear),

        // LOS CUCHILLOS CLAVADOS, con la estatua al centro.
        new(Acto.Cambiar, Escena: 2),
        new(Acto.Decir, Segundos: 1.8f),
        new(Acto.Decir, "MIRA LOS CUCHILLOS CLAVADOS", "puedes tirarle el tuyo a uno clavado en la pared y hacer que el otro salga disparado hacia un enemigo cercano, pruebalo!", Segundos: 5.5f),
        new(Acto.Mision, "SACA 3 CUCHILLOS CLAVADOS", "pegale a uno clavado en la pared", Evento: TipoEvento.Relevo, Meta: 3),

        // EL ROBO.
        new(Acto.Cambiar, Escena: 3),
        new(Acto.Decir, "SE LE PUEDE ROBAR EL ARMA A UN ENEMIGO", "si eres lo suficientemente habil puedes robar el cuchillo de tus enemigos atravesandolos con un dash cuando no tengas un cuchillo en mano, pruebalo!", Segundos: 6f),
        new(Acto.Mision, "ROBA UN CUCHILLO", "SIN cuchillo en mano, dashea atravesandolo", Evento: TipoEvento.Robo, Meta: 1),

        // LOS POWER UPS.
        new(Acto.Cambiar, Escena: 5),
        new(Acto.Congelar),
        new(Acto.Acercar, Foco: Foco.Cristal),
        new(Acto.Decir, "LOS POWER UPS", "tendras a tu disposicion una variedad de power ups para ayudarte a vencer!", Segundos: 3.4f),
        new(Acto.Ruleta),
        new(Acto.Decir, "PRUEBALOS", "y ya el resto queda en tus manos, acaba con el bot con todo lo que aprendiste!", Segundos: 4f),
        new(Acto.Alejar),
        new(Acto.Gradas),

        // FIN DEL TUTORIAL: el combate de verdad.
        new(Acto.Cambiar, Escena: 4),
        new(Acto.Combate),
        new(Acto.Mision, "ACABA CON EL BOT", "ahora el daño es de verdad", Destacar: true),
    };

    public static bool Corriendo;

    /// <summary>Resultado del combate final: <see langword="null"/> mientras dura el guion.</summary>
    public static bool? Gano;

    public static bool ConControl;

    public static PiezaHud Piezas = PiezaHud.Todo;

    /// <summary>
    /// Mientras corre el guion sólo se ven las piezas del HUD que ya enseñó. Sin corrida, todo.
    /// </summary>
    public static bool Muestra(PiezaHud p) => !Corriendo || (Piezas & p) != 0;

    public static bool Congelada { get; private set; }

    /// <summary>Hay un cartel esperando que el jugador toque una tecla.</summary>
    public static bool EsperaBoton { get; private set; }

    /// <summary>Qué renglón del guion toca ahora.</summary>
    public static int Renglon { get; private set; }

    /// <summary>Cuántos llevás del acto en curso.</summary>
    public static int Llevo { get; private set; }

    /// <summary>El segundo contador, para los actos de dos partes (lanzar + recoger).</summary>
    public static int Llevo2 => _llevo2;

    /// <summary>Tiempo de festejo antes de pasar al renglón siguiente. 0 si no hay festejo pendiente.</summary>
    public static float Festejo { get; private set; }

    /// <summary>Terminó el guion.</summary>
    public static bool Termino => Renglon >= Guion.Length;

    /// <summary>
    /// Clamped to the last step so it can still be read after the script ends without going out of
    /// bounds.
    /// </summary>
    public static Paso Actual => Guion[Math.Min(Renglon, Guion.Length - 1)];

    /// <summary>El renglón actual trae letras para mostrar.</summary>
    public static bool HayCartel => !Termino && Actual.Texto.Length > 0;

    /// <summary>
    /// The target and the count shown add both counters together. For example, in the parry mission
    /// the target is 3 + 1 = 4.
    /// </summary>
    public static int Meta => Actual.Meta + Actual.Meta2;
    public static int Cuantas => Llevo + _llevo2;

    private static bool _cartelPausa;
    private static int _escena;
    private static float _relojRival;
    private static int _llevo2;
    private static float _reloj;
    private static float _caminado;
    private static Vector2 _donde;
    private static bool _hayDonde;
    private static float _gradas;
    private static int _ruleta;
    private static float _ruletaPaso;

    public static void Apagar()
    {
        Corriendo = false;
        Congelada = false;
        EsperaBoton = false;
        Piezas = PiezaHud.Todo;
        // Fuera del tutorial el público está lleno.
        Publico.Llena = 1f;
        Camara.SinCine();
        _zoomMeta = 1f;
    }

    public static void Reiniciar()
    {
        Gano = null;
        Renglon = 0;
        Llevo = 0; _llevo2 = 0;
        Festejo = 0f;
        _reloj = 0f;
        _caminado = 0f;
        _hayDonde = false;
        _gradas = 0f;
        _ruleta = 0;
        _ruletaPaso = 0f;
        Congelada = false;
        EsperaBoton = false;
        _cartelPausa = false;
        _escena = 0;
        _relojRival = 0f;
        Piezas = PiezaHud.Nada;
        _zoomMeta = 1f;
        Publico.Llena = 0f;
        Camara.SinCine();
    }

    /// <summary>
    /// Saltea hasta el renglón <paramref name="renglon"/>: deja el escenario y el HUD tal como los
    /// habría dejado el guion. Es el atajo para revisar una etapa sin recorrerlo de cero.
    /// </summary>
    public static void SaltarA(int renglon, ISesion? sesion)
    {
        Reiniciar();

        // Se retrocede hasta justo después de un Soltar, una Mision, un Cambiar o un Combate,
        // para no arrancar en medio de una etapa.
        int objetivo = System.Math.Clamp(renglon, 0, Guion.Length - 1);
        // Walks back until the previous step is one that leaves the scene in a state that
        // replaying can reproduce, so jumping into the middle of a stage lands on its start
        // instead.
        while (objetivo > 0 && Guion[objetivo - 1].Que is not (Acto.Soltar or Acto.Mision or Acto.Cambiar or Acto.Combate))
            objetivo--;

        if (sesion is { } s)
        {
            var sim = s.Sim;
            bool congelado = false;
            // Replays every step before the target without waiting, so the arena, the HUD pieces
            // and the frozen state match what a full run would have left.
            for (int i = 0; i < objetivo; i++)
            {
                var p = Guion[i];
                switch (p.Que)
                {
                    case Acto.Congelar: congelado = true; break;
                    case Acto.Soltar: congelado = false; break;
                    case Acto.Hud: Piezas |= p.Piezas; break;
                    // A stage starts unfrozen, or a jump there would pause the countdown for good.
                    case Acto.Cambiar: congelado = false; ArmarEscenario(s, p.Escena); break;
                    case Acto.CaeCuchillo:
                        // El cuchillo ya en el suelo, bajo el centro.
                        sim.SoltarCuchilloEn(0, sim.Mapa.Centro + new Vector2(0, 125));
                        break;
                    case Acto.CaeRival:
                        // El rival ya plantado a la derecha y, si hay cuchillo para él, el suyo al pie.
                        sim.TraerJugador(1, sim.Mapa.Centro + new Vector2(250, 0));
                        if (sim.Cuchillos.Length > 1)
                            sim.SoltarCuchilloEn(1, sim.Mapa.Centro + new Vector2(250f, 0f));
                        break;
                    case Acto.Ruleta:
                        // El poder del cristal, ya encerrado en el escudo.
                        if (sim.Escudos.Length > 0 && sim.PoderCristal.Length > 0)
                            EncerrarEscudo(sim);
                        break;
                    case Acto.Gradas: _gradas = 1f; break;
                    // Pelear calls Siguiente and so advances Renglon; the decrement undoes that,
                    // because this loop only replays steps and the final Renglon is set from
                    // objetivo below.
                    case Acto.Combate: congelado = false; Pelear(s, sim); Renglon--; break;
                }
            }
            // Only the last Congelar, Soltar or Cambiar that was replayed decides whether the
            // session starts paused.
            Congelada = congelado;
            s.Pausar(congelado);
        }

        Renglon = objetivo;
    }

    /// <summary>
    /// Prepara la arena para el tutorial: guarda los cuchillos, esconde al rival y los cristales
    /// y deja al jugador en el centro.
    /// </summary>
    public static void Montar(Simulacion sim)
    {
        sim.GuardarCuchillos();
        sim.EsconderJugador(1);
        sim.OcultarCristales();
        sim.NoRecoge = -1;
        if (sim.Jugadores.Length > 0)
        {
            sim.Jugadores[0].Pos = sim.Mapa.Centro;
            sim.Jugadores[0].Inmunidad = 0f;
        }
    }

    /// <summary>Se llama una vez por frame desde el Main mientras el tutorial corre.</summary>
    public static void Mirar(ISesion sesion, Renderizador render, float dt)
    {
        var sim = sesion.Sim;

        // Por si el Main no acotó el dt al reanudar de una pausa.
        dt = MathF.Min(dt, 0.1f);

        MoverCamara(sim, dt);

        Publico.Llena = _gradas;

        // El festejo de una misión cumplida: al terminar, pasa al renglón siguiente.
        if (Festejo > 0f)
        {
            Festejo -= dt;
            if (Festejo <= 0f) Siguiente();
            return;
        }

        Cerrar(sim);

        // As long as the tutorial heal is active, the player's immunity is kept at zero every
        // frame.
        if (sim.CuraTutorial > 0f && sim.Jugadores.Length > 0)
            sim.Jugadores[0].Inmunidad = 0f;

        if (Termino) return;
        // Nothing in the script advances until the match has started.
        if (sim.Fase == FasePartida.CuentaRegresiva) return;

        CuidarRival(sesion, sim, dt);

        var paso = Actual;
        switch (paso.Que)
        {
            case Acto.Congelar:
                Congelada = true;
                sesion.Pausar(true);
                Siguiente();
                break;

            case Acto.Soltar:
                Congelada = false;
                sesion.Pausar(false);
                Siguiente();
                break;

            case Acto.Hud:
                Piezas |= paso.Piezas;
                Hud.Revelar(paso.Piezas, sesion.Yo);
                Siguiente();
                break;

            case Acto.Acercar:
                // Si la cámara venía sin zoom, el acercamiento parte de donde miraba.
                if (_zoomMeta <= 1.01f) Camara.CentroCine = Camara.UltimaMira;
                _zoomMeta = ZoomCerca;
                _focoMeta = Punto(sim, paso.Foco);
                // The step waits until the eased zoom is within 0.05 of 2.3, so its length depends
                // on the easing in MoverCamara.
                if (MathF.Abs(Camara.ZoomCine - ZoomCerca) < 0.05f) Siguiente();
                break;

            case Acto.Alejar:
                _zoomMeta = 1f;
                // The threshold is 1.02 rather than 1 because the easing only approaches the
                // target and never quite reaches it.
                if (Camara.ZoomCine < 1.02f)
                {
                    Camara.SinCine();
                    Siguiente();
                }
                break;

            case Acto.Decir:
                _reloj += dt;

                // SIN letras: tiempo puro, y NO pausa.
                if (paso.Texto.Length == 0)
                {
                    if (_reloj >= paso.Segundos)
                    {
                        _reloj = 0f;
                        Siguiente();
                    }
                    break;
                }

                // If the simulation was already frozen by an earlier Congelar, _cartelPausa stays
                // false, so closing the sign does not unfreeze what the script itself froze.
                if (!Congelada)
                {
                    // Las letras pausan la simulación hasta que toques una tecla.
                    Congelada = true;
                    _cartelPausa = true;
                    sesion.Pausar(true);
                }
                EsperaBoton = true;

                // Con AutoCumplir el cartel se cierra solo pasado ese tiempo.
                bool cumple = AutoCumplir > 0f ? _reloj >= AutoCumplir : CualquierBoton();

                // The 0.35 s floor stops a key that is still pressed from the step before from
                // closing the new sign at once.
                if (_reloj < 0.35f || !cumple) break;

                EsperaBoton = false;
                if (_cartelPausa)
                {
                    _cartelPausa = false;
                    Congelada = false;
                    sesion.Pausar(false);
                }
                _reloj = 0f;
                Siguiente();
                break;

            case Acto.CaeCuchillo:
                CaerCuchillo(sim, render);
                break;

            case Acto.CaeRival:
                CaerRival(sim, render);
                break;

            case Acto.Cambiar:
                Cambiar(sesion, render);
                break;

            case Acto.Ruleta:
                Girar(sim, dt);
                break;

            case Acto.Gradas:
                float antes = _gradas;
                // El público llega lento al principio y cada vez más rápido.
                _gradas += dt * (0.06f + _gradas * 0.9f);
                // A sound plays each time the fill crosses one of 140 steps, and its pitch rises
                // with the fill.
                if ((int)(antes * 140f) != (int)(_gradas * 140f))
                    Sonidos.Reproducir("mover", 0.7f + 0.8f * _gradas);
                if (_gradas >= 1f)
                {
                    _gradas = 1f;
                    Siguiente();
                }
                break;

            case Acto.Combate:
                Pelear(sesion, sim);
                break;

            case Acto.Mision:
                Contar(sesion, sim, paso, dt);
                break;
        }
    }

    /// <summary>Pasa al renglón que sigue.</summary>
    private static void Siguiente()
    {
        Renglon++;

        // Al recorrer el guion solo, cada renglón deja una línea para saber dónde se trabó.
        if (AutoCumplir > 0f && !Termino)
            Console.WriteLine($"[tutorial] cuadro {Efectos.CuadroDelBucle}: acto {Renglon} {Actual.Que} {Actual.Texto}");

        Llevo = 0;
        _llevo2 = 0;
        _reloj = 0f;
        _caminado = 0f;
        _hayDonde = false;
    }

    private static void Cumplida()
    {
        Festejo = 1.6f;
        Sonidos.Reproducir("poder");
    }

    private static Vector2 Punto(Simulacion sim, Foco foco)
    {
        switch (foco)
        {
            case Foco.Cuchillo:
                return DondeHayCuchillo(sim);
            case Foco.Cristal:
                return sim.Cristales.Length > 0 ? sim.Cristales[0] : sim.Mapa.Centro;
            default:
                return sim.Jugadores.Length > 0 ? sim.Jugadores[0].Pos : sim.Mapa.Centro;
        }
    }

    private static Vector2 DondeHayCuchillo(Simulacion sim)
    {
        for (int i = 0; i < sim.Cuchillos.Length; i++)
            if (sim.Cuchillos[i].Estado == EstadoCuchillo.EnSuelo)
                return sim.Cuchillos[i].Pos;
        return sim.Mapa.Centro;
    }

    // --- la cámara --------------------------------------------------------

    private static float _zoomMeta = 1f;
    private static Vector2 _focoMeta;

    /// <summary>Zoom de la cámara cuando se acerca.</summary>
    private const float ZoomCerca = 2.3f;

    /// <summary>Distancia total que hay que caminar en la misión de moverse.</summary>
    private const float ParaCaminar = 320f;

    /// <summary>
    /// Segundos tras los que un cartel o una misión se dan por cumplidos solos, para recorrer el
    /// guion sin jugador. 0 en el juego normal.
    /// </summary>
    public static float AutoCumplir;

    private static void MoverCamara(Simulacion sim, float dt)
    {
        // Per-frame easing factor capped at 1. At 60 fps it is 0.1, so each frame covers about a
        // tenth of the remaining distance; with large dt values it snaps straight to the target.
        float paso = MathF.Min(1f, dt * 6f);
        Camara.ZoomCine += (_zoomMeta - Camara.ZoomCine) * paso;
        if (_zoomMeta > 1.01f)
            Camara.CentroCine += (_focoMeta - Camara.CentroCine) * paso;
    }

    // --- los actos --------------------------------------------------------

    private static void CaerCuchillo(Simulacion sim, Renderizador render)
    {
        // _reloj is used here as a flag meaning the fall has already been launched; 1 is only a
        // marker, not a time.
        if (_reloj <= 0f)
        {
            _reloj = 1f;
            _donde = sim.Mapa.Centro + new Vector2(0f, 125f);
            int skin = sim.Jugadores.Length > 0 ? sim.Jugadores[0].Skin : 0;
            render.Efectos.CaeCuchillo(_donde, Paleta.Cuchillo(skin));
            return;
        }

        // Espera a que termine la caída para dejarlo en el suelo.
        if (render.Efectos.HayCaidas) return;

        sim.SoltarCuchilloEn(0, _donde);
        _reloj = 0f;
        Siguiente();
    }

    private static void CaerRival(Simulacion sim, Renderizador render)
    {
        if (_reloj <= 0f)
        {
            _reloj = 1f;
            _donde = sim.Mapa.Centro + new Vector2(250f, 0f);
            Color tono = sim.Jugadores.Length > 1 ? Paleta.Personaje(sim.Jugadores[1].Color).Tono : Paleta.Texto;
            render.Efectos.CaeJugador(_donde, tono, 0);
            return;
        }

        if (render.Efectos.HayCaidas) return;

        sim.TraerJugador(1, _donde);
        // From now on NoRecoge is 1, as in the turret and statue scenes, where the tutorial hands
        // the rival its knife back.
        sim.NoRecoge = 1;
        _reloj = 0f;
        Siguiente();
    }

    private static void Cambiar(ISesion sesion, Renderizador render)
    {
        render.CortinaDelTutorial = true;
        // The scene is only rebuilt once the curtain is fully closed, so the rebuild is never
        // seen; until then the step repeats every frame.
        if (!render.CortinaCerrada) return;

        ArmarEscenario(sesion, Actual.Escena);
        render.CortinaDelTutorial = false;
        Siguiente();
    }

    private static void ArmarEscenario(ISesion sesion, int cual)
    {
        var sim = sesion.Sim;
        int indice = Math.Clamp(cual, 0, Escenarios.Length - 1);
        var esc = Escenarios[indice];

        sim.CambiarMapa(esc.Mapa);
        _escena = indice;

        // Scenes without a pedestal hide the crystals. Scenes with one rebuild them if they were
        // hidden, and turn them off unless the scene keeps the crystal lit.
        if (!esc.Pedestal)
        {
            sim.OcultarCristales();
        }
        else
        {
            if (sim.Cristales.Length == 0)
                sim.RearmarCristales();
            if (!esc.CristalComoEsta)
                sim.CristalApagado(true);
        }

        if (sesion is SesionModoLocal local)
            local.CambiarBot(1, esc.Rival, esc.Sparring, esc.AlMuro, esc.Torreta, esc.Estatua);

        // La torreta y la estatua no recogen cuchillos: se los devuelve el tutorial.
        sim.NoRecoge = esc.Torreta || esc.Estatua ? 1 : -1;

        Vector2[] apariciones = sim.Mapa.Apariciones(sim.Jugadores.Length);
        // Each player takes the knife with its own index, as long as there is a knife for it.
        for (int i = 0; i < sim.Jugadores.Length && i < apariciones.Length; i++)
        {
            sim.TraerJugador(i, apariciones[i]);
            if (i < sim.Cuchillos.Length)
                sim.DarCuchillo(i, i);
        }

        // The rival is placed on the first crystal of the map when there is one, otherwise on the
        // centre; this happens after the normal spawn so it overrides that position.
        if (esc.RivalAlCentro && sim.Jugadores.Length > 1)
            sim.TraerJugador(1, sim.Mapa.Cristales.Length > 0 ? sim.Mapa.Cristales[0] : sim.Mapa.Centro);

        if (esc.SinCuchillo)
            sim.GuardarCuchillo(0);

        if (sim.Jugadores.Length > 0)
            sim.Jugadores[0].Inmunidad = 0f;
    }

    private static void Girar(Simulacion sim, float dt)
    {
        bool hay = sim.Escudos.Length > 0 && sim.PoderCristal.Length > 0;

        if (_reloj <= 0f)
        {
            // Any positive value marks that the roulette has started; from here on _reloj adds up
            // the elapsed time.
            _reloj = 0.01f;
            if (hay)
            {
                sim.Escudos[0] = EstadoEscudo.Subiendo;
                sim.EscudosReloj[0] = 0.55f;
                Sonidos.Reproducir("emerge");
            }
        }

        _reloj += dt;
        _ruletaPaso -= dt;

        if (hay && sim.Escudos[0] == EstadoEscudo.Subiendo)
        {
            sim.EscudosReloj[0] = MathF.Max(0f, sim.EscudosReloj[0] - dt);
            if (sim.EscudosReloj[0] <= 0f)
                sim.Escudos[0] = EstadoEscudo.Encerrado;
        }

        // La ruleta se va frenando: cada cambio de poder tarda un poco más que el anterior.
        if (_ruletaPaso <= 0f && hay)
        {
            // The delay between changes grows with elapsed time, so the roulette slows down. For
            // example, at 1 s it waits 0.11 s, and at 2.5 s it waits 0.185 s.
            _ruletaPaso = 0.06f + _reloj * 0.05f;
            // Cycles through the first nine values of Poder in order.
            _ruleta = (_ruleta + 1) % Poderes.Cuantos;
            sim.PoderCristal[0] = (Poder)_ruleta;
        }

        // After 2.8 s the result is always the shield, whatever the roulette was showing.
        if (_reloj < 2.8f) return;

        if (hay)
            EncerrarEscudo(sim);
        _reloj = 0f;
        Siguiente();
    }

    private static void EncerrarEscudo(Simulacion sim)
    {
        sim.Escudos[0] = EstadoEscudo.Encerrado;
        sim.EscudosReloj[0] = 0f;
        sim.PoderCristal[0] = Poder.Escudo;
        if (sim.PoderCristalReloj.Length > 0)
            sim.PoderCristalReloj[0] = float.MaxValue;
    }

    /// <summary>Anota si el jugador ganó el combate final en cuanto la partida termina.</summary>
    public static void Cerrar(Simulacion sim)
    {
        // Gano is only written once per run; Reiniciar sets it back to null.
        if (!Corriendo || Gano.HasValue) return;
        if (sim.Fase != FasePartida.Terminada) return;
        Gano = sim.Ganador == 0;
    }

    /// <summary>
    /// Mantiene armado al rival de práctica: la torreta recupera su cuchillo al instante y tira
    /// a velocidad acotada; la estatua lo recupera al recibir un golpe o tras un rato en el suelo.
    /// </summary>
    private static void CuidarRival(ISesion sesion, Simulacion sim, float dt)
    {
        if (sim.Jugadores.Length < 2 || sim.Cuchillos.Length < 2) return;

        var esc = Escenarios[_escena];
        ref DatosCuchillo cuchillo = ref sim.Cuchillos[1];

        if (esc.Torreta)
        {
            if (cuchillo.Estado is EstadoCuchillo.EnSuelo or EstadoCuchillo.Clavado)
                sim.DarCuchillo(1, 1);
            // The turret's throws are capped at 540 units/s by comparing squared lengths, so the
            // player has time to parry.
            if (cuchillo.Estado == EstadoCuchillo.Volando && cuchillo.Lanzador == 1 && cuchillo.Vel.LengthSquared() > 540f * 540f)
                cuchillo.Vel = Vector2.Normalize(cuchillo.Vel) * 540f;
            return;
        }

        if (!esc.Estatua) return;

        // A hit on the statue hands both knives back at once, and no other event is checked that
        // frame.
        foreach (var evento in sesion.Eventos)
        {
            if (evento.Tipo == TipoEvento.Golpe && evento.Quien == 1)
            {
                sim.DarCuchillo(0, 0);
                sim.DarCuchillo(1, 1);
                _relojRival = 0f;
                return;
            }
        }

        if (cuchillo.Estado == EstadoCuchillo.EnSuelo)
        {
            _relojRival += dt;
            // A knife left on the floor goes back to the statue after 0.6 s in a row; any other
            // state resets the count.
            if (_relojRival >= 0.6f)
            {
                _relojRival = 0f;
                sim.DarCuchillo(1, 1);
            }
        }
        else
        {
            _relojRival = 0f;
        }
    }

    /// <summary>Cualquier tecla salvo Escape, un clic o un botón del mando salvo Start.</summary>
    private static bool CualquierBoton()
    {
        int tecla = Raylib.GetKeyPressed();
        if (tecla != 0 && tecla != (int)KeyboardKey.Escape)
            return true;

        if (Raylib.IsMouseButtonPressed(MouseButton.Left) || Raylib.IsMouseButtonPressed(MouseButton.Right))
            return true;

        int boton = Raylib.GetGamepadButtonPressed();
        // Raylib returns 0 when no gamepad button was pressed, so only values above zero count;
        // MiddleRight is the Start button.
        return boton > 0 && boton != (int)GamepadButton.MiddleRight;
    }

    private static void Pelear(ISesion sesion, Simulacion sim)
    {
        sim.SinFin = false;
        sim.CuraTutorial = 0f;
        Piezas = PiezaHud.Todo;
        _gradas = 1f;
        Congelada = false;
        sesion.Pausar(false);
        Camara.SinCine();
        _zoomMeta = 1f;
        if (sesion is SesionModoLocal local)
            local.CambiarBot(1, Dificultad.Facil, false, false, false, false);
        sim.EmpezarCombate();
        Siguiente();
    }

    private static void Contar(ISesion sesion, Simulacion sim, Paso paso, float dt)
    {
        // The automatic run only completes missions that have a counter or movement; the final
        // fight with no event still has to end on its own.
        if (AutoCumplir > 0f && (paso.Evento.HasValue || paso.Movimiento))
        {
            _reloj += dt;
            if (_reloj >= AutoCumplir)
            {
                Llevo = paso.Meta;
                _llevo2 = paso.Meta2;
                Cumplida();
            }
            return;
        }

        int yo = sesion.Yo;
        if (yo < 0 || yo >= sim.Jugadores.Length) return;

        if (paso.Movimiento)
        {
            // Sólo cuentan los tramos cortos: un salto grande es un teletransporte, no caminar.
            Vector2 pos = sim.Jugadores[yo].Pos;
            if (_hayDonde)
            {
                float tramo = Vector2.Distance(pos, _donde);
                // Only stretches shorter than 40 units per frame count toward the 320 to walk;
                // respawns and teleports are ignored.
                if (tramo < 40f)
                    _caminado += tramo;
            }
            _donde = pos;
            _hayDonde = true;
            if (_caminado >= ParaCaminar)
            {
                Llevo = 1;
                Cumplida();
            }
            return;
        }

        // Sin evento la misión es terminar la partida.
        if (!paso.Evento.HasValue)
        {
            if (sim.Fase == FasePartida.Terminada)
                Siguiente();
            return;
        }

        int antes = Cuantas;
        foreach (var evento in sesion.Eventos)
        {
            if (evento.Quien != yo) continue;
            // Each counter stops at its target, so extra events do not make up for the other
            // counter. In the throw-and-catch mission, five throws and two catches still leave the
            // mission unfinished.
            if (paso.Evento is { } tipo && evento.Tipo == tipo && Llevo < paso.Meta)
                Llevo++;
            if (paso.Evento2 is { } tipo2 && evento.Tipo == tipo2 && _llevo2 < paso.Meta2)
                _llevo2++;
        }

        if (Llevo >= paso.Meta && _llevo2 >= paso.Meta2)
        {
            Cumplida();
            return;
        }

        // The counting sound plays at most once per frame, however many events came in.
        if (Cuantas > antes)
            Sonidos.Reproducir("mover");
    }
}
