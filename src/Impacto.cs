using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// El puñetazo que revienta la pantalla: el mundo se pinta todo de blanco o de negro
/// —nunca los dos a la vez—, y por encima estalla la estrella de impacto.
///
/// La llave es el golpe y no el frame: cada golpe tira la suya —una sola vez, al
/// empezar— para que guarde el giro y el espejo de la estrella mientras dura.
///
/// Es cosmético: nada de esto toca la lógica del duelo.
/// </summary>
public static class Impacto
{
    // Los tiempos del golpe, en segundos.
    private const float Primero = 0.075f; // la estrella chiquita, sobre negro
    private const float Segundo = 0.048f; // lo que dura la estrella grande, sobre blanco
    private const float Tinta = 0.123f;  // .. y aquí ya no vuelve la luz. Queda la tinta.
    private const float Negro = 1.0f;    // un segundo de negro
    private const float Reventon = 0.5f; // medio segundo en que la tinta se desvanece

    /// <summary>
    /// The whole hit lasts 0.123 + 1.0 + 0.5 = 1.623 s. Activo, Reventado and the end of Avanzar
    /// all measure against these sums.
    /// </summary>
    private const float Todo = Tinta + Negro + Reventon;

    // Lo que se pinta en cada tiempo:
    //   t <  0.075 → negro puro, y por encima la estrella chiquita.
    //   t <  0.123 → blanco puro, y por encima la estrella grande.
    //   t <  1.123 → negro puro, sin nada encima: la tinta.
    //   t <  1.623 → negro que se va deshaciendo hasta lo que había. Se acabó el golpe.
    static Nullable<Estrella> _primera, _segunda;

    // El giro, y el espejo, de la estrella que revienta: los tira el golpe, una sola
    // vez, al empezar, para que las dos caras de cada golpe sean la misma estrella.
    static float _vuelta;
    static bool _espejo;
    /// <summary>
    /// A negative value means no hit is running. Avanzar and Apagar set it to -1, and Golpe sets it
    /// to 0.
    /// </summary>
    static float _pasado = -1;
    /// <summary>
    /// The seed starts odd, and Golpe always keeps it odd by OR-ing in 1.
    /// </summary>
    static uint _semilla = 1;

    /// <summary>La estrella y su ancla: el centro de su tinta, en píxeles de la textura.</summary>
    private readonly record struct Estrella(Texture2D Textura, Vector2 Ancla);

    /// <summary>Dónde estalla el golpe, en coordenadas del mundo.</summary>
    public static Vector2 EnElMundo { get; private set; }

    /// <summary>
    /// El golpe revienta en este fotograma, y nada más: es el fotograma en que se acaba
    /// el negro y sale el sombrero. No es un estado, es el fotograma del estallido.
    /// </summary>
    public static bool Revienta { get; private set; }

    /// <summary>Ya pasó el negro: la tinta se está deshaciendo sobre lo que hay debajo.</summary>
    public static bool Reventado => _pasado >= Tinta + Negro;

    /// <summary>Hay un golpe en marcha.</summary>
    public static bool Activo => _pasado >= 0 && _pasado < Todo;

    /// <summary>
    /// El temblor del golpe: una deriva de unos píxeles durante el negro, que aumenta a
    /// medida que avanza para subrayar el tirón. Vector cero fuera de él.
    /// </summary>
    public static Vector2 Temblor
    {
        get
        {
            // The shake only happens during the black phase, from 0.123 s up to but not including
            // 1.123 s.
            if (!Activo || _pasado < Tinta || _pasado >= Tinta + Negro)
                return Vector2.Zero;

            // En la segunda fase: vibra y se acentúa sobre la tinta
            float fase = (_pasado - Tinta) / Negro;
            // The intensity grows from 20 px at the start of the black phase to 30 px at its end.
            float intensidad = 20 + 10 * fase;
            // The seed comes from the elapsed time, so the shake changes every frame and is the
            // same for the same instant. The OR with 1 keeps the seed nonzero even when the time
            // rounds to 0.
            uint s = (uint)(_pasado * 10000f) | 1u;
            
            // Each axis is (r - 0.5) * 2 * intensity, which lies within ±intensity. At the end of
            // the black phase that is about ±30 px.
            return new Vector2(Azar(ref s) - 0.5f, Azar(ref s) - 0.5f) * 2 * intensidad;
        }
    }

    /// <summary>
    /// El muñeco del jefe no se pinta mientras dura la estrella y la tinta. Al deshacerse
    /// la tinta se vuelve a pintar normal.
    /// </summary>
    public static bool HayMuneco => Activo && _pasado < Tinta + Negro;

    // El sombrero que el golpe se lleva por delante: salta con la estrella, gira por el
    // aire y cae.
    static int _sombrero;
    static bool _sombreroVive;
    static Vector2 _sombreroPos;   // sobre el suelo
    static Vector2 _sombreroVel;
    static float _altura;          // sobre el suelo
    static float _velAltura;
    static float _giro;
    static float _velGiro;

    /// <summary>El sombrero que viene de un golpe, mientras sigue por el aire o en el suelo.</summary>
    public static bool HaySombrero => _sombreroVive && _sombrero > 0;

    /// <summary>Tira el sombrero: un bote hacia arriba y hacia un lado, con su giro.</summary>
    static void TirarElSombrero()
    {
        // A hat index of 0 or less means there is no hat, and nothing is launched.
        _sombreroVive = _sombrero > 0;
        if (!_sombreroVive) return;

        // The hat uses its own chain, derived from the hit seed, so it does not repeat the numbers
        // that chose the star's rotation and mirror.
        uint s = _semilla ^ 0x9E3779B9u;
        _sombreroPos = EnElMundo;
        // The horizontal drift is up to ±105 px/s on each axis.
        _sombreroVel = new Vector2(Azar(ref s) - 0.5f, Azar(ref s) - 0.5f) * 210;
        _altura = 14;
        _velAltura = 250;
        _giro = Azar(ref s) * 360;
        // The spin is up to ±550 degrees per second.
        _velGiro = (Azar(ref s) - 0.5f) * 2 * 550;
    }

    /// <summary>Lo que cae: la gravedad, la tierra, y se para.</summary>
    static void CaeElSombrero(float dt)
    {
        if (!HaySombrero) return;

        // Gravity is 1400 px/s² acting on the height above the ground. It is kept apart from the
        // ground position, so the shadow stays on the floor.
        _velAltura -= 1400 * dt;
        _altura += _velAltura * dt;

        if (_altura <= 0)
        {
            _altura = 0;
            // Each bounce keeps 42% of the vertical speed and 45% of the horizontal speed and
            // spin. A launch at 250 px/s comes back at about 105 px/s.
            _velAltura = -_velAltura * 0.42f;
            _sombreroVel *= 0.45f;
            _velGiro *= 0.45f;
            // Once a bounce would rise at less than 55 px/s, the hat comes to rest and all its
            // motion stops. The hat stays visible, lying on the ground.
            if (_velAltura < 55) { _velAltura = 0; _sombreroVel = Vector2.Zero; _velGiro = 0; }
        }

        _sombreroPos += _sombreroVel * dt;
        _giro += _velGiro * dt;
    }

    /// <summary>El sombrero con su sombra en el suelo.</summary>
    public static void DibujarSombrero()
    {
        if (!HaySombrero) return;

        // The shadow shrinks by up to 45% as the hat rises, reaching that minimum at 90 px or
        // more. At a height of 45 the factor is 0.5, so s = 0.5.
        float s = 1 - Math.Clamp(_altura / 90f, 0, 0.45f);
        Raylib.DrawEllipse((int)_sombreroPos.X, (int)_sombreroPos.Y,
            10 * s, 4.5f * s, Paleta.ConAlfa(Color.Black, 0.34f * s));
        Pinceles.SombreroSuelto(_sombrero, _sombreroPos - new Vector2(0, _altura), 20, _giro, false, 1);
    }

    /// <summary>
    /// Prende el golpe. <paramref name="enElMundo"/> es el punto del mundo sobre el que
    /// estalla. Tira la llave del azar, y con ella la vuelta y el espejo de la estrella.
    /// </summary>
    public static void Golpe(Vector2 enElMundo, int sombrero)
    {
        EnElMundo = enElMundo;
        _sombrero = sombrero;
        // A hat from an earlier hit disappears as soon as a new hit starts.
        _sombreroVive = false;
        _pasado = 0;
        // The seed is OR-ed with 1 so it is never zero.
        _semilla = (uint)(Environment.TickCount | 1);

        uint s = _semilla;
        // The integer cast picks 0, 90, 180 or 270 degrees, because Azar stays below 1.
        _vuelta = (int)(Azar(ref s) * 4) * 90; // una de cuatro posiciones
        _espejo = Azar(ref s) < 0.5f;
    }

    /// <summary>Lo apaga: para empezar a contar de cero.</summary>
    public static void Apagar()
    {
        _pasado = -1;
        Revienta = false;
        _sombreroVive = false;
    }

    /// <summary>
    /// Avanza el golpe <paramref name="dt"/> segundos. <see cref="Revienta"/> se enciende
    /// justo en el único fotograma en que se acaba el negro: de ahí sale el sombrero.
    /// </summary>
    public static void Avanzar(float dt)
    {
        // Revienta lasts a single frame, so it is cleared on every call before anything else
        // happens.
        Revienta = false;
        if (_pasado < 0)
        {
            // A hat that has already landed keeps simulating even when no hit is active.
            CaeElSombrero(dt);
            return;
        }

        float antes = _pasado;
        _pasado += dt;
        // The burst fires on the step that crosses 1.123 s, even if dt jumps past it. It fires
        // only once per hit.
        if (antes < Tinta + Negro && _pasado >= Tinta + Negro)
        {
            Revienta = true;
            TirarElSombrero();
        }
        CaeElSombrero(dt);

        // A hit ends at 1.623 s. The next call then only moves the hat.
        if (_pasado >= Todo) _pasado = -1;
    }

    /// <summary>
    /// Un paso del generador de ruido (el LCG clásico, Numerical Recipes): 0,0–1,0 y
    /// reproducible. La semilla avanza por referencia para que la cadena siga; es
    /// <c>uint</c> porque el desborde es el módulo 2³².
    /// </summary>
    private static float Azar(ref uint s)
    {
        s = s * 1664525u + 1013904223u;
        // The top 24 bits are scaled by 2⁻²⁴, giving a value in [0, 1) that never reaches 1.
        return (s >> 8) * (1f / 16777216f);
    }

    /// <summary>
    /// Pinta el blanco o el negro puro, en coordenadas de la ventana de juego (Ui), y por
    /// encima la estrella del golpe con la cámara que se le pasa.
    ///
    /// Solo dura el golpe: en cuanto no hay uno (Activo) sale sin tocar el lienzo.
    /// </summary>
    public static void Dibujar(Camera2D camara)
    {
        if (!Activo) return;

        // La tinta se deshace hasta lo que hay debajo.
        if (_pasado >= Tinta + Negro)
        {
            // The cover alpha goes from 1 at 1.123 s to 0 at 1.623 s. At 1.373 s it is 0.5.
            float tapa = 1 - ((_pasado - Tinta) - Negro) / Reventon;
            Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, tapa));
            return;
        }
        if (_pasado >= Tinta)
        {
            Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Color.Black);
            return;
        }

        bool negro = _pasado >= Primero;
        // Before Primero the screen is black with the small star. From Primero up to Tinta it is
        // white with the large star.
        Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, negro ? Color.White : Color.Black);

        var estrella = negro ? _segunda : _primera;
        // If a star image failed to load, only the flat colour is painted.
        if (!estrella.HasValue) return;
        var e = estrella.Value;

        // The star is drawn in world coordinates, so it needs the world camera mounted on the
        // canvas, not the canvas camera alone.
        Lienzo.ConCamara(camara, () => DibujarEstrella(e));
    }

    /// <summary>La estrella, ampliada 3,125 veces, girada y reflejada según el golpe.</summary>
    static void DibujarEstrella(Estrella e)
    {
        float escala = Ajustes.PixelArte;
        var img = e.Textura;

        // A negative source width mirrors the texture horizontally.
        var origen = new Rectangle(0, 0,
            _espejo ? -img.Width : img.Width, img.Height);
        var destino = new Rectangle(EnElMundo.X, EnElMundo.Y, img.Width * escala, img.Height * escala);

        // El pivote es el ancla de la estrella, el centro de su tinta, reflejado con ella.
        var pivote = new Vector2(_espejo ? img.Width - e.Ancla.X : e.Ancla.X, e.Ancla.Y) * escala;
        Raylib.DrawTexturePro(img, origen, destino, pivote, _vuelta, Color.White);
    }

    /// <summary>Carga las dos estrellas del golpe, la chiquita y la grande.</summary>
    public static void Cargar(string carpeta)
    {
        _primera = CargarEstrella(carpeta, "impacto_1.png");
        _segunda = CargarEstrella(carpeta, "impacto_2.png");
    }

    static Nullable<Estrella> CargarEstrella(string carpeta, string archivo)
    {
        string ruta = Path.Combine(carpeta, archivo);
        // A missing file leaves the star empty, and the hit still paints the flat colour.
        if (!File.Exists(ruta)) return null;
        var imagen = Raylib.LoadImage(ruta);
        if (imagen.Width == 0) return null;

        // El ancla es el centro de la tinta: la media de los píxeles, pesada por su alfa.
        var suma = Vector2.Zero;
        float peso = 0;
        for (int y = 0; y < imagen.Height; y++)
        {
            for (int x = 0; x < imagen.Width; x++)
            {
                byte alfa = Raylib.GetImageColor(imagen, x, y).A;
                if (alfa == 0) continue;
                suma += new Vector2(x, y) * alfa;
                peso += alfa;
            }
        }
        // If the image is fully transparent, the anchor falls back to the geometric centre.
        var ancla = peso > 0 ? suma / peso : new Vector2(imagen.Width / 2f, imagen.Height / 2f);

        var textura = Raylib.LoadTextureFromImage(imagen);
        // Point filtering keeps the pixel art sharp at a ×3.125 scale.
        Raylib.SetTextureFilter(textura, TextureFilter.Point);
        Raylib.UnloadImage(imagen);
        Console.WriteLine($"[stab] estrella de impacto cargada: {archivo} (nucleo en {ancla.X:0},{ancla.Y:0})");
        return new Estrella(textura, ancla);
    }
}
