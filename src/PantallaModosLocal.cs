/*
 * Runs the lobby for a local match. Six seat cards each hold nothing, a bot, or a human on the
 * keyboard or on a gamepad. A top bar picks the mode and arena, team chips open a colour palette,
 * and an exit prompt can sit over everything, all drawn and handled together each tick. Correr is
 * the per-tick entry: CorrerSala applies the one-shot preview flags, then runs either the arena
 * picker or Sala, and lays the exit confirmation over Sala's output. The lowest human seat acts as
 * master and steers bot cards and shared settings, while TomarA lets each device's confirm press
 * act only once per tick. When every seated human is ready, or on request with only bots, Empezar
 * turns the seat arrays into player, team and controller lists for Juego.EmpezarModoLocal.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Stab;

// Pantalla de partida local. Usa el mismo mecanismo que la sala online (tarjetas, modos,
// mapas), arranca en vacío y manda Juego.EmpezarModoLocal, que no pasa por el motor online.
public sealed class PantallaModosLocal
{
    /// <summary>
    /// Holds a ModoDeJuego value as an int and starts at 0. CambiarModo, ModoInicial and the
    /// Equipos-to-EquiposTrio swap in CorrerSala rewrite it. CupoModal, ItemsDe and Empezar all
    /// read it.
    /// </summary>
    private int _modo;

    // Plano de control para la vista previa.
    public static bool ArrancarConTeclado, ArrancarConPaleta, ArrancarEnArena, ArrancarBuscando;
    /// <summary>
    /// CorrerSala reads this once. A value of 0 or more is clamped to 0..5 and becomes the mode,
    /// then the field goes back to -1 so later ticks keep whatever the players pick.
    /// </summary>
    public static int ModoInicial = -1;
    // Cuántos bots agregar al entrar.
    public static int BotsDePrueba;
    // Arranca la partida en cuanto hay 2 bots, sin esperar a nadie.
    public static bool SoloBotsDePrueba;
    // Muestra los glifos del mando aunque no haya uno conectado.
    public static bool MandoDePrueba;
    // Abre el modal de confirmación de salida.
    public static bool SalirDePrueba;
    // Toma la sala con el mando 0.
    public static bool MasterConMando;
    // Marca como listo al asiento 0.
    public static bool ListoDePrueba;
    // Abre el teclado del asiento 0 sobre su nombre.
    public static bool EscribirDePrueba;
    // Con EscribirDePrueba: abre la libreta de nombres en vez del teclado.
    public static bool LibretaDePrueba;


    /// <summary>
    /// When 0 or more, CorrerSala shows the rules tooltip for that mode at the end of every tick.
    /// Unlike the one-shot flags, it is never cleared here.
    /// </summary>
    public static int TipDePrueba = -1;

    // Qué tarjeta queda con el foco del mando.
    public static int FocoDePrueba = -1;

    // En qué tarjeta queda el master sin entrar en ella; -3 es la barra de equipos.
    public static int CartaDePrueba = int.MinValue;
    /// <summary>
    /// Together with EscribirDePrueba, queues the first notebook name for deletion so the delete
    /// question opens at once. It only does so when the notebook has at least one name.
    /// </summary>
    public static bool BorrarDePrueba;
    /// <summary>
    /// The fallback navigator, used when there is no master or the master's own navigator is null.
    /// It advances once per tick at the top of CorrerSala, as does _navTec.
    /// </summary>
    private readonly Navegador _nav = Navegador.Global();
    /// <summary>
    /// Navigator for the keyboard owner's seat (_duenoEn). Every branch that finds the owner's
    /// device picks this instead of an entry of _navs.
    /// </summary>
    private readonly Navegador _navTec = Navegador.DeTeclado();
    /// <summary>
    /// Chosen map indices into Mapa.Disenos. Football keeps its own pitch in _cancha apart from the
    /// arena for other modes. -1 means random: it shows as a question mark and is passed unchanged
    /// to EmpezarModoLocal.
    /// </summary>
    private int _arena = -1;
    private int _cancha = -1;
    /// <summary>
    /// The 36 keys of the on-screen keyboard. The grid's row count comes from this length, so more
    /// characters means more rows.
    /// </summary>
    private const string LetrasNombre = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
    private const int LargoNombre = 10;
    /// <summary>
    /// Occupancy for the six cards. Only seats below CupoModal are drawn or counted, and
    /// ReencajarPorCupo empties the ones past the cupo when the mode shrinks it.
    /// </summary>
    private readonly Ocupa[] _asiento = new Ocupa[6];
    private enum Ocupa
    {
        Vacio,
        Bot,
        Humano
    }

    /// <summary>
    /// Team per seat, always 0 or 1. It is flipped with ^= 1, and VaciarSala resets it to alternate
    /// 0,1,0,1 across the seats.
    /// </summary>
    private readonly byte[] _equipos = new byte[6];
    /// <summary>
    /// Ready flag per seat. MarcarListo and DesmarcarListo only act on a real change, so sounds and
    /// the flash fire once.
    /// </summary>
    private readonly bool[] _listo = new bool[6];
    /// <summary>
    /// Index into that seat's ItemsDe list. Sala clamps it every tick, because the list changes
    /// with the seat type and the mode.
    /// </summary>
    private readonly int[] _focoTarjeta = new int[6];
    /// <summary>
    /// Stays false until the seat's stick first moves, so no row looks focused before the player
    /// starts using the pad.
    /// </summary>
    private readonly bool[] _navego = new bool[6];
    /// <summary>
    /// Bot looks per seat. They outlive an emptied seat, but PonerBot and VaciarSala overwrite
    /// them.
    /// </summary>
    private readonly Aspecto[] _pintasBot = new Aspecto[6];
    private readonly Dificultad[] _dificultadBot = new Dificultad[6];
    /// <summary>
    /// 0 while the master moves among cards and 2 while on the team colour bar. Only these two
    /// values are ever set here.
    /// </summary>
    private int _masterZona;
    /// <summary>
    /// Which of the two team chips is highlighted on the bar. NavegarMaster clamps it to 0..1.
    /// </summary>
    private int _selPie;
    /// <summary>
    /// Guest names per seat. They come from the card keyboard, the notebook or NombresBot, and
    /// typing caps them at LargoNombre characters.
    /// </summary>
    private readonly string[] _nombreInv = new string[6];
    /// <summary>
    /// True while the seat's card shows the name keyboard, or the notebook, instead of its rows.
    /// Sala skips the rows with continue while it is set.
    /// </summary>
    private readonly bool[] _escribiendo = new bool[6];
    /// <summary>
    /// Keyboard cursor. Row 0 is the saved-names button, rows 1.. hold the letters, then come
    /// BORRAR/ESPACIO/OK and finally GUARDAR NOMBRES.
    /// </summary>
    private readonly int[] _tecFila = new int[6];
    private readonly int[] _tecCol = new int[6];
    /// <summary>
    /// Switches the keyboard area to the saved-names list. _libretaSel is the highlighted name
    /// there.
    /// </summary>
    private readonly bool[] _verLibreta = new bool[6];
    private readonly int[] _libretaSel = new int[6];
    /// <summary>
    /// Name waiting for the delete question, empty when there is none. LibretaDeCarta shows
    /// PreguntaDeBorrado instead of the list while it is set.
    /// </summary>
    private readonly string[] _porBorrar = new string[6];
    /// <summary>
    /// Seconds the BORRAR key has been held. _avisoGuardado counts down the green GUARDADO flash
    /// after a save.
    /// </summary>
    private readonly float[] _borrandoDesde = new float[6];
    private readonly float[] _avisoGuardado = new float[6];
    /// <summary>
    /// The kinds of row a card can show. ItemsDe picks which appear and in what order, and the row
    /// heights in Sala depend on the kind.
    /// </summary>
    private enum Item
    {
        Color,
        Cuchillo,
        Sombrero,
        Equipo,
        Nombre,
        Listo,
        Dificultad,
        Quitar
    }

    // En qué tarjeta está el master: -1, la suya.
    private int _masterEn = -1;
    /// <summary>
    /// True when the master's pad drives the rows of the card it is on. False when the pad moves
    /// between cards, which NavegarMaster handles.
    /// </summary>
    private bool _masterDentro = true;
    /// <summary>
    /// Set once a team colour is picked from the palette. From then on SortearColoresSiNadieEligio
    /// leaves the two colours alone.
    /// </summary>
    private bool _colorEqElegido;
    /// <summary>
    /// One palette index per team. The palette refuses to give one team the other team's colour.
    /// </summary>
    private readonly int[] _colorEq = Paleta.SortearColoresDeEquipo();
    /// <summary>
    /// The team whose colour palette is open, or -1 when it is closed.
    /// </summary>
    private int _paletaEq = -1;
    /// <summary>
    /// Guest looks per seat. They are seeded from PerfilLocal and written back there whenever a
    /// guest changes one.
    /// </summary>
    private readonly Aspecto[] _pintasInv = new Aspecto[6];
    /// <summary>
    /// Gamepad id per seat. -1 means the seat has no pad, which is the case for the keyboard owner.
    /// </summary>
    private readonly int[] _pad = new int[6];
    /// <summary>
    /// Seat held by the keyboard owner, whose look and name come from Juego rather than the guest
    /// arrays. -1 when the keyboard has not joined.
    /// </summary>
    private int _duenoEn = -1;
    /// <summary>
    /// The mode VaciarSala last built the room for. -1 forces a rebuild on the next ArmarDefaults.
    /// </summary>
    private int _modoArmado = -1;
    /// <summary>
    /// One gamepad navigator per seat. Sala rebuilds it whenever _pad differs from _padPrevio.
    /// </summary>
    private readonly Navegador[] _navs = new Navegador[6];
    /// <summary>
    /// -99 never equals -1 or a pad id, so it forces Sala to rebuild that seat's navigator on the
    /// next tick.
    /// </summary>
    private readonly int[] _padPrevio = [-99, -99, -99, -99, -99, -99];
    /// <summary>
    /// While true the exit confirmation is open, Navegador.Silencio is set during Sala, and Puntero
    /// stays off-screen.
    /// </summary>
    private bool _confirmarSalir;
    /// <summary>
    /// The mode whose rules tooltip TipDeModo draws this tick. It is set on hover and cleared after
    /// drawing.
    /// </summary>
    private int _tipModo = -1;
    /// <summary>
    /// Eased scale for each of the five ModosLocales buttons, indexed by button position and not by
    /// mode value.
    /// </summary>
    private readonly float[] _escalaModo = [1f, 1f, 1f, 1f, 1f];
    /// <summary>
    /// Indexed by seat and carousel kind (0 colour, 1 knife, 2 hat). The value is the slide offset
    /// in option slots, which Carrusel eases back to 0.
    /// </summary>
    private readonly float[,] _desliz = new float[6, 3];
    /// <summary>
    /// Eased hover scale per seat and carousel kind. 0 means never drawn, and Carrusel starts it at
    /// 1.
    /// </summary>
    private readonly float[,] _escalaPinta = new float[6, 3];
    /// <summary>
    /// Eased scales of the ready and dice buttons. Like _escalaPinta, a 0 is read as never drawn.
    /// </summary>
    private readonly float[] _escalaListo = new float[6];
    private readonly float[] _escalaDado = new float[6];
    /// <summary>
    /// Dice roll time per seat, from 1 down to 0. _enDado is true when the master's focus sits on
    /// the dice rather than on the difficulty levels.
    /// </summary>
    private readonly float[] _tirada = new float[6];
    private readonly bool[] _enDado = new bool[6];
    /// <summary>
    /// Pop ring strength per seat and carousel kind. Festejar sets it to 1 and Carrusel fades it.
    /// </summary>
    private readonly float[,] _pop = new float[6, 3];
    /// <summary>
    /// Ready flash per seat. MarcarListo sets it to 1 and LuzDeListo fades it.
    /// </summary>
    private readonly float[] _luzListo = new float[6];
    /// <summary>
    /// Each card's tint from this tick. The ready lights reuse it once all cards have been drawn.
    /// </summary>
    private readonly Color[] _tonoCarta = new Color[6];
    /// <summary>
    /// Confirm presses already used this tick, indexed by pad + 1. The keyboard (-1) is slot 0 and
    /// pads 0 to 3 are slots 1 to 4.
    /// </summary>
    private readonly bool[] _aTomado = new bool[5];
    /// <summary>
    /// The palette is driven by the master's pad, and _paletaSel is the highlighted colour.
    /// _paletaSalto skips input on the tick the palette opens.
    /// </summary>
    private bool _paletaConMando;
    private int _paletaSel;
    private bool _paletaSalto;
    /// <summary>
    /// When true, Puntero reports an off-screen point so hover and clicks miss. Sala sets it around
    /// regions the mouse must not operate.
    /// </summary>
    private bool _mouseMudo;
    /// <summary>
    /// Width of the arena box at the right of the top bar. BarraDeArriba and TipDeModo both reserve
    /// it when laying out the mode buttons.
    /// </summary>
    private const float AnchoArena = 344f;
    // El verde del listo.
    private static readonly Color Bien = new(96, 190, 96, 255);
    /// <summary>
    /// Accent that Carrusel uses for its halo and pop ring. Sala sets it to the card tint before
    /// drawing a human's rows.
    /// </summary>
    private Color _tonoPinta = Color.White;
    /// <summary>
    /// Set per card in Sala when the card is at least 500 px wide. Carrusel then shows three
    /// options per side instead of two and spaces them wider.
    /// </summary>
    private bool _cartaAncha;

    /// <summary>
    /// Footer hints. The first two only make sense inside a card, so AyudaDelMando drops them when
    /// no human is seated. A '|' separates glyphs drawn side by side.
    /// </summary>
    private static readonly (string Botones, string Texto)[] AtajosDelPie =
    [
        ("A", "CONFIRMAR"), ("B", "RETROCEDER"), ("Y", "CAMBIAR MAPA"), ("LT|RT", "CAMBIAR DE MODO")
    ];

    /// <summary>
    /// The modes offered locally, in button order. LT/RT and the number keys 1 to 5 step through
    /// this list.
    /// </summary>
    private static readonly int[] ModosLocales =
        [
            (int)ModoDeJuego.Clasico, (int)ModoDeJuego.Supervivencia, (int)ModoDeJuego.EquiposTrio,
            (int)ModoDeJuego.Futbol, (int)ModoDeJuego.Rondas
        ];

    /// <summary>
    /// The map picker shown in the arena modal. AbrirArena resets it and sets it to pitches only
    /// for football.
    /// </summary>
    private readonly SelectorMapas _selectorArena = new();
    private bool _modalArena;
    /// <summary>
    /// True when no human seat below the cupo is still unready. With no humans it is also true, so
    /// Sala also checks Humanos &gt; 0 before starting.
    /// </summary>
    private bool TodosListos
    {
        get
        {
            for (var s = 0; s < CupoModal; s++)
                if (_asiento[s] == Ocupa.Humano && !_listo[s])
                    return false;
            return true;
        }
    }

    /// <summary>
    /// Rerolls the two team colours only while nobody has picked one, so a colour chosen in the
    /// palette survives room resets.
    /// </summary>
    private void SortearColoresSiNadieEligio()
    {
        if (_colorEqElegido) return;
        var colores = Paleta.SortearColoresDeEquipo();
        _colorEq[0] = colores[0];
        _colorEq[1] = colores[1];
    }

    // El mouse, o un punto fuera de pantalla si está mudo o se confirma la salida.
    private Vector2 Puntero => _mouseMudo || _confirmarSalir ? new Vector2(-9999, -9999) : Ui.Mouse;
    /// <summary>
    /// Player slots for the current mode, capped at the six cards.
    /// </summary>
    private int CupoModal => Math.Min(6, ModosDeJuego.Cupo((ModoDeJuego)_modo));
    /// <summary>
    /// Humans below the cupo. Sala compares it with the cupo to refuse new pads once the room is
    /// full.
    /// </summary>
    private int Humanos
    {
        get
        {
            var n = 0;
            for (var s = 0; s < CupoModal; s++)
                if (_asiento[s] == Ocupa.Humano)
                    n++;
            return n;
        }
    }

    /// <summary>
    /// Bots below the cupo. Two of them are enough for the bots-only button and for
    /// SoloBotsDePrueba.
    /// </summary>
    private int Bots
    {
        get
        {
            var n = 0;
            for (var s = 0; s < CupoModal; s++)
                if (_asiento[s] == Ocupa.Bot)
                    n++;
            return n;
        }
    }

    /// <summary>
    /// The master is the lowest human seat below the cupo, so the role passes on as soon as that
    /// human leaves. -1 when there are no humans.
    /// </summary>
    private int Master
    {
        get
        {
            for (var s = 0; s < CupoModal; s++)
                if (_asiento[s] == Ocupa.Humano)
                    return s;
            return -1;
        }
    }

    /// <summary>
    /// Draws a seat's ready button and returns true only on a left click over it. Start and confirm
    /// presses are handled by the callers.
    /// </summary>
    private bool BotonListo(Rectangle caja, bool listo, bool foco, int asiento, float dt)
    {
        var encima = CheckCollisionPointRec(Puntero, caja);
        // A 0 means the button was never drawn, so it starts at 1. The scale then eases toward
        // 1.16 on focus or hover. At 60 fps dt*14 is about 0.23, so about a quarter of the gap
        // closes each frame.
        ref var e = ref _escalaListo[asiento];
        if (e <= 0) e = 1f;
        e += ((foco || encima ? 1.16f : 1f) - e) * MathF.Min(1f, dt * 14f);
        // Grows the box around its centre. With e = 1.16, a 100-wide box moves 8 px left and
        // becomes 116 wide.
        caja = new Rectangle(
            caja.X - caja.Width * (e - 1) / 2f, caja.Y - caja.Height * (e - 1) / 2f, caja.Width * e, caja.Height * e);

        // Listo: la barra respira en verde. Si no, una franja de luz la cruza de vez en cuando.
        var tiempo = (float)GetTime() + asiento * 0.37f;
        // Each seat's clock is shifted by 0.37 s so neighbouring cards don't pulse in step. When
        // ready, the fill alpha swings between 0.42 and 0.58.
        if (listo)
        {
            var vaiven = 0.5f + 0.5f * MathF.Sin(tiempo * 3.4f);
            DrawRectangleRec(caja, Paleta.ConAlfa(Bien, 0.42f + 0.16f * vaiven));
            DrawRectangleLinesEx(new Rectangle(
                    caja.X - 2, caja.Y - 2, caja.Width + 4, caja.Height + 4), 2f, Paleta.ConAlfa(Bien, 0.5f + 0.5f * vaiven));
        }
        else
        {
            DrawRectangleRec(caja, Paleta.ConAlfa(Bien, encima ? 0.22f : 0.08f));
            // The light sweep repeats every 2.4 s. cx travels from 50 px left of the box to 50 px
            // past its right edge, and three centred strips 30, 21 and 12 px wide, each clipped to
            // the box, stack into a brighter core.
            var cruce = tiempo % 2.4f / 2.4f;
            var cx = caja.X - 50 + cruce * (caja.Width + 100);
            for (var tramo = 0; tramo < 3; tramo++)
            {
                var ancho = 30f - tramo * 9f;
                var a = MathF.Max(caja.X + 1, cx - ancho / 2f);
                var b = MathF.Min(caja.X + caja.Width - 1, cx + ancho / 2f);
                if (b <= a) continue;
                DrawRectangleRec(
                    new Rectangle(a, caja.Y + 1, b - a, caja.Height - 2), Paleta.ConAlfa(Bien, 0.07f));
            }

            DrawRectangleLinesEx(caja,
                foco || encima ? 2 : 1.5f,
                Paleta.ConAlfa(Bien, foco || encima ? 1f : 0.65f));
        }

        if (foco)
            DrawRectangleLinesEx(
                new Rectangle(caja.X - 4, caja.Y - 4, caja.Width + 8, caja.Height + 8), 2f, Paleta.Acento);

        // Si el glifo no entra, sólo la palabra.
        var rotulo = Idioma.T("LISTO");
        var aRotulo = Texto.Medir(rotulo, 16);
        // The START glyph only shows while the seat is not ready. It is dropped when glyph, 7 px
        // gap, label and 16 px of padding don't fit the box width.
        var aGlifo = listo ? 0f : Glifos.AnchoAtajo("START");
        if (aGlifo > 0 && aGlifo + 7f + aRotulo + 16 > caja.Width) aGlifo = 0;
        // The glyph and label are centred as one group. The 7 px gap only counts when a glyph is
        // drawn.
        var aGrupo = aGlifo + (aGlifo > 0 ? 7f : 0f) + aRotulo;

        var x = caja.X + (caja.Width - aGrupo) / 2f;
        if (aGlifo > 0) Glifos.Atajo(x, caja.Y + (caja.Height - 26) / 2f, "START", false);
        Texto.Dibujar(
            rotulo, (int)(x + aGlifo + (aGlifo > 0 ? 7f : 0f)), (int)(caja.Y + caja.Height / 2f - 8), 16,
            listo ? Color.White : Paleta.Texto);
        return encima && IsMouseButtonPressed(MouseButton.Left);
    }

    /// <summary>
    /// Ignores a repeat, so the sound and the flash only fire when the seat actually turns ready.
    /// </summary>
    private void MarcarListo(int s)
    {
        if (_listo[s]) return;
        _listo[s] = true;
        _luzListo[s] = 1f;
        Sonidos.Reproducir("elegir");
    }

    /// <summary>
    /// Ignores a seat that is not ready, and also clears the flash so the next MarcarListo starts
    /// it from full.
    /// </summary>
    private void DesmarcarListo(int s)
    {
        if (!_listo[s]) return;
        _listo[s] = false;
        _luzListo[s] = 0;
        Sonidos.Reproducir("mover");
    }


    /// <summary>
    /// Slot 0 is colour, 1 is knife, and 2 is used for anything else. This matches the tipo index
    /// Carrusel uses for the same arrays.
    /// </summary>
    private void Festejar(int s, Item que)
    {
        _pop[s, que == Item.Cuchillo ? 1 : que == Item.Color ? 0 : 2] = 1f;
        Sonidos.Reproducir("elegir");
    }

    // La luz de una tarjeta lista: brillo que respira y, al marcarse, un destello que la cruza.
    private void LuzDeListo(int s, Rectangle caja, Color tono, float dt)
    {
        // A seat that is not ready has its flash zeroed, so the next MarcarListo replays the sweep
        // from the start.
        if (!_listo[s]) { _luzListo[s] = 0; return; }
        ref var golpe = ref _luzListo[s];
        // The flash fades by 1.15 per second, so the sweep lasts about 0.87 s.
        if (golpe > 0) golpe = MathF.Max(0, golpe - dt * 1.15f);

        var t = (float)GetTime() + s * 0.5f;
        // Two sines make the breathing look less regular. vaiven stays between 0.15 and 1.
        var vaiven = 0.5f + 0.35f * MathF.Sin(t * 1.7f) +
                     0.15f * MathF.Sin(t * 2.9f + 1.3f);
        // Additive blending makes the glow brighten whatever is under it. Everything up to
        // EndBlendMode uses it, and the final outline is drawn in normal blending.
        BeginBlendMode(BlendMode.Additive);
        var em = 0.085f + 0.05f * vaiven;
        DrawRectangleGradientV((int)caja.X, (int)caja.Y, (int)caja.Width, (int)caja.Height,
            Paleta.ConAlfa(tono, em * 0.25f), Paleta.ConAlfa(tono, em));
        for (var capa = 0; capa < 3; capa++)
        {
            var inset = 2 + capa * 4;
            DrawRectangleLinesEx(new Rectangle(
                caja.X + inset, caja.Y + inset, caja.Width - inset * 2, caja.Height - inset * 2),
                3f - capa,
                Paleta.ConAlfa(tono, (0.13f - capa * 0.04f) * (0.7f + 0.3f * vaiven)));
        }

        // El destello: una banda inclinada que cruza la tarjeta de punta a punta.
        if (golpe > 0)
        {
            // ancho covers the card plus the slant, which is 0.45 px per pixel of height. ida is
            // the band's length behind its front.
            var ancho = caja.Width + caja.Height * 0.45f;
            var ida = ancho * 0.35f;
            // As golpe drops from 1 to 0, pos runs from -ida to ancho + ida. The band therefore
            // enters fully off the left edge and leaves fully past the right.
            var pos = -ida + (1 - golpe) * (ancho + ida * 2);
            // The strength stays at 1 until golpe falls below about 0.29, then fades with it.
            var fuerza = MathF.Min(1f, golpe * 3.5f);
            var dcha = caja.X + caja.Width;
            // The band is drawn in 3-pixel rows. The last row is cut short so nothing spills below
            // the card.
            for (var y = caja.Y; y < caja.Y + caja.Height; y += 3f)
            {
                var h = (int)MathF.Ceiling(MathF.Min(3f, caja.Y + caja.Height - y));
                // Draws one horizontal gradient from desde to hasta, clipped to the card. The end
                // alphas are interpolated at the clipped edges so clipping doesn't change the
                // ramp, and squaring the value softens the falloff.
                void Tramo(float desde, float hasta, float izq, float der)
                {
                    var a = MathF.Max(caja.X, desde);
                    var b = MathF.Min(dcha, hasta);
                    if (b <= a || hasta <= desde) return;
                    var vi = (a - desde) / (hasta - desde);
                    var vd = (b - desde) / (hasta - desde);
                    var vIzq = izq + (der - izq) * vi;
                    var vDer = izq + (der - izq) * vd;
                    DrawRectangleGradientH((int)a, (int)y, (int)MathF.Ceiling(b - a), h,
                        Paleta.ConAlfa(tono, vIzq * vIzq * 0.8f * fuerza),
                        Paleta.ConAlfa(tono, vDer * vDer * 0.8f * fuerza));
                }

                // Each row shifts left by 0.45 px for every pixel above the bottom, which tilts
                // the band. Rows where the band is fully outside the card are skipped.
                var desvio = (caja.Y + caja.Height - y) * 0.45f;
                var frente = caja.X + pos - desvio;
                var cola = frente - ida;
                if (frente <= caja.X || cola >= dcha) continue;
                // The peak sits 14% of ida behind the front, giving a long fade-in tail and a
                // short bright leading edge.
                var pico = frente - ida * 0.14f;
                Tramo(cola, pico, 0, 1);
                Tramo(pico, frente, 1, 0);
            }
        }

        // El halo de afuera.
        for (var aro = 0; aro < 11; aro++)
        {
            // Eleven rings spread 2.6 px apart outward from the card. Their alpha falls off with
            // the square of the distance, and the flash adds a little while it runs.
            var inset = 2 + aro * 2.6f;
            var t2 = 1 - aro / 11f;
            DrawRectangleLinesEx(new Rectangle(
                caja.X - inset, caja.Y - inset, caja.Width + inset * 2, caja.Height + inset * 2), 2.6f,
                Paleta.ConAlfa(tono, t2 * t2 * (0.24f + 0.12f * vaiven) + golpe * 0.1f * t2));
        }

        EndBlendMode();

        // Drawn after blending is restored, so the border keeps its tint instead of adding to what
        // is under it.
        DrawRectangleLinesEx(caja, 2, Paleta.ConAlfa(tono, 0.5f + 0.2f * vaiven + golpe * 0.3f));
    }

    // Nueva pinta al azar para un bot, con la vuelta del dado.
    private void OtraPinta(int s)
    {
        // Replaces all three parts of the look at once and restarts the roll at 1 so the dice
        // spins.
        _pintasBot[s] = PintaAleatoria();
        _tirada[s] = 1f;
        Sonidos.Reproducir("elegir");
    }

    // El botón del dado de un bot: gira mientras dura la tirada.
    private bool DadoDeBot(Rectangle caja, int s, bool foco, float dt)
    {
        var encima = CheckCollisionPointRec(Puntero, caja);
        ref var e = ref _escalaDado[s];
        if (e <= 0) e = 1f;
        // Same easing as BotonListo, toward 1.18 on focus or hover.
        e += ((foco || encima ? 1.18f : 1.0f) - e) * MathF.Min(1f, dt * 14f);
        ref var t = ref _tirada[s];
        // The roll decays by 2.2 per second. The angle is t squared times 540 degrees, so it
        // starts at one and a half turns and slows down as it settles.
        if (t > 0) t = MathF.Max(0f, t - dt * 2.2f);
        var ang = t * t * 540f;

        var tono = IconosDificultad.TonoDado();
        var cajaCrecida = new Rectangle(
            caja.X - caja.Width * (e - 1) / 2, caja.Y - caja.Height * (e - 1) / 2, caja.Width * e,
            caja.Height * e);
        // The base button is drawn off and unfocused; the focus ring is drawn separately around
        // the grown box.
        BotonDeTarjeta(cajaCrecida, tono, false, encima, false);
        if (foco)
            DrawRectangleLinesEx(
                new Rectangle(cajaCrecida.X - 3, cajaCrecida.Y - 3, cajaCrecida.Width + 6, cajaCrecida.Height + 6), 2f,
                Paleta.Acento);
        IconosDificultad.Dado(
            new Vector2(cajaCrecida.X + cajaCrecida.Width / 2, cajaCrecida.Y + cajaCrecida.Height / 2),
            cajaCrecida.Width * 0.62f, tono, ang);
        return encima && IsMouseButtonPressed(MouseButton.Left);
    }

    // Abanderado del equipo: la señal de cuál le toca, y un resalte cuando está activo.
    private void Banderita(Rectangle cajaB, int e, bool activa, bool resaltada, float tiempo)
    {
        // Team e's flag uses that team's colour. The active team is filled and gets a solid
        // border.
        var tono = Paleta.Personaje(_colorEq[e]).Tono;
        if (activa)
            DrawRectangleRec(cajaB, Paleta.ConAlfa(tono, 0.18f));
        DrawRectangleLinesEx(cajaB, activa ? 2 : 1, activa ? tono : Paleta.ConAlfa(tono, resaltada ? 0.8f : 0.35f));
        // Only the active flag waves: its width and height wobble by up to 1.5 px at 6 radians per
        // second.
        var vaiven = activa ? MathF.Sin(tiempo * 6f) * 1.5f : 0;
        var centroMarca = cajaB.X + cajaB.Width / 2f - 9;
        DrawRectangle((int)centroMarca, (int)cajaB.Y + 5, 2, (int)cajaB.Height - 10,
            Paleta.ConAlfa(Color.White, activa ? 0.9f : 0.4f));
        DrawRectangleRec(
            new Rectangle(centroMarca + 2, cajaB.Y + 5 + vaiven * 0.3f, 14 + vaiven, 8),
            Paleta.ConAlfa(tono, activa ? 1f : 0.35f));
    }

    /// <summary>
    /// Seat for a newcomer: the first empty seat below the cupo, otherwise the first bot seat,
    /// which the caller overwrites with the human. -1 when every seat holds a human.
    /// </summary>
    private int Destino()
    {
        for (var s = 0; s < CupoModal; s++)
            if (_asiento[s] == Ocupa.Vacio)
                return s;
        for (var s = 0; s < CupoModal; s++)
            if (_asiento[s] == Ocupa.Bot)
                return s;
        return -1;
    }

    /// <summary>
    /// Numbers the pad by its position in the list passed in, which is Dispositivos.Controles in
    /// Sala, counting from 1. A pad missing from the list is just MANDO.
    /// </summary>
    private static string NombrePad(List<int> pads, int pad)
    {
        var indice = pads.IndexOf(pad);
        return indice < 0 ? "MANDO" : $"MANDO {indice + 1}";
    }

    public void Reiniciar()
    {
        // -1 never equals a mode, so the next ArmarDefaults empties the room.
        _modoArmado = -1;
        SortearColoresSiNadieEligio();
    }

    public void RepetirPartida(Juego juego)
    {
        // Starts again with the seats, looks and teams left from the last match, with the same
        // rules as the lobby's own start.
        Empezar(juego, (ModoDeJuego)_modo == ModoDeJuego.Futbol);
    }

    // De vuelta a la sala tras una partida: nadie queda listo.
    public void VolverAEditar()
    {
        // The ready flags are cleared on all six seats, not just those below the cupo, and the
        // master goes back to its own card with the palette closed.
        for (var i = 0; i < 6; i++) { _listo[i] = false; _luzListo[i] = 0; }
        _masterEn = -1; _masterDentro = true; _masterZona = 0; _paletaEq = -1;
        _confirmarSalir = false;
    }

    private void ArmarDefaults(Juego juego)
    {
        // Only rebuilds when the mode differs from the last one built. CambiarModo sets
        // _modoArmado itself, so changing mode in the lobby reseats players through
        // ReencajarPorCupo instead of clearing them.
        if (_modoArmado == _modo) return;
        _modoArmado = _modo;
        VaciarSala(juego);
    }

    private void VaciarSala(Juego juego)
    {
        SortearColoresSiNadieEligio();
        // All six seats are reset, including those past the cupo, so a later mode with a bigger
        // cupo finds them empty.
        for (int s = 0; s < 6; s++)
        {
            _asiento[s] = Ocupa.Vacio;
            // Teams alternate 0,1,0,1 by seat so later bots start balanced.
            _equipos[s] = (byte)(s % 2);
            _pad[s] = -1;
            _navs[s] = null;
            _padPrevio[s] = -99;
            // Guest looks come from the saved guest profile for that seat, based on the owner's
            // current look.
            _pintasInv[s] = PerfilLocal.PintaInvitado(s, juego.Aspecto1);
            _listo[s] = false;
            _focoTarjeta[s] = 0;
            _navego[s] = false;
            // Every seat gets a fresh bot look and Normal difficulty, ready for PonerBot or the
            // preview bots.
            _pintasBot[s] = PintaAleatoria();
            _dificultadBot[s] = Dificultad.Normal;
        }

        // One seed per room, so the six guest names are drawn as a set rather than independently.
        var semillaSala = NombresBot.Semilla();
        for (var i = 0; i < 6; i++)
        {
            _nombreInv[i] = NombresBot.Elegir(i, semillaSala);
            _escribiendo[i] = false;
            _porBorrar[i] = "";
        }
        // The keyboard owner also leaves, and the master state goes back to its defaults.
        _duenoEn = -1;
        _masterEn = -1;
        _masterDentro = true;
        _masterZona = 0;
        _paletaEq = -1;
    }

    private static Aspecto PintaAleatoria()
    {
        // The hat draw starts at -1, which is the no-hat value, so a random bot may go bareheaded.
        return new Aspecto(Random.Shared.Next(Paleta.Personajes.Length),
            Random.Shared.Next(Paleta.Cuchillos.Length), Random.Shared.Next(-1, Paleta.Sombreros.Length));
    }

    // ---- Mecánica ----

    private void RebalancearBots()
    {
        // Loops until the two teams' occupied seats differ by less than 2, each pass moving the
        // highest-numbered bot of the bigger team to the other side. Humans are never moved.
        // Example: humans in seats 0 and 1 and bots in 2 and 4 all on team 0, nobody on team 1;
        // seat 4 flips (3 to 1), then seat 2 (2 to 2), and the loop ends.
        while (true)
        {
            int nEq0 = 0, nEq1 = 0;
            for (var sb = 0; sb < CupoModal; sb++)
            {
                if (_asiento[sb] == Ocupa.Vacio) continue;
                if (_equipos[sb] == 0) nEq0++;
                else nEq1++;
            }

            if (Math.Abs(nEq0 - nEq1) < 2) return;

            // Here the counts differ by at least 2, so they are never equal and this always names
            // the larger team.
            var equipoMasGrande = (byte)(nEq0 <= nEq1 ? 1 : 0);
            var sbParaMover = -1;
            for (var sb = CupoModal - 1; sb >= 0; sb--)
            {
                if (_asiento[sb] != Ocupa.Bot || _equipos[sb] != equipoMasGrande) continue;
                sbParaMover = sb;
                break;
            }

            // If the bigger team has no bot, the loop stops and the gap stays. Each flip closes
            // the gap by 2, so the loop always ends.
            if (sbParaMover < 0) return;
            _equipos[sbParaMover] ^= 1;
        }
    }

    // El siguiente asiento que no es de un humano en la dirección de paso desde desde,
    // o -1 si se vuelve al asiento propio.
    private int ParadaSiguiente(int desde, int paso, int cupo, int propia)
    {
        var s = desde;
        for (var n = 0; n < cupo; n++)
        {
            // Wraps in both directions: from seat 0 with paso -1 and cupo 4, (-1 % 4 + 4) % 4
            // gives 3. Example: cupo 4, master in 0, human in 1, bot in 2; from 0 with paso 1 the
            // walk passes 1 and stops at 2.
            s = ((s + paso) % cupo + cupo) % cupo;
            if (s == propia || _asiento[s] != Ocupa.Humano) break;
        }

        return s != propia ? s : -1;
    }

    // Una A por mando y por tick: el primero que la toma la usa.
    private bool TomarA(int pad)
    {
        // The keyboard is -1, so it lands in slot 0 and pads 0 to 3 in slots 1 to 4.
        var indice = pad + 1;
        // Pads beyond the array are never tracked, so their presses always go through.
        if (indice < 0 || indice >= _aTomado.Length) return true;
        if (_aTomado[indice]) return false;
        _aTomado[indice] = true;
        return true;
    }

    /// <summary>
    /// Team and football modes have their own labels. Every other mode takes its name from
    /// Maqueta.Modos at the same index.
    /// </summary>
    private static string NombreModo(int m) => (ModoDeJuego)m switch
    {
        ModoDeJuego.EquiposTrio => Idioma.T("EQUIPOS"),
        ModoDeJuego.Futbol => Idioma.T("FUTBOL"),
        _ => Idioma.T(Maqueta.Modos[m].Nombre)
    };

    // Los atajos del mando, abajo a la derecha; sin tarjeta sólo los de mapa y modo.
    private static void AyudaDelMando(bool hayCarta, bool masterEsPc)
    {
        // Nothing is drawn when the master plays on the keyboard or when glyphs are hidden.
        if (masterEsPc || OcultaMando) return;
        // With no human card only the map and mode hints apply, so the A and B entries are
        // dropped.
        var atajos = hayCarta ? AtajosDelPie : AtajosDelPie[2..];
        var ancho = 0f;
        foreach (var (botones, texto) in atajos)
        {
            foreach (var boton in botones.Split('|'))
                ancho += Glifos.AnchoAtajo(boton) + 3f;
            ancho += 7f + Texto.Medir(Idioma.T(texto), 13) + 22f;
        }

        // Removes the 22 px gap added after the last entry, so the block ends exactly 16 px from
        // the right edge.
        ancho -= 22f;
        var x = Ui.Ancho - 16f - ancho;
        var y = Ui.Alto - 46f;
        foreach (var (botones, texto) in atajos)
        {
            foreach (var boton in botones.Split('|'))
            {
                Glifos.Atajo(x, y - 13f, boton, false);
                x += Glifos.AnchoAtajo(boton) + 3f;
            }

            x += 4f;
            var rotulo = Idioma.T(texto);
            Texto.Dibujar(rotulo, (int)x, (int)(y - 6f), 13, Paleta.Texto);
            x += Texto.Medir(rotulo, 13) + 22f;
        }
    }

    private void AbrirArena()
    {
        _selectorArena.Reiniciar();
        // The picker is reset each time it opens. In football it lists only pitches, and the
        // result goes to _cancha.
        _selectorArena.SoloCanchas = (ModoDeJuego)_modo == ModoDeJuego.Futbol;
        _modalArena = true;
        Sonidos.Reproducir("elegir");
    }

    private void CambiarModo(Juego juego, int m)
    {
        if (m == _modo) return;
        _modo = m;
        // Marking the new mode as built stops ArmarDefaults from emptying the room on the next
        // tick.
        _modoArmado = m;
        Sonidos.Reproducir("elegir");
        ReencajarPorCupo();
    }

    // Con un cupo menor, los humanos que quedan afuera pasan a los primeros asientos sin humano.
    private void ReencajarPorCupo()
    {
        // Example: going from a cupo of 6 to 4 with a human in seat 5 moves that human, pad,
        // navigator, look and name into the first seat below 4 that has no human, replacing a bot
        // if there is one. If every seat below 4 is human, that player is dropped.
        var cupo = CupoModal;
        for (var s = cupo; s < 6; s++)
        {
            if (_asiento[s] != Ocupa.Humano) continue;
            var destino = -1;
            for (var d = 0; d < cupo && destino < 0; d++)
                if (_asiento[d] != Ocupa.Humano)
                    destino = d;

            if (destino >= 0)
            {
                _asiento[destino] = Ocupa.Humano;
                _pad[destino] = _pad[s];
                _navs[destino] = _navs[s];
                _padPrevio[destino] = _padPrevio[s];
                _pintasInv[destino] = _pintasInv[s];
                _nombreInv[destino] = _nombreInv[s];
                // Keeps the keyboard owner's seat index following the move.
                if (_duenoEn == s) _duenoEn = destino;
            }
            else if (_duenoEn == s)
            {
                _duenoEn = -1;
            }

            _asiento[s] = Ocupa.Vacio;
            _pad[s] = -1;
            _navs[s] = null;
            _padPrevio[s] = -99;
        }

        // Seats past the new cupo end empty and unready even when no human was moved out, so bots
        // there are removed.
        for (var s = cupo; s < 6; s++)
        {
            _asiento[s] = Ocupa.Vacio;
            _listo[s] = false;
            _focoTarjeta[s] = 0;
            _navego[s] = false;
        }

        // Everyone is unreadied, since what they agreed to has changed. The master goes back to
        // its own card.
        for (var s = 0; s < 6; s++) _listo[s] = false;
        _masterEn = -1;
        _masterDentro = true;
        _masterZona = 0;
        _paletaEq = -1;
        _confirmarSalir = false;
        // The cupo change may have unbalanced the teams, so bots are shifted to even them out.
        RebalancearBots();
    }

    /// <summary>
    /// True when the glyph system hides controller prompts. Focus rings and glyph hints are then
    /// not drawn.
    /// </summary>
    private static bool OcultaMando => Glifos.Escondidos;

    private Navegador NavDelMaster
    {
        get
        {
            var master = Master;
            if (master < 0) return _nav;
            // Picks the keyboard navigator for the owner and the seat's pad navigator otherwise,
            // falling back to the global one when that is null.
            var nav = master == _duenoEn ? _navTec : _navs[master];
            return nav ?? _nav;
        }
    }

    /// <summary>
    /// True when the master is the keyboard owner. Glyphs are muted and the footer hints are hidden
    /// in that case.
    /// </summary>
    private bool MasterEsPc
    {
        get
        {
            var master = Master;
            return master >= 0 && master == _duenoEn;
        }
    }

    private Dispositivos.TipoControl? FamiliaMaster
    {
        get
        {
            var master = Master;
            // Controller family of the master's pad, so glyphs match what they hold. null for a
            // keyboard master, no master, or a seat without a pad.
            if (master < 0 || master == _duenoEn || _pad[master] < 0) return null;
            return Dispositivos.TipoDe(_pad[master]);
        }
    }

    /// <summary>
    /// Team for a new bot: 1 when team 0 has more occupied seats, otherwise 0, so ties go to team
    /// 0.
    /// </summary>
    private int EquipoConHueco()
    {
        int n0 = 0, n1 = 0;
        for (var s = 0; s < CupoModal; s++)
        {
            if (_asiento[s] == Ocupa.Vacio) continue;
            if (_equipos[s] == 0) n0++;
            else n1++;
        }

        return n0 > n1 ? 1 : 0;
    }

    /// <summary>
    /// Chip e sits at x = 16 + 122·e, so chip 1 starts at 138. The colour palette opens to the
    /// right of chip 1 for either team.
    /// </summary>
    private static Rectangle CajaChip(int e) => new(16 + e * 122, Ui.Alto - 58, 114, 36);

    /// <summary>
    /// Shared look for small card buttons. prendido marks the selected option, encima the hovered
    /// one, and foco adds the accent ring around it.
    /// </summary>
    private static void BotonDeTarjeta(Rectangle caja, Color tono, bool prendido, bool encima, bool foco)
    {
        DrawRectangleRec(caja, Paleta.ConAlfa(tono, prendido ? 0.28f : encima ? 0.14f : 0.05f));
        DrawRectangleLinesEx(
            caja, prendido || encima ? 2 : 1,
            Paleta.ConAlfa(tono, prendido ? 1f : encima ? 0.85f : 0.4f));
        if (foco)
            DrawRectangleLinesEx(
                new Rectangle(caja.X - 3, caja.Y - 3, caja.Width + 6, caja.Height + 6), 2f, Paleta.Acento);
    }

    private Rectangle CajaTarjeta(int s)
    {
        var cupo = CupoModal;
        // Splits the screen width, less 16 px margins and 8 px gaps, evenly among the cards. With
        // Ui.Ancho 1280 and four cards each is (1280 - 32 - 24) / 4 = 306 wide. Cards run from y
        // 86 to 74 px above the bottom.
        var ancho = (Ui.Ancho - 32 - (cupo - 1) * 8) / (float)cupo;
        return new Rectangle(16 + s * (ancho + 8), 86, ancho, Ui.Alto - 86 - 74);
    }

    // ---- Arriba: modos + arena ----

    private void BarraDeArriba(Juego juego, float dt)
    {
        var futbol = (ModoDeJuego)_modo == ModoDeJuego.Futbol;
        // lado leaves room for the LT and RT glyphs on each side of the mode buttons. At least 28
        // px is kept even without glyphs.
        var lado = MathF.Max(28f, Glifos.AnchoAtajo("LT") + 20);
        var x0 = 74 + lado;
        var alturaBarra = 60f;
        var y0 = 14;
        var sep = 14;
        const float reservaArena = AnchoArena + 16;
        var anchoDisponible = Ui.Ancho - x0 - reservaArena - lado - 8;
        var cantidad = ModosLocales.Length;
        // The five buttons share the remaining width with 14 px gaps.
        var ancho = (anchoDisponible - (cantidad - 1) * sep) / cantidad;

        Glifos.Atajo(x0 - Glifos.AnchoAtajo("LT") - 10, y0 + alturaBarra / 2 - 13, "LT");
        Glifos.Atajo(x0 + anchoDisponible + 10, y0 + alturaBarra / 2 - 13, "RT");

        for (var mi = 0; mi < cantidad; mi++)
        {
            var modo = ModosLocales[mi];
            var caja = new Rectangle(x0 + mi * (ancho + sep), y0, ancho, alturaBarra);
            var prendido = _modo == modo;
            var encima = CheckCollisionPointRec(Puntero, caja);
            Ui.SonarHover(Ui.Id("mlocal-modo", modo), encima);
            // The target is 1.07 for the current mode plus 0.06 when hovered, so a current,
            // hovered button grows to 1.13.
            var meta = 1f + (prendido ? 0.07f : 0) + (encima ? 0.06f : 0);
            _escalaModo[mi] += (meta - _escalaModo[mi]) * MathF.Min(1, dt * 14f);
            var escala = _escalaModo[mi];
            var cajaEscalada = new Rectangle(
                caja.X + ancho * (1f - escala) / 2f, caja.Y + alturaBarra * (1f - escala) / 2f,
                ancho * escala, alturaBarra * escala);
            var tono = PantallaOnline.TonoModo[modo];

            DrawRectangleRec(cajaEscalada, Paleta.ConAlfa(tono, prendido ? 0.16f : encima ? 0.08f : 0.03f));
            DrawRectangleLinesEx(
                cajaEscalada, prendido ? 2 : 1, prendido ? tono : encima ? Paleta.ConAlfa(tono, 0.7f) : Paleta.Pared);

            var icono = 30f * escala;
            PantallaOnline.IconoModo(
                new Rectangle(cajaEscalada.X + cajaEscalada.Width / 2f - icono / 2f, cajaEscalada.Y + 8f * escala,
                    icono, icono), modo, tono);

            var txt = NombreModo(modo);
            var t = (int)MathF.Round(14 * escala);
            var a = Texto.Medir(txt, t);
            Texto.Dibujar(
                txt, (int)(cajaEscalada.X + cajaEscalada.Width / 2f - a / 2f), (int)(cajaEscalada.Y + 42f * escala), t,
                prendido ? Paleta.Texto : Paleta.TextoTenue);
            // Only the hovered button sets the tooltip. TipDeModo draws it at the end of Sala and
            // clears it.
            if (encima) _tipModo = modo;

            if (encima && IsMouseButtonPressed(MouseButton.Left))
                CambiarModo(juego, modo);
        }

        var cajaArena = new Rectangle(Ui.Ancho - 16 - AnchoArena, y0, AnchoArena, alturaBarra);
        var encimaArena = CheckCollisionPointRec(Puntero, cajaArena);
        Ui.SonarHover(Ui.Id("mlocal-arena", 0), encimaArena);
        DrawRectangleRec(cajaArena, Paleta.ConAlfa(Color.White, encimaArena ? 0.06f : 0.02f));
        DrawRectangleLinesEx(cajaArena, encimaArena ? 2 : 1, encimaArena ? Paleta.Acento : Paleta.Pared);

        // Football reads and writes _cancha, every other mode _arena.
        var arena = futbol ? _cancha : _arena;
        var miniatura = new Rectangle(cajaArena.X + 8, cajaArena.Y + 8, 72, 44);
        // -1 means random: a blank tile with a question mark stands in for the thumbnail.
        if (arena == -1)
        {
            DrawRectangleRec(miniatura, Paleta.Piso);
            DrawRectangleLinesEx(miniatura, 1f, Paleta.ConAlfa(Paleta.Pared, 0.9f));
            var q = Texto.Medir("?", 26);
            Texto.Dibujar("?", (int)(miniatura.X + miniatura.Width / 2f - q / 2f), (int)miniatura.Y + 9, 26,
                Paleta.Acento);
        }
        else
        {
            PantallaMapa.Miniatura(miniatura, PantallaMapa.Armada(arena));
        }

        Texto.Dibujar(Idioma.T("ARENA"), (int)miniatura.X + 82, (int)cajaArena.Y + 9, 10,
            Paleta.TextoTenue);
        var nombreArena = arena == -1 ? Idioma.T("ALEATORIO") : Mapa.Disenos[arena].Nombre;
        Texto.Dibujar(nombreArena, (int)miniatura.X + 82, (int)cajaArena.Y + 24, 17, Paleta.Texto);
        // A star marks a map that is saved as a favourite in the local profile.
        if (arena != -1 && PerfilLocal.EsMapaFavorito(nombreArena))
            SelectorMapas.Estrella(
                miniatura.X + miniatura.Width + 10 + Texto.Medir(nombreArena, 17) + 12, cajaArena.Y + 33, 6,
                Paleta.Acento, true);

        // El botón de elegir lleva el glifo del mando adentro, que es lo que avisa que
        // con la Y también se abre.
        var aGlifo = Glifos.AnchoAtajo("Y");
        var cajaBoton = new Rectangle(cajaArena.X + cajaArena.Width - 122, cajaArena.Y + 12, 112, 36);
        var encimaBoton = CheckCollisionPointRec(Puntero, cajaBoton);
        DrawRectangleRec(cajaBoton, Paleta.ConAlfa(Paleta.Acento, encimaBoton ? 0.22f : 0.08f));
        DrawRectangleLinesEx(
            cajaBoton, encimaBoton ? 2 : 1,
            encimaBoton ? Paleta.Acento : Paleta.ConAlfa(Paleta.Acento, 0.5f));
        var rotulo = Idioma.T("ELEGIR");
        var aRotulo = Texto.Medir(rotulo, 14);
        // The 6 px gap is only added when the Y glyph has width, so without glyphs the label is
        // centred alone.
        var aGrupo = aGlifo + (aGlifo > 0 ? 6f : 0f) + aRotulo;
        var xGrupo = cajaBoton.X + (cajaBoton.Width - aGrupo) / 2f;
        Glifos.Atajo(xGrupo, cajaBoton.Y + (cajaBoton.Height - 26) / 2f, "Y");
        Texto.Dibujar(rotulo, (int)(xGrupo + aGlifo + (aGlifo > 0 ? 6f : 0f)), (int)cajaBoton.Y + 11, 14,
            encimaBoton ? Paleta.Acento : Paleta.TextoTenue);

        // A click anywhere on the arena box, not only on its button, opens the picker.
        if ((encimaBoton || encimaArena) && IsMouseButtonPressed(MouseButton.Left))
            AbrirArena();
    }

    private void TipDeModo()
    {
        // Draws the hovered mode's rules just under the top bar, centred on that mode's button and
        // kept 8 px inside the screen. It then clears _tipModo, so the tip only lasts while
        // hovered. Sala calls this last, so it sits above the cards.
        if (_tipModo < 0) return;
        var renglones = Maqueta.Reglas[_tipModo];
        var ancho = 0;
        foreach (var r in renglones) ancho = Math.Max(ancho, Texto.Medir(Idioma.T(r), 13));
        var w = ancho + 24;
        var h = renglones.Length * 19 + 16;
        var lado = MathF.Max(28f, Glifos.AnchoAtajo("LT") + 8);
        var x0 = 74 + lado;
        const float reservaArena = AnchoArena + 16;
        var anchoDisponible = Ui.Ancho - x0 - reservaArena - lado - 8;
        var cantidad = ModosLocales.Length;
        var anchoModo = (anchoDisponible - (cantidad - 1) * 14f) / cantidad;
        // A mode missing from ModosLocales gives -1, and Math.Max then places the tip over the
        // first button.
        var indice = Array.IndexOf(ModosLocales, _tipModo);
        var cx = x0 + Math.Max(0, indice) * (anchoModo + 14f) + anchoModo / 2f;
        var caja = new Rectangle(Math.Clamp(cx - w / 2f, 8, Ui.Ancho - w - 8), 78, w, h);
        DrawRectangleRec(caja, Paleta.Fondo);
        DrawRectangleLinesEx(caja, 1.5f, PantallaOnline.TonoModo[_tipModo]);
        var y = caja.Y + 8;
        foreach (var r in renglones)
        {
            Texto.Dibujar(Idioma.T(r), (int)caja.X + 12, (int)y, 13, Paleta.Texto);
            y += 19;
        }

        _tipModo = -1;
    }

    /// <summary>
    /// Runs only while the master is outside a card or on the team bar. Each navigator direction is
    /// read once here, and the same values drive every branch.
    /// </summary>
    private void NavegarMaster(Juego juego, Navegador nav, int master, int cupo, bool conEquipos)
    {
        var derecha = nav.Horizontal();
        var abajo = nav.Vertical();
        var confirmar = nav.Confirmar();
        var volver = nav.Volver();

        // En la barra de equipos: los lados eligen equipo, A abre su paleta, arriba o B vuelve.
        if (_masterZona == 2)
        {
            // Left and right choose a team chip, clamped to the two teams.
            if (derecha != 0) _selPie = Math.Clamp(_selPie + derecha, 0, 1);
            // A opens that team's palette on the pad. _paletaSalto makes the palette ignore this
            // tick, so the same press doesn't also pick a colour.
            if (confirmar)
            {
                _paletaEq = _selPie;
                _paletaConMando = true;
                _paletaSalto = true;
                _paletaSel = _colorEq[_selPie];
            }

            // Up (a negative vertical) or B leave the bar. A positive vertical is what leads here
            // from the cards.
            if (abajo < 0 || volver) _masterZona = 0;
            return;
        }

        // propio is the card under the master's frame. _masterEn uses -1 for the master's own
        // card.
        var propio = _masterEn < 0 ? master : _masterEn;
        if (derecha != 0)
        {
            var hasta = propio;
            var s = propio + derecha;
            // Se saltan las tarjetas de otros humanos.
            while (s >= 0 && s < cupo)
            {
                // Steps past other humans' cards and stops on the master's own card or on any bot
                // or empty card. With no such card in that direction, the frame stays put.
                if (_asiento[s] != Ocupa.Humano || s == master)
                {
                    hasta = s;
                    break;
                }

                s += derecha;
            }

            if (hasta != propio)
            {
                propio = hasta;
                // Landing on the master's own card stores -1. Any other card gets its row focus
                // and dice focus reset.
                _masterEn = propio == master ? -1 : propio;
                if (_masterEn >= 0)
                {
                    _focoTarjeta[_masterEn] = 0;
                    _enDado[_masterEn] = false;
                }

                Sonidos.Reproducir("mover");
            }
        }
        // Abajo (con equipos) lleva a la barra de equipos.
        if (abajo > 0 && conEquipos)
        {
            _masterZona = 2;
            Sonidos.Reproducir("mover");
        }

        if (confirmar)
        {
            // A on an empty card first seats a bot there, then the master enters the card.
            if (_masterEn >= 0 && _asiento[_masterEn] == Ocupa.Vacio)
                PonerBot(_masterEn, conEquipos);

            _masterDentro = true;
            // Claims this device's A for the tick, so the card handlers later in Sala don't act on
            // the same press.
            TomarA(master == _duenoEn ? -1 : _pad[master]);
            return;
        }

        // B from another card's frame brings the master back inside their own card.
        if (volver && _masterEn >= 0)
        {
            _masterEn = -1;
            _masterDentro = true;
        }
    }

    private void PonerBot(int s, bool conEquipos)
    {
        // With teams, the new bot joins the side with fewer players.
        if (conEquipos) _equipos[s] = (byte)EquipoConHueco();
        _pintasBot[s] = PintaAleatoria();
        _asiento[s] = Ocupa.Bot;
        _dificultadBot[s] = Dificultad.Normal;
        _focoTarjeta[s] = 0;
        Sonidos.Reproducir("mover");
    }

    public void Correr(Juego juego, float dt)
    {
        // Every tick starts with no confirm press claimed.
        Array.Clear(_aTomado);
        // Glyphs are forced on when a controller is connected or the preview asks for a pad.
        Glifos.Forzados = Dispositivos.HayControl || MandoDePrueba;
        Ui.CursorSiempre = _duenoEn >= 0;
        // The finally block resets the global glyph overrides even if the room code throws, so
        // other screens don't inherit them.
        try { CorrerSala(juego, dt); }
        finally { Glifos.Forzados = false; Glifos.TipoForzado = null; Glifos.Mudos = false; }
    }
    private void CorrerSala(Juego juego, float dt)
    {
        // Caps dt at 1/30 s so a stall doesn't make the eases and timers jump: a 0.2 s frame
        // counts as about 0.033.
        dt = MathF.Min(dt, 1f / 30f);
        _nav.Avanzar(dt);
        _navTec.Avanzar(dt);
        Ui.Fondo();
        // Empties the room only when the mode changed since the last build or Reiniciar ran.
        ArmarDefaults(juego);

        // Sólo el pulso inicial: después se limpia.
        if (ModoInicial >= 0)
        {
            // Clamped to 0..5 before use, and _modoArmado follows so ArmarDefaults doesn't clear
            // the room on the next call.
            _modo = Math.Clamp(ModoInicial, 0, 5);
            _modoArmado = _modo;
            ModoInicial = -1;
        }

        // Checked after ModoInicial, so a preview asking for Equipos also lands on EquiposTrio.
        if (_modo == (int)ModoDeJuego.Equipos) // El modo 2 no se ofrece en local: pasa a equipos.
        {
            _modo = (int)ModoDeJuego.EquiposTrio;
            _modoArmado = (int)ModoDeJuego.EquiposTrio;
        }

        // Adds up to BotsDePrueba bots into empty seats below the cupo, then zeroes the counter
        // even if seats ran out.
        if (BotsDePrueba > 0)
        {
            for (var s = 0; s < 6 && BotsDePrueba > 0; s++)
                if (s < CupoModal && _asiento[s] == Ocupa.Vacio)
                {
                    _asiento[s] = Ocupa.Bot;
                    _dificultadBot[s] = Dificultad.Normal;
                    BotsDePrueba--;
                }

            BotsDePrueba = 0;
        }

        // Also waits until no scene transition is running, so the start isn't fired during one.
        if (SoloBotsDePrueba && Bots >= 2 && !Transicion.Activa)
        {
            SoloBotsDePrueba = false;
            Empezar(juego, (ModoDeJuego)_modo == ModoDeJuego.Futbol);
            return;
        }

        // El dueño en teclado toma el asiento 0.
        if (ArrancarConTeclado)
        {
            // The owner's seat has no pad, so its input comes from _navTec.
            ArrancarConTeclado = false;
            _asiento[0] = Ocupa.Humano;
            _pad[0] = -1;
            _duenoEn = 0;
        }

        // Opens team 0's palette for mouse use, since _paletaConMando stays false.
        if (ArrancarConPaleta)
        {
            ArrancarConPaleta = false;
            _paletaEq = 0;
        }

        // El mando 0 toma el primer asiento disponible.
        if (MasterConMando)
        {
            MasterConMando = false;
            // The pad takes the same seat a real join would. If that seat was the keyboard
            // owner's, the owner loses it.
            var d = Destino();
            if (d >= 0)
            {
                _asiento[d] = Ocupa.Humano;
                _pad[d] = 0;
                if (_duenoEn == d) _duenoEn = -1;
            }
        }

        // Each of these flags is cleared the first time it is read, so it acts once.
        if (ListoDePrueba)
        {
            ListoDePrueba = false;
            MarcarListo(0);
        }

        if (SalirDePrueba)
        {
            SalirDePrueba = false;
            _confirmarSalir = true;
        }

        // Unlike the flags above, FocoDePrueba, EscribirDePrueba and CartaDePrueba are never
        // cleared here, so they are applied again every tick.
        if (FocoDePrueba >= 0)
        {
            _focoTarjeta[0] = FocoDePrueba;
            _navego[0] = true;
            Ui.TomoElMando();
        }
        // El asiento 0 escribiendo su nombre; LibretaDePrueba abre la libreta en vez del teclado.
        if (EscribirDePrueba)
        {
            _escribiendo[0] = true;
            _verLibreta[0] = LibretaDePrueba;
            _tecFila[0] = 0;
            Ui.TomoElMando();

            if (BorrarDePrueba && PerfilLocal.Libreta.Count > 0)
                _porBorrar[0] = PerfilLocal.Libreta[0];
        }

        // El master afuera de una tarjeta, o en la barra de equipos con -3.
        if (CartaDePrueba != int.MinValue)
        {
            _masterDentro = false;
            // -3 places the master on the team bar. Any other value is the card index the master
            // sits on, outside of it.
            _masterZona = CartaDePrueba == -3 ? 2 : 0;
            if (_masterZona == 0) _masterEn = CartaDePrueba;
            Ui.TomoElMando();
        }

        // Sólo el pulso inicial: si no, el selector se reabriría cada tick.
        if (ArrancarEnArena)
        {
            ArrancarEnArena = false;
            AbrirArena();
            // Y arranca escribiendo la búsqueda.
            if (ArrancarBuscando)
            {
                ArrancarBuscando = false;
                // Opens the on-screen keyboard under the selector's own id, so typed text goes to
                // the map search.
                TecladoModal.Abrir(Ui.Id("selector-mapas", 0), "", 14, "BUSCAR ARENA", false);
            }
        }

        // While the arena picker is open, the room itself is not run this tick.
        if (_modalArena)
        {
            ModalArena(juego);
            return;
        }

        // Taken before Sala, so an exit prompt opened during Sala only takes input on the next
        // tick. ModalSalirLocal receives this value.
        var confirmarSalirAntes = _confirmarSalir;
        // Silences the navigators during Sala while the exit prompt is open. The finally clears
        // this again even if Sala throws.
        Navegador.Silencio = _confirmarSalir;
        try { Sala(juego, dt); }
        finally { Navegador.Silencio = false; }
        // Fuera de Sala: el modal de salida va encima de todo lo del tick.
        if (_confirmarSalir && ModalSalirLocal(confirmarSalirAntes))
        {
            juego.VolverAlMenu();
            return;
        }

        // The preview tip is drawn after everything else, over the exit prompt as well.
        if (TipDePrueba >= 0)
        {
            _tipModo = TipDePrueba;
            TipDeModo();
        }
    }

    // ---- El modal de la arena: selector encima del último frame de la sala ----
    private void ModalArena(Juego juego)
    {
        // Glyphs follow the master's device, and a keyboard master mutes them.
        Glifos.TipoForzado = FamiliaMaster;
        Glifos.Mudos = MasterEsPc;

        DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.78f));

        var caja = new Rectangle(Ui.Ancho / 2f - 430, 60, 860, 580);
        DrawRectangleRec(caja, Paleta.Fondo);
        DrawRectangleLinesEx(caja, 2, Paleta.Acento);
        Ui.TextoEn("ELIGE LA ARENA", caja.X + caja.Width / 2f, (int)caja.Y + 14, 22, Paleta.Texto);

        var area = new Rectangle(caja.X + 30, caja.Y + 52, caja.Width - 60, caja.Height - 106);
        // The selector is driven by the master's navigator. It returns the chosen map index once
        // and null while still open.
        var elegida = _selectorArena.Correr(area, NavDelMaster, juego.Tiempo);
        if (elegida is { } e)
        {
            // Football stores the choice as the pitch and the other modes as the arena, matching
            // what BarraDeArriba shows.
            if ((ModoDeJuego)_modo == ModoDeJuego.Futbol) _cancha = e;
            else _arena = e;
            _modalArena = false;
            Sonidos.Reproducir("elegir");
            return;
        }

        var fam = Glifos.Familia;
        var conMando = !OcultaMando && !Glifos.Mudos;
        // The B glyph and its 10 px gap only count when pad glyphs are visible, so the word stays
        // centred without them.
        var aGlifo = conMando ? Glifos.Ancho("B", fam) + 10 : 0;
        var aGrupo = Texto.Medir("VOLVER", 16) + aGlifo;
        var cajaVolver = new Rectangle(caja.X + caja.Width / 2f - 90, caja.Y + caja.Height - 46, 180, 36);
        var encimaVolver = CheckCollisionPointRec(Puntero, cajaVolver);
        DrawRectangleLinesEx(cajaVolver, encimaVolver ? 2 : 1, encimaVolver ? Paleta.Texto : Paleta.Pared);
        var xTexto = cajaVolver.X + cajaVolver.Width / 2f - aGrupo / 2f;
        Texto.Dibujar("VOLVER", (int)xTexto, (int)cajaVolver.Y + 9, 16,
            encimaVolver ? Paleta.Texto : Paleta.TextoTenue);
        if (conMando) Glifos.Dibujar(xTexto + Texto.Medir("VOLVER", 16) + 10, cajaVolver.Y + 5, "B", fam);

        // Back closes only when the selector isn't typing a search and the on-screen keyboard is
        // closed, so B or Escape first leave the search. A mouse click on VOLVER always closes.
        if ((encimaVolver && IsMouseButtonPressed(MouseButton.Left)) ||
            (!_selectorArena.Escribiendo && !TecladoModal.Activo &&
             (NavDelMaster.Volver() || IsKeyPressed(KeyboardKey.Escape)))) _modalArena = false;

        TecladoModal.Dibujar(NavDelMaster, juego.Tiempo);
    }

    private void Empezar(Juego juego, bool futbol)
    {
        // invAsp, invNom and mandos hold one entry per player. invEq holds the players' teams
        // followed by the bots' teams, in seat order.
        var invAsp = new List<Aspecto>();
        var invNom = new List<string>();
        var invEq = new List<byte>();
        var mandos = new List<IMando>();
        var humanos = Humanos;

        for (var s = 0; s < 6; s++)
        {
            if (_asiento[s] != Ocupa.Humano) continue;
            // The keyboard owner plays with Juego's look and clean name. Alone, the owner gets the
            // combined controller; with other humans, the keyboard one.
            var duenoLocal = s == _duenoEn;
            invAsp.Add(duenoLocal ? juego.Aspecto1 : _pintasInv[s]);
            invNom.Add(duenoLocal ? juego.NombreLimpio : _nombreInv[s]);
            invEq.Add(_equipos[s]);
            // A guest without a pad also plays on the keyboard; the others get their own pad.
            mandos.Add(duenoLocal
                ? (humanos == 1 ? new MandoCombinado() : new MandoTeclado())
                : _pad[s] < 0
                    ? new MandoTeclado()
                    : new MandoControl(_pad[s]));
        }

        // Sin humanos, el primer bot se juega con el mando combinado y su dificultad
        // queda como piloto local.
        var asientoPiloto = -1;
        // Only matters when no human is seated: the lowest bot seat then becomes the local pilot.
        for (var s = 0; s < 6 && asientoPiloto < 0; s++)
            if (_asiento[s] == Ocupa.Bot) asientoPiloto = s;
        juego.PilotoLocal = null;

        // The pilot takes the bot's look and team and a freshly drawn bot name. Its difficulty is
        // passed on as PilotoLocal.
        if (invAsp.Count == 0 && asientoPiloto >= 0)
        {
            invAsp.Add(_pintasBot[asientoPiloto]);
            invNom.Add(NombresBot.Elegir(0, NombresBot.Semilla()));
            invEq.Add(_equipos[asientoPiloto]);
            mandos.Add(new MandoCombinado());
            juego.PilotoLocal = _dificultadBot[asientoPiloto];
        }
        else if (invAsp.Count == 0)
        {
            // With neither humans nor bots, the owner's profile plays alone on team 0.
            invAsp.Add(juego.Aspecto1);
            invNom.Add(juego.NombreLimpio);
            invEq.Add(0);
            mandos.Add(new MandoCombinado());
        }

        var bots = 0;
        var botAsp = new List<Aspecto>();
        var botDif = new List<Dificultad>();
        for (var s = 0; s < 6; s++)
        {
            // The pilot's seat is skipped so it isn't also spawned as a bot.
            if (_asiento[s] != Ocupa.Bot || (juego.PilotoLocal is { } && s == asientoPiloto)) continue;
            invEq.Add(_equipos[s]);
            botAsp.Add(_pintasBot[s]);
            botDif.Add(_dificultadBot[s]);
            bots++;
        }

        // Con un solo personaje se suma un bot del otro equipo.
        if (invAsp.Count + bots < 2)
        {
            // Adds only a team entry and a bot count, opposite to the first player's team. No look
            // or difficulty goes into the bot lists for it.
            invEq.Add((byte)(invEq[0] ^ 1));
            bots++;
        }

        // Example: one human and one bot both on team 0 give invEq [0, 0], which becomes [0, 1] so
        // each side has a player.
        if (futbol || ModosDeJuego.PorEquipos((ModoDeJuego)_modo))
        {
            // Si todos cayeron del mismo lado, el último pasa al otro equipo.
            if (invEq.Count > 1 && invEq.TrueForAll(e => e == invEq[0]))
                invEq[^1] = (byte)(invEq[^1] ^ 1);
            // Team data is only handed over for team modes and football. Other modes get null so
            // the match ignores teams.
            juego.EquiposLocal = invEq.ToArray();
            juego.ColoresEquipoLocal = [_colorEq[0], _colorEq[1]];
        }
        else
        {
            juego.EquiposLocal = null;
            juego.ColoresEquipoLocal = null;
        }

        juego.BotsLocal = bots;
        juego.PintasBotsLocal = botAsp.Count > 0 ? botAsp.ToArray() : null;
        juego.DificultadesBotsLocal = botDif.Count > 0 ? botDif.ToArray() : null;
        juego.DuracionLocal = 0;
        // Football passes the pitch and other modes the arena. -1, for random, is passed as it is.
        juego.EmpezarModoLocal((ModoDeJuego)_modo, futbol ? _cancha : _arena, invAsp.ToArray(), invNom.ToArray(), 0,
            mandos.ToArray());
    }

    // Los renglones de una tarjeta, de arriba abajo.
    private List<Item> ItemsDe(int s, bool conEquipos, bool esTeclado)
    {
        // Humans get Nombre only off the keyboard, since the owner's name comes from Juego. They
        // get Color only without teams, because with teams the figure wears the team colour.
        // Cuchillo, Sombrero and Listo are always there. Bots get Dificultad, Equipo with teams,
        // and Quitar; empty seats get no rows.
        var items = new List<Item>();
        if (_asiento[s] == Ocupa.Humano)
        {
            if (!esTeclado) items.Add(Item.Nombre);
            if (!conEquipos) items.Add(Item.Color);
            items.Add(Item.Cuchillo);
            items.Add(Item.Sombrero);
            if (conEquipos) items.Add(Item.Equipo);
            items.Add(Item.Listo);
        }
        else if (_asiento[s] == Ocupa.Bot)
        {
            items.Add(Item.Dificultad);
            if (conEquipos) items.Add(Item.Equipo);
            items.Add(Item.Quitar);
        }

        return items;
    }

    private static int PasarSombrero(int sombrero, int paso)
    {
        // Steps the hat through carousel positions with wraparound. Example with five hats: no hat
        // (-1) is position 0, a step of -1 gives (0 - 1) % 5 + 5 = 4, and hat 4 comes back.
        var n = CuantasDe(Item.Sombrero);
        var pos = ((PosDeValor(Item.Sombrero, sombrero) + paso) % n + n) % n;
        return ValorDePos(Item.Sombrero, pos);
    }

    // Teclado en pantalla para el nombre de un invitado.
    private void TecladoDeCarta(int s, Rectangle caja, Navegador nav, bool esTeclado)
    {
        // The notebook replaces the keyboard entirely while it is open.
        if (_verLibreta[s])
        {
            LibretaDeCarta(s, caja, nav);
            return;
        }

        var ancho = caja.Width - 20;
        var arriba = caja.Y + 92;
        var abajo = caja.Y + caja.Height - 16;
        // En una tarjeta angosta entran menos teclas por fila.
        var ancha = caja.Width >= 500;
        // Narrow cards fit 6 keys per row and wide ones 9, so the 36 letters take 6 rows or 4.
        var porFila = ancha ? 9 : 6;
        var ladoPreferido = ancha ? 56f : 44f;
        var alto = (LetrasNombre.Length + porFila - 1) / porFila;
        // The key side is the smallest of three sizes: what fits the width, what fits the height
        // left after 136 px of name, saved and bottom rows, and the preferred size. Example: a
        // 300-wide card has porFila 6 and (280 - 20) / 6 ≈ 43.3, just under the preferred 44.
        var lado = MathF.Min(MathF.Min((ancho - (porFila - 1) * 4f) / porFila, (abajo - arriba - 136f) / alto - 4),
            ladoPreferido);
        var paso = lado + 4;
        var anchoGrid = porFila * paso - 4;
        var alturaGrid = 136f + alto * paso;
        var x0 = caja.X + (caja.Width - anchoGrid) / 2;
        var y0 = arriba + (abajo - arriba - alturaGrid) / 2;

        var yGuardar = y0 + 34;
        var yGrid = yGuardar + 34;

        var cajaNombre = new Rectangle(x0, y0, anchoGrid, 26);
        DrawRectangleRec(cajaNombre, Paleta.ConAlfa(Color.White, 0.06f));
        DrawRectangleLinesEx(cajaNombre, 1.5f, Paleta.Acento);
        var txtNombre = _nombreInv[s].Length > 0 ? _nombreInv[s] : " ";
        var aNombre = Texto.Medir(txtNombre, 16);
        Texto.Dibujar(txtNombre, (int)(cajaNombre.X + cajaNombre.Width / 2f - aNombre / 2f), (int)cajaNombre.Y + 5, 16,
            Paleta.Texto);

        var filasTeclas = (LetrasNombre.Length + porFila - 1) / porFila;
        // Rows are 0 for the saved-names button, 1..filasTeclas for letters, filasTeclas + 1 for
        // BORRAR/ESPACIO/OK and filasTotales for GUARDAR NOMBRES. That is why the clamp allows up
        // to filasTotales.
        var filasTotales = filasTeclas + 2;
        var direccion = nav?.Vertical() ?? 0;
        if (direccion != 0) _tecFila[s] = Math.Clamp(_tecFila[s] + direccion, 0, filasTotales);
        // Each row's column count decides how left and right wrap. Letter rows always hold porFila
        // keys here, since 36 divides by both 6 and 9.
        int columnas = _tecFila[s] == 0 ? 1 :
            _tecFila[s] == filasTotales - 1 ? 3 :
            _tecFila[s] > filasTotales - 1 ? 1 :
            Math.Min(porFila, LetrasNombre.Length - (_tecFila[s] - 1) * porFila);
        var derecha = nav?.Horizontal() ?? 0;
        // Wraps the column within the row.
        if (derecha != 0) _tecCol[s] = ((_tecCol[s] + derecha) % columnas + columnas) % columnas;
        // Keeps the column inside the row after a row change, for example leaving a 9-key row for
        // the 1-key saved-names row.
        _tecCol[s] = Math.Clamp(_tecCol[s], 0, columnas - 1);
        // Confirm counts only if this device's A is still unclaimed this tick. The keyboard owner
        // claims slot -1.
        var confirmar = nav?.Confirmar() == true && TomarA(esTeclado ? -1 : _pad[s]);

        for (var i = 0; i < LetrasNombre.Length; i++)
        {
            var fila = i / porFila;
            var col = i % porFila;
            var cajaLetra = new Rectangle(x0 + col * paso, yGrid + fila * paso, lado, lado);
            var foco = _tecFila[s] == fila + 1 && _tecCol[s] == col && !OcultaMando;
            bool encima = CheckCollisionPointRec(Puntero, cajaLetra);
            Tecla(cajaLetra, LetrasNombre[i].ToString(), foco, encima);
            if ((encima && IsMouseButtonPressed(MouseButton.Left)) || (foco && confirmar))
            {
                // Letters stop at LargoNombre characters; extra presses are ignored silently.
                if (_nombreInv[s].Length < LargoNombre)
                {
                    _nombreInv[s] += LetrasNombre[i];
                    Sonidos.Reproducir("mover");
                }
            }
        }

        var cajaGuardados = new Rectangle(x0, yGuardar, anchoGrid, 30);
        var focoGuardados = _tecFila[s] == 0 && !OcultaMando;
        bool encimaGuardados = CheckCollisionPointRec(Puntero, cajaGuardados);
        Tecla(cajaGuardados, Idioma.T("NOMBRES GUARDADOS"), focoGuardados,
            encimaGuardados, 12);
        // Opening the notebook returns at once, so the rest of the keyboard isn't drawn or read
        // this tick.
        if (encimaGuardados && IsMouseButtonPressed(MouseButton.Left) ||
            focoGuardados && confirmar)
        {
            _verLibreta[s] = true;
            _libretaSel[s] = 0;
            _porBorrar[s] = "";
            Sonidos.Reproducir("elegir");
            return;
        }

        // Fila BORRAR / ESPACIO / OK.
        var yFila = yGrid + filasTeclas * paso + 4;
        // The three keys share the grid width with two 4 px gaps.
        var cajaW = (anchoGrid - 8) / 3f;
        var sostieneBorrar = false;
        for (var i = 0; i < 3; i++)
        {
            var cajaTecla = new Rectangle(x0 + i * (cajaW + 4), yFila, cajaW, 30);
            var focoTecla = _tecFila[s] == filasTeclas + 1 && _tecCol[s] == i && !OcultaMando;
            bool encimaTecla = CheckCollisionPointRec(Puntero, cajaTecla);
            Tecla(cajaTecla, i switch
            {
                0 => Idioma.T("BORRAR"),
                1 => Idioma.T("ESPACIO"),
                _ => "OK"
            }, focoTecla, encimaTecla, 12);
            if (i == 0)
            {
                // Holding counts from the pad's A or Enter on the focused key, or a held mouse
                // button over it.
                if ((focoTecla && SostieneConfirmar(s, esTeclado)) ||
                    (encimaTecla && IsMouseButtonDown(MouseButton.Left)))
                    sostieneBorrar = true;
            }

            if ((encimaTecla && IsMouseButtonPressed(MouseButton.Left)) || (focoTecla && confirmar))
            {
                // A tap removes one letter, ESPACIO adds a space within the length cap, and OK
                // closes through Cerrar.
                if (i == 0 && _nombreInv[s].Length > 0) _nombreInv[s] = _nombreInv[s][..^1];
                else if (i == 1 && _nombreInv[s].Length < LargoNombre) _nombreInv[s] += " ";
                else if (i == 2) Cerrar();
                Sonidos.Reproducir("elegir");
            }
        }

        // These timers use GetFrameTime rather than Sala's capped dt.
        if (_avisoGuardado[s] > 0) _avisoGuardado[s] -= GetFrameTime();
        // Holding BORRAR for more than 0.5 s clears the whole name, after the first tap has
        // already removed one letter.
        if (sostieneBorrar) _borrandoDesde[s] += GetFrameTime();
        else _borrandoDesde[s] = 0;
        // Medio segundo sosteniendo BORRAR vacía el nombre.
        if (_borrandoDesde[s] > 0.5f && _nombreInv[s].Length > 0)
        {
            _nombreInv[s] = "";
            _borrandoDesde[s] = 0;
            Sonidos.Reproducir("mover");
        }

        var cajaOk = new Rectangle(x0, yFila + 34, anchoGrid, 30);
        var focoOk = _tecFila[s] == filasTeclas + 2 && !OcultaMando;
        bool encimaOk = CheckCollisionPointRec(Puntero, cajaOk);
        // Recién guardado: verde y parpadeo.
        if (_avisoGuardado[s] > 0)
        {
            var fuerza = MathF.Min(1f, _avisoGuardado[s]);
            var vaiven = 0.55f + 0.45f * MathF.Sin((float)GetTime() * 12f);
            DrawRectangleRec(cajaOk, Paleta.ConAlfa(Bien, (0.22f + 0.18f * vaiven) * fuerza));
            DrawRectangleLinesEx(cajaOk, 2,
                Paleta.ConAlfa(Bien, fuerza));
            var guardado = Idioma.T("GUARDADO");
            var aGuardado = Texto.Medir(guardado, 12);
            Texto.Dibujar(guardado, (int)(cajaOk.X + cajaOk.Width / 2 - aGuardado / 2f),
                (int)(cajaOk.Y + cajaOk.Height / 2 - 6), 12, Paleta.ConAlfa(Bien, 0.55f + 0.45f * fuerza));
        }
        else Tecla(cajaOk, Idioma.T("GUARDAR NOMBRES"), focoOk, encimaOk, 12);
        if ((encimaOk && IsMouseButtonPressed(MouseButton.Left)) || (focoOk && confirmar))
        {
            // Whether GuardarEnLibreta accepts the name decides the GUARDADO flash. When it
            // returns false, only the sound plays.
            if (PerfilLocal.GuardarEnLibreta(_nombreInv[s])) _avisoGuardado[s] = 1.1f;
            Sonidos.Reproducir("elegir");
        }

        // B, or Escape for the keyboard owner, closes the keyboard the same way OK does.
        if ((nav?.Volver() == true || (esTeclado && IsKeyPressed(KeyboardKey.Escape)))) Cerrar();
        return;

        void Cerrar()
        {
            // A blank or all-space name is replaced with a fresh bot name, so a guest never ends
            // up nameless.
            if (_nombreInv[s].Trim().Length == 0) _nombreInv[s] = NombresBot.Elegir(s, NombresBot.Semilla());
            _escribiendo[s] = false;
        }
    }

    // Los nombres guardados en el perfil: arriba/abajo para moverse, confirmar para usarlo, X para borrarlo.
    private void LibretaDeCarta(int s, Rectangle caja, Navegador nav)
    {
        // While a name waits for deletion, the question replaces the list.
        if (_porBorrar[s].Length > 0)
        {
            PreguntaDeBorrado(s, caja, nav);
            return;
        }

        var libreta = PerfilLocal.Libreta;
        var x0 = caja.X + 12;
        var ancho = caja.Width - 24;
        var y0 = caja.Y + 96;
        Ui.TextoEn(Idioma.T("NOMBRES GUARDADOS"), caja.X + caja.Width / 2f, (int)y0 - 22, 13, Paleta.TextoTenue);

        // With an empty notebook, only the message and the VOLVER button are shown.
        if (libreta.Count == 0)
        {
            Ui.TextoEn(Idioma.T("Sin nombres guardados"), caja.X + caja.Width / 2f, (int)y0 + 20, 12,
                Paleta.TextoTenue);
        }
        else
        {
            var vertical = nav?.Vertical() ?? 0;
            if (vertical != 0) _libretaSel[s] = Math.Clamp(_libretaSel[s] + vertical, 0, libreta.Count - 1);
            // Clamped again every tick, because a deletion can shrink the list below the stored
            // index.
            _libretaSel[s] = Math.Clamp(_libretaSel[s], 0, libreta.Count - 1);
            // Rows are 30 px apart and 60 px are kept for the footer; at least one row always
            // shows.
            var visibles = Math.Max(1, (int)((caja.Y + caja.Height - 60 - y0) / 30));
            // Keeps the selection near the middle of the window. Example: 10 names, 5 visible,
            // selection 7: the first row shown is clamp(7 - 2, 0, 5) = 5, so names 5 to 9 show.
            var primera = Math.Clamp(_libretaSel[s] - visibles / 2, 0, Math.Max(0, libreta.Count - visibles));
            var pad = _pad[s];
            // Delete is the pad's left face button, or the Delete key for a seat without a pad.
            var borrar = (pad >= 0 && IsGamepadButtonPressed(pad, GamepadButton.RightFaceLeft)) ||
                         (pad < 0 && IsKeyPressed(KeyboardKey.Delete));
            // Confirm counts only when this seat's A is unclaimed this tick.
            var confirmar = nav?.Confirmar() == true && TomarA(_pad[s]);
            nav?.Volver();
            // Sólo los renglones que entran, alrededor del elegido.
            for (var i = primera; i < libreta.Count && i < primera + visibles; i++)
            {
                var seleccionado = i == _libretaSel[s] && !OcultaMando;
                var cajaNombre = new Rectangle(x0, y0, ancho - 34, 26);
                var encima = CheckCollisionPointRec(Puntero, cajaNombre);
                Tecla(cajaNombre, libreta[i], seleccionado, encima, 13);
                var cajaBorrar = new Rectangle(x0 + ancho - 30, y0, 30, 26);
                var encimaBorrar = CheckCollisionPointRec(Puntero, cajaBorrar);
                DrawRectangleRec(cajaBorrar,
                    Paleta.ConAlfa(Paleta.Peligro, encimaBorrar ? 0.7f : 0.12f));
                DrawRectangleLinesEx(cajaBorrar, encimaBorrar ? 2 : 1,
                    Paleta.ConAlfa(Paleta.Peligro, encimaBorrar ? 1f : 0.5f));
                // En el renglón elegido, el glifo del mando centrado en el casillero.
                var aGlifo = seleccionado ? Glifos.AnchoAtajo("X") : 0f;
                if (aGlifo > 0)
                    Glifos.Atajo(cajaBorrar.X + (cajaBorrar.Width - aGlifo) / 2, cajaBorrar.Y - 2, "X", false);
                else
                {
                    var aX = Texto.Medir("X", 12);
                    Texto.Dibujar("X", (int)(cajaBorrar.X + cajaBorrar.Width / 2f - aX / 2f), (int)cajaBorrar.Y + 7, 12,
                        encimaBorrar ? Color.White : Paleta.Peligro);
                }

                // Asking to delete returns at once, so no later row also reacts to the click.
                if ((encimaBorrar && IsMouseButtonPressed(MouseButton.Left)) || (seleccionado && borrar))
                {
                    _porBorrar[s] = libreta[i];
                    Sonidos.Reproducir("mover");
                    return;
                }

                // Picking a name closes both the notebook and the keyboard and puts the name on
                // the card.
                if ((encima && IsMouseButtonPressed(MouseButton.Left)) || (seleccionado && confirmar))
                {
                    _nombreInv[s] = libreta[i];
                    _verLibreta[s] = false;
                    _escribiendo[s] = false;
                    Sonidos.Reproducir("elegir");
                    return;
                }

                y0 += 30;
            }
        }

        // B leaves the notebook for the keyboard, provided no deletion is pending.
        if (_porBorrar[s].Length == 0 && nav?.Volver() == true)
        {
            _verLibreta[s] = false;
            Sonidos.Reproducir("mover");
        }

        // El aviso de cómo borrar, fijo sobre el botón VOLVER.
        if (libreta.Count > 0)
        {
            // The delete hint is only shown when there is something to delete.
            var aviso = Idioma.T("BORRAR DE LA LISTA");
            var aGrupo =
                Glifos.AnchoAtajo("X") + (Glifos.AnchoAtajo("X") > 0 ? 6f : 0f) + Texto.Medir(aviso, 11);
            var xAviso = caja.X + (caja.Width - aGrupo) / 2f;
            var yAviso = caja.Y + caja.Height - 74;
            Glifos.Atajo(xAviso, yAviso, "X", false);
            Texto.Dibujar(aviso,
                (int)(xAviso + Glifos.AnchoAtajo("X") + (Glifos.AnchoAtajo("X") > 0 ? 6f : 0f)),
                (int)yAviso + 8, 11, Paleta.TextoTenue);
        }

        var cajaVolver = new Rectangle(x0, caja.Y + caja.Height - 46, ancho, 30);
        var encimaVolver = CheckCollisionPointRec(Puntero, cajaVolver);
        Tecla(cajaVolver, Idioma.T("VOLVER"), false, encimaVolver, 12);
        // Only the mouse uses this button; the pad uses B, handled above.
        if (encimaVolver && IsMouseButtonPressed(MouseButton.Left)) _verLibreta[s] = false;
    }

    // Confirmación antes de borrar un nombre de la libreta.
    private void PreguntaDeBorrado(int s, Rectangle caja, Navegador nav)
    {
        // A centred question with the name in large red text and SI/NO buttons. Confirming deletes
        // from the profile's notebook.
        var nombre = _porBorrar[s];
        var centroX = caja.X + caja.Width / 2f;
        var centroY = caja.Y + caja.Height / 2f - 40;

        Ui.TextoEn(Idioma.T("BORRAR DE LA LISTA") + "?",
            centroX, (int)centroY - 46, 13, Paleta.TextoTenue);
        // Narrow cards get smaller text.
        var tamaño = caja.Width >= 300 ? 30 : 20;
        var cajaNombre = new Rectangle(caja.X + 12, centroY - 18, caja.Width - 24, tamaño + 16);
        DrawRectangleRec(cajaNombre, Paleta.ConAlfa(Paleta.Peligro, 0.16f));
        DrawRectangleLinesEx(cajaNombre, 2, Paleta.ConAlfa(Paleta.Peligro, 0.8f));
        Carteles.TextoGrueso(nombre,
            new Vector2(centroX, cajaNombre.Y + cajaNombre.Height / 2f), tamaño,
            new Pinta(Paleta.Peligro, Paleta.Mezclar(Paleta.Peligro, Color.Black, 0.7f)));

        // Each button takes half the card less margins, up to 150 px, and the two sit 12 px apart
        // around the centre.
        var anchoBoton = MathF.Min((caja.Width - 36f) / 2f, 150);
        var referenciaY = cajaNombre.Y + cajaNombre.Height + 22;
        var botonSi = new Rectangle(centroX - anchoBoton - 6, referenciaY, anchoBoton, 36);
        var botonNo = new Rectangle(centroX + 6, referenciaY, anchoBoton, 36);
        var encimaSi = CheckCollisionPointRec(Puntero, botonSi);
        var encimaNo = CheckCollisionPointRec(Puntero, botonNo);
        RespuestaConGlifo(botonSi, "A", Idioma.T("SI"), Paleta.Peligro, encimaSi);
        RespuestaConGlifo(botonNo, "B", "NO", Paleta.Texto, encimaNo);
        // Yes is a click on SI, or A if this seat's A is still unclaimed this tick.
        if (encimaSi && IsMouseButtonPressed(MouseButton.Left) ||
            nav?.Confirmar() == true && TomarA(_pad[s]))
        {
            PerfilLocal.BorrarDeLibreta(nombre);
            _porBorrar[s] = "";
            // Moves the selection up one, so it stays on a valid row after the list shrinks.
            _libretaSel[s] = Math.Max(0, _libretaSel[s] - 1);
            Sonidos.Reproducir("mover");
        }
        else if (encimaNo && IsMouseButtonPressed(MouseButton.Left) || nav?.Volver() == true)
        {
            _porBorrar[s] = "";
            Sonidos.Reproducir("mover");
        }
    }

    // Botón de respuesta con el glifo del mando delante del texto, centrados juntos.
    private static void RespuestaConGlifo(Rectangle caja, string boton, string texto, Color tono, bool encima)
    {
        DrawRectangleRec(caja, Paleta.ConAlfa(tono, encima ? 0.3f : 0.1f));
        DrawRectangleLinesEx(caja, encima ? 2 : 1.5f, Paleta.ConAlfa(tono, encima ? 1f : 0.7f));
        var aBoton = Glifos.AnchoAtajo(boton);
        var aTexto = Texto.Medir(texto, 15);
        // The 6 px gap only exists when a glyph is drawn, so text alone stays centred.
        var separacion = aBoton > 0 ? 6f : 0f;
        var x = caja.X + (caja.Width - (aBoton + separacion + aTexto)) / 2f;
        Glifos.Atajo(x, caja.Y + (caja.Height - 26) / 2f, boton, false);
        Texto.Dibujar(texto, (int)(x + aBoton + separacion), (int)(caja.Y + caja.Height / 2f - 7), 15, tono);
    }

    // Si se está sosteniendo el botón de confirmar del dispositivo de la tarjeta.
    private bool SostieneConfirmar(int s, bool esTeclado)
    {
        // The keyboard owner holds Enter or keypad Enter. A pad holds its bottom face button, and
        // a seat without a pad never counts as holding.
        if (esTeclado) return IsKeyDown(KeyboardKey.Enter) || IsKeyDown(KeyboardKey.KpEnter);
        int pad = _pad[s];
        return pad >= 0 && IsGamepadButtonDown(pad, GamepadButton.RightFaceDown);
    }

    private static void Tecla(Rectangle caja, string texto, bool foco, bool encima, int tamaño = 14)
    {
        var activa = foco || encima;
        DrawRectangleRec(caja, activa ? Paleta.ConAlfa(Paleta.Acento, 0.18f) : Paleta.ConAlfa(Color.White, 0.05f));
        DrawRectangleLinesEx(
            caja, activa ? 2 : 1,
            activa ? Paleta.Acento : Paleta.ConAlfa(Paleta.TextoTenue, 0.35f));
        // Shrinks the font by one point at a time until the text fits 8 px inside the box,
        // stopping at 9. Example: a 14-point label too wide at 14 and 13 is drawn at 12.
        var a = Texto.Medir(texto, tamaño);
        while (a > caja.Width - 8 && tamaño > 9) a = Texto.Medir(texto, --tamaño);
        Texto.Dibujar(texto, (int)(caja.X + caja.Width / 2f - a / 2f), (int)(caja.Y + caja.Height / 2f - tamaño / 2f),
            tamaño, activa ? Paleta.Texto : Paleta.TextoTenue);
    }

    /// <summary>
    /// The three look rows, drawn as carousels at the taller pinta height.
    /// </summary>
    private static bool EsPinta(Item que) => que is Item.Color or Item.Cuchillo or Item.Sombrero;
    /// <summary>
    /// Option count per carousel. Anything other than colour or knife counts hats.
    /// </summary>
    private static int CuantasDe(Item que) => que switch
    {
        Item.Color => Paleta.Personajes.Length,
        Item.Cuchillo => Paleta.Cuchillos.Length,
        _ => Paleta.Sombreros.Length
    };

    // En el carrusel del sombrero la posición 0 es "sin sombrero" (-1).
    private static int ValorDePos(Item que, int pos) => que == Item.Sombrero && pos == 0 ? -1 : pos;
    /// <summary>
    /// Converts a hat value to its carousel position; values at or below 0 map to position 0.
    /// </summary>
    private static int PosDeValor(Item que, int valor) => que == Item.Sombrero && valor <= 0 ? 0 : valor;

    /// <summary>
    /// Draws one carousel option. Colour squares fade with alfa; knives and hats do not, except for
    /// the no-hat dash.
    /// </summary>
    private static void DibujarOpcion(Rectangle caja, Item que, int pos, float alfa)
    {
        switch (que)
        {
            case Item.Color:
                var lado = caja.Width * 0.76f;
                var cuadrado = new Rectangle(caja.X + (caja.Width - lado) / 2, caja.Y + (caja.Height - lado) / 2, lado,
                    lado);
                var p = Paleta.Personaje(pos);
                DrawRectangleRec(cuadrado, Paleta.ConAlfa(p.Tono, alfa));
                break;
            case Item.Cuchillo:
                PanelPinta.IconoCuchillo(caja, Paleta.Cuchillo(pos));
                break;
            default:
                var valor = ValorDePos(que, pos);
                if (valor < 0)
                {
                    // Sin sombrero: un guion gris.
                    var aLetra = Texto.Medir("-", (int)(caja.Width * 0.5f));
                    Texto.Dibujar("-", (int)(caja.X + caja.Width / 2 - aLetra / 2),
                        (int)(caja.Y + caja.Height * 0.25f), (int)(caja.Width * 0.5f),
                        Paleta.ConAlfa(Paleta.TextoTenue, alfa));
                    return;
                }

                // The hat is anchored at 70% of the slot height and sized from the slot width.
                Pinceles.Sombrero(valor, new Vector2(caja.X + caja.Width / 2, caja.Y + caja.Height * 0.7f),
                    caja.Width * 0.5f, caja.Width * 0.72f);
                break;
        }
    }

    /// <summary>
    /// Draws a look carousel and returns true when a mouse click asks for a step, putting its size
    /// in paso. Pad steps and the slide animation are set by the caller through Deslizar.
    /// </summary>
    private bool Carrusel(Rectangle caja, Item que, int asiento, int pos, bool foco, float dt, out int paso)
    {
        // tipo picks the same slot of the per-seat arrays that Festejar and Deslizar use.
        paso = 0;
        var total = CuantasDe(que);
        var tipo = que == Item.Color ? 0 : que == Item.Cuchillo ? 1 : 2;
        var resaltado = foco || CheckCollisionPointRec(Puntero, caja);
        ref var e = ref _escalaPinta[asiento, tipo];
        if (e <= 0) e = 1f;
        // Eases toward a 5% grow on focus or hover and resizes the box around its centre.
        e += ((resaltado ? 1.05f : 1f) - e) * MathF.Min(1f, dt * 14f);
        caja = new Rectangle(caja.X - caja.Width * (e - 1) / 2f, caja.Y - caja.Height * (e - 1) / 2f, caja.Width * e,
            caja.Height * e);
        // El pop: el anillo que se abre al elegir la opción del centro.
        ref var p = ref _pop[asiento, tipo];
        // The pop decays by 2.2 per second, about 0.45 s.
        if (p > 0) p = MathF.Max(0f, p - dt * 2.2f);
        // El desliz vuelve solo a cero: es lo que anima el paso de una opción a otra.
        ref var d = ref _desliz[asiento, tipo];
        // The slide eases to zero at 16 per second, about a quarter per frame at 60 fps, and snaps
        // to 0 below 0.002 so it settles exactly.
        d -= d * MathF.Min(1f, dt * 16f);
        if (MathF.Abs(d) < 0.002f) d = 0;
        DrawRectangleLinesEx(caja, foco
            ? 2
            : 1,
            foco
                ? Paleta.Acento
                : Paleta.ConAlfa(Paleta.TextoTenue, 0.35f));

        var cx = caja.X + caja.Width / 2f;
        // Option size is limited by the height, less 22 px, and by a quarter-ish of the width, so
        // narrow cards don't overlap.
        var tamaño = MathF.Min(caja.Height - 22, caja.Width / 4.6f);
        var cy = caja.Y + caja.Height / 2f;
        // Wide cards show three options per side, narrow ones two.
        var tramos = _cartaAncha ? 3 : 2;
        // La separación sale del ancho que queda fuera de la opción del centro.
        var separación = MathF.Min(tamaño * (_cartaAncha ? 1.6f : 1.25f), (caja.Width - tamaño) / (_cartaAncha ? 6.4f : 4.4f));
        // Spacing is the smaller of a multiple of the option size and what fits outside the centre
        // option. Slots are drawn from the outermost inward, so the centre option is drawn last
        // and stays on top.
        for (var tramo = tramos; tramo >= 0; tramo--)
        for (var signo = 1; signo >= -1; signo -= 2)
        {
            // Skips the mirrored centre, so the centre option is drawn once.
            if (tramo == 0 && signo < 0) continue;
            var delta = tramo * signo;
            // f is the slot's drawn position after the slide. During a slide, options move
            // smoothly between slots.
            var f = delta - d;
            // lejania is 0 at the centre and 1 at the outermost slot; it drives shrinking and fading.
            var lejania = MathF.Min(1f, MathF.Abs(f) / tramos);
            // La del centro late apenas; las de los lados se achican y se apagan.
            var cerca = 1f - MathF.Min(1f, MathF.Abs(f));
            // Only the option near the centre pulses, by up to 3.5%.
            var vivo = 1f + MathF.Sin((float)GetTime() * 3.2f) * 0.035f * cerca;
            // The pop bounce only applies to the centre option: three half-waves of a sine that
            // shrink as p fades.
            var rebote = delta == 0 && p > 0 ? 1f + p * MathF.Sin(p * MathF.PI * 3) * 0.45f : 1f;
            // Example: at the centre (f = 0) the scale is 1.1 times pulse and bounce. At the outer
            // slot of a narrow card (f = 2) lejania is 1, so the scale is 0.38 and the alpha 0.25.
            var escala = (1f - lejania * 0.62f) * (1f + cerca * 0.1f) * vivo * rebote;
            var alfaOpcion = 1f - lejania * 0.75f;
            var ladoOpcion = tamaño * escala;
            var xOpcion = cx + f * separación;
            // Slots that have slid fully past the box edge are skipped.
            if (xOpcion < caja.X - ladoOpcion || xOpcion > caja.X + caja.Width + ladoOpcion) continue;
            var cajaOpcion = new Rectangle(xOpcion - ladoOpcion / 2, cy - ladoOpcion / 2, ladoOpcion, ladoOpcion);

            // Wraps the option index, so the carousel shows the list as a loop.
            var valor = ((pos + delta) % total + total) % total;
            // El halo de detrás y el anillo del pop, antes que la opción.
            if (delta == 0)
                DrawRectangleRounded(
                    new Rectangle(cajaOpcion.X - 4, cajaOpcion.Y - 4, ladoOpcion + 8, ladoOpcion + 8), 0.35f, 8,
                    Paleta.ConAlfa(_tonoPinta, 0.22f));
            // The ring widens from 0.55 to 1.35 times the option size as the pop fades.
            if (delta == 0 && p > 0)
            {
                var t = ladoOpcion * (0.55f + (1 - p) * 0.8f);
                DrawRing(new Vector2(cajaOpcion.X + ladoOpcion / 2, cajaOpcion.Y + ladoOpcion / 2), t - 2.5f, t,
                    0, 360, 28, Paleta.ConAlfa(_tonoPinta, p * 0.75f));
            }

            DibujarOpcion(cajaOpcion, que, valor, alfaOpcion);

            // Con mouse, una opción lateral da el paso; la del centro festeja.
            if (!_listo[asiento] && CheckCollisionPointRec(Puntero, cajaOpcion) &&
                IsMouseButtonPressed(MouseButton.Left))
            {
                // A side option returns its own offset, so clicking the option two slots right
                // moves the look by 2. A ready player can't click.
                if (delta != 0) paso = delta;
                else Festejar(asiento, que);
            }
        }

        return paso != 0;
    }

    private void Deslizar(int asiento, Item que, int paso)
    {
        // Subtracting paso means the new centre starts at the slot it came from and slides back to
        // 0. After a step of +1, d is -1, so the new centre is first drawn one slot to the right.
        // Clamped to three slots each way.
        var tipo = que == Item.Color ? 0 : que == Item.Cuchillo ? 1 : 2;
        // El desliz se acumula, hasta tres tramos para cada lado.
        _desliz[asiento, tipo] = Math.Clamp(_desliz[asiento, tipo] - paso, -3f, 3f);
    }

    // Botón de franja: PONER UN BOT y QUITAR EL BOT.
    private bool BotonFranja(Rectangle caja, string texto, Color tono, bool prendido, bool foco)
    {
        // Returns true only on a left click. The focus flag only draws the accent border; pad
        // confirms are handled by the caller.
        var encima = CheckCollisionPointRec(Puntero, caja);
        DrawRectangleRec(caja, Paleta.ConAlfa(tono, prendido ? 0.32f : encima ? 0.16f : 0.06f));
        DrawRectangleLinesEx(caja, foco || encima || prendido ? 2 : 1,
            prendido ? tono : foco || encima ? Paleta.Acento : Paleta.Pared);
        var a = Texto.Medir(texto, 15);
        Texto.Dibujar(texto, (int)(caja.X + caja.Width / 2f - a / 2f), (int)caja.Y + (int)(caja.Height / 2) - 8, 15,
            prendido ? tono : Paleta.Texto);
        return encima && IsMouseButtonPressed(MouseButton.Left);
    }

    // ---- Sala ----

    private void Sala(Juego juego, float dt)
    {
        // El estado de la salida al empezar el tick: lo que se abre ahora no toma el mismo clic.
        var confirmarSalirAntes = _confirmarSalir;
        // The top bar uses the master's glyph family; it is reset straight away so each card can
        // set its own.
        Glifos.TipoForzado = FamiliaMaster;
        Glifos.Mudos = MasterEsPc;
        BarraDeArriba(juego, dt);
        Glifos.TipoForzado = null;
        Glifos.Mudos = false;

        // El VOLVER de la esquina abre la confirmación de salida.
        if (Ui.BotonVolverEsquina() && !confirmarSalirAntes)
            _confirmarSalir = true;

        // Team rows and team colours apply to football as well as to the team modes.
        var hayEquipos = (ModoDeJuego)_modo == ModoDeJuego.Futbol ||
                          ModosDeJuego.PorEquipos((ModoDeJuego)_modo);
        var controles = Dispositivos.Controles();
        var cupo = CupoModal;
        // Pads already seated, except the keyboard owner's, so a press from them isn't taken as a
        // new join.
        var padsEnUso = new HashSet<int>();
        for (var s = 0; s < 6; s++)
            if (_asiento[s] == Ocupa.Humano && s != _duenoEn && _pad[s] >= 0)
                padsEnUso.Add(_pad[s]);
        // invDuenoListo is true when the keyboard owner is ready or typing a name. Enter, Escape,
        // M and the number keys are then left to them.
        var hayDueno = _duenoEn >= 0;
        var invDuenoListo = hayDueno && (_listo[_duenoEn] || _escribiendo[_duenoEn]);
        var master = Master;
        // The master has something open or is steering a card. B on their pad is then not taken as
        // a request to exit.
        var masterMirando = master >= 0 && (_listo[master] || _escribiendo[master] || _masterEn >= 0 ||
                                            _masterDentro || _masterZona > 0 || _paletaEq >= 0);
        // The mode can change with no master, or while the master is not ready, not typing and has
        // no palette open.
        var cambiaModo = !confirmarSalirAntes && (master < 0 ||
                                                  !_listo[master] && !_escribiendo[master] &&
                                                  _paletaEq < 0);
        // Enter adds or removes the keyboard owner, except while the owner is ready or typing.
        var sumaTec = !confirmarSalirAntes && IsKeyPressed(KeyboardKey.Enter) && !invDuenoListo;
        // M en el teclado o Y en el mando del master abren el selector de arena.
        if (!confirmarSalirAntes && _paletaEq < 0 &&
            (master < 0 || !_listo[master] && !_escribiendo[master]))
        {
            // With no master any connected pad can open the picker; otherwise only the master's
            // pad can.
            var abrirArena = !invDuenoListo && IsKeyPressed(KeyboardKey.M);
            foreach (var pad in controles)
                if (master < 0 || pad == _pad[master])
                {
                    if (IsGamepadButtonPressed(pad, GamepadButton.RightFaceUp))
                        abrirArena = true;
                }

            if (abrirArena)
                AbrirArena();
        }

        // LT steps back and RT forward through ModosLocales with wraparound. Example: from the
        // last mode, RT gives ((4 + 1) % 5 + 5) % 5 = 0, the first.
        if (cambiaModo)
        {
            // LT/RT en el mando del master, o los números del teclado.
            var derecho = 0;
            foreach (var pad in controles)
                if (master < 0 || pad == _pad[master])
                {
                    if (IsGamepadButtonPressed(pad, GamepadButton.LeftTrigger2)) derecho = -1;
                    if (IsGamepadButtonPressed(pad, GamepadButton.RightTrigger2)) derecho = 1;
                }

            if (!invDuenoListo)
                for (var mi = 0; mi < ModosLocales.Length; mi++)
                    if (IsKeyPressed(KeyboardKey.One + mi))
                        CambiarModo(juego, ModosLocales[mi]);

            if (derecho != 0)
            {
                var n = ModosLocales.Length;
                // A mode not in the list counts as the first button.
                var idx = Math.Max(0, Array.IndexOf(ModosLocales, _modo));
                CambiarModo(juego, ModosLocales[((idx + derecho) % n + n) % n]);
            }

            // Recomputed because the mode may have just changed and, with it, the cupo.
            hayEquipos = (ModoDeJuego)_modo == ModoDeJuego.Futbol ||
                          ModosDeJuego.PorEquipos((ModoDeJuego)_modo);
            cupo = CupoModal;
        }

        // El master salta entre tarjetas con los hombros, y navega la sala cuando está afuera.
        var navMaster = master < 0 ? null : master == _duenoEn ? _navTec : _navs[master];
        // The master's pad moves around the room only while the master is not ready, not typing
        // and has no palette open.
        var sumaMandoMaster = master >= 0 && navMaster != null && !_listo[master] && !_escribiendo[master] &&
                               _paletaEq < 0;
        // With no master, the frame state is reset so a new master starts inside their own card.
        if (master < 0)
        {
            _masterEn = -1;
            _masterDentro = true;
            _masterZona = 0;
        }
        else if (sumaMandoMaster)
        {
            // The shoulders jump straight to the next card without a human, from the one being
            // looked at, and always enter it.
            var salto = navMaster.Hombros();
            if (salto != 0)
            {
                _masterZona = 0;
                _masterEn = ParadaSiguiente(_masterEn < 0 ? master : _masterEn, salto, cupo, master);
                if (_masterEn >= 0)
                {
                    _focoTarjeta[_masterEn] = 0;
                    _enDado[_masterEn] = false;
                }

                _masterDentro = true;
            }

            // Card-to-card and team-bar navigation only runs while the master is outside a card or
            // on the bar.
            if (!_masterDentro || _masterZona > 0)
                NavegarMaster(juego, navMaster, master, cupo, hayEquipos);
        }

        // El mouse sólo opera la sala si no hay master con mando.
        var mouseOperar = master < 0 || _duenoEn < 0 || master == _duenoEn;
        // Mutes the mouse for the team chips when the master is on a pad and the keyboard owner is
        // seated but not master.
        _mouseMudo = !mouseOperar;

        // Los chips de color de cada equipo, abajo a la izquierda; un clic abre su paleta.
        if (hayEquipos)
        {
            for (var ce = 0; ce < 2; ce++)
            {
                var cajaChip = CajaChip(ce);
                var encimaChip = CheckCollisionPointRec(Puntero, cajaChip);
                var tono = Paleta.Personaje(_colorEq[ce]);
                Ui.SonarHover(Ui.Id("mlocal-coloreq", ce), encimaChip);
                DrawRectangleRec(cajaChip, Paleta.ConAlfa(tono.Tono, encimaChip ? 0.22f : 0.12f));
                DrawRectangleLinesEx(cajaChip, encimaChip ? 2 : 1, tono.Tono);
                if (_masterZona == 2 && _selPie == ce)
                    DrawRectangleLinesEx(
                        new Rectangle(cajaChip.X - 3, cajaChip.Y - 3, cajaChip.Width + 6, cajaChip.Height + 6), 2f,
                        Paleta.Acento);
                DrawRectangle((int)cajaChip.X + 8, (int)cajaChip.Y + 8, 20, 20, tono.Tono);
                Texto.Dibujar($"{Idioma.T("EQUIPO")} {ce + 1}", (int)cajaChip.X + 34, (int)cajaChip.Y + 4, 12,
                    Paleta.TextoTenue);
                Texto.Dibujar(Idioma.T(tono.Nombre).ToUpperInvariant(), (int)cajaChip.X + 34, (int)cajaChip.Y + 19,
                    12, tono.Tono);
                if (encimaChip && IsMouseButtonPressed(MouseButton.Left))
                {
                    // A second click on the same chip closes its palette, and a click on the other
                    // chip switches to it.
                    _paletaEq = _paletaEq == ce ? -1 : ce;
                    Sonidos.Reproducir("elegir");
                }
            }
        }

        // The mouse is unmuted again before the cards, which set their own muting.
        _mouseMudo = false;
        // Enter: el dueño en teclado entra a la sala, o sale si ya estaba.
        if (sumaTec)
        {
            // With the owner already seated, Enter removes them and frees their seat. Otherwise it
            // seats them in Destino's seat with no pad.
            if (hayDueno)
            {
                _asiento[_duenoEn] = Ocupa.Vacio;
                _listo[_duenoEn] = false;
                _duenoEn = -1;
                Sonidos.Reproducir("mover");
            }
            else
            {
                // Joining can replace a bot, since Destino falls back to bot seats.
                var d = Destino();
                if (d >= 0)
                {
                    _asiento[d] = Ocupa.Humano;
                    _pad[d] = -1;
                    _duenoEn = d;
                    _focoTarjeta[d] = 0;
                    Sonidos.Reproducir("elegir");
                }
            }
        }

        // A en un mando libre: ese mando entra a la sala.
        foreach (var nuevoPad in controles)
        {
            // Pads can't join while the exit prompt is open. At most one pad joins per tick,
            // because of the break below.
            if (confirmarSalirAntes) break;
            if (padsEnUso.Contains(nuevoPad) || !IsGamepadButtonPressed(nuevoPad, GamepadButton.RightFaceDown))
                continue;
            // Stops once humans fill the cupo.
            if (Humanos >= cupo) break;
            var d = Destino();
            if (d < 0) break;
            _asiento[d] = Ocupa.Humano;
            _pad[d] = nuevoPad;
            if (d == _duenoEn) _duenoEn = -1;
            // Uses the guest look saved for this seat when there is one, otherwise a random one.
            _pintasInv[d] = PerfilLocal.TieneInvitado(d)
                ? PerfilLocal.PintaInvitado(d, juego.Aspecto1)
                : PintaAleatoria();
            _listo[d] = false;
            _focoTarjeta[d] = 0;
            _navego[d] = false;
            Sonidos.Reproducir("elegir");
            break;
        }

        // Si la tarjeta que miraba el master pasó a ser de un humano, vuelve a la propia.
        var masterActual = Master;
        // Sends the master back to their own card when the card they watched now has a human, is
        // past the cupo, or there is no master.
        if (_masterEn >= 0 && (masterActual < 0 || _masterEn >= cupo || _asiento[_masterEn] == Ocupa.Humano))
            _masterEn = -1;
        // Watching an empty card always puts the master outside it, where A seats a bot.
        if (_masterEn >= 0 && _asiento[_masterEn] == Ocupa.Vacio) _masterDentro = false;

        // Each card is drawn and handled in seat order. Presses claimed with TomarA by an earlier
        // card are not seen by later ones.
        for (var s = 0; s < cupo; s++)
        {
            var caja = CajaTarjeta(s);
            var asientoT = _asiento[s];
            var duenoEnEsta = s == _duenoEn;
            var padT = _pad[s];

            // A human card answers only to its own device, so the mouse is muted there unless it
            // is the keyboard owner's card.
            _mouseMudo = asientoT == Ocupa.Humano && !duenoEnEsta;
            Glifos.TipoForzado = null;
            Glifos.Mudos = false;

            // Los glifos son los de quien maneja la tarjeta: el master en las de bots.
            var glifosDe = asientoT == Ocupa.Bot ? masterActual : s;
            // Bot cards show the master's glyphs, since the master drives them. A keyboard device
            // mutes glyphs, and a pad forces its own family.
            if (asientoT != Ocupa.Vacio && glifosDe >= 0)
            {
                if (glifosDe == _duenoEn)
                    Glifos.Mudos = true;
                else if (_pad[glifosDe] >= 0)
                    Glifos.TipoForzado = Dispositivos.TipoDe(_pad[glifosDe]);
            }

            // With teams the card takes its team's colour. The mapping from team to palette index
            // is _colorEq.
            var colorEquipo = Paleta.Personaje(_colorEq[_equipos[s]]);
            var tono = colorEquipo.Tono;

            // Rebuilds the seat's navigator when its pad changed, and clears it for keyboard or
            // empty seats.
            if (padT != _padPrevio[s])
            {
                _navs[s] = padT >= 0 ? Navegador.DeControl(padT) : null;
                _padPrevio[s] = padT;
            }

            // Only human seats advance their navigators. Bot cards are driven through the master's
            // navigator.
            if (asientoT == Ocupa.Humano) _navs[s]?.Avanzar(dt);

            Color tonoCarta;
            // Empty cards are wall-grey, bots take the team tint with teams, humans take their own
            // colour without teams and the team colour with them.
            if (asientoT != Ocupa.Humano)
                tonoCarta = asientoT == Ocupa.Bot && hayEquipos
                    ? Paleta.ConAlfa(tono, 0.7f)
                    : Paleta.ConAlfa(Paleta.Pared, 0.8f);
            else if (!hayEquipos)
                tonoCarta = Paleta.Personaje(duenoEnEsta ? juego.Aspecto1.Color : _pintasInv[s].Color)
                    .Tono;
            else
                tonoCarta = tono;

            // Saved for LuzDeListo, which runs after all cards.
            _tonoCarta[s] = tonoCarta;
            DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, asientoT == Ocupa.Vacio ? 0.015f : 0.045f));
            DrawRectangleLinesEx(caja, asientoT == Ocupa.Vacio ? 1f : 2f, tonoCarta);
            if (asientoT != Ocupa.Vacio)
                DrawRectangle((int)caja.X, (int)caja.Y, (int)caja.Width, 3, tonoCarta);

            var anchoDentro = caja.Width - 32;
            // The card's own navigator: keyboard for the owner, the seat's pad navigator for other
            // humans, none for bots and empty seats.
            var navT = asientoT == Ocupa.Humano ? duenoEnEsta ? _navTec : _navs[s] : null;
            // The master's own card only takes input while the master is inside it, not watching
            // another card and not on the team bar.
            var sumaMando = asientoT == Ocupa.Humano && navT is { } && !_listo[s] && !_escribiendo[s] &&
                             (s != masterActual || _masterEn < 0 && _masterDentro && _masterZona == 0);
            // mirando is true when the master's frame is on this card and it isn't the master's
            // own. enPropia adds that the master is inside it.
            var mirando = masterActual >= 0 && _masterZona == 0 && _masterEn == s &&
                         !(s == masterActual);
            var enPropia = mirando && _masterDentro;
            // El mando del master, para manejar desde él la tarjeta que mira.
            var navMirando = masterActual < 0 ? null :
                masterActual == _duenoEn ? _navTec : _navs[masterActual];

            // Focus shows when the seat's pad has started navigating and glyphs are visible, or
            // when the master is inside this other card.
            var conFoco = sumaMando && _navego[s] && !OcultaMando || enPropia;

            // El master afuera de las tarjetas: un marco en la que tiene elegida.
            if (masterActual >= 0 && _masterZona == 0 && !_masterDentro && !OcultaMando &&
                (_masterEn < 0 ? s == masterActual : _masterEn == s))
                DrawRectangleLinesEx(new Rectangle(
                    caja.X - 4, caja.Y - 4, caja.Width + 8, caja.Height + 8), 3f, Paleta.Acento);

            // Empty cards have no header.
            if (asientoT != Ocupa.Vacio)
            {
                var nombre = asientoT == Ocupa.Bot ? Idioma.T("BOT") :
                    duenoEnEsta ? juego.NombreLimpio : _nombreInv[s];
                var subtitulo = asientoT == Ocupa.Bot ? Dificultades.Nombre(_dificultadBot[s]) :
                    duenoEnEsta ? Idioma.T("TECLADO")
                        : NombrePad(controles, padT);
                // The master's card says so in place of the device name.
                if (asientoT == Ocupa.Humano && s == masterActual) subtitulo = "(MASTER)";

                if (asientoT == Ocupa.Humano)
                {
                    // El nombre del invitado: un clic abre el teclado para cambiarlo.
                    var focoNombre = conFoco && _focoTarjeta[s] == 0 && !duenoEnEsta;
                    // Cards at least 300 px wide get the larger name, and the name box is capped
                    // so it clears the X button.
                    var tamNombre = caja.Width >= 300 ? 26f : 18f;
                    var anchoNombre = Carteles.AnchoDe(nombre, tamNombre, Carteles.GrosorPara(tamNombre));
                    var cajaNombre = new Rectangle(caja.X + 8, caja.Y + 8,
                        MathF.Min(anchoNombre + 20, caja.Width - 56), tamNombre + 12);
                    var encimaNombre = CheckCollisionPointRec(Puntero, cajaNombre);
                    DrawRectangleRec(cajaNombre, Paleta.ConAlfa(Color.Black, 0.55f));
                    DrawRectangleLinesEx(cajaNombre, focoNombre || encimaNombre ? 2 : 1,
                        focoNombre || encimaNombre ? Paleta.Acento : Paleta.ConAlfa(tonoCarta, 0.45f));
                    Carteles.TextoGrueso(nombre,
                        new Vector2(cajaNombre.X + cajaNombre.Width / 2,
                            cajaNombre.Y + cajaNombre.Height / 2), tamNombre,
                        new Pinta(tonoCarta,
                            Paleta.Mezclar(tonoCarta, Color.Black, 0.7f)));
                    Texto.Dibujar(subtitulo, (int)cajaNombre.X + 2, (int)(cajaNombre.Y + cajaNombre.Height + 3), 11,
                        Paleta.TextoTenue);
                    // A click on the name opens the keyboard, except on the keyboard owner's card
                    // or a ready card.
                    if (encimaNombre && !duenoEnEsta && !_listo[s] &&
                        IsMouseButtonPressed(MouseButton.Left))
                    {
                        _escribiendo[s] = true;
                        _verLibreta[s] = false;
                        _tecFila[s] = 0;
                        _tecCol[s] = 0;
                        Sonidos.Reproducir("elegir");
                    }
                }
                else
                {
                    // La dificultad del bot tiembla más cuanto más difícil es.
                    var cx = caja.X + caja.Width / 2f;
                    var st = Texto.Medir(nombre, 12);
                    Texto.Dibujar(nombre, (int)(cx - st / 2f), (int)caja.Y + 10, 12,
                        Paleta.ConAlfa(Paleta.TextoTenue, 0.8f));
                    var tonoDif = IconosDificultad.Tono(_dificultadBot[s]);
                    // The difficulty's byte value over 4 sets the speed and shake. Value 0 barely
                    // moves, and value 4 shakes by up to 2.4 px and tilts by up to 3.5.
                    var fuerza = (byte)_dificultadBot[s] / 4f;
                    var t = juego.Tiempo * (2.2f + fuerza * 7f) + s * 0.9f;
                    var tamDif = (caja.Width >= 300
                        ? 22f
                        : 17f) * (1f + MathF.Sin(t) * (0.02f + fuerza * 0.06f));
                    var temblor = fuerza * fuerza * 2.4f;
                    var centroDif = new Vector2(cx + MathF.Sin(t * 3.1f) * temblor,
                        caja.Y + 36 + MathF.Cos(t * 2.3f) * temblor);
                    Carteles.TextoGrueso(subtitulo, centroDif, tamDif,
                        new Pinta(tonoDif, Paleta.Mezclar(tonoDif, Color.Black, 0.7f)), 1f, -1,
                        MathF.Sin(t * 0.8f) * fuerza * 3.5f);
                }
            }

            // While typing, the keyboard replaces the rows, and continue skips the rest of this
            // card.
            if (_escribiendo[s])
            {
                TecladoDeCarta(s, caja, duenoEnEsta ? _navTec : _navs[s], duenoEnEsta);
                continue;
            }

            var items = ItemsDe(s, hayEquipos, duenoEnEsta);
            // A seat with no rows keeps focus 0.
            _focoTarjeta[s] = items.Count > 0
                ? Math.Clamp(_focoTarjeta[s], 0, items.Count - 1)
                : 0;
            // Cards 500 px wide or more switch to the wide layout.
            _cartaAncha = caja.Width >= 500;
            var altoPinta = _cartaAncha ? 68f : 52f;
            var pasoPinta = altoPinta + 10f;
            var altoRenglones = 0f;
            // These heights must match the y steps after each row further down. Rows are stacked
            // up from piso, so the last one ends 23 px above the card bottom.
            foreach (var l in items)
                altoRenglones += l == Item.Nombre ? 0f
                    : EsPinta(l) ? pasoPinta
                    : l == Item.Listo ? 46f
                    : l == Item.Dificultad ? 42f
                    : 34f;
            var piso = caja.Y + caja.Height - 23f - altoRenglones;
            if (asientoT != Ocupa.Vacio)
            {
                int colorP, cuchilloP, sombreroP;
                if (asientoT == Ocupa.Bot)
                {
                    colorP = _pintasBot[s].Color;
                    cuchilloP = _pintasBot[s].Skin;
                    sombreroP = _pintasBot[s].Sombrero;
                }
                else if (duenoEnEsta)
                {
                    colorP = juego.Color;
                    cuchilloP = juego.Skin;
                    sombreroP = juego.Sombrero;
                }
                else
                {
                    colorP = _pintasInv[s].Color;
                    cuchilloP = _pintasInv[s].Skin;
                    sombreroP = _pintasInv[s].Sombrero;
                }

                // Starting figure scale by card width. The next two lines shrink it so the figure
                // fits the height between head and body marks and the card width.
                var escalaP = caja.Width >= 380
                    ? 2.6f
                    : caja.Width >= 300
                        ? 2.7f
                        : caja.Width >= 230
                            ? 2.16f
                            : 1.8f;
                var cabeza = caja.Y + (_cartaAncha
                    ? 16
                    : 56);
                var cuerpo = piso - (_cartaAncha
                    ? 34
                    : 26);
                // Example: a 306-wide card starts at 2.7 and the width limit (306 - 20) / 53 ≈ 5.4
                // doesn't bind, so only the height can lower it.
                escalaP = MathF.Min(escalaP, (cuerpo - cabeza) / 67);
                escalaP = MathF.Min(escalaP, (caja.Width - 20) / 53);
                var yVitrina = cabeza + (cuerpo - cabeza) * 0.4f + escalaP * 27.5f;
                // With teams the figure wears the team colour instead of its own.
                Ui.Vitrina(new Vector2(caja.X + caja.Width / 2f + escalaP * 3.5f, yVitrina),
                    hayEquipos && asientoT != Ocupa.Vacio
                        ? _colorEq[_equipos[s]]
                        : colorP, cuchilloP, sombreroP, juego.Tiempo, escalaP, 0.35f, piso - 10, 0);
            }

            var y = piso;
            // A human's start button marks them ready directly, without claiming their A.
            if (asientoT == Ocupa.Humano)
            {
                // START del mando marca listo.
                if (!confirmarSalirAntes && padT >= 0 && !_listo[s] && !_escribiendo[s] &&
                    IsGamepadButtonPressed(padT, GamepadButton.MiddleRight))
                    MarcarListo(s);

                // La X de la esquina saca al jugador de la sala.
                var anchoX = padT >= 0 ? Glifos.AnchoAtajo("X") : 0f;
                // The remove button sits in the card's top-right corner.
                var cajaX = new Rectangle(caja.X + caja.Width - 40, caja.Y + 8, 32, 30);
                // Uses Ui.Mouse instead of Puntero, so this button still answers the mouse on
                // cards where Puntero is muted. Acting on it is still blocked while the exit
                // prompt is open.
                var encimaX = CheckCollisionPointRec(Ui.Mouse, cajaX);
                DrawRectangleRec(cajaX, Paleta.ConAlfa(Paleta.Peligro, encimaX ? 0.7f : 0.1f));
                DrawRectangleLinesEx(cajaX, encimaX ? 2 : 1,
                    Paleta.ConAlfa(Paleta.Peligro, encimaX ? 1f : 0.5f));
                if (anchoX > 0 && !OcultaMando)
                    Glifos.Atajo(cajaX.X + (cajaX.Width - anchoX) / 2, cajaX.Y + 2, "X", false);
                else
                {
                    var aX = Texto.Medir("X", 15);
                    Texto.Dibujar("X", (int)(cajaX.X + cajaX.Width / 2f - aX / 2f),
                        (int)(cajaX.Y + cajaX.Height / 2f - 7), 15,
                        encimaX ? Color.White : Paleta.Peligro);
                }

                // Removal by mouse, or by the pad's left face button, frees the seat and its pad,
                // and the owner too if it was theirs.
                if (!confirmarSalirAntes && (encimaX && IsMouseButtonPressed(MouseButton.Left) ||
                                             (padT >= 0 && IsGamepadButtonPressed(padT,
                                                 GamepadButton.RightFaceLeft))))
                {
                    _asiento[s] = Ocupa.Vacio;
                    if (duenoEnEsta) _duenoEn = -1;
                    _pad[s] = -1;
                    _navs[s] = null;
                    _padPrevio[s] = -99;
                    _listo[s] = false;
                    _focoTarjeta[s] = 0;
                    _navego[s] = false;
                }

                // Working copies of the look. They change during the rows and are written back
                // once after the loop.
                var color = duenoEnEsta ? juego.Color : _pintasInv[s].Color;
                var cuchillo = duenoEnEsta ? juego.Skin : _pintasInv[s].Skin;
                var sombrero = duenoEnEsta ? juego.Sombrero : _pintasInv[s].Sombrero;
                var cambiaPinta = false;
                // Carousels on this card take the card tint for their halo.
                _tonoPinta = tonoCarta;
                for (var i = 0; i < items.Count; i++)
                {
                    // The focus ring only shows on the row under this seat's cursor.
                    var focoItem = conFoco && _focoTarjeta[s] == i;
                    var cajaRenglon = new Rectangle(caja.X + 16, y, anchoDentro, EsPinta(items[i]) ? altoPinta : 30);
                    switch (items[i])
                    {
                        case Item.Color:
                            if (Carrusel(cajaRenglon, Item.Color, s, color, focoItem, dt, out var pasoColor))
                            {
                                // Adding the length before the modulo keeps small negative steps
                                // positive. Example with ten colours: colour 0 and a step of -2
                                // give 8.
                                color = (color + pasoColor + Paleta.Personajes.Length) % Paleta.Personajes.Length;
                                Deslizar(s, Item.Color, pasoColor);
                                cambiaPinta = true;
                            }

                            break;
                        case Item.Cuchillo:
                            if (Carrusel(cajaRenglon, Item.Cuchillo, s, cuchillo, focoItem, dt,
                                    out var pasoCuchillo))
                            {
                                cuchillo = (cuchillo + pasoCuchillo + Paleta.Cuchillos.Length) % Paleta.Cuchillos.Length;
                                Deslizar(s, Item.Cuchillo, pasoCuchillo);
                                cambiaPinta = true;
                            }

                            break;
                        case Item.Sombrero:
                            // The hat carousel works in positions, not values, so PosDeValor
                            // converts first.
                            if (Carrusel(cajaRenglon, Item.Sombrero, s,
                                    PosDeValor(Item.Sombrero, sombrero), focoItem, dt, out var pasoSombrero))
                            {
                                sombrero = PasarSombrero(sombrero, pasoSombrero);
                                Deslizar(s, Item.Sombrero, pasoSombrero);
                                cambiaPinta = true;
                            }

                            break;
                        case Item.Equipo:
                            for (var ce = 0; ce < 2; ce++)
                            {
                                var cajaEquipo = new Rectangle(caja.X + 16 + ce * (anchoDentro / 2f), y,
                                    anchoDentro / 2 - 4, 30);
                                var encimaT = CheckCollisionPointRec(Puntero, cajaEquipo);
                                Banderita(cajaEquipo, ce, _equipos[s] == ce, encimaT,
                                    juego.Tiempo + s);
                                // Team changes by click are refused while ready. The bots are then
                                // rebalanced so sides stay within one player.
                                if (encimaT && IsMouseButtonPressed(MouseButton.Left) &&
                                    _equipos[s] != ce && !_listo[s])
                                {
                                    _equipos[s] = (byte)(ce);
                                    RebalancearBots();
                                    Sonidos.Reproducir("mover");
                                }
                            }

                            if (focoItem)
                                DrawRectangleLinesEx(new Rectangle(
                                    cajaRenglon.X - 3, cajaRenglon.Y - 3, cajaRenglon.Width + 6,
                                    cajaRenglon.Height + 6), 2f,
                                    Paleta.Acento);
                            break;
                        case Item.Listo:
                        {
                            // El botón de listo ocupa el hueco que queda hasta el pie de la tarjeta.
                            var ap = Texto.Medir(Idioma.T("LISTO"), 16);
                            // The button must fit the word plus 44 px, or glyph, gap, word and 18
                            // px; it is never under 55% of the row.
                            var ag = Glifos.AnchoAtajo("START");
                            var anchoRotulo = MathF.Max(ap + 44, ag > 0 ? ag + 7 + ap + 18 : 0);
                            var anchoBoton = MathF.Max(cajaRenglon.Width * 0.55f,
                                MathF.Min(cajaRenglon.Width, anchoRotulo));
                            // The button is 1.4 times the row height.
                            var alturaBoton = cajaRenglon.Height * 1.4f;
                            var hueco = i > 0 ? EsPinta(items[i - 1]) ? 10f : 4f : 0f;
                            // The button sits halfway between its row and the card bottom, less
                            // the gap above it. desde is never negative.
                            var hastaAbajo = caja.Y + caja.Height - cajaRenglon.Y - alturaBoton;
                            var desde = MathF.Max(0f, (hastaAbajo - hueco) / 2);
                            var cajaBoton = new Rectangle(cajaRenglon.X + (cajaRenglon.Width - anchoBoton) / 2,
                                cajaRenglon.Y + desde, anchoBoton, alturaBoton);
                            if (BotonListo(cajaBoton, _listo[s], focoItem, s, dt))
                            {
                                if (_listo[s]) DesmarcarListo(s);
                                else MarcarListo(s);
                            }

                            break;
                        }
                    }

                    // Same heights as altoRenglones above. Nombre takes no height because the name
                    // sits in the card header.
                    y += items[i] == Item.Nombre ? 0f : EsPinta(items[i]) ? pasoPinta :
                        items[i] == Item.Listo ? 46f : 34f;
                }

                // The owner's look lives in Juego. A guest's look is saved to the profile for that
                // seat, so it comes back next time.
                if (cambiaPinta)
                {
                    if (duenoEnEsta)
                    {
                        juego.Color = color;
                        juego.Skin = cuchillo;
                        juego.Sombrero = sombrero;
                    }
                    else
                    {
                        _pintasInv[s] = new Aspecto(color, cuchillo, sombrero);
                        PerfilLocal.GuardarPintaInvitado(s, _pintasInv[s]);
                    }

                    Sonidos.Reproducir("mover");
                }

                // El mando de la tarjeta navega sus renglones.
                if (sumaMando)
                {
                    // The first stick movement only turns focus on; it isn't also taken as a step.
                    if (!_navego[s])
                    {
                        // Sin foco hasta el primer movimiento de palanca.
                        if (navT.Vertical() != 0 || navT.Horizontal() != 0) _navego[s] = true;
                    }
                    else
                    {
                        // Read once, so every check below sees the same input.
                        var vertical = navT.Vertical();
                        var horizontal = navT.Horizontal();
                        // El master sale de su tarjeta pasando del primer o del último renglón.
                        if (s == masterActual)
                        {
                            if (vertical > 0 && _focoTarjeta[s] == items.Count - 1 ||
                                vertical < 0 && _focoTarjeta[s] == 0)
                            {
                                _masterDentro = false;
                                vertical = 0;
                            }
                        }

                        // Moving off the top or bottom row was already turned into leaving the
                        // card, so this clamp only moves within the rows.
                        if (vertical != 0)
                        {
                            _focoTarjeta[s] = Math.Clamp(
                                _focoTarjeta[s] + vertical, 0, items.Count - 1);
                        }

                        // The item under focus after any vertical move this tick.
                        var item = items[_focoTarjeta[s]];
                        if (horizontal != 0)
                        {
                            var nuevoColor = color;
                            var nuevoCuchillo = cuchillo;
                            var nuevoSombrero = sombrero;
                            // Left and right step the carousel on look rows, flip the team on the
                            // team row, and, on the master's other rows, move to the next card.
                            if (item == Item.Color)
                            {
                                nuevoColor = (color + horizontal + Paleta.Personajes.Length) %
                                             Paleta.Personajes.Length;
                                Deslizar(s, item, horizontal);
                            }
                            else if (item == Item.Cuchillo)
                            {
                                nuevoCuchillo = (cuchillo + horizontal + Paleta.Cuchillos.Length) %
                                                Paleta.Cuchillos.Length;
                                Deslizar(s, item, horizontal);
                            }
                            else if (item == Item.Sombrero)
                            {
                                nuevoSombrero = PasarSombrero(sombrero, horizontal);
                                Deslizar(s, item, horizontal);
                            }
                            else if (item == Item.Equipo)
                            {
                                // Flipping the team by pad also rebalances bots.
                                _equipos[s] ^= 1;
                                RebalancearBots();
                                Sonidos.Reproducir("mover");
                            }
                            else if (s == masterActual)
                            {
                                // En los demás renglones, los lados llevan al master a la tarjeta vecina.
                                var vecina = s + horizontal;
                                // Only a neighbouring card without a human is taken. Otherwise the
                                // master stays put.
                                if (vecina >= 0 && vecina < cupo &&
                                    _asiento[vecina] != Ocupa.Humano)
                                {
                                    _masterEn = vecina;
                                    _focoTarjeta[vecina] = 0;
                                    Sonidos.Reproducir("mover");
                                }
                            }

                            // Only saved and sounded when a look actually changed.
                            if (nuevoColor != color || nuevoCuchillo != cuchillo || nuevoSombrero != sombrero)
                            {
                                if (duenoEnEsta)
                                {
                                    juego.Color = nuevoColor;
                                    juego.Skin = nuevoCuchillo;
                                    juego.Sombrero = nuevoSombrero;
                                }
                                else
                                {
                                    _pintasInv[s] = new Aspecto(nuevoColor, nuevoCuchillo, nuevoSombrero);
                                    PerfilLocal.GuardarPintaInvitado(s, _pintasInv[s]);
                                }

                                Sonidos.Reproducir("mover");
                            }
                        }

                        // Confirm must claim this device's A. The keyboard owner claims -1 and
                        // pads their own slot.
                        if (navT.Confirmar() && TomarA(duenoEnEsta ? -1 : padT))
                        {
                            var que = items[_focoTarjeta[s]];
                            // A marks ready on the ready row, pops the look rows, flips the team,
                            // or opens the name keyboard.
                            if (que == Item.Listo) MarcarListo(s);
                            else if (EsPinta(que)) Festejar(s, que);
                            else if (que == Item.Equipo)
                            {
                                _equipos[s] ^= 1;
                                RebalancearBots();
                                Sonidos.Reproducir("mover");
                            }
                            else if (que == Item.Nombre)
                            {
                                _escribiendo[s] = true;
                                _verLibreta[s] = false;
                                _tecFila[s] = 0;
                                _tecCol[s] = 0;
                            }
                        }
                    }

                    // B takes the master out of their own card.
                    if (s == masterActual && navT.Volver()) _masterDentro = false;
                }

                // Un jugador listo vuelve atrás con B, o con Escape el dueño en teclado.
                if (_listo[s])
                {
                    // A ready guest backs out with B on their pad, and the focus shows again
                    // straight away. The keyboard owner uses Escape instead.
                    if (navT != null && !duenoEnEsta && navT.Volver())
                    {
                        DesmarcarListo(s);
                        _navego[s] = true;
                    }

                    if (!confirmarSalirAntes && duenoEnEsta && IsKeyPressed(KeyboardKey.Escape))
                        DesmarcarListo(s);
                }
            }
            else if (asientoT == Ocupa.Bot)
            {
                // Bot card rows are drawn for everyone, but only the master can operate them.
                for (var i = 0; i < items.Count; i++)
                {
                    // The focus ring only shows when the master's frame is on this bot card.
                    var focoItem = mirando && _focoTarjeta[s] == i;
                    var cajaRenglon = new Rectangle(caja.X + 16, y, anchoDentro, 30);
                    switch (items[i])
                    {
                        case Item.Dificultad:
                            Texto.Dibujar(Idioma.T("DIFICULTAD"), (int)(caja.X + 16), (int)y - 14, 10,
                                Paleta.TextoTenue);
                            // Level buttons are at most 34 px, sized so the levels and the dice
                            // fit the row. Example: a row of 274 gives (274 - 26) / 6.15 ≈ 40.3,
                            // so 34 is used.
                            var ladoNivel = MathF.Min(34f, (anchoDentro - 26) / 6.15f);
                            var ladoDado = ladoNivel * 1.15f;
                            for (var nivel = 0; nivel < Dificultades.Cuantas; nivel++)
                            {
                                var cD = new Rectangle(caja.X + 16 + nivel * (ladoNivel + 4), y, ladoNivel,
                                    ladoNivel);
                                var encimaD = CheckCollisionPointRec(Puntero, cD);
                                var tonoD = IconosDificultad.Tono((Dificultad)(byte)nivel);
                                BotonDeTarjeta(cD, tonoD, (byte)_dificultadBot[s] == (byte)nivel,
                                    encimaD, false);
                                IconosDificultad.Dibujar((Dificultad)(byte)nivel,
                                    new Vector2(cD.X + cD.Width / 2, cD.Y + cD.Height / 2),
                                    ladoNivel * 0.55f, tonoD);
                                // Clicking a level picks it; clicking the current one does
                                // nothing.
                                if (encimaD && IsMouseButtonPressed(MouseButton.Left) &&
                                    (byte)_dificultadBot[s] != (byte)nivel)
                                {
                                    _dificultadBot[s] = (Dificultad)(byte)nivel;
                                    Sonidos.Reproducir("mover");
                                }
                            }

                            // The ring covers the level buttons unless the master's focus is on
                            // the dice.
                            if (focoItem && !_enDado[s])
                                DrawRectangleLinesEx(
                                    new Rectangle(cajaRenglon.X - 3, y - 3, 5 * ladoNivel + 16 + 6, ladoNivel + 6), 2f,
                                    Paleta.Acento);
                            // The dice sits at the right end of the row, vertically centred on the
                            // level buttons.
                            var dado = new Rectangle(caja.X + 16 + anchoDentro - ladoDado,
                                y + (ladoNivel - ladoDado) / 2, ladoDado, ladoDado);
                            // A click or, via the master, A on the focused dice rerolls the bot's
                            // look.
                            if (DadoDeBot(dado, s, focoItem && _enDado[s], dt))
                                OtraPinta(s);
                            break;
                        case Item.Equipo:
                            for (var ce = 0; ce < 2; ce++)
                            {
                                var cajaB = new Rectangle(caja.X + 16 + ce * (anchoDentro / 2f), y, anchoDentro / 2 - 4, 30);
                                var encimaB = CheckCollisionPointRec(Puntero, cajaB);
                                Banderita(cajaB, ce, _equipos[s] == ce, encimaB, juego.Tiempo + s);
                                if (encimaB && IsMouseButtonPressed(MouseButton.Left) && _equipos[s] != ce)
                                {
                                    _equipos[s] = (byte)(ce);
                                    Sonidos.Reproducir("mover");
                                }
                            }

                            if (focoItem)
                                DrawRectangleLinesEx(
                                    new Rectangle(cajaRenglon.X - 3, cajaRenglon.Y - 3, cajaRenglon.Width + 6,
                                        cajaRenglon.Height + 6), 2f,
                                    Paleta.Acento);
                            break;
                        case Item.Quitar:
                            // The button shows focus from the master's frame, but only a mouse
                            // click acts here. The pad removal is handled below.
                            if (BotonFranja(cajaRenglon, Idioma.T("QUITAR EL BOT"), Paleta.Peligro, false, focoItem))
                            {
                                _asiento[s] = Ocupa.Vacio;
                                Sonidos.Reproducir("mover");
                            }
                            break;
                    }

                    // Same heights as altoRenglones: 42 px for difficulty and 34 px for the
                    // others.
                    y += EsPinta(items[i]) ? pasoPinta : items[i] == Item.Dificultad ? 42f : 34f;
                }

                // El master dentro de la tarjeta de un bot la maneja con su mando.
                if (enPropia && navMirando is { })
                {
                    // The master's navigator drives this bot card, read once per tick like a
                    // human's own card.
                    var verticalJ = navMirando.Vertical();
                    var horizontalJ = navMirando.Horizontal();
                    // Up from the first row or down from the last leaves the card.
                    if (verticalJ < 0 && _focoTarjeta[s] == 0 ||
                        verticalJ > 0 && _focoTarjeta[s] == items.Count - 1)
                    {
                        _masterDentro = false;
                        verticalJ = 0;
                    }

                    // Moving between rows always takes focus off the dice.
                    if (verticalJ != 0)
                    {
                        _focoTarjeta[s] = Math.Clamp(
                            _focoTarjeta[s] + verticalJ, 0, items.Count - 1);
                        _enDado[s] = false;
                    }

                    if (horizontalJ != 0)
                    {
                        var item = items[_focoTarjeta[s]];
                        // Left and right step the difficulty level. Right from the top level,
                        // Insano, moves focus onto the dice, and left from the dice returns to the
                        // levels.
                        if (item == Item.Dificultad)
                        {
                            if (_enDado[s])
                            {
                                // Desde el dado, la izquierda vuelve a los niveles.
                                if (horizontalJ < 0)
                                {
                                    _enDado[s] = false;
                                    Sonidos.Reproducir("mover");
                                }
                            }
                            else if (horizontalJ > 0 && _dificultadBot[s] == Dificultad.Insano)
                            {
                                _enDado[s] = true;
                                Sonidos.Reproducir("mover");
                            }
                            else
                            {
                                // Clamped to the valid levels; a step at either end does nothing.
                                var indice = Math.Clamp((byte)_dificultadBot[s] + horizontalJ, 0, Dificultades.Cuantas - 1);
                                if (indice != (byte)_dificultadBot[s])
                                {
                                    _dificultadBot[s] = (Dificultad)(byte)indice;
                                    Sonidos.Reproducir("mover");
                                }
                            }
                        }
                        else if (item == Item.Equipo)
                        {
                            _equipos[s] ^= 1;
                            Sonidos.Reproducir("mover");
                        }
                        else
                        {
                            // En los demás renglones, los lados saltan al siguiente asiento sin humano.
                            _masterEn = ParadaSiguiente(s, horizontalJ, cupo, masterActual);
                            // A wrap back to the master's own card gives -1, and then no card's
                            // focus is reset.
                            if (_masterEn >= 0 && _masterEn < cupo)
                                _focoTarjeta[_masterEn] = 0;
                        }
                    }

                    // Confirm must claim the master's A for the tick before it acts.
                    if (navMirando.Confirmar())
                    {
                        if (TomarA(masterActual == _duenoEn ? -1 : _pad[masterActual]))
                        {
                            var que = items[_focoTarjeta[s]];
                            // A on the dice rerolls, flips the team on the team row, and on Quitar
                            // empties the seat and puts the master outside it.
                            if (que == Item.Dificultad && _enDado[s])
                            {
                                OtraPinta(s);
                            }
                            else if (que == Item.Equipo)
                            {
                                _equipos[s] ^= 1;
                                Sonidos.Reproducir("mover");
                            }
                            else if (que == Item.Quitar)
                            {
                                // El asiento queda libre para quien quiera tomarlo.
                                _asiento[s] = Ocupa.Vacio;
                                _masterDentro = false;
                                Sonidos.Reproducir("mover");
                            }
                        }
                    }

                    // B leaves the bot card for the frame.
                    if (navMirando.Volver()) _masterDentro = false;
                }
            }
            else
            {
                // Empty card: the label, how to join, and a button to seat a bot.
                var cy = caja.Y + caja.Height / 2f - 60;
                var anchoVacio = Texto.Medir(Idioma.T("VACIO"), 20);
                Texto.Dibujar(Idioma.T("VACIO"), (int)(caja.X + caja.Width / 2f - anchoVacio / 2f), (int)cy, 20,
                    Paleta.ConAlfa(Paleta.TextoTenue, 0.7f));
                // Cómo unirse: la A de un mando libre y, si no hay dueño en teclado, la del teclado.
                var hayMandoLibre = controles.Count > padsEnUso.Count;
                // The keyboard hint only shows while the keyboard owner is not seated.
                var tecladoLibre = !hayDueno;
                var fam = Dispositivos.Tipo();
                if (hayMandoLibre || tecladoLibre)
                {
                    var donde = caja.Y + caja.Height / 2f - 20;
                    Ui.TextoEn(Idioma.T("PARA UNIRTE"), caja.X + caja.Width / 2f, (int)donde + 34, 12, Paleta.TextoTenue);
                    var anchoFam = hayMandoLibre ? Glifos.Ancho("A", fam) : 0f;
                    var anchoTec = tecladoLibre ? Glifos.Ancho("A", Dispositivos.TipoControl.Teclado) : 0f;
                    // Both glyphs are centred as one group, 10 px apart when both show.
                    var total = anchoFam + anchoTec + (hayMandoLibre && tecladoLibre ? 10f : 0f);
                    var dX = caja.X + caja.Width / 2f - total / 2f;
                    if (hayMandoLibre)
                    {
                        Glifos.Dibujar(dX, donde, "A", fam);
                        dX += anchoFam + 10f;
                    }

                    if (tecladoLibre)
                        Glifos.Dibujar(dX, donde, "A", Dispositivos.TipoControl.Teclado);
                }

                var cajaPonerBot = new Rectangle(caja.X + 16, caja.Y + caja.Height - 86, anchoDentro, 36);
                // Focused when the master's frame is on this empty card. A click seats a bot here.
                if (BotonFranja(cajaPonerBot, Idioma.T("PONER UN BOT"), Paleta.Acento, false, mirando))
                    PonerBot(s, hayEquipos);
            }
        }

        // La luz de listo va encima de todas las tarjetas.
        for (var s = 0; s < cupo; s++)
            if (_asiento[s] == Ocupa.Humano)
                LuzDeListo(s, CajaTarjeta(s), _tonoCarta[s], dt);

        // All muting and glyph overrides are cleared before the shared controls below.
        _mouseMudo = false;
        Glifos.TipoForzado = null;
        Glifos.Mudos = false;
        // Starts as soon as every seated human is ready, with at least one human.
        if (Humanos > 0 && TodosListos)
        {
            Empezar(juego, (ModoDeJuego)_modo == ModoDeJuego.Futbol);
            return;
        }

        // With no humans and at least two bots, a button offers a bots-only match.
        if (Humanos == 0 && Bots >= 2)
        {
            if (Ui.Boton(new Rectangle(Ui.Ancho - 388, Ui.Alto - 60, 372, 44),
                    "VER PARTIDA SOLO DE BOTS", false, 20, false, true, Ui.Id("mlocal", 92)) && !confirmarSalirAntes)
            {
                Empezar(juego, (ModoDeJuego)_modo == ModoDeJuego.Futbol);
                return;
            }
        }

        // Escape, o B del master sin nada abierto, pide salir.
        var atrasTec = !confirmarSalirAntes && IsKeyPressed(KeyboardKey.Escape) && !invDuenoListo;
        // B only asks to exit on the master's pad, when the master has nothing open and isn't
        // steering a card. With no master, any pad's B does.
        var atrasPad = false;
        if (!confirmarSalirAntes)
        {
            if (master >= 0)
            {
                atrasPad = _pad[master] >= 0 && !masterMirando &&
                           IsGamepadButtonPressed(_pad[master],
                               GamepadButton.RightFaceRight);
            }
            else
            {
                foreach (var mando in controles)
                    if (IsGamepadButtonPressed(mando, GamepadButton.RightFaceRight))
                    {
                        atrasPad = true;
                        break;
                    }
            }
        }

        // Opens the prompt; ModalSalirLocal ignores it until the next tick.
        if (atrasTec || atrasPad) _confirmarSalir = true;

        // Footer hints are hidden while a palette is open, since they would overlap it.
        if (_paletaEq < 0)
        {
            Glifos.TipoForzado = FamiliaMaster;
            AyudaDelMando(Humanos > 0, MasterEsPc);
            Glifos.TipoForzado = null;
        }
        // The palette respects the same mouse muting as the chips.
        _mouseMudo = !mouseOperar;

        // La paleta del color de equipo: hasta catorce colores, con el del otro equipo tachado.
        if (_paletaEq is 0 or 1)
        {
            var cualEq = _paletaEq;
            // The palette shows at most fourteen colours, each 30 px apart.
            var n = Math.Min(Paleta.Personajes.Length, 14);
            var chip = CajaChip(cualEq);
            // Both teams' palettes open at the same spot, right of chip 1, level with their own
            // chip.
            var cajaPaleta = new Rectangle(CajaChip(1).X + 130, chip.Y, n * 30 + 8, 36);
            DrawRectangleRec(cajaPaleta, Paleta.Fondo);
            DrawRectangleLinesEx(cajaPaleta, 2, Paleta.Personaje(_colorEq[cualEq]).Tono);
            var clic = IsMouseButtonPressed(MouseButton.Left);
            // The chip counts as part of the palette, so clicking it doesn't also count as a click
            // outside.
            var zonaPaleta = CheckCollisionPointRec(Puntero, cajaPaleta) ||
                             CheckCollisionPointRec(Puntero, chip);
            var elegidoAca = false;
            if (_paletaConMando)
            {
                // A pad palette needs the master's navigator; if it is gone, the palette closes.
                var navPaleta = master < 0 ? null : master == _duenoEn ? _navTec : _navs[master];
                if (navPaleta == null)
                {
                    _paletaEq = -1;
                    _paletaConMando = false;
                }
                else if (_paletaSalto)
                {
                    // El tick en que se abre no mueve ni confirma.
                    _paletaSalto = false;
                }
                else
                {
                    // Left and right move the highlight without wrapping.
                    var lado = navPaleta.Horizontal();
                    if (lado != 0) _paletaSel = Math.Clamp(_paletaSel + lado, 0, n - 1);

                    // Confirm must claim the master's A for the tick.
                    elegidoAca = navPaleta.Confirmar() && TomarA(master == _duenoEn ? -1 : _pad[master]);
                    if (navPaleta.Volver())
                    {
                        _paletaEq = -1;
                        _paletaConMando = false;
                    }
                }
            }

            // The palette may have closed just above, in which case nothing is drawn.
            if (_paletaEq >= 0)
            {
                for (var i = 0; i < n; i++)
                {
                    var cajaColor = new Rectangle(cajaPaleta.X + 6 + i * 30, cajaPaleta.Y + 5, 26, 26);
                    // The other team's colour is dimmed, crossed out and can't be picked.
                    var ocupado = i == _colorEq[1 - cualEq];
                    var encima = CheckCollisionPointRec(Puntero, cajaColor);
                    DrawRectangleRec(cajaColor, Paleta.Personaje(i).Tono);
                    if (ocupado)
                    {
                        DrawRectangleRec(cajaColor, Paleta.ConAlfa(Paleta.Fondo, 0.55f));
                        DrawLineEx(new Vector2(cajaColor.X + 4, cajaColor.Y + 4),
                            new Vector2(cajaColor.X + 22, cajaColor.Y + 22), 3f,
                            Paleta.ConAlfa(Color.White, 0.85f));
                    }

                    if (i == _colorEq[cualEq])
                        DrawRectangleLinesEx(new Rectangle(cajaColor.X - 2, cajaColor.Y - 2, 30, 30), 2f,
                            Color.White);
                    else if (encima && !ocupado)
                        DrawRectangleLinesEx(cajaColor, 2, Color.White);

                    if (_paletaConMando && i == _paletaSel)
                        DrawRectangleLinesEx(
                            new Rectangle(cajaColor.X - 4, cajaColor.Y - 4, 34, 34), 2f, Paleta.Acento);

                    // Picking a free colour stores it, marks colours as chosen so resets keep
                    // them, and closes the palette.
                    if ((encima && clic) || (elegidoAca && i == _paletaSel))
                    {
                        if (!ocupado)
                        {
                            _colorEq[cualEq] = i;
                            _colorEqElegido = true;
                            _paletaEq = -1;
                            _paletaConMando = false;
                            Sonidos.Reproducir("elegir");
                        }
                    }
                }

                // Un clic afuera de la paleta y de su chip la cierra.
                if (clic && !zonaPaleta)
                {
                    // A click outside both the palette and its chip closes it without a choice.
                    _paletaEq = -1;
                    _paletaConMando = false;
                }
            }
        }

        _mouseMudo = false;
        // Drawn last so the rules tooltip sits over the cards and palette.
        TipDeModo();
    }

    // Confirmación de salida. Devuelve true si se eligió salir.
    private bool ModalSalirLocal(bool abiertaAntes)
    {
        // Glyphs follow the master's device, muted for a keyboard master.
        Glifos.TipoForzado = FamiliaMaster;
        Glifos.Mudos = MasterEsPc;
        // The screen behind is darkened to 78% before the box.
        DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.78f));
        var caja = new Rectangle(Ui.Ancho / 2f - 230, Ui.Alto / 2f - 68, 460, 136);
        DrawRectangleRec(caja, Paleta.Fondo);
        DrawRectangleLinesEx(caja, 2, Paleta.Peligro);
        Ui.TextoEn(Idioma.T("ABANDONAR LA SALA"), caja.X + caja.Width / 2f, (int)caja.Y + 26, 22, Paleta.Peligro);
        var cajaSalir = new Rectangle(caja.X + 34, caja.Y + 72, 186, 46);
        var cajaQuedarme = new Rectangle(caja.X + 240, caja.Y + 72, 186, 46);
        var encimaSalir = CheckCollisionPointRec(Ui.Mouse, cajaSalir);
        var encimaQuedarme = CheckCollisionPointRec(Ui.Mouse, cajaQuedarme);
        Responder(cajaSalir, Idioma.Salir, encimaSalir, Paleta.Peligro, "A");
        Responder(cajaQuedarme, Idioma.T("QUEDARME"), encimaQuedarme, Paleta.Acento, "B");
        // Read after drawing, so the prompt shows on the tick it opens even though input is
        // ignored then.
        var nav = NavDelMaster;
        var clic = IsMouseButtonPressed(MouseButton.Left);
        // El tick en que se abre sólo se dibuja.
        if (!abiertaAntes) return false;
        // Input waits for the tick after opening, so the press that opened the prompt can't also
        // answer it.
        var master = Master;
        // Leaving takes a click on the exit button, or A on the master's device if that A is
        // unclaimed. The keyboard, or no master, claims slot -1.
        if (clic && encimaSalir ||
            nav.Confirmar() && TomarA(master < 0 || master == _duenoEn ? -1 : _pad[master]))
        {
            _confirmarSalir = false;
            return true;
        }

        // Staying takes a click, B or Escape, and just closes the prompt.
        if (clic && encimaQuedarme || nav.Volver() || IsKeyPressed(KeyboardKey.Escape))
        {
            _confirmarSalir = false;
            Sonidos.Reproducir("mover");
        }

        return false;

        // Draws one answer button with its text and the pad glyph after it, centred as a group
        // with an 8 px gap only when a glyph shows.
        void Responder(Rectangle r, string texto, bool marcado, Color color, string boton)
        {
            var aBoton = Glifos.AnchoAtajo(boton);
            var aTexto = Texto.Medir(texto, 18);
            var x = r.X + r.Width / 2f - (aTexto + (aBoton > 0 ? aBoton + 8f : 0f)) / 2f;
            DrawRectangleRec(r, Paleta.ConAlfa(color, marcado ? 0.2f : 0.06f));
            DrawRectangleLinesEx(r, marcado ? 2 : 1, color);
            Texto.Dibujar(texto, (int)x, (int)r.Y + 14, 18, color);
            Glifos.Atajo(x + aTexto + 8f, r.Y + 10, boton, false);
        }
    }
}
