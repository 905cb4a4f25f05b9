using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// El ingreso del código de sala, pensado para jugar con el joystick.
///
/// Lo fundamental es que el jugador NUNCA tenga que teclear: hay un teclado en pantalla donde el cursor lo
/// mueve el stick y la letra se toma con A. El teclado físico y el mouse siguen andando por debajo, así que
/// no perdemos nada de lo que había.
/// </summary>
public sealed class PantallaSala
{
    private const int Columnas = 8;

    private string _codigo = "";
    private readonly Navegador _nav = Navegador.Global();

    // Dónde está el cursor del teclado en pantalla; la fila siguiente a las letras es la de acciones.
    private int _fila;
    private int _columna;

    /// <summary>
    /// Rounds up so a partial last row of letters still gets a row, e.g. 30 letters in 8 columns
    /// give 4 rows.
    /// </summary>
    private static int FilasLetras => (CodigoSala.Alfabeto.Length + Columnas - 1) / Columnas;

    public void Reiniciar() { _codigo = ""; _fila = 0; _columna = 0; }

    public void Correr(Juego juego, float dt)
    {
        _nav.Avanzar(dt);

        Ui.Fondo();
        Ui.TextoCentrado("CODIGO DE LA SALA", 58, 28, Paleta.Texto);
        Ui.TextoCentrado("el que te paso quien creo la partida", 92, 17, Paleta.TextoTenue);

        // Si el cartel de la demo está a la vista, el teclado no se mueve.
        if (CartelDemo.Activo)
            return;

        LeerTecladoDeVerdad();
        Ranuras(juego.Tiempo);

        // This is taken before Navegar runs, so a code completed this frame only enables ENTRAR
        // from the next frame on.
        bool completo = _codigo.Length == CodigoSala.Largo;

        Navegar(juego, completo);

        float celda = 52f;
        float hueco = 8f;
        float anchoTeclado = Columnas * celda + (Columnas - 1) * hueco;
        float x0 = Ui.Ancho / 2f - anchoTeclado / 2f;
        float y0 = 248f;

        Letras(x0, y0, celda, hueco, juego.Tiempo);
        Acciones(x0, y0 + FilasLetras * (celda + hueco) + 10f, anchoTeclado, completo, juego, juego.Tiempo);

        Ui.TextoCentrado("el codigo lleva adentro la direccion: sirve en tu red y por internet",
            Ui.Alto - 74, 15, Paleta.TextoTenue);

        Ui.Pie("Stick o WASD para moverte  |  A o ENTER para poner la letra  |  B o ESC para volver");

        if (Raylib.IsKeyPressed(KeyboardKey.Escape) || _nav.Volver())
            juego.VolverAlMenu();
    }

    /// <summary>
    /// Se lee el texto escrito (GetCharPressed), no la tecla física: así el carácter es el que el jugador
    /// escribió, sea cual sea la distribución de su teclado. Solo entran los caracteres del alfabeto del código.
    /// </summary>
    private void LeerTecladoDeVerdad()
    {
        int cp;
        // GetCharPressed drains a queue and returns 0 when it is empty, so every character typed
        // this frame is read. Anything past CodigoSala.Largo is dropped.
        while ((cp = (int)Raylib.GetCharPressed()) > 0)
        {
            char c = char.ToUpperInvariant((char)cp);
            if (CodigoSala.Alfabeto.Contains(c) && _codigo.Length < CodigoSala.Largo)
                _codigo += c;
        }

        if (Raylib.IsKeyPressed(KeyboardKey.Backspace) && _codigo.Length > 0)
            _codigo = _codigo[..^1];
    }

    private void Navegar(Juego juego, bool completo)
    {
        int dv = _nav.Vertical();
        if (dv != 0)
            _fila = Math.Clamp(_fila + dv, 0, FilasLetras);   // 0..FilasLetras (la última es la fila de acciones)

        // Las filas no tienen el mismo largo: la de acciones tiene dos teclas y el cursor se achica ahí.
        int n = CantidadEnFila(_fila);
        int dh = _nav.Horizontal();
        if (dh != 0)
            _columna = (_columna + dh + n) % n;                // ida y vuelta, como en el resto del juego
        // Moving from a full letter row (8 keys) to a shorter one or to the 2-key action row can
        // leave _columna past the end, so it is pulled back inside.
        _columna = Math.Clamp(_columna, 0, n - 1);             // al cambiar de fila puede quedar afuera

        if (!_nav.Confirmar())
            return;

        if (_fila < FilasLetras)
        {
            int i = _fila * Columnas + _columna;
            // On a short last letter row the index can go past the alphabet, and the code never
            // grows past CodigoSala.Largo.
            if (i < CodigoSala.Alfabeto.Length && _codigo.Length < CodigoSala.Largo)
            {
                _codigo += CodigoSala.Alfabeto[i];

                // Al completar el código salta a ENTRAR: es lo que el jugador casi siempre quiere hacer, y
                // dejarlo parado sobre la letra le obliga a bajar hasta la fila de acciones sin necesidad.
                if (_codigo.Length == CodigoSala.Largo) { _fila = FilasLetras; _columna = 1; }
            }
        }
        else if (_columna == 0)
        {
            if (_codigo.Length > 0)
                _codigo = _codigo[..^1];
        }
        else if (completo && CartelDemo.Deja())
        {
            juego.Unirse(_codigo);
        }
    }

    private int CantidadEnFila(int fila)
    {
        // Any row below the letters is the action row: BORRAR and ENTRAR.
        if (fila >= FilasLetras)
            return 2;
        return Math.Min(Columnas, CodigoSala.Alfabeto.Length - fila * Columnas);
    }

    // ----- dibujo ------------------------------------------------------------------------------

    /// <summary>
    /// Las 5 ranuras del código. La que toca ahora late aunque todavía no haya nada escrito: es donde va la
    /// próxima letra.
    /// </summary>
    private void Ranuras(float tiempo)
    {
        Rectangle caja = Ui.CajaCentrada(126, 520, 92);
        Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, 0.05f));
        Raylib.DrawRectangleLinesEx(caja, 2f, Paleta.Acento);

        // 26 px are kept for the gap after the second slot. The rest is split evenly, e.g. (520 -
        // 26) / 5 = 98.8 each.
        float ranura = (caja.Width - 26f) / CodigoSala.Largo;
        for (int i = 0; i < CodigoSala.Largo; i++)
        {
            float extra = i < 2 ? 0f : 26f;           // respira entre la dirección y el número
            bool tiene = i < _codigo.Length;
            string texto = tiene ? _codigo[i].ToString() : "_";
            int ancho = Texto.Medir(texto, 46);
            float x = caja.X + extra + ranura * i + ranura / 2f - ancho / 2f;
            Color color = tiene ? Paleta.Texto : Paleta.ConAlfa(Paleta.TextoTenue, 0.5f);

            // La que toca ahora late: es donde va la próxima letra, y se ve sola sin poner una raya debajo.
            if (!tiene && i == _codigo.Length)
                color = Paleta.ConAlfa(Paleta.Acento, 0.5f + 0.5f * MathF.Sin(tiempo * 6f));

            Texto.Dibujar(texto, (int)x, (int)caja.Y + 24, 46, color);
        }
    }

    private void Letras(float x0, float y0, float celda, float hueco, float tiempo)
    {
        for (int i = 0; i < CodigoSala.Alfabeto.Length; i++)
        {
            int fila = i / Columnas;
            int col = i % Columnas;
            var caja = new Rectangle(x0 + col * (celda + hueco), y0 + fila * (celda + hueco), celda, celda);

            bool encima = Raylib.CheckCollisionPointRec(Ui.Mouse, caja);
            bool foco = _fila == fila && _columna == col;

            if (encima && Raylib.IsMouseButtonPressed(MouseButton.Left) && _codigo.Length < CodigoSala.Largo)
            {
                _codigo += CodigoSala.Alfabeto[i];
                // Mouse entry jumps to ENTRAR on completion too, the same as the gamepad path in
                // Navegar.
                if (_codigo.Length == CodigoSala.Largo) { _fila = FilasLetras; _columna = 1; }
            }

            Tecla(caja, CodigoSala.Alfabeto[i].ToString(), foco, encima, 26, tiempo);
        }
    }

    private void Acciones(float x0, float y, float ancho, bool completo, Juego juego, float tiempo)
    {
        // Two equal halves with a 12 px gap between them, spanning the full keyboard width.
        float mitad = (ancho - 12f) / 2f;
        var borrar = new Rectangle(x0, y, mitad, 52);
        var entrar = new Rectangle(x0 + mitad + 12f, y, mitad, 52);

        bool encimaBorrar = Raylib.CheckCollisionPointRec(Ui.Mouse, borrar);
        bool encimaEntrar = Raylib.CheckCollisionPointRec(Ui.Mouse, entrar);

        if (encimaBorrar && Raylib.IsMouseButtonPressed(MouseButton.Left) && _codigo.Length > 0)
            _codigo = _codigo[..^1];

        Tecla(borrar, "BORRAR", _fila == FilasLetras && _columna == 0, encimaBorrar, 20, tiempo);

        if (completo)
        {
            Tecla(entrar, Idioma.Entrar, _fila == FilasLetras && _columna == 1, encimaEntrar, 20, tiempo, Paleta.Acento);
            if (encimaEntrar && Raylib.IsMouseButtonPressed(MouseButton.Left) && CartelDemo.Deja())
                juego.Unirse(_codigo);
        }
        else
        {
            // Apagado pero visible: el jugador tiene que ver QUÉ falta, no encontrarse con un botón muerto.
            Raylib.DrawRectangleLinesEx(entrar, 2f, Paleta.ConAlfa(Paleta.TextoTenue, 0.25f));
            int anchoEntrar = Texto.Medir(Idioma.Entrar, 20);
            Texto.Dibujar(Idioma.Entrar, (int)(entrar.X + entrar.Width / 2f - anchoEntrar / 2f), (int)entrar.Y + 16,
                20, Paleta.ConAlfa(Paleta.TextoTenue, 0.35f));
        }
    }

    /// <summary>
    /// Una tecla del teclado en pantalla. Se resalta con el cursor o con el mouse encima, y la que tiene el
    /// cursor del mando lleva además un recuadro blanco que late.
    /// </summary>
    private static void Tecla(Rectangle caja, string texto, bool bajoCursor, bool encima, int tamano,
        float tiempo, Color? tinta = null)
    {
        bool activa = bajoCursor || encima;
        Raylib.DrawRectangleRec(caja, activa ? Paleta.ConAlfa(Paleta.Acento, 0.16f) : Paleta.ConAlfa(Color.White, 0.05f));
        Raylib.DrawRectangleLinesEx(caja, activa ? 2f : 1f, activa ? Paleta.Acento : Paleta.ConAlfa(Paleta.TextoTenue, 0.35f));

        int ancho = Texto.Medir(texto, tamano);
        Texto.Dibujar(texto, (int)(caja.X + caja.Width / 2f - ancho / 2f), (int)(caja.Y + caja.Height / 2f - tamano / 2f),
            tamano, tinta ?? (activa ? Paleta.Texto : Paleta.TextoTenue));

        if (bajoCursor)
        {
            float pulso = 0.55f + 0.45f * MathF.Sin(tiempo * 7f);
            Raylib.DrawRectangleLinesEx(new Rectangle(caja.X - 3, caja.Y - 3, caja.Width + 6, caja.Height + 6), 2f,
                Paleta.ConAlfa(Color.White, pulso));
        }
    }
}
