/*
 * Turns the simulation's state into one frame of the arena, and keeps the short-lived animation
 * state that the simulation does not carry. AvanzarAnimacion runs once per tick: it moves the
 * curtain, decides who is walking, spawns dodge ghosts and burning-knife echoes, senses the ball
 * touching bumpers and feeds trails into Efectos. Dibujar then draws the world in fixed layers
 * under the camera, followed by screen-space masks, the audience, the HUD and the curtain.
 * Per-player arrays are indexed by player slot and per-knife arrays by knife slot, so frames only
 * line up while the Simulacion keeps the same layout. ReiniciarAnimacion clears that state so the
 * next tick starts from scratch.
 */
using System.Numerics;
using Raylib_cs;

namespace Stab;

public sealed class Renderizador
{
    /// <summary>
    /// Shared particle and trail system: AvanzarAnimacion feeds it dust, wind and trails, and
    /// Dibujar draws it at several depths.
    /// </summary>
    public readonly Efectos Efectos = new Efectos();

    /// <summary>
    /// Rebuilt by Preparar at the start of each Dibujar, so any reads between frames see the
    /// previous frame's camera, shake included.
    /// </summary>
    public Camera2D Camara { get; private set; }

    /// <summary>
    /// Per-player animation state with eight slots each, indexed by player slot: last drawn
    /// position, a walk-cycle clock that only ever grows, and the debounced walking flag.
    /// </summary>
    private readonly Vector2[] _posAnterior = new Vector2[8];
    private readonly float[] _relojAnim = new float[8];
    private readonly bool[] _caminando = new bool[8];

    /// <summary>
    /// Afterimages left while a player dodges; each one stores everything needed to redraw that
    /// pose later without going back to the simulation.
    /// </summary>
    private readonly List<Fantasma> _fantasmas = new List<Fantasma>();
    /// <summary>
    /// Ghost-clock time at which each player may spawn the next ghost; 0 means the next ghost may
    /// spawn at once.
    /// </summary>
    private readonly float[] _proxFantasma = new float[8];
    /// <summary>
    /// Faded copies of burning knives in flight, spawned per knife slot on the ghost clock and aged
    /// out after Ajustes.DanoExtraRastroDura.
    /// </summary>
    private readonly List<EcoDeArma> _ecos = new List<EcoDeArma>();
    private readonly float[] _proxEco = new float[8];
    /// <summary>
    /// Distance walked and time elapsed since the last walking decision; they add up until
    /// Ajustes.VentanaAnimacion is reached and are then cleared.
    /// </summary>
    private readonly float[] _recorrido = new float[8];
    private readonly float[] _desdeLaMedida = new float[8];
    /// <summary>
    /// At one ghost every 0.025 s with a 0.20 s lifetime, a steady dodge keeps about eight ghosts
    /// per player on screen; each starts at alpha 0.55 and fades linearly.
    /// </summary>
    private const float PasoFantasma = 0.025f;
    private const float DuraFantasma = 0.20f;
    private const float AlfaFantasma = 0.55f;
    /// <summary>
    /// Private clock for ghosts and echoes; it only advances inside AvanzarAnimacion, so trails
    /// freeze while that method is not called.
    /// </summary>
    private float _relojFantasmas;
    /// <summary>
    /// False until the first AvanzarAnimacion after construction or reset; it keeps the zeroed
    /// _posAnterior from counting as a huge jump.
    /// </summary>
    private bool _iniciado;

    /// <summary>
    /// Snapshot of a dodging player; Nace is the ghost-clock time of its birth, and together with
    /// DuraFantasma it sets both fade and removal.
    /// </summary>
    private readonly record struct Fantasma(Vector2 Pos, float Mira, Color Tono, int Sombrero, float RelojAnim,
        bool Caminando, float Nace, bool ConCuchillo, float GiroCuchillo, int SkinCuchillo);

    /// <summary>
    /// Snapshot of a burning knife in flight; Escala is EspadonTamano for large knives and 1
    /// otherwise.
    /// </summary>
    private readonly record struct EcoDeArma(Vector2 Pos, float Giro, int Skin, float Escala, float Nace);

    /// <summary>
    /// Call once per tick, before Dibujar. Steps for each player: walking detection, dust and wind,
    /// ghost spawning and updating the previous position. After that come knife echoes and bumper
    /// sensing; then the ghost clock advances, expired ghosts and echoes are removed and trails are
    /// fed.
    /// </summary>
    public void AvanzarAnimacion(Simulacion sim, float dt)
    {
        // The curtain aims for closed when asked from outside, during the tutorial, or in round
        // mode between rounds while sim.Reloj is below 0.55 (the AlfaFantasma value); otherwise it
        // aims for open.
        float cortinaObjetivo = (CerrarCortina || CortinaDelTutorial ||
            (sim.Fase == FasePartida.EntreRondas && sim.Modo == ModoDeJuego.Rondas && sim.Reloj < AlfaFantasma)) ? 1f : 0f;
        // Moves at a constant 4.2 units per second toward the target, so a full close or open
        // takes about 0.24 s. Sign returns 0 once the value reaches the target, and Clamp absorbs
        // any overshoot.
        _cortina = Math.Clamp(_cortina + MathF.Sign(cortinaObjetivo - _cortina) * 4.2f * dt, 0f, 1f);
        for (int i = 0; i < sim.Jugadores.Length; i++)
        {
            // Skipped on the first tick, because _posAnterior still holds zeros and the distance
            // from the origin would read as movement.
            if (_iniciado)
            {
                _recorrido[i] += Vector2.Distance(sim.Jugadores[i].Pos, _posAnterior[i]);
                _desdeLaMedida[i] += dt;
                // Walking is decided from the average speed over a window instead of per frame.
                // Example: 30 units over a 0.1 s window gives a rate of 300.
                if (_desdeLaMedida[i] >= Ajustes.VentanaAnimacion)
                {
                    float ritmo = _recorrido[i] / _desdeLaMedida[i];
                    // Two thresholds give hysteresis: a walking player stays walking until the
                    // rate falls to VelocidadQuieto, and a standing one starts only above
                    // VelocidadCaminando, so when the two differ, small speed changes don't flip
                    // the state.
                    float umbral = _caminando[i] ? Ajustes.VelocidadQuieto : Ajustes.VelocidadCaminando;
                    _caminando[i] = ritmo > umbral;
                    _recorrido[i] = 0f;
                    _desdeLaMedida[i] = 0f;
                }
            }
            // Dust uses the raw movement since the last tick, but only while the debounced walking
            // flag is set.
            if (_caminando[i] && !sim.Jugadores[i].Fuera)
            {
                var movimiento = sim.Jugadores[i].Pos - _posAnterior[i];
                // Skips tiny or zero moves; normalizing a zero vector would give NaN.
                if (movimiento.LengthSquared() > 0.0001f)
                {
                    // Points opposite the movement, so dust and wind blow backwards. The dust
                    // spawns 8 units below Pos, near the feet.
                    var hacia = -Vector2.Normalize(movimiento);
                    bool tieneTurbos = sim.Jugadores[i].Tiene(Poder.Agilidad);
                    float intensidad = tieneTurbos
                        ? Ajustes.SeVa(sim.Jugadores[i].PoderRestante, Ajustes.AgilidadApaga)
                        : 0f;
                    Efectos.Polvo(i, sim.Jugadores[i].Pos + new Vector2(0, 8f), hacia, tieneTurbos, intensidad);
                    if (tieneTurbos)
                    {
                        Efectos.Viento(i, CentroDelCuerpo(sim.Jugadores[i]), hacia, intensidad);
                    }
                }
            }
            // Ghosts spawn only while a dodge is active; players marked Fuera leave none.
            if (sim.Jugadores[i].EsquiveRestante > 0f && !sim.Jugadores[i].Fuera)
            {
                // Spawning is paced on the ghost clock rather than per frame, so the ghost spacing
                // does not depend on frame rate.
                if (_relojFantasmas >= _proxFantasma[i])
                {
                    _proxFantasma[i] = _relojFantasmas + PasoFantasma;
                    bool conCuchillo = false;
                    float giroCuchillo = 0f;
                    int skinCuchillo = 0;
                    // Stores the first knife in the hand of this player, if any, so the ghost can
                    // show the blade.
                    for (int k = 0; k < sim.Cuchillos.Length; k++)
                    {
                        if (sim.Cuchillos[k].Estado == EstadoCuchillo.EnMano
                            && sim.Cuchillos[k].Lanzador == i)
                        {
                            conCuchillo = true;
                            giroCuchillo = sim.Cuchillos[k].Angulo;
                            skinCuchillo = sim.Cuchillos[k].Skin;
                            break;
                        }
                    }

                    _fantasmas.Add(new Fantasma(
                        sim.Jugadores[i].Pos, sim.Jugadores[i].Mira,
                        Paleta.Personaje(sim.Jugadores[i].Color).Tono,
                        sim.Jugadores[i].Sombrero, _relojAnim[i], _caminando[i],
                        _relojFantasmas,
                        conCuchillo, giroCuchillo, skinCuchillo));
                }
            }
            else
            {
                // Resetting to 0 lets the first ghost of the next dodge appear on its first tick.
                _proxFantasma[i] = 0f;
            }
            // Updated after the dust and ghost code, which both need the position from the
            // previous tick.
            _posAnterior[i] = sim.Jugadores[i].Pos;
            _relojAnim[i] += dt;
        }
        // Limited to the eight echo slots; knife slots past the eighth never leave echoes.
        for (int i = 0; i < sim.Cuchillos.Length && i < _proxEco.Length; i++)
        {
            var c = sim.Cuchillos[i];
            if (c.Ardiendo && c.Estado == EstadoCuchillo.Volando)
            {
                if (_relojFantasmas >= _proxEco[i])
                {
                    // Echoes are spaced by Ajustes.DanoExtraRastro seconds of ghost clock. Once a
                    // knife stops burning or stops flying, its slot resets to 0 so the next burn
                    // echoes at once.
                    _proxEco[i] = _relojFantasmas + Ajustes.DanoExtraRastro;
                    _ecos.Add(new EcoDeArma(c.Pos, c.Giro, c.Skin, c.Grande ? Ajustes.EspadonTamano : 1f,
                        _relojFantasmas));
                }
            }
            else
            {
                _proxEco[i] = 0f;
            }
        }
        // Runs before the ghost clock advances, with the same dt, so bumper flashes decay in step
        // with the rest of the tick.
        SentirRebotadores(sim, dt);
        // Advanced after spawning, so new ghosts carry this tick's birth time and start with a
        // full fade.
        _relojFantasmas += dt;
        // Walks backwards so that RemoveAt does not skip the element that shifts into the removed
        // index.
        for (int i = _fantasmas.Count - 1; i >= 0; i--)
        {
            if (_relojFantasmas - _fantasmas[i].Nace >= DuraFantasma)
            {
                _fantasmas.RemoveAt(i);
            }
        }
        for (int i = _ecos.Count - 1; i >= 0; i--)
        {
            if (_relojFantasmas - _ecos[i].Nace >= Ajustes.DanoExtraRastroDura) _ecos.RemoveAt(i);
        }
        Estelas(sim);
        _iniciado = true;
    }

    /// <summary>
    /// Feeds one trail sample per flying knife into Efectos, keyed by knife slot. AvanzarAnimacion
    /// calls it each tick, and it is public so other callers can feed trails too.
    /// </summary>
    public void Estelas(Simulacion sim)
    {
        for (int i = 0; i < sim.Cuchillos.Length; i++)
        {
            var c = sim.Cuchillos[i];
            if (c.Estado == EstadoCuchillo.Volando)
            {
                Color cola;
                // The colour of a knife without a valid thrower falls back to the blade colour of
                // its skin.
                if (c.Lanzador < 0 || c.Lanzador >= sim.Jugadores.Length)
                    cola = Paleta.Cuchillo(c.Skin).Hoja;
                else
                    cola = Paleta.Personaje(sim.Jugadores[c.Lanzador].Color).Tono;
                // A burning knife overrides both colours with the DanoExtra power colour and a
                // fire trail.
                if (c.Ardiendo) cola = Pinceles.ColorPoder(Poder.DanoExtra);
                Efectos.Estela(i, c.Pos, c.Vel, cola, c.Ardiendo ? Efectos.SaborDeCola.Fuego : Efectos.SaborDeCola.Normal);
                var aura = AuraDevolver(sim, c);
                if (aura is not null)
                {
                    // The Devolver aura runs as a second trail keyed at i + 8, apart from the
                    // plain trail's key i.
                    Efectos.Estela(i + 8, c.Pos, c.Vel, aura.Value, Efectos.SaborDeCola.Devolver);
                }
            }
        }
    }

    /// <summary>
    /// Draws the base gate of each crystal. While Avisando, descenso rises from 0 as the timer
    /// falls; for example, a timer at half of AvisoEscudo gives 0.5. The 0.01 floor stops a
    /// division by zero when the setting is 0.
    /// </summary>
    private static void DibujarEscudo(Simulacion sim, float tiempo)
    {
        for (int i = 0; i < sim.Cristales.Length && i < sim.Escudos.Length; i++)
        {
            // Any state other than Avisando draws the gate with descenso 0.
            float descenso = sim.Escudos[i] == EstadoEscudo.Avisando
                ? 1f - sim.EscudosReloj[i] / MathF.Max(0.01f, Ajustes.AvisoEscudo)
                : 0f;
            Pinceles.CompuertaEscudo(sim.Cristales[i], tiempo, descenso);
        }
    }

    /// <summary>
    /// Draws the raised part of each crystal, meaning its power piece and dome. Dibujar draws it
    /// late, after the held knives, so that it covers the players behind it.
    /// </summary>
    private static void DibujarCristalAlto(Simulacion sim, float tiempo)
    {
        for (int i = 0; i < sim.Cristales.Length && i < sim.Escudos.Length; i++)
        {
            var estado = sim.Escudos[i];
            // Relies on the enum order: only Subiendo and any states declared after it have a
            // raised crystal.
            if (estado < EstadoEscudo.Subiendo) continue;
            var donde = sim.Cristales[i];
            float creciendo = estado == EstadoEscudo.Subiendo
                ? 1f - sim.EscudosReloj[i] / MathF.Max(0.01f, Ajustes.SubidaEscudo)
                : 1f;
            // When PoderCristal is shorter than the crystal list, the piece falls back to Escudo.
            Poder pieza = i < sim.PoderCristal.Length ? sim.PoderCristal[i] : Poder.Escudo;
            Pinceles.PoderSuelto(donde, tiempo, creciendo, pieza);
            // The dome covers the piece in every raised state except Libre, which shows the piece
            // bare.
            if (estado != EstadoEscudo.Libre)
            {
                Pinceles.Cupula(donde, tiempo, creciendo);
            }
        }
    }

    /// <summary>
    /// Redraws one player completely (body, shield, power indicator, hand and held knife or guard)
    /// in the order the main pass uses. Dibujar calls it after DibujarCristalAlto for players
    /// standing in front of a crystal, so they appear over it.
    /// </summary>
    private void JugadorEntero(Simulacion sim, int i, float tiempo)
    {
        var j = sim.Jugadores[i];
        if (j.Fuera) return;
        Cuerpo(sim, i, tiempo);
        // EfectoEscudo returns a bool; when it returns false, the simpler EscudoPuesto shield is
        // drawn instead. The offset i * 0.77 staggers the animation between players.
        if (j.Escudo && !Pinceles.EfectoEscudo(CentroDelCuerpo(j), tiempo, j.EscudoRestante, i * 0.77f))
        {
            Pinceles.EscudoPuesto(j.Pos, tiempo, j.EscudoRestante);
        }
        // A power is shown while it has time left or charges left.
        if (j.PoderTipo != Poder.Ninguno && (j.PoderRestante > 0f || j.PoderCargas > 0))
        {
            Pinceles.PoderPuesto(j.Pos, tiempo, j.PoderTipo, j.PoderRestante, j.PoderCargas);
        }
        float escala = j.Porte;
        float niebla = TitileoChiquitin(j, tiempo);
        Pinceles.Mano(j.Pos, j.Mira, Paleta.ConAlfa(Paleta.Personaje(j.Color).Tono, niebla), escala);
        // Stops after the hand when the knife index is out of range or the knife is not in hand.
        if (j.Cuchillo < 0 || j.Cuchillo >= sim.Cuchillos.Length) return;
        var c = sim.Cuchillos[j.Cuchillo];
        if (c.Estado != EstadoCuchillo.EnMano) return;
        // While blocking, the guard pose replaces the normal grip.
        if (j.Bloqueando)
        {
            Guardia(j, c.Skin);
            return;
        }
        var mano = Pinceles.PuntoDeAgarre(j.Pos, j.Mira, escala);
        float a = (j.Tiene(Poder.Espadon) ? Ajustes.EspadonTamano : 1f) * escala;
        Pinceles.Cuchillo(mano, c.Angulo, Paleta.Cuchillo(c.Skin), false, a, niebla, true, false, false, false,
            AuraDevolver(sim, c));
        if (j.Tiene(Poder.DanoExtra))
        {
            FuegoEnElArma(mano, c, j.Mira, a, tiempo);
        }
    }

    /// <summary>
    /// Sets the body centre 15% of the body height above Pos, which sits at the feet; effects and
    /// power rings are placed here.
    /// </summary>
    private static Vector2 CentroDelCuerpo(DatosJugador j)
        => j.Pos - new Vector2(0, Pinceles.AltoCuerpo * 0.15f);

    /// <summary>
    /// Returns the Devolver power colour when the thrower of the knife holds that power, otherwise
    /// null. Callers pass the result straight through as an optional aura.
    /// </summary>
    private static Color? AuraDevolver(Simulacion sim, DatosCuchillo c)
        => c.Lanzador >= 0 && c.Lanzador < sim.Jugadores.Length && sim.Jugadores[c.Lanzador].Tiene(Poder.Devolver)
            ? Pinceles.ColorPoder(Poder.Devolver)
            : null;

    /// <summary>
    /// While Creciendo, alpha switches between 0.55 and 1 every PequeninParpadeo seconds. Example:
    /// with 0.1 and tiempo 0.25, the floor is 2, which is even, so 0.55.
    /// </summary>
    private static float TitileoChiquitin(DatosJugador j, float tiempo)
        => j.Creciendo && (int)(tiempo / Ajustes.PequeninParpadeo) % 2 == 0 ? AlfaFantasma : 1f;

    /// <summary>
    /// Places the fire effect halfway along the blade in the aim direction. When EfectoDano returns
    /// true, the HojaCaliente glow along the blade is skipped.
    /// </summary>
    private static void FuegoEnElArma(Vector2 mano, DatosCuchillo c, float mira, float grande, float tiempo)
    {
        float largo = Pinceles.LargoDelArma(Paleta.Cuchillo(c.Skin), grande);
        if (Pinceles.EfectoDano(mano + Angulos.ADireccion(mira) * (largo / 2f),
                c.Angulo, tiempo, grande)) return;
        Pinceles.HojaCaliente(mano, c.Angulo, tiempo, 0f, largo, 1f);
    }

    /// <summary>
    /// In this top-down view a larger Y is lower on screen and therefore nearer the viewer. A
    /// player counts as in front when their feet are below any raised crystal.
    /// </summary>
    private static bool DelanteDelCristal(Simulacion sim, int i)
    {
        float pies = sim.Jugadores[i].Pos.Y;
        for (int c = 0; c < sim.Cristales.Length && c < sim.Escudos.Length; c++)
        {
            if (sim.Escudos[c] < EstadoEscudo.Subiendo) continue;
            if (pies > sim.Cristales[c].Y) return true;
        }
        return false;
    }

    /// <summary>
    /// Either flag closes the curtain. AvanzarAnimacion combines them with the between-rounds rule
    /// and animates _cortina toward the result.
    /// </summary>
    public bool CerrarCortina;
    public bool CortinaDelTutorial;
    private float _cortina;

    /// <summary>
    /// True once the curtain is within 1% of fully closed.
    /// </summary>
    public bool CortinaCerrada => _cortina > 0.99f;
    public float Cortina => _cortina;
    /// <summary>
    /// A static copy of _cortina, written at the end of each Dibujar, for code that has no
    /// reference to this instance.
    /// </summary>
    public static float CortinaVista;
    /// <summary>
    /// Counts every call to DibujarElClavado; nothing in this class resets it.
    /// </summary>
    public static int CuadrosDeClavado;

    /// <summary>
    /// Does not touch _posAnterior, _relojAnim or _proxEco. Clearing _iniciado makes the next tick
    /// skip the distance step, which covers the stale positions.
    /// </summary>
    public void ReiniciarAnimacion()
    {
        _iniciado = false;
        _fantasmas.Clear();
        _ecos.Clear();
        for (int i = 0; i < _recorrido.Length; i++)
        {
            _proxFantasma[i] = 0f;
            _recorrido[i] = 0f;
            _desdeLaMedida[i] = 0f;
            _caminando[i] = false;
        }
    }

    /// <summary>
    /// Index of the pinned knife to draw separately, above players and hands, or -1 for none.
    /// DibujarCuchillos skips it, and ElGolpeadoEncima draws it again above the hit player.
    /// </summary>
    public int ClavadoEncima = -1;

    /// <summary>
    /// Fits the camera to the given size and adds the current shake from Efectos.
    /// </summary>
    public void Preparar(int ancho, int alto)
    {
        Camara = Stab.Camara.Ajustar(ancho, alto, Efectos.Sacudida);
    }

    /// <summary>
    /// The world layers inside ConCamara are drawn back to front: floor, walls, props, then
    /// crystals or pitch, shadows, echoes, loose knives, aim lines, ghosts, bodies, player effects,
    /// hands, held knives, raised crystals, effects, ball. Screen-space layers follow outside the
    /// camera.
    /// </summary>
    public void Dibujar(Simulacion sim, Vistazo v)
    {
        Preparar(Ui.Ancho, Ui.Alto);
        // Team tones are passed to Efectos before anything draws, so effects in this frame use the
        // current team colours.
        if (sim.PorEquipos)
        {
            Efectos.TonosEquipo(
                Paleta.Personaje(sim.ColoresEquipo[0]).Tono,
                Paleta.Personaje(sim.ColoresEquipo[1]).Tono);
        }
        // The DrawRenderBatchActive calls below submit everything queued so far before the next
        // layer is added.
        Lienzo.ConCamara(Camara, () =>
        {
            Pinceles.Piso(sim.Mapa, sim.Ronda);
            if (sim.HayPelota) DibujarPasto();
            Efectos.DibujarSuciedad();
            if (Pinceles.HayMarco)
                Pinceles.Paredes(sim.Mapa, sim.Ronda);
            else
                foreach (var pared in sim.Mapa.Paredes) Pinceles.Pared(pared);
            Efectos.DibujarPiso();
            Raylib_cs.Rlgl.DrawRenderBatchActive();
            for (int k = 0; k < sim.Props.Length; k++)
                if (!sim.Props[k].Roto) PincelesProps.Dibujar(sim.Props[k], v.Tiempo);
            // Without a ball, crystal gates are drawn; with a ball, the pitch, bumpers and both
            // goal shields are drawn instead.
            if (!sim.HayPelota)
            {
                DibujarEscudo(sim, v.Tiempo);
            }
            else
            {
                DibujarCancha(sim, v.Tiempo);
                DibujarRebotadores(sim, v.Tiempo);
                // A goal shield is drawn only while its timer is zero or below.
                for (int e = 0; e < 2; e++)
                {
                    if (sim.EscudoFutbolReloj[e] <= 0f)
                    {
                        Pinceles.Escudo(sim.EscudoFutbolPos(e), v.Tiempo, 1f);
                    }
                }
            }
            for (int i = 0; i < sim.Jugadores.Length; i++)
            {
                var j = sim.Jugadores[i];
                if (j.Fuera) continue;
                var tono = Paleta.Personaje(j.Color).Tono;
                // The shadow size breathes by ±6% at 2.2 rad/s, and the phase offset i * 1.7 keeps
                // players out of sync.
                float respira = 1f + 0.06f * MathF.Sin(v.Tiempo * 2.2f + i * 1.7f);
                var sombraDe = j.Pos + new Vector2(0f, Pinceles.AltoCuerpo * 0.38f);
                // Three soft rings with radii of 26, 39 and 52 times respira, flattened to 45%
                // height, with alphas of 0.20, 0.1375 and 0.075 after the 1.25 boost.
                for (int cap = 0; cap < 3; cap++)
                {
                    float radio = (26f + cap * 13f) * respira;
                    Raylib.DrawEllipse((int)j.Pos.X, (int)sombraDe.Y, radio, radio * 0.45f,
                        Paleta.ConAlfa(tono, (0.16f - cap * 0.05f) * 1.25f));
                }
            }
            Raylib_cs.Rlgl.DrawRenderBatchActive();
            // Echo alpha falls linearly from 1 at birth to 0 at DanoExtraRastroDura, scaled by
            // DanoExtraRastroAlfa.
            foreach (var rastro in _ecos)
            {
                float alfa = 1f - (_relojFantasmas - rastro.Nace) / Ajustes.DanoExtraRastroDura;
                if (alfa <= 0f) continue;
                Pinceles.Cuchillo(rastro.Pos, rastro.Giro, Paleta.Cuchillo(rastro.Skin), false,
                    rastro.Escala, Ajustes.DanoExtraRastroAlfa * alfa, true, true, false, false, null,
                    Pinceles.ColorPoder(Poder.DanoExtra));
            }
            // Draws flying, pinned and dropped knives; knives in hand are drawn later with their
            // owners.
            DibujarCuchillos(sim, v.Tiempo, ClavadoEncima);

            // With several local players, an aim line is drawn for each of the first Locales
            // slots; otherwise only for the viewer.
            if (v.MostrarMira && !v.Espectador && sim.Fase != FasePartida.Terminada)
            {
                if (v.Locales > 1)
                {
                    for (int i = 0; i < v.Locales && i < sim.Jugadores.Length; i++) DibujarMira(sim, i);
                }
                else DibujarMira(sim, v.Yo);
            }
            // Ghost alpha is 0.55 times the life left. Example: a ghost 0.1 s old has vida 0.5 and
            // alpha 0.275.
            foreach (var f in _fantasmas)
            {
                float vida = 1f - (_relojFantasmas - f.Nace) / DuraFantasma;
                if (vida <= 0f) continue;
                // Ghosts are drawn at scale 1 and never shown as hurt, so the afterimage ignores
                // size powers.
                float alfa = AlfaFantasma * vida;
                Pinceles.Jugador(f.Pos, f.Mira, Paleta.ConAlfa(f.Tono, alfa), f.Sombrero,
                    true, false, false, v.Tiempo, f.RelojAnim, f.Caminando,
                    false, 1f, 1f);
                if (f.ConCuchillo)
                {
                    var agarre = Pinceles.PuntoDeAgarre(f.Pos, f.Mira, 1f);
                    Pinceles.Cuchillo(agarre, f.GiroCuchillo, Paleta.Cuchillo(f.SkinCuchillo), false,
                        1f, alfa, true, false, false, false, null);
                }
            }
            // Ghosts are flushed before the bodies so that the bodies draw over them.
            Raylib_cs.Rlgl.DrawRenderBatchActive();
            for (int i = 0; i < sim.Jugadores.Length; i++)
                Cuerpo(sim, i, v.Tiempo);
            // This is the power pickup flash. As tomo goes from 1 to 0, the ring grows from 43.7
            // to 78.2 and fades. Example: at tomo 0.5, the ring radius is 60.95 and the filled
            // disc radius is 47.
            for (int i = 0; i < sim.Jugadores.Length; i++)
            {
                float tomo = Efectos.TomoPoder(i);
                if (tomo <= 0f || sim.Jugadores[i].Fuera) continue;
                var tono = Efectos.TonoPoder(i);
                var en = CentroDelCuerpo(sim.Jugadores[i]);
                // The inner ring radius is held at 1 or more, so the ring never turns inside out.
                float radio = 46f * (1.7f - tomo * 0.75f);
                Raylib.DrawCircleV(en, 34f + 26f * tomo,
                    Paleta.ConAlfa(tono, 0.38f * tomo));
                Raylib.DrawRing(en, MathF.Max(1f, radio - 5f * tomo - 2f),
                    radio, 0f, 360, 40, Paleta.ConAlfa(tono, tomo));
                Raylib.DrawCircleLines((int)en.X, (int)en.Y, radio,
                    Paleta.ConAlfa(Color.White, tomo * 0.7f));
            }
            // Shield, Devolver and slow effects sit above every body, so overlapping players don't
            // cover them.
            for (int i = 0; i < sim.Jugadores.Length; i++)
            {
                var j = sim.Jugadores[i];
                if (j.Fuera) continue;
                if (j.Escudo && !Pinceles.EfectoEscudo(CentroDelCuerpo(j), v.Tiempo, j.EscudoRestante, i * 0.77f))
                    Pinceles.EscudoPuesto(j.Pos, v.Tiempo, j.EscudoRestante);
                if (j.Tiene(Poder.Devolver))
                    Pinceles.EfectoDevolver(CentroDelCuerpo(j), v.Tiempo);
                if (j.LentoRestante > 0f)
                    Pinceles.EfectoLentin(CentroDelCuerpo(j), v.Tiempo, j.LentoRestante);
            }
            for (int i = 0; i < sim.Jugadores.Length; i++)
            {
                var j = sim.Jugadores[i];
                if (j.Fuera) continue;
                if (j.PoderTipo != Poder.Ninguno && (j.PoderRestante > 0f || j.PoderCargas > 0))
                    Pinceles.PoderPuesto(j.Pos, v.Tiempo, j.PoderTipo, j.PoderRestante, j.PoderCargas);
            }
            // Hands are drawn after all bodies and effects so that a grip stays visible even when
            // another player overlaps it.
            for (int i = 0; i < sim.Jugadores.Length; i++)
            {
                var j = sim.Jugadores[i];
                if (!j.Fuera) Pinceles.Mano(j.Pos, j.Mira,
                    Paleta.ConAlfa(Paleta.Personaje(j.Color).Tono, TitileoChiquitin(j, v.Tiempo)), j.Porte);
            }
            // The pinned knife is drawn above the hands.
            if (ClavadoEncima >= 0 && ClavadoEncima < sim.Cuchillos.Length) DibujarElClavado(sim, ClavadoEncima);
            var colorPelota = Color.White;
            // The ball takes on a blend of its owner's tone and white; with no owner it stays
            // white. Its trail is fed here, using the frame time.
            if (sim.HayPelota)
            {
                if (sim.Pelota.Duenio >= 0 && sim.Pelota.Duenio < sim.Jugadores.Length)
                {
                    colorPelota = Paleta.Mezclar(Paleta.Personaje(sim.Jugadores[sim.Pelota.Duenio].Color).Tono,
                        Color.White, 0.35f);
                }
                Efectos.EstelaPelota(sim.Pelota.Pos, sim.Pelota.Vel, colorPelota, Raylib.GetFrameTime());
            }
            // Held knives are found from the knife side through Lanzador, and a blocking owner
            // draws the guard pose instead of a grip.
            for (int i = 0; i < sim.Cuchillos.Length; i++)
            {
                var c = sim.Cuchillos[i];
                if (c.Estado != EstadoCuchillo.EnMano || c.Lanzador < 0 || c.Lanzador >= sim.Jugadores.Length) continue;
                var j = sim.Jugadores[c.Lanzador];
                if (j.Bloqueando)
                {
                    Guardia(j, c.Skin);
                    continue;
                }
                var escala = j.Porte;
                var mano = Pinceles.PuntoDeAgarre(j.Pos, j.Mira, escala);
                float a = (j.Tiene(Poder.Espadon) ? Ajustes.EspadonTamano : 1f) * escala;
                Pinceles.Cuchillo(mano, c.Angulo, Paleta.Cuchillo(c.Skin), false, a,
                    TitileoChiquitin(j, v.Tiempo), true, false, false, false,
                    AuraDevolver(sim, c));
                if (j.Tiene(Poder.DanoExtra))
                {
                    FuegoEnElArma(mano, c, j.Mira, a, v.Tiempo);
                }
            }
            // Players in front of a risen crystal are drawn a second time over it, so depth looks
            // right around the dome.
            if (!sim.HayPelota)
            {
                DibujarCristalAlto(sim, v.Tiempo);
                for (int i = 0; i < sim.Jugadores.Length; i++)
                    if (!sim.Jugadores[i].Fuera && DelanteDelCristal(sim, i))
                        JugadorEntero(sim, i, v.Tiempo);
            }
            // Effects, the ball and the announcements are drawn last in world space, over
            // everything else.
            Efectos.Dibujar();
            if (sim.HayPelota)
            {
                DibujarPelota(sim.Pelota, colorPelota, v.Tiempo);
            }
            Efectos.DibujarAnuncios();
        });
        // Marco and everything after it draw in screen space, outside the camera.
        Marco();
        if (v.MostrarHud) AvisoDeSangre(sim, v);
        // The audience uses its own framing from Camara.Encuadre instead of the gameplay camera.
        var vista = Stab.Camara.Encuadre(Ui.Ancho, Ui.Alto);
        Publico.Preparar(sim, vista, Ui.Ancho, Ui.Alto, Raylib.GetFrameTime());
        Publico.ConLaCamara(vista, () => Publico.Dibujar(v.Tiempo));
        Efectos.DibujarCelebracionGol();
        if (v.MostrarHud)
        {
            Hud.Flotantes(sim, Camara, v.Nombres, v.Espectador ? -1 : v.Yo, v.Duo);
            if (Tutorial.Muestra(Tutorial.PiezaHud.Arriba)) Hud.Dibujar(sim, v);
            else if (sim.Fase == FasePartida.CuentaRegresiva) Hud.SoloCuentaRegresiva(sim, v);
        }
        if (Tutorial.Corriendo && (sim.Fase == FasePartida.Jugando || sim.Fase == FasePartida.EntreRondas))
            Hud.Mision();
        // The curtain is drawn last, over the HUD.
        CortinaVista = _cortina;
        if (_cortina > 0.001f)
        {
            // Smoothstep easing, 3c² − 2c³. Example: c = 0.25 gives 0.156, and c = 0.5 gives 0.5,
            // so each panel reaches a quarter of the screen width.
            float suave = _cortina * _cortina * (3f - 2f * _cortina);
            float mitad = Ui.Ancho / 2f * suave;
            Raylib.DrawRectangle(0, 0, (int)mitad, Ui.Alto, Paleta.Fondo);
            // The right panel is one pixel wider to close any gap left by truncating mitad. Both
            // panels get a 4-pixel accent strip on their inner edge.
            Raylib.DrawRectangle(Ui.Ancho - (int)mitad, 0, (int)mitad + 1, Ui.Alto, Paleta.Fondo);
            Raylib.DrawRectangle((int)mitad - 4, 0, 4, Ui.Alto, Paleta.ConAlfa(Paleta.Acento, 0.9f));
            Raylib.DrawRectangle(Ui.Ancho - (int)mitad, 0, 4, Ui.Alto, Paleta.ConAlfa(Paleta.Acento, 0.9f));
        }
    }

    /// <summary>
    /// Two screen-space tints: a slow pulse while the watched player is on their last life, and a
    /// fast flicker scaled by recent damage. Nothing is drawn once the match has ended.
    /// </summary>
    private void AvisoDeSangre(Simulacion sim, Vistazo v)
    {
        if (sim.Fase == FasePartida.Terminada) return;
        // In duo view, the stronger damage value of player slots 0 and 1 is used.
        float herida = v.Duo ? MathF.Max(Efectos.Herido(0), Efectos.Herido(1)) : Efectos.Herido(v.Yo);
        // The last-life pulse applies only in Clasico and Supervivencia modes, when the watched
        // player (or either duo player) has exactly one life.
        bool ultimoAliento = sim.Modo is ModoDeJuego.Clasico or ModoDeJuego.Supervivencia
            && (v.Duo ? sim.Jugadores[0].Vidas == 1 || sim.Jugadores[1].Vidas == 1
                      : sim.Jugadores[v.Yo].Vidas == 1);
        if (ultimoAliento)
        {
            // The pulse runs at 3.4 rad/s, so vignette strength moves between 0.44 and 0.66.
            float pulsito = 0.5f + 0.5f * MathF.Sin(v.Tiempo * 3.4f);
            Pinceles.Vineta(Paleta.Peligro, 0.44f + pulsito * 0.22f);
        }
        if (herida > 0f)
        {
            // The flicker at 46 rad/s keeps between 24% and 100% of the damage value, which drives
            // the vignette (×0.8) and a full-screen wash (×0.13).
            float sangra = 0.62f + 0.38f * MathF.Sin(v.Tiempo * 46f);
            float fuerza = herida * sangra;
            Pinceles.Vineta(Paleta.Peligro, fuerza * 0.8f);
            Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Paleta.Peligro, fuerza * 0.13f));
        }
    }

    /// <summary>
    /// Masks the screen outside the arena with the background colour: the arena corners are
    /// projected to the screen and four bands are painted around them.
    /// </summary>
    private void Marco()
    {
        int w = Ui.Ancho, h = Ui.Alto;
        // The corners are world (0,0) and (AnchoArena, AltoVisible).
        var a = Raylib.GetWorldToScreen2D(Vector2.Zero, Camara);
        var b = Raylib.GetWorldToScreen2D(new Vector2(Ajustes.AnchoArena, Stab.Camara.AltoVisible), Camara);
        // Rounding inward and then moving 2 pixels inward lets the mask slightly overlap the arena
        // edge.
        int x1 = (int)MathF.Ceiling(a.X) + 2, y1 = (int)MathF.Ceiling(a.Y) + 2;
        int x2 = (int)MathF.Floor(b.X) - 2, y2 = (int)MathF.Floor(b.Y) - 2;
        y1 = Math.Clamp(y1, 0, h); y2 = Math.Clamp(y2, 0, h);
        x1 = Math.Clamp(x1, 0, w); x2 = Math.Clamp(x2, 0, w);
        // The bands are top, bottom, left and right; after clamping, a band outside the screen has
        // zero size.
        Raylib.DrawRectangle(0, 0, w, y1, Paleta.Fondo);
        Raylib.DrawRectangle(0, y2, w, h - y2, Paleta.Fondo);
        Raylib.DrawRectangle(0, 0, x1, h, Paleta.Fondo);
        Raylib.DrawRectangle(x2, 0, w - x2, h, Paleta.Fondo);
    }

    /// <summary>
    /// Per-bumper state with 16 slots: flash time left, and whether the ball was touching on the
    /// last tick.
    /// </summary>
    private readonly float[] _flashRebote = new float[16];
    private readonly bool[] _pegadoAlRebote = new bool[16];

    /// <summary>
    /// Flash timers decay by dt. A flash and sound fire only on the tick the ball first comes
    /// within 53 units, not on every tick of contact.
    /// </summary>
    private void SentirRebotadores(Simulacion sim, float dt)
    {
        var rebotes = sim.Mapa.Rebotes;
        for (int r = 0; r < rebotes.Length && r < _flashRebote.Length; r++)
        {
            // Decays even when no ball is present, so a running flash fades out.
            _flashRebote[r] = MathF.Max(0f, _flashRebote[r] - dt);
            if (!sim.HayPelota)
            {
                _pegadoAlRebote[r] = false;
                continue;
            }
            // Contact is measured from the ball centre to the bumper point.
            bool pegada = Vector2.Distance(sim.Pelota.Pos, rebotes[r]) < 53f;
            // Fires on the change from not touching to touching; staying in contact does not fire
            // again.
            if (pegada && !_pegadoAlRebote[r])
            {
                _flashRebote[r] = 0.35f;
                Sonidos.Reproducir("chispas");
            }
            _pegadoAlRebote[r] = pegada;
        }
    }

    /// <summary>
    /// Draws each bumper with its flash scaled to 0–1. Bumpers past the 16 tracked slots draw
    /// without a flash.
    /// </summary>
    private void DibujarRebotadores(Simulacion sim, float tiempo)
    {
        var rebotes = sim.Mapa.Rebotes;
        for (int r = 0; r < rebotes.Length; r++)
        {
            float flash = r < _flashRebote.Length
                ? Math.Clamp(_flashRebote[r] / 0.35f, 0f, 1f)
                : 0f;
            Pinceles.Rebotador(rebotes[r], tiempo, flash);
        }
    }

    private static void DibujarCancha(Simulacion sim, float tiempo)
    {
        float alto = Ajustes.AltoArena;
        // The goal mouth runs from one third to two thirds of AltoArena.
        float desde = alto / 3f;
        float largo = alto / 3f;
        float latido = 0.5f + 0.5f * MathF.Sin(tiempo * 2.4f);
        Color tonoA = Paleta.Personaje(sim.ColoresEquipo[0]).Tono;
        Color tonoB = Paleta.Personaje(sim.ColoresEquipo[1]).Tono;
        // latido runs from 0 to 1 at 2.4 rad/s, so bar alpha moves between 0.4 and 0.9.
        Raylib.DrawRectangle(50, (int)desde, 10, (int)largo, Paleta.ConAlfa(tonoA, 0.4f + latido * 0.5f));
        Raylib.DrawRectangle(1540, (int)desde, 10, (int)largo, Paleta.ConAlfa(tonoB, 0.4f + latido * 0.5f));
        float x1 = 78f, x2 = Ajustes.AnchoArena - x1;
        LineaDeGol(x1, desde, largo, tonoA, latido);
        LineaDeGol(x2, desde, largo, tonoB, latido);
    }

    /// <summary>
    /// Layers four strokes on the same segment, from 26 pixels wide and faint down to a 2-pixel
    /// white core, to build a glow.
    /// </summary>
    private static void LineaDeGol(float x, float desde, float largo, Color tono, float pulso)
    {
        var abajo = new Vector2(x, desde);
        var arriba = new Vector2(x, desde + largo);
        Raylib.DrawLineEx(abajo, arriba, 26f, Paleta.ConAlfa(tono, 0.18f + pulso * 0.22f));
        Raylib.DrawLineEx(abajo, arriba, 14f, Paleta.ConAlfa(tono, 0.30f + pulso * 0.35f));
        Raylib.DrawLineEx(abajo, arriba, 6f,
            Paleta.ConAlfa(Color.White, 0.75f + pulso * 0.25f));
        Raylib.DrawLineEx(abajo, arriba, 2f, Color.White);
    }

    private static void DibujarPasto()
    {
        float w = Ajustes.AnchoArena, h = Ajustes.AltoArena;
        Raylib.DrawRectangle(0, 0, (int)w, (int)h, Paleta.ConAlfa(new Color(58, 138, 58, 255), 0.45f));
        // Each stripe starts at a column boundary and is 100 pixels wide, whatever the tile size.
        for (int franja = 0; franja < Mapa.Columnas; franja += 4)
        {
            Raylib.DrawRectangle(franja * Ajustes.Azulejo, 0, 100, (int)h,
                Paleta.ConAlfa(new Color(96, 196, 96, 255), 0.10f));
        }
        var lineas = Paleta.ConAlfa(Color.White, 0.40f);
        float cx = w / 2f, cy = h / 2f;
        Raylib.DrawLineEx(new Vector2(cx, 50), new Vector2(cx, h - 50), 3f, lineas);
        Raylib.DrawCircleLines((int)cx, (int)cy, Ajustes.RadioCirculoCentral, lineas);
        Raylib.DrawCircleLines((int)cx, (int)cy, 106f, lineas);
        Raylib.DrawCircleV(new Vector2(cx, cy), 5f, lineas);
        Raylib.DrawRectangleLinesEx(new Rectangle(50, cy - 170, 190, 340), 3f, lineas);
        Raylib.DrawRectangleLinesEx(new Rectangle(w - 50 - 190, cy - 170, 190, 340), 3f, lineas);
    }

    /// <summary>
    /// Draws the ball: a pulsing glow, a drop shadow, a panelled body, a hub and rim, and a
    /// highlight.
    /// </summary>
    private static void DibujarPelota(DatosPelota p, Color tono, float tiempo)
    {
        float brillo = 0.85f + 0.15f * MathF.Sin(tiempo * 4f);
        // Four glow layers from the outside in, with radii of 3.2, 2.65, 2.1 and 1.55 times
        // RadioPelota, scaled by brillo (0.7 to 1.0).
        for (int c = 4; c >= 1; c--)
        {
            float radio = Ajustes.RadioPelota * (1f + c * 0.55f) * brillo;
            Raylib.DrawCircleV(p.Pos, radio, Paleta.ConAlfa(tono, 0.09f));
        }
        // A fixed 27.5-unit halo that does not depend on RadioPelota.
        Raylib.DrawCircleV(p.Pos, 27.5f, Paleta.ConAlfa(tono, 0.22f));
        float r = Ajustes.RadioPelota;
        // The panel angle in degrees comes from the position, so the panels appear to roll as the
        // ball moves without any spin state.
        float giro = p.Pos.X * 2.2f + p.Pos.Y * 1.3f;
        Raylib.DrawCircleV(p.Pos + new Vector2(2f, 3f), r, Paleta.ConAlfa(Color.Black, 0.35f));
        Raylib.DrawCircleV(p.Pos, r, Paleta.Texto);
        // Six 30° sectors start 60° apart, alternating the accent and danger colours. The 30° gaps
        // between them show the base colour.
        for (int f = 0; f < 6; f++)
        {
            float desde = giro + f * 60f;
            Raylib.DrawCircleSector(p.Pos, r * 0.92f, desde, desde + 30f, 10,
                f % 2 == 0 ? Paleta.Acento : Paleta.Peligro);
        }
        Raylib.DrawCircleV(p.Pos, r * 0.34f, Color.White);
        Raylib.DrawRing(p.Pos, r * 0.34f, r * 0.44f, 0f, 360, 24,
            Paleta.ConAlfa(Paleta.Fondo, 0.85f));
        Raylib.DrawRing(p.Pos, r * 0.92f, r, 0f, 360, 28,
            Paleta.ConAlfa(Paleta.Fondo, 0.9f));
        Raylib.DrawCircleLines((int)p.Pos.X, (int)p.Pos.Y, r, Paleta.ConAlfa(Color.Black, 0.7f));
        Raylib.DrawCircleV(p.Pos + new Vector2(-r * 0.34f, -r * 0.36f),
            r * 0.16f, Paleta.ConAlfa(Color.White, 0.75f));
    }

    /// <summary>
    /// Draws only the body of one player, checking the index first, with the debounced walk state
    /// and walk clock from AvanzarAnimacion.
    /// </summary>
    private void Cuerpo(Simulacion sim, int i, float tiempo)
    {
        if (i < 0 || i >= sim.Jugadores.Length) return;
        var j = sim.Jugadores[i];
        if (j.Fuera) return;
        Pinceles.Jugador(j.Pos, j.Mira, Paleta.Personaje(j.Color).Tono, j.Sombrero,
            j.Armado, sim.EsInvulnerable(i), j.EsquiveRestante > 0f,
            tiempo, _relojAnim[i], _caminando[i], true, j.Porte, TitileoChiquitin(j, tiempo));
    }

    /// <summary>
    /// Redraws the hit player's body and the pinned knife on top, with the camera moved by temblor
    /// for this draw only.
    /// </summary>
    public void ElGolpeadoEncima(Simulacion sim, float tiempo, int quien, Vector2 temblor)
    {
        // Camera2D is a struct, so changing this copy leaves Camara as it was.
        var camara = Camara;
        camara.Offset += temblor;
        Lienzo.ConCamara(camara, () =>
        {
            Cuerpo(sim, quien, tiempo);
            if (ClavadoEncima >= 0 && ClavadoEncima < sim.Cuchillos.Length)
                DibujarElClavado(sim, ClavadoEncima);
        });
    }

    /// <summary>
    /// Draws the impact hat under the current camera.
    /// </summary>
    public void SombreroEnElPiso()
        => Lienzo.ConCamara(Camara, Impacto.DibujarSombrero);

    /// <summary>
    /// Draws a small shadow under the pinned knife and the knife itself at its flight rotation
    /// Giro, and counts the call in CuadrosDeClavado.
    /// </summary>
    private static void DibujarElClavado(Simulacion sim, int k)
    {
        CuadrosDeClavado++;
        var c = sim.Cuchillos[k];
        var skin = Paleta.Cuchillo(c.Skin);
        Raylib.DrawEllipse((int)c.Pos.X, (int)c.Pos.Y, 7f, 5f, Paleta.ConAlfa(Color.Black, 0.5f));
        Pinceles.Cuchillo(c.Pos, c.Giro, skin, false, 1f, 1f, true, false, false, true);
    }

    /// <summary>
    /// Draws every knife except the saltar slot, according to its state. Knives in hand fall
    /// through the switch and are drawn later with their owners.
    /// </summary>
    private static void DibujarCuchillos(Simulacion sim, float tiempo, int saltar = -1)
    {
        for (int i = 0; i < sim.Cuchillos.Length; i++)
        {
            if (i == saltar) continue;
            var c = sim.Cuchillos[i];
            var skin = Paleta.Cuchillo(c.Skin);
            switch (c.Estado)
            {
                case EstadoCuchillo.Volando:
                    Pinceles.Cuchillo(c.Pos, c.Giro, skin, true,
                        c.Grande ? Ajustes.EspadonTamano : 1f, 1f,
                        true, true, false, false, AuraDevolver(sim, c));
                    // When EfectoDano returns false, a heat glow is drawn along the blade from −17
                    // to +17 units, times EspadonTamano for large knives.
                    if (c.Ardiendo && !Pinceles.EfectoDano(c.Pos, c.Giro, tiempo,
                            c.Grande ? Ajustes.EspadonTamano : 1f))
                    {
                        float a = 17f
                            * (c.Grande ? Ajustes.EspadonTamano : 1f);
                        Pinceles.HojaCaliente(c.Pos, c.Giro, tiempo, -a, a, 1f);
                    }
                    break;
                // Pinned and dropped knives get a beacon and a pickup marker; the marker's last
                // flag is true once DemoraRecoger has run out. Pinned knives also shrink through
                // PorteEncogiendo.
                case EstadoCuchillo.Clavado:
                    Faro(sim, c, tiempo);
                    Pinceles.SenalCuchillo(c.Pos, skin, tiempo, c.DemoraRecoger <= 0f);
                    Pinceles.Clavado(c.Pos, c.Angulo, skin, Pinceles.PorteEncogiendo(c.Encogiendo), AuraDevolver(sim, c));
                    break;
                case EstadoCuchillo.EnSuelo:
                    Faro(sim, c, tiempo);
                    Pinceles.SenalCuchillo(c.Pos, skin, tiempo, c.DemoraRecoger <= 0f);
                    Pinceles.Cuchillo(c.Pos, c.Angulo, skin, true, 1f, 1f, true, false, false, false,
                        AuraDevolver(sim, c));
                    break;
            }
        }
    }

    /// <summary>
    /// Draws the block pose from block progress t. During the first 28% the blade swings up and an
    /// arc opens; after that the blade trembles. A flash peaks at t = 0.28, and with Espadon the
    /// blade spins around the player.
    /// </summary>
    private static void Guardia(DatosJugador j, int skin)
    {
        // t goes from 0 at the start of the block to 1 when BloqueoRestante reaches 0.
        float t = Math.Clamp(1f - j.BloqueoRestante / Ajustes.DuracionBloqueo, 0f, 1f);
        float ahora = (float)Raylib.GetTime();
        // golpe covers the first 28% of the block, and subida eases it out cubically. Example: t =
        // 0.14 gives golpe 0.5 and subida 0.875.
        float golpe = Math.Clamp(t / 0.28f, 0f, 1f);
        float subida = 1f - MathF.Pow(1f - golpe, 3f);
        // After the swing, the blade wobbles by ±0.035 rad at 46 rad/s, using the raylib clock
        // rather than a passed time.
        float temblor = t > 0.28f
            ? MathF.Sin(ahora * 46f) * 0.035f
            : 0f;
        var arma = Paleta.Cuchillo(skin);
        var tono = arma.Hoja;
        var direccionMira = Angulos.ADireccion(j.Mira);
        bool conEspadon = j.Tiene(Poder.Espadon);
        float fuerza = subida * (1f - t * t * 0.75f);
        float grande = conEspadon ? Ajustes.EspadonTamano : 1f;
        // The arc spans ±90° around the aim, or ±180°, a full ring, with Espadon.
        float mitad = conEspadon ? MathF.PI : MathF.PI / 2f;
        float inicio = (j.Mira - mitad) * Raylib.RAD2DEG, fin = (j.Mira + mitad) * Raylib.RAD2DEG;
        // Ring radii scale with blade size. Example: a normal blade at full subida has inner
        // radius 28 and outer radius 49.
        float adentro = 24f * grande + 4f;
        float afuera = adentro + 16f + 5f * subida;
        Raylib.DrawRing(j.Pos, adentro, afuera, inicio, fin, 64, Paleta.ConAlfa(tono, 0.34f * fuerza));
        Raylib.DrawRing(j.Pos, afuera - 6f, afuera, inicio, fin, 64, Paleta.ConAlfa(Color.White, 0.75f * fuerza));
        Raylib.DrawRing(j.Pos, adentro, adentro + 3f, inicio, fin, 64,
            Paleta.ConAlfa(Color.White, 0.3f * fuerza));
        // The edge ticks at ±90° are drawn only for the half-ring; a full ring has no edges.
        if (!conEspadon)
        {
            foreach (float lado in new[] { -1f, 1f })
            {
                var d = Angulos.ADireccion(j.Mira + lado * MathF.PI / 2f);
                Raylib.DrawLineEx(j.Pos + d * adentro, j.Pos + d * (afuera + 4f),
                    2.5f, Paleta.ConAlfa(Color.White, 0.55f * fuerza));
            }
        }
        // Only Espadon spins, at 5.5 rad/s of raylib time; otherwise the blade points along the
        // aim.
        float remolino = conEspadon ? ahora * 5.5f : 0f;
        var direccionArma = conEspadon ? Angulos.ADireccion(j.Mira + remolino) : direccionMira;
        float giro = j.Mira + remolino + MathF.PI / 2f + (1f - subida) * 1.6f + temblor;
        float largo = (16.6f + 11f * subida) * grande;
        var centro = j.Pos + direccionArma * largo;
        // Until the swing nearly finishes, three fading copies trail behind the blade at subida
        // minus 0.13, 0.26 and 0.39, with alphas of 0.2, 0.133 and 0.067.
        if (subida < 0.98f)
        {
            for (int cola = 3; cola >= 1; cola--)
            {
                float eco = MathF.Max(0f, subida - cola * 0.13f);
                Pinceles.Cuchillo(j.Pos + direccionArma * ((16.6f + 11f * eco) * grande),
                    j.Mira + remolino + MathF.PI / 2f + (1f - eco) * 1.6f, arma,
                    false, grande, 0.2f * (4 - cola) / 3f, true, false, false, false);
            }
        }
        // The flash is limited to t between about 0.14 and 0.42.
        if (golpe > 0.55f && t < 0.42f)
        {
            // The flash size falls linearly with distance from t = 0.28. Example: t = 0.35 gives
            // 0.5.
            float destello = 1f - MathF.Abs(t - 0.28f) / 0.14f;
            if (destello > 0f)
            {
                Raylib.DrawCircleV(centro, 17f * destello, Paleta.ConAlfa(tono, 0.32f * destello));
                Raylib.DrawCircleV(centro, 9f * destello, Paleta.ConAlfa(Color.White, 0.7f * destello));
            }
        }
        Pinceles.Cuchillo(centro, giro, arma, false, grande, 1f, true, false, false, false);
    }

    /// <summary>
    /// Draws a pulsing beacon under a loose knife in its thrower's tone, or white when there is no
    /// valid thrower.
    /// </summary>
    private static void Faro(Simulacion sim, DatosCuchillo c, float tiempo)
    {
        // pulso runs from 0.2 to 1.0 at 5 rad/s and drives both the alpha and the ring radius.
        float pulso = 0.6f + 0.4f * MathF.Sin(tiempo * 5f);
        var tono = c.Lanzador >= 0 && c.Lanzador < sim.Jugadores.Length
            ? Paleta.Personaje(sim.Jugadores[c.Lanzador].Color).Tono : Color.White;
        float alfaBorde = 0.34f + 0.30f * pulso;
        Raylib.DrawCircleV(c.Pos, 52f, Paleta.ConAlfa(tono, 0.13f + 0.10f * pulso));
        Raylib.DrawCircleV(c.Pos, 38f, Paleta.ConAlfa(tono, 0.20f + 0.13f * pulso));
        Raylib.DrawCircleV(c.Pos, 26f, Paleta.ConAlfa(tono, 0.30f + 0.18f * pulso));
        Raylib.DrawCircleLines((int)c.Pos.X, (int)c.Pos.Y,
            36f + 5f * pulso, Paleta.ConAlfa(Color.Black, 0.35f));
        // Three outlines 0.8 units apart form one thicker ring.
        for (int r = 0; r < 3; r++)
            Raylib.DrawCircleLines((int)c.Pos.X, (int)c.Pos.Y,
                33.6f + r * 0.8f + 5f * pulso, Paleta.ConAlfa(tono, 0.8f + 0.2f * pulso));
        Raylib.DrawCircleLines((int)c.Pos.X, (int)c.Pos.Y, 32.6f + 5f * pulso,
            Paleta.ConAlfa(Paleta.Mezclar(tono, Color.White, 0.5f), alfaBorde));
    }

    /// <summary>
    /// Draws a dashed aim line up to 700 units long, starting 26 units ahead of the player and cut
    /// off at the nearest wall.
    /// </summary>
    private static void DibujarMira(Simulacion sim, int quien)
    {
        if (quien < 0 || quien >= sim.Jugadores.Length) return;
        var j = sim.Jugadores[quien];
        if (j.Fuera) return;
        var dir = Angulos.ADireccion(j.Mira);
        // The line starts 26 units out so that it leaves the player's body first.
        var desde = j.Pos + dir * 26f;
        var hasta = desde + dir * 700f;
        float masCerca = 1f;
        // Keeps the smallest hit fraction in [0, 1) across all walls; a negative result from
        // SegmentoContraRect is treated as no hit.
        foreach (var pared in sim.Mapa.Paredes)
        {
            float t = Colisiones.SegmentoContraRect(desde, hasta, pared, out _);
            if (t >= 0f && t < masCerca) masCerca = t;
        }
        // Cuts the segment to that fraction. Example: a hit at 0.4 leaves a 280-unit line.
        hasta = desde + (hasta - desde) * masCerca;
        var tono = sim.PorEquipos
            ? Paleta.Personaje(sim.ColoresEquipo[j.Equipo]).Tono
            : Paleta.Personaje(j.Color).Tono;
        var blanca = Paleta.Mezclar(tono, Color.White, 0.45f);
        // Without a knife, the whole line and marker drop to 40% alpha.
        float vivo = j.Armado ? 1f : 0.4f;
        Pinceles.LineaPunteada(desde, hasta, 8f, Paleta.ConAlfa(tono, 0.14f * vivo), 14f);
        Pinceles.LineaPunteada(desde, hasta, 5f, Paleta.ConAlfa(tono, 0.32f * vivo), 14f);
        Pinceles.LineaPunteada(desde, hasta, 2.6f, Paleta.ConAlfa(blanca, 0.95f * vivo), 14f);
        Raylib.DrawCircleV(hasta, 8f, Paleta.ConAlfa(tono, 0.18f * vivo));
        Raylib.DrawCircleLines((int)hasta.X, (int)hasta.Y, 6f, Paleta.ConAlfa(blanca, 0.9f * vivo));
        Raylib.DrawCircleLines((int)hasta.X, (int)hasta.Y, 5f, Paleta.ConAlfa(blanca, 0.9f * vivo));
    }
}
