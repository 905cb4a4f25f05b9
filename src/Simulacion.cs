using System;
using System.Collections.Generic;
using System.Numerics;

namespace Stab;

public sealed partial class Simulacion
{
    private const float DT = Ajustes.PasoFijo;

    public bool HayPelota => Modo == ModoDeJuego.Futbol;
    public bool PorEquipos => ModosDeJuego.PorEquipos(Modo);
    public Mapa Mapa { get; private set; } = new(0);

    public ModoDeJuego Modo { get; private set; }
    public int SemillaTrastos { get; set; }
    public float TiempoRestante;
    public int MetaToques;
    public FasePartida Fase;
    public float Reloj;
    public bool SeguirRonda;

    /// <summary>En el tutorial, los que mueren vuelven a aparecer.</summary>
    public bool SinFin;

    /// <summary>Solo en el tutorial: el que se golpea se cura y sigue.</summary>
    public float CuraTutorial;
    public int NoRecoge = -1;
    private float[] _curandoEn = [];
    private bool[] _esquivoEnEsteDash = [];

    /// <summary>La pelota del fútbol, y quién la pateó último.</summary>
    public DatosPelota Pelota;

    public Vector2[] Cristales = [];

    public int HumanosPresentes = 2;

    public EstadoEscudo[] Escudos = [];
    public float[] EscudosReloj = [];

    // Cada cristal trae un poder escondido.
    public Poder[] PoderCristal = [];
    public float[] PoderCristalReloj = [];

    /// <summary>El poder del cristal que sale antes.</summary>
    public Poder PoderProximo => PoderCristal.Length != 0 ? PoderCristal[CristalProximo] : Poder.Escudo;

    /// <summary>El cristal libre, o si no hay, el que menos le falta para salir.</summary>
    public int CristalProximo
    {
        get
        {
            int mejor = 0;
            // Prefers free crystals. Among those with the same free state it takes the lowest
            // timer, and ties keep the lower index.
            for (int i = 1; i < Escudos.Length; i++)
            {
                bool libre = Escudos[i] == EstadoEscudo.Libre;
                bool mejorLibre = Escudos[mejor] == EstadoEscudo.Libre;
                // Free state differs: switch only when the candidate is the free one.
                if (libre != mejorLibre) { if (libre) mejor = i; }
                else if (EscudosReloj[i] < EscudosReloj[mejor]) mejor = i;
            }
            return mejor;
        }
    }

    public EstadoEscudo Escudo => Escudos.Length != 0 ? Escudos[CristalProximo] : EstadoEscudo.Esperando;
    public float EscudoReloj => EscudosReloj.Length != 0 ? EscudosReloj[CristalProximo] : float.MaxValue;

    public bool EscudoEnCancha
    {
        get
        {
            foreach (var e in Escudos) if (e >= EstadoEscudo.Subiendo) return true;
            return false;
        }
    }

    // En Fútbol, los escudos no están en la arena: salen en la cancha, en el medio
    // o del lado que diga EscudoLado.
    public sbyte EscudoLado = -1;
    public float[] EscudoFutbolReloj = new float[2];

    public Vector2 EscudoFutbolPos(int cual)
    {
        const float ancho = Ajustes.AnchoArena, alto = Ajustes.AltoArena;
        // Side -1 is the middle, 0 is 28% of the width and 1 is 72%, on a fixed 1600 by 900 pitch.
        float x = EscudoLado < 0 ? ancho / 2 : EscudoLado == 0 ? ancho * 0.28f : ancho * 0.72f;
        float dy = cual == 0 ? -Ajustes.EscudoFutbolOffset : Ajustes.EscudoFutbolOffset;
        return new Vector2(x, alto / 2 + dy);
    }

    public DatosJugador[] Jugadores = new DatosJugador[2];
    public DatosCuchillo[] Cuchillos = new DatosCuchillo[2];
    public sbyte UltimoGol = -1;
    private static readonly Vector2 Bambalinas = new(-99999, -99999);
    public DatosProp[] Props = [];

    /// <summary>En Revancha manda el reloj, y si hay empate se sigue jugando.</summary>
    public bool UltimaRonda => ModosDeJuego.PorRondasConReloj(Modo) && TiempoRestante <= 0 && Fase != FasePartida.Terminada;
    public bool Desempate => UltimaRonda && EmpateEnLaPunta() && (Fase == FasePartida.EntreRondas || (RondaDeUltima >= 0 && Ronda > RondaDeUltima));
    public bool EmpateEnLaPunta()
    {
        if (PorEquipos) return Goles[0] == Goles[1];
        int mejor = int.MinValue, empates = 0;
        for (int i = 0; i < Jugadores.Length; i++)
        {
            int p = Jugadores[i].Puntos;
            if (p > mejor) { mejor = p; empates = 1; }
            else if (p == mejor) empates++;
        }
        return empates > 1;
    }
    public int VivosDelEquipo(int equipo)
    {
        int n = 0;
        for (int i = 0; i < Jugadores.Length; i++)
            if (Jugadores[i].Equipo == equipo && !Jugadores[i].Fuera) n++;
        return n;
    }

    private int MuertosDelEquipo(int equipo)
    {
        int n = 0;
        for (int i = 0; i < Jugadores.Length; i++)
            if (Jugadores[i].Equipo == equipo && Jugadores[i].Fuera) n++;
        return n;
    }

    private int TamanoEquipo(int equipo)
    {
        int n = 0;
        for (int i = 0; i < Jugadores.Length; i++)
            if (Jugadores[i].Equipo == equipo) n++;
        return n;
    }

    private int PuntosDelEquipo(int equipo)
    {
        int p = 0;
        for (int i = 0; i < Jugadores.Length; i++)
            if (Jugadores[i].Equipo == equipo) p += Jugadores[i].Puntos;
        return p;
    }

    public int[] Goles = new int[2];
    public int Ronda = 1;
    public float DuracionElegida = 180f;
    public int Ganador = -1;

    /// <summary>De cómo son los que juegan, para rearmarlos en cada ronda.</summary>
    private Aspecto[] _aspectos = new Aspecto[2];


    // Cada cosa que pasa en el paso queda anotada.
    public readonly List<Evento> Eventos = new();

    public Simulacion()
    {
        Reiniciar(new Aspecto(0, 0, -1), new Aspecto(1, 1, -1), 0);
    }

    /// <summary>
    /// Lo único al azar de una arena es donde cayó cada trasto, y eso
    /// se guarda: así los trastos se pueden mandar por red y salen
    /// iguales en las dos máquinas.
    /// </summary>
    public void RearmarTrastos(int semilla)
    {
        SemillaTrastos = semilla;
        Props = Stab.Props.DeLaArena(Mapa, semilla);
    }
    private int _mapaBase;
    private byte[] _equipos;
    private int[] _vidasMax;
    private bool _ultimaAvisada;

    /// <summary>Goles con que empieza la partida, para probar; null sin la prueba.</summary>
    public static int[] GolesInicioDePrueba = null;

    /// <summary>Duración del reloj para probar; <c>-1</c> sin la prueba.</summary>
    public static float RelojEquiposDePrueba = -1;

    /// <summary>Saca todos los cuchillos de la arena y deja a todos desarmados.</summary>
    public void GuardarCuchillos()
    {
        for (int i = 0; i < Jugadores.Length; i++) Jugadores[i].Cuchillo = -1;
        for (int k = 0; k < Cuchillos.Length; k++)
        {
            Cuchillos[k].Estado = EstadoCuchillo.EnSuelo;
            Cuchillos[k].Pos = Bambalinas;
            Cuchillos[k].Vel = Vector2.Zero;
            Cuchillos[k].Lanzador = -1;
        }
    }

    /// <summary>Deja un cuchillo en el piso, listo para recoger.</summary>
    public void SoltarCuchilloEn(int k, Vector2 donde)
    {
        if (k < 0 || k >= Cuchillos.Length) return;
        Cuchillos[k].Estado = EstadoCuchillo.EnSuelo;
        Cuchillos[k].Pos = SacarDePared(donde);
        Cuchillos[k].Vel = Vector2.Zero;
        Cuchillos[k].Lanzador = -1;
        Cuchillos[k].DemoraRecoger = 0f;
    }

    /// <summary>Borra lo sumado, encierra los cristales y arranca la cuenta regresiva.</summary>
    public void EmpezarCombate()
    {
        for (int i = 0; i < Jugadores.Length; i++)
        {
            ref var j = ref Jugadores[i];
            j.Puntos = 0;
            j.Combo = 0;
            j.ComboMax = 0;
            j.Toques = 0;
            j.Goles = 0;
        }
        for (int c = 0; c < Escudos.Length; c++)
        {
            Escudos[c] = EstadoEscudo.Encerrado;
            EscudosReloj[c] = 0f;
        }
        Fase = FasePartida.CuentaRegresiva;
        Reloj = Ajustes.CuentaRegresiva;
    }

    /// <summary>Pone un cuchillo en la mano de un jugador, quitándoselo a quien lo tuviera.</summary>
    public void DarCuchillo(int i, int k)
    {
        if (i < 0 || i >= Jugadores.Length || k < 0 || k >= Cuchillos.Length) return;
        for (int o = 0; o < Jugadores.Length; o++)
            if (Jugadores[o].Cuchillo == k) Jugadores[o].Cuchillo = -1;
        ref var c = ref Cuchillos[k];
        c.Estado = EstadoCuchillo.EnMano;
        c.Grande = false;
        c.Encogiendo = 0f;
        c.Ardiendo = false;
        c.Volviendo = false;
        c.Lanzador = -1;
        c.Vel = Vector2.Zero;
        c.Pos = Jugadores[i].Pos;
        Jugadores[i].Cuchillo = k;
    }

    /// <summary>Saca un cuchillo de la arena.</summary>
    public void GuardarCuchillo(int k)
    {
        if (k < 0 || k >= Cuchillos.Length) return;
        for (int o = 0; o < Jugadores.Length; o++)
            if (Jugadores[o].Cuchillo == k) Jugadores[o].Cuchillo = -1;
        ref var c = ref Cuchillos[k];
        c.Estado = EstadoCuchillo.EnSuelo;
        c.Pos = Bambalinas;
        c.Vel = Vector2.Zero;
        c.Lanzador = -1;
        c.Volviendo = false;
    }

    public void EsconderJugador(int i)
    {
        if (i < 0 || i >= Jugadores.Length) return;
        Jugadores[i].Fuera = true;
        Jugadores[i].Reaparicion = 0f;
    }

    public void TraerJugador(int i, Vector2 donde)
    {
        if (i < 0 || i >= Jugadores.Length) return;
        ref var j = ref Jugadores[i];
        j.Fuera = false;
        j.Reaparicion = 0f;
        j.Vidas = j.VidasTope;
        j.Pos = donde;
        j.Empuje = Vector2.Zero;
        j.Inmunidad = 2f;
    }

    /// <summary>Empieza una partida de dos.</summary>
    public void Reiniciar(Aspecto a, Aspecto b, int mapa = 0)
        => Reiniciar(new[] { a, b }, mapa, ModoDeJuego.Clasico);
    public void PonerColoresEquipo(int c0, int c1)
    {
        ColoresEquipo = new[] { c0, c1 };
        if (!PorEquipos) return;
        for (int i = 0; i < Jugadores.Length; i++) Jugadores[i].Color = ColoresEquipo[Jugadores[i].Equipo];
    }

    /// <summary>Los colores con que se pintaron los dos equipos esta partida.</summary>
    public int[] ColoresEquipo { get; private set; } = [Ajustes.ColorEquipoVerde, Ajustes.ColorEquipoRojo];
    public int RondaDeUltima = -1;

    /// <summary>Vidas con que empieza cada uno: las que se pidieron, o las normales del modo.</summary>
    private int VidasDe(int i)
        => _vidasMax != null && i < _vidasMax.Length && _vidasMax[i] > 0 ? _vidasMax[i] : VidasNormales(Modo);

    public static int VidasNormales(ModoDeJuego modo) => ModosDeJuego.EsEquiposStab(modo) ? Ajustes.VidasEquipos : Ajustes.VidasIniciales;
    public void Reiniciar(Aspecto[] aspectos, int mapa, ModoDeJuego modo, byte[] equipos = null, int[] coloresEquipo = null, int[] vidasMax = null)
    {
        // El fútbol se juega en su cancha y el resto no: si se pide al revés,
        // se cae a la que toca.
        if (modo == ModoDeJuego.Futbol && !Mapa.EsCancha(mapa)) mapa = Mapa.Cancha;
        else if (modo != ModoDeJuego.Futbol && Mapa.EsCancha(mapa)) mapa = 0;

        Modo = modo;
        _mapaBase = mapa;
        _aspectos = aspectos;
        _equipos = equipos;
        _vidasMax = vidasMax;
        ColoresEquipo = coloresEquipo is { Length: 2 } ? coloresEquipo : new[] { Ajustes.ColorEquipoVerde, Ajustes.ColorEquipoRojo };

        // There are at least two players, and knives match players one to one. Arrays are only
        // rebuilt when the count changes.
        int cuantos = Math.Max(2, aspectos.Length);
        if (Jugadores.Length != cuantos)
        {
            Jugadores = new DatosJugador[cuantos];
            Cuchillos = new DatosCuchillo[cuantos];
        }

        Ronda = 1;
        Ganador = -1;
        Goles[0] = Goles[1] = 0;
        // Los goles de prueba, si los hay.
        switch (GolesInicioDePrueba)
        {
            case { Length: 2 } v:
                Goles[0] = v[0];
                Goles[1] = v[1];
                break;
        }
        // En los modos por rondas con reloj, el reloj manda.
        if (ModosDeJuego.PorRondasConReloj(modo))
            DuracionElegida = RelojEquiposDePrueba > 0 ? RelojEquiposDePrueba : modo == ModoDeJuego.Rondas ? Ajustes.DuracionRondas : Ajustes.DuracionEquipos;
        TiempoRestante = ModosDeJuego.PorTiempo(modo) ? DuracionElegida : 0;
        Tick = 0;
        _ultimaAvisada = false;
        RondaDeUltima = -1;
        Eventos.Clear();
        SeguirRonda = false;

        CambiarMapa(mapa);
        ArmarRonda(true);
    }

    /// <summary>
    /// Pone en orden lo que corresponde para empezar una ronda (o la partida)
    /// desde cero: gente en su sitio, cuchillos de nuevo en la mano, cristales listos.
    /// </summary>
    private void ArmarRonda(bool primeraVez)
    {
        Fase = FasePartida.CuentaRegresiva;
        // The first countdown lasts 3 s and later rounds 2.8 s.
        Reloj = primeraVez ? Ajustes.CuentaRegresiva : Ajustes.CuentaEntreRondas;

        // Los cristales se rearman en cada ronda: en Fútbol quedan esperando,
        // en los demás modos, encerrados.
        RearmarCristales();
        for (int i = 0; i < Escudos.Length; i++)
        {
            Escudos[i] = HayPelota ? EstadoEscudo.Esperando : EstadoEscudo.Encerrado;
            // In Futbol the crystals never count down (MaxValue), because the pitch shields take
            // their place.
            EscudosReloj[i] = HayPelota ? float.MaxValue : 0f;
        }
        // En la cancha, los dos escudos salen al rato de empezar.
        if (HayPelota)
        {
            if (primeraVez)
            {
                EscudoLado = -1;
                UltimoGol = -1;
            }
            EscudoFutbolReloj[0] = EscudoFutbolReloj[1] = 2.2f;
        }

        Pelota = new DatosPelota { Pos = Mapa.Centro, Vel = Vector2.Zero, Duenio = -1 };

        var lugares = Mapa.Apariciones(Jugadores.Length);
        // Los trastos se sortean solo al empezar la partida; la semilla se guarda
        // para que salgan iguales en las dos máquinas.
        if (primeraVez)
        {
            // The prop seed is drawn from Random.Shared only at match start, and is kept so props
            // can be rebuilt the same way elsewhere.
            SemillaTrastos = Random.Shared.Next();
            Props = Stab.Props.DeLaArena(Mapa, SemillaTrastos);
        }

        // Qué lugar de aparición le toca a cada uno.
        int[] salieron = new int[Jugadores.Length];
        if (PorEquipos)
        {
            // En equipos, cada uno aparece en la mitad de su equipo.
            float mitad = 800f;
            var libres = new List<int>(Jugadores.Length);
            for (int i = 0; i < Jugadores.Length; i++) libres.Add(i);
            // Each player takes the first free spawn on its team's half (x < 800 for team 0). If
            // none is left, it takes the first free one.
            for (int jugador = 0; jugador < Jugadores.Length; jugador++)
            {
                int eq = _equipos != null ? _equipos[jugador % _equipos.Length] : jugador % 2;
                int k = libres.FindIndex(lugar => lugares[lugar].X < mitad == (eq == 0));
                if (k < 0) k = 0;
                salieron[jugador] = libres[k];
                libres.RemoveAt(k);
            }
        }
        else for (int j = 0; j < Jugadores.Length; j++) salieron[j] = j;

        for (int i = 0; i < Jugadores.Length; i++)
        {
            var asp = _aspectos[i % _aspectos.Length];
            var prev = Jugadores[i];
            byte eq = _equipos != null ? _equipos[i % _equipos.Length] : (byte)(i % 2);
            Jugadores[i] = new DatosJugador
            {
                Pos = lugares[salieron[i]],
                // Empieza mirando al centro.
                Mira = Angulos.DeVector(Mapa.Centro - lugares[salieron[i]]),
                // En Rondas se juega a un golpe.
                Vidas = Modo == ModoDeJuego.Rondas ? 1 : VidasDe(i),
                VidasMax = (byte)VidasDe(i),
                Cuchillo = i,
                Color = PorEquipos ? (byte)ColoresEquipo[eq] : asp.Color,
                Skin = asp.Skin, Sombrero = asp.Sombrero,
                Equipo = eq,
                ParalisisProxima = 1.6f,
                // Lo sumado pasa de una ronda a la otra; al empezar la partida, de cero.
                Puntos = primeraVez ? 0 : prev.Puntos,
                Combo = primeraVez ? 0 : prev.Combo,
                Toques = primeraVez ? 0 : prev.Toques,
                Puesto = primeraVez ? 0 : prev.Puesto,
                ComboMax = primeraVez ? 0 : prev.ComboMax,
                Goles = primeraVez ? 0 : prev.Goles,
            };
            Cuchillos[i] = new DatosCuchillo
            {
                Estado = EstadoCuchillo.EnMano,
                Pos = lugares[salieron[i]],
                Lanzador = i,
                Skin = asp.Skin,
            };
        }

        // En Fútbol el partido arranca con los cuchillos en el piso.
        if (HayPelota) RepartirCuchillosAlSaque();
    }

    /// <summary>
    /// Deja un cuchillo en el piso en cada lugar de la cancha, y nadie
    /// empieza armado.
    /// </summary>
    private void RepartirCuchillosAlSaque()
    {
        var sitios = Mapa.Cuchillos;
        for (int k = 0; k < Cuchillos.Length; k++)
        {
            ref var c = ref Cuchillos[k];
            Vector2 donde = sitios[k % sitios.Length];
            c.Estado = EstadoCuchillo.EnSuelo;
            c.Pos = donde;
            c.Vel = Vector2.Zero;
            c.Angulo = Angulos.DeVector(donde - Mapa.Centro);   // de punta, hacia afuera
            c.Giro = 0f;
            c.Recorrido = 0f;
            c.DemoraRecoger = 0f;   // se pueden recoger enseguida
        }
        for (int i = 0; i < Jugadores.Length; i++) Jugadores[i].Cuchillo = -1;
    }

    /// <summary>¿Está bloqueando?</summary>
    public bool Bloqueando(int i)
    {
        return Jugadores[i].Bloqueando;
    }

    /// <summary>
    /// ¿El golpe le llega de frente? Para atrás, no se puede bloquear.
    /// </summary>
    private bool LlegaDeFrente(int quien, Vector2 desde)
    {
        var al = desde - Jugadores[quien].Pos;
        if (al == Vector2.Zero) return true;
        var mira = Angulos.ADireccion(Jugadores[quien].Mira);
        // cos(π/2) is 0, so "from the front" means anywhere in the half-plane facing the aim.
        return Vector2.Dot(Angulos.Normalizar(al), mira) >= MathF.Cos(MathF.PI / 2);
    }

    /// <summary>¿Con inmunidad o en pleno esquive? En los dos casos no se lo puede golpear.</summary>
    public bool EsInvulnerable(int i)
    {
        var j = Jugadores[i];
        // The dodge counts as invulnerable only above 0.04 s left, so the last few frames of a
        // 0.22 s dash can be hit.
        return j.Inmunidad > 0 || j.EsquiveRestante > 0.03999999f;
    }

    public int Vivos()
    {
        int n = 0;
        for (int i = 0; i < Jugadores.Length; i++) if (!Jugadores[i].Fuera) n++;
        return n;
    }

    public int ToquesDelEquipo(int equipo)
    {
        int t = 0;
        for (int i = 0; i < Jugadores.Length; i++) if (Jugadores[i].Equipo == equipo) t += Jugadores[i].Toques;
        return t;
    }

    public int Tick;

    /// <summary>Apaga los cristales del tutorial, o los hace salir enseguida.</summary>
    public void CristalApagado(bool apagado)
    {
        for (int i = 0; i < Escudos.Length; i++)
        {
            Escudos[i] = EstadoEscudo.Esperando;
            EscudosReloj[i] = apagado ? 9999 : 0.05f;
        }
    }

    /// <summary>Saca los cristales de la arena.</summary>
    public void OcultarCristales()
    {
        Cristales = [];
        Escudos = [];
        EscudosReloj = [];
        PoderCristal = [];
        PoderCristalReloj = [];
    }

    /// <summary>Vuelve a poner los cristales de la arena, cada uno con su poder.</summary>
    public void RearmarCristales()
    {
        Cristales = Mapa.Cristales;
        Escudos = new EstadoEscudo[Cristales.Length];
        EscudosReloj = new float[Cristales.Length];
        PoderCristal = new Poder[Cristales.Length];
        PoderCristalReloj = new float[Cristales.Length];
        for (int i = 0; i < PoderCristal.Length; i++)
        {
            EscudosReloj[i] = Ajustes.EscudoCada;
            PoderCristal[i] = Poderes.AlAzar(Modo);
            PoderCristalReloj[i] = Ajustes.PoderRota;
        }
    }

    public void CambiarMapa(int indice)
    {
        // La arena -7 y la cancha conservan su número; las demás dan la vuelta.
        int final = indice == Mapa.SalaTutorial ? indice : Mapa.EsCancha(indice) ? indice : (indice % Mapa.Cuantos + Mapa.Cuantos) % Mapa.Cuantos;
        // Changing to the same map does nothing, so crystals and props are not reset.
        if (Mapa.Indice == final) return;
        Mapa = new Mapa(final);
        RearmarCristales();
        // Los trastos son de esta arena, con la misma semilla.
        Props = Stab.Props.DeLaArena(Mapa, SemillaTrastos);
    }

    /// <summary>Avanza un paso con dos jugadores.</summary>
    public void Avanzar(EntradaJugador entradaA, EntradaJugador entradaB) { Span<EntradaJugador> entradas = stackalloc EntradaJugador[Jugadores.Length]; entradas[0] = entradaA; if (entradas.Length > 1) entradas[1] = entradaB; Avanzar(entradas); }
    public void Avanzar(ReadOnlySpan<EntradaJugador> entradas)
    {
        Eventos.Clear();
        Tick++;

        if (Fase == FasePartida.CuentaRegresiva)
        {
            // Mientras espera se puede ir mirando para donde se quiera.
            for (int i = 0; i < Jugadores.Length; i++)
                if (i < entradas.Length) Jugadores[i].Mira = entradas[i].Mira;
            AcomodarCuchillosEnMano();
            Reloj -= DT;
            if (Reloj <= 0) { Fase = FasePartida.Jugando; Reloj = 0; }
            return;
        }

        if (Fase == FasePartida.Terminada)
        {
            // Terminada, el reloj sigue corriendo para lo que se muestra.
            Reloj += DT;
            return;
        }

        if (Fase == FasePartida.EntreRondas)
        {
            Reloj -= DT;
            // In Clasico, timed-round and Futbol modes, the next round waits for SeguirRonda
            // or a 60-second timeout. Other modes start when the clock reaches 0. Rondas rotates
            // the map with the round number.
            if (Modo == ModoDeJuego.Clasico || ModosDeJuego.PorRondasConReloj(Modo) || Modo == ModoDeJuego.Futbol ? SeguirRonda || Reloj < -60f : Reloj <= 0) { SeguirRonda = false; Ronda++; if (Modo == ModoDeJuego.Rondas) CambiarMapa((_mapaBase + Ronda - 1) % Mapa.Cuantos); ArmarRonda(false); }
            return;
        }

        // En Fútbol los escudos son los de la cancha; en los demás, los cristales.
        if (HayPelota) AvanzarEscudosFutbol(DT);
        else AvanzarEscudo(DT);

        // Order matters: players move before knives so hits use this step's positions. Pickup runs
        // after collisions, and hand knives are placed last so they follow the moved player.
        for (int i = 0; i < Jugadores.Length; i++)
            AvanzarJugador(i, i < entradas.Length ? entradas[i] : EntradaJugador.Nada, DT);
        for (int k = 0; k < Cuchillos.Length; k++) AvanzarCuchillo(k, DT);
        if (HayPelota) AvanzarPelota(DT);

        ChocarCuchillos();
        for (int i = 0; i < Jugadores.Length; i++) IntentarRecoger(i);
        for (int i = 0; i < Jugadores.Length; i++)
            if (HayPelota) IntentarEscudosFutbol(i); else IntentarEscudo(i);
        AcomodarCuchillosEnMano();
        RomperTrastos();

        // In timed-round modes running out of time only marks the last round, once. Other timed
        // modes end the match right here.
        if (ModosDeJuego.PorTiempo(Modo) && Fase == FasePartida.Jugando)
        {
            TiempoRestante = MathF.Max(0, TiempoRestante - DT);
            if (TiempoRestante <= 0)
            {
                if (ModosDeJuego.PorRondasConReloj(Modo))
                {
                    // Se avisa una vez que es la última ronda, y se sigue hasta que alguien pierda.
                    if (!_ultimaAvisada)
                    {
                        _ultimaAvisada = true;
                        RondaDeUltima = Ronda;
                        Eventos.Add(new Evento(TipoEvento.UltimaRonda, Mapa.Centro, -1, 0f));
                    }
                }
                else TerminarPorTiempo();
            }
        }
    }

    /// <summary>Una cosa se rompe cuando alguien choca con ella.</summary>
    private void RomperTrastos()
    {
        for (int p = 0; p < Props.Length; p++)
        {
            ref var pr = ref Props[p];
            if (pr.Roto) continue;
            float r = Stab.Props.RadioDe(pr.Familia);
            bool tocada = false;
            for (int i = 0; i < Jugadores.Length && !tocada; i++)
            {
                ref var j = ref Jugadores[i];
                if (j.Fuera) continue;
                if (Vector2.DistanceSquared(j.Pos, pr.Pos) < Cuadrado(r + 13.6f)) tocada = true;
            }
            for (int k = 0; k < Cuchillos.Length && !tocada; k++)
            {
                ref var c = ref Cuchillos[k];
                if (c.Estado == EstadoCuchillo.Volando && Vector2.DistanceSquared(c.Pos, pr.Pos) < Cuadrado(r + 6f)) tocada = true;
            }
            if (!tocada && HayPelota && Vector2.DistanceSquared(Pelota.Pos, pr.Pos) < Cuadrado(r + 17.6f)) tocada = true;
            if (!tocada) continue;
            pr.Roto = true;
            Eventos.Add(new Evento(TipoEvento.PropRoto, pr.Pos, (byte)pr.Familia, 0f));
        }
    }

    private static float Cuadrado(float v) => v * v;

    /// <summary>
    /// Los cristales que esperan cuentan hasta salir; los que están en la arena
    /// van cambiando el poder que traen.
    /// </summary>
    private void AvanzarEscudo(float dt)
    {
        for (int i = 0; i < Escudos.Length; i++)
        {
            // Mientras el cristal está en la arena, el poder que trae va cambiando.
            if (Escudos[i] == EstadoEscudo.Encerrado || Escudos[i] == EstadoEscudo.Libre)
            {
                PoderCristalReloj[i] -= dt;
                // The new power is drawn passing the current one.
                if (PoderCristalReloj[i] <= 0) { PoderCristal[i] = Poderes.AlAzar(Modo, PoderCristal[i]); PoderCristalReloj[i] = Ajustes.PoderRota; }
            }
            else
            {
                EscudosReloj[i] = MathF.Max(0, EscudosReloj[i] - dt);
                switch (Escudos[i])
                {
                    case EstadoEscudo.Esperando:
                        // The last 3 seconds of the countdown are shown as a warning before the
                        // crystal rises.
                        if (EscudosReloj[i] <= Ajustes.AvisoEscudo) Escudos[i] = EstadoEscudo.Avisando;
                        break;
                    case EstadoEscudo.Avisando:
                        if (EscudosReloj[i] <= 0)
                        {
                            Escudos[i] = EstadoEscudo.Subiendo;
                            // Rising takes 0.55 s, then the crystal is enclosed again and must be
                            // broken with a knife.
                            EscudosReloj[i] = Ajustes.SubidaEscudo;
                            Eventos.Add(new Evento(TipoEvento.EscudoSale, Cristales[i], -1, 0f));
                        }
                        break;
                    case EstadoEscudo.Subiendo:
                        if (EscudosReloj[i] <= 0) Escudos[i] = EstadoEscudo.Encerrado;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Un cuchillo que pega en la cúpula la rompe, y el cuchillo cae al piso,
    /// recogible.
    /// </summary>
    private void RomperCupula(int k, int cristal, Vector2 donde)
    {
        Escudos[cristal] = EstadoEscudo.Libre;
        Eventos.Add(new Evento(TipoEvento.CupulaRota, Cristales[cristal], Cuchillos[k].Lanzador, 0f));

        ref var d = ref Cuchillos[k];
        d.Estado = EstadoCuchillo.EnSuelo;
        d.Pos = SacarDePared(donde);
        d.Vel = Vector2.Zero;
        d.DemoraRecoger = Ajustes.DemoraRecoger;
    }

    private void IntentarEscudo(int i)
    {
        ref var j = ref Jugadores[i];
        if (j.Fuera) return;
        for (int c = 0; c < Escudos.Length; c++)
        {
            if (Escudos[c] != EstadoEscudo.Libre) continue;
            if (Vector2.Distance(j.Pos, Cristales[c]) > Ajustes.DistanciaEscudo) continue;

            // Se lleva el poder que traía el cristal, y el cristal sortea uno nuevo.
            var p = PoderCristal[c];
            AplicarPoder(i, p);
            // A taken crystal waits 15 s and draws a new power.
            Escudos[c] = EstadoEscudo.Esperando;
            EscudosReloj[c] = Ajustes.EscudoCada;
            PoderCristal[c] = Poderes.AlAzar(Modo);
            PoderCristalReloj[c] = Ajustes.PoderRota;
            Eventos.Add(new Evento(TipoEvento.Escudo, Cristales[c], i, (byte)p));
            return;
        }
    }

    /// <summary>Le da al jugador el poder que tocó.</summary>
    private void AplicarPoder(int i, Poder p)
    {
        ref var j = ref Jugadores[i];
        // El escudo va aparte del poder que se tenga.
        switch (p)
        {
            // A shield is kept apart from the current power and does not replace it.
            case Poder.Escudo: j.EscudoRestante = Ajustes.DuracionEscudo; return;
            // El tiempo extra suma 20 segundos al reloj de la partida, si lo hay.
            case Poder.TiempoExtra:
                // Extra time adds 20 s only in timed modes. The power is still kept for 2.5 s.
                if (ModosDeJuego.PorTiempo(Modo)) { TiempoRestante += Ajustes.TiempoExtraSegundos; Eventos.Add(new Evento(TipoEvento.TiempoExtra, j.Pos, i, Ajustes.TiempoExtraSegundos)); }
                j.PoderTipo = p; j.PoderRestante = 2.5f; j.PoderCargas = 0; return;
            // Lentín frena a los rivales.
            case Poder.Lentin:
                // Slows everyone else still in, except teammates in team modes.
                for (int o = 0; o < Jugadores.Length; o++) { if (o == i || Jugadores[o].Fuera) continue; if (PorEquipos && Jugadores[o].Equipo == j.Equipo) continue; Jugadores[o].LentoRestante = Ajustes.LentinDura; }
                j.PoderTipo = p; j.PoderRestante = 2.5f; j.PoderCargas = 0; return;
        }
        j.PoderTipo = p;
        j.PoderCargas = 0;
        j.PoderRestante = 0;
        switch (p)
        {
            case Poder.Agilidad: j.PoderRestante = Ajustes.AgilidadDura; break;
            case Poder.Devolver: j.PoderRestante = Ajustes.DevolverDura; break;
            case Poder.Pequenin: j.PoderRestante = Ajustes.PequeninDura; break;
            case Poder.Espadon: j.PoderRestante = Ajustes.EspadonDura; break;
            case Poder.DashExtra: j.PoderCargas = Ajustes.DashExtraUsos; break;
            case Poder.DanoExtra: j.PoderCargas = Ajustes.DanoExtraUsos; break;
        }
    }

    public float RadioDe(int i) => Ajustes.RadioJugador * Jugadores[i].Porte;

    private float FactorVelocidad(int i)
    {
        ref var j = ref Jugadores[i];
        float f = 1f;
        if (j.Tiene(Poder.Agilidad)) f += Ajustes.AgilidadExtra;
        if (j.LentoRestante > 0) f -= Ajustes.LentinBaja;
        // Speed never goes below 20%. Agility and slow together give 1.05.
        return MathF.Max(0.2f, f);
    }

    /// <summary>Devolver: tiene que haber quedado desarmado, y llama lo que ande afuera.</summary>
    private void LlamarCuchillos(int i)
    {
        for (int k = 0; k < Cuchillos.Length; k++)
        {
            ref var c = ref Cuchillos[k];
            // Calls back only knives this player threw that are not held and not already
            // returning.
            if (c.Lanzador != i || c.Volviendo || c.Estado == EstadoCuchillo.EnMano) continue;
            c.Estado = EstadoCuchillo.Volando;
            c.Volviendo = true;
            c.DemoraRecoger = 0f;   // le pertenecen, se agarra
            c.Recorrido = 0f;
            c.Vel = Angulos.Normalizar(Jugadores[i].Pos - c.Pos) * Ajustes.DevolverVelocidad;
            c.Angulo = Angulos.DeVector(c.Vel);
            Eventos.Add(new Evento(TipoEvento.Lanza, c.Pos, i, c.Angulo));
        }
    }

    /// <summary>
    /// Los relojes de los escudos de la cancha corren hasta que vuelven a salir.
    /// </summary>
    private void AvanzarEscudosFutbol(float dt)
    {
        for (int i = 0; i < 2; i++)
            if (EscudoFutbolReloj[i] > 0) EscudoFutbolReloj[i] = MathF.Max(0, EscudoFutbolReloj[i] - dt);
    }

    private void IntentarEscudosFutbol(int i)
    {
        ref var j = ref Jugadores[i];
        if (j.Fuera || j.Escudo) return;
        for (int cual = 0; cual < 2; cual++)
        {
            // Only shields whose timer has reached 0 can be taken.
            if (EscudoFutbolReloj[cual] > 0) continue;
            if (Vector2.Distance(j.Pos, EscudoFutbolPos(cual)) > Ajustes.DistanciaEscudo) continue;
            var p = Poderes.AlAzar(Modo);
            AplicarPoder(i, p);
            // El que se tocó vuelve a salir en 9 segundos.
            EscudoFutbolReloj[cual] = Ajustes.EscudoFutbolReaparece;
            Eventos.Add(new Evento(TipoEvento.Escudo, EscudoFutbolPos(cual), i, (byte)p));
            // Con los dos tapados, vuelven a salir en el medio.
            if (EscudoFutbolReloj[0] > 0 && EscudoFutbolReloj[1] > 0) EscudoLado = -1;
            return;
        }
    }

    // ---------------------------------------------------------------
    // Jugador y cuchillos
    // ---------------------------------------------------------------
    private void AvanzarJugador(int i, EntradaJugador e, float dt)
    {
        ref var j = ref Jugadores[i];

        // En el tutorial, los heridos se curan al rato.
        if (CuraTutorial > 0 && i < _curandoEn.Length && _curandoEn[i] > 0f)
        {
            _curandoEn[i] -= dt;
            if (_curandoEn[i] <= 0f) j.Vidas = j.VidasTope;
        }

        if (j.Fuera)
        {
            // Afuera no se juega. Se vuelve a aparecer si le toca.
            if (j.Reaparicion > 0)
            {
                j.Reaparicion -= dt;
                if (j.Reaparicion <= 0) Reaparecer(i);
            }
            return;
        }

        j.Inmunidad = MathF.Max(0, j.Inmunidad - dt);
        j.EsquiveEnfriamiento = MathF.Max(0, j.EsquiveEnfriamiento - dt);
        j.BloqueoRestante = MathF.Max(0, j.BloqueoRestante - dt);
        j.BloqueoEnfriamiento = MathF.Max(0, j.BloqueoEnfriamiento - dt);
        j.EscudoRestante = MathF.Max(0, j.EscudoRestante - dt);
        j.PoderRestante = MathF.Max(0, j.PoderRestante - dt);
        j.LentoRestante = MathF.Max(0, j.LentoRestante - dt);
        j.Mira = e.Mira;

        if (j.Paralisis > 0)
        {
            j.Paralisis = MathF.Max(0, j.Paralisis - dt);
            // Un poco arrastrado, como si el golpe lo empujara de más.
            j.Empuje *= MathF.Max(0, 1 - Ajustes.RozamientoEmpuje * dt);
            return;
        }

        Vector2 mov = Angulos.Normalizar(new Vector2(e.EjeX, e.EjeY));

        if (e.Esquivar && j.EsquiveRestante <= 0 && j.EsquiveEnfriamiento <= 0)
        {
            j.EsquiveDir = mov != Vector2.Zero ? mov : Angulos.ADireccion(j.Mira);
            j.EsquiveRestante = Ajustes.DuracionEsquive;
            j.EsquiveEnfriamiento = Ajustes.EnfriamientoEsquive;
            if (_esquivoEnEsteDash.Length != Jugadores.Length) _esquivoEnEsteDash = new bool[Jugadores.Length];
            _esquivoEnEsteDash[i] = false;   // un cuchillo esquivado por dash
            // With DashExtra, each dash uses a charge. While charges remain, the cooldown is
            // cleared so the next dash can chain.
            if (j.Tiene(Poder.DashExtra)) { j.PoderCargas--; if (j.PoderCargas > 0) j.EsquiveEnfriamiento = 0; }   // los dos dashes gastan una carga cada uno
            Eventos.Add(new Evento(TipoEvento.Esquiva, j.Pos, i, 0f));
        }
        if (e.Bloquear && j.Armado && j.BloqueoRestante <= 0 && j.BloqueoEnfriamiento <= 0)
        {
            j.BloqueoRestante = Ajustes.DuracionBloqueo;
            j.BloqueoEnfriamiento = Ajustes.EnfriamientoBloqueo;
            Eventos.Add(new Evento(TipoEvento.Bloquea, j.Pos, i, 0f));
        }

        // Read before the dash timer is lowered, so the last step of a dash can still steal.
        bool movioAlPasar = j.EsquiveRestante > 0;
        Vector2 velocidad;
        if (j.EsquiveRestante > 0)
        {
            // 1090.9 units per second over 0.22 s covers about 240 units.
            velocidad = j.EsquiveDir * 1090.909f;
            j.EsquiveRestante = MathF.Max(0, j.EsquiveRestante - dt);
        }
        else
        {
            velocidad = mov * (Ajustes.VelocidadJugador * FactorVelocidad(i));
        }
        velocidad += j.Empuje;
        j.Empuje *= MathF.Max(0, 1 - Ajustes.RozamientoEmpuje * dt);
        // A push with a squared length under 1 is cleared so it does not keep drifting.
        if (j.Empuje.LengthSquared() < 1) j.Empuje = Vector2.Zero;

        var desde = j.Pos;
        j.Pos = Colisiones.MoverCirculo(Mapa, j.Pos, velocidad * dt, Ajustes.RadioJugador);
        // Los rebotadores no se cruzan ni se caminan: se pasa alrededor.
        if (Mapa.Rebotes.Length > 0) j.Pos = Colisiones.RodearRebotadores(Mapa, j.Pos, Ajustes.RadioJugador);

        // Si esquiva desarmado, le roba el cuchillo a quien pase.
        if (movioAlPasar && !j.Armado) RobarAlPasar(i, desde, j.Pos);

        // No throwing during a dash. Unarmed with Devolver, the throw button calls the knives back
        // instead.
        if (e.Lanzar && j.Armado && j.EsquiveRestante <= 0) Lanzar(i);
        else if (e.Lanzar && !j.Armado && j.Tiene(Poder.Devolver)) LlamarCuchillos(i);
    }

    /// <summary>Robar al pasar: a los que esquiva por encima.</summary>
    private void RobarAlPasar(int quien, Vector2 desde, Vector2 hasta)
    {
        ref var q = ref Jugadores[quien];
        for (int j = 0; j < Jugadores.Length; j++)
        {
            if (j == quien) continue;
            ref var v = ref Jugadores[j];
            if (v.Fuera || !v.Armado) continue;
            if (PorEquipos && v.Equipo == q.Equipo) continue;
            // A steal needs a pass within 25.6 units of the victim's center. Only the first victim
            // found is robbed.
            if (Colisiones.SegmentoContraCirculo(desde, hasta, v.Pos, 25.6f) < 0) continue;
            int k = v.Cuchillo;
            if (k < 0 || k >= Cuchillos.Length) continue;

            v.Cuchillo = -1;
            q.Cuchillo = k;
            ref var c = ref Cuchillos[k];
            c.Estado = EstadoCuchillo.EnMano;
            c.Lanzador = quien;
            c.Vel = Vector2.Zero;
            c.Recorrido = 0;
            Eventos.Add(new Evento(TipoEvento.Robo, hasta, quien, 0f));
            return;
        }
    }

    private void Reaparecer(int i)
    {
        ref var j = ref Jugadores[i];
        j.Fuera = false;
        j.Reaparicion = 0;
        j.Vidas = j.VidasTope;
        var lugares = Mapa.Apariciones(Jugadores.Length);
        // Respawning uses the spawn slot with the player's own index, not the team-based slot
        // given at round start.
        j.Pos = lugares[i];
        j.Inmunidad = 2f;
        j.Empuje = Vector2.Zero;
        Eventos.Add(new Evento(TipoEvento.Reaparece, j.Pos, i, 0f));
    }

    private void Lanzar(int i)
    {
        ref var j = ref Jugadores[i];
        int k = j.Cuchillo;
        ref var c = ref Cuchillos[k];
        var dir = Angulos.ADireccion(j.Mira);
        c.Estado = EstadoCuchillo.Volando;
        c.Pos = j.Pos;
        c.Vel = dir * Ajustes.VelocidadCuchillo;
        c.Angulo = j.Mira;
        c.Giro = j.Mira;
        c.Recorrido = 0;
        c.Lanzador = i;
        c.Volviendo = false;
        // El espadón y el daño extra pasan al cuchillo que sale;
        // el daño extra gasta una carga.
        c.Ardiendo = false;
        c.Encogiendo = 0;
        c.Grande = j.Tiene(Poder.Espadon);
        c.Ardiendo = j.Tiene(Poder.DanoExtra);
        // A burning knife uses one DanoExtra charge per throw.
        if (c.Ardiendo) j.PoderCargas--;
        j.Cuchillo = -1;
        Eventos.Add(new Evento(TipoEvento.Lanza, j.Pos + dir * Ajustes.OffsetLanzamiento, i, 0f));
    }

    // ---------------------------------------------------------------
    // Cuchillos sueltos
    // ---------------------------------------------------------------
    private void AvanzarCuchillo(int k, float dt)
    {
        ref var c = ref Cuchillos[k];

        if (c.DemoraRecoger > 0) c.DemoraRecoger = MathF.Max(0, c.DemoraRecoger - dt);
        if (c.Encogiendo > 0)
        {
            // El espadón vuelve a ser un cuchillo común.
            c.Encogiendo = MathF.Max(0, c.Encogiendo - dt);
            if (c.Encogiendo <= 0) c.Grande = false;
        }
        // Any knife not flying loses the return and burning flags.
        if (c.Estado != EstadoCuchillo.Volando) { c.Volviendo = false; c.Ardiendo = false; return; }
        // Volando devuelto: vuela a la mano del que lanzó y lo deja armado.
        // Si nadie quedó para recibirlo, cae donde está.
        if (c.Volviendo)
        {
            int quien = c.Lanzador;
            // A returning knife whose owner is gone or out drops where it is instead of flying to
            // a dead player.
            if (quien < 0 || Jugadores[quien].Fuera) { c.Volviendo = false; Caer(k); return; }
            var al = Jugadores[quien].Pos - c.Pos;
            if (al.Length() <= 16f)
            {
                c.Volviendo = false;
                // If the owner picked up another knife on the way, this one drops at their feet,
                // so nobody ever holds two.
                if (Jugadores[quien].Armado) { Caer(k); return; }
                c.Estado = EstadoCuchillo.EnMano;
                Jugadores[quien].Cuchillo = k;
                Eventos.Add(new Evento(TipoEvento.Recoge, c.Pos, quien, 0f));
                return;
            }
            // The return flight is re-aimed each step, and the distance flown is reset so the
            // range limit never drops it halfway.
            c.Vel = Angulos.Normalizar(al) * Ajustes.DevolverVelocidad;
            c.Recorrido = 0;
        }

        var desde = c.Pos;
        var hasta = c.Pos + c.Vel * dt;

        // El primer cuerpo que se cruza, y el primero que lo bloquea.
        int cuerpo = -1; float tCuerpo = float.MaxValue;
        int pega = -1; float tPega = float.MaxValue;
        for (int i = 0; i < Jugadores.Length; i++)
        {
            // The thrower is never tested against its own knife. A bounced knife has thrower -1,
            // so it can hit anyone.
            if (i == c.Lanzador || Jugadores[i].Fuera) continue;
            // Con el espadón se bloquea desde cualquier lado y con más alcance.
            bool atraviesa = Jugadores[i].Tiene(Poder.Espadon);
            // Bloqueando de frente, el cuchillo se devuelve.
            if (Jugadores[i].Bloqueando && (atraviesa || LlegaDeFrente(i, desde)))
            {
                float radio = atraviesa ? 43.199997f : Ajustes.RadioBloqueo;
                float t = Colisiones.SegmentoContraCirculo(desde, hasta, Jugadores[i].Pos, radio + RadioArmaDe(k));
                if (t >= 0 && t < tPega) { tPega = t; pega = i; }
                continue;
            }
            // Invulnerable players let the knife pass through. A dodge through it is logged at
            // most once per dash; the flag is reset when each dash starts.
            if (EsInvulnerable(i))
            {
                // Un esquive que pasa por el cuchillo se anota, una vez por dash.
                if (Jugadores[i].EsquiveRestante > 0 && i < _esquivoEnEsteDash.Length && !_esquivoEnEsteDash[i]
                    && Colisiones.SegmentoContraCirculo(desde, hasta, Jugadores[i].Pos, RadioDe(i) + RadioArmaDe(k)) >= 0)
                {
                    _esquivoEnEsteDash[i] = true;
                    Eventos.Add(new Evento(TipoEvento.EsquivaCuchillo, Jugadores[i].Pos, i, 0f));
                }
                continue;
            }
            // In team modes a knife never hits the thrower's teammates. The test needs thrower >=
            // 0 because bounced knives have no owner.
            if (PorEquipos && c.Lanzador >= 0 && Jugadores[i].Equipo == Jugadores[c.Lanzador].Equipo) continue;
            float u = Colisiones.SegmentoContraCirculo(desde, hasta, Jugadores[i].Pos, RadioDe(i) + RadioArmaDe(k));
            if (u >= 0 && u < tCuerpo) { tCuerpo = u; cuerpo = i; }
        }

        float tPared = float.MaxValue;
        Vector2 normal = Vector2.Zero;
        // El cuchillo que vuelve a la mano atraviesa las paredes.
        if (!c.Volviendo)
            foreach (var pd in Mapa.Paredes)
            {
                float t = Colisiones.SegmentoContraRect(desde, hasta, pd, out Vector2 n);
                if (t >= 0 && t < tPared) { tPared = t; normal = n; }
            }

        // Las cúpulas encerradas; si sale de adentro de una, la rompe enseguida.
        int destapado = -1; float tDestapado = -1f;
        if (!HayPelota) for (int ci = 0; ci < Escudos.Length; ci++)
        {
            if (Escudos[ci] != EstadoEscudo.Encerrado) continue;
            // A knife that starts inside an enclosed dome gets fraction 0, so it breaks that dome
            // on this step before any wall it would reach.
            float t = Vector2.DistanceSquared(desde, Cristales[ci]) <= Cuadrado(Ajustes.RadioCupula) ? 0f : Colisiones.SegmentoContraCirculo(desde, hasta, Cristales[ci], Ajustes.RadioCupula);
            if (t >= 0 && (tDestapado < 0 || t < tDestapado)) { tDestapado = t; destapado = ci; }
        }

        // En la cancha, los rebotadores desvían el cuchillo.
        float tReb = -1f; Vector2 posReb = Vector2.Zero;
        if (HayPelota)
        {
            foreach (var r in Mapa.Rebotes)
            {
                float t = Colisiones.SegmentoContraCirculo(desde, hasta, r, 34f);
                if (t >= 0 && (tReb < 0 || t < tReb)) { tReb = t; posReb = r; }
            }
        }
        float tPel = HayPelota ? Colisiones.SegmentoContraCirculo(desde, hasta, Pelota.Pos, 31f) : -1;

        // Manda lo primero que se cruza en el camino.
        if (tReb >= 0 && tReb <= tPared && (tPel < 0 || tReb < tPel) && (pega < 0 || tReb <= tPega) && (cuerpo < 0 || tReb <= tCuerpo))
        {
            DesviarALaPelota(k, desde + (hasta - desde) * tReb, posReb);
            return;
        }
        if (tPel >= 0 && tPel <= tPared && (cuerpo < 0 || tPel <= tCuerpo))
        {
            PatearPelota(k, desde + (hasta - desde) * tPel);
            return;
        }
        // A block wins over a body hit at the same fraction, and over a dome only if it comes no
        // later. A blocker is skipped in the body search, so they never compete for the same
        // player.
        if (pega >= 0 && tPega <= tPared && (tDestapado < 0 || tPega <= tDestapado) && (cuerpo < 0 || tPega <= tCuerpo))
        {
            Devolver(pega, k, desde + (hasta - desde) * tPega);
            return;
        }
        if (cuerpo >= 0 && tCuerpo <= tPared && (tDestapado < 0 || tCuerpo <= tDestapado))
        {
            Golpear(cuerpo, k, desde + (hasta - desde) * tCuerpo);
            return;
        }
        if (tDestapado >= 0 && tDestapado <= tPared)
        {
            RomperCupula(k, destapado, desde + (hasta - desde) * tDestapado);
            return;
        }
        // The wall fraction stays float.MaxValue when nothing is crossed, so this only fires on a
        // real hit within the step (t from 0 to 1).
        if (tPared <= 1)
        {
            var medio = desde + (hasta - desde) * tPared;
            c.Estado = EstadoCuchillo.Clavado;
            // Pushing the stuck knife 3 units out along the wall normal keeps it off the wall
            // rectangle, so the next pickup or relay test sees it in open floor.
            c.Pos = medio + normal * 3;
            c.Angulo = normal == Vector2.Zero ? Angulos.DeVector(c.Vel) : Angulos.DeVector(-normal);
            c.Giro = c.Angulo;
            c.Vel = Vector2.Zero;
            c.DemoraRecoger = Ajustes.DemoraRecoger;
            // A stuck greatsword shrinks back to a normal knife after 0.8 s.
            if (c.Grande) c.Encogiendo = Ajustes.EspadonEncoge;
            Eventos.Add(new Evento(c.Grande ? TipoEvento.ClavaEspadon : TipoEvento.Clava, c.Pos, c.Lanzador, c.Angulo));
            return;
        }

        c.Pos = hasta;
        c.Recorrido += Vector2.Distance(desde, hasta);
        c.Giro += Ajustes.GiroCuchillo * (c.Ardiendo ? Ajustes.DanoExtraGiro : 1f) * dt;
        c.Angulo = Angulos.DeVector(c.Vel);
        // Landing happens when the knife has flown its full range, 700 for a normal knife and 1610
        // for the greatsword.
        if (c.Recorrido >= AlcanceDe(k)) Caer(k);
    }

    /// <summary>El espadón es más ancho y llega más lejos.</summary>
    private float RadioArmaDe(int k) => Cuchillos[k].Grande ? 43.399998f : Ajustes.RadioArma;
    private float AlcanceDe(int k) => Cuchillos[k].Grande ? 1610f : Ajustes.AlcanceCuchillo;

    /// <summary>
    /// Un cuchillo que vuela y toca uno clavado le pasa el relevo; dos que
    /// vuelan chocan y rebotan.
    /// </summary>
    private void ChocarCuchillos()
    {
        for (int a = 0; a < Cuchillos.Length; a++)
        {
            if (Cuchillos[a].Estado != EstadoCuchillo.Volando) continue;

            for (int s = 0; s < Cuchillos.Length; s++)
            {
                if (s == a || Cuchillos[s].Estado != EstadoCuchillo.Clavado) continue;
                if (Vector2.Distance(Cuchillos[a].Pos, Cuchillos[s].Pos) > Ajustes.RadioChoqueClavado) continue;
                Relevo(a, s);
                // Each flying knife relays with at most one stuck knife per step.
                break;
            }
        }

        for (int a = 0; a < Cuchillos.Length; a++)
        {
            if (Cuchillos[a].Estado != EstadoCuchillo.Volando) continue;
            // Starting at a + 1 tests each pair only once. Two flying knives within 16 units both
            // bounce.
            for (int b = a + 1; b < Cuchillos.Length; b++)
            {
                if (Cuchillos[b].Estado != EstadoCuchillo.Volando) continue;
                if (Vector2.Distance(Cuchillos[a].Pos, Cuchillos[b].Pos) > Ajustes.RadioChoque) continue;
                var medio = (Cuchillos[a].Pos + Cuchillos[b].Pos) * .5f;
                int la = Cuchillos[a].Lanzador, lb = Cuchillos[b].Lanzador;
                Rebotar(ref Cuchillos[a], medio);
                Rebotar(ref Cuchillos[b], medio);
                // The spark angle is read after both bounces, so it uses the new positions.
                Eventos.Add(new Evento(TipoEvento.Chispas, medio, -1, Angulos.DeVector(Cuchillos[b].Pos - Cuchillos[a].Pos)));
                if (la >= 0) Eventos.Add(new Evento(TipoEvento.ChoqueAereo, medio, la, 0f));
                // The same thrower is logged only once if both knives were theirs.
                if (lb >= 0 && lb != la) Eventos.Add(new Evento(TipoEvento.ChoqueAereo, medio, lb, 0f));
            }
        }
    }

    /// <summary>
    /// Relevo: el que llega se clava en el lugar del clavado, y este sale
    /// volando hacia el rival más cercano.
    /// </summary>
    private void Relevo(int llega, int estaba)
    {
        ref var entrante = ref Cuchillos[llega];
        ref var clavado = ref Cuchillos[estaba];
        int del = entrante.Lanzador;

        var donde = clavado.Pos;
        float angulo = clavado.Angulo;

        entrante.Estado = EstadoCuchillo.Clavado;
        entrante.Pos = donde;
        entrante.Angulo = angulo;
        entrante.Giro = angulo;
        entrante.Vel = Vector2.Zero;
        entrante.Recorrido = 0;
        entrante.DemoraRecoger = Ajustes.DemoraRecoger;

        Eventos.Add(new Evento(TipoEvento.Relevo, donde, del, 0f));

        // El que estaba clavado sale para el lado del rival más cercano.
        int rival = RivalMasCercano(del, donde);
        // With no rival to aim at, the knife that was stuck just drops. The one that arrived stays
        // stuck either way.
        if (rival < 0) { Caer(estaba); return; }

        var al = Jugadores[rival].Pos - donde;
        float ang = Angulos.DeVector(al);
        var dir = Angulos.ADireccion(ang);
        clavado.Estado = EstadoCuchillo.Volando;
        clavado.Lanzador = del;
        clavado.Vel = dir * Ajustes.VelocidadCuchillo;
        clavado.Angulo = ang;
        clavado.Giro = ang;
        // 466.67 flown out of the 700 range leaves 233.3, one third, for the relayed knife.
        clavado.Recorrido = 466.6667f;   // le queda un tercio del alcance
        // The relayed knife starts 22 units out, as in a normal throw, so it does not touch the
        // stuck knife right away.
        clavado.Pos = donde + dir * Ajustes.OffsetLanzamiento;

        Eventos.Add(new Evento(TipoEvento.Lanza, clavado.Pos, del, 0f));
    }

    /// <summary>
    /// El cuchillo rebota en el rebotador; si la pelota queda para el lado
    /// del rebote, sale hacia ella.
    /// </summary>
    private void DesviarALaPelota(int k, Vector2 donde, Vector2 rebotador)
    {
        ref var c = ref Cuchillos[k];
        // El cuchillo sale espejado respecto de la cara del rebotador que tocó.
        var desde = donde - rebotador;   // del centro del rebotador hacia el punto de contacto
        var rebote = Angulos.Normalizar(desde);
        if (rebote == Vector2.Zero) rebote = Angulos.Normalizar(-c.Vel);
        var entrada = Angulos.Normalizar(c.Vel);
        // The knife is mirrored about the normal at the contact point: d − 2(d·n)n. A zero normal
        // or zero velocity falls back to the rebound direction.
        var dEsp = entrada == Vector2.Zero ? rebote : Angulos.Normalizar(entrada - 2 * Vector2.Dot(entrada, rebote) * rebote);
        if (dEsp == Vector2.Zero) dEsp = rebote;
        var dir = dEsp;
        var haciaPelota = Angulos.Normalizar(Pelota.Pos - donde);
        // It is aimed at the ball only if the ball is on the rebound side (dot above 0.05) and no
        // more than 90° from the mirrored path.
        if (haciaPelota != Vector2.Zero && Vector2.Dot(haciaPelota, rebote) > 0.05f
            && Vector2.Dot(haciaPelota, dEsp) >= MathF.Cos(MathF.PI / 2))
            dir = haciaPelota;
        var ang = Angulos.DeVector(dir);
        c.Vel = dir * Ajustes.VelocidadCuchillo;
        c.Angulo = ang;
        c.Giro = ang;
        c.Recorrido = 466.6667f;   // le queda un tercio del alcance
        // It starts 13 units past the contact point so the next step does not find the same
        // rebounder.
        c.Pos = donde + dir * 13;
        Eventos.Add(new Evento(TipoEvento.Chispas, donde, c.Lanzador, ang));
    }

    private void Devolver(int parador, int k, Vector2 donde)
    {
        ref var c = ref Cuchillos[k];
        int lanzador = c.Lanzador;

        // Vuelve hacia el que lo lanzó.
        Vector2 al;
        if (lanzador >= 0 && lanzador < Jugadores.Length && !Jugadores[lanzador].Fuera)
            al = Angulos.Normalizar(Jugadores[lanzador].Pos - donde);
        else
            al = Angulos.Normalizar(-c.Vel);
        if (al == Vector2.Zero) al = Angulos.ADireccion(Jugadores[parador].Mira);

        // Le queda el mismo camino que llevaba de viaje: no se alarga por devolverlo.
        float recorrido = MathF.Max(c.Recorrido, 233.33333f);
        float ang = Angulos.DeVector(al);
        c.Lanzador = parador;                           // ahora lo lleva él
        // The blocker takes ownership and the knife returns at 1.2 times throw speed: 900 × 1.2 =
        // 1080 units per second.
        c.Vel = al * Ajustes.VelocidadCuchillo * Ajustes.ImpulsoDevuelto;        // y más fuerte
        c.Angulo = ang;
        c.Giro = ang;
        c.Recorrido = Ajustes.AlcanceCuchillo - MathF.Min(recorrido, Ajustes.AlcanceCuchillo);
        // Starting 37 units out puts the knife beyond the 24-unit block radius plus the 9-unit
        // knife radius, so it does not hit the blocker again on the next step.
        c.Pos = donde + al * 37;

        Jugadores[parador].Combo++;
        Eventos.Add(new Evento(TipoEvento.Rebote, donde, parador, 0f));
    }

    /// <summary>
    /// El rival vivo más cercano a un punto, o -1 si no queda ninguno.
    /// </summary>
    private int RivalMasCercano(int quien, Vector2 desde)
    {
        int mejor = -1;
        float mejorD = float.MaxValue;
        for (int i = 0; i < Jugadores.Length; i++)
        {
            if (i == quien || Jugadores[i].Fuera) continue;
            if (PorEquipos && quien >= 0 && quien < Jugadores.Length && Jugadores[i].Equipo == Jugadores[quien].Equipo) continue;
            float d = Vector2.DistanceSquared(Jugadores[i].Pos, desde);
            if (d < mejorD) { mejorD = d; mejor = i; }
        }
        return mejor;
    }

    private void Rebotar(ref DatosCuchillo c, Vector2 medio)
    {
        // Cada cual para su lado: no se trata de devolvérselo a nadie.
        Vector2 al = c.Pos - medio;
        // If both centers coincide, the direction is random. A random spread of ±0.9 rad is always
        // added, so this is not deterministic.
        float ang = al == Vector2.Zero ? Random.Shared.NextSingle() * MathF.PI * 2 : Angulos.DeVector(al);
        ang += (Random.Shared.NextSingle() * 2 - 1) * 0.9f;
        c.Vel = Angulos.ADireccion(ang) * Ajustes.VelocidadCuchillo;
        c.Angulo = ang;
        // 350 of 700 flown leaves half the range. Bounced knives have no owner.
        c.Recorrido = 350f;   // le queda la mitad del alcance
        c.Lanzador = -1;
    }

    // ---------------------------------------------------------------
    // Golpe y muerte
    // ---------------------------------------------------------------
    private void Golpear(int victima, int k, Vector2 donde)
    {
        ref var v = ref Jugadores[victima];
        ref var c = ref Cuchillos[k];
        int quienGolpeo = c.Lanzador;

        // A shield absorbs exactly one hit. The knife still drops, the victim is still pushed and
        // loses the combo, but the thrower scores nothing.
        bool escudo = v.Escudo;
        // El escudo frena un solo golpe y se rompe.
        if (escudo) v.EscudoRestante = 0;

        // Con daño extra el golpe saca 2 vidas.
        int golpe = c.Ardiendo ? Ajustes.DanoExtraVidas : 1;
        v.Empuje = Angulos.Normalizar(c.Vel) * Ajustes.EmpujeTrasGolpe;
        v.Combo = 0;

        c.Estado = EstadoCuchillo.EnSuelo;
        c.Pos = SacarDePared(donde);
        c.Vel = Vector2.Zero;
        c.DemoraRecoger = Ajustes.DemoraRecoger;

        // El que golpea suma el combo, los puntos y el toque.
        if (!escudo && quienGolpeo >= 0)
        {
            ref var g = ref Jugadores[quienGolpeo];
            // The score grows with the combo: 100, 200, 300… for consecutive hits, so the third
            // hit in a row gives 300.
            g.Combo++;
            if (g.Combo > g.ComboMax) g.ComboMax = g.Combo;
            g.Puntos += Ajustes.PuntosPorToque * g.Combo;
            g.Toques++;
        }

        if (escudo)
        {
            Eventos.Add(new Evento(TipoEvento.EscudoRoto, donde, victima, 0f));
            return;
        }

        // Un rato sin poder ser golpeado.
        v.Inmunidad = Ajustes.InmunidadTrasGolpe;

        // Pequeñín se termina con el golpe.
        if (v.Tiene(Poder.Pequenin))
        {
            v.PoderRestante = MathF.Min(v.PoderRestante, Ajustes.PequeninCrece);
            v.PoderCargas = 0;
        }
        Eventos.Add(new Evento(TipoEvento.Golpe, donde, victima, 0f));
        if (quienGolpeo >= 0) Eventos.Add(new Evento(TipoEvento.Apunala, donde, quienGolpeo, 0f));

        switch (Modo)
        {
            // Equipos y Supervivencia: sin vidas, queda afuera.
            case ModoDeJuego.Equipos:
            case ModoDeJuego.Supervivencia:
                v.Vidas = Math.Max(0, v.Vidas - golpe);
                if (v.Vidas > 0) return;
                // Saved before the kill so that team survivors are counted with the team's deaths
                // before this one.
                v.MuertesAntes = (byte)MuertosDelEquipo(v.Equipo);   // lo que llevaba el equipo antes de esta baja
                Matar(victima, quienGolpeo, donde, false);
                break;
            case ModoDeJuego.Futbol:
                // En Fútbol el golpe paraliza.
                v.Paralisis = Ajustes.ParalisisFutbol;
                Eventos.Add(new Evento(TipoEvento.Paraliza, v.Pos, victima, 0f));
                break;
            // Los demás modos.
            default:
                if (CuraTutorial > 0)
                {
                    // In the tutorial with healing on, lives never drop below 1. The victim heals
                    // back to full when _curandoEn runs out.
                    v.Vidas = Math.Max(1, v.Vidas - golpe);
                    if (_curandoEn.Length != Jugadores.Length) _curandoEn = new float[Jugadores.Length];
                    _curandoEn[victima] = CuraTutorial;
                }
                else
                {
                    v.Vidas = Math.Max(0, v.Vidas - golpe);
                    if (v.Vidas <= 0)
                    {
                        v.Vidas = 0;
                        Matar(victima, quienGolpeo, donde, SinFin);
                    }
                }
                break;
        }
    }

    /// <summary>Queda afuera; si reaparece, vuelve a entrar al rato.</summary>
    private void Matar(int victima, int atacante, Vector2 donde, bool reaparece)
    {
        ref var v = ref Jugadores[victima];
        v.Fuera = true;
        v.Reaparicion = reaparece ? Ajustes.Reaparicion : 0;
        // Place is the number still alive plus one, so the first one out in a game of 4 gets place
        // 4.
        if (!reaparece) v.Puesto = Vivos() + 1;

        // No se puede quedar agarrando un cuchillo entre los muertos.
        if (v.Cuchillo >= 0)
        {
            ref var c = ref Cuchillos[v.Cuchillo];
            c.Estado = EstadoCuchillo.EnSuelo;
            c.Pos = SacarDePared(v.Pos);
            c.Vel = Vector2.Zero;
            c.DemoraRecoger = Ajustes.DemoraRecoger;
            v.Cuchillo = -1;
        }

        // A kill adds 300 on top of the hit's combo points, even if the victim will respawn.
        if (atacante >= 0) Jugadores[atacante].Puntos += Ajustes.PuntosPorKill;

        if (!reaparece)
            Eventos.Add(new Evento(TipoEvento.Eliminado, donde, victima, 0f));
        if (reaparece) return;

        // En equipos, la ronda termina cuando un equipo se queda sin nadie.
        if (PorEquipos)
        {
            // In team modes the round ends only when the victim's whole team is out. The other
            // team is 1 - Equipo, which assumes team numbers 0 and 1.
            if (VivosDelEquipo(v.Equipo) == 0)
                TerminarRondaEquipos(1 - v.Equipo, donde);
            return;
        }

        if (Vivos() > 1) return;

        int quedoVivo = -1;
        // When only one player remains, this leaves the last one standing. If nobody is left, it
        // stays -1.
        for (int i = 0; i < Jugadores.Length; i++) if (!Jugadores[i].Fuera) quedoVivo = i;

        // En Rondas se sigue jugando mientras quede reloj o haya empate en la punta.
        if (Modo == ModoDeJuego.Rondas)
        {
            // In Rondas the round goes on while there is time left or a tie at the top. Only after
            // that does the match end, and the winner is decided by ranking points.
            if (TiempoRestante > 0 || EmpateEnLaPunta()) { Fase = FasePartida.EntreRondas; Reloj = 1.8f; Eventos.Add(new Evento(TipoEvento.FinRonda, donde, quedoVivo, 0f)); return; }
        }
        // De a dos, gana el primero que llega a dos rondas.
        if (Modo == ModoDeJuego.Clasico && quedoVivo >= 0 && Jugadores.Length == 2)
        {
            // In two-player Clasico, Goles counts rounds won per player index. Two wins end
            // the match.
            Goles[quedoVivo]++;
            if (Goles[quedoVivo] < Ajustes.RondasParaGanarClasico)
            {
                Fase = FasePartida.EntreRondas;
                Reloj = Ajustes.EntreRondasClasico;
                Eventos.Add(new Evento(TipoEvento.FinRonda, donde, quedoVivo, 0f));
                return;
            }
        }

        Fase = FasePartida.Terminada;
        Reloj = 0f;
        Ganador = Modo == ModoDeJuego.Rondas ? ElDeMasPuntos() : quedoVivo;
        PremiarPodio(quedoVivo);
        Eventos.Add(new Evento(TipoEvento.Fin, donde, Ganador, 0f));
    }

    /// <summary>
    /// En Supervivencia, cada uno suma el premio de su puesto.
    /// </summary>
    private void PremiarPodio(int primero)
    {
        if (Modo != ModoDeJuego.Supervivencia) return;
        if (primero >= 0 && primero < Jugadores.Length) Jugadores[primero].Puesto = 1;
        for (int i = 0; i < Jugadores.Length; i++) Jugadores[i].Puntos += Ajustes.PremioPorPuesto(Jugadores[i].Puesto);
    }

    /// <summary>Cada uno suma por los de su equipo: los vivos, por el equipo entero.</summary>
    private void PremiarSupervivientes()
    {
        for (int i = 0; i < Jugadores.Length; i++)
        {
            ref var j = ref Jugadores[i];
            // Players still alive get 100 per member of their team. Players out get 100 per
            // teammate who was out before them.
            int cuantos = j.Fuera ? j.MuertesAntes : TamanoEquipo(j.Equipo);
            j.Puntos += 100 * cuantos;
        }
    }

    /// <summary>
    /// Un equipo gana la ronda. La partida termina si se acabó el reloj sin
    /// empate o si llegó a la meta de toques.
    /// </summary>
    private void TerminarRondaEquipos(int equipo, Vector2 donde)
    {
        // Only a round that is still being played gives a point, so a second kill in the same step
        // does not count twice.
        if (Fase != FasePartida.Jugando) return;
        Goles[equipo]++;
        PremiarSupervivientes();
        // The match ends when time is up and the score is not tied, or when a team reaches
        // MetaToques. Without a MetaToques (0 or less), football is won at GolesParaGanar goals.
        bool termina = (TiempoRestante <= 0 && Goles[0] != Goles[1]) || (MetaToques > 0 && Goles[equipo] >= MetaToques)
            || (MetaToques <= 0 && Modo == ModoDeJuego.Futbol && Goles[equipo] >= Ajustes.GolesParaGanar);
        if (!termina)
        {
            Fase = FasePartida.EntreRondas;
            Reloj = 3.2f;
            Eventos.Add(new Evento(TipoEvento.FinRonda, donde, equipo, 0f));
            return;
        }
        Fase = FasePartida.Terminada;
        Reloj = 0f;
        // Team rounds decide first. Team points break a tie, and -1 means a full tie.
        Ganador = Goles[0] != Goles[1] ? (Goles[0] > Goles[1] ? 0 : 1)
            : PuntosDelEquipo(0) != PuntosDelEquipo(1) ? (PuntosDelEquipo(0) > PuntosDelEquipo(1) ? 0 : 1)
            : -1;
        Eventos.Add(new Evento(TipoEvento.Fin, donde, Ganador, 0f));
    }

    /// <summary>Se acabó el reloj: gana el que tiene más goles (en Fútbol) o más toques.</summary>
    private void TerminarPorTiempo()
    {
        // Futbol compares goals, other modes compare team hits. A tie leaves no winner (-1).
        int a = Modo == ModoDeJuego.Futbol ? Goles[0] : ToquesDelEquipo(0);
        int b = Modo == ModoDeJuego.Futbol ? Goles[1] : ToquesDelEquipo(1);
        Fase = FasePartida.Terminada;
        Reloj = 0f;
        Ganador = a == b ? -1 : a > b ? 0 : 1;
        Eventos.Add(new Evento(TipoEvento.Fin, Mapa.Centro, Ganador, 0f));
    }

    /// <summary>Termina la partida porque alguien se fue; gana el que queda.</summary>
    public void TerminarPorAbandono(int quienQueda)
    {
        if (Fase == FasePartida.Terminada) return;
        Fase = FasePartida.Terminada;
        Reloj = 0;
        Ganador = quienQueda;
        PremiarPodio(quienQueda);
        Eventos.Add(new Evento(TipoEvento.Fin, quienQueda >= 0 && quienQueda < Jugadores.Length ? Jugadores[quienQueda].Pos : Mapa.Centro, quienQueda, 0f));
    }

    public int ElDeMasPuntos()
    {
        int mejor = 0;
        // Strict > keeps the lower index on a tie, so player 0 wins when everyone ties.
        for (int i = 1; i < Jugadores.Length; i++) if (PuntosDeRanking(i) > PuntosDeRanking(mejor)) mejor = i;
        return mejor;
    }

    public int PuntosDeRanking(int i)
        => Ajustes.PuntosDeRanking(Jugadores[i].Toques, Jugadores[i].Goles, Jugadores[i].ComboMax, false);


    /// <summary>
    /// Ordena los jugadores de más lejos a más cerca del punto.
    /// </summary>
    private void OrdenarPorLejania(Span<int> orden, Vector2 desde)
    {
        for (int a = 1; a < orden.Length; a++)
        {
            int k = orden[a];
            float d = Vector2.DistanceSquared(Jugadores[k].Pos, desde);
            int b = a - 1;
            while (b >= 0 && Vector2.DistanceSquared(Jugadores[orden[b]].Pos, desde) < d)
            { orden[b + 1] = orden[b]; b--; }
            orden[b + 1] = k;
        }
    }

    /// <summary>
    /// El cuchillo patea la pelota, más fuerte cuanto más recorrió, y vuelve a
    /// la mano del que lo lanzó si está desarmado.
    /// </summary>
    private void PatearPelota(int k, Vector2 donde)
    {
        ref var c = ref Cuchillos[k];
        if (c.Lanzador >= 0) Pelota.Duenio = (sbyte)c.Lanzador;
        // The kick charge grows with distance flown, capped at 1. Example: 350 flown gives 0.5,
        // speed 480 + 810 = 1290.
        float carga = MathF.Min(1, c.Recorrido / Ajustes.AlcanceCuchillo);
        Pelota.Vel = Angulos.Normalizar(c.Vel) * (Ajustes.PateoCerca + 1620f * carga);
        Eventos.Add(new Evento(TipoEvento.PelotaGolpe, donde, c.Lanzador, 0f));
        Pelota.Pateada = Ajustes.VentanaEncadenado;
        // The knife goes back to the thrower's hand only if they are still in and unarmed.
        // Otherwise it drops by the ball.
        if (c.Lanzador >= 0 && !Jugadores[c.Lanzador].Fuera && !Jugadores[c.Lanzador].Armado)
        {
            c.Estado = EstadoCuchillo.EnMano;
            Jugadores[c.Lanzador].Cuchillo = k;
        }
        else
        {
            c.Estado = EstadoCuchillo.EnSuelo;
            c.Pos = SacarDePared(donde);
            c.Vel = Vector2.Zero;
            c.DemoraRecoger = Ajustes.DemoraRecoger;
        }
    }

    /// <summary>Cae a los pies, recogible.</summary>
    private void Caer(int k)
    {
        ref var c = ref Cuchillos[k];
        c.Estado = EstadoCuchillo.EnSuelo;
        c.Pos = SacarDePared(c.Pos);
        c.Vel = Vector2.Zero;
        c.DemoraRecoger = Ajustes.DemoraRecoger;
        Eventos.Add(new Evento(TipoEvento.Cae, c.Pos, c.Lanzador, 0f));
    }

    /// <summary>Si cae adentro de una pared lo corre a un lado libre.</summary>
    private Vector2 SacarDePared(Vector2 p)
    {
        if (!Mapa.PuntoEnPared(p)) return p;
        // Searches rings from 8 to 64 units, 8 directions each. If all are blocked, the point is
        // returned unchanged.
        for (float r = 8; r <= 64; r += 8)
        {
            for (int i = 0; i < 8; i++)
            {
                float ang = i * (MathF.PI * 2 / 8);
                var q = p + Angulos.ADireccion(ang) * r;
                if (!Mapa.PuntoEnPared(q)) return q;
            }
        }
        return p;
    }

    // ---------------------------------------------------------------
    // Recoger
    // ---------------------------------------------------------------
    private void IntentarRecoger(int i)
    {
        ref var j = ref Jugadores[i];
        // Nobody who is out, armed or paralysed picks anything up. NoRecoge excludes one index; -1
        // excludes nobody.
        if (j.Fuera || j.Armado || j.Paralisis > 0) return;
        if (i == NoRecoge) return;

        for (int k = 0; k < Cuchillos.Length; k++)
        {
            ref var c = ref Cuchillos[k];
            // A short pickup delay after a knife drops keeps it from being grabbed again on the
            // same moment. Only the first knife in range is taken.
            if (!c.EnElPiso || c.DemoraRecoger > 0) continue;
            if (Vector2.Distance(c.Pos, j.Pos) > 50f) continue;

            c.Estado = EstadoCuchillo.EnMano;
            c.Grande = false;
            c.Encogiendo = 0;
            c.Ardiendo = false;
            c.Volviendo = false;
            j.Cuchillo = k;
            Eventos.Add(new Evento(TipoEvento.Recoge, c.Pos, i, 0f));
            return;
        }
    }

    /// <summary>Armado, el cuchillo va al final del brazo siguiendo la mira.</summary>
    private void AcomodarCuchillosEnMano()
    {
        for (int i = 0; i < Jugadores.Length; i++)
        {
            int k = Jugadores[i].Cuchillo;
            if (k < 0) continue;
            ref var c = ref Cuchillos[k];
            var dir = Angulos.ADireccion(Jugadores[i].Mira);
            c.Pos = Jugadores[i].Pos + dir * 22;
            c.Angulo = Jugadores[i].Mira;
            c.Giro = c.Angulo;
            // The owner is rewritten every step while the knife is held, so throwing and pickup
            // rely on this call.
            c.Lanzador = i;
        }
    }
}
