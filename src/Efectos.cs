using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Partículas y sacudidas. Se alimentan solas contando los eventos que devuelve el Juego: los
/// destellos, las chispas y la pantalla que se mueve salen de ahí.
/// Simulado en pasos fijos, como todo lo demás del juego: el ritmo no depende del adorno.
/// </summary>
public sealed class Efectos
{
    private readonly List<Particula> _particulas = [];
    private readonly Random _azar = new();
    private readonly List<Anuncio> _anuncios = [];
    // Qué poder luce cada jugador y cuánto le queda del toque.
    private readonly float[] _tomoPoder = new float[8];
    private readonly Color[] _tonoPoder = new Color[8];
    // Las manchas se estampan UNA vez en el lienzo y quedan; acá se guardan para pintar el
    // brillo de las que siguen frescas.
    private readonly List<Mancha> _manchas = [];
    private readonly List<Escombro> _escombros = [];
    private readonly List<Anim> _anims = [];
    private readonly Color[] _tono = [Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White];
    private readonly float[] _relojEstela = new float[8 * 2];
    private readonly float[] _relojPolvo = new float[8];
    private readonly float[] _relojViento = new float[8];
    private readonly float[] _herido = new float[8];
    private float _sacudida;
    private float _destello;
    private Vector2 _destelloPos;
    private float _golReloj;
    private int _golEquipo;
    private string _golFrase = "";
    private static readonly string[] FrasesGol =
    [
        "GOLAZO DE MITAD DE CANCHA!",
        "LA CLAVO EN EL ANGULO!",
        "Y LA GENTE SE VUELVE LOCA!",
        "IMPARABLE!",
        "DE ZURDA Y AL PALO!",
        "EL ARQUERO NI LA VIO!",
        "PARA ENMARCAR ESE GOL!",
        "PONELE EL NOMBRE A LA JUGADA!",
        "SE VISTIO DE GOLEADOR!",
        "OTRA MAS Y NOS VAMOS!",
        "BORRO AL ARQUERO!",
        "ESE PIBE ES DE OTRO PLANETA!"
    ];
    private readonly List<Papel> _confeti = [];
    private float _anillo;
    private Vector2 _anilloPos;
    private Color _anilloTono = Color.White;
    private float _anilloAlcance = 240;
    private Color _tonoEq0 = Paleta.Personaje(4).Tono;
    private Color _tonoEq1 = Paleta.Personaje(0).Tono;
    private Color _tonoPelota = Color.White;
    private float _relojEstelaPelota;
    private float _reloj;
    /// <summary>
    /// En las repeticiones el reloj corre con el video: así nada se muerde solo entre lo visto y
    /// lo pintado.
    /// </summary>
    public float RelojDeRepeticion = -1;
    public float Ritmo = 1f;

    // Con esto las caídas quedan quietas en el aire (no avanzan ni tocan el piso).
    public bool CaidasQuietas;
    private const float DuraCaida = 0.75f;
    private const float AltoCaida = 520f;
    private readonly List<Cayendo> _cayendo = [];

    /// <summary>Cuánto le queda del toque blanco de poder y de qué tono.</summary>
    public float TomoPoder(int quien) => quien >= 0 && quien < _tomoPoder.Length ? _tomoPoder[quien] : 0;
    public Color TonoPoder(int quien) => quien >= 0 && quien < _tonoPoder.Length ? _tonoPoder[quien] : Color.White;

    /// <summary>
    /// Anima una explosión, impacto, polvo... en un punto. La orientación y el tamaño muestran
    /// cuánta fuerza agregó el golpe.
    /// </summary>
    public void Animar(int cual, Vector2 pos, float escala = 1, float giro = 0)
    {
        if (Pinceles.CuadrosVfx(cual) == 0) return;
        var espejo = cual >= VfxPolvo && Aleatorio(0, 1) < 0.5f;
        _anims.Add(new Anim(pos, cual, 0, espejo, escala, giro));
    }

    /// <summary>Agrega una polvareda dibujada.</summary>
    public void AnimarPolvo(Vector2 pos, float escala = 1) =>
        Animar(VfxPolvo + (int)Aleatorio(0, 3.99f), pos, escala);

    /// <summary>Agrega el chispazo o impacto de un golpe, girado hacia donde pegó.</summary>
    public void AnimarGolpe(int cual, Vector2 pos, float giro, float escala = 1) =>
        Animar(cual, pos, escala, giro);

    /// <summary>El tono con el que el jugador deja su huella.</summary>
    public void TonoDe(int quien, Color color)
    {
        if (quien >= 0 && quien < _tono.Length)
            _tono[quien] = color;
    }

    /// <summary>Cuánto le queda del corte al personaje.</summary>
    public float Herido(int quien) => _herido[quien];

    /// <summary>Los tonos de los dos equipos, para los goles.</summary>
    public void TonosEquipo(Color eq0, Color eq1)
    {
        _tonoEq0 = eq0;
        _tonoEq1 = eq1;
    }

    /// <summary>Borra lo pasajero de la ronda; las manchas y los escombros quedan.</summary>
    public void LimpiarRonda()
    {
        _particulas.Clear();
        _sacudida = 0;
        _destello = 0;
        _anillo = 0;
        _golReloj = 0;
        _confeti.Clear();
        _herido[0] = _herido[1] = 0;
        _anuncios.Clear();
        Array.Clear(_tomoPoder);
        _cayendo.Clear();
    }

    /// <summary>Borra todo, también las manchas, y pide limpiar el lienzo.</summary>
    public void Limpiar()
    {
        LimpiarRonda();
        _manchas.Clear();
        _escombros.Clear();
        _anims.Clear();
        _porEstampar.Clear();
        _borrarLienzo = _lienzoListo;
    }

    public float Reloj => _reloj;

    private void Gotear(Vector2 centro, Color color, int cuantas)
    {
        // En lo alto se barren las más viejas.
        if (_particulas.Count + cuantas > Techo)
            _particulas.RemoveRange(0, Math.Min(_particulas.Count, cuantas));
        for (var i = 0; i < cuantas; i++)
        {
            var angulo = Aleatorio(0, MathF.PI * 2);
            // Droplet life tops out at AlfaMancha (0.6 s). That constant is reused here as a time,
            // not as an opacity.
            var vida = Aleatorio(0.28f, AlfaMancha);
            _particulas.Add(new Particula
            {
                Pos = centro,
                Vel = Angulos.ADireccion(angulo) * Aleatorio(90, 320),
                Vida = vida, VidaTotal = vida,
                Radio = Aleatorio(2.6f, 5.2f),
                Color = color,
                Peso = 260,
                Manchadora = true
            });
        }
    }

    private void AvanzarCaidas(float dt)
    {
        // The loop walks backwards so RemoveAt does not skip the element that slides into the
        // freed slot.
        for (var i = _cayendo.Count - 1; i >= 0; i--)
        {
            var c = _cayendo[i];
            // Caidas are structs, so the changed copy has to be written back into the list, or the
            // countdown would never move.
            c.Reloj -= dt;
            if (c.Reloj > 0)
            {
                _cayendo[i] = c;
                continue;
            }
            // A landing player raises dust at scale DuraAnuncio (1.4); a knife uses 0.9.
            AnimarPolvo(c.Donde, c.EsJugador ? DuraAnuncio : 0.9f);
            Sacudir(c.EsJugador ? 3.2f : 1.6f);
            Sonidos.Reproducir(c.EsJugador ? "caer" : "clavar");
            _cayendo.RemoveAt(i);
        }
    }

    private void DibujarCaidas(float tiempo)
    {
        foreach (var c in _cayendo)
        {
            // u runs from 0 when the fall starts to 1 at landing; the clamp keeps a Reloj that
            // went negative from pushing the sprite below the floor.
            var u = 1 - Math.Clamp(c.Reloj / DuraCaida, 0f, 1f);  // 0 arriba → 1 en el piso
            // Quadratic in (1 - u), so the drop speeds up toward the floor. Halfway through (u =
            // 0.5) the height is 520 * 0.25 = 130, not 260.
            var alto = AltoCaida * (1 - u) * (1 - u);             // cae acelerado
            // The shadow grows as the body gets closer to the floor: a player's shadow goes from
            // 5.6 at the top to 16 on landing.
            var radioSombra = (c.EsJugador ? 16f : 9f) * (0.35f + 0.65f * u);
            Raylib.DrawEllipse((int)c.Donde.X, (int)(c.Donde.Y + 4), radioSombra, radioSombra * 0.45f,
                Paleta.ConAlfa(Color.Black, 0.15f + 0.35f * u));
            var donde = c.Donde with { Y = c.Donde.Y - alto };
            if (c.EsJugador)
                Pinceles.Jugador(donde, MathF.PI / 2, c.Tono, c.Sombrero, false, false, false, tiempo, 0, false, false);
            else
                Pinceles.Cuchillo(donde, tiempo * 9, c.Skin, false, 1f, 1f, true);
        }
    }

    /// <summary>El corrimiento de la cámara por la sacudida de este cuadro.</summary>
    public Vector2 Sacudida => _sacudida <= 0
        ? Vector2.Zero
        : new Vector2(Aleatorio(-_sacudida, _sacudida), Aleatorio(-_sacudida, _sacudida));

    /// <summary>Las manchas que ya se desvanecieron se sueltan, así la lista no crece
    /// para siempre.</summary>
    private void SoltarLasApagadas()
    {
        // Nunca en repetición ni sin ventana.
        if (RelojDeRepeticion >= 0 || !Raylib.IsWindowReady()) return;
        // Primero una mirada corta: solo se repasa la lista completa cuando de verdad alguna
        // se desvaneció.
        var seSuelta = false;
        // Manchas are added in order of birth, so the first expired one is usually near the front.
        // This quick pass stops at the first hit and saves a full removal sweep on frames when
        // nothing has expired.
        for (var i = 0; i < _manchas.Count && !seSuelta; i++)
            if (_reloj - _manchas[i].Nace >= SegundosFrescos)
                seSuelta = true;
        if (!seSuelta) return;
        // Manchas are only dropped from the glow list; their paint is already on the canvas, so
        // removing them changes nothing visible but the glow, which has already faded out by
        // SegundosFrescos.
        for (var i = _manchas.Count - 1; i >= 0; i--)
            if (_reloj - _manchas[i].Nace >= SegundosFrescos)
                _manchas.RemoveAt(i);
    }

    // --- Lienzo de las manchas -----------------------------------------------------

    /// <summary>
    /// Estampa en el lienzo las manchas nuevas y, si se pidió, lo deja en blanco. Va al
    /// principio del dibujado. No anda sin ventana.
    /// </summary>
    public static void EstamparPendientes()
    {
        if (!Raylib.IsWindowReady()) return;
        // Clearing comes before stamping, so a Limpiar followed by new manchas in the same frame
        // keeps the new ones on a blank canvas.
        if (_borrarLienzo)
        {
            _borrarLienzo = false;
            // If the canvas was never created, there is nothing to clear. Limpiar only sets the
            // flag when the canvas exists.
            if (_lienzoListo)
            {
                Raylib.BeginTextureMode(_lienzo);
                Raylib.ClearBackground(new Color(0, 0, 0, 0));
                Raylib.EndTextureMode();
            }
        }
        if (_porEstampar.Count == 0) return;
        // The render texture is created the first time there is something to stamp, which needs a
        // window and a GL context. It is made at EscalaLienzo times the arena size (3200 x 1800)
        // so that circles come out smoother once scaled down.
        if (!_lienzoListo)
        {
            _lienzo = Raylib.LoadRenderTexture(AnchoArena * EscalaLienzo, AltoArena * EscalaLienzo);
            _lienzoListo = true;
            Raylib.SetTextureFilter(_lienzo.Texture, TextureFilter.Bilinear);
            // A new render texture is cleared to full transparency, so that only the stains show
            // through when the canvas is drawn over the floor.
            Raylib.BeginTextureMode(_lienzo);
            Raylib.ClearBackground(new Color(0, 0, 0, 0));
            Raylib.EndTextureMode();
        }
        Raylib.BeginTextureMode(_lienzo);
        foreach (var m in _porEstampar)
            Raylib.DrawCircleV(m.Pos * EscalaLienzo, m.Radio * EscalaLienzo, Paleta.ConAlfa(m.Color, 1f));
        Raylib.EndTextureMode();
        // Emptied only after being stamped, because DibujarSuciedad draws these same pending
        // stains on top until then.
        _porEstampar.Clear();
    }

    /// <summary>
    /// Avanza los efectos un paso. Las caídas corren con el tiempo real; lo demás con el ritmo.
    /// </summary>
    public void Avanzar(float dt)
    {
        // Las caídas viven en tiempo propio: no escalan con el ritmo de la ronda.
        if (!CaidasQuietas) AvanzarCaidas(dt);
        // Everything from here on uses the scaled dt, including _reloj, which mancha ages and the
        // power icon read from.
        dt *= Ritmo;
        _reloj += dt;
        SoltarLasApagadas();
        for (var i = _anims.Count - 1; i >= 0; i--)
        {
            var a = _anims[i];
            var reloj = a.Reloj + dt;
            // The animation ends once its frame index (Reloj / 0.04 s) reaches the number of
            // frames the brush has; an 8-frame effect lasts 0.32 s.
            if ((int)(reloj / PasoVfx) >= Pinceles.CuadrosVfx(a.Cual))
                _anims.RemoveAt(i);
            else
                _anims[i] = a with { Reloj = reloj };
        }
        // At 26 units per second, a shake of 9 dies out in about 0.35 s.
        _sacudida = MathF.Max(0, _sacudida - dt * 26);
        for (var i = 0; i < _relojEstela.Length; i++)
            _relojEstela[i] = MathF.Max(0, _relojEstela[i] - dt);
        for (var i = 0; i < _relojPolvo.Length; i++)
        {
            _relojPolvo[i] = MathF.Max(0, _relojPolvo[i] - dt);
            _relojViento[i] = MathF.Max(0, _relojViento[i] - dt);
            // The hurt mark drops at 1.8 per second, so going from 1 to 0 takes about 0.56 s.
            _herido[i] = MathF.Max(0, _herido[i] - dt * 1.8f);
        }
        // A full flash of 1 goes out in a third of a second.
        _destello = MathF.Max(0, _destello - dt * 3);
        _golReloj = MathF.Max(0, _golReloj - dt);
        for (var i = 0; i < _tomoPoder.Length; i++)
            _tomoPoder[i] = MathF.Max(0, _tomoPoder[i] - dt * 1.25f);   // ~0,8 s de toque blanco
        for (var i = _anuncios.Count - 1; i >= 0; i--)
        {
            var vida = _anuncios[i].Vida - dt;
            if (vida <= 0) _anuncios.RemoveAt(i);
            else _anuncios[i] = _anuncios[i] with { Vida = vida };
        }
        if (_confeti.Count > 0)
            AvanzarConfeti(dt);
        // A full ring fades out in 1 / 1.7 ≈ 0.59 s.
        _anillo = MathF.Max(0, _anillo - dt * 1.7f);
        // Los pedazos vuelan y picotean el piso.
        for (var i = _escombros.Count - 1; i >= 0; i--)
        {
            var pedazo = _escombros[i];
            // Los cascotes se desvanecen pasada la vida; los de trasto se quedan.
            if (pedazo.DeTrasto is null)
            {
                // Only plain rubble has a lifespan; pieces from props skip this branch and stay on
                // the floor until Limpiar.
                if (pedazo.Vida - dt <= 0)
                {
                    _escombros.RemoveAt(i);
                    continue;
                }
                pedazo = pedazo with { Vida = pedazo.Vida - dt };
            }
            // A piece that is Firme has already settled square on the floor and no longer goes
            // through Volar.
            _escombros[i] = pedazo.Firme ? pedazo : Volar(pedazo, dt);
        }
        for (var i = _particulas.Count - 1; i >= 0; i--)
        {
            var p = _particulas[i];
            p.Vida -= dt;
            if (p.Vida <= 0)
            {
                // Las gotitas alcanzan el suelo y quedan como pintura.
                if (p.Manchadora)
                    Manchar(new Mancha(p.Pos, Aleatorio(3, 7), p.Color, AlfaMancha, _reloj));
                _particulas.RemoveAt(i);
                continue;
            }
            p.Pos += p.Vel * dt;
            // Drag with a floor of zero: if dt is 0.2 or more the speed is cut to zero instead of
            // turning around.
            p.Vel *= MathF.Max(0, 1 - 5 * dt);
            // Gravity is applied after the movement, so this step's change to Y speed only shows
            // in the next step.
            p.Vel.Y += p.Peso * dt;
            _particulas[i] = p;
        }
    }

    /// <summary>Golpe de pantalla.</summary>
    public void Sacudir(float fuerza) => _sacudida = MathF.Max(_sacudida, fuerza);

    // -- Caídas: un cuchillo o un jugador eliminado que cae del cielo ----------

    /// <summary>Hay alguien cayendo en el aire.</summary>
    public bool HayCaidas => _cayendo.Count > 0;

    /// <summary>Un stabion que cae de punta y se clava en el piso.</summary>
    public void CaeCuchillo(Vector2 donde, SkinCuchillo skin) =>
        _cayendo.Add(new Cayendo { Donde = donde, Reloj = DuraCaida, Skin = skin });

    /// <summary>Un jugador que cae y toca el piso.</summary>
    public void CaeJugador(Vector2 donde, Color tono, int sombrero) =>
        _cayendo.Add(new Cayendo { Donde = donde, Reloj = DuraCaida, EsJugador = true, Tono = tono, Sombrero = sombrero });

    /// <summary>
    /// Tipo de evento que se espera para empezar a contar cuadros: al llegar (y sin saltos
    /// pendientes), <see cref="PasaronCuadros"/> arranca en cero.
    /// </summary>
    public static TipoEvento? Esperando;
    public static int CuadroDelBucle;
    public static int Saltar;
    public static int PasaronCuadros = -1;
    /// <summary>Manchas nuevas que esperan ser estampadas en el lienzo.</summary>
    private static readonly List<Mancha> _porEstampar = [];
    private const float AlfaMancha = 0.6f;
    /// <summary>
    /// This stays true; the canvas path is the one in use.
    /// </summary>
    private const bool UsarLienzo = true;
    private const float SegundosFrescos = 4f;
    private const int AnchoArena = 1600, AltoArena = 900;
    private const int EscalaLienzo = 2;
    private static RenderTexture2D _lienzo;
    private static bool _lienzoListo;
    private const float DuraAnuncio = 1.4f;
    private static readonly Color[] ColoresConfeti =
    [
        new(242, 193, 78, 255),   // oro
        new(23, 190, 187, 255),   // verde
        new(241, 91, 181, 255),   // rosa
        new(58, 110, 232, 255),   // azul
        new(92, 184, 92, 255),    // verde aplausos
        new(255, 140, 66, 255),   // naranja
        Color.White,
    ];
    private static bool _borrarLienzo;
    private const float PasoVfx = 0.04f;
    private const int VfxChoque = 0, VfxChoquePared = 1, VfxPolvo = 2, VfxPolvos = 4, VfxAgilidad = 6;
    private const int TechoManchas = 3500;
    private const int TechoEscombros = 260;
    private const int Techo = 3600;

    private static Escombro Volar(Escombro e, float dt)
    {
        var pos = e.Pos + e.Vel * dt;
        var alto = e.Alto + e.VelAlto * dt;
        // Gravity of 640 units/s² works on the height above the floor, separately from movement
        // across the floor.
        var velAlto = e.VelAlto - 640 * dt;
        var giro = e.Giro + e.GiroVel * dt;
        // Ground speed and spin both lose 1.9 per second while the piece is in the air.
        var velPos = e.Vel * MathF.Max(0f, 1f - 1.9f * dt);
        var giroVel = e.GiroVel * MathF.Max(0f, 1f - 1.9f * dt);

        if (alto > 0) return e with { Pos = pos, Alto = alto, VelAlto = velAlto, Vel = velPos, Giro = giro, GiroVel = giroVel };

        // It only bounces when it lands faster than 45 units/s. On each bounce the height speed
        // keeps 42% and the ground speed and spin keep 56%, so after a few bounces it settles.
        if (-velAlto > 45)
            return e with { Pos = pos, Alto = 0, VelAlto = -velAlto * 0.42f, Vel = velPos * 0.56f, Giro = giro, GiroVel = giroVel * 0.56f };

        // Once stopped, the piece turns toward the nearest multiple of 90° at 500°/s and becomes
        // Firme on reaching it, so rubble always rests squared up.
        var esquina = MathF.Round(giro / 90) * 90;
        var paso = 500f * dt;
        var lejos = esquina - giro;
        return MathF.Abs(lejos) <= paso
            ? e with { Pos = pos, Alto = 0, Vel = Vector2.Zero, VelAlto = 0, Giro = esquina, GiroVel = 0, Firme = true }
            : e with { Pos = pos, Alto = 0, Vel = Vector2.Zero, VelAlto = 0, Giro = giro + MathF.Sign(esquina - giro) * paso, GiroVel = 0 };
    }

    /// <summary>
    /// Polvo bajo que se abre a ras del piso en un impacto.
    /// </summary>
    private void PolvoDeImpacto(Vector2 donde, float fuerza)
    {
        // A force of 1 gives 14 particles, a force of 0.45 gives 10: the cast truncates.
        var cuantas = 7 + (int)(fuerza * 7);
        if (_particulas.Count + cuantas > Techo)
            _particulas.RemoveRange(0, Math.Min(_particulas.Count, cuantas));
        for (var i = 0; i < cuantas; i++)
        {
            var angulo = Aleatorio(0, MathF.PI * 2);
            // The Y axis is flattened to 0.72 so the dust spreads in an ellipse, as if seen on a
            // tilted floor.
            var d = new Vector2(MathF.Cos(angulo), MathF.Sin(angulo) * 0.72f);
            var vida = Aleatorio(0.28f, 0.55f) * (0.7f + fuerza * 0.5f);
            _particulas.Add(new Particula
            {   // Pisados: se dibujan en el suelo.
                Pos = donde + d * Aleatorio(0, 9),
                Vel = d * Aleatorio(38, 105) * (0.6f + fuerza) + new Vector2(0, Aleatorio(2, 14)),
                Vida = vida,
                VidaTotal = vida,
                Radio = Aleatorio(2.6f, 6.2f) * (0.75f + fuerza * 0.45f),
                Color = Color.White,
                EnElPiso = true
            });
        }
    }

    /// <summary>Se barre el cascote más viejo cuando hay demasiados, así no se apilan sin
    /// acabarse nunca. Solo para los cascotes; los de trasto se quedan.</summary>
    private void BarrerCascotesViejos()
    {
        var cascotes = 0;
        for (var i = 0; i < _escombros.Count; i++)
            if (_escombros[i].DeTrasto is null) cascotes++;
        if (cascotes <= TechoEscombros) return;
        // Removes only the oldest plain rubble, one piece per call. Escombros calls this for each
        // new piece, so the count stays around TechoEscombros.
        for (var i = 0; i < _escombros.Count; i++)
            if (_escombros[i].DeTrasto is null) { _escombros.RemoveAt(i); break; }
    }

    /// <summary>Un trasto que revienta: polvo al pie y sus pedazos volando.</summary>
    public void RomperProp(Vector2 centro, FamiliaProp familia)
    {
        PolvoDeImpacto(centro, 1);
        AnimarPolvo(centro);
        Escombros(centro, familia);
        // The shake is set directly, just as Sacudir would.
        _sacudida = MathF.Max(_sacudida, 2.2f);
    }

    /// <summary>
    /// Guarda una mancha en la memoria de manchas y la deja para estampar en el lienzo. Trae su
    /// propio tope: las más viejas se pierden.
    /// </summary>
    private void Manchar(Mancha m)
    {
        // Always goes into _porEstampar, with no limit. That list is only emptied by
        // EstamparPendientes, so without a window it keeps growing.
        _porEstampar.Add(m);
        // Once TechoManchas is reached, the oldest mancha is dropped from the glow list. Its paint
        // is already on the canvas or waiting there.
        if (_manchas.Count >= TechoManchas) _manchas.RemoveAt(0);
        _manchas.Add(m);
    }

    /// <summary>
    /// Pinta el lienzo de manchas, las pendientes encima, el brillo palpitante de las frescas
    /// y los pedazos de escombro.
    /// </summary>
    public void DibujarSuciedad()
    {
        var repeticion = RelojDeRepeticion >= 0;
        // During a replay the glows are timed by the video's clock. A mancha born after that
        // moment is skipped, so none shows before it was made.
        var ahora = repeticion ? RelojDeRepeticion : _reloj;  // en la repetición manda su reloj
        // Las ya grabadas en el lienzo (un blit; nada se repinta) y las que faltan, encima.
        if (_lienzoListo)
            Raylib.DrawTexturePro(_lienzo.Texture,
                new Rectangle(0, 0, _lienzo.Texture.Width, -_lienzo.Texture.Height),
                new Rectangle(0, 0, AnchoArena, AltoArena), Vector2.Zero, 0f,
                Paleta.ConAlfa(Color.White, AlfaMancha));
        foreach (var m in _porEstampar)
            Raylib.DrawCircleV(m.Pos, m.Radio, Paleta.ConAlfa(m.Color, AlfaMancha));
        foreach (var m in _manchas)
        {
            if (repeticion && m.Nace > ahora) continue;
            var antes = ahora - m.Nace;
            // Se seca exponencialmente y se apaga del todo antes de soltarse.
            var seca = MathF.Exp(-antes / 1.2f);
            // Fully on until 2.5 s; from there it drops straight to zero at SegundosFrescos (4 s),
            // just when SoltarLasApagadas can let it go.
            var frescura = Math.Clamp((SegundosFrescos - antes) / 1.5f, 0f, 1f);
            // m.Nace * 17 puts each mancha's pulse out of phase so they do not all beat together.
            var palpita = 0.5f + 0.5f * MathF.Sin(ahora * 4.5f + m.Nace * 17f);
            var intensidad = seca * frescura * palpita;
            // Glows that are almost invisible are skipped to save three circle draws.
            if (intensidad <= 0.02f) continue;
            Raylib.DrawCircleV(m.Pos, m.Radio * 1.9f, Paleta.ConAlfa(m.Color, 0.16f * intensidad));
            Raylib.DrawCircleV(m.Pos, m.Radio * 1.3f, Paleta.ConAlfa(m.Color, 0.24f * intensidad));
            var brillo = Paleta.Mezclar(m.Color, Color.White, 0.38f * intensidad);
            Raylib.DrawCircleV(m.Pos, m.Radio, Paleta.ConAlfa(brillo, 0.55f * intensidad));
        }
        foreach (var pedazo in _escombros)
        {
            // El cascote se marchita hacia el final; los de trasto se quedan enteros.
            var e = pedazo.DeTrasto is not null
                ? pedazo.Alfa
                : pedazo.Alfa * Math.Clamp(pedazo.Vida / 6, 0f, 1f);
            // Sombra tenue al piso cuando el pedazo está en el aire: marca dónde cae.
            var donde = pedazo.Pos;
            if (pedazo.Alto > 0.6f)
            {
                donde.Y -= pedazo.Alto;
                // The shadow shrinks and fades as the piece rises, flattening out at a height of
                // 46.
                var subida = Math.Clamp(pedazo.Alto / 46, 0f, 1f);
                Raylib.DrawEllipse((int)pedazo.Pos.X, (int)pedazo.Pos.Y,
                    (3.6f - 1.4f * subida) * pedazo.Escala, (1.8f - 0.7f * subida) * pedazo.Escala,
                    Paleta.ConAlfa(Color.Black, e * 0.34f * (1f - 0.55f * subida)));
            }
            if (pedazo.DeTrasto is { } familia)
                Pinceles.PedazoDeTrasto(familia, donde, pedazo.Cual, pedazo.Giro, pedazo.Espejo, e, pedazo.Escala);
            else if (Pinceles.HayEscombros)
                Pinceles.Escombro(donde, pedazo.Cual, pedazo.Giro, pedazo.Espejo, e, pedazo.Escala);
            else
                Raylib.DrawPoly(donde, 4, 5f * pedazo.Escala, pedazo.Giro,
                    Paleta.ConAlfa(Paleta.Pared, e));   // sin piezas: un cascote de color
        }
    }

    // --- VIENTO: dos cintas de aire a los costados -------------------
    public void Viento(int cual, Vector2 centro, Vector2 atras, float prendido = 1f)
    {
        if (prendido <= 0f) return;
        // _relojViento is indexed by cual with no bounds check; cual has to be within 0 to 7.
        if (_relojViento[cual] > 0) return;
        // At full power it fires every 0.045 s. At half power it is 0.09 s, and at zero power it
        // would be 0.135 s, but the early return stops that from happening.
        _relojViento[cual] = Ajustes.VientoCada * (1f + 2f * (1f - prendido));   // más apagado, más espaciado
        // Perpendicular to atras, for pushing the ribbons out to the two sides.
        var costado = new Vector2(-atras.Y, atras.X);
        var brillo = Paleta.Mezclar(Pinceles.ColorPoder(Poder.Agilidad), Color.White, 0.45f);
        // Dos cintas de aire que corren pegadas a los costados: ancho chico y recorridas rápidas.
        for (var lado = 0; lado < 2; lado++)
        {
            var lateral = lado == 0 ? 1f : -1f;
            var vida = Aleatorio(0.22f, 0.4f);
            Meter(new Particula
            {
                Pos = centro + costado * (lateral * Aleatorio(6, 15))
                      + atras * Aleatorio(2, 14),
                Vel = atras * Aleatorio(230, 340) + costado * (lateral * Aleatorio(10, 45)),
                Vida = vida,
                VidaTotal = vida,
                Radio = Aleatorio(1.6f, 2.6f),
                Color = brillo,
                Rayada = true,
                Apagado = 1f - prendido
            });
        }
    }

    // --- POLVO: lo que levantan los pies al correr ----------------------
    public void Polvo(int cual, Vector2 pies, Vector2 atras, bool agil = false, float prendido = 1)
    {
        // Like Viento, cual must be within 0 to 7. Emission is limited to one burst of three every
        // 0.03 s per player.
        if (_relojPolvo[cual] > 0) return;
        _relojPolvo[cual] = 0.03f;
        if (agil && Aleatorio(0, 1) < 0.34f * prendido)
            Animar(VfxAgilidad, pies + atras * Aleatorio(8, 22), giro: 0);
        // Sale detrás de los pies y se reparte hacia los dos costados.
        var detrás = pies + atras * 17f;
        var costado = new Vector2(-atras.Y, atras.X);
        for (var i = 0; i < 3; i++)
        {
            var vida = Aleatorio(0.5f, 0.95f);
            Meter(new Particula
            {   // Pisados: se dibujan en el suelo.
                Pos = detrás + costado * Aleatorio(-7, 7) + atras * Aleatorio(-4, 7),
                Vel = costado * Aleatorio(-26, 26) + atras * Aleatorio(6, 26),
                Vida = vida,
                VidaTotal = vida,
                Radio = Aleatorio(3.4f, 6.4f),
                Color = Color.White,
                EnElPiso = true
            });
        }
    }

    /// <summary>
    /// Manda una partícula a la lista, barriendo las más viejas si se pasa del techo.
    /// </summary>
    private void Meter(in Particula p)
    {
        if (_particulas.Count >= Techo)
            _particulas.RemoveRange(0, Math.Min(_particulas.Count, 64));
        _particulas.Add(p);
    }

    /// <summary>Un anillo que se abre desde un punto.</summary>
    private void Anillo(Vector2 pos, Color tono, float alcance)
    {
        _anillo = 1;
        _anilloPos = pos;
        _anilloTono = tono;
        _anilloAlcance = alcance;
    }

    // --- Anuncio de poder: grande y bien notorio, sobre el jugador que lo tomó ---------
    private readonly record struct Anuncio(Poder Cual, Vector2 Pos, Color Tono, float Vida);

    /// <summary>
    /// Alfa is stored, but drawing uses AlfaMancha directly.
    /// </summary>
    private readonly record struct Mancha(Vector2 Pos, float Radio, Color Color, float Alfa, float Nace);

    private readonly record struct Escombro(
        Vector2 Pos, int Cual, float Giro, bool Espejo, float Alfa, float Escala, float Vida,
        FamiliaProp? DeTrasto = null,
        Vector2 Vel = default, float Alto = 0, float VelAlto = 0, float GiroVel = 0, bool Firme = false);

    /// <summary>
    /// Un efecto animado: cuál (de <c>Pinceles</c>), cuánto lleva y en qué punto se pinta.
    /// </summary>
    private readonly record struct Anim(Vector2 Pos, int Cual, float Reloj, bool Espejo, float Escala, float Giro);

    private struct Particula
    {
        public Vector2 Pos, Vel;
        public float Vida, VidaTotal, Radio;
        public Color Color;

        /// <summary>Se dibuja como raya a lo largo de su propio movimiento.</summary>
        public bool Rayada;
        public float Peso;

        /// <summary>Pisada: se dibuja en el suelo, por debajo de los personajes.</summary>
        public bool EnElPiso;

        /// <summary>Al morir deja una mancha en el piso.</summary>
        public bool Manchadora;
        /// <summary>Se achica hasta desaparecer con esta potencia.</summary>
        public float Encoge;
        /// <summary>Cuánto se apaga la partícula.</summary>
        public float Apagado;
    }
    private struct Papel
    {
        public Vector2 Pos, Vel;
        public Color Color;
        public float Giro, GiroVel, Lado, Vida, VidaTotal;
    }
    /// <summary>Lo que cae del cielo: un stabion de punta o un jugador eliminado.
    /// <c>Reloj</c> corre hasta cero y ahí toca el piso.</summary>
    private struct Cayendo
    {
        public Vector2 Donde;
        public float Reloj;
        public bool EsJugador;
        public Color Tono;
        public int Sombrero;
        public SkinCuchillo Skin;
    }

    /// <summary>
    /// Cascotes que saltan de un punto; con <paramref name="familia"/> son pedazos de ese trasto.
    /// </summary>
    private void Escombros(Vector2 centro, FamiliaProp? familia = null)
    {
        // Plain rubble throws 8 to 12 pieces; a prop throws 6 to 9.
        var cuantas = familia is null
            ? 8 + (int)Aleatorio(0, 5)
            : 6 + (int)Aleatorio(0, 4);
        var brotando = familia is null;
        for (var i = 0; i < cuantas; i++)
        {
            var angulo = Aleatorio(0, MathF.PI * 2);
            var d = new Vector2(MathF.Cos(angulo), MathF.Sin(angulo));
            var vel = d * (brotando ? Aleatorio(70, 190) : Aleatorio(45, 150));
            // Plain rubble gets an extra downward (positive Y) push on screen.
            if (brotando) vel.Y += Aleatorio(15, 70);
            _escombros.Add(new Escombro(
                centro + d * Aleatorio(0, 7),
                (int)Aleatorio(0, 100), 90 * (int)Aleatorio(0, 3.99f),
                Aleatorio(0, 1) < 0.5f,
                Aleatorio(0.8f, 1f), 1f, Ajustes.VidaEscombro * Aleatorio(0.8f, 1.2f), familia,
                Vel: vel,
                Alto: Aleatorio(1f, 11f),
                VelAlto: brotando ? Aleatorio(95f, 215f) : Aleatorio(75f, 170f),
                GiroVel: Aleatorio(-390f, 390f)));
            // Sweeping after each piece keeps the count near the cap even in the middle of a
            // burst.
            if (familia is null) BarrerCascotesViejos();
        }
    }

    /// <summary>
    /// Reacciona a un evento del juego con sus partículas, destellos, anillos y sacudidas.
    /// </summary>
    public void Reaccionar(Evento e)
    {
        // The counting check runs before the switch, for every event, even those that draw
        // nothing.
        if (Esperando is { } esp && esp == e.Tipo && PasaronCuadros < 0)
        {
            if (Saltar > 0) Saltar--;
            else PasaronCuadros = 0;
        }
        switch (e.Tipo)
        {
            case TipoEvento.Golpe:
                _sacudida = 9;
                // e.Quien is only used as an index between 0 and 7; outside that range the hit
                // uses the danger color.
                var tonoGolpe = e.Quien is >= 0 and < 8 ? _tono[e.Quien] : Paleta.Peligro;
                if (e.Quien is >= 0 and < 8)
                {
                    _herido[e.Quien] = 1f;
                    Salpicar(e.Pos, _tono[e.Quien]);
                }
                Gotear(e.Pos, tonoGolpe, 14);
                Estallar(e.Pos, 46, tonoGolpe, 300, AlfaMancha, true, 380);
                Estallar(e.Pos, 24, Paleta.Mezclar(tonoGolpe, Color.White, 0.5f), 200, 0.4f, true);
                Estallar(e.Pos, 12, Color.White, 120, 0.3f);
                break;
            case TipoEvento.Eliminado:
                if (e.Quien is >= 0 and < 8)
                {
                    var tono = _tono[e.Quien];
                    for (var i = 0; i < 5; i++)
                        Manchar(new Mancha(
                            e.Pos + new Vector2(Aleatorio(-24, 24), Aleatorio(-20, 24)),
                            Aleatorio(30, 54), tono, AlfaMancha, _reloj));
                    Salpicar(e.Pos, tono);
                    Gotear(e.Pos, tono, 22);
                    Estallar(e.Pos, 40, tono, 260, 0.7f, true, 300);
                }
                break;
            case TipoEvento.Clava:
                _sacudida = 6;
                _destello = 0.55f;
                _destelloPos = e.Pos;
                Estallar(e.Pos, 46, Paleta.ParedBrillo, 290, 0.5f, true, 520);
                Estallar(e.Pos, 24, Paleta.Acento, 350, 0.36f, true, 600);
                Estallar(e.Pos, 32, Paleta.Pared, 90, 1.2f, false, 90);        // trozos de pared
                PolvoDeImpacto(e.Pos, 0.45f);
                AnimarGolpe(VfxChoquePared, e.Pos, e.Angulo);
                AnimarPolvo(e.Pos, 0.8f);
                Escombros(e.Pos);
                break;
            case TipoEvento.ClavaEspadon:
                _sacudida = 18;
                _destello = 1;
                _destelloPos = e.Pos;
                Anillo(e.Pos, Paleta.Acento, 380);
                Estallar(e.Pos, 110, Paleta.ParedBrillo, 620, 0.6f, true, 520);
                Estallar(e.Pos, 70, Paleta.Acento, 720, 0.45f, true, 600);
                Estallar(e.Pos, 80, Paleta.Pared, 200, 1.6f, false, 90);
                Estallar(e.Pos, 40, Color.White, 820, 0.35f, true);
                PolvoDeImpacto(e.Pos, 1.3f);
                AnimarGolpe(VfxChoquePared, e.Pos, e.Angulo, 2.2f);
                AnimarPolvo(e.Pos, 1.8f);
                Escombros(e.Pos);
                Escombros(e.Pos);
                break;
            case TipoEvento.Lanza:
                Estallar(e.Pos, 26, Paleta.TextoTenue, 200, 0.28f, true);   // polvo del apoyo
                Estallar(e.Pos, 14, Color.White, 250, 0.18f, true);         // flash de la carga
                break;
            case TipoEvento.Recoge:
                Estallar(e.Pos, 10, Paleta.Acento, 110, 0.3f);
                break;
            case TipoEvento.Esquiva:
                Estallar(e.Pos, 6, Paleta.ParedBrillo, 70, 0.22f);
                break;
            case TipoEvento.Bloquea:
                var tonoRebote = e.Quien is >= 0 and < 8 ? _tono[e.Quien] : Color.White;
                Estallar(e.Pos, 10, tonoRebote, 90, 0.2f, false, 600);
                break;
            case TipoEvento.Rebote:
                var tonoBrazo = e.Quien is >= 0 and < 8 ? _tono[e.Quien] : Paleta.Acento;
                _sacudida = MathF.Max(_sacudida, 14);
                _destello = 0.9f;
                _destelloPos = e.Pos;
                Estallar(e.Pos, 70, Color.White, 460, 0.32f, true, 620);
                Estallar(e.Pos, 55, tonoBrazo, 340, 0.5f, true, 700);
                Estallar(e.Pos, 34, tonoBrazo, 190, 0.8f, false, 260);
                Anillo(e.Pos, tonoBrazo, 300);
                break;
            case TipoEvento.Escudo:
                // Obtener un poder: el ángulo del evento trae el número del poder y colorea el anuncio.
                var tonoEscudo = e.Quien is >= 0 and < 8 ? _tono[e.Quien] : Paleta.Acento;
                // The power number arrives in Angulo; it is clamped between 0 and 8 before the
                // cast, so a value out of range does not give an unknown power.
                var quePoder = (Poder)(byte)Math.Clamp((int)e.Angulo, 0, 8);
                var tonoPoder = Pinceles.ColorPoder(quePoder);
                _anuncios.Add(new Anuncio(quePoder, e.Pos, tonoPoder, DuraAnuncio));
                if (e.Quien is >= 0 and < 8) { _tomoPoder[e.Quien] = 1f; _tonoPoder[e.Quien] = tonoPoder; }
                Estallar(e.Pos, 90, tonoEscudo, 430, 1.1f);
                Estallar(e.Pos, 60, tonoPoder, 300, 0.8f);
                Estallar(e.Pos, 45, Color.White, 540, 0.35f, true);
                Estallar(e.Pos, 30, tonoPoder, 180, 1.5f, false, 90);
                _destello = 1;
                _destelloPos = e.Pos;
                _sacudida = MathF.Max(_sacudida, 13);
                break;
            case TipoEvento.PelotaGolpe:
                // The ball keeps the tint of whoever hit it; without a valid Quien it keeps the
                // last one.
                if (e.Quien is >= 0 and < 8) _tonoPelota = Paleta.Mezclar(_tono[e.Quien], Color.White, 0.35f);
                Estallar(e.Pos, 240, _tonoPelota, 620, 1.1f);
                Estallar(e.Pos, 140, _tonoPelota, 360, 1.6f, false, 90);
                Estallar(e.Pos, 90, Color.White, 700, 0.4f, true);
                Estallar(e.Pos, 60, _tonoPelota, 260, 2.0f, false, 130);
                Anillo(e.Pos, _tonoPelota, 240);
                _destello = 1;
                _destelloPos = e.Pos;
                _sacudida = MathF.Max(_sacudida, 13);
                break;
            case TipoEvento.Gol:
                // Any Quien that is not 0 counts as team 1.
                var tonoGol = e.Quien == 0 ? _tonoEq0 : _tonoEq1;
                Estallar(e.Pos, 130, tonoGol, 520, DuraAnuncio);                 // la bengala que sube
                Estallar(e.Pos, 60, Color.White, 640, 0.45f, true);              // el flash en el suelo
                Estallar(e.Pos, 50, tonoGol, 260, 2.0f, false, 120);             // la explosión del mismo color
                _destello = 1;
                _destelloPos = e.Pos;
                _sacudida = MathF.Max(_sacudida, 34);
                _golReloj = 3;
                _golEquipo = e.Quien == 0 ? 0 : 1;
                _golFrase = FrasesGol[_azar.Next(FrasesGol.Length)];
                break;
            case TipoEvento.PropRoto:   // un trasto explota con su propio material
                // Quien carries the prop family here, not a player.
                RomperProp(e.Pos, (FamiliaProp)(byte)e.Quien);
                break;
            case TipoEvento.Relevo:
                _sacudida = MathF.Max(_sacudida, 17);
                _destello = 1;
                _destelloPos = e.Pos;
                var tonoRelevo = e.Quien is >= 0 and < 8 ? _tono[e.Quien] : Paleta.Acento;
                Estallar(e.Pos, 150, tonoRelevo, 430, 0.7f, true, 700);
                Estallar(e.Pos, 80, Color.White, 340, 0.4f, true, 520);
                Estallar(e.Pos, 45, tonoRelevo, 180, 1.1f, false, 240);
                Estallar(e.Pos, 44, Paleta.ParedBrillo, 170, 1.2f, false, 340);
                Anillo(e.Pos, tonoRelevo, 330);
                break;
            case TipoEvento.Robo:
                // Le quitó el cuchillo a otro: destello, anillo y sacudida en su tono.
                var tonoRobo = e.Quien is >= 0 and < 8 ? _tono[e.Quien] : Color.White;
                _sacudida = MathF.Max(_sacudida, 15);
                _destello = 0.95f;
                _destelloPos = e.Pos;
                Estallar(e.Pos, 130, tonoRobo, 430, 0.6f, true, 640);
                Estallar(e.Pos, 75, Color.White, 330, 0.34f, true, 560);
                Estallar(e.Pos, 40, tonoRobo, 170, 1.1f, false, 220);
                Anillo(e.Pos, tonoRobo, 310);
                break;
            case TipoEvento.Chispas:
                // Chispazos del arma: sin sangre, sólo la chispotada y el flash.
                _sacudida = 12;
                _destello = 1;
                _destelloPos = e.Pos;
                AnimarGolpe(VfxChoque, e.Pos, e.Angulo);
                Estallar(e.Pos, 150, Paleta.Acento, 500, 0.7f, true, 640);
                Estallar(e.Pos, 60, Color.White, 360, 0.38f, true, 420);
                Estallar(e.Pos, 34, Paleta.Peligro, 180, 1, false, 280);
                Estallar(e.Pos, 30, Paleta.ParedBrillo, 100, 1.3f, false, 40);
                break;
            case TipoEvento.EscudoSale:
                Estallar(e.Pos, 12, Paleta.Acento, 90, 0.5f);
                break;
            case TipoEvento.CupulaRota:
                _sacudida = 7;
                var tonoCupula = new Color(150, 220, 255, 255);
                _destello = 0.55f;
                _destelloPos = e.Pos;
                Anillo(e.Pos, tonoCupula, 240);
                Estallar(e.Pos, 46, tonoCupula, 340, 0.55f, true, 420);
                Estallar(e.Pos, 24, Color.White, 260, 0.4f, true, 300);
                Estallar(e.Pos, 16, new Color(90, 150, 220, 255), 150, 0.8f, false, 120);
                break;
            case TipoEvento.EscudoRoto:
                _sacudida = 8;
                _destello = 0.7f;
                _destelloPos = e.Pos;
                Anillo(e.Pos, Paleta.Acento, 240);
                Estallar(e.Pos, 40, Paleta.Acento, 320, 0.5f, true, 260);
                Estallar(e.Pos, 20, Color.White, 240, 0.35f, true, 0);
                Estallar(e.Pos, 14, Paleta.Mezclar(Paleta.Acento, Color.White, 0.5f), 130, 0.8f, false, 80);
                break;
            case TipoEvento.FinRonda:
                _sacudida = MathF.Max(_sacudida, 22);
                _destello = 0.8f;
                _destelloPos = e.Pos;
                Estallar(e.Pos, 90, Paleta.Acento, 460, 1.2f);
                Estallar(e.Pos, 45, Color.White, 560, 0.45f, true);
                DispararConfeti();
                break;
            case TipoEvento.Fin:
                // La celebración grande en la cancha.
                _sacudida = 30;
                _destello = 1;
                _destelloPos = e.Pos;
                Estallar(e.Pos, 140, Paleta.Acento, 520, 1.5f);
                Estallar(e.Pos, 70, Color.White, 640, 0.5f, true);
                Estallar(e.Pos, 50, Paleta.Oro, 260, 2.2f, false, 110);
                // DispararConfeti clears the confetti first, so the second batch wipes out the
                // first.
                DispararConfeti();                     // dos tandas
                DispararConfeti();
                break;
            // El Juego ya las muestra, así que no llevan pintura.
            case TipoEvento.Cae:
            case TipoEvento.Paraliza:
            case TipoEvento.Reaparece:
            case TipoEvento.UltimaRonda:
                break;
        }
    }

    /// <summary>Un poco de polvo detrás de un paso.</summary>
    public void Polvo(Vector2 pos, Vector2 direccion) =>
        Estallar(pos - direccion * 12, 3, Paleta.TextoTenue, 70, 0.25f);

    /// <summary>
    /// Cómo se pinta la estela de un jugador: normal, de fuego o de devolución.
    /// </summary>
    public enum SaborDeCola { Normal, Fuego, Devolver }

    /// <summary>
    /// Estela de la pelota: con velocidad suficiente deja una mota detrás y una cinta de puntitos.
    /// </summary>
    public void EstelaPelota(Vector2 pos, Vector2 vel, Color tono, float dt)
    {
        _tonoPelota = tono;
        _relojEstelaPelota -= dt;
        var rapidez = vel.Length();
        // Below 60 units/s no trail is left. The 0.005 s wait is shorter than a typical fixed
        // step, so in practice it fires every step.
        if (rapidez < 60 || _relojEstelaPelota > 0) return;
        // The delay is set to a fixed 0.005 instead of adding to it, so any leftover negative time
        // from waiting is thrown away.
        _relojEstelaPelota = 0.005f;
        var dir = vel / rapidez;
        var cola = pos - dir * 22;
        Meter(new Particula
        {
            Pos = pos - dir * 22 * 0.6f,
            Vel = -dir * Aleatorio(20, 50),
            Vida = 0.28f,
            VidaTotal = 0.28f,
            Radio = Aleatorio(9, 14),
            Color = tono,
            Rayada = false
        });
        for (var i = 0; i < 9; i++)
        {
            var vida = Aleatorio(0.45f, 0.95f);
            Meter(new Particula
            {
                Pos = cola + new Vector2(Aleatorio(-10, 10), Aleatorio(-10, 10)),
                Vel = -dir * Aleatorio(45, 150) + new Vector2(Aleatorio(-50, 50), Aleatorio(-50, 50)),
                Vida = vida,
                VidaTotal = vida,
                Radio = Aleatorio(5.5f, 12),
                Color = i >= 7 ? Color.White : tono,
                Rayada = true
            });
        }
    }

    /// <summary>
    /// Estela de un jugador en movimiento, con su sabor: fuego, devolución o normal.
    /// </summary>
    public void Estela(int cual, Vector2 pos, Vector2 vel, Color color, SaborDeCola sabor = SaborDeCola.Normal)
    {
        if (cual < 0 || cual >= _relojEstela.Length) return;
        if (_relojEstela[cual] > 0) return;
        _relojEstela[cual] = sabor switch
        {
            SaborDeCola.Fuego => Ajustes.DanoExtraCola,
            SaborDeCola.Devolver => Ajustes.DevolverCola,
            _ => 0.009f
        };
        // The small X nudge keeps Normalize from getting zero when the player is standing still;
        // in that case the trail points to +X.
        var dir = Vector2.Normalize(vel + new Vector2(0.001f, 0));
        var atras = pos - dir * 14;
        for (var i = 0; i < 4; i++)
        {
            var vida = Aleatorio(0.48f, 0.9f);
            var punta = i == 3;
            var tono = punta
                ? Paleta.Mezclar(Color.White, color, Aleatorio(0.05f, 0.25f))
                : Paleta.Mezclar(color, Color.White, Aleatorio(0, 0.18f));
            if (sabor == SaborDeCola.Fuego)
                tono = Paleta.Mezclar(color, new Color(255, 214, 64, 255), Aleatorio(0, punta ? 0.85f : 0.35f));
            var radio = punta ? Aleatorio(6.4f, 12) : Aleatorio(6.4f, 24);
            // Fixed scale for the radii; fire then takes 62% of that and Devolver 50%.
            radio *= 0.3675f;
            if (sabor == SaborDeCola.Fuego) radio *= 0.62f;
            else if (sabor == SaborDeCola.Devolver) radio *= 0.5f;
            Meter(new Particula
            {
                Pos = atras + new Vector2(Aleatorio(-3, 3), Aleatorio(-3, 3)),
                Vel = -dir * Aleatorio(20, 70) + new Vector2(Aleatorio(-40, 40), Aleatorio(-40, 40)),
                Vida = vida,
                VidaTotal = vida,
                Radio = radio,
                Color = tono,
                Rayada = sabor == SaborDeCola.Fuego,
                Peso = sabor == SaborDeCola.Fuego ? Aleatorio(90, 190) : 0,
                Encoge = 2.2f,
                EnElPiso = true
            });
        }
    }

    /// <summary>
    /// Estallido de pintura de un corte grande: gotas que caen y tres capas de partículas.
    /// </summary>
    public void EstallidoDePintura(Vector2 centro, Color tono)
    {
        _sacudida = MathF.Max(_sacudida, 27);
        var claro = Paleta.Mezclar(tono, Color.White, 0.55f);   // el borde claro
        Gotear(centro, tono, 105);
        Estallar(centro, 195, tono, 840, 1.15f, peso: 300, gordura: 3.2f);
        Estallar(centro, 135, claro, 1140, 0.85f, peso: 220, gordura: 2.4f);
        Estallar(centro, 60, Color.White, 1350, 0.45f, gordura: 1.8f);
    }

    /// <summary>
    /// La huella de un golpe: una mota en el medio y, de a varios, hilos de gotitas que se
    /// achican hacia el final, más unas manchas sueltas más lejos.
    /// </summary>
    private void Salpicar(Vector2 centro, Color color)
    {
        for (var i = 0; i < 7; i++)
            Manchar(new Mancha(
                centro + new Vector2(Aleatorio(-30, 30), Aleatorio(-26, 30)),
                Aleatorio(18, 42), color, AlfaMancha, _reloj));
        // Los hilos de gotitas: más chicas hacia el final.
        var hilos = 2 + (Aleatorio(0, 1) > 0.45f ? 1 : 0);
        for (var h = 0; h < hilos; h++)
        {
            var angulo = Aleatorio(0, MathF.PI * 2);
            var d = new Vector2(MathF.Cos(angulo), MathF.Sin(angulo) * 0.85f);
            var p = new Vector2(-d.Y, d.X);
            var largo = Aleatorio(65, 135);
            const int pasos = 6;
            for (var i = 0; i < pasos; i++)
            {
                var f = (i + 1f) / pasos;   // se reduce hacia el final
                var hilo = centro + d * (16 + largo * f) + p * (Aleatorio(-8, 8) * f);
                Manchar(new Mancha(hilo,
                    MathF.Max(2.5f, 12 * (1 - f * 0.72f)) * Aleatorio(0.8f, 1.25f),
                    color, AlfaMancha, _reloj));
            }
        }
        // Y unas manchas sueltas más lejos.
        for (var i = 0; i < 5; i++)
        {
            var a = Aleatorio(0, MathF.PI * 2);
            var lejos = Aleatorio(36, 95);
            Manchar(new Mancha(
                centro + new Vector2(MathF.Cos(a), MathF.Sin(a) * 0.85f) * lejos,
                Aleatorio(3.5f, 9), color, AlfaMancha, _reloj));
        }
    }

    private void Estallar(Vector2 centro, int cuantas, Color color, float fuerza, float vida,
        bool rayada = false, float peso = 0, float gordura = 1)
    {
        // If the request alone goes over Techo, even after the sweep the list ends up above the
        // cap.
        if (_particulas.Count + cuantas > Techo)
            _particulas.RemoveRange(0, Math.Min(_particulas.Count, cuantas));
        for (var i = 0; i < cuantas; i++)
        {
            var angulo = Aleatorio(0, MathF.PI * 2);
            // Each particle's speed falls between a quarter of fuerza and fuerza; life falls
            // between half and all of vida.
            var velocidad = Aleatorio(fuerza * 0.25f, fuerza);
            var v = Aleatorio(vida * 0.5f, vida);
            _particulas.Add(new Particula
            {
                Pos = centro,
                Vel = Angulos.ADireccion(angulo) * velocidad,
                Vida = v, VidaTotal = v,
                Radio = Aleatorio(rayada ? 2.8f : 2, rayada ? 6.2f : 4.6f) * gordura,
                Color = color,
                Rayada = rayada,
                Peso = peso
            });
        }
    }

    private void DispararConfeti()
    {
        // Starts over: any confetti still in the air is removed.
        _confeti.Clear();
        var ancho = Ui.Ancho;
        var alto = Ui.Alto;
        for (var lado = 0; lado < 2; lado++)
        {
            var origen = new Vector2(lado == 0 ? 40 : ancho - 40, alto - 20);
            // Both fountains point up and inward, mirror images of each other (about 66° above the
            // horizontal).
            var angulo = lado == 0 ? -1.15f : -(MathF.PI - 1.15f);
            for (var i = 0; i < 130; i++)
            {
                var a = angulo + Aleatorio(-0.5f, 0.5f);
                var velocidad = Aleatorio(700, 1350);
                AgregarPapel(origen, Angulos.ADireccion(a) * velocidad);   // un surtidor por lado
            }
        }
        for (var i = 0; i < 160; i++)
        {
            AgregarPapel(
                new Vector2(Aleatorio(0, ancho), Aleatorio(-40, -400)),
                new Vector2(Aleatorio(-90, 90), Aleatorio(80, 260)));
        }
    }

    private void AgregarPapel(Vector2 pos, Vector2 vel)
    {
        // El papel vive un rato y se cae.
        var vida = Aleatorio(1.6f, 3.0f);
        _confeti.Add(new Papel
        {
            Pos = pos, Vel = vel,
            Color = ColoresConfeti[_azar.Next(ColoresConfeti.Length)],
            Giro = Aleatorio(0, MathF.PI * 2), GiroVel = Aleatorio(-9, 9),
            Lado = Aleatorio(6, 12), Vida = vida, VidaTotal = vida
        });
    }

    private void AvanzarConfeti(float dt)
    {
        for (var i = _confeti.Count - 1; i >= 0; i--)
        {
            var p = _confeti[i];
            p.Vida -= dt;
            if (p.Vida <= 0)
            {
                _confeti.RemoveAt(i);
                continue;
            }
            p.Vel.Y += 900 * dt;
            p.Vel.X *= MathF.Max(0, 1 - 1.2f * dt);
            // The fall speed is capped at 520 so the paper flutters instead of dropping like a
            // stone.
            p.Vel.Y = MathF.Min(p.Vel.Y, 520);
            p.Pos += p.Vel * dt;
            p.Giro += p.GiroVel * dt;
            _confeti[i] = p;
        }
    }

    private void DibujarConfeti()
    {
        foreach (var p in _confeti)
        {
            // It fades out only during its last second of life.
            var alfa = MathF.Min(1, p.Vida);
            // El papel gira y se ve más angosto de canto.
            var ancho = p.Lado * (0.35f + 0.65f * MathF.Abs(MathF.Cos(p.Giro)));
            Raylib.DrawRectanglePro(new Rectangle(p.Pos.X, p.Pos.Y, ancho, p.Lado * 0.6f),
                new Vector2(ancho / 2, p.Lado * 0.3f), p.Giro * (180f / MathF.PI),
                Paleta.ConAlfa(p.Color, alfa));
        }
    }

    /// <summary>
    /// La celebración de gol: rayos girando, confeti, el cartel que late y la frase debajo.
    /// </summary>
    public void DibujarCelebracionGol()
    {
        if (_golReloj <= 0) return;
        const string gol = "G O O O L";
        // t counts the seconds since the celebration started, assuming it starts with a _golReloj
        // of 3.
        var t = 3f - _golReloj;
        var tono = _golEquipo == 0 ? _tonoEq0 : _tonoEq1;
        var alfa = _golReloj < 0.7f ? _golReloj / 0.7f : 1f;
        var cx = Ui.Ancho / 2f;
        var cy = Ui.Alto / 2f - 10;
        var flash = t < 0.22f ? 1 - t / 0.22f : 0f;
        if (flash > 0)
            Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(tono, 0.36f * flash));
        // Rayos que giran desde el centro, uno sí y uno no.
        var giro = t * 0.6f;
        for (var i = 0; i < 24; i++)
        {
            if (i % 2 != 0) continue;
            var a = giro + i * MathF.PI * 2 / 24;
            var desde = new Vector2(cx + MathF.Cos(a) * 60, cy + MathF.Sin(a) * 60);
            var hasta = new Vector2(cx + MathF.Cos(a) * 1400, cy + MathF.Sin(a) * 1400);
            var borde = new Vector2(cx + MathF.Cos(a + 0.12f) * 1400, cy + MathF.Sin(a + 0.12f) * 1400);
            Raylib.DrawTriangle(desde, borde, hasta, Paleta.ConAlfa(tono, 0.1f * alfa));
        }
        DibujarConfeti();
        // Ecos del cartel que crecen y se apagan.
        for (var k = 0; k < 2; k++)
        {
            // Two echoes half a cycle (0.31 s) apart, each growing from scale 1 to 4.2 and fading
            // out as its phase squared drops.
            var fase = (t + k * 0.62f * 0.5f) % 0.62f / 0.62f;
            var escala = 1 + fase * 3.2f;
            var eco = (1 - fase) * (1 - fase) * 0.5f * alfa;
            if (eco <= 0.01f) continue;
            var tam = (int)(190 * escala);
            var anchoEco = Texto.Medir(gol, tam);
            Texto.Dibujar(gol, (int)(cx - anchoEco / 2f), (int)(cy - tam / 2f), tam, Paleta.ConAlfa(tono, eco));
        }
        // El cartel entra con un pop y queda latiendo.
        float pop;
        // Pop: it grows from 0.35 to 1.6 in 0.1 s, comes back down to 1 by 0.3 s, and then beats
        // ±4%.
        if (t < 0.1f) pop = 0.35f + 1.25f * (t / 0.1f);
        else if (t < 0.3f) pop = 1.6f - 0.6f * ((t - 0.1f) / 0.2f);
        else pop = 1 + 0.04f * MathF.Sin((t - 0.3f) * 7);
        var tamaño = (int)(40 + 150 * pop);
        var anchoTexto = Texto.Medir(gol, tamaño);
        var x = (int)(cx - anchoTexto / 2f);
        var y = (int)(cy - tamaño / 2f);
        Texto.Dibujar(gol, x, y, tamaño, Paleta.ConAlfa(tono, 0.25f * alfa));
        // A 3x3 grid of shifted copies in black makes the outline; the center copy falls under the
        // white one.
        for (var dx = -4; dx <= 4; dx += 4)
            for (var dy = -4; dy <= 4; dy += 4)
                Texto.Dibujar(gol, x + dx, y + dy, tamaño, Paleta.ConAlfa(Color.Black, 0.6f * alfa));
        Texto.Dibujar(gol, x, y, tamaño, Paleta.ConAlfa(Color.White, alfa));
        Texto.Dibujar(gol, x, y - 3, (int)(tamaño * 0.99f), Paleta.ConAlfa(tono, 0.5f * alfa));
        if (t > 0.25f && _golFrase.Length > 0)
        {
            const int alto = 28;
            var anchoFrase = Texto.Medir(_golFrase, alto);
            var yFrase = (int)(cy + tamaño / 2f + 10);
            Raylib.DrawRectangleRec(new Rectangle(cx - anchoFrase / 2f - 20, yFrase - 6, anchoFrase + 40, alto + 14),
                Paleta.ConAlfa(tono, 0.85f * alfa));
            Texto.Dibujar(_golFrase, (int)(cx - anchoFrase / 2f) + 2, yFrase + 2, alto, Paleta.ConAlfa(Color.Black, 0.5f * alfa));
            Texto.Dibujar(_golFrase, (int)(cx - anchoFrase / 2f), yFrase, alto, Paleta.ConAlfa(Color.White, alfa));
        }
    }

    /// <summary>Lo que va en el piso, debajo de los personajes: polvos y partículas pisadas.</summary>
    public void DibujarPiso()
    {
        foreach (var a in _anims)
            if (a.Cual >= VfxPolvo)
                Pinceles.DibujarVfx(a.Cual, (int)(a.Reloj / PasoVfx), a.Pos, a.Espejo, a.Escala, 1f, a.Giro);
        foreach (var p in _particulas)
            if (p.EnElPiso)
                Pintar(p);
    }

    private static void Pintar(Particula p)
    {
        // Proportion of life left, from 1 at birth down toward 0; VidaTotal has to be greater than
        // zero.
        var vida = p.Vida / p.VidaTotal;
        var tam = p.Encoge > 0 ? MathF.Pow(vida, p.Encoge) : vida;
        var alfa = vida * (1 - p.Apagado);
        if (p.Rayada)
        {
            // The streak trails back along the velocity (0.06 s of travel); a particle standing
            // still shows up as a dot at least 1.5 thick.
            Raylib.DrawLineEx(p.Pos - p.Vel * 0.06f, p.Pos, MathF.Max(1.5f, p.Radio * tam), Paleta.ConAlfa(p.Color, alfa));
            return;
        }
        Raylib.DrawPoly(p.Pos, 8, p.Radio * tam, 0, Paleta.ConAlfa(p.Color, alfa));
    }

    /// <summary>
    /// Anuncio de poder: anillos de pulso, un círculo que crece con pop sobre el jugador, el
    /// icono del poder y su nombre en una placa oscura.
    /// </summary>
    public void DibujarAnuncios()
    {
        foreach (var a in _anuncios)
        {
            // t runs from 0 at creation to 1 as the announcement expires, over the 1.4 s of
            // DuraAnuncio.
            var t = 1 - a.Vida / DuraAnuncio;
            var alfa = a.Vida < 0.45f ? a.Vida / 0.45f : 1f;
            var onda = MathF.Max(0, 1 - t / 0.5f);
            if (onda > 0)
                Raylib.DrawCircleV(a.Pos, 40 + 120 * (1 - onda), Paleta.ConAlfa(a.Tono, onda * onda * 0.3f));
            for (var k = 0; k < 3; k++)
            {
                // Three rings 0.09 apart, each growing over 0.46 of the announcement's span.
                var u = (t - k * 0.09f) / 0.46f;
                if (u <= 0 || u >= 1) continue;
                var radio = 18 + u * 200;
                var grosor = 13 * (1 - u);
                Raylib.DrawRing(a.Pos, MathF.Max(1, radio - grosor), radio, 0, 360, 48, Paleta.ConAlfa(a.Tono, (1 - u) * 0.9f));
                Raylib.DrawCircleLines((int)a.Pos.X, (int)a.Pos.Y, radio, Paleta.ConAlfa(Color.White, (1 - u) * 0.45f));
            }
            var sube = 44 * (1 - (1 - t) * (1 - t));
            // The icon jumps from 0.6 to 2.7 in the first 13% and settles at 1.5 at 37%.
            var pop = t < 0.13f ? 0.6f + t / 0.13f * 2.1f : 2.7f - 1.2f * MathF.Min(1, (t - 0.13f) / 0.24f);
            var icono = new Vector2(a.Pos.X, a.Pos.Y - 58 - sube);
            Raylib.DrawCircleV(icono, 34 * pop, Paleta.ConAlfa(a.Tono, 0.13f * alfa));
            Raylib.DrawCircleV(icono, 17 * pop, Paleta.ConAlfa(Color.Black, 0.35f * alfa));
            Raylib.DrawCircleV(icono, 16 * pop, Paleta.ConAlfa(a.Tono, 0.22f * alfa));
            Pinceles.IconoPoder(icono, a.Cual, pop, alfa, _reloj);
            var nombre = Poderes.Nombre(a.Cual);
            var ancho = Texto.Medir(nombre, 22);
            var x = (int)(icono.X - ancho / 2f);
            var y = (int)(icono.Y + 34 + 9 * pop);
            var placa = new Rectangle(x - 10, y - 5, ancho + 20, 32);
            Raylib.DrawRectangleRounded(placa, 0.4f, 6, Paleta.ConAlfa(Color.Black, 0.72f * alfa));
            Raylib.DrawRectangleRoundedLines(placa, 0.4f, 6, Paleta.ConAlfa(a.Tono, 0.7f * alfa));
            Texto.Dibujar(nombre, x, y, 22, Paleta.ConAlfa(a.Tono, alfa));
        }
    }

    /// <summary>Lo que va encima de los personajes: caídas, choques, anillo, destello y partículas.</summary>
    public void Dibujar()
    {
        // Falls are drawn with wall time, not _reloj, so a falling knife keeps spinning even when
        // Ritmo or a replay stops the effects.
        DibujarCaidas((float)Raylib.GetTime());
        foreach (var a in _anims)
            if (a.Cual < VfxPolvo)
                Pinceles.DibujarVfx(a.Cual, (int)(a.Reloj / PasoVfx), a.Pos, a.Espejo, a.Escala, 1f, a.Giro);
        if (_anillo > 0)
        {
            var radio = 20 + (1 - _anillo) * _anilloAlcance;
            var grosor = 4 + _anillo * 16;
            Raylib.DrawCircleLines((int)_anilloPos.X, (int)_anilloPos.Y, radio, Paleta.ConAlfa(_anilloTono, _anillo * 0.9f));
            // The ring starts thick (20) and thins down to 4 as it spreads and fades.
            Raylib.DrawRing(_anilloPos, radio - grosor, radio, 0, 360, 48, Paleta.ConAlfa(_anilloTono, _anillo * 0.35f));
        }
        if (_destello > 0)
        {
            var radio = 10 + (1 - _destello) * 34;
            Raylib.DrawCircleV(_destelloPos, radio, Paleta.ConAlfa(Paleta.Acento, _destello * 0.35f));
            Raylib.DrawCircleLines((int)_destelloPos.X, (int)_destelloPos.Y, radio, Paleta.ConAlfa(Color.White, _destello * 0.8f));
        }
        foreach (var p in _particulas)
            if (!p.EnElPiso)
                Pintar(p);
    }

    private float Aleatorio(float min, float max) => min + (float)_azar.NextDouble() * (max - min);
}
