using System;
using System.Linq;
using System.Numerics;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Stab;

/// <summary>Pantalla para elegir la arena de la partida. El jugador elige un mapa
/// o lo deja al azar (-1 = al azar).</summary>
public sealed class PantallaMapa
{
    /// <summary>Índice que pide una arena al azar.</summary>
    public const int AlAzar = -1;

    private readonly Navegador _nav = Navegador.Global();
    private readonly SelectorMapas _selector = new();
    private readonly BarraAcciones _barra = new();

    /// <summary>Reinicia el selector de mapas.</summary>
    public void Reiniciar() => _selector.Reiniciar();

    /// <summary>Dibuja la pantalla y procesa la elección de arena o la vuelta al menú.</summary>
    public void Correr(Juego juego, float dt)
    {
        _nav.Avanzar(dt);
        Ui.Fondo();
        Ui.TextoCentrado(juego.RevanchaPendiente ? "OTRA RONDA" : "ELIGE LA ARENA", 52, 40, Paleta.Texto);
        // "VOLVER" EN LA ESQUINA.
        if (Ui.BotonVolverEsquina()) { juego.VolverAlMenu(); return; }

        // REVANCHA: una línea avisa qué pasa con lo que quedó en el piso.
        if (juego.RevanchaPendiente)
        {
            Ui.TextoCentrado("repites, cambias de arena o sales — si repites, la mugre del piso queda donde estaba",
                100, 17, Paleta.TextoTenue);
        }

        Rectangle panel = new(90, 128, Ui.Ancho - 180, Ui.Alto - 128 - 92);
        int? resultado = _selector.Correr(panel, _nav, juego.Tiempo);
        // The selector yields a value only when an arena is chosen inside the grid; null means
        // keep drawing this frame, and the early return stops the bar buttons from also firing.
        if (resultado is int

            elegido) { Elegir(juego, elegido); return; }
        // Back is ignored while the selector is in text entry, so the same input can serve the
        // keyboard instead of leaving the screen.
        if (!_selector.Escribiendo && _nav.Volver()) { juego.VolverAlMenu(); return; }

        // BOTONES ABAJO: jugar y regresar.
        int pulsado = _barra.Correr(new Rectangle(90, Ui.Alto - 78, 0, 0), foco: -1, confirmar: false,
            new AccionBarra("JUGAR", "A", Principal: true), new AccionBarra("VOLVER", "B", false));
        // JUGAR takes whatever cell has focus; Elegir turns any out-of-range focus into a random
        // arena.
        if (pulsado == 0) { Elegir(juego, _selector.Enfocado); return; }
        if (pulsado == 1) { juego.VolverAlMenu(); return; }
        // MODAL DE TECLADO sobre la pantalla (solo aparece mientras se escribe).
        TecladoModal.Dibujar(_nav, juego.Tiempo);
    }

    /// <summary>Confirma la arena: un índice válido elige ese mapa, cualquier otro
    /// deja la arena al azar.</summary>
    private static void Elegir(Juego juego, int cual)
    {
        // Only 0 to Mapa.Cuantos - 1 is kept; -1, a focus past the last arena, or any other value
        // becomes AlAzar.
        juego.MapaElegido = cual >= 0 && cual < Mapa.Cuantos ? cual : AlAzar;
        juego.ConfirmarMapa();
    }

    /// <summary>Copias de las arenas para dibujar sus miniaturas (sin tocar las originales).</summary>
    private static readonly Mapa[] _miniaturas = Enumerable.Range(0, Mapa.Disenos.Length)
        .Select(i => new Mapa(i)).ToArray();

    /// <summary>
    /// No bounds check: cual must lie in 0 to Mapa.Disenos.Length - 1, so AlAzar cannot be passed
    /// here.
    /// </summary>
    public static Mapa Armada(int cual) => _miniaturas[cual];

    /// <summary>MINIATURA DE UN MAPA DENTRO DE SU CELDA, proporcional y centrada.</summary>
    public static void Miniatura(Rectangle caja, Mapa mapa)
    {
        // The smaller of the two ratios keeps the aspect ratio and fits both sides; a 400x300 cell
        // for a 1600x900 map gives min(0.25, 0.333) = 0.25, a 400x225 preview centred with 37.5
        // above and below.
        float escala = MathF.Min(caja.Width / Mapa.Ancho, caja.Height / Mapa.Alto);
        float ancho = Mapa.Ancho * escala, alto = Mapa.Alto * escala;
        float x = caja.X + (caja.Width - ancho) / 2, y = caja.Y + (caja.Height - alto) / 2;
        float MX(float wx) => x + (wx * escala);
        float MY(float wy) => y + (wy * escala);
        bool cancha = Mapa.EsCancha(mapa.Indice);
        // Piso: césped para la cancha, baldosas para el resto.
        DrawRectangleRec(new(x, y, ancho, alto), cancha ? new(58, 138, 58, 255) : Paleta.Piso);
        if (!cancha)
        {
            // One extra pixel past the rounded-up tile size closes the seams left by truncating
            // positions to int.
            int baldosa = (int)MathF.Ceiling(Ajustes.Azulejo * escala) + 1;
            // Only whole 50-unit tiles are drawn; a remainder strip keeps the base floor colour.
            for (int fila = 0; fila < Mapa.Filas; fila++)
                for (int columna = 0; columna < Mapa.Columnas; columna++)
                    if ((fila + columna) % 2 == 0)
                        DrawRectangle((int)MX(columna * Ajustes.Azulejo), (int)MY(fila * Ajustes.Azulejo), baldosa, baldosa, Paleta.PisoAlterno);
        }
        if (cancha)
        {
            // LAS MARCAS DE LA CANCHA: línea central, círculo central y áreas.
            const float MedioCampo = Mapa.Ancho / 2f, MedioAlto = Mapa.Alto / 2f;
            const float ZonaAncho = 190f, ZonaAlto = 340f, MargenPorteria = 50f;
            Color marca = Paleta.ConAlfa(Color.White, 0.55f);
            // Line widths and dot radii are clamped to at least 1 or 2 pixels so marks stay
            // visible in small previews.
            float gruesa = MathF.Max(1, 2 * escala);
            DrawLineEx(new(MX(MedioCampo), MY(50)), new(MX(MedioCampo), MY(Mapa.Alto - 50)), gruesa, marca);
            DrawCircleLines((int)MX(MedioCampo), (int)MY(MedioAlto), Ajustes.RadioCirculoCentral * escala, marca);
            DrawCircleV(new(MX(MedioCampo), MY(MedioAlto)), MathF.Max(1, 4 * escala), marca);
            DrawRectangleLinesEx(new(MX(MargenPorteria), MY(MedioAlto - ZonaAlto / 2), ZonaAncho * escala, ZonaAlto * escala), gruesa, marca);
            DrawRectangleLinesEx(new(MX(Mapa.Ancho - MargenPorteria - ZonaAncho), MY(MedioAlto - ZonaAlto / 2), ZonaAncho * escala, ZonaAlto * escala), gruesa, marca);
            // LOS ARCOS, uno a cada lado con el color de su equipo.
            const float PosteX = 78, ArcoAlto = Mapa.Alto / 3f, ArcoY = Mapa.Alto / 3f;
            Color posteIzquierdo = Paleta.Personaje(4).Tono;
            Color posteDerecho = Paleta.Personaje(0).Tono;
            // The left goal uses character 4's colour and the right uses character 0's; spawn
            // points below follow the same sides.
            DrawLineEx(new(MX(PosteX), MY(ArcoY)), new(MX(PosteX), MY(ArcoY + ArcoAlto)), MathF.Max(2, 5 * escala), posteIzquierdo);
            DrawLineEx(new(MX(Mapa.Ancho - PosteX), MY(ArcoY)), new(MX(Mapa.Ancho - PosteX), MY(ArcoY + ArcoAlto)), MathF.Max(2, 5 * escala), posteDerecho);
            // EL BALÓN DE LA CANCHA, en el centro.
            DrawCircleV(new(MX(MedioCampo), MY(MedioAlto)), MathF.Max(2, Ajustes.RadioPelota * escala), Color.White);
        }
        // Walls are drawn after the floor and markings so they cover them.
        foreach (Rectangle pared in mapa.Paredes)
            DrawRectangleRec(new(MX(pared.X), MY(pared.Y), MathF.Max(1, pared.Width * escala), MathF.Max(1, pared.Height * escala)), Paleta.Pared);
        if (!cancha)
            DrawCircle((int)MX(mapa.Centro.X), (int)MY(mapa.Centro.Y), MathF.Max(2, 26 * escala), Paleta.Acento); // EL CENTRO DEL MAPA
        for (int personaje = 0; personaje < mapa.Aparicion.Length; personaje++)
        { // LOS PUNTOS DE APARICIÓN
            Vector2 punto = mapa.Aparicion[personaje];
            // EN LA CANCHA el color depende del lado: plomo a la izquierda, el otro a la derecha.
            Color color = cancha ? (punto.X < Mapa.Ancho / 2 ? Paleta.Personaje(4).Tono : Paleta.Personaje(0).Tono) : Paleta.Personaje(personaje).Tono;
            // The radius is 24 map units scaled, not a character's real size.
            DrawCircle((int)MX(punto.X), (int)MY(punto.Y), MathF.Max(2, 3 * escala * 8), color);
        }
    }
}
