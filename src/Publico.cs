using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// El público de las gradas: hinchas alrededor de la arena, cada uno con los colores de un
/// jugador. Festejan lo que le pasa de bueno a su jugador y se lamentan de lo malo.
/// Es adorno: nada de esto toca la partida.
/// </summary>
public static class Publico
{
    /// <summary>Cuánto de la grada está ocupada, de 0 (vacía) a 1 (llena).</summary>
    public static float Llena { get; set; } = 1f;

    private struct Hincha
    {
        public Vector2 Pies;
        public float Alto;
        public int Asiento;
        public float Fase;
        public bool Espejo;
        /// <summary>El orden en que llega a la grada, de 0 a 1: se sienta si Llena lo pasa.</summary>
        public float Llega;
        public bool Atras;
    }

    private static Hincha[] _hinchas = [];
    private static Rectangle _vistaArmada;
    private static int _asientosArmados = -1;

    // El ánimo de los hinchas de cada asiento: más de 0 festejan, menos de 0 se lamentan.
    private static readonly float[] _animo = new float[8];
    private static readonly Color[] _tonos = new Color[8];
    private static readonly int[] _sombreros = new int[8];
    private static int _asientos;
    private static bool _fiesta;

    private const float DuraReaccion = 1.6f;

    public static void SeLamentan(int asiento)
    {
        if (asiento >= 0 && asiento < _animo.Length) _animo[asiento] = -1f;
    }

    public static void Festejan(int asiento)
    {
        if (asiento >= 0 && asiento < _animo.Length) _animo[asiento] = 1f;
    }

    public static void FestejanTodosMenos(int asiento)
    {
        for (int i = 0; i < _animo.Length; i++)
            if (i != asiento) _animo[i] = 1f;
    }

    /// <summary>Mientras dura la fiesta, el que festeja no se cansa.</summary>
    public static void MantenerFiesta() => _fiesta = true;

    public static void CortarFiesta()
    {
        _fiesta = false;
        // The cheering does not stop dead: it drops to a short tail and fades from there.
        for (int i = 0; i < _animo.Length; i++) _animo[i] = MathF.Min(_animo[i], 0.35f);
    }

    /// <summary>Entre partidas: nadie festeja ni se lamenta, y la grada se vuelve a armar.</summary>
    public static void Olvidar()
    {
        Array.Clear(_animo);
        _fiesta = false;
        _asientosArmados = -1;
        _hinchas = [];
    }

    /// <summary>
    /// Arma la grada alrededor de la arena (vista = el rectángulo de la arena en la pantalla) y
    /// avanza las reacciones. Los colores y sombreros salen de los jugadores de la partida.
    /// </summary>
    public static void Preparar(Simulacion sim, Rectangle vista, int ancho, int alto, float dt)
    {
        _asientos = Math.Min(sim.Jugadores.Length, _animo.Length);
        for (int i = 0; i < _asientos; i++)
        {
            var j = sim.Jugadores[i];
            // A touch of the background colour sets the fans back from the players on the field.
            _tonos[i] = Paleta.Mezclar(Paleta.Personaje(j.Color).Tono, Paleta.Fondo, 0.25f);
            _sombreros[i] = j.Sombrero;
        }
        for (int i = 0; i < _animo.Length; i++)
        {
            // During the party the cheers are kept up; laments always fade.
            if (_fiesta && _animo[i] > 0f) continue;
            float paso = dt / DuraReaccion;
            _animo[i] = _animo[i] > 0f ? MathF.Max(0f, _animo[i] - paso) : MathF.Min(0f, _animo[i] + paso);
        }

        if (_asientos == _asientosArmados && vista.Width == _vistaArmada.Width && vista.Height == _vistaArmada.Height
            && vista.X == _vistaArmada.X && vista.Y == _vistaArmada.Y) return;
        _asientosArmados = _asientos;
        _vistaArmada = vista;
        Armar(vista, alto);
    }

    /// <summary>
    /// Reparte los hinchas en los márgenes alrededor de la arena, en unidades del mundo: arriba,
    /// abajo y a los costados, lo que entre.
    /// </summary>
    private static void Armar(Rectangle vista, int alto)
    {
        var lista = new List<Hincha>();
        float escala = MathF.Max(0.01f, vista.Width / Ajustes.AnchoArena);
        // The free margins around the arena, converted to world units.
        float arriba = vista.Y / escala;
        float abajo = (alto - vista.Y - vista.Height) / escala;
        float lado = vista.X / escala;
        var azar = new Random(7);

        void Fila(float y, float altoFila, float desdeX, float hastaX, bool atras)
        {
            if (altoFila < 12f) return;
            float paso = altoFila * 0.42f;
            for (float x = desdeX + paso * 0.5f; x < hastaX; x += paso)
                lista.Add(Nuevo(new Vector2(x + (float)(azar.NextDouble() - 0.5) * paso * 0.3f, y), altoFila, atras, azar));
        }

        void Columna(float x, float altoFila)
        {
            if (altoFila < 12f) return;
            float paso = altoFila * 0.55f;
            for (float y = altoFila; y < Camara.AltoVisible; y += paso)
                lista.Add(Nuevo(new Vector2(x, y), altoFila, false, azar));
        }

        // Two rows in the top stand, the back one a little smaller and higher.
        float altoArriba = MathF.Min(64f, arriba * 0.9f);
        Fila(-altoArriba * 0.35f, altoArriba * 0.8f, 0f, Ajustes.AnchoArena, true);
        Fila(-2f, altoArriba, 0f, Ajustes.AnchoArena, false);
        float altoAbajo = MathF.Min(64f, abajo * 0.9f);
        Fila(Camara.AltoVisible + abajo - 2f, altoAbajo, 0f, Ajustes.AnchoArena, false);
        float altoLado = MathF.Min(64f, lado * 1.3f);
        Columna(-lado * 0.5f, altoLado);
        Columna(Ajustes.AnchoArena + lado * 0.5f, altoLado);

        // Back rows are drawn first and lower rows over upper ones.
        lista.Sort((a, b) => a.Atras != b.Atras ? (a.Atras ? -1 : 1) : a.Pies.Y.CompareTo(b.Pies.Y));
        _hinchas = lista.ToArray();
    }

    private static Hincha Nuevo(Vector2 pies, float altoHincha, bool atras, Random azar) => new()
    {
        Pies = pies,
        Alto = altoHincha,
        Asiento = azar.Next(8),
        Fase = (float)azar.NextDouble() * 10f,
        Espejo = azar.Next(2) == 0,
        Llega = (float)azar.NextDouble(),
        Atras = atras,
    };

    /// <summary>Dibuja lo que se le pasa con el encuadre de la grada: el mundo entero en la vista, sin zoom ni temblor.</summary>
    public static void ConLaCamara(Rectangle vista, Action dibujar) =>
        Lienzo.ConLupa(new Vector2(vista.X, vista.Y), vista.Width / Ajustes.AnchoArena, dibujar);

    public static void Dibujar(float tiempo)
    {
        int cuadros = Pinceles.CuadrosIdle;
        if (cuadros == 0 || _asientos == 0) return;
        foreach (var h in _hinchas)
        {
            if (h.Llega > Llena) continue;
            int asiento = h.Asiento % _asientos;
            float animo = _animo[asiento];
            var pies = h.Pies;
            float giro = 0f;
            // The idle loop runs at 8 frames a second, each fan with its own phase.
            float ritmo = 8f;
            if (animo > 0f)
            {
                // Festejan: saltitos, más rápido cuanto más contentos.
                ritmo = 14f;
                pies.Y -= MathF.Abs(MathF.Sin(tiempo * 11f + h.Fase)) * h.Alto * 0.22f * animo;
            }
            else if (animo < 0f)
            {
                // Se lamentan: se hunden y se ladean.
                pies.Y += h.Alto * 0.08f * -animo;
                giro = MathF.Sin(h.Fase) * 9f * -animo;
                ritmo = 4f;
            }
            int cuadro = (int)(tiempo * ritmo + h.Fase);
            var tono = h.Atras ? Paleta.Mezclar(_tonos[asiento], Paleta.Fondo, 0.3f) : _tonos[asiento];
            Pinceles.Hincha(pies, h.Alto, tono, cuadro, giro, h.Espejo);
            Pinceles.SombreroDeHincha(_sombreros[asiento], pies, h.Alto, cuadro);
        }
    }
}
