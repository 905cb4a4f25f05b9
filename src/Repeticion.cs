using System.Numerics;

namespace Stab;

/// <summary>
/// Repetición en cámara lenta del golpe que decidió la ronda (o del gol):
/// graba los últimos cuadros de la simulación y los vuelve a poner,
/// interpolados, con la cámara acercándose al contacto.
/// </summary>
public sealed class Repeticion
{
    // Cuántos cuadros se guardan en el ciclo.
    private const int Largo = 480;

    /// <summary>
    /// Playback speed at full drama, as a fraction of game speed: with Drama at 1 the cursor
    /// advances 0.14 frames per 60 Hz frame, about seven times slower.
    /// </summary>
    private const float Lentitud = 0.14f;

    // Cuántos cuadros antes del impacto arranca la cámara lenta, para que
    // se vea venir y no solo lo que pasó.
    private const int VentanaDrama = 50;

    // Cuánto se puede acercar la cámara como máximo.
    private const float ZoomMaximo = 5.5f;

    // Tope del acercamiento cuando se mete un gol.
    private const float ZoomGol = 2.6f;

    // Lo mínimo que tiene que haber volado el arma que mató para que haya
    // repetición.
    private const float SegundosMinimosDeVuelo = 0.1f;

    /// <summary>
    /// Player state copied per recorded frame; Aplicar writes it back to the simulation field by
    /// field, so any field added here must also be added in Grabar and Aplicar.
    /// </summary>
    private struct FotoJugador
    {
        public Vector2 Pos;
        public float Mira;
        public bool Fuera;
        public int Cuchillo;
        public float Esquive, Bloqueo, Inmunidad, Escudo;
        public Poder PoderTipo;
        public float PoderRestante;
        public byte PoderCargas;
        public float Lento;
    }

    /// <summary>
    /// Knife state per recorded frame. Lanzador is kept because VueloDelArmaQueMato and
    /// QuienLaComio skip knives thrown by the victim.
    /// </summary>
    private struct FotoCuchillo
    {
        public Vector2 Pos, Vel;
        public float Angulo, Giro;
        public EstadoCuchillo Estado;
        public int Lanzador;
        public bool Grande, Ardiendo;
        public float Encogiendo;
    }

    /// <summary>
    /// Duenio is signed so that a negative value can mean no owner; MedirElGol only uses it when it
    /// is 0 or greater and below the player count.
    /// </summary>
    private struct FotoPelota
    {
        public Vector2 Pos, Vel;
        public sbyte Duenio;
    }

    /// <summary>
    /// Ring buffer indexed [slot, player]; slot runs 0..Largo-1 and the second dimension follows
    /// the simulation's player count.
    /// </summary>
    private FotoJugador[,] _jugadores = new FotoJugador[0, 0];
    private FotoCuchillo[,] _cuchillos = new FotoCuchillo[0, 0];
    private FotoPelota[] _pelota = Array.Empty<FotoPelota>();
    /// <summary>
    /// Tick per slot, used to skip repeats in Grabar and to locate the start of the cut in Cortar.
    /// </summary>
    private int[] _tick = Array.Empty<int>();
    private float[] _relojEfectos = Array.Empty<float>();
    /// <summary>
    /// _proximo is the slot the next frame will be written to; _grabados saturates at Largo. While
    /// the buffer is not full the oldest frame is slot 0, afterwards it is _proximo.
    /// </summary>
    private int _grabados, _proximo;

    // Qué corte se está mirando: desde cuándo hasta cuándo del ciclo.
    private int _desde = -1, _hasta = -1;

    /// <summary>Dónde va la reproducción, en cuadros contados desde `_desde`.</summary>
    private float _cursor;

    /// <summary>
    /// Cuánto le queda al último cuadro quieto antes de volver a empezar.
    /// </summary>
    private float _congelado;

    // Cuanto se queda el ultimo cuadro antes de hacer el loop. Lo bastante
    // para ver el desenlace, no tanto que el video deje de pasar.
    private const float CongelaFinal = 0.75f;

    /// <summary>
    /// Cuánto se frena la reproducción en cada cuadro, de 0 (velocidad
    /// normal) a 1 (a `Lentitud`).
    /// </summary>
    private float[] _drama = Array.Empty<float>();
    /// <summary>
    /// Distance per frame to the focus target (nearest flying knife, or goal line); float.MaxValue
    /// means none that frame. Only used while measuring.
    /// </summary>
    private float[] _cerca = Array.Empty<float>();
    /// <summary>
    /// Qué tanto se acerca la cámara en cada cuadro, de 0 (toda la cancha)
    /// a 1 (el zoom entero que le toca a esta repetición).
    /// </summary>
    private float[] _acerque = Array.Empty<float>();
    /// <summary>
    /// Dónde se mira en cada cuadro: entre la víctima y el cuchillo volando
    /// más cercano, o entre la pelota y su dueño.
    /// </summary>
    private Vector2[] _foco = Array.Empty<Vector2>();

    /// <summary>
    /// Hasta cuánto deja acercarse en cada cuadro, para que los dos que se
    /// miran entren en pantalla con margen.
    /// </summary>
    private float[] _tope = Array.Empty<float>();

    /// <summary>Qué cuchillo es el del golpe, para mostrar solo ese.</summary>
    private int _cuchilloDelGolpe = -1;

    /// <summary>
    /// -1 while no victim is known, including for goals.
    /// </summary>
    public int Victima => _victima;
    public int CuchilloDelGolpe => _cuchilloDelGolpe;

    /// <summary>
    /// Si el cursor llegó al último tramo, donde el cuchillo del golpe se
    /// muestra clavado.
    /// </summary>
    public bool Clavando
    {
        get
        {
            if (!Hay || _cuchilloDelGolpe < 0)
                return false;
            int n = _hasta - _desde;
            // True from the second-to-last frame of the cut onward; with n = 40, from a cursor of
            // 39.
            return Math.Clamp(_cursor, 0f, n) >= n - 1;
        }
    }

    private int _victima = -1;

    /// <summary>
    /// El reloj de efectos grabado para el cuadro que se está mirando; en el
    /// último cuadro, el del golpe si se lo pasaron.
    /// </summary>
    public float RelojDelCuadro
    {
        get
        {
            if (!Hay || _relojEfectos.Length == 0)
                return -1f;
            int n = _hasta - _desde;
            int i = (int)Math.Clamp(_cursor, 0f, n);
            // On the last frame, the effects clock passed to Cortar replaces the recorded one, so
            // the effects match the moment of the hit.
            if (i >= n && _relojDelGolpe >= 0f)
                return _relojDelGolpe;
            int primero = _grabados < Largo ? 0 : _proximo;
            // Offsets inside the cut are relative to the oldest frame; adding primero and wrapping
            // by Largo turns them into a slot.
            return _relojEfectos[(primero + _desde + i) % Largo];
        }
    }

    public float Drama => Entre(_drama, 0f);
    /// <summary>
    /// With no cut, the camera looks at the middle of a 1600-wide field.
    /// </summary>
    public Vector2 Foco => Entre(_foco, new Vector2(Ajustes.AnchoArena / 2f, Camara.AltoVisible / 2f));

    /// <summary>
    /// Cuánto se acerca la cámara: de 1 al tope del cuadro, según `_acerque`.
    /// </summary>
    public float Zoom => 1f + (Entre(_tope, ZoomMaximo) - 1f) * Entre(_acerque, 0f);

    /// <summary>
    /// Interpola lineal entre los dos cuadros de al lado del cursor.
    /// </summary>
    private Vector2 Entre(Vector2[] valores, Vector2 siNoHay)
    {
        if (!Hay || valores.Length == 0)
            return siNoHay;
        (int a, int b, float f) = Vecinos(valores.Length);
        return Vector2.Lerp(valores[a], valores[b], f);
    }

    private float Entre(float[] valores, float siNoHay)
    {
        if (!Hay || valores.Length == 0)
            return siNoHay;
        (int a, int b, float f) = Vecinos(valores.Length);
        return valores[a] + (valores[b] - valores[a]) * f;
    }

    private (int A, int B, float Fraccion) Vecinos(int largo)
    {
        // The cursor counts frames of the cut, the same as the index of the per-frame arrays,
        // which have _hasta - _desde + 1 entries.
        float p = Math.Clamp(_cursor, 0, largo - 1);
        int i = (int)p;
        // On the last index both neighbours coincide and the fraction is 0.
        return (i, Math.Min(i + 1, largo - 1), p - i);
    }

    /// <summary>
    /// A cut needs at least two frames.
    /// </summary>
    public bool Hay => _desde >= 0 && _hasta > _desde;

    /// <summary>Cuántas veces se terminó de ver el corte.</summary>
    public int Vueltas { get; private set; }

    /// <summary>
    /// Graba un cuadro de la simulación. Un tick que ya se grabó se ignora.
    /// </summary>
    public void Grabar(Simulacion sim, float relojEfectos)
    {
        int n = sim.Jugadores.Length;
        int c = sim.Cuchillos.Length;
        // A change in player or knife count resizes the buffer and throws away both the recording
        // and any active cut, since old slots would not fit the new shape.
        if (_jugadores.GetLength(0) != Largo || _jugadores.GetLength(1) != n || _cuchillos.GetLength(1) != c)
        {
            _jugadores = new FotoJugador[Largo, n];
            _cuchillos = new FotoCuchillo[Largo, c];
            _pelota = new FotoPelota[Largo];
            _tick = new int[Largo];
            _relojEfectos = new float[Largo];
            _grabados = _proximo = 0;
            Olvidar();
        }
        // Compares with the most recent slot; (_proximo + Largo - 1) % Largo is the previous slot
        // even when _proximo is 0.
        if (_grabados > 0 && _tick[(_proximo + Largo - 1) % Largo] == sim.Tick)
            return;

        int k = _proximo;
        _tick[k] = sim.Tick;
        _relojEfectos[k] = relojEfectos;
        for (int i = 0; i < n; i++)
        {
            _jugadores[k, i] = new FotoJugador
            {
                Pos = sim.Jugadores[i].Pos,
                Mira = sim.Jugadores[i].Mira,
                Fuera = sim.Jugadores[i].Fuera,
                Cuchillo = sim.Jugadores[i].Cuchillo,
                Esquive = sim.Jugadores[i].EsquiveRestante,
                Bloqueo = sim.Jugadores[i].BloqueoRestante,
                Inmunidad = sim.Jugadores[i].Inmunidad,
                Escudo = sim.Jugadores[i].EscudoRestante,
                PoderTipo = sim.Jugadores[i].PoderTipo,
                PoderRestante = sim.Jugadores[i].PoderRestante,
                PoderCargas = sim.Jugadores[i].PoderCargas,
                Lento = sim.Jugadores[i].LentoRestante,
            };
        }
        for (int i = 0; i < c; i++)
        {
            _cuchillos[k, i] = new FotoCuchillo
            {
                Pos = sim.Cuchillos[i].Pos,
                Vel = sim.Cuchillos[i].Vel,
                Angulo = sim.Cuchillos[i].Angulo,
                Giro = sim.Cuchillos[i].Giro,
                Estado = sim.Cuchillos[i].Estado,
                Lanzador = sim.Cuchillos[i].Lanzador,
                Grande = sim.Cuchillos[i].Grande,
                Ardiendo = sim.Cuchillos[i].Ardiendo,
                Encogiendo = sim.Cuchillos[i].Encogiendo,
            };
        }
        _pelota[k] = new FotoPelota { Pos = sim.Pelota.Pos, Vel = sim.Pelota.Vel, Duenio = sim.Pelota.Duenio };
        _proximo = (k + 1) % Largo;
        if (_grabados < Largo)
            _grabados++;
    }

    private float _relojDelGolpe = -1;
    private int _quienGano = -1;

    /// <summary>
    /// Elige lo grabado y decide desde dónde cuenta la cámara lenta.
    /// </summary>
    // La ventana arranca `Anticipo` cuadros antes del lanzamiento; sin
    // lanzamiento, 90 cuadros antes de `tickAhora`.
    public void Cortar(int tickDelLanzamiento, int tickAhora, float relojDelGolpe, int quienGano = -1, bool gol = false)
    {
        // Saved before the early returns so RelojDelCuadro and the winner preference reflect the
        // latest call even when no cut is made.
        _relojDelGolpe = relojDelGolpe;
        _quienGano = quienGano;
        if (SinClipDePrueba)
        {
            Olvidar();
            return;
        }
        // Too few recorded frames to make a replay.
        if (_grabados < 12)
        {
            Olvidar();
            return;
        }

        int primero = _grabados < Largo ? 0 : _proximo;

        // `gol`: no hay lanzamiento del que medir, así que se ve desde un
        // tiempo fijo antes de ahora.
        int atras = gol ? tickAhora - AnticipoGol : tickDelLanzamiento > 0 ? tickDelLanzamiento - Anticipo : tickAhora - 90;
        _desde = -1;
        // Takes the oldest recorded frame whose tick is at or after the start point; if every
        // frame is older, there is no cut.
        for (int i = 0; i < _grabados; i++)
            if (_tick[(primero + i) % Largo] >= atras)
            {
                _desde = i;
                break;
            }
        if (_desde < 0 || _grabados - _desde < 10) // un corte demasiado corto no se entiende
        {
            Olvidar();
            return;
        }
        // The cut always ends at the newest recorded frame.
        _hasta = _grabados - 1;
        _cursor = 0;
        _congelado = 0;
        Vueltas = 0;

        if (gol)
        {
            MedirElGol();
            return;
        }
        MedirElDrama();
    }

    /// <summary>
    /// Mide, para cada cuadro del corte, cuánto se frena, dónde mira y
    /// cuánto se acerca la cámara en un gol.
    /// </summary>
    private void MedirElGol()
    {
        int n = _hasta - _desde + 1;
        // A buffer that was never sized has no ball data.
        if (n < 2 || _pelota.Length != Largo)
        {
            Olvidar();
            return;
        }
        if (_drama.Length != n)
        {
            _drama = new float[n];
            _foco = new Vector2[n];
            _tope = new float[n];
            _cerca = new float[n];
            _acerque = new float[n];
        }
        Array.Fill(_drama, 0);
        Array.Fill(_tope, ZoomGol);
        Array.Fill(_cerca, float.MaxValue);
        Array.Fill(_acerque, 0);
        _victima = -1;
        _cuchilloDelGolpe = -1;

        int primero = _grabados < Largo ? 0 : _proximo;
        int act = (primero + _hasta) % Largo;
        Vector2 pos = _pelota[act].Pos;

        // Solo vale si la pelota terminó cerca de uno de los arcos.
        const float radioDelArco = 150f;
        // The ball must end within 150 px of either side edge (x of 0 or 1600); otherwise the cut
        // is dropped.
        if (pos.X > radioDelArco && pos.X < Ajustes.AnchoArena - radioDelArco)
        {
            Olvidar();
            return;
        }
        float lineaDelArco = pos.X < Ajustes.AnchoArena / 2f ? 0f : Ajustes.AnchoArena;

        float distanciaInicial = 1f;
        for (int k = 0; k < n; k++)
        {
            int l = (primero + _desde + k) % Largo;
            Vector2 p = _pelota[l].Pos;
            _foco[k] = p;
            int d = _pelota[l].Duenio;
            // The owner is framed with the ball only when on the field and within 420 px;
            // otherwise the focus stays on the ball alone.
            if (d >= 0 && d < _jugadores.GetLength(1) && !_jugadores[l, d].Fuera && Vector2.Distance(_jugadores[l, d].Pos, p) < 420f)
            {
                // Pelota y dueño en el mismo encuadre.
                Vector2 j = _jugadores[l, d].Pos;
                _foco[k] = (p + j) * 0.5f;
                // 116 px of margin is added to each side of the frame; the zoom cap is what still
                // fits both. Example: 400 px apart horizontally gives 1600 / 516 ≈ 3.1, clamped to
                // 2.6.
                float ancho = MathF.Abs(p.X - j.X) + 116f;
                float alto = MathF.Abs(p.Y - j.Y) + 116f;
                _tope[k] = Math.Clamp(MathF.Min(Ajustes.AnchoArena / ancho, Camara.AltoVisible / alto), 1f, ZoomGol);
            }
            _cerca[k] = MathF.Abs(p.X - lineaDelArco);
            if (k == 0)
                distanciaInicial = MathF.Max(1f, _cerca[k]);
        }

        // El acercamiento crece a medida que la pelota se acerca a la línea
        // del arco.
        for (int k = 0; k < n; k++)
        {
            float t = Math.Clamp(1f - _cerca[k] / distanciaInicial, 0f, 1f);
            // Smootherstep 6t⁵ − 15t⁴ + 10t³: runs from 0 to 1 with zero slope at both ends, so
            // the zoom starts and ends gently.
            _acerque[k] = t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        // Slow motion ramps over the last VentanaDrama frames (or the whole cut if shorter) and is
        // full on the last frame.
        int desde = Math.Max(0, n - 1 - VentanaDrama);
        int paso = Math.Max(1, n - 1 - desde);
        for (int k = desde; k < n; k++)
        {
            float t = Math.Clamp((k - desde) / (float)paso, 0f, 1f);
            _drama[k] = t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        // Two passes of a 13-frame average smooth the camera path more than one pass would.
        Alisar(_foco, 0, n);
        Alisar(_foco, 0, n);
        AlisarUno(_tope, 0, n, 6);
        AlisarUno(_acerque, 0, n, 6);
    }

    /// <summary>
    /// Mide cuánto se frena cada cuadro del corte, y hacia dónde apunta.
    /// Van en la misma pasada: el mismo cuchillo decide los dos.
    /// </summary>
    private void MedirElDrama()
    {
        int n = _hasta - _desde + 1;
        // No measurement is done here, so the arrays keep values from an earlier cut; Hay is
        // already false when n is below 2.
        if (n < 2)
            return;
        if (_drama.Length != n)
        {
            _drama = new float[n];
            _foco = new Vector2[n];
            _tope = new float[n];
            _cerca = new float[n];
            _acerque = new float[n];
        }
        Array.Fill(_drama, 0);
        Array.Fill(_tope, ZoomMaximo);
        Array.Fill(_cerca, float.MaxValue);
        Array.Fill(_acerque, 0);

        int primero = _grabados < Largo ? 0 : _proximo;

        int victima = QuienLaComio(primero);
        _victima = victima;
        // Without a victim the measurements stay at their fill values and _cuchilloDelGolpe keeps
        // its old value; the cut still plays.
        if (victima < 0) return;

        int ultimaVolando = -1;
        int volarDesde = -1;
        for (int k = 0; k < n; k++)
        {
            int l = (primero + _desde + k) % Largo;
            Vector2 m = _jugadores[l, victima].Pos;
            float d = float.MaxValue;
            _foco[k] = m;
            for (int i = 0; i < _cuchillos.GetLength(1); i++)
            {
                if (_cuchillos[l, i].Estado != EstadoCuchillo.Volando)
                    continue;
                float dd = Vector2.Distance(_cuchillos[l, i].Pos, m);
                if (dd >= d)
                    continue;
                d = dd;
                // En medio entre los dos.
                _foco[k] = (_cuchillos[l, i].Pos + m) * 0.5f;

                // Hasta qué punto se puede acercar sin cortar a ninguno.
                float ancho = MathF.Abs(_cuchillos[l, i].Pos.X - m.X) + 116f;
                float alto = MathF.Abs(_cuchillos[l, i].Pos.Y - m.Y) + 116f;
                _tope[k] = Math.Clamp(MathF.Min(Ajustes.AnchoArena / ancho, Camara.AltoVisible / alto), 1f, ZoomMaximo);
            }
            _cerca[k] = d;
            if (d < float.MaxValue)
            {
                // volarDesde marks the start of the last unbroken run of frames with a knife in
                // flight; a gap starts a new run.
                if (ultimaVolando != k - 1)
                    volarDesde = k;
                ultimaVolando = k;
            }
        }

        // El arma con la que mató tiene que haber volado un mínimo; si no,
        // no hay repetición.
        int soloDesde = VueloDelArmaQueMato(primero, n, victima);
        // Minimum flight in frames at 60 per second: 0.1 s gives 6 frames. This also drops the cut
        // when no knife was in flight near the end, since that returns 0.
        int vueloMinimo = (int)MathF.Round(SegundosMinimosDeVuelo * Ajustes.TicksPorSegundo);
        if (soloDesde < vueloMinimo)
        {
            Olvidar();
            return;
        }

        // Después del último vuelo la cámara se queda donde estaba.
        for (int k = ultimaVolando + 1; k < n; k++)
        {
            _foco[k] = _foco[ultimaVolando];
            _tope[k] = _tope[ultimaVolando];
        }

        // La cámara lenta entra a lo sumo VentanaDrama cuadros antes del
        // último vuelo y llega entera ahí.
        int desdeElLento = Math.Min(volarDesde, ultimaVolando - VentanaDrama);
        if (desdeElLento < 0)
            desdeElLento = 0;
        int paso = Math.Max(1, ultimaVolando - desdeElLento);
        float distanciaInicial = 0;
        // The first distance of the last flight run is the reference for zoom 0; the zoom grows as
        // the knife closes in.
        for (int k = volarDesde; k >= 0 && k <= ultimaVolando; k++)
        {
            if (_cerca[k] < float.MaxValue)
            {
                distanciaInicial = _cerca[k];
                break;
            }
        }

        for (int k = 0; k < n; k++)
        {
            float dd;
            if (k > ultimaVolando)
                dd = 1f;
            else if (k < volarDesde)
                dd = 0f;
            else if (_cerca[k] >= float.MaxValue)
                dd = 0f;
            else
                dd = distanciaInicial <= 1f ? 1f : Math.Clamp(1 - _cerca[k] / distanciaInicial, 0f, 1f);
            _acerque[k] = dd * dd * dd * (dd * (dd * 6f - 15f) + 10f);
        }

        for (int k = desdeElLento; k < n; k++)
        {
            float t = Math.Clamp((k - desdeElLento) / (float)paso, 0f, 1f);
            _drama[k] = t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        // Has to run before smoothing, since it rewrites the focus from the last flight frame
        // onward.
        BuscarElContacto(primero, n, victima, ultimaVolando);

        Alisar(_foco, desdeElLento, n);
        Alisar(_foco, desdeElLento, n);
        AlisarUno(_tope, 0, n, 6);
        // The zoom cap gets a second pass after the zoom curve is smoothed.
        AlisarUno(_acerque, 0, n, 2);
        AlisarUno(_tope, 0, n, 6);
    }

    /// <summary>
    /// Beyond 90 px between neighbouring frames the position counts as a jump (respawn, teleport)
    /// and is not interpolated, to avoid a visible slide.
    /// </summary>
    private static bool Cerca(Vector2 a, Vector2 b) => Vector2.DistanceSquared(a, b) < 90 * 90;

    /// <summary>
    /// Interpola el ángulo por el lado más corto de la vuelta.
    /// </summary>
    private static float LerpAngulo(float a, float b, float t)
    {
        // The C# % keeps the sign of the dividend, so d can fall in (-2π, 2π); the two corrections
        // bring it into [-π, π].
        float d = (b - a) % (MathF.PI * 2);
        if (d > MathF.PI) d -= MathF.PI * 2;
        if (d < -MathF.PI) d += MathF.PI * 2;
        return a + d * t;
    }

    /// <summary>
    /// A qué velocidad corre la repetición respecto de la partida: 1 sin
    /// frenar, `Lentitud` en lo más lento.
    /// </summary>
    public float Ritmo => Hay ? 1f - (1f - Lentitud) * Drama : 1f;

    /// <summary>El último cuadro del video, quieto un rato.</summary>
    public bool Congelado => _congelado > 0;

    /// <summary>
    /// Dónde queda el cuchillo clavado: sobre la víctima, un poco hacia el
    /// lado por donde entró.
    /// </summary>
    private Vector2 Clavarla(Simulacion sim, int k)
    {
        // At most 10 px from the victim's centre toward where the knife came from, or less if it
        // was already closer.
        float hasta = MathF.Min(10f, _distUltima);
        // Uses the live victim position when that index exists, otherwise the one saved at
        // contact.
        return (_victima >= 0 && _victima < sim.Jugadores.Length ? sim.Jugadores[_victima].Pos : _victimaFinal) + _dirEntrada * hasta;
    }

    private float _distUltima;

    private Vector2 _victimaFinal;
    private Vector2 _dirEntrada;
    private float _anguloClavado;

    /// <summary>
    /// Cuántos cuadros seguidos llevaba volando el arma que mató, buscada en
    /// los últimos tres cuadros entre los cuchillos ajenos que van hacia la
    /// víctima. Los del que ganó tienen preferencia.
    /// </summary>
    private int VueloDelArmaQueMato(int primero, int cuadros, int victima)
    {
        int arma = -1;
        int cuadroDelArma = -1;
        // Looks at the last three frames, newest first, and stops at the first frame with a
        // candidate: a flying knife within 120 px, not thrown by the victim and moving toward it.
        for (int k = cuadros - 1; k >= Math.Max(0, cuadros - 3) && arma < 0; k--)
        {
            int l = (primero + _desde + k) % Largo;
            Vector2 m = _jugadores[l, victima].Pos;
            float mejor = float.MaxValue;
            for (int i = 0; i < _cuchillos.GetLength(1); i++)
            {
                ref FotoCuchillo cuchillo = ref _cuchillos[l, i];
                if (cuchillo.Estado != EstadoCuchillo.Volando)
                    continue;
                Vector2 hacia = m - cuchillo.Pos;
                float d = hacia.Length();
                if (d >= 120f || cuchillo.Lanzador == victima || Vector2.Dot(cuchillo.Vel, hacia) < 0f)
                    continue;
                // Subtracting 10000 places any knife from the winner ahead of all others.
                float puntaje = cuchillo.Lanzador == _quienGano && _quienGano >= 0 ? d - 10000f : d;
                if (puntaje >= mejor)
                    continue;
                mejor = puntaje;
                arma = i;
                cuadroDelArma = k;
            }
        }
        if (arma < 0)
            return 0;

        int vuelo = 0;
        // Counts back from that frame while the same knife keeps flying; the count includes that
        // frame.
        for (int k = cuadroDelArma; k >= 0; k--)
        {
            int l = (primero + _desde + k) % Largo;
            if (_cuchillos[l, arma].Estado != EstadoCuchillo.Volando)
                break;
            vuelo++;
        }
        return vuelo;
    }

    /// <summary>
    /// El cuchillo que le pegó, tomado del último cuadro en que había uno
    /// volando: el más cercano de los que vuelan y, si no hay, el más cercano
    /// a menos de 48 px. De ahí sale la dirección por la que entró.
    /// </summary>
    private void BuscarElContacto(int primero, int n, int victima, int ultimaVolando)
    {
        _cuchilloDelGolpe = -1;
        int k0 = (primero + _desde + ultimaVolando) % Largo;
        Vector2 posVictima = _jugadores[k0, victima].Pos;
        // First pass: nearest flying knife. Second pass, only if there was none: nearest knife in
        // any state within 48 px.
        for (int r = 0; r < 2 && _cuchilloDelGolpe < 0; r++)
        {
            float d = float.MaxValue;
            for (int i = 0; i < _cuchillos.GetLength(1); i++)
            {
                if (r == 0 && _cuchillos[k0, i].Estado != EstadoCuchillo.Volando) continue;
                float dd = Vector2.Distance(_cuchillos[k0, i].Pos, posVictima);
                if (r == 1 && dd > 48f) continue;
                if (dd < d) { d = dd; _cuchilloDelGolpe = i; }
            }
        }
        if (_cuchilloDelGolpe < 0) return;

        Vector2 desdeVictima = _cuchillos[k0, _cuchilloDelGolpe].Pos - posVictima;
        // If the knife sits on the victim's centre there is no direction; the knife's own angle is
        // used instead, pointing back the way it was facing.
        if (desdeVictima.LengthSquared() < 0.01f)
        {
            float a = _cuchillos[k0, _cuchilloDelGolpe].Angulo;
            desdeVictima = -new Vector2(MathF.Cos(a), MathF.Sin(a)) * 16f;
        }
        _victimaFinal = posVictima;
        _dirEntrada = Vector2.Normalize(desdeVictima);
        _distUltima = desdeVictima.Length();
        // The embedded knife points into the victim, opposite the entry direction.
        _anguloClavado = MathF.Atan2(-_dirEntrada.Y, -_dirEntrada.X);
        for (int k = ultimaVolando; k < n; k++)
            _foco[k] = posVictima + _dirEntrada * 16f;
    }

    /// <summary>
    /// Promedio de la ventana de `radio` cuadros a cada lado, en cada punto.
    /// </summary>
    private static void AlisarUno(float[] valores, int desde, int hasta, int radio = 6)
    {
        // Reads from a copy so already-smoothed values do not feed into their neighbours. Near the
        // edges fewer samples are averaged, never divided by zero because the centre is always in
        // range.
        float[] viejos = (float[])valores.Clone();
        for (int i = desde; i < hasta; i++)
        {
            float s = 0;
            int c = 0;
            for (int j = -radio; j <= radio; j++)
            {
                int p = i + j;
                if (p < 0 || p >= viejos.Length) continue;
                s += viejos[p];
                c++;
            }
            valores[i] = s / c;
        }
    }

    /// <summary>
    /// Promedio de la ventana alrededor de cada posición.
    /// </summary>
    private static void Alisar(Vector2[] puntos, int desde, int hasta)
    {
        Vector2[] viejos = (Vector2[])puntos.Clone();
        for (int i = desde; i < hasta; i++)
        {
            Vector2 suma = Vector2.Zero;
            int c = 0;
            for (int j = -6; j <= 6; j++)
            {
                int k = i + j;
                if (k < 0 || k >= viejos.Length)
                    continue;
                suma += viejos[k];
                c++;
            }
            puntos[i] = suma / c;
        }
    }

    /// <summary>
    /// A quién se lo comió.
    ///
    /// Es el jugador que quedó afuera durante el corte. Si no hay uno solo,
    /// el más cercano a un cuchillo volando que no tiró él.
    /// </summary>
    private int QuienLaComio(int primero)
    {
        int inicio = (primero + _desde) % Largo;
        int fin = (primero + _hasta) % Largo;
        int quienCayo = -1;
        for (int i = 0; i < _jugadores.GetLength(1); i++)
        {
            // Only counts a player who was in at the start of the cut and out at the end.
            if (_jugadores[fin, i].Fuera && !_jugadores[inicio, i].Fuera)
            {
                // Dos afuera a la vez: no se elige uno al azar.
                if (quienCayo >= 0)
                {
                    // Two players knocked out: falls through to the nearest-knife rule.
                    quienCayo = -1;
                    break;
                }
                quienCayo = i;
            }
        }
        if (quienCayo >= 0)
            return quienCayo;

        float cercano = float.MaxValue;
        for (int i = 0; i < _cuchillos.GetLength(1); i++)
        {
            // The fallback looks only at the last frame; -1 if no knife is in flight there.
            if (_cuchillos[fin, i].Estado != EstadoCuchillo.Volando) continue;
            int lanzador = _cuchillos[fin, i].Lanzador;
            for (int j = 0; j < _jugadores.GetLength(1); j++)
            {
                if (j == lanzador) continue;
                float d = Vector2.Distance(_cuchillos[fin, i].Pos, _jugadores[fin, j].Pos);
                if (d >= cercano) continue;
                cercano = d;
                quienCayo = j;
            }
        }
        return quienCayo;
    }

    /// <summary>
    /// De vuelta al juego de verdad: nada que mostrar hasta el próximo corte.
    /// </summary>
    public void Olvidar()
    {
        _desde = _hasta = -1;
        _cursor = 0;
        _congelado = 0;
        _cuchilloDelGolpe = -1;
        Vueltas = 0;
    }

    public void Limpiar()
    {
        // Drops the recording but keeps the arrays; new frames overwrite the slots.
        _grabados = _proximo = 0;
        Olvidar();
    }

    /// <summary>
    /// Avanza el cursor según el tiempo de pantalla y la lentitud del cuadro.
    /// </summary>
    public bool Avanzar(float dt)
    {
        if (!Hay)
            return false;
        if (_congelado > 0)
        {
            // El desenlace se queda quieto un rato. Al vencerse vuelve a
            // empezar y se cuenta una vuelta más.
            _congelado -= dt;
            // The final frame holds for CongelaFinal seconds of screen time, then the cursor goes
            // back to the start.
            if (_congelado <= 0)
            {
                _cursor = 0;
                Vueltas++;
            }
            return true;
        }
        // La lentitud sale del mismo `Entre` que usan `Zoom` y `Foco`.
        _cursor += dt * Ajustes.TicksPorSegundo * (1f - (1f - Lentitud) * Drama);
        int n = _hasta - _desde;
        if (_cursor >= n)
        {
            // The cursor stops on the last frame and the hold begins.
            _cursor = n;
            _congelado = CongelaFinal;
        }
        return true;
    }

    /// <summary>
    /// Pone la simulación donde quedó el cursor, interpolando entre los
    /// dos cuadros de alrededor para que el avance sea continuo aunque la
    /// pantalla sea más rápida que la lógica.
    /// </summary>
    public void Aplicar(Simulacion sim)
    {
        if (!Hay)
            return;
        int primero = _grabados < Largo ? 0 : _proximo;
        int n = _hasta - _desde;

        float p = Math.Clamp(_cursor, 0, n);
        int i = (int)p;
        float f = p - i;
        int a = (primero + _desde + i) % Largo;
        // b stays within the cut; on the last frame a and b are the same slot.
        int b = (primero + _desde + Math.Min(i + 1, n)) % Largo;

        for (int k = 0; k < sim.Jugadores.Length && k < _jugadores.GetLength(1); k++)
        {
            ref FotoJugador a0 = ref _jugadores[a, k];
            ref FotoJugador b1 = ref _jugadores[b, k];
            // Interpolates only when the state did not change and no jump occurred; otherwise it
            // shows the earlier frame as it was.
            bool juntos = a0.Fuera == b1.Fuera && Cerca(a0.Pos, b1.Pos);
            sim.Jugadores[k].Pos = juntos ? Vector2.Lerp(a0.Pos, b1.Pos, f) : a0.Pos;
            sim.Jugadores[k].Mira = juntos ? LerpAngulo(a0.Mira, b1.Mira, f) : a0.Mira;
            sim.Jugadores[k].Fuera = a0.Fuera;
            sim.Jugadores[k].Cuchillo = a0.Cuchillo;
            sim.Jugadores[k].EsquiveRestante = a0.Esquive;
            sim.Jugadores[k].BloqueoRestante = a0.Bloqueo;
            sim.Jugadores[k].Inmunidad = a0.Inmunidad;
            sim.Jugadores[k].EscudoRestante = a0.Escudo;
            sim.Jugadores[k].PoderTipo = a0.PoderTipo;
            sim.Jugadores[k].PoderRestante = a0.PoderRestante;
            sim.Jugadores[k].PoderCargas = a0.PoderCargas;
            sim.Jugadores[k].LentoRestante = a0.Lento;
        }
        for (int k = 0; k < sim.Cuchillos.Length && k < _cuchillos.GetLength(1); k++)
        {
            ref FotoCuchillo a0 = ref _cuchillos[a, k];
            ref FotoCuchillo b1 = ref _cuchillos[b, k];
            Vector2 clavada = k == _cuchilloDelGolpe ? Clavarla(sim, k) : Vector2.Zero;
            // From the second-to-last frame on, the knife that hit is drawn at the embedded point,
            // not at its recorded position.
            Vector2 posB = k == _cuchilloDelGolpe && i + 1 >= n ? clavada : b1.Pos;
            Vector2 posA = k == _cuchilloDelGolpe && i >= n ? clavada : a0.Pos;
            bool clavado = k == _cuchilloDelGolpe && i + 1 >= n;
            bool juntos = a0.Estado == b1.Estado && Cerca(posA, posB);
            sim.Cuchillos[k].Pos = clavado ? posB : juntos ? Vector2.Lerp(posA, posB, f) : posA;
            sim.Cuchillos[k].Vel = juntos ? Vector2.Lerp(a0.Vel, b1.Vel, f) : a0.Vel;
            sim.Cuchillos[k].Angulo = juntos ? LerpAngulo(a0.Angulo, b1.Angulo, f) : a0.Angulo;
            float paso = Ajustes.GiroCuchillo * (a0.Ardiendo ? 2f : 1f);
            // While the knife flies, its spin counts back from the embedded angle at 28 rad/s (56
            // if burning), so that it lands exactly at that angle. Example: 30 frames left at
            // normal spin gives 14 rad before.
            sim.Cuchillos[k].Giro = k == _cuchilloDelGolpe && a0.Estado == EstadoCuchillo.Volando
                ? _anguloClavado - paso * ((n - (i + f)) / Ajustes.TicksPorSegundo) // hacia atrás desde el ángulo clavado, por el tiempo que queda
                : juntos ? LerpAngulo(a0.Giro, b1.Giro, f) : a0.Giro;
            sim.Cuchillos[k].Estado = a0.Estado;
            sim.Cuchillos[k].Grande = a0.Grande;
            sim.Cuchillos[k].Ardiendo = a0.Ardiendo;
            sim.Cuchillos[k].Encogiendo = a0.Encogiendo;
            sim.Cuchillos[k].Lanzador = a0.Lanzador;
        }
        if (sim.HayPelota && _pelota.Length == Largo)
        {
            ref FotoPelota a0 = ref _pelota[a];
            ref FotoPelota b1 = ref _pelota[b];
            bool juntos = Cerca(a0.Pos, b1.Pos);
            sim.Pelota.Pos = juntos ? Vector2.Lerp(a0.Pos, b1.Pos, f) : a0.Pos;
            sim.Pelota.Vel = juntos ? Vector2.Lerp(a0.Vel, b1.Vel, f) : a0.Vel;
            sim.Pelota.Duenio = a0.Duenio;
        }
    }

    /// <summary>
    /// Si está prendido, `Cortar` no arma ninguna repetición.
    /// </summary>
    public static bool SinClipDePrueba;

    private const int Anticipo = 180; // 3 s
    private const int AnticipoGol = 240;
}
