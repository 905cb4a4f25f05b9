using Raylib_cs;

namespace Stab;

/// <summary>
/// El teclado virtual. Va por encima de lo que toque y traga toda la entrada.
/// </summary>
public static class TecladoModal
{
    /// <summary>Las letras en orden (26 letras, 0-9, el punto, la arroba, el guion y el subrayado).</summary>
    private const string Alfabeto = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.@-_";
    /// <summary>
    /// 40 characters in 10 columns make 4 rows of letters. Row index 4 is the band of action keys.
    /// </summary>
    private const int Columnas = 10;

    /// <summary>Qué campo se está rellenando; 0 si ninguno.</summary>
    private static long _de;
    /// <summary>
    /// Maximum text length, never less than 1.
    /// </summary>
    private static int _largo;
    /// <summary>
    /// Counts Vigilar calls since the last Dibujar.
    /// </summary>
    private static int _sinDibujar;
    private static bool _secreto;

    public static bool Activo { get; private set; }

    /// <summary>La tecla por donde va el cursor.</summary>
    private static int _fila, _col;
    // Lo que el terminado lleva: el texto y si se confirmó.
    public static string Texto { get; private set; } = "";
    private static bool _termino, _acepto;
    private static string _titulo = "";

    /// <summary>El último <see cref="Termino"/> devolvió confirmación.</summary>
    public static bool UltimoAcepto => _acepto;

    /// <summary>Hay alguien colgado esperando este campo.</summary>
    public static bool EsDe(long de) => Activo && _de == de;


    /// <summary>
    /// This is ceiling division: (40 + 9) / 10 = 4 rows.
    /// </summary>
    private static int FilasLetras => (Alfabeto.Length + Columnas - 1) / Columnas;

    /// <summary>Abre el teclado con <paramref name="actual"/> y devuelve el resultado por <see cref="Termino"/> más adelante.</summary>
    public static void Abrir(long de, string actual, int largo, string titulo, bool secreto = false)
    {
        Activo = true;
        _sinDibujar = 0;
        _de = de;
        Texto = actual;
        _largo = Math.Max(1, largo);
        _titulo = titulo;
        _secreto = secreto;
        _fila = 0;
        _col = 0;
        _termino = false;
    }

    /// <summary>
    /// Devuelve si el teclado de ese campo se terminó; <paramref name="acepto"/> dice si fue por aceptar.
    /// </summary>
    public static bool Termino(long de, out bool acepto)
    {
        // acepto is written even when the call returns false, but it is only meaningful when the
        // call returns true.
        acepto = _acepto;
        // The finished flag is consumed once, so only the first matching call after closing
        // returns true.
        if (_de != de || !_termino) return false;
        _termino = false;
        return true;
    }

    /// <summary>
    /// Para cuando la escena no llega a dibujar el teclado. Tras unos frames sin dibujarse, se cierra sin aceptar
    /// y el campo no se queda esperando.
    /// </summary>
    public static void Vigilar()
    {
        if (!Activo) return;
        // More than 3 Vigilar calls without a Dibujar in between closes the keyboard as cancelled.
        if (++_sinDibujar > 3) Cerrar(false);
    }

    public static void Dibujar(Navegador nav, float tiempo)
    {
        if (!Activo) return;
        _sinDibujar = 0;
        // A full-screen black fill hides the scene behind the keyboard.
        Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Color.Black);

        float lado = 50, hueco = 8;
        float ancho = Columnas * lado + (Columnas - 1) * hueco;
        float xIni = Ui.Ancho / 2f - ancho / 2f;
        float yIni = 240;

        Ui.TextoCentrado(_titulo, 96, 26, Paleta.Texto);
        Rectangle visor = Ui.CajaCentrada(140, (int)ancho, 56);
        Raylib.DrawRectangleRec(visor, Paleta.ConAlfa(Color.White, 0.05f));
        Raylib.DrawRectangleLinesEx(visor, 2f, Paleta.Acento);
        string mostrado = _secreto ? new string('*', Texto.Length) : Texto;
        // An empty field shows a single space so that it still measures and draws.
        if (mostrado.Length == 0) mostrado = " ";
        int anchoTexto = Stab.Texto.Medir(mostrado, 30);
        Stab.Texto.Dibujar(mostrado, (int)(visor.X + visor.Width / 2 - anchoTexto / 2f), (int)visor.Y + 14, 30, Paleta.Texto);

        // Las teclas de verdad: si se puede escribir, se escribe.
        int c;
        while ((c = Raylib.GetCharPressed()) > 0)
            if (c >= 32 && c < 127 && Texto.Length < _largo) Texto += (char)c;
        if (Raylib.IsKeyPressed(KeyboardKey.Backspace) || Raylib.IsKeyPressedRepeat(KeyboardKey.Backspace))
            if (Texto.Length > 0) Texto = Texto[..^1];
        // Enter closes the keyboard and returns before the grid is handled or drawn this frame.
        if (Raylib.IsKeyPressed(KeyboardKey.Enter) || Raylib.IsKeyPressed(KeyboardKey.KpEnter)) { Cerrar(true); return; }
        if (Raylib.IsKeyPressed(KeyboardKey.Escape)) { Cerrar(false); return; }

        int movV = nav.Vertical();
        // The row ranges from 0 to FilasLetras inclusive, where the last value is the band.
        // Vertical movement does not wrap.
        if (movV != 0) _fila = Math.Clamp(_fila + movV, 0, FilasLetras);
        // The band has 3 keys. A letter row has 10, or fewer if it is the last and incomplete.
        int cuantas = _fila >= FilasLetras ? 3 : Math.Min(Columnas, Alfabeto.Length - _fila * Columnas);
        int movH = nav.Horizontal();
        // Horizontal movement wraps. Adding cuantas keeps the value non-negative, so (0 - 1 + 3) %
        // 3 = 2.
        if (movH != 0) _col = (_col + movH + cuantas) % cuantas;
        // Moving to a row with fewer keys pulls the column back inside that row.
        _col = Math.Clamp(_col, 0, cuantas - 1);
        bool pulsa = nav.Confirmar();

        // Las letras en cuadrícula, y debajo la banda de BORRAR / ESPACIO / ACEPTAR.
        for (int i = 0; i < Alfabeto.Length; i++)
        {
            int fL = i / Columnas, cL = i % Columnas;
            Rectangle caja = new(xIni + cL * (lado + hueco), yIni + fL * (lado + hueco), lado, lado);
            bool bajoCursor = _fila == fL && _col == cL;
            bool encima = Raylib.CheckCollisionPointRec(Ui.Mouse, caja);
            // A click and a confirm in the same frame add two characters.
            if ((encima && Raylib.IsMouseButtonPressed(MouseButton.Left)) || (bajoCursor && pulsa))
                if (Texto.Length < _largo) Texto += Alfabeto[i];
            Tecla(caja, Alfabeto[i].ToString(), bajoCursor, encima, 24, tiempo);
        }

        float yBanda = yIni + FilasLetras * (lado + hueco) + 10;
        // Three keys fill the grid width with two 12 px gaps. The width is 10·50 + 9·8 = 572, so
        // each key is (572 − 24) / 3 ≈ 182.7.
        float ancBanda = (ancho - 24) / 3f;
        Rectangle banda0 = new(xIni, yBanda, ancBanda, 52);
        Rectangle banda1 = new(xIni + ancBanda + 12, yBanda, ancBanda, 52);
        Rectangle banda2 = new(xIni + (ancBanda + 12) * 2, yBanda, ancBanda, 52);
        bool enBanda = _fila >= FilasLetras;
        bool borra = (Raylib.CheckCollisionPointRec(Ui.Mouse, banda0) && Raylib.IsMouseButtonPressed(MouseButton.Left))
            || (enBanda && _col == 0 && pulsa);
        bool espacia = (Raylib.CheckCollisionPointRec(Ui.Mouse, banda1) && Raylib.IsMouseButtonPressed(MouseButton.Left))
            || (enBanda && _col == 1 && pulsa);
        bool enviar = (Raylib.CheckCollisionPointRec(Ui.Mouse, banda2) && Raylib.IsMouseButtonPressed(MouseButton.Left))
            || (enBanda && _col == 2 && pulsa);
        if (borra) { if (Texto.Length > 0) Texto = Texto[..^1]; }
        if (espacia) { if (Texto.Length < _largo) Texto += ' '; }
        if (enviar) { Cerrar(true); return; }
        Tecla(banda0, "BORRAR", enBanda && _col == 0, Raylib.CheckCollisionPointRec(Ui.Mouse, banda0), 18, tiempo);
        Tecla(banda1, "ESPACIO", enBanda && _col == 1, Raylib.CheckCollisionPointRec(Ui.Mouse, banda1), 18, tiempo);
        Tecla(banda2, "ACEPTAR", enBanda && _col == 2, Raylib.CheckCollisionPointRec(Ui.Mouse, banda2), 18, tiempo, Paleta.Acento);

        // Back is checked last, after all grid and band input for this frame.
        if (nav.Volver() || Dispositivos.PidenVolver()) Cerrar(false);
    }

    private static void Cerrar(bool acepto)
    {
        Activo = false;
        _termino = true;
        _acepto = acepto;
        Sonidos.Reproducir(acepto ? "elegir" : "mover");
    }

    private static void Tecla(Rectangle caja, string texto, bool bajoCursor, bool encima, int tamano, float tiempo, Color? tinta = null)
    {
        bool resalta = bajoCursor || encima;
        Raylib.DrawRectangleRec(caja, resalta ? Paleta.ConAlfa(Paleta.Acento, 0.16f) : Paleta.ConAlfa(Color.White, 0.05f));
        Raylib.DrawRectangleLinesEx(caja, resalta ? 2f : 1f, resalta ? Paleta.Acento : Paleta.ConAlfa(Paleta.TextoTenue, 0.35f));
        int ancho = Stab.Texto.Medir(texto, tamano);
        Stab.Texto.Dibujar(texto, (int)(caja.X + caja.Width / 2 - ancho / 2f), (int)(caja.Y + caja.Height / 2 - tamano / 2f), tamano,
            tinta ?? (resalta ? Paleta.Texto : Paleta.TextoTenue));
        if (!bajoCursor) return;
        float pulso = 0.55f + 0.45f * MathF.Sin(tiempo * 7);
        Raylib.DrawRectangleLinesEx(new Rectangle(caja.X - 3, caja.Y - 3, caja.Width + 6, caja.Height + 6), 2f, Paleta.ConAlfa(Color.White, pulso));
    }
}
