using System.Numerics;

namespace Stab;

/// <summary>
/// Controlador automático para un jugador local. Sintetiza la misma EntradaJugador que una
/// persona, y pasa por las mismas reglas. Del rival usa posiciones, no su estado interno.
/// La dificultad se fija al crearlo; dentro de una partida estos números no cambian.
/// </summary>
public sealed class Bot
{
    private int _indice, _rivalAsignado;

    private const float Grado = MathF.PI / 180f;
    private const float RadioParry = 130f;

    public Bot(int indice, int rival = 0)
    {
        _indice = indice;
        _rivalAsignado = rival;
    }

    public Dificultad Dificultad { get; init; } = Dificultad.Normal;

    public bool Sparring;

    /// <summary>Prueba: busca una pared a tiro y lanza contra ella, apartándose del
    /// jugador si se le acerca.</summary>
    public bool AlMuro;

    /// <summary>Torreta de pruebas: cada dos segundos dispara hacia el primer jugador,
    /// sin moverse ni esquivar.</summary>
    public bool Torreta;

    /// <summary>Estatua de pruebas: se queda clavada y dispara hacia arriba y abajo, alternando.
    /// Sirve para ver la caída del cuchillo sin tenerlo que perseguir por todo el mapa.</summary>
    public bool Estatua;

    private readonly Random _azar = new();

    private float _demoraTiro;
    private float _proximoRodeo;
    private Vector2 _rodeo;

    // Sobre cómo se mueve el otro se sabe únicamente lo que se ve: dónde está, y cuánto
    // se desplazó la última vez. Velocidad derivada, no leída de su estado.
    private Vector2 _rivalAntes, _rivalVelocidad;
    private bool _rivalVisto;
    private Vector2 _yoAntes;
    private float _revisarAtasco;
    private float _destrabando;
    private float _lado = 1f;
    private Vector2 _paseo;
    private float _paseoHasta;

    private float _sparringHasta;
    private float _cadencia;
    private bool _arriba;

    /// <summary>Ángulo base para buscar la pared; negativo hasta que se sortea.</summary>
    private float _vueltaMuro = -1f;

    private bool[] _amenazaDecidida = Array.Empty<bool>();
    private bool[] _amenazaEsquivo = Array.Empty<bool>();

    private readonly record struct Perfil(
        float TiroMin,     // espera entre tiros, en segundos
        float TiroMax,
        float ErrorMira,   // radianes de desvío aleatorio (cero: apunta sin fallar)
        float Prediccion,  // 0..1
        float RadioEsquiva,
        float ProbEsquiva,
        bool Parry,        // sabe bloquear
        bool Contraataca,  // bloquea aunque todavía pueda esquivar
        float Cerca,       // distancia al rival por debajo de la cual retrocede
        float Lejos,       // distancia al rival por encima de la cual se acerca
        bool RompeCupula); // ataca la cúpula que encierra a un rival

    /// <summary>
    /// Unknown difficulties fall back to the same numbers as Normal.
    /// </summary>
    private static Perfil PerfilDe(Dificultad d) => d switch
    {
        Dificultad.Facil => new(1.1f, 2.0f, 10 * Grado, 0.35f, 170, 0.45f, false, false, 200, 480, false),
        Dificultad.Normal => new(0.5f, 1.1f, 0, 1, 240, 1f, true, false, 180, 460, true),
        Dificultad.Dificil => new(0.35f, 0.7f, 0, 1, 280, 1f, true, false, 150, 400, true),
        Dificultad.Insano => new(0.2f, 0.4f, 0, 1, 320, 1f, true, true, 130, 360, true),
        _ => new(0.5f, 1.1f, 0, 1, 240, 1f, true, false, 180, 460, true),
    };
    private int ElegirObjetivo(Simulacion sim)
    {
        ref var yo = ref sim.Jugadores[_indice];
        int mejor = -1;
        float dist = float.MaxValue;
        for (int i = 0; i < sim.Jugadores.Length; i++)
        {
            if (i == _indice || sim.Jugadores[i].Fuera) continue;
            // Por equipos nunca se apunta al aliado, en ninguna dificultad.
            if (sim.PorEquipos && sim.Jugadores[i].Equipo == yo.Equipo) continue;

            // Quien está en su última vida pesa más como objetivo.
            float d = Vector2.DistanceSquared(sim.Jugadores[i].Pos, yo.Pos);
            // The factor applies to squared distance, so 0.4 makes a last-life player count as
            // about 0.63 times as far away.
            if (sim.Modo == ModoDeJuego.Supervivencia && sim.Jugadores[i].Vidas == 1) d *= 0.4f;
            // Players whose index parity matches this bot's count as about 0.87 times as far away,
            // from 0.75 on the squared value.
            if (sim.PorEquipos && (i & 1) == (_indice & 1)) d *= 0.75f;

            if (d < dist) { dist = d; mejor = i; }
        }
        // Sin nadie a quien elegir se ataca al rival asignado.
        return mejor >= 0 ? mejor : _rivalAsignado % sim.Jugadores.Length;
    }

    private float Sortear(float desde, float hasta) => desde + (float)_azar.NextDouble() * (hasta - desde);

    private float Demora(in Perfil p) => Sortear(p.TiroMin, p.TiroMax);

    /// <summary>Decide la entrada de este cuadro para el jugador controlado.</summary>
    public EntradaJugador Pensar(Simulacion sim, float dt)
    {
        ref var yo = ref sim.Jugadores[_indice];
        // While out or paralysed, the bot sends only its current aim, so the facing does not jump
        // once control returns.
        if (yo.Fuera || yo.Paralisis > 0f) return new EntradaJugador { Mira = yo.Mira };
        if (Dificultad == Dificultad.Practica)
        {
            if (Torreta) return Disparar(sim, ref yo, dt);
            if (Estatua) return Clavar(ref yo, dt);
            if (AlMuro) return ContraElMuro(sim, ref yo, dt);
            if (!Sparring) return Vagar(sim, ref yo, dt);
            return Sparrear(sim, ref yo, dt);
        }
        var p = PerfilDe(Dificultad);

        if (sim.HayPelota) return PensarFutbol(sim, ref yo, in p, dt);

        int objetivo = ElegirObjetivo(sim);
        ref var rival = ref sim.Jugadores[objetivo];
        bool hayCupulas = sim.Modo == ModoDeJuego.Rondas || ModosDeJuego.EsEquiposStab(sim.Modo);

        _demoraTiro = MathF.Max(0f, _demoraTiro - dt);

        // La "velocidad" del rival se deriva de lo visto: cuánto se movió entre un cuadro y otro.
        // Suavizada para que un giro torpe no le haga apuntar al aire.
        if (_rivalVisto && dt > 0f)
            _rivalVelocidad = Vector2.Lerp(_rivalVelocidad, (rival.Pos - _rivalAntes) / dt, 0.35f);
        // The position is stored every frame, even after the target changes. The first delta after
        // a switch therefore compares two different players.
        _rivalAntes = rival.Pos;
        _rivalVisto = true;

        float separacion = Vector2.Distance(yo.Pos, rival.Pos);
        // This treats 900 units per second as the knife's travel time to the target. At 450 units
        // apart the aim leads by 0.5 s of observed motion, scaled by Prediccion (0.35 on Facil).
        float vuelo = separacion / Ajustes.VelocidadCuchillo;
        Vector2 blanco = rival.Pos + _rivalVelocidad * vuelo * p.Prediccion;

        var entrada = new EntradaJugador { Mira = Angulos.DeVector(blanco - yo.Pos) };

        // Cúpulas: se va hacia una libre cercana, o se rompe la que encierra a alguien.
        #region decision de a quien atacar
        int cupula = -1;
        float distCupula = float.MaxValue;
        // The loop is bounded by both arrays, so a mismatch in their lengths cannot index past
        // either one.
        for (int i = 0; i < sim.Cristales.Length && i < sim.Escudos.Length; i++)
        {
            if (sim.Escudos[i] is not (EstadoEscudo.Libre or EstadoEscudo.Encerrado)) continue;
            float d = Vector2.Distance(yo.Pos, sim.Cristales[i]);
            if (d >= distCupula) continue;
            distCupula = d;
            cupula = i;
        }
        Vector2 centroCupula = cupula >= 0 ? sim.Cristales[cupula] : sim.Mapa.Centro;
        // Only domes within 380 units steer movement. Farther ones are ignored even when they are
        // the nearest.
        bool hayCupulaCercana = cupula >= 0 && distCupula < 380f;

        bool atacarCupula = hayCupulaCercana && p.RompeCupula
            && sim.Escudos[cupula] == EstadoEscudo.Encerrado
            && yo.Armado && HayLineaLibre(sim, yo.Pos, centroCupula);

        Vector2 rumbo;
        if (hayCupulaCercana && sim.Escudos[cupula] == EstadoEscudo.Libre)
            rumbo = centroCupula;
        else if (!yo.Armado)
        {
            rumbo = CuchilloMasCercano(sim, yo.Pos) ?? rival.Pos;
            // Desarmado entre varios: si dos o más enemigos armados lo rodean, se aleja de ellos.
            if (sim.Jugadores.Length > 2)
            {
                Vector2 suma = Vector2.Zero;
                int cuantos = 0;
                for (int i = 0; i < sim.Jugadores.Length; i++)
                {
                    if (i == _indice || sim.Jugadores[i].Fuera || !sim.Jugadores[i].Armado) continue;
                    if (sim.PorEquipos && sim.Jugadores[i].Equipo == yo.Equipo) continue;
                    if (Vector2.DistanceSquared(sim.Jugadores[i].Pos, yo.Pos) > 280f * 280f) continue;
                    suma += sim.Jugadores[i].Pos;
                    cuantos++;
                }
                if (cuantos >= 2)
                    rumbo = yo.Pos + Angulos.Normalizar(yo.Pos - suma / cuantos) * 320f;
            }
        }
        else
        {
            float d = Vector2.Distance(yo.Pos, rival.Pos);
            Vector2 hacia = Angulos.Normalizar(rival.Pos - yo.Pos);
            // Cerca: retrocede. Lejos: se acerca. Entre medio: se mueve de costado.
            float cerca = p.Cerca + (hayCupulas ? 70f : 0f);
            float lejos = p.Lejos + (hayCupulas ? 100f : 0f);
            if (d < cerca) rumbo = yo.Pos - hacia * 100f;
            else if (d > lejos) rumbo = yo.Pos + hacia * 100f;
            else rumbo = yo.Pos + new Vector2(-hacia.Y, hacia.X) * 100f;
        }
        #endregion

        Vector2 paso = Rumbo(rumbo, yo, dt);
        entrada.EjeX = paso.X;
        entrada.EjeY = paso.Y;

        // Breaking a dome takes priority over attacking the rival and skips the aim error. The 595
        // matches the range used for normal throws.
        if (atacarCupula && _demoraTiro <= 0f && distCupula < 595f)
        {
            entrada.Mira = Angulos.DeVector(centroCupula - yo.Pos);
            entrada.Lanzar = true;
            _demoraTiro = Demora(in p);
            Defender(sim, ref yo, ref entrada, in p, hayCupulas);
            return entrada;
        }

        // Sin cuchillo pero con Devolver: lanza igual.
        if (!yo.Armado && yo.Tiene(Poder.Devolver) && _demoraTiro <= 0f)
        {
            entrada.Lanzar = true;
            _demoraTiro = Demora(in p);
            Defender(sim, ref yo, ref entrada, in p, hayCupulas);
            return entrada;
        }

        // The range and line-of-sight checks use the predicted point, not the rival's current
        // position. No throw is made at an invulnerable target.
        if (yo.Armado && _demoraTiro <= 0f && !sim.EsInvulnerable(objetivo)
            && Vector2.Distance(yo.Pos, blanco) < 595f
            && HayLineaLibre(sim, yo.Pos, blanco))
        {
            entrada.Lanzar = true;
            // Aim error is added only after the throw is decided, and only profiles with a nonzero
            // ErrorMira (Facil: ±10°) miss.
            if (p.ErrorMira > 0f) entrada.Mira += Sortear(-p.ErrorMira, p.ErrorMira);
            _demoraTiro = Demora(in p);
        }

        Defender(sim, ref yo, ref entrada, in p, hayCupulas);
        return entrada;
    }

    private EntradaJugador PensarFutbol(Simulacion sim, ref DatosJugador yo, in Perfil p, float dt)
    {
        _demoraTiro = MathF.Max(0f, _demoraTiro - dt);

        const float ancho = Ajustes.AnchoArena, alto = Ajustes.AltoArena;
        // At 50 units per cell, the goals sit at x = 1525 and x = 75 on a 1600×900 field, with
        // team 0 attacking toward the right.
        Vector2 arcoEnemigo = new((yo.Equipo == 0 ? 30.5f : 1.5f) * Ajustes.Azulejo, alto / 2f);
        Vector2 arcoPropio = new((yo.Equipo == 0 ? 1.5f : 30.5f) * Ajustes.Azulejo, alto / 2f);

        Vector2 pelota = sim.Pelota.Pos;
        float dPelota = Vector2.Distance(yo.Pos, pelota);
        float vuelo = dPelota / Ajustes.VelocidadCuchillo;
        Vector2 blanco = pelota + sim.Pelota.Vel * vuelo * p.Prediccion;

        Vector2 haciaArco = Angulos.Normalizar(arcoEnemigo - pelota);
        // If the ball sits exactly on the goal point, the direction falls back to straight toward
        // the enemy side, so perp is never zero.
        if (haciaArco == Vector2.Zero) haciaArco = new Vector2(yo.Equipo == 0 ? 1 : -1, 0);
        Vector2 perp = new(-haciaArco.Y, haciaArco.X);
        bool pelotaEnMiMitad = (pelota.X < ancho / 2f) == (yo.Equipo == 0);

        int atacante = MasCercanoDelEquipo(sim, yo.Equipo, pelota, salvo: -1);
        // Excluding the attacker stops one player from taking both roles.
        int defensor = MasCercanoDelEquipo(sim, yo.Equipo, arcoPropio, salvo: atacante);

        bool atacoYo = atacante == _indice;
        bool defiendoYo = !atacoYo && defensor == _indice
                       && (pelotaEnMiMitad || Vector2.Distance(pelota, arcoPropio) < ancho * 0.45f);

        Vector2 destino;
        if (atacoYo)
        {
            // A dot product above 0.55 (within about 57°) means the ball already lies between the
            // bot and the enemy goal, so it chases it directly. Otherwise it circles to 120 units
            // behind the ball.
            destino = Vector2.Dot(Angulos.Normalizar(blanco - yo.Pos), haciaArco) > 0.55f
                ? blanco
                : pelota - haciaArco * 120f;
            if (!yo.Armado)
                destino = CuchilloMasCercano(sim, yo.Pos) ?? destino;
        }
        else if (defiendoYo)
            destino = arcoPropio + Angulos.Normalizar(pelota - arcoPropio) * 150f;
        else
        {
            // Supporting players alternate flanks by their order among teammates, 190 units to
            // either side.
            float ladoBanda = (OrdenEnMiEquipo(sim, yo.Equipo) & 1) == 0 ? 1f : -1f;
            destino = pelota - haciaArco * 160f + perp * ladoBanda * 190f;
            if (!yo.Armado)
                destino = CuchilloMasCercano(sim, yo.Pos) ?? destino;
        }

        // The clamps keep targets at least 100 units from the side lines and 150 from the top and
        // bottom.
        destino.X = Math.Clamp(destino.X, 100f, ancho - 100f);
        destino.Y = Math.Clamp(destino.Y, 150f, alto - 150f);

        Vector2 paso = Rumbo(destino, yo, dt);
        var entrada = new EntradaJugador
        {
            EjeX = paso.X,
            EjeY = paso.Y,
            Mira = Angulos.DeVector(blanco - yo.Pos)
        };

        if (yo.Armado && _demoraTiro <= 0f && dPelota > 50f && dPelota < 560f
            && HayLineaLibre(sim, yo.Pos, blanco))
        {
            Vector2 haciaPelota = Angulos.Normalizar(blanco - yo.Pos);
            bool tapando = Vector2.Dot(haciaPelota, haciaArco) > 0.55f;
            bool despejando = defiendoYo && Vector2.Dot(haciaPelota, Angulos.Normalizar(pelota - arcoPropio)) > 0.2f;

            if (tapando || despejando)
            {
                if (p.ErrorMira > 0f) entrada.Mira += Sortear(-p.ErrorMira, p.ErrorMira);
                entrada.Lanzar = true;
                // Ball throws reload at 60% of the normal wait, so play stays quicker than in
                // duels.
                _demoraTiro = Demora(in p) * 0.6f;
                return entrada;
            }
        }

        float metido = Vector2.Dot(Angulos.Normalizar(pelota - yo.Pos), haciaArco);
        bool peligro = metido > 0.6f;
        // The dodge points toward the enemy goal, carrying the bot along with the ball it is about
        // to meet.
        if (peligro && dPelota < 150f && yo.Armado && yo.EsquiveEnfriamiento <= 0f && yo.EsquiveRestante <= 0f)
        {
            entrada.EjeX = haciaArco.X;
            entrada.EjeY = haciaArco.Y;
            entrada.Esquivar = true;
            return entrada;
        }

        if (peligro && yo.Armado && p.Parry && yo.BloqueoEnfriamiento <= 0f && dPelota < 55f)
        {
            entrada.Mira = Angulos.DeVector(haciaArco);
            entrada.Bloquear = true;
            return entrada;
        }

        int poseedorEnemigo = sim.Pelota.Duenio;
        // The carrier index is range-checked because Duenio can be negative when nobody holds the
        // ball.
        bool oportunidad = yo.Armado && _demoraTiro <= 0f && pelotaEnMiMitad
            && poseedorEnemigo >= 0 && poseedorEnemigo < sim.Jugadores.Length
            && sim.Jugadores[poseedorEnemigo].Equipo != yo.Equipo && !sim.Jugadores[poseedorEnemigo].Fuera
            && !sim.EsInvulnerable(poseedorEnemigo)
            && Vector2.Distance(yo.Pos, sim.Jugadores[poseedorEnemigo].Pos) < 490f
            && HayLineaLibre(sim, yo.Pos, sim.Jugadores[poseedorEnemigo].Pos);
        if (oportunidad)
        {
            entrada.Mira = Angulos.DeVector(sim.Jugadores[poseedorEnemigo].Pos - yo.Pos);
            entrada.Lanzar = true;
            _demoraTiro = Demora(in p);
            return entrada;
        }

        Defender(sim, ref yo, ref entrada, in p, cauto: false);
        return entrada;
    }

    private int OrdenEnMiEquipo(Simulacion sim, int equipo)
    {
        int orden = 0;
        for (int i = 0; i < _indice; i++)
            if (sim.Jugadores[i].Equipo == equipo) orden++;
        return orden;
    }

    private int MasCercanoDelEquipo(Simulacion sim, int equipo, Vector2 a, int salvo = -1)
    {
        int mejor = -1;
        float dist = float.MaxValue;
        for (int i = 0; i < sim.Jugadores.Length; i++)
        {
            if (i == salvo || sim.Jugadores[i].Fuera || sim.Jugadores[i].Equipo != equipo) continue;
            float d = Vector2.DistanceSquared(sim.Jugadores[i].Pos, a);
            if (d < dist) { dist = d; mejor = i; }
        }
        return mejor;
    }

    /// <summary>Hacia el destino con un pequeño rodeo aleatorio; si lleva un rato casi sin
    /// moverse, se desvía de costado un momento para destrabarse.</summary>
    private Vector2 Rumbo(Vector2 destino, in DatosJugador yo, float dt)
    {
        _proximoRodeo -= dt;
        if (_proximoRodeo <= 0f)
        {
            // A new wander offset is chosen every 1.2 to 2.2 s, with a length of 0.25.
            _proximoRodeo = 1.2f + (float)_azar.NextDouble();
            _rodeo = Angulos.ADireccion((float)_azar.NextDouble() * MathF.Tau) * 0.25f;
        }

        _revisarAtasco -= dt;
        _destrabando = MathF.Max(0f, _destrabando - dt);
        if (_revisarAtasco <= 0f)
        {
            // Every 1.5 s the bot checks whether it has moved less than 40 units. If so it
            // sidesteps for 1.4 s, switching sides each time, so repeated stalls try both ways.
            if (Vector2.Distance(yo.Pos, _yoAntes) < 40f) { _destrabando = 1.4f; _lado = -_lado; }
            _yoAntes = yo.Pos;
            _revisarAtasco = 1.5f;
        }

        float dist = Vector2.Distance(destino, yo.Pos);
        Vector2 v = Angulos.Normalizar(destino - yo.Pos)
                  + _rodeo * Math.Clamp(dist / 140f, 0f, 1f);
        if (_destrabando > 0f)
        {
            Vector2 costado = new(-v.Y, v.X);
            // During unsticking the sideways push (1.2) outweighs the forward pull (0.4).
            v = Angulos.Normalizar(v) * 0.4f + costado * 1.2f * _lado;
        }
        return v;
    }

    private EntradaJugador Vagar(Simulacion sim, ref DatosJugador yo, float dt)
    {
        _paseoHasta -= dt;
        if (_paseoHasta <= 0f || Vector2.Distance(yo.Pos, _paseo) < 40f)
        {
            float ancho = Ajustes.AnchoArena, alto = Ajustes.AltoArena;
            // Wander points stay within the central 70% of a 1600×900 area.
            _paseo = new Vector2(Sortear(ancho * 0.15f, ancho * 0.85f), Sortear(alto * 0.15f, alto * 0.85f));
            _paseoHasta = Sortear(1.5f, 3.5f);
        }

        Vector2 v = Rumbo(_paseo, yo, dt);
        return new EntradaJugador { EjeX = v.X, EjeY = v.Y,
                           Mira = v.LengthSquared() > 0.01f ? Angulos.DeVector(v) : yo.Mira };
    }

    private EntradaJugador Sparrear(Simulacion sim, ref DatosJugador yo, float dt)
    {
        _sparringHasta -= dt;
        ref var rival = ref sim.Jugadores[0];
        // Sparring always dodges threats within 300 units once the dodge is ready, because its
        // probability is 1.
        bool esquivar = yo.EsquiveEnfriamiento <= 0f && DebeEsquivar(sim, yo.Pos, 300, 1f);

        if (!yo.Armado)
        {
            if (CuchilloMasCercano(sim, yo.Pos) is { } c) return HaciaAlla(c, ref yo, dt, esquivar);
            if (!rival.Fuera && rival.Armado)
            {
                var e = HaciaAlla(rival.Pos, ref yo, dt, esquivar);
                if (yo.EsquiveEnfriamiento <= 0f && Vector2.Distance(rival.Pos, yo.Pos) < 175f)
                    e.Esquivar = true;
                return e;
            }
            var vagar = Vagar(sim, ref yo, dt);
            vagar.Esquivar = esquivar;
            return vagar;
        }

        var entrada = Vagar(sim, ref yo, dt);
        entrada.Esquivar = esquivar;
        if (rival.Fuera) return entrada;

        Vector2 a = rival.Pos - yo.Pos;
        // Under 150 units it only moves and never aims or throws.
        if (a.LengthSquared() < 150f * 150f) return entrada; // demasiado cerca: no tira

        entrada.Mira = Angulos.DeVector(a);
        // The timer keeps counting down while the bot is unarmed, so the first throw after picking
        // up a knife can come at once.
        if (_sparringHasta > 0f) return entrada;

        _sparringHasta = Sortear(2f, 3.2f);
        entrada.Lanzar = true;
        return entrada;
    }

    private EntradaJugador Disparar(Simulacion sim, ref DatosJugador yo, float dt)
    {
        Vector2 a = sim.Jugadores[0].Pos - yo.Pos;
        float angulo = a.LengthSquared() > 1f ? MathF.Atan2(a.Y, a.X) : yo.Mira;

        _cadencia += dt;
        // The timer keeps accumulating while unarmed, so a turret that gets its knife back after
        // more than 2 s fires immediately.
        if (!yo.Armado || _cadencia < 2f) return new EntradaJugador { Mira = angulo };
        _cadencia = 0f;
        return new EntradaJugador { Mira = angulo, Lanzar = true };
    }

    /// <summary>Estatua: con el cuchillo en la mano espera un momento y lo lanza, alternando
    /// hacia arriba y hacia abajo; sin cuchillo se queda quieta.</summary>
    private EntradaJugador Clavar(ref DatosJugador yo, float dt)
    {
        if (!yo.Armado)
        {
            // The wait restarts at each pickup, so every throw comes 0.9 s after the knife is in
            // hand.
            _cadencia = 0f;
            return new EntradaJugador { Mira = yo.Mira };
        }

        _cadencia += dt;
        if (_cadencia < 0.9f) return new EntradaJugador { Mira = yo.Mira };

        _cadencia = 0f;
        _arriba = !_arriba;
        return new EntradaJugador { Mira = _arriba ? -MathF.PI / 2f : MathF.PI / 2f, Lanzar = true };
    }

    /// <summary>Sin cuchillo va a por el que está en el suelo. Con él, se aparta si el
    /// jugador está encima; si no, lanza contra una pared a tiro, o pasea si no la hay.</summary>
    private EntradaJugador ContraElMuro(Simulacion sim, ref DatosJugador yo, float dt)
    {
        ref var rival = ref sim.Jugadores[0];

        if (!yo.Armado)
        {
            if (CuchilloEnElSuelo(sim, yo.Pos) is { } c) return HaciaAlla(c, ref yo, dt, false);
            return new EntradaJugador { Mira = yo.Mira };
        }

        // Si el jugador está encima, se aparta.
        Vector2 desdeRival = yo.Pos - rival.Pos;
        if (!rival.Fuera && desdeRival.LengthSquared() < 250f * 250f)
            return HaciaAlla(yo.Pos + Angulos.Normalizar(desdeRival) * 200f, ref yo, dt, false);

        if (MuroATiro(sim, yo.Pos, rival.Pos) is not { } angulo)
            return Vagar(sim, ref yo, dt);
        return new EntradaJugador { Mira = angulo, Lanzar = true };
    }

    private static Vector2? CuchilloEnElSuelo(Simulacion sim, Vector2 desde)
    {
        Vector2? mejor = null;
        float dist = float.MaxValue;
        for (int i = 0; i < sim.Cuchillos.Length; i++)
        {
            ref var c = ref sim.Cuchillos[i];
            if (c.Estado != EstadoCuchillo.EnSuelo) continue;
            float d = Vector2.DistanceSquared(c.Pos, desde);
            if (d >= dist) continue;
            dist = d;
            mejor = c.Pos;
        }
        return mejor;
    }

    /// <summary>Dirección de lanzamiento que dé contra una pared dentro del alcance y no
    /// vaya hacia el jugador. Prueba dieciséis giros a partir de un ángulo base que se
    /// sortea una sola vez.</summary>
    private float? MuroATiro(Simulacion sim, Vector2 desde, Vector2 jugador)
    {
        // The base angle is rolled only once and then kept for the bot's lifetime, so the chosen
        // wall stays stable between calls.
        if (_vueltaMuro < 0f)
            _vueltaMuro = (float)_azar.NextDouble() * MathF.Tau;
        const float alcance = 560f;
        Vector2 haciaRival = Angulos.Normalizar(jugador - desde);

        for (int i = 0; i < 16; i++)
        {
            // Sixteen steps of 22.5° cover the full circle exactly once.
            float ang = _vueltaMuro + i * (MathF.PI / 8f);
            Vector2 dir = Angulos.ADireccion(ang);
            // Directions with no wall within 560 units are skipped, as are those within about 57°
            // of the player.
            if (HayLineaLibre(sim, desde, desde + dir * alcance)
                || Vector2.Dot(dir, haciaRival) > 0.55f) continue;
            return ang;
        }
        return null;
    }

    private EntradaJugador HaciaAlla(Vector2 destino, ref DatosJugador yo, float dt, bool esquivar)
    {
        Vector2 v = Rumbo(destino, yo, dt);
        return new EntradaJugador { EjeX = v.X, EjeY = v.Y,
                           Mira = v.LengthSquared() > 0.01f ? Angulos.DeVector(v) : yo.Mira,
                           Esquivar = esquivar };
    }

    /// <summary>Parry si puede; si no, esquiva. El cauto esquiva desde un poco más lejos.</summary>
    private void Defender(Simulacion sim, ref DatosJugador yo, ref EntradaJugador entrada, in Perfil perfil, bool cauto)
    {
        // A block is chosen only while the dodge is cooling down, unless the profile is
        // Contraataca (Insano), which blocks even when a dodge is available.
        if (perfil.Parry && yo.Armado && yo.BloqueoEnfriamiento <= 0f
            && (yo.EsquiveEnfriamiento > 0f || perfil.Contraataca)
            && DebeBloquear(sim, yo.Pos, entrada.Mira))
        {
            entrada.Bloquear = true;
        }
        else if (DebeEsquivar(sim, yo.Pos, perfil.RadioEsquiva + (cauto ? 80f : 0f), perfil.ProbEsquiva))
            entrada.Esquivar = true;
    }

    /// <summary>Si ningún compañero en juego está más cerca del arco que este jugador.</summary>
    private bool SoyElDefensor(Simulacion sim, Vector2 arco)
    {
        float yoD2 = Vector2.DistanceSquared(sim.Jugadores[_indice].Pos, arco);
        for (int i = 0; i < sim.Jugadores.Length; i++)
        {
            if (i == _indice || sim.Jugadores[i].Fuera || sim.Jugadores[i].Equipo != sim.Jugadores[_indice].Equipo) continue;
            if (Vector2.DistanceSquared(sim.Jugadores[i].Pos, arco) < yoD2) return false;
        }
        return true;
    }

    private static Vector2? CuchilloMasCercano(Simulacion sim, Vector2 desde)
    {
        Vector2? mejor = null;
        float dist = float.MaxValue;
        for (int i = 0; i < sim.Cuchillos.Length; i++)
        {
            ref var c = ref sim.Cuchillos[i];
            // This uses EnElPiso, while CuchilloEnElSuelo checks Estado == EnSuelo. The two tests
            // are separate properties.
            if (!c.EnElPiso) continue;
            float d = Vector2.DistanceSquared(c.Pos, desde);
            if (d >= dist) continue;
            dist = d;
            mejor = c.Pos;
        }
        return mejor;
    }
    private bool DebeBloquear(Simulacion sim, Vector2 yo, float mira)
    {
        var cara = Angulos.ADireccion(mira);
        for (int i = 0; i < sim.Cuchillos.Length; i++)
        {
            ref var c = ref sim.Cuchillos[i];
            if (c.Estado != EstadoCuchillo.Volando || c.Lanzador == _indice) continue;

            Vector2 haciaYo = yo - c.Pos;
            // RadioParry (130) is smaller than every dodge radius, so blocking is only tried once
            // a knife is close.
            if (haciaYo.Length() > RadioParry) continue;
            if (Vector2.Dot(Angulos.Normalizar(c.Vel), Angulos.Normalizar(haciaYo)) <= 0.9f) continue;
            // MathF.Cos(PI/2) is about zero, so this accepts any knife arriving into the half the
            // bot is facing. A parry only helps when the bot faces the incoming knife.
            if (Vector2.Dot(Angulos.Normalizar(-haciaYo), cara) >= MathF.Cos(MathF.PI / 2f)) return true;
        }
        return false;
    }

    private bool DebeEsquivar(Simulacion sim, Vector2 yo, float radio, float probabilidad)
    {
        // The memory arrays are indexed like sim.Cuchillos, so they are rebuilt whenever the knife
        // count changes. Rebuilding also forgets every decision already rolled.
        if (_amenazaDecidida.Length != sim.Cuchillos.Length)
        {
            _amenazaDecidida = new bool[sim.Cuchillos.Length];
            _amenazaEsquivo = new bool[sim.Cuchillos.Length];
        }

        bool esquivar = false;
        for (int i = 0; i < sim.Cuchillos.Length; i++)
        {
            ref var c = ref sim.Cuchillos[i];
            // The flag is cleared as soon as a knife stops flying or belongs to this bot, so the
            // next throw of the same slot gets a fresh roll.
            if (c.Estado != EstadoCuchillo.Volando || c.Lanzador == _indice)
            {
                _amenazaDecidida[i] = false;
                continue;
            }

            Vector2 haciaYo = yo - c.Pos;
            // Unlike the lines above it, a knife outside the radius keeps its flag, so leaving and
            // re-entering the radius does not roll again.
            if (haciaYo.Length() > radio) continue;
            // A dot product above 0.9 means the knife is heading within about 26 degrees of
            // straight at the bot.
            if (Vector2.Dot(Angulos.Normalizar(c.Vel), Angulos.Normalizar(haciaYo)) <= 0.9f) continue;

            // La primera vez que esta amenaza entra en el radio se tira el dado. Despues se
            // recuerda el resultado para este mismo cuchillo.
            if (!_amenazaDecidida[i])
            {
                _amenazaDecidida[i] = true;
                // With a probability of 1 or more the dice is skipped, so every profile except
                // Facil dodges each threat it sees. Facil rolls once per knife at 0.45 and keeps
                // that answer.
                _amenazaEsquivo[i] = probabilidad >= 1f || _azar.NextDouble() < probabilidad;
            }
            if (_amenazaEsquivo[i]) esquivar = true;
        }
        return esquivar;
    }

    private static bool HayLineaLibre(Simulacion sim, Vector2 a, Vector2 b)
    {
        foreach (var muro in sim.Mapa.Paredes)
            if (Colisiones.SegmentoContraRect(a, b, muro, out _) >= 0f) return false;
        return true;
    }
}
