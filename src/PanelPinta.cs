using System.Numerics;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Stab;

// El panel de pinta del menú: pestañas de color, cuchillo y sombrero, y debajo una página de
// celdas del apartado abierto.
public sealed class PanelPinta
{
    private int _apartado;
    private int _indice;
    private int _pagina;
    private const int PorFila = 6;
    // Páginas de tres filas de seis celdas.
    private const int FilasPorPagina = 3;
    private const int PorPagina = PorFila * FilasPorPagina;
    // Como mínimo dos páginas aunque cupiera todo en una.
    private const int PaginasMinimas = 2;
    // Dos flechas a los lados de cada página para pasarla con el ratón.
    private const float AltoPestana = 30f;
    private const float AltoPaginas = 34f; // flechas + puntos de la página
    private const float Hueco = 6f;
    // La celda se mete dentro del sitio que hay, sin pasar de este lado.
    public float LadoMaximo { get; set; } = 52f;
    private const float AnchoTecla = 30f; // el cuadro Q / E (LB / RB) a cada lado de las pestañas
    private const float AnchoFlecha = 22f; // la franja de página, en cada lado
    // Los tres apartados. El orden es el de arriba.
    private readonly record struct Grupo(string Etiqueta, Tipo Tipo, int Cantidad);
    // Se pone al confirmar con el mando en este fotograma.
    public bool TomoConfirmar { get; private set; }
    private bool _enPestanas = true;
    /// <summary>
    /// The double modulo keeps the result in range for a negative step: from 0 with step −1 and 3
    /// groups, ((−1 % 3) + 3) % 3 = 2.
    /// </summary>
    public void CambiarApartado(int paso) { _apartado = ((_apartado + paso) % Armar().Count + Armar().Count) % Armar().Count; _recolocar = true; }
    // Al volver a abrir el panel el cursor se coloca en la pestaña y en lo que ya llevas.
    private bool _recolocar = true;
    public void Reiniciar() { _apartado = 0; _indice = _pagina = 0; _enPestanas = true; _recolocar = true; }
    public void IrAlApartado(int i) { _apartado = Math.Clamp(i, 0, Armar().Count - 1); _recolocar = true; }
    // Navegación y pintado del panel. Devuelve −2 si se pidió salir con VOLVER desde el primer
    // apartado, 3 si se confirmó en el último y 0 si no.
    public int Correr(Rectangle caja, ref int color, ref int skin, ref int sombrero, Navegador? nav,
        bool activo, bool conMouse, float tiempo, bool envolver = true, bool conTeclado = false)
    {
        TomoConfirmar = false;
        int r = 0;
        var grupos = Armar();
        _apartado = Math.Clamp(_apartado, 0, grupos.Count - 1);
        // The reset waits until here because Elegido needs the current colour, knife and hat,
        // which only arrive through Correr's parameters.
        if (_recolocar)
        {
            _enPestanas = true;
            _indice = Elegido(grupos[_apartado].Tipo, color, skin, sombrero);
            _pagina = _indice / PorPagina;
            _recolocar = false;
        }
        // Lo elegido se ajusta a lo que la cerradura deja llevar.
        Cerradura.Ajustar(ref skin, ref sombrero);
        // The cursor may only rest on unlocked items; locked ones after Libres are drawn but never
        // reachable by the cursor.
        _indice = Math.Clamp(_indice, 0, Libres(grupos[_apartado]) - 1);

        if (activo && nav != null) r = Navegar(nav, grupos, ref color, ref skin, ref sombrero, envolver);

        float lado = LadoCelda(caja);
        // Dos cuadros a los lados de las pestañas con la tecla que cambia de apartado.
        Tecla(new Rectangle(caja.X, caja.Y, AnchoTecla, AltoPestana), conTeclado ? "Q" : "LB");
        Tecla(new Rectangle(caja.X + caja.Width - AnchoTecla, caja.Y, AnchoTecla, AltoPestana),
            conTeclado ? "E" : "RB");
        float px = caja.X + AnchoTecla + Hueco;
        // Las pestañas se estrechan para caber entre los dos cuadros de tecla.
        float anchoPestana = (caja.Width - AnchoTecla * 2 - Hueco * 2 - (grupos.Count - 1) * Hueco)
            / grupos.Count;
        for (int i = 0; i < grupos.Count; i++)
        {
            Rectangle pest = new(px + i * (anchoPestana + Hueco), caja.Y, anchoPestana, AltoPestana);
            bool encima = conMouse && activo && CheckCollisionPointRec(Ui.Mouse, pest);
            if (encima && IsMouseButtonPressed(MouseButton.Left))
            {
                _apartado = i;
                _enPestanas = true;
                _indice = Elegido(grupos[i].Tipo, color, skin, sombrero);
            }
            // Each tab and cell gets an id that mixes this panel's hash with a per-item number, so
            // hover sounds and grow animations of different items do not share state.
            long idPest = (long)GetHashCode() << 16 ^ (uint)(9000 + i);
            Ui.SonarHover(idPest, encima);
            Rectangle pestCrec = Ui.Crecer(idPest, pest, encima, 1.06f);
            Pestana(pestCrec, grupos[i].Etiqueta, i == _apartado,
                activo && _enPestanas && i == _apartado, encima, tiempo);
        }
        var grupo = grupos[_apartado];
        // Bajo las pestañas empieza la página.
        int paginas = Paginas(grupo);
        int libres = Libres(grupo);
        // Los que el jugador aún no ha ganado cuentan en la página, con candado.
        _pagina = Math.Clamp(_pagina, 0, paginas - 1);
        int abierta = _pagina;
        float y = caja.Y + AltoPestana + 12;
        float x0 = caja.X + AnchoFlecha + 6;
        float alto = FilasPorPagina * (lado + Hueco) - Hueco;
        // Los gatillos del mando (LT/RT) pasan de página.
        if (activo && nav != null && paginas > 1)
        {
            int dg = Gatillos();
            if (dg != 0)
            {
                // The triggers change only the page shown; the cursor stays on its current item.
                _pagina = abierta = Math.Clamp(abierta + dg, 0, paginas - 1);
                Sonidos.Reproducir("mover");
            }
        }
        // Flechas may move the page again by mouse and returns the page to draw with.
        abierta = Flechas(caja, y, alto, paginas, abierta, conMouse && activo);

        for (int i = 0; i < PorPagina; i++)
        {
            int indice = abierta * PorPagina + i;
            Rectangle r2 = new(x0 + (i % PorFila) * (lado + Hueco), y + (i / PorFila) * (lado + Hueco), lado, lado);
            // Slots past the last item, such as on the forced second page, are drawn as empty
            // padlocks.
            if (indice >= grupo.Cantidad) { Candado(r2); continue; }
            bool trabado = indice >= libres;
            // A locked item never shows as selected, even if its index matches the current choice.
            bool elegido = !trabado && indice == Elegido(grupo.Tipo, color, skin, sombrero);
            bool bajoCursor = activo && !_enPestanas && !trabado && indice == _indice;
            bool encima = conMouse && activo && !trabado && CheckCollisionPointRec(Ui.Mouse, r2);
            if (encima && IsMouseButtonPressed(MouseButton.Left))
            {
                _enPestanas = false;
                _indice = indice;
                Aplicar(grupo.Tipo, indice, ref color, ref skin, ref sombrero);
                // El recuadro del cursor se enciende en el mismo fotograma del clic.
                elegido = bajoCursor = true;
            }
            // The id mixes in the tab (times 512), so the same index under two tabs gets two
            // separate animations while indices stay below 512.
            long idCel = (long)GetHashCode() << 16 ^ (uint)(_apartado * 512 + indice);
            Ui.SonarHover(idCel, encima);
            Rectangle cel = Ui.CrecerRebote(idCel, r2, encima | bajoCursor, 1.14f);
            // La sombra y el borde siguen la escala del rebote de la celda.
            float rebote = Math.Clamp((cel.Width / r2.Width - 1f) / 0.14f, 0f, 1.4f);
            if (rebote > 0.03f)
            {
                float u = Math.Min(1f, rebote);
                DrawRectangleRec(new Rectangle(cel.X + 3, cel.Y + 4, cel.Width, cel.Height),
                    Paleta.ConAlfa(Color.Black, 0.35f * u));
                DrawRectangleLinesEx(new Rectangle(cel.X - 2, cel.Y - 2, cel.Width + 4, cel.Height + 4),
                    1, Paleta.ConAlfa(Paleta.Acento, 0.4f * u));
            }
            Celda(cel, grupo.Tipo, indice, elegido, bajoCursor, encima, tiempo, trabado);
        }
        // El puntito de la página, bajo las filas, y un apunte de que la llave abre las celdas.
        float yPuntos = y + alto + 6;
        Puntitos(caja, yPuntos, paginas, abierta);
        if (!Cerradura.Abierta && libres < grupo.Cantidad)
            Ui.TextoEn("con la llave se abren todas", caja.X + caja.Width / 2, (int)(yPuntos + 18),
                12, Paleta.ConAlfa(Paleta.Acento, 0.75f));
        return r;
    }

    // Con mando: los hombros cambian de apartado, las direcciones mueven el cursor por las
    // celdas, confirmar pasa al siguiente apartado y volver al anterior.
    private int Navegar(Navegador nav, List<Grupo> grupos, ref int color, ref int skin,
        ref int sombrero, bool envolver)
    {
        // A shoulder press only switches tabs this frame; directions, back and confirm are read on
        // the next frame.
        int h = nav.Hombros();
        if (h != 0)
        {
            _apartado = (_apartado + h + grupos.Count) % grupos.Count;
            _indice = Elegido(grupos[_apartado].Tipo, color, skin, sombrero);
            _pagina = _indice / PorPagina;
            return 0;
        }
        int v = nav.Vertical(), d = nav.Horizontal();

        // Any gamepad input moves focus off the tabs and onto the cells.
        _enPestanas = false;
        if (nav.Volver())
        {
            if (_apartado > 0)
            {
                _apartado--;
                _indice = Elegido(grupos[_apartado].Tipo, color, skin, sombrero);
                _pagina = _indice / PorPagina;
                Sonidos.Reproducir("mover");
                return 0;
            }
            return -2; // solo se sale desde el primer apartado
        }
        Grupo grupo = grupos[_apartado];
        int n = Libres(grupo);
        int prev = _indice;
        if (nav.Confirmar())
        {
            TomoConfirmar = true;
            Sonidos.Reproducir("elegir");
            if (_apartado < grupos.Count - 1)
            {
                _apartado++;
                _indice = Elegido(grupos[_apartado].Tipo, color, skin, sombrero);
                _pagina = _indice / PorPagina;
                return 0;
            }
            return 3; // último apartado
        }
        // Left and right wrap around the free items: with n = 5, right from index 4 goes to 0.
        if (d != 0) _indice = (_indice + d + n) % n;
        // Up and down move a row of six and stop at the ends instead of wrapping.
        if (v != 0) _indice = Math.Clamp(_indice + v * PorFila, 0, n - 1);
        // A move applies the item straight away, so the preview follows the cursor without a
        // confirm.
        if (_indice != prev)
        {
            _pagina = _indice / PorPagina;
            Aplicar(grupo.Tipo, _indice, ref color, ref skin, ref sombrero);
        }
        return 0;
    }

    // Lo que el jugador tiene disponible: el cuchillo y el sombrero según la cerradura; el
    // color, todos.
    private static int Libres(Grupo g) =>
        g.Tipo == Tipo.Cuchillo ? Cerradura.ArmasLibres(g.Cantidad) :
        g.Tipo == Tipo.Sombrero ? Cerradura.SombrerosLibres(g.Cantidad) :
        g.Cantidad;

    private static int Paginas(Grupo g) =>
        Math.Max(PaginasMinimas, (g.Cantidad + PorPagina - 1) / PorPagina);

    // Alto del panel: las pestañas, la página y el hueco de los puntitos.
    public float Alto(Rectangle caja) => AltoPestana + 12
        + FilasPorPagina * (LadoCelda(caja) + Hueco) + AltoPaginas;

    private float LadoCelda(Rectangle caja)
    {
        // Takes off the arrow strips on both sides, each with its 6 px margin, plus 30 px more,
        // before splitting the width among six cells.
        float ancho = caja.Width - 2 * (AnchoFlecha + 6) - 30;
        return MathF.Min(LadoMaximo, ancho / PorFila);
    }

    // Los apartados del panel, en el orden en que aparecen.
    private enum Tipo { Color, Cuchillo, Sombrero }
    private static List<Grupo> Armar() =>
    [
        new("COLOR", Tipo.Color, Paleta.Personajes.Length),
        new("CUCHILLO", Tipo.Cuchillo, Paleta.Cuchillos.Length),
        new("SOMBRERO", Tipo.Sombrero, Paleta.Sombreros.Length),
    ];

    private static int Elegido(Tipo tipo, int color, int skin, int sombrero) => tipo switch
    {
        Tipo.Color => color,
        Tipo.Cuchillo => skin,
        _ => sombrero,
    };

    private static void Aplicar(Tipo tipo, int indice, ref int color, ref int skin, ref int sombrero)
    {
        switch (tipo)
        {
            case Tipo.Color: color = indice; break;
            case Tipo.Cuchillo: skin = indice; break;
            default: sombrero = indice; break;
        }
    }

    // La pestaña abierta lleva una franja del color de acento y el texto destacado.
    private static void Pestana(Rectangle caja, string texto, bool abierta, bool bajoCursor,
        bool encima, float tiempo)
    {
        DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, abierta ? 0.1f : encima ? 0.07f : 0.03f));
        if (abierta)
            DrawRectangleRec(new Rectangle(caja.X, caja.Y + caja.Height - 3, caja.Width, 3), Paleta.Acento);
        // El texto se achica hasta caber en la pestaña.
        int tam = 15;
        while (tam > 9 && Texto.Medir(texto, tam) > caja.Width - 8) tam--;
        int w = Texto.Medir(texto, tam);
        Texto.Dibujar(texto, (int)(caja.X + caja.Width / 2 - w / 2f),
            (int)(caja.Y + caja.Height / 2 - tam / 2f), tam, abierta ? Paleta.Texto : Paleta.TextoTenue);
        if (!bajoCursor) return;
        float pulso = 0.55f + 0.45f * MathF.Sin(tiempo * 7f);
        DrawRectangleLinesEx(caja, 2f, Paleta.ConAlfa(Color.White, pulso));
    }

    // LT/RT de cualquier mando: hacia atrás y hacia delante. Cuenta como pulsado el botón o el
    // eje por encima de .35, y solo pasa página en el fotograma en que se pulsa.
    private bool _gatilloIzqAntes, _gatilloDerAntes;
    /// <summary>
    /// Edge detection: paso only changes on the frame a trigger goes from released to pressed, so
    /// holding it moves a single page.
    /// </summary>
    private int Gatillos()
    {
        if (Navegador.Silencio) return 0;
        bool i = false, d = false;
        // Any of the first four gamepads counts; pressing on any one of them is enough.
        for (int m = 0; m < 4; m++) if (IsGamepadAvailable(m))
        {
            if (IsGamepadButtonDown(m, GamepadButton.LeftTrigger2)
                || GetGamepadAxisMovement(m, GamepadAxis.LeftTrigger) > .35f) i = true;
            if (IsGamepadButtonDown(m, GamepadButton.RightTrigger2)
                || GetGamepadAxisMovement(m, GamepadAxis.RightTrigger) > .35f) d = true;
        }
        int paso = 0;
        if (i && !_gatilloIzqAntes) paso--;
        if (d && !_gatilloDerAntes) paso++;
        _gatilloIzqAntes = i;
        _gatilloDerAntes = d;
        return paso;
    }

    // Un cuadradito con la tecla que cambia de apartado.
    private static void Tecla(Rectangle caja, string texto)
    {
        Color borde = Paleta.ConAlfa(Paleta.TextoTenue, 0.45f);
        DrawRectangleRounded(caja, .28f, 6, Paleta.ConAlfa(Color.White, 0.05f));
        DrawRectangleRoundedLinesEx(caja, .28f, 6, 1.5f, borde);
        int tam = 13;
        int w = Texto.Medir(texto, tam);
        Texto.Dibujar(texto, (int)(caja.X + caja.Width / 2 - w / 2f),
            (int)(caja.Y + caja.Height / 2 - 7), tam, Paleta.TextoTenue);
    }

    // Las dos flechas de página: la izquierda retrocede, la derecha avanza.
    private int Flechas(Rectangle caja, float y0, float alto, int paginas, int pagina, bool conMouse)
    {
        if (paginas < 2) return pagina;
        for (int d = -1; d <= 1; d += 2)
        {
            Rectangle r = new(d < 0 ? caja.X : caja.X + caja.Width - AnchoFlecha, y0,
                AnchoFlecha, alto);
            bool libre = d < 0 ? pagina > 0 : pagina < paginas - 1;
            bool encima = conMouse && libre && CheckCollisionPointRec(Ui.Mouse, r);
            // Also writes _pagina so the page chosen with the mouse stays for the next frame.
            if (encima && IsMouseButtonPressed(MouseButton.Left)) _pagina = pagina += d;
            float brillo = libre ? (encima ? 1f : 0.65f) : 0.15f;
            Color col = encima ? Paleta.Acento : Paleta.ConAlfa(Paleta.TextoTenue, brillo);
            float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            // Sin ratón se muestra el atajo del gatillo en lugar de la flecha.
            if (!Ui.MandaElMouse)
            {
                if (libre)
                {
                    string etiqueta = d < 0 ? "LT" : "RT";
                    float ancho = Glifos.AnchoAtajo(etiqueta);
                    Glifos.Atajo(d < 0 ? r.X : r.X + r.Width - ancho, cy - 11, etiqueta, false);
                }
                continue;
            }
            // The id shifts the hash by 8 and adds 0 or 2, so the left and right arrows each keep
            // their own animation.
            Rectangle flechaCrec = Ui.Crecer(unchecked((long)GetHashCode() << 8 | (uint)(d + 1)),
                new Rectangle(cx - 10, cy - 14, 20, 28), encima, 1.06f);
            float k = flechaCrec.Width / 20;
            float anchoF = 10 * k, altoF = 14 * k;
            if (d < 0)
                DrawTriangle(new Vector2(cx - anchoF, cy), new Vector2(cx + anchoF, cy + altoF),
                    new Vector2(cx + anchoF, cy - altoF), col);
            else
                DrawTriangle(new Vector2(cx + anchoF, cy), new Vector2(cx - anchoF, cy - altoF),
                    new Vector2(cx - anchoF, cy + altoF), col);
        }
        return pagina;
    }

    // El puntito de cada página: relleno en la página abierta, hueco en las demás.
    private static void Puntitos(Rectangle caja, float y, int paginas, int abierta)
    {
        if (paginas < 2) return;
        float separacion = 14;
        // Centres the row: with 3 pages and 14 apart, the first dot sits 14 left of centre.
        float x0 = caja.X + caja.Width / 2 - (paginas - 1) * separacion / 2;
        for (int i = 0; i < paginas; i++)
        {
            Vector2 p = new(x0 + i * separacion, y + 8);
            if (i == abierta) DrawCircleV(p, 4, Paleta.Acento);
            else DrawCircleLinesV(p, 4, Paleta.ConAlfa(Paleta.TextoTenue, 0.6f));
        }
    }

    // El candado pequeño encima de una celda que todavía no es del jugador.
    private static void Candadito(Rectangle caja)
    {
        Color c = Paleta.ConAlfa(Paleta.Acento, 0.75f);
        float ancho = caja.Width * 0.62f;
        Vector2 centro = new(caja.X + caja.Width * 0.5f, caja.Y + caja.Height * 0.5f);
        DrawRing(centro - new Vector2(0, ancho * 0.06f),
            ancho * 0.11f, ancho * 0.18f, 180, 360, 12, c);
        DrawRectangleRec(new Rectangle(centro.X - ancho * 0.21f, centro.Y - ancho * 0.06f,
            ancho * 0.42f, ancho * 0.28f), c);
    }

    // Un hueco de la página sin objeto detrás: fondo apagado y un candado gris.
    private static void Candado(Rectangle caja)
    {
        DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, 0.02f));
        DrawRectangleLinesEx(caja, 1f, Paleta.ConAlfa(Paleta.TextoTenue, 0.18f));
        Color c = Paleta.ConAlfa(Paleta.TextoTenue, 0.4f);
        float ancho = caja.Width;
        Vector2 centro = new(caja.X + ancho * 0.5f, caja.Y + ancho * 0.5f);
        DrawRing(centro - new Vector2(0, ancho * 0.06f),
            ancho * 0.11f, ancho * 0.18f, 180, 360, 12, c);
        DrawRectangleRec(new Rectangle(centro.X - ancho * 0.21f, centro.Y - ancho * 0.06f,
            ancho * 0.42f, ancho * 0.28f), c);
    }

    // Una celda: el color, el cuchillo o el sombrero en miniatura ("-" para ninguno), y encima
    // el candado si el jugador todavía no lo ha ganado.
    private static void Celda(Rectangle caja, Tipo tipo, int indice, bool elegido,
        bool bajoCursor, bool encima, float tiempo, bool trabado = false)
    {
        DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, encima ? 0.15f : 0.05f));
        switch (tipo)
        {
            case Tipo.Color:
                Rectangle relleno = new(caja.X + 4, caja.Y + 4, caja.Width - 8, caja.Height - 8);
                DrawRectangleRec(relleno, Paleta.Personaje(indice).Tono);
                break;
            case Tipo.Cuchillo:
                IconoCuchillo(caja, Paleta.Cuchillo(indice));
                break;
            default:
            {
                if (Paleta.SombreroDe(indice).Forma == "ninguno")
                {
                    int ancho = Texto.Medir("-", 20);
                    Texto.Dibujar("-", (int)(caja.X + caja.Width / 2 - ancho / 2f),
                        (int)(caja.Y + caja.Height / 2 - 12), 20, Paleta.TextoTenue);
                }
                else
                    Pinceles.Sombrero(indice,
                        new Vector2(caja.X + caja.Width / 2, caja.Y + caja.Height * 0.7f),
                        caja.Width * 0.62f, caja.Width * 0.82f, 1f, 1f);
                break;
            }
        }
        if (trabado)
        {
            DrawRectangleRec(caja, Paleta.ConAlfa(Paleta.Fondo, 0.72f));
            Candadito(caja);
        }
        if (elegido) DrawRectangleLinesEx(caja, 3, Paleta.Acento);
        else DrawRectangleLinesEx(caja, 1, Paleta.ConAlfa(Paleta.TextoTenue, trabado ? 0.2f : 0.35f));
        if (!bajoCursor) return;
        float pulso = 0.55f + 0.45f * MathF.Sin(tiempo * 7f);
        DrawRectangleLinesEx(new Rectangle(caja.X - 3, caja.Y - 3, caja.Width + 6, caja.Height + 6),
            2, Paleta.ConAlfa(Color.White, pulso));
    }

    // El cuchillo encuadrado en la celda, en diagonal con la punta hacia arriba a la derecha.
    public static void IconoCuchillo(Rectangle caja, SkinCuchillo skin)
    {
        float largo = Pinceles.LargoDe(skin);
        // The scale makes the knife's full length 1.12 times the cell width, so that at 45 degrees
        // it fits inside the cell.
        float escala = caja.Width * 1.12f / largo;
        float ang = -(MathF.PI / 4);
        Vector2 dir = Angulos.ADireccion(ang);
        // Se desplaza según el agarre para que el cuchillo entero quede centrado en la celda.
        Vector2 centro = new Vector2(caja.X + caja.Width / 2, caja.Y + caja.Height / 2)
            - dir * (0.5f - skin.Agarre) * largo * escala;
        Pinceles.Cuchillo(centro, ang, skin, false, escala);
    }
}
