/*
 * Draws the big combat announcements from a time value t that the caller advances each frame: the
 * KO splash, the round-win band with its score, the countdown splat and the end frame. The KO and
 * the band keep their previous t in static fields, so they can tell when t goes backward (a new
 * showing) and play their sound once. The KO also remembers the previous t to catch the frame that
 * crosses the letter impact. Each piece first checks that its stamp exists through PincelesHud.Hay
 * and draws nothing otherwise, and easing helpers at the end shape all the timings.
 */
using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
///   Los carteles grandes del combate: el KO, la banda que cierra la
///   ronda con el marcador, el contador y el marco del final.
/// </summary>
public static class Carteles
{
    // ── KO ─────────────────────────────────────────────────────────────

    private const float Fogonazo      = 0.09f;  // flash blanco del golpe
    /// <summary>
    /// By this time the splat has eased down from 2.8x to its resting size.
    /// </summary>
    private const float EntraSplat    = 0.30f;
    /// <summary>
    /// The KO letters drop between EmpiezanLetras and this time.
    /// </summary>
    private const float CaenLetras    = 0.42f;

    private const float EmpiezanLetras = 0.18f;
    private const float SalenEsquinas = 0.46f;
    private const float EmpiezanEsquinas = 0.14f;
    private const float GolpeDeLetras = 0.34f;   // el latigazo, el golpe y el temblor son el mismo instante
    private const float DuraAnillo    = 0.40f;

    private const float AnchoSplat    = 588f;
    private const float AnchoLetras   = 335f;

    /// <summary>
    /// Rotation passed to the KO letter stamp.
    /// </summary>
    private const float GiroLetras    = -12f;
    private const float EscalaEsquina = 5.0f;

    // ── resultado de la ronda ──────────────────────────────────────────

    private const float EntraBanda   = 0.34f;
    /// <summary>
    /// Vertical rise per unit of horizontal run, measured on the 192x108 band stamp.
    /// </summary>
    private const float PendienteBanda = -0.4725f;
    private const float EntraTitulo  = 0.30f;
    private const float EntraUnos    = 0.62f;
    private const float EntraGuion   = 0.80f;
    private const float EntraOtros   = 0.94f;

    /// <summary>
    /// Starts below any t, so the first KO frame at or past GolpeDeLetras counts as crossing the
    /// impact.
    /// </summary>
    private static float _koAntes = -1f;
    /// <summary>
    /// MaxValue makes the very first call with any t count as an appearance.
    /// </summary>
    private static float _tKo = float.MaxValue;
    private static float _tBanda = float.MaxValue;

    public static readonly Color FondoDelMarco = new(6, 5, 2, 255);

    /// <summary>
    /// Resets only the impact tracker, so the next KO call with t at or past GolpeDeLetras fires
    /// the shake and hit sound, whatever t the previous KO stopped at.
    /// </summary>
    public static void Olvidar()
    {
        _koAntes = -1f;
    }

    /// <summary>
    ///   Cierto cuando el tiempo vuelve atrás: el cartel empieza de nuevo.
    /// </summary>
    private static bool Aparecio(ref float anterior, float t)
    {
        // A t equal to the previous one is not a restart; the first call always is, because the
        // field starts at MaxValue.
        bool aparecio = t < anterior;
        anterior = t;
        return aparecio;
    }

    public static void Ko(Efectos efectos, float t, Color tono, int semilla, int ancho, int alto)
    {
        if (!PincelesHud.Hay(Sello.SplatKo))
        {
            return;
        }

        if (Aparecio(ref _tKo, t))
        {
            Sonidos.Reproducir("ko");
        }

        Vector2 centro = new(ancho / 2f, alto / 2f);
        Pinta pinta = Pinta.De(tono);

        // The white flash fades quadratically: at t = 0.045, q = 0.5 and alpha = 0.85 * 0.25 ≈
        // 0.21.
        if (t < Fogonazo)
        {
            float q = 1f - t / Fogonazo;
            Raylib.DrawRectangle(0, 0, ancho, alto, Paleta.ConAlfa(Color.White, 0.85f * q * q));
        }

        Esquinas(t, EmpiezanEsquinas, SalenEsquinas, semilla, pinta, ancho, alto);

        // The ring runs from 0.06 to 0.40; dividing by 0.34 makes p reach 1 exactly at DuraAnillo,
        // while the radius grows from 40 to 540 and the thickness shrinks from 26 to 0.
        if (t > 0.06f && t < DuraAnillo)
        {
            float p = (t - 0.06f) / 0.34f;
            float radio = 40f + Aflojar(p) * 500f;
            float grueso = 26f * (1f - p);
            Raylib.DrawRing(centro, radio, radio + grueso, 0f, 360f, 48, Paleta.ConAlfa(pinta.Relleno, 0.5f * (1f - p)));
        }

        // The splat eases from 2.8x to 1x. At t = 0.15, Aflojar(0.5) = 0.875, so the scale is 2.8
        // - 1.575 = 1.225; afterwards it breathes by ±1.8%.
        float escala = t < EntraSplat ? 2.8f - 1.8f * Aflojar(t / EntraSplat) : 1f;
        if (t >= EntraSplat)
        {
            escala += 0.018f * MathF.Sin((t - EntraSplat) * 3.4f);
        }

        // The splat fades in over the first 0.05 seconds.
        float alfa = Math.Clamp(t / 0.05f, 0f, 1f);
        float anchoSplat = AnchoSplat * escala;
        PincelesHud.Sellar(Sello.SplatKo, centro, anchoSplat, PincelesHud.AltoPara(Sello.SplatKo, anchoSplat),
            pinta, alfa, 0f, PincelesHud.Capa.Ambas);

        if (t >= EmpiezanLetras && PincelesHud.Hay(Sello.Ko))
        {
            // Pasarse overshoots past 1 near the end, so the letters dip slightly below the center
            // before settling. At p = 0.8 it gives about 1.046, which puts them about 5 px lower.
            float p = Math.Clamp((t - EmpiezanLetras) / (CaenLetras - EmpiezanLetras), 0f, 1f);
            float caida = -110f * (1f - Pasarse(p));
            // The letters shrink from 1.5x to 1x, and with alpha p * 3 they are fully opaque a
            // third of the way through.
            float crece = 1f + 0.5f * (1f - Aflojar(p));
            float tras = t - GolpeDeLetras;
            // The impact decays linearly over 0.26 s, so the shake is 18.5 px at the hit and then
            // settles to a steady 4.5 px; before the impact there is no shake.
            float golpe = tras > 0f && tras < 0.26f ? 1f - tras / 0.26f : 0f;
            Vector2 temblor = tras <= 0f ? Vector2.Zero : Temblor(t, 4.5f + 14f * golpe * golpe);
            float anchoLetras = AnchoLetras * crece;
            PincelesHud.Sellar(Sello.Ko, centro + new Vector2(0f, caida) + temblor, anchoLetras,
                PincelesHud.AltoPara(Sello.Ko, anchoLetras), LetrasContra(tono), Math.Clamp(p * 3f, 0f, 1f),
                GiroLetras, PincelesHud.Capa.Ambas);
        }

        // Fires once per KO, on the frame where t crosses GolpeDeLetras; with a null efectos only
        // the sound plays.
        if (_koAntes < GolpeDeLetras && t >= GolpeDeLetras)
        {
            efectos?.Sacudir(18f);
            Sonidos.Reproducir("golpe");
        }

        _koAntes = t;
    }

    /// <summary>
    /// Sums sines at unrelated frequencies to get jitter, up to 1.5 * fuerza per axis. The same t
    /// always gives the same offset, and desfase lets two callers shake apart.
    /// </summary>
    public static Vector2 Temblor(float t, float fuerza, float desfase = 0f)
    {
        float u = t + desfase;
        return new Vector2(MathF.Sin(u * 71f) + MathF.Sin(u * 113f) * 0.5f,
                           MathF.Sin(u * 53f + 2f) + MathF.Sin(u * 97f) * 0.5f) * fuerza;
    }

    private static float Ruido(int semilla, int i)
    {
        // Integer hash of the seed and index; int products wrap and >> is arithmetic. The low 24
        // bits divided by 2^24 give a value in [0, 1), so the same pair yields the same value
        // every frame.
        int h = semilla * 374761393 + i * 668265263;
        h = (h ^ (h >> 13)) * 1274126177;
        return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f;
    }

    /// <summary>
    /// The four corner stamps slide in from 130 px beyond their screen corner as p eases to 1.
    /// </summary>
    private static void Esquinas(float t, float desde, float hasta, int semilla, Pinta pinta, int ancho, int alto)
    {
        if (t < desde)
        {
            return;
        }

        float p = Math.Clamp((t - desde) / (hasta - desde), 0f, 1f);
        float fuera = 130f * (1f - Aflojar(p));

        for (int i = 0; i < 4; i++)
        {
            // Index order as derecha and abajo below read it: 0 top-left, 1 top-right, 2
            // bottom-left, 3 bottom-right.
            PincelesHud.Rincon rincon = (PincelesHud.Rincon)i;
            int variante = PincelesHud.Variante(semilla, i, 2);
            Vector2 medida = PincelesHud.MedidaEsquina(rincon, variante, EscalaEsquina);
            // A corner that reports zero size is skipped.
            if (medida == Vector2.Zero)
            {
                continue;
            }

            bool derecha = i == 1 || i == 3;
            bool abajo = i == 2 || i == 3;
            float sx = derecha ? 1f : -1f;
            float sy = abajo ? 1f : -1f;
            // Centers the stamp so its edges touch the two screen edges, then pushes it outward by
            // fuera along the corner's diagonal.
            Vector2 donde = new(derecha ? ancho - medida.X / 2f : medida.X / 2f,
                                abajo ? alto - medida.Y / 2f : medida.Y / 2f);
            PincelesHud.Esquina(rincon, variante, donde + new Vector2(sx * fuera, sy * fuera), EscalaEsquina, pinta, p);
        }
    }

    /// <summary>
    ///   Oro sobre el fondo, salvo que el fondo ya se parezca al oro:
    ///   entonces blanco.
    /// </summary>
    private static Pinta LetrasContra(Color fondo)
    {
        // Uses the RGB distance to gold. A tone within 130 of it, gold itself for example, gets
        // white letters instead.
        float dr = fondo.R - PincelesHud.Oro.R;
        float dg = fondo.G - PincelesHud.Oro.G;
        float db = fondo.B - PincelesHud.Oro.B;
        if (!(MathF.Sqrt(dr * dr + dg * dg + db * db) < 130f))
        {
            return new Pinta(PincelesHud.Oro, PincelesHud.OroSombra);
        }

        return new Pinta(Color.White, new Color(58, 38, 44, 255));
    }

    public static bool HayBanda => PincelesHud.Hay(Sello.BandaRonda);

    public static bool HayContador => PincelesHud.Hay(Sello.SplatContador);

    /// <summary>
    /// The band slides in along (-1, 0.42) from 1500 px away, then wobbles along the same line for
    /// 0.34 s after EntraBanda.
    /// </summary>
    public static void GanaLaRonda(float t, string titulo, string marcador, Color tono, int semilla, int ancho, int alto)
    {
        if (!HayBanda)
        {
            return;
        }

        if (Aparecio(ref _tBanda, t))
        {
            Sonidos.Reproducir("bandaronda");
        }

        Pinta pinta = Pinta.De(tono);
        Vector2 centro = new(ancho / 2f, alto / 2f);
        float entra = Aflojar(Math.Clamp(t / EntraBanda, 0f, 1f));
        Vector2 rumbo = new(-1f, 0.42f);
        Vector2 desvio = rumbo * (1500f * (1f - entra));

        float tras = t - EntraBanda;
        if (tras > 0f && tras < 0.34f)
        {
            float q = 1f - tras / 0.34f;
            desvio += rumbo * (MathF.Sin(tras * 30f) * 34f * q * q);
        }

        // The band is 16% larger than the screen, so its ends stay outside the view.
        float anchoBanda = ancho * 1.16f;
        float altoBanda = alto * 1.16f;
        float alfa = Math.Clamp(entra * 4f, 0f, 1f);
        // Brightness peaks at 1 when t equals EntraBanda and is 0 at ±0.2 s. While it lasts, red
        // and cyan copies are drawn offset in opposite directions.
        float brillo = MathF.Max(0f, 1f - MathF.Abs(t - EntraBanda) / 0.2f);

        if (brillo > 0.01f)
        {
            float corre = 26f * brillo;
            Color rojo = new(255, 40, 70, 255);
            Color cian = new(40, 230, 255, 255);
            PincelesHud.Sellar(Sello.BandaRonda, centro + desvio + new Vector2(-corre, -corre * 0.4f), anchoBanda, altoBanda,
                new Pinta(rojo, rojo), alfa * 0.4f * brillo, 0f, PincelesHud.Capa.Ambas);
            PincelesHud.Sellar(Sello.BandaRonda, centro + desvio + new Vector2(corre, corre * 0.4f), anchoBanda, altoBanda,
                new Pinta(cian, cian), alfa * 0.4f * brillo, 0f, PincelesHud.Capa.Ambas);
        }

        PincelesHud.Sellar(Sello.BandaRonda, centro + desvio, anchoBanda, altoBanda, pinta, alfa, 0f, PincelesHud.Capa.Ambas);

        float giro = GiroDeLaBanda(anchoBanda, altoBanda);

        // Each score piece pops in over 0.18 s from 1.75x; only the numbers shake. An empty piece
        // is skipped.
        void Pieza(string texto, Vector2 donde, float tam, float cuando, Pinta pintaPieza, bool tiembla)
        {
            if (texto.Length == 0 || t < cuando)
            {
                return;
            }

            float p = Math.Clamp((t - cuando) / 0.18f, 0f, 1f);
            float crece = 1f + 0.75f * (1f - Aflojar(p));
            Vector2 temblor = Vector2.Zero;
            if (tiembla)
            {
                float q = 1f - Aflojar(p);
                temblor = Temblor(t, 2.6f + 11f * q * q);
            }

            TextoTorcido(texto, donde + temblor, tam * crece, giro, pintaPieza, Aflojar(p), tiembla ? 4 : 3);
        }

        // largo runs along the tilted band and normal across it: the title sits 68 px to one side
        // and the score 104 px to the other.
        float rad = giro * MathF.PI / 180f;
        Vector2 largo = new(MathF.Cos(rad), MathF.Sin(rad));
        Vector2 normal = new(-largo.Y, largo.X);

        if (t >= EntraTitulo)
        {
            float p = Math.Clamp((t - EntraTitulo) / 0.22f, 0f, 1f);
            float crece = 1f + 0.28f * (1f - Aflojar(p));
            TextoTorcido(titulo, centro - normal * 68f, QueQuepa(titulo, 94f, ancho * 0.74f) * crece, giro,
                LetrasContra(tono), Aflojar(p), 3);
        }

        if (marcador.Length > 0)
        {
            // "3 - 1" splits into "3" and "1". Without the separator, otros is empty and its piece
            // is skipped. The pieces sit 26 px apart, centered on their total width.
            string[] partes = marcador.Split(" - ", StringSplitOptions.None);
            string unos = partes.Length != 0 ? partes[0] : "";
            string otros = partes.Length > 1 ? partes[1] : "";
            float anchoUnos = AnchoDe(unos, 108f);
            float anchoGuion = AnchoDe("-", 64f);
            float anchoOtros = AnchoDe(otros, 108f);
            float total = anchoUnos + 26f + anchoGuion + 26f + anchoOtros;
            Vector2 inicio = centro + normal * 104f - largo * (total * 0.5f);
            Pinta numeros = new(Color.White, new Color(72, 26, 34, 255));
            Pinta guion = LetrasContra(tono);
            Pieza(unos, inicio + largo * (anchoUnos * 0.5f), 108f, EntraUnos, numeros, true);
            Pieza("-", inicio + largo * (anchoUnos + 26f + anchoGuion * 0.5f), 64f, EntraGuion, guion, false);
            Pieza(otros, inicio + largo * (anchoUnos + 26f + anchoGuion + 26f + anchoOtros * 0.5f), 108f, EntraOtros, numeros, true);
        }
    }

    /// <summary>
    ///   El giro de la banda en pantalla, con su pendiente medida sobre
    ///   un sello de 192x108 y llevada al tamaño en que se pinta.
    /// </summary>
    private static float GiroDeLaBanda(float w, float h)
    {
        // On a 16:9 screen both scale factors are equal (1484.8/192 = 835.2/108 ≈ 7.73), so the
        // angle is atan(-0.4725) ≈ -25.3 degrees; other aspect ratios change it.
        float dx = w / 192f;
        return MathF.Atan2(PendienteBanda * (h / 108f), dx) * 180f / MathF.PI;
    }

    public static void TextoGrueso(string texto, Vector2 centro, float tamano, Pinta pinta, float alfa = 1f, int grosor = -1, float giro = 0f)
    {
        TextoTorcido(texto, centro, tamano, giro, pinta, alfa, grosor < 0 ? GrosorPara(tamano) : grosor);
    }

    public static int GrosorPara(float tamano)
    {
        // Thickness is about 3.2% of the size, never below 1: size 94 gives round(3.008) = 3.
        return Math.Max(1, (int)MathF.Round(tamano * 0.032f));
    }

    private static float Espaciado(float tamano, int grosor)
    {
        // Spacing grows with thickness so that the thickened glyphs keep apart.
        return tamano / 10f + grosor * 1.7f;
    }

    public static float AnchoDe(string texto, float tamano, int grosor = 0)
    {
        // Measures the translated text with the same font and spacing rule that TextoTorcido draws
        // with.
        return Raylib.MeasureTextEx(Raylib.GetFontDefault(), Idioma.T(texto), tamano, Espaciado(tamano, grosor)).X;
    }

    /// <summary>
    /// dentro is the time into the current count and cierre the closing progress. The splat shrinks
    /// away over the first 0.58 of cierre, the letters over 0.3 to 1, and nothing is drawn once the
    /// letters are gone.
    /// </summary>
    public static void Contador(string texto, float dentro, Color fondo, Color tinta, float cierre, int semilla, int ancho, int alto)
    {
        if (!HayContador)
        {
            return;
        }

        Vector2 centro = new(ancho / 2f, alto / 2f);
        float mancha = 1f - Meter(Math.Clamp(cierre / 0.58f, 0f, 1f));
        float letras = 1f - Meter(Math.Clamp((cierre - 0.3f) / 0.7f, 0f, 1f));
        if (letras <= 0.004f)
        {
            return;
        }

        // The letters punch from 1.62x to 1x over 0.2 s; the splat pulses from 1.34x to 1x between
        // 0.09 and 0.35 s.
        float golpe = 1f + 0.62f * (1f - Aflojar(dentro / 0.2f));
        float late = 1f + 0.34f * (1f - Aflojar(Math.Max(0f, dentro - 0.09f) / 0.26f));
        float anchoMancha = 360f * late * mancha;
        float altoMancha = PincelesHud.AltoPara(Sello.SplatContador, anchoMancha);

        if (mancha > 0.004f)
        {
            PincelesHud.Sellar(Sello.SplatContador, centro, anchoMancha, altoMancha, Pinta.De(fondo), 1f, 0f, PincelesHud.Capa.Ambas);
            Chispazo(dentro, semilla, fondo, centro, anchoMancha * 0.42f);
        }

        if (dentro < 0.22f)
        {
            float q = 1f - dentro / 0.22f;
            Raylib.DrawRectangle(0, 0, ancho, alto, Paleta.ConAlfa(tinta, 0.22f * q * q));
        }

        // The text is fitted into 187.2 px; a lone "1" is nudged left by 10% of its size.
        float tam = QueQuepa(texto, 190f, 187.2f) * golpe * letras;
        float corrige = texto == "1" ? -tam * 0.1f : 0f;
        TextoTorcido(texto, centro + new Vector2(corrige, tam * 0.07f), tam, 0f,
            new Pinta(tinta, Paleta.Mezclar(tinta, Color.Black, 0.62f)), 1f, 7);
    }

    /// <summary>
    /// Draws 22 sparks, each with three distinct noise draws (i*3+1 to i*3+3). The outward distance
    /// decelerates exponentially toward velocidad / 4.2, gravity of 620 px/s² pulls the sparks
    /// down, and they fade out over 0.75 s. Every fourth spark is the light color.
    /// </summary>
    private static void Chispazo(float dentro, int semilla, Color tono, Vector2 centro, float radio)
    {
        Color oscuro = Paleta.Mezclar(tono, Color.Black, 0.4f);
        Color claro = Paleta.Mezclar(tono, Color.White, 0.45f);

        for (int i = 0; i < 22; i++)
        {
            float angulo = Ruido(semilla, i * 3 + 1) * MathF.Tau;
            float velocidad = 150f + Ruido(semilla, i * 3 + 2) * 430f;
            float tam = 3f + Ruido(semilla, i * 3 + 3) * 9f;
            Vector2 direccion = new(MathF.Cos(angulo), MathF.Sin(angulo) * 0.8f);
            float recorrido = 1f - MathF.Exp(-dentro * 4.2f);
            Vector2 donde = centro + direccion * (radio + velocidad * recorrido / 4.2f)
                            + new Vector2(0f, 620f * dentro * dentro * 0.5f);
            float alfa = Math.Clamp(1f - dentro / 0.75f, 0f, 1f);
            if (alfa <= 0.01f)
            {
                continue;
            }

            Raylib.DrawCircleV(donde, tam, Paleta.ConAlfa(i % 4 == 0 ? claro : oscuro, alfa));
        }
    }

    /// <summary>
    /// Cubic ease-in; used as 1 - Meter, it shrinks slowly at first and then fast.
    /// </summary>
    private static float Meter(float p)
    {
        p = Math.Clamp(p, 0f, 1f);
        return p * p * p;
    }

    /// <summary>
    /// Shrinks the size in proportion when the text is too wide: size 94 measuring 1000 px with 947
    /// px of room gives 94 * 947 / 1000 ≈ 89.
    /// </summary>
    private static float QueQuepa(string texto, float tamano, float cabeEn)
    {
        texto = Idioma.T(texto);
        if (texto.Length == 0)
        {
            return tamano;
        }

        float ancho = Raylib.MeasureTextEx(Raylib.GetFontDefault(), texto, tamano, tamano / 10f).X;
        if (!(ancho <= cabeEn))
        {
            return tamano * cabeEn / ancho;
        }

        return tamano;
    }

    public static bool HayMarco => PincelesHud.Hay(Sello.MarcoFinal);

    /// <summary>
    /// The border widens from 34% to its full width over 0.42 s. It is tinted in 48 strips, where v
    /// from 0 to 0.5 blends primero to segundo and v from 0.5 to 1 blends segundo to tercero. The
    /// fill grows in height over 0.26 s.
    /// </summary>
    public static void MarcoFinal(float t, Color primero, Color segundo, Color tercero, int ancho, int alto, float ensanche = 1f)
    {
        if (!HayMarco)
        {
            return;
        }

        Vector2 centro = new(ancho / 2f, alto / 2f);
        Color fondo = FondoDelMarco;
        float abre = Aflojar(Math.Clamp(t / 0.42f, 0f, 1f));
        PincelesHud.SellarEnFranjas(Sello.MarcoFinal, centro, ancho * ensanche * (0.34f + 0.66f * abre), alto,
            v => v < 0.5f ? Paleta.Mezclar(primero, segundo, v * 2f) : Paleta.Mezclar(segundo, tercero, (v - 0.5f) * 2f),
            fondo, abre, 48, PincelesHud.Capa.Borde);

        float baja = Aflojar(Math.Clamp(t / 0.26f, 0f, 1f));
        PincelesHud.Sellar(Sello.MarcoFinal, centro, ancho * ensanche, alto * baja, new Pinta(fondo, primero), 1f, 0f, PincelesHud.Capa.Relleno);
    }

    /// <summary>
    /// Single-tone variant: the strips run from tono to its 55% blend with Carmesi.
    /// </summary>
    public static void MarcoFinal(float t, Color tono, int ancho, int alto, float ensanche = 1f)
    {
        if (!HayMarco)
        {
            return;
        }

        Vector2 centro = new(ancho / 2f, alto / 2f);
        Color fondo = FondoDelMarco;
        Color vivo = tono;
        Color abajo = Paleta.Mezclar(vivo, PincelesHud.Carmesi, 0.55f);
        float abre = Aflojar(Math.Clamp(t / 0.42f, 0f, 1f));
        PincelesHud.SellarEnFranjas(Sello.MarcoFinal, centro, ancho * ensanche * (0.34f + 0.66f * abre), alto,
            v => Paleta.Mezclar(vivo, abajo, v), fondo, abre, 48, PincelesHud.Capa.Borde);

        float baja = Aflojar(Math.Clamp(t / 0.26f, 0f, 1f));
        PincelesHud.Sellar(Sello.MarcoFinal, centro, ancho * ensanche, alto * baja, new Pinta(fondo, vivo), 1f, 0f, PincelesHud.Capa.Relleno);
    }

    /// <summary>
    ///   Texto girado y engordado: primero la sombra desplazada, después
    ///   el relleno.
    /// </summary>
    private static void TextoTorcido(string texto, Vector2 centro, float tamano, float giro, Pinta pinta, float alfa, int grosor = 0)
    {
        // The anchor at half the measured size makes the rotation pivot on the text center.
        Font fuente = Raylib.GetFontDefault();
        texto = Idioma.T(texto);
        float espacio = Espaciado(tamano, grosor);
        Vector2 medida = Raylib.MeasureTextEx(fuente, texto, tamano, espacio);
        Vector2 ancla = medida / 2f;

        // Draws the text (2g+1)² times, so a thickness of 3 means 49 draws and a thickness of 7
        // means 225.
        void Engordar(Vector2 donde, Color color)
        {
            Color conAlfa = Paleta.ConAlfa(color, alfa);
            for (int x = -grosor; x <= grosor; x++)
            {
                for (int y = -grosor; y <= grosor; y++)
                {
                    Raylib.DrawTextPro(fuente, texto, donde + new Vector2(x, y), ancla, giro, tamano, espacio, conAlfa);
                }
            }
        }

        // The shadow is offset by a twelfth of the size, but at least 3 px.
        float sombra = MathF.Max(3f, tamano / 12f);
        Engordar(centro + new Vector2(sombra, sombra), pinta.Borde);
        Engordar(centro, pinta.Relleno);
    }

    /// <summary>
    /// No winner (a negative index) or an index outside the color array gives Carmesi. In team mode
    /// the index picks a team color; otherwise it picks a player's color.
    /// </summary>
    public static Color TonoDelGanador(Simulacion sim)
    {
        if (sim.Ganador < 0)
        {
            return PincelesHud.Carmesi;
        }

        if (sim.PorEquipos)
        {
            if (sim.Ganador >= sim.ColoresEquipo.Length)
            {
                return PincelesHud.Carmesi;
            }

            return Paleta.Personaje(sim.ColoresEquipo[sim.Ganador]).Tono;
        }

        if (sim.Ganador >= sim.Jugadores.Length)
        {
            return PincelesHud.Carmesi;
        }

        return Paleta.Personaje(sim.Jugadores[sim.Ganador].Color).Tono;
    }

    /// <summary>
    /// Round 2 with winner 0 gives 63; with no winner (-1) it gives 62.
    /// </summary>
    public static int SemillaDe(Simulacion sim)
    {
        return sim.Ronda * 31 + sim.Ganador + 1;
    }

    /// <summary>
    /// Cubic ease-out: 0.5 maps to 0.875.
    /// </summary>
    private static float Aflojar(float p)
    {
        p = Math.Clamp(p, 0f, 1f);
        return 1f - MathF.Pow(1f - p, 3f);
    }

    /// <summary>
    /// Ease with overshoot: it maps 0 to 0 and 1 to 1, but exceeds 1 near the end (0.8 gives about
    /// 1.046).
    /// </summary>
    private static float Pasarse(float p)
    {
        p = Math.Clamp(p, 0f, 1f);
        float q = p - 1f;
        return q * q * (2.7f * q + 1.7f) + 1f;
    }
}
