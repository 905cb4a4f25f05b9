using System;
using System.Linq;
using System.Threading.Tasks;
using Raylib_cs;
using static Raylib_cs.Raylib;

namespace Stab;

public sealed partial class PantallaOnline
{
    void RefrescarTabla()
    {
        _tablaCacheReloj += GetFrameTime();

        // si cambia el modo o la solapa, la tabla vuelve a la primera pagina
        string baseClave = $"semana-{ModoDeTabla()}-{_tablaRanking == 1}";
        // A new mode or a new tab resets the page and the scroll before the key is built, so the
        // request for the new table never asks for a page that only made sense in the old one.
        if (baseClave != _tablaBase)
        {
            _tablaBase = baseClave;
            _paginaRanking = 0;
            _scrollRanking = 0;
        }
        string clave = $"{baseClave}-p{_paginaRanking}";

        // Only one request runs at a time. While it is in flight, every frame returns here, so a
        // new key waits until the pending request has finished.
        if (_tablaPidiendo) return;
        // The cache counts as fresh only if it has the same key, holds data and is less than 30
        // seconds old. After 30 seconds the same page is asked for again even if nothing changed.
        if (clave == _tablaCacheClave && _tablaCache != null && _tablaCacheReloj < 30f) return; // caducidad a los 30s

        _tablaPidiendo = true;
        // al repedir con una clave nueva se borra la tabla vieja
        if (clave != _tablaCacheClave) _tablaCache = null;
        // The mode and the tab are read into locals before the task starts. The background code
        // then works with the values of this frame even if the fields change meanwhile.
        int modo = ModoDeTabla();      // igual para las dos solapas
        bool deAmigos = _tablaRanking == 1;
        // el scroll pide de a lotes: una pagina son 100 filas
        int desde = _paginaRanking * 100;
        _ = Task.Run(async () =>
        {
            try
            {
                string csv = "";
                if (deAmigos)
                {
                    // la lista local no podria dar amigos de cuentas de mas alla de este PC:
                    // damos la nube para que vea a los amigos de verdad
                    var am = await AmigosRed.Lista();
                    // With no friends the list is empty and csv stays "", so the table is
                    // requested with no friend IDs.
                    csv = string.Join(",", am.Select(a => a.Id));
                }
                // A null answer becomes an empty table rather than null. Otherwise the cache test
                // above would see null and ask again on the next frame.
                _tablaCache = await RankingRed.PedirTabla("semana", modo, true, csv, desde, 100)
                              ?? new RankingRed.Tabla();
            }
            catch { _tablaCache = new RankingRed.Tabla(); }
            finally
            {
                // The key and the clock are set in finally, so a failed request still counts as an
                // answer. With an empty table it waits another 30 seconds before retrying, instead
                // of asking again every frame.
                _tablaCacheClave = clave; _tablaCacheReloj = 0f; _tablaPidiendo = false;
            }
        });
    }

    // tabla vacia: filas de muestra, lo que lleva el jugador esta semana y un
    // boton para salir a buscar partida y ser el primero
    void RankingVacio(Juego juego, Rectangle c)
    {
        float y = c.Y + 64f;
        Texto.Dibujar("LA TABLA ESTA EN CERO", (int)c.X, (int)y, 28, Paleta.Texto);
        Texto.Dibujar(
            "Nadie jugo esta semana. El primero que haga un combo entra primero.",
            (int)c.X, (int)y + 40, 12, Paleta.TextoTenue);

        y += 72f;
        for (int i = 0; i < 3; i++)
        {
            var f = new Rectangle(c.X, y + (i * 40), c.Width, 32f);
            Rayada(f, Paleta.TextoTenue);
            Texto.Dibujar($"{i + 1}", (int)f.X + 10, (int)f.Y + 8, 16, Paleta.TextoTenue);
            Texto.Dibujar("-", (int)f.X + 96, (int)f.Y + 8, 16, Paleta.TextoTenue);
            Texto.Dibujar("0", (int)(f.X + f.Width) - 24, (int)f.Y + 8, 16, Paleta.TextoTenue);
        }

        y += 142f;
        Texto.Dibujar("TU SEMANA HASTA AHORA", (int)c.X, (int)y, 12, Paleta.TextoTenue);
        Texto.Dibujar(
            PuntosMios() + " " + Idioma.Pts + "  -  " + Historial.Mios.Partidas.ToString() + " " + Idioma.T("PARTIDAS") + "  -  " + Historial.Mios.Victorias.ToString() + " " + Idioma.T("VICTORIAS"),
            (int)c.X, (int)y + 20, 20, Paleta.Texto);

        _enAccion = true;
        NavegarBotones(2);
        int b = BarraAccion(
            new BotonAccion("SER EL PRIMERO", "A", true),
            new BotonAccion("VOLVER", "B"));
        if (b == 0) { _modoElegido = 0; Buscar(); return; }
        if (b == 1 || _nav.Volver()) { Ir(Zona.Modos); return; }

        Hints("A: buscar partida  -  LB/RB: tabla");
        // la tarjeta lleva el personaje del jugador en lugar del puntero que todavia no hay
        TarjetaPersonaje(juego, "PUNTERO DE LA SEMANA", "",
            juego.Color, juego.Skin, juego.Sombrero,
            new (string, string)[]
            {
                ("", "TODAVIA NADIE"),
            },
            "aqui va a estar el mejor de la semana");
    }

    // ---- PERFIL: numeros de la semana, semanas anteriores y records
    void VistaPerfil(Juego juego)
    {
        BarraSuperior(juego, "PERFIL", () => { VolverDeModulo(juego, Zona.Modos); },
            $"{Idioma.T("LA SEMANA CIERRA EN")} {Maqueta.CierreSemana()}");
        var c = Contenido;
        if (CerrarSesionDePrueba) _confirmarSalirCuenta = true;
        // The modal's open state is captured before this frame's input. A press that opens the
        // modal therefore does not also confirm or cancel it in the same frame.
        bool abiertaAlEmpezar = _confirmarSalirCuenta;

        // #, amigos y puntos de esta semana vuelven a traerse mientras se mira,
        // cada treinta segundos
        if (!Maqueta.Demo) RefrescarPerfil();

        // cabecera
        float y = c.Y + 42f;
        Texto.Dibujar(NombreVisible(juego), (int)c.X, (int)y, 28, Paleta.Texto);
        var semanas = Maqueta.Demo ? Maqueta.Semanas : Historial.UltimasSemanas();
        int racha = 0;
        // The streak counts backwards from the current week and stops at the first week with zero
        // points. For [0, 5, 3] the streak is 2, and for [5, 3, 0] it is 0.
        for (int i = semanas.Length - 1; i >= 0 && semanas[i] > 0; i--) racha++;
        if (racha >= 2)
            Texto.Dibujar($"~ {Idioma.T("RACHA:")} {racha} {Idioma.T("SEMANAS")}", (int)c.X, (int)y + 34, 12, Paleta.Acento);

        // los puestos salen de la tabla semanal que pide RefrescarPerfil
        string pMundo = Maqueta.Demo ? "#104" : _perfilYo is { Lugar: > 0 } yo
            ? $"#{yo.Lugar}" : "-";
        string pAmigos = Maqueta.Demo ? "#7" : _perfilAmigos > 0 ? $"#{_perfilAmigos}" : "-";

        y = c.Y + 112f;
        int partidas = Maqueta.Demo ? 96 : Historial.Mios.Partidas;
        int victorias = Maqueta.Demo ? 50 : Historial.Mios.Victorias;
        string pts = Maqueta.Demo
            ? PuntosMios()
            : Maqueta.Miles(_perfilYo?.Puntos ?? Historial.PuntosDeEstaSemana());

        // las dos primeras cifras van en caja y en color de acento
        Cifra(new Rectangle(c.X, y, 104f, 72f), "P. MUNDIAL", pMundo, true);
        Cifra(new Rectangle(c.X + 120f, y, 104f, 72f), "MEJOR COMBO", ComboMio(), true);
        Cifra(new Rectangle(c.X + 240f, y, 104f, 72f), "P. AMIGOS", pAmigos, false);
        Cifra(new Rectangle(c.X + 360f, y, 104f, 72f), "PTS SEMANA", pts, false);
        Cifra(new Rectangle(c.X + 480f, y, 104f, 72f), "PARTIDAS", $"{partidas}", false);
        Cifra(new Rectangle(c.X + 600f, y, 104f, 72f), "VICTORIAS", $"{victorias}", false);

        // barras: una por semana, la de ahora parpadea
        y = c.Y + 204f;
        Texto.Dibujar("TUS SEMANAS", (int)c.X, (int)y, 12, Paleta.TextoTenue);
        // The tallest bar is the one with the most points. The Math.Max(1, …) keeps the divisor at
        // 1 when every week is at zero.
        int max = Math.Max(1, semanas.Max());
        // IndexOf takes the first week that matches the maximum, so if two weeks tie, the earlier
        // one is marked as best.
        int mejor = Array.IndexOf(semanas, semanas.Max());
        float bx = c.X, bw = 44f, gap = 20f, baseY = y + 118f;
        for (int i = 0; i < semanas.Length; i++)
        {
            bool actual = i == semanas.Length - 1;
            // A best week with zero points does not count, so if everything is at zero no bar is
            // highlighted.
            bool esMejor = i == mejor && semanas[i] > 0;
            // A bar is at least 4 pixels high, so a week with zero points still shows. With max
            // 1000 and a week of 500, the bar is 42 pixels.
            int alto = Math.Max(4, (int)(84f * semanas[i] / max));
            float x = bx + (i * (bw + gap));
            Color col = esMejor ? Paleta.Acento
                      : actual ? Paleta.ConAlfa(Paleta.Acento, 0.55f + (0.25f * MathF.Sin(juego.Tiempo * 4f)))
                      : Paleta.Pared;
            DrawRectangle((int)x, (int)(baseY - alto), (int)bw, alto, col);
            if (esMejor) DrawRectangleLines((int)x - 2, (int)(baseY - alto) - 2, (int)bw + 4, alto + 4, Paleta.Acento);
            // lo que se junto esa semana, parado arriba de la columna: sin eso dos
            // barras de alto parecido no se podian comparar
            if (semanas[i] > 0)
            {
                string ptsSemana = Maqueta.Miles(semanas[i]);
                int ax = Texto.Medir(ptsSemana, 10);
                Texto.Dibujar(ptsSemana, (int)(x + (bw / 2f) - (ax / 2f)), (int)(baseY - alto) - 14, 10,
                              esMejor ? Paleta.Acento : Paleta.TextoTenue);
            }
        }
        // `mejor` is only used here if it has points. When everything is zero the "TU MEJOR
        // SEMANA" label is not drawn.
        if (semanas[mejor] > 0)
        {
            float mx = bx + (mejor * (bw + gap));
            int ax = Texto.Medir("TU MEJOR SEMANA", 10);
            Texto.Dibujar("TU MEJOR SEMANA", (int)(mx + (bw / 2f) - (ax / 2f)), (int)baseY + 8, 10, Paleta.Acento);
        }
        if (semanas.All(s => s == 0))
            Texto.Dibujar("todavia sin partidas anotadas esta temporada",
                          (int)c.X, (int)baseY - 40, 13, Paleta.ConAlfa(Paleta.TextoTenue, 0.75f));

        // records
        int recPts = Maqueta.Demo ? 15800 : (Historial.Mios.Semanas.Count > 0 ? Historial.Mios.Semanas.Values.Max() : 0);
        string recPuesto = Maqueta.Demo ? "#41" : PerfilLocal.MejorPuesto > 0 ? $"#{PerfilLocal.MejorPuesto}" : "-";
        float fy = baseY + 46f;
        Record(c.X, fy, "MEJOR PUNTUACION OBTENIDA", Maqueta.Miles(recPts) + " " + Idioma.Pts);
        Record(c.X + 250f, fy, "MEJOR COMBO ALCANZADO", ComboMio());
        Record(c.X + 480f, fy, "MEJOR PUESTO ALCANZADO", recPuesto);

        // tarjeta del mejor modo, a la derecha a la altura de las barras
        var tarjeta = new Rectangle(c.X + c.Width - 240f, c.Y + 204f, 240f, 118f);
        DrawRectangleRec(tarjeta, Paleta.ConAlfa(Color.White, 0.03f));
        DrawRectangleLinesEx(tarjeta, 1f, Paleta.Pared);
        Texto.Dibujar("MEJOR MODO", (int)tarjeta.X + 14, (int)tarjeta.Y + 12, 12, Paleta.TextoTenue);
        int mejorModo, mejorPts;
        if (Maqueta.Demo) { mejorModo = 4; mejorPts = 1310; }
        else (mejorModo, mejorPts) = Historial.MejorModo();
        if (mejorModo >= 0)
        {
            // nombre y valor en dos lineas: con uno solo ("BOTE ARMADO 1310 PTS") el
            // numero se iba fuera de la tarjeta
            Color col = TonoModo[mejorModo];
            IconoModo(new Rectangle(tarjeta.X + 14f, tarjeta.Y + 34f, 30f, 30f), mejorModo, col);
            Texto.Dibujar(NombresModo[mejorModo], (int)tarjeta.X + 54, (int)tarjeta.Y + 36, 18, Paleta.Texto);
            Texto.Dibujar($"{Maqueta.Miles(mejorPts)} {Idioma.T("PTS JUNTADOS")}",
                          (int)tarjeta.X + 54, (int)tarjeta.Y + 60, 12, col);
            DrawRectangle((int)tarjeta.X, (int)tarjeta.Y, 4, (int)tarjeta.Height, col);
        }
        else
        {
            Texto.Dibujar("TODAVIA NINGUNO", (int)tarjeta.X + 14, (int)tarjeta.Y + 40, 16, Paleta.TextoTenue);
            Texto.Dibujar("juega online y aqui aparece", (int)tarjeta.X + 14, (int)tarjeta.Y + 62, 12,
                          Paleta.ConAlfa(Paleta.TextoTenue, 0.7f));
        }

        // la derecha pasa el foco a la tarjeta propia
        if (!_editando && !_focoFicha && _nav.Horizontal() > 0)
        {
            _focoFicha = true;
            _fichaSeccion = 0;
            _fichaGrilla = false;
            Sonidos.Reproducir("mover");
        }

        // barra de abajo: cerrar sesion y volver
        _enAccion = false;
        bool sesion = true;
        int accion = sesion
            ? BarraAccion(new BotonAccion("CERRAR SESION", "X", Peligro: true),
                          new BotonAccion("VOLVER", "B"))
            : BarraAccion(new BotonAccion("VOLVER", "B"));
        int volverI = sesion ? 1 : 0;

        if (sesion && (accion == 0 || (!_editando && BotonX()))) { _confirmarSalirCuenta = true; Sonidos.Reproducir("elegir"); }
        else if (accion == volverI || (!_editando && !_focoFicha && !abiertaAlEmpezar && _nav.Volver()))
        {
            VolverDeModulo(juego, Zona.Modos);
            return;
        }

        TarjetaMia(juego);

        // el modal va al final para tapar todo
        if (_confirmarSalirCuenta && ModalCerrarSesion(abiertaAlEmpezar))
        {
            CuentaLocal.CerrarSesion();
            Ir(Zona.Cuenta);
        }
    }

    static void Record(float x, float y, string rotulo, string valor)
    {
        Texto.Dibujar(rotulo, (int)x, (int)y, 11, Paleta.ConAlfa(Paleta.TextoTenue, 0.9f));
        Texto.Dibujar(valor, (int)x, (int)y + 16, 24, Paleta.Acento);
    }

    bool ModalQuitarAmigo(bool abiertaAlEmpezar)
    {
        DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.78f));
        const float w = 460f, h = 172f;
        var caja = new Rectangle((Ui.Ancho / 2f) - (w / 2f), (Ui.Alto / 2f) - (h / 2f), w, h);
        DrawRectangleRec(caja, Paleta.Fondo);
        DrawRectangleLinesEx(caja, 2f, Paleta.Peligro);
        Ui.TextoEn("ELIMINAR DE TUS AMIGOS", caja.X + (caja.Width / 2f), (int)caja.Y + 26, 22, Paleta.Peligro);
        // el nombre va en mayusculas
        Ui.TextoEn(_quitarAmigoNombre.ToUpperInvariant(), caja.X + (caja.Width / 2f), (int)caja.Y + 62, 18, Paleta.Texto);

        var bEliminar = new Rectangle(caja.X + 34f, caja.Y + 100f, 186f, 46f);
        var bCancelar = new Rectangle(caja.X + 240f, caja.Y + 100f, 186f, 46f);
        bool hE = CheckCollisionPointRec(Ui.Mouse, bEliminar);
        bool hC = CheckCollisionPointRec(Ui.Mouse, bCancelar);
        BotonModal(bEliminar, "ELIMINAR", hE, Paleta.Peligro, "A", Glifos.AnchoAtajo("A"));
        BotonModal(bCancelar, "CANCELAR", hC, Paleta.Acento, "B", Glifos.AnchoAtajo("B"));

        bool click = IsMouseButtonPressed(MouseButton.Left);
        // Confirming only works if the modal was already open when the frame began, for the same
        // reason as in the profile.
        if (abiertaAlEmpezar && (_nav.Confirmar() || (click && hE)))
        {
            // The ID is copied before it is cleared below, so the background task gets the
            // friend's ID and not the empty string.
            var quien = _quitarAmigoId;
            _ = Task.Run(() => AmigosRed.Quitar(quien));
            // The friend disappears from the local list at once, while the removal in the cloud is
            // sent in the background without waiting for it.
            _amigosReal.RemoveAll(a => a.Id == quien);    // se va de una, sin esperar la nube
            // Setting the clock to 99 forces the friends list to be fetched again on the next
            // refresh.
            _amigosReloj = 99f;
            Avisar($"{Idioma.T("eliminaste a")} {_quitarAmigoNombre} {Idioma.T("de tus amigos")}");
            _quitarAmigoId = "";
            return true;
        }
        if (abiertaAlEmpezar && (_nav.Volver() || (click && hC))) _quitarAmigoId = "";
        return false;
    }

    bool ModalCerrarSesion(bool abiertaAlEmpezar)
    {
        DrawRectangle(0, 0, Ui.Ancho, Ui.Alto, Paleta.ConAlfa(Color.Black, 0.78f));
        const float w = 460f, h = 152f;
        var caja = new Rectangle((Ui.Ancho / 2f) - (w / 2f), (Ui.Alto / 2f) - (h / 2f), w, h);
        DrawRectangleRec(caja, Paleta.Fondo);
        DrawRectangleLinesEx(caja, 2f, Paleta.Peligro);
        Ui.TextoEn("CERRAR SESION", caja.X + (caja.Width / 2f), (int)caja.Y + 30, 22, Paleta.Peligro);

        var bConfirmar = new Rectangle(caja.X + 34f, caja.Y + 80f, 186f, 46f);
        var bCancelar = new Rectangle(caja.X + 240f, caja.Y + 80f, 186f, 46f);
        bool hC = CheckCollisionPointRec(Ui.Mouse, bConfirmar);
        bool hN = CheckCollisionPointRec(Ui.Mouse, bCancelar);
        BotonModal(bConfirmar, "CERRAR", hC, Paleta.Peligro, "A", Glifos.AnchoAtajo("A"));
        BotonModal(bCancelar, "QUEDARME", hN, Paleta.Acento, "B", Glifos.AnchoAtajo("B"));

        bool click = IsMouseButtonPressed(MouseButton.Left);
        // Confirming closes the modal and returns true. The caller is the one that actually closes
        // the session.
        if (abiertaAlEmpezar && (_nav.Confirmar() || (click && hC))) { _confirmarSalirCuenta = false; return true; }
        if (abiertaAlEmpezar && (_nav.Volver()    || (click && hN))) _confirmarSalirCuenta = false;
        return false;
    }

    // pide la tabla semanal junto con los IDs de los amigos: de ahi salen el
    // puesto mundial, el puesto entre amigos y el mejor puesto alcanzado.
    // cada treinta segundos, como la tabla
    void RefrescarPerfil()
    {
        _perfilReloj += GetFrameTime();
        // Nothing is requested while another request is pending, before 30 seconds have passed, or
        // without an open session.
        if (_perfilPidiendo || _perfilReloj < 30f || !CuentaLocal.SesionAbierta) return;
        _perfilPidiendo = true;
        _ = Task.Run(async () =>
        {
            try
            {
                var am = await AmigosRed.Lista();
                string csv = string.Join(",", am.Select(a => a.Id));
                // -1 as the mode and only 50 rows. The friend rank comes from Amigos and the world
                // rank from Yo.
                var t = await RankingRed.PedirTabla("semana", -1, true, csv, 0, 50);
                _perfilYo = t?.Yo;
                if (t?.Yo is { } yo)
                {
                    // The rank among friends is one plus the number of friends with more points.
                    // Ties do not push the player down, so with friends at 900, 500 and 500 and
                    // the player at 500, the rank is #2.
                    _perfilAmigos = 1 + (t.Amigos?.Count(a => a.Puntos > yo.Puntos) ?? 0);
                    // The best rank only goes down. A rank of 0 means none has been recorded yet,
                    // so any valid place replaces it.
                    if (yo.Lugar > 0 && (PerfilLocal.MejorPuesto == 0 || yo.Lugar < PerfilLocal.MejorPuesto))
                        PerfilLocal.MejorPuesto = yo.Lugar;
                }
            }
            catch { /* sin datos no pasa nada */ }
            finally { _perfilReloj = 0f; _perfilPidiendo = false; }
        });
    }

    // cifra con rotulo: con caja lleva marco y el valor va en acento
    static void Cifra(Rectangle caja, string rotulo, string valor, bool conCaja)
    {
        if (conCaja)
        {
            DrawRectangleRec(caja, Paleta.ConAlfa(Paleta.Acento, 0.07f));
            DrawRectangleLinesEx(caja, 1f, Paleta.ConAlfa(Paleta.Acento, 0.6f));
        }
        Texto.Dibujar(rotulo, (int)caja.X + 12, (int)caja.Y + 10, 12, Paleta.TextoTenue);
        Texto.Dibujar(valor, (int)caja.X + 12, (int)caja.Y + 30, 34, conCaja ? Paleta.Acento : Paleta.Texto);
    }

    // solapas que se cambian con clic o con LB/RB
    void Solapas(Rectangle c, string[] nombres, int activa, Action<int> alTocar)
    {
        float x = c.X;
        for (int i = 0; i < nombres.Length; i++)
        {
            int w = Texto.Medir(nombres[i], 16) + 24;
            var r = new Rectangle(x, c.Y, w, 30);
            DrawRectangleLinesEx(r, i == activa ? 2f : 1f, i == activa ? Paleta.Acento : Paleta.Pared);
            Texto.Dibujar(nombres[i], (int)r.X + 12, (int)r.Y + 7, 16, i == activa ? Paleta.Acento : Paleta.TextoTenue);
            // The click is handled inside the loop, so alTocar runs with the index of the tab that
            // was clicked.
            if (CheckCollisionPointRec(Ui.Mouse, r) && IsMouseButtonPressed(MouseButton.Left)) alTocar(i);
            x += w + 8;
        }
        // Either shoulder button toggles between tabs 0 and 1. This assumes there are only two
        // tabs.
        if (!_editando && HombrosMando() != 0) alTocar(activa == 0 ? 1 : 0);
    }
}
