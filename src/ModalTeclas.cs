using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Raylib_cs;

namespace Stab;

/// <summary>
/// CUADRO DE CONTROLES: dos pestañas, TECLADO Y MOUSE y MANDO, con una casilla
/// PRINCIPAL y otra ALTERNATIVA por accion.
///
/// ESCUCHA: <c>_escucha</c> guarda la accion que esta esperando una tecla o un boton.
/// La tecla ESC de DENTRO del cuadro CANCELA esa escucha.
///
/// UN SOLO CLIC: la casilla que se manda a escuchar salta un cuadro, asi que el
/// mismo clic no se toma como la tecla escuchada.
/// </summary>
public static class ModalTeclas
{
    public static bool Activo { get; private set; }
    /// <summary>
    /// -1 means no slot is listening; otherwise it holds the action's index as an int.
    /// </summary>
    private static int _escucha = -1;
    private static int _pestana;
    private static bool _escuchaAlterna;
    /// <summary>
    /// This is set by the same click that starts listening, so Escuchar ignores that frame instead
    /// of taking the click as the new key.
    /// </summary>
    private static bool _saltarCuadro;
    /// <summary>
    /// These remember the previous frame's trigger state so that a held trigger gives one pulse,
    /// not one per frame.
    /// </summary>
    private static bool _gatilloLTAntes, _gatilloRTAntes;

    public static void Abrir(int pestana = -1)
    {
        Activo = true;
        _escucha = -1;
        // This clears a close left unread from before, so Cerro does not report an old closing
        // after a reopen.
        _cerro = false;

        // SIN PESTAÑA PEDIDA se abre la del dispositivo que se esta usando.
        _pestana = pestana >= 0 ? pestana : (int)Dispositivos.Tipo() != 0 ? 1 : 0;
    }

    /// <summary>
    /// ¿SE ACABA DE CERRAR EL MODAL? Devuelve true una sola vez tras cada cierre.
    /// </summary>
    public static bool Cerro()
    {
        // Reading the flag clears it, so each close is reported once.
        bool c = _cerro;
        _cerro = false;
        return c;
    }

    private static bool _cerro;

    private static void Cerrar()
    {
        Activo = false;
        _escucha = -1;
        _cerro = true;
        Sonidos.Reproducir("elegir");
    }

    public static void Dibujar(float dt)
    {
        if (!Activo)
            return;

        var tipo = Dispositivos.Tipo();
        // EL MANDO QUE SE LEE ES EL PRIMERO CONECTADO.
        int pad = Dispositivos.Controles().Count > 0 ? Dispositivos.Controles()[0] : 0;
        // LOS GATILLOS SON EJES: aqui se convierten en pulsos.
        bool flancoLT = Gatillo(pad, GamepadAxis.LeftTrigger, ref _gatilloLTAntes);
        bool flancoRT = Gatillo(pad, GamepadAxis.RightTrigger, ref _gatilloRTAntes);
        Raylib.DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.82f));

        // EL MANDO PIDE UN CUADRO MAS ALTO porque ademas de las casillas va su dibujo.
        float panelAncho = Math.Min(800, Ui.Ancho - 40);
        // The panel is 500 px tall for keyboard and 570 px for the gamepad, limited to the screen
        // height minus 40.
        float panelAlto = Math.Min(_pestana == 0 ? 500 : 570, Ui.Alto - 40);
        var panel = new Rectangle(Ui.Ancho / 2f - panelAncho / 2, Ui.Alto / 2f - panelAlto / 2,
            panelAncho, panelAlto);
        Raylib.DrawRectangleRec(panel, Paleta.ConAlfa(Color.Black, 0.9f));
        Raylib.DrawRectangleLinesEx(panel, 2f, Paleta.Acento);
        float cx = panel.X + panel.Width / 2;

        Ui.TextoEn("CONTROLES", cx, (int)panel.Y + 18, 26, Paleta.Acento);
        Pestanas(panel, cx, tipo);

        // Rows start 124 px down, which leaves room for the title, the tabs and the column labels
        // 22 px above.
        float y = panel.Y + 124;
        if (_pestana == 0)
            Teclado(panel, y);
        else
            y = Mando(panel, y, tipo, pad);

        Pie(panel, cx);
        // This records whether a slot was listening before Escuchar, to detect a listen that ends
        // in this frame.
        bool escuchaba = _escucha >= 0;
        Escuchar(tipo, pad, flancoLT, flancoRT);

        // ESC O VOLVER CIERRAN el cuadro, salvo en el cuadro en que acaba una escucha.
        if (_escucha < 0 && !escuchaba)
        {
            if (Raylib.IsKeyPressed(KeyboardKey.Escape) || Dispositivos.PidenVolver())
                Cerrar();
        }
    }

    // ---- DOS PESTAÑAS, TECLADO Y MANDO ----
    static void Pestanas(Rectangle panel, float cx, Dispositivos.TipoControl tipo)
    {
        // EL TITULO DE LA SEGUNDA PESTANA NOMBRA A SU MANDO.
        string[] nombres = { "TECLADO Y MOUSE",
            tipo == Dispositivos.TipoControl.PlayStation ? "MANDO PLAYSTATION" : "MANDO XBOX" };

        for (int i = 0; i < 2; i++)
        {
            var caja = new Rectangle(cx - 250 + i * 254, panel.Y + 54, 246, 34);
            bool elegida = _pestana == i;
            bool sobre = Raylib.CheckCollisionPointRec(Ui.Mouse, caja);
            Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Paleta.Acento, elegida ? 0.16f : sobre ? 0.08f : 0.03f));
            Raylib.DrawRectangleLinesEx(caja, elegida ? 2f : 1f, elegida ? Paleta.Acento : Paleta.Pared);
            int anchoTexto = Texto.Medir(nombres[i], 15);
            Texto.Dibujar(nombres[i], (int)(caja.X + caja.Width / 2 - anchoTexto / 2f), (int)caja.Y + 10,
                15, elegida ? Paleta.Acento : Paleta.TextoTenue);
            // Tabs cannot be switched while listening, because the listening index is only valid
            // for its own tab's list.
            if (_escucha < 0 && sobre && Raylib.IsMouseButtonPressed(MouseButton.Left) && !elegida)
            {
                _pestana = i;
                Sonidos.Reproducir("elegir");
            }
        }
    }

    // ---- TECLADO ----
    static void Teclado(Rectangle panel, float y)
    {
        Etiquetas(panel, y - 22);
        foreach (Accion accion in Atajos.Todas)
        {
            Fila(panel, y, Atajos.Nombre(accion),
                Atajos.NombreTecla(Atajos.Tecla[(int)accion]),
                Atajos.NombreTecla(Atajos.TeclaAlt[(int)accion]), accion);
            // Each row is 42 px: a 32 px slot plus a 10 px gap.
            y += 42;
        }
    }

    static void Etiquetas(Rectangle panel, float y)
    {
        // The column labels line up with the slot positions: 326 px and 176 px from the right
        // edge, shifted 4 px inward.
        Texto.Dibujar("PRINCIPAL", (int)(panel.X + panel.Width - 322), (int)y, 12, Paleta.TextoTenue);
        Texto.Dibujar("ALTERNATIVA", (int)(panel.X + panel.Width - 172), (int)y, 12, Paleta.TextoTenue);
    }

    static void Fila(Rectangle panel, float y, string nombre, string principal, string alterna, Accion accion)
    {
        Texto.Dibujar(nombre, (int)panel.X + 26, (int)y + 9, 16, Paleta.Texto);
        Casilla(new Rectangle(panel.X + panel.Width - 326, y, 140, 32), principal, accion, false);
        Casilla(new Rectangle(panel.X + panel.Width - 176, y, 140, 32), alterna, accion, true);
    }

    /// <summary>
    /// UNA CASILLA DE ASIGNACION: muestra la tecla o boton y, al clicarla, se queda
    /// escuchando (parpadea) hasta recibir uno nuevo.
    /// </summary>
    static void Casilla(Rectangle caja, string texto, Accion accion, bool alterna)
    {
        bool escuchando = _escucha == (int)accion && _escuchaAlterna == alterna;
        bool sobre = Raylib.CheckCollisionPointRec(Ui.Mouse, caja);
        // This pulse swings between 0 and 1 about once per second, and drives the blinking border
        // of a listening slot.
        float pulso = 0.5f + 0.5f * MathF.Sin((float)Raylib.GetTime() * 7f);
        Color borde = escuchando ? Paleta.ConAlfa(Paleta.Acento, 0.4f + 0.6f * pulso)
                    : sobre ? Paleta.Acento : Paleta.Pared;
        Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, escuchando ? 0.1f : sobre ? 0.06f : 0.02f));
        Raylib.DrawRectangleLinesEx(caja, escuchando || sobre ? 2f : 1f, borde);
        string mostrado = escuchando ? "APRETA UNA..." : texto;
        // Labels longer than 9 characters, and the listening prompt, use 13 px text so they fit
        // the 140 px slot.
        int tam = escuchando || mostrado.Length > 9 ? 13 : 16;
        int ancho = Texto.Medir(mostrado, tam);
        Texto.Dibujar(mostrado, (int)(caja.X + caja.Width / 2 - ancho / 2f), (int)(caja.Y + caja.Height / 2) - tam / 2, tam,
            escuchando ? Paleta.Acento : texto == "-" ? Paleta.TextoTenue : Paleta.Texto);
        // Only one slot can listen at a time; clicks on other slots are ignored until it ends.
        if (_escucha < 0 && sobre && Raylib.IsMouseButtonPressed(MouseButton.Left))
        {
            _escucha = (int)accion;
            _escuchaAlterna = alterna;
            _saltarCuadro = true;
            Sonidos.Reproducir("elegir");
        }
    }

    // ---- MANDO ----
    static float Mando(Rectangle panel, float y, Dispositivos.TipoControl tipo, int pad)
    {
        // SIN MANDO se avisa, pero se puede dejar configurado igual.
        if (Dispositivos.Controles().Count == 0)
            Ui.TextoEn("No veo ningun mando conectado. Igual puedes dejarlo configurado.",
                panel.X + panel.Width / 2f, (int)y, 15, Paleta.Peligro);

        DibujarMando(new Vector2(panel.X + panel.Width / 2f, y + 108), 1.25f, tipo, pad);
        // This leaves 244 px for the drawn gamepad: its centre is 108 px down, plus the labels
        // below.
        y += 244;
        Etiquetas(panel, y - 22);
        foreach (Accion accion in Atajos.DelMando)
        {
            Texto.Dibujar(Atajos.Nombre(accion), (int)panel.X + 26, (int)y + 9, 16, Paleta.Texto);
            CasillaPad(new Rectangle(panel.X + panel.Width - 326, y, 140, 32),
                Atajos.NombrePad(Atajos.Pad[(int)accion], tipo), accion, false);
            CasillaPad(new Rectangle(panel.X + panel.Width - 176, y, 140, 32),
                Atajos.NombrePad(Atajos.PadAlt[(int)accion], tipo), accion, true);
            y += 42;
        }
        return y;
    }

    static void CasillaPad(Rectangle caja, string texto, Accion accion, bool alterna)
    {
        // This shares the drawing and the click-to-listen logic with the keyboard slots; Escuchar
        // then reads a gamepad button because the gamepad tab is active.
        Casilla(caja, texto, accion, alterna);
    }

    /// <summary>
    /// DIBUJO DE UN MANDO GENERICO: la misma silueta para todos y el nombre que le
    /// cuadra a cada boton segun el tipo de mando. Los botones usados van resaltados
    /// y los que se estan pulsando se iluminan.
    /// </summary>
    static void DibujarMando(Vector2 c, float s, Dispositivos.TipoControl tipo, int pad)
    {
        var chapa = Paleta.ConAlfa(Color.White, 0.09f);
        var linea = Paleta.Pared;

        // LAS DOS EMPUÑADURAS.
        Raylib_cs.Raylib.DrawCircleV(c + new Vector2(-92f, 36) * s, 30 * s, chapa);
        Raylib_cs.Raylib.DrawCircleV(c + new Vector2(92f, 36) * s, 30 * s, chapa);
        // GATILLOS Y BOTONES SUPERIORES, con su nombre encima.
        foreach (var (boton, bx, by, bw) in new[] {
            (BotonPad.LT, -72f, -62f, 40f), (BotonPad.RT, 72f, -62f, 40f),
            (BotonPad.LB, -72f, -46f, 46f), (BotonPad.RB, 72f, -46f, 46f) })
        {
            // The bars are centred on bx and are 12 px tall around by. These offsets match the
            // ones PuntoDe uses for the same buttons.
            var r = new Raylib_cs.Rectangle(c.X + (bx - bw / 2) * s, c.Y + (by - 6) * s, bw * s, 12 * s);
            Raylib_cs.Raylib.DrawRectangleRounded(r, 0.7f, 8, ColorDe(boton, chapa));
            Raylib_cs.Raylib.DrawRectangleRoundedLinesEx(r, 0.7f, 8, 1.5f, BordeDe(boton, linea));
            string etiqueta = Atajos.NombrePad(boton, tipo);
            int anchoEtiqueta = Texto.Medir(etiqueta, 11);
            Texto.Dibujar(etiqueta, (int)(r.X + r.Width / 2 - anchoEtiqueta / 2f), (int)(r.Y + r.Height / 2) - 5, 11,
                    Que(boton) is null ? Paleta.TextoTenue : Color.Black);
        }

        // CUERPO.
        var cuerpo = new Rectangle(c.X - 115 * s, c.Y - 38 * s, 230 * s, 76 * s);
        Raylib_cs.Raylib.DrawRectangleRounded(cuerpo, 0.5f, 12, chapa);
        Raylib_cs.Raylib.DrawRectangleRoundedLinesEx(cuerpo, 0.5f, 12, 2f, linea);

        // CRUCETA.
        var cruceta = c + new Vector2(-24f, 22) * s;
        Raylib_cs.Raylib.DrawRectangleRec(new Rectangle(cruceta.X - 15 * s, cruceta.Y - 5 * s, 30 * s, 10 * s), chapa);
        Raylib_cs.Raylib.DrawRectangleRec(new Rectangle(cruceta.X - 5 * s, cruceta.Y - 15 * s, 10 * s, 30 * s), chapa);

        // SELECT y START a izquierda y derecha del centro.
        foreach (var (boton, dx) in new[] { (BotonPad.Select, -14f), (BotonPad.Start, 14f) })
        {
            var p = c + new Vector2(dx, -24) * s;
            Raylib_cs.Raylib.DrawCircleV(p, 5 * s, ColorDe(boton, chapa));
            Raylib_cs.Raylib.DrawCircleLinesV(p, 5 * s, BordeDe(boton, linea));
        }

        // ---- LOS DOS STICKS ----
        Stick(BotonPad.L3, PuntoDe(BotonPad.L3, c, s), s, chapa, linea, tipo);
        Stick(BotonPad.R3, PuntoDe(BotonPad.R3, c, s), s, chapa, linea, tipo);

        // ---- BOTONES DE ACCION a la derecha, en su cruz ----
        foreach (BotonPad boton in new[] { BotonPad.Y, BotonPad.X, BotonPad.B, BotonPad.A })
        {
            Vector2 p = PuntoDe(boton, c, s);
            Raylib_cs.Raylib.DrawCircleV(p, 9 * s, ColorDe(boton, chapa));
            Raylib_cs.Raylib.DrawCircleLinesV(p, 9 * s, BordeDe(boton, linea));
            string etiqueta = Atajos.NombrePad(boton, tipo);
            int ancho = Texto.Medir(etiqueta, 12);
            Texto.Dibujar(etiqueta, (int)(p.X - ancho / 2f), (int)p.Y - 6, 12,
                    Que(boton) is null ? Paleta.TextoTenue : Color.Black);
        }

        // LO QUE SE ESTA PULSANDO AHORA MISMO se ilumina.
        if (Dispositivos.Controles().Count > 0)
        {
            // Triggers, Select and Start are not lit here; triggers are axes, not buttons.
            foreach (BotonPad boton in new[] { BotonPad.A, BotonPad.B, BotonPad.X, BotonPad.Y,
                    BotonPad.LB, BotonPad.RB, BotonPad.L3, BotonPad.R3 })
            {
                if (Raylib_cs.Raylib.IsGamepadButtonDown(pad, Atajos.DeRaylib(boton)))
                    Raylib_cs.Raylib.DrawCircleV(PuntoDe(boton, c, s), 13 * s,
                        Paleta.ConAlfa(Color.White, 0.25f));
            }
        }

        Leyendas(c, s);
    }

    /// <summary>UN STICK: chapa clara y centro oscuro, con su nombre dentro si esta
    /// usado.</summary>
    static void Stick(BotonPad boton, Vector2 p, float s, Color chapa, Color linea, Dispositivos.TipoControl tipo)
    {
        Raylib_cs.Raylib.DrawCircleV(p, 17 * s, chapa);
        Raylib_cs.Raylib.DrawCircleV(p, 11 * s, ColorDe(boton, Paleta.ConAlfa(Color.Black, 0.55f)));
        Raylib_cs.Raylib.DrawCircleLinesV(p, 17 * s, BordeDe(boton, linea));
        // Unused sticks get no label, only the drawn circles.
        if (Que(boton) is null)
            return;
        string etiqueta = Atajos.NombrePad(boton, tipo);
        int ancho = Texto.Medir(etiqueta, 12);
        Texto.Dibujar(etiqueta, (int)(p.X - ancho / 2f), (int)p.Y - 6, 12, Color.Black);
    }

    /// <summary>Donde cae cada boton sobre este mando. Lo usa el dibujo del mando y
    /// sus leyendas.</summary>
    static Vector2 PuntoDe(BotonPad boton, Vector2 c, float s) => boton switch
    {
        BotonPad.Y => c + new Vector2(66f, -24) * s,
        BotonPad.X => c + new Vector2(50f, -8) * s,
        BotonPad.B => c + new Vector2(82f, -8) * s,
        BotonPad.A => c + new Vector2(66f, 8) * s,
        BotonPad.LB => c + new Vector2(-72f, -46) * s,
        BotonPad.RB => c + new Vector2(72f, -46) * s,
        BotonPad.LT => c + new Vector2(-72f, -62) * s,
        BotonPad.RT => c + new Vector2(72f, -62) * s,
        BotonPad.L3 => c + new Vector2(-66f, -8) * s,
        BotonPad.R3 => c + new Vector2(30f, 23) * s,
        BotonPad.Select => c + new Vector2(-14f, -24) * s,
        BotonPad.Start => c + new Vector2(14f, -24) * s,
        _ => c
    };

    /// <summary>
    /// Que accion tiene asignado este boton, mirando la asignacion principal y la
    /// alternativa.
    /// </summary>
    static Accion? Que(BotonPad boton)
    {
        // This returns the first action in DelMando order; if a button is bound to several
        // actions, only the first one counts.
        foreach (var accion in Atajos.DelMando)
            if (Atajos.Pad[(int)accion] == boton || Atajos.PadAlt[(int)accion] == boton)
                return accion;
        return null;
    }

    static Color ColorDe(BotonPad boton, Color apagado) => Que(boton) is not null ? Paleta.Acento : apagado;
    static Color BordeDe(BotonPad boton, Color apagado) => Que(boton) is not null ? Paleta.Acento : apagado;

    /// <summary>
    /// DE QUE SIRVE CADA BOTON PRINCIPAL DEL MANDO: una linea que sale del boton
    /// hacia afuera y la palabra enfrente.
    /// </summary>
    static void Leyendas(Vector2 c, float s)
    {
        foreach (var accion in Atajos.DelMando)
        {
            BotonPad boton = Atajos.Pad[(int)accion];
            // Only primary bindings get a legend; alternate bindings are only highlighted.
            if (boton == BotonPad.Ninguno)
                continue;
            Vector2 p = PuntoDe(boton, c, s);
            // The legend points outward on the button's side, ending 132 px (times the scale) from
            // the centre.
            bool derecha = p.X >= c.X;
            string que = accion switch
            {
                Accion.Lanzar => "LANZAR",
                Accion.Esquivar => "DASH",
                _ => "PARRY"
            };
            int anchoQue = Texto.Medir(que, 13);
            float xFinLinea = c.X + (derecha ? 132f : -132f) * s;
            float xTxt = derecha ? xFinLinea + 10 : xFinLinea - 10 - anchoQue;
            Raylib_cs.Raylib.DrawLineEx(p, new Vector2(xFinLinea, p.Y), 1.5f, Paleta.ConAlfa(Paleta.Acento, 0.45f));
            Texto.Dibujar(que, (int)xTxt, (int)p.Y - 6, 13, Paleta.Acento);
        }
    }

    static void Pie(Rectangle panel, float cx)
    {
        float yBoton = panel.Y + panel.Height - 46;
        var reset = new Rectangle(cx - 250, yBoton, 240, 34);
        var hecho = new Rectangle(cx + 10, yBoton, 240, 34);

        // The button is always drawn. Its click is only ignored while listening, so it does not
        // move or flicker.
        if (Boton(reset, "DEJAR COMO ESTABA") && _escucha < 0)
        {
            Atajos.DeFabrica();
            Sonidos.Reproducir("recoger");
        }
        if (Boton(hecho, Idioma.Terminado) && _escucha < 0)
            Cerrar();

        if (_escucha >= 0)
            Ui.TextoEn("Presiona la tecla o el boton que quieras usar.  ESC cancela.", cx, (int)yBoton - 24, 14, Paleta.Acento);
    }

    static bool Boton(Rectangle caja, string texto)
    {
        bool sobre = Raylib_cs.Raylib.CheckCollisionPointRec(Ui.Mouse, caja);
        Raylib_cs.Raylib.DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, sobre ? 0.07f : 0.02f));
        Raylib_cs.Raylib.DrawRectangleLinesEx(caja, sobre ? 2f : 1f, sobre ? Paleta.Acento : Paleta.Pared);
        int ancho = Texto.Medir(texto, 16);
        Texto.Dibujar(texto, (int)(caja.X + caja.Width / 2 - ancho / 2f), (int)(caja.Y + caja.Height / 2) - 8, 16,
            sobre ? Paleta.Acento : Paleta.Texto);
        return sobre && Raylib_cs.Raylib.IsMouseButtonPressed(MouseButton.Left);
    }

    /// <summary>
    /// RECOGE LA TECLA O EL BOTON para la casilla que esta escuchando: en la pestaña
    /// del teclado una tecla, en la del mando un boton (los gatillos llegan como
    /// pulsos de eje). ESC cancela.
    /// </summary>
    static void Escuchar(Dispositivos.TipoControl tipo, int pad, bool flancoLT, bool flancoRT)
    {
        if (_escucha < 0)
            return;

        // EL CLIC QUE ABRIO LA ESCUCHA NO VALE: se salta ese cuadro.
        if (_saltarCuadro)
        {
            _saltarCuadro = false;
            return;
        }

        var accion = (Accion)_escucha;
        if (_pestana == 0)
        {
            // 0 means no key yet, so listening continues. -1 cancels the listen without assigning
            // anything.
            int k = Atajos.EscucharTeclado();
            if (k == 0)
                return;
            if (k == -1)
            {
                _escucha = -1;
                return;
            }
            Atajos.Asignar(accion, _escuchaAlterna, k);
        }
        else
        {
            // On the gamepad tab, Escape is checked first, so the keyboard can still cancel there.
            if (Raylib_cs.Raylib.IsKeyPressed(KeyboardKey.Escape))
            {
                _escucha = -1;
                return;
            }
            var boton = Atajos.EscucharPad(pad, flancoLT, flancoRT);
            if (boton == BotonPad.Ninguno)
                return;
            Atajos.AsignarPad(accion, _escuchaAlterna, boton);
        }
        // The listen ends only after a key or button has been assigned.
        _escucha = -1;
        Sonidos.Reproducir("recoger");
    }
    /// <summary>Pulso NITIDO de un gatillo entre un cuadro y el siguiente (umbral
    /// 0.35).</summary>
    static bool Gatillo(int pad, GamepadAxis eje, ref bool antes)
    {
        // If the gamepad is missing, this counts as released, so reconnecting with the trigger
        // held gives a single pulse.
        bool ahora = Raylib_cs.Raylib.IsGamepadAvailable(pad) && Raylib_cs.Raylib.GetGamepadAxisMovement(pad, eje) > 0.35f;
        bool flanco = ahora && !antes;
        antes = ahora;
        return flanco;
    }
}
