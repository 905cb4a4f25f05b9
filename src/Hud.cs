/*
 * Draws the game's heads-up display with Raylib: the tutorial mission banner, the clock,
 * scoreboard and lives chosen by game mode, the countdown, the between-rounds banner, the final
 * champion and losers screens, and the markers that float over each player in the world. Dibujar
 * is the screen-space entry point and picks what to draw from the mode and the phase, Flotantes
 * projects per-player markers through the camera, and Mision draws the tutorial strip. Most
 * animation runs on static per-player-index arrays (eight slots) that record when a value rose, so
 * drawing code can time pops and flashes from rl.GetTime(). Those trackers only update while their
 * drawing path runs each frame. The final screen keeps its own clock and frame counters, which
 * reset whenever Campeon has not run for more than 0.25 s. PasarAlPerdedor flips that screen to
 * the losers' page, and OlvidarPartida clears per-match memory.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Numerics;
using rl = Raylib_cs.Raylib;
using Color = Raylib_cs.Color;
using Rectangle = Raylib_cs.Rectangle;
using Camera2D = Raylib_cs.Camera2D;
using Font = Raylib_cs.Font;
using Rlgl = Raylib_cs.Rlgl;

namespace Stab
{
    /// <summary>
    /// Lo que la pantalla cuenta: el reloj, el marcador, la vida y los avisos de cada jugador.
    /// </summary>
    public static partial class Hud
    {
        /// <summary>
        /// Placeholder token in help text that marks where the button glyph goes. Partir counts it
        /// as the glyph's width instead of its two characters. Renglon splits the line at its first
        /// occurrence and draws the glyph there.
        /// </summary>
        const string Hueco = "{}";
        private const int TamAyuda = 14;
        /// <summary>
        /// Vertical pitch of each help line inside Franja. It also sets the offset of the footer
        /// under the last line.
        /// </summary>
        private const int AltoRenglon = 18;
        private const int AltoGlifo = 26;
        /// <summary>
        /// Horizontal gap Renglon leaves between the glyph and the text beside it. The gap is only
        /// added on a side that actually has text.
        /// </summary>
        private const float AireGlifo = 6f;
        /// <summary>
        /// Seconds the champion page takes to slide out after PasarAlPerdedor. Campeon blends the
        /// frame tint over this time plus EntradaDura, 0.8 s in total.
        /// </summary>
        private const float SalidaDura = 0.38f;
        private const float EntradaDura = 0.42f;
        /// <summary>
        /// Side of each best-of-3 round square and the gap between squares. Three squares and two
        /// gaps make 3·24 + 2·13 = 98 px.
        /// </summary>
        private const float LadoCasilla = 24f;
        private const float HuecoCasilla = 13f;
        private const float AireCaja = 0f;
        private const float MedioMejorDe3 = 63f;
        /// <summary>
        /// Horizontal step between stacked dash icons over the player, drawn leftward. The step is
        /// also used to place the fading icon of a spent charge.
        /// </summary>
        private const float SeparacionDashes = 19f;
        /// <summary>
        /// Most dash icons ever drawn at once, however many extra charges the player holds.
        /// </summary>
        private const int TopeRayitosDash = 3;
        /// <summary>
        /// Seconds a just-spent dash charge icon takes to fade out.
        /// </summary>
        private const float ApagadoDash = 0.3f;

        /// <summary>
        /// Seconds of added time that the clock has not yet shown. The clock displays
        /// TiempoRestante minus this amount, so a bonus visibly counts up into the clock instead of
        /// jumping.
        /// </summary>
        static float _bonoPendiente;
        /// <summary>
        /// Size of the latest, possibly combined, bonus. It labels the floating "+m:ss" text and
        /// sets how fast the pending amount drains.
        /// </summary>
        static float _bonoTotal;
        /// <summary>
        /// rl.GetTime() of the last SumoTiempo call. It times the bonus label and forces the
        /// pending amount to clear after 2.3 s.
        /// </summary>
        static float _bonoDesde;
        /// <summary>
        /// Seconds accumulated while the champion screen has been drawn on consecutive frames.
        /// </summary>
        static float _relojCampeon;
        /// <summary>
        /// Last time Campeon ran. It starts at negative infinity so the first call counts as a
        /// fresh showing and resets the final-screen state.
        /// </summary>
        static double _ultimaVezCampeon = double.NegativeInfinity;

        /// <summary>
        /// Campeon pads its list of player cards up to this count, but never past three. The
        /// padding reuses player indices modulo the player count.
        /// </summary>
        public static int FichasForzadas;
        /// <summary>
        /// 0 is the champion page and 1 is the losers' page. PasarAlPerdedor sets 1, and a fresh
        /// showing of Campeon or OlvidarPartida sets 0.
        /// </summary>
        public static int PaginaFinal;
        /// <summary>
        /// Recomputed by Campeon every frame from Perdedores. PasarAlPerdedor refuses to switch
        /// pages while it is false.
        /// </summary>
        public static bool HayPerdedores;
        /// <summary>
        /// rl.GetTime() when the losers' page was requested. Campeon measures the slide-out and
        /// slide-in from it.
        /// </summary>
        public static double CambioFinalDesde = -99d;

        public static void Mision()
        {
            // Festejo above zero means the current step was just completed. That case shows a
            // success banner with the step's text and no counter, even when HayCartel is false.
            var paso = Tutorial.Actual;
            if (Tutorial.Festejo > 0f)
            {
                Franja(Idioma.T("MISION CUMPLIDA"), Idioma.T(paso.Texto), "", Paleta.Bueno);
                return;
            }
            if (!Tutorial.HayCartel) return;
            // The progress counter depends on the goals. Two goals show both, as "2/3  1/2". One
            // goal above one shows "1 / 3". A single-count goal shows nothing.
            var cuenta = paso.Meta2 > 0
                ? $"{Tutorial.Llevo}/{paso.Meta}  {Tutorial.Llevo2}/{paso.Meta2}"
                : paso.Meta > 1 ? $"{Tutorial.Llevo} / {paso.Meta}" : "";
            // The footer text only appears while the step waits for a button. Franja then gives it
            // a pulsing alpha.
            Franja(Idioma.T(paso.Texto), Idioma.T(paso.Ayuda), cuenta,
                Paleta.Acento, paso.Boton, paso.Movimiento,
                Tutorial.EsperaBoton ? Idioma.T("pulsa cualquier boton para continuar") : "",
                paso.Destacar);
        }

        /// <summary>
        /// El botón que se nombra en la misión se dibuja dentro del texto.
        /// La familia es la del control EN USO.
        /// </summary>
        private static void Franja(string titulo, string ayuda, string cuenta,
            Color tono, Accion? boton = null, bool movimiento = false, string pie = "",
            bool destacar = false)
        {
            // The glyph family follows the kind of input currently in use. A movement glyph takes
            // priority over an action button, and with neither the glyph width stays 0.
            var familia = Glifos.FamiliaDeJuego(Tutorial.ConControl);
            float wGlifo = movimiento ? Glifos.AnchoDeMovimiento(familia)
                : boton.HasValue ? Glifos.AnchoDeAccion(boton.Value, familia) : 0f;
            // The counter is measured at size 28, the same size at which it is drawn flush against
            // the right edge.
            int wCuenta = cuenta.Length > 0 ? Texto.Medir(cuenta, 28) : 0;
            // La cuenta va pegada al filo derecho; el texto se parte por su ancho.
            float anchoTexto = 648f - (wCuenta > 0 ? wCuenta + 16f : 0f);
            // Partir receives the glyph width plus 12 px, so a line holding the glyph breaks a
            // little earlier than its drawn width needs.
            var renglones = Partir(ayuda, anchoTexto, wGlifo > 0 ? wGlifo + 12 : 0);
            // Height is a 40 px header, 18 px per help line, and 18 more for a footer. Two lines
            // with a footer give 40 + 36 + 18 = 94 px.
            float alto = 40 + renglones.Count * AltoRenglon + (pie.Length > 0 ? 18 : 0);
            // The box is centred horizontally and its bottom edge sits 18 px above the bottom of
            // the screen. It grows upward as lines are added.
            var caja = new Rectangle(Ui.Ancho / 2f - 340f, Ui.Alto - 18f - alto, 680f, alto);
            rl.DrawRectangleRec(caja, Paleta.ConAlfa(Color.Black, 0.72f));
            if (destacar)
            {
                // With destacar set, the border thickens to 3 px and its alpha swings between 0.35
                // and 0.9 following a sine at 5 rad/s. Otherwise it is a steady 2 px border in the
                // banner tone.
                var g = 0.5f + 0.5f * System.MathF.Sin((float)rl.GetTime() * 5f);
                rl.DrawRectangleLinesEx(caja, 3, Paleta.ConAlfa(Color.White, 0.35f + 0.55f * g));
            }
            else rl.DrawRectangleLinesEx(caja, 2, Paleta.ConAlfa(tono, 0.9f));
            // Solid 4 px accent strip down the left edge, in the banner tone.
            rl.DrawRectangle((int)caja.X, (int)caja.Y, 4, (int)caja.Height, tono);
            if (cuenta.Length > 0) Texto.Dibujar(cuenta,
                (int)(caja.X + caja.Width - 16f - wCuenta), (int)caja.Y + 14, 28, tono);
            // Title and lines centre on the text area, not on the box, so they shift left to leave
            // room for the counter.
            float cx = caja.X + 16f + anchoTexto / 2f;
            Ui.TextoEn(titulo, cx, (int)caja.Y + 10, 20, Paleta.Texto);
            var tinta = Paleta.ConAlfa(Paleta.TextoTenue, 0.95f);
            // Help lines start 35 px below the box top, one every AltoRenglon. Each line gets the
            // glyph data so Renglon can draw the button inline.
            for (int i = 0; i < renglones.Count; i++)
                Renglon(renglones[i], cx, (int)caja.Y + 35 + i * AltoRenglon, tinta, boton, movimiento, familia, wGlifo);
            if (pie.Length > 0)
            {
                // Latido en reposo: parece un botón que espera.
                var latido = 0.55f + 0.45f * System.MathF.Sin((float)rl.GetTime() * 4f);
                // The footer sits just under the last help line, at the space reserved by the
                // extra 18 px of height.
                Ui.TextoEn(pie, cx, (int)caja.Y + 37 + renglones.Count * AltoRenglon,
                    12, Paleta.ConAlfa(tono, latido));
            }
        }

        /// <summary>Parte el texto por ancho; el hueco {} pesa lo que su glifo, no sus letras.</summary>
        private static List<string> Partir(string texto, float ancho, float wGlifo)
        {
            var lineas = new List<string>();
            // Empty help text produces no lines, so Franja's box shrinks to the header alone.
            if (texto.Length == 0) return lineas;
            const int Tam = 14;
            var arma = new System.Text.StringBuilder();
            float anchoArma = 0;
            // Widths come from rl.MeasureText at size 14, the same font call and size Renglon
            // draws with. A measured line therefore matches its drawn width.
            float wEspacio = rl.MeasureText(" ", Tam);
            // RemoveEmptyEntries collapses repeated spaces, so the rebuilt lines always have
            // single spaces between words.
            foreach (var palabra in texto.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // The placeholder word counts as wGlifo. Franja passes the glyph width plus 12, or
                // 0 when there is no glyph.
                float wPalabra = palabra == Hueco ? wGlifo : rl.MeasureText(palabra, Tam);
                // A space is added to the width only between words, never before the first word of
                // a line.
                float wMas = arma.Length == 0 ? wPalabra : wEspacio + wPalabra;
                // The line breaks only when it already holds a word and adding this one would
                // exceed the width. A single word wider than the limit therefore gets a line of
                // its own and is never split. Example: limit 100, line at 90, next word 20 with a
                // 4 px space gives 114 > 100, so a new line starts.
                if (arma.Length > 0 && anchoArma + wMas > ancho)
                {
                    lineas.Add(arma.ToString());
                    arma.Clear();
                    anchoArma = 0;
                    // After the flush, the word starts the new line without a leading space, so
                    // its width alone is counted.
                    wMas = wPalabra;
                }
                if (arma.Length > 0) arma.Append(' ');
                arma.Append(palabra);
                anchoArma += wMas;
            }
            if (arma.Length > 0) lineas.Add(arma.ToString());
            return lineas;
        }

        /// <summary>Centra el renglón con su botón pegado a la palabra que lo nombra; alto de tinta 14.</summary>
        private static void Renglon(string linea, float centro, int y, Color tinta, Accion? boton, bool movimiento, Dispositivos.TipoControl familia, float wGlifo)
        {
            const int Tam = 14;
            // Ordinal search for the first "{}". A line without it is simply centred, and any
            // placeholder after the first is drawn as plain text.
            int corte = linea.IndexOf(Hueco, StringComparison.Ordinal);
            if (corte < 0)
            {
                int w = rl.MeasureText(linea, Tam);
                rl.DrawText(linea, (int)(centro - w / 2f), y, Tam, tinta);
                return;
            }
            const int Glifo = 26;
            // Spaces around the placeholder are trimmed so the gap is controlled by AireGlifo
            // alone.
            string izq = linea.Substring(0, corte).TrimEnd();
            string der = linea.Substring(corte + Hueco.Length).TrimStart();
            float wIzq = izq.Length > 0 ? AireGlifo : 0;
            float wDer = der.Length > 0 ? AireGlifo : 0;
            float wDrawIzq = izq.Length > 0 ? rl.MeasureText(izq, Tam) : 0f;
            float wDrawDer = der.Length > 0 ? rl.MeasureText(der, Tam) : 0f;
            // The whole run is centred as one block. Example: 40 px left text, 50 px glyph, 30 px
            // right text gives 40 + 6 + 50 + 6 + 30 = 132, so drawing starts 66 px left of the
            // centre.
            float x = centro - (wDrawIzq + wIzq + wGlifo + wDer + wDrawDer) / 2f;
            if (izq.Length > 0)
            {
                rl.DrawText(izq, (int)x, y, Tam, tinta);
            }
            x += wDrawIzq + wIzq;
            // The 26 px glyph is lifted by (26 − 14)/2 = 6 px, so it centres vertically on the 14
            // px text.
            float gy = y - (Glifo - Tam) / 2f;
            // Movement takes priority over an action button. With neither, only the reserved gap
            // of wGlifo is left empty.
            if (movimiento) Glifos.Movimiento(x, gy, familia, false);
            else if (boton.HasValue) Glifos.DeAccion(x, gy, boton.Value, familia, false);
            x += wGlifo + wDer;
            if (der.Length > 0) rl.DrawText(der, (int)x, y, Tam, tinta);
        }

        /// <summary>
        /// Screen-space HUD for one frame. Team modes get the team scoreboard. Exactly two players
        /// outside the rounds mode get either the best-of-3 squares (classic mode) or two life
        /// bars. Every other case gets one card per player. Phase overlays are drawn on top.
        /// </summary>
        public static void Dibujar(Simulacion sim, Vistazo v)
        {
            int ancho = Ui.Ancho, alto = Ui.Alto;

            if (sim.PorEquipos)
                MarcadorEquipos(sim, ancho, true);
            else if (sim.Jugadores.Length == 2 && sim.Modo != ModoDeJuego.Rondas)
            {
                // With two players, 1 − Yo is the other index. In a duo both players are local, so
                // the left bar is always player 0 and the right bar player 1.
                int rival = 1 - v.Yo, primero = v.Duo ? 0 : v.Yo;
                int segundo = v.Duo ? 1 : rival;
                if (sim.Modo == ModoDeJuego.Clasico)
                    PipsMejorDe3(sim, ancho, alto, v.Tiempo);
                else
                {
                    BarraVidas(new Vector2(28, 8), sim.Jugadores[primero], v.Duo ? "JUGADOR 1" : "TU", false);
                    BarraVidas(new Vector2(ancho - 28, 8), sim.Jugadores[segundo], v.Duo ? "JUGADOR 2" : "RIVAL", true);
                }
            }
            else FranjaJugadores(sim, v, ancho);
            // Latency is shown whenever it is known, except in the rounds mode.
            if (v.Ping > 0 && sim.Modo != ModoDeJuego.Rondas) Ping(v.Ping, alto);
            // The own-combo label is skipped in classic and rounds modes and in a duo, where there
            // is no single "own" player.
            if (sim.Modo != ModoDeJuego.Clasico && sim.Modo != ModoDeJuego.Rondas && !v.Duo) ComboPropio(sim, v, ancho);

            // Countdown, the final screen, or the between-rounds banner, by phase. The final
            // screen waits until v.FinalListo is true.
            if (sim.Fase == FasePartida.CuentaRegresiva) CuentaRegresiva(sim, v, ancho, alto);
            else if (sim.Fase == FasePartida.Terminada)
            { if (v.FinalListo) Campeon(sim, v, ancho, alto); }
            else if (sim.Fase == FasePartida.EntreRondas) CartelEntreRondas(sim, v, ancho, alto);
        }

        /// <summary>
        /// Oscillates between 0 and 1 at 1.5 cycles per second. It drives the last-round alarm
        /// halo.
        /// </summary>
        static float Sirena(float t) => 0.5f + 0.5f * System.MathF.Sin(t * System.MathF.Tau * 1.5f);

        // Halo de alarma del cronómetro central: su tono puro y fijo (Eliminado).
        static void HaloDeAlarma(Vector2 c, float s)
        {
            var tono = Paleta.Eliminado;
            var fuera = Paleta.ConAlfa(tono, 0);
            // Radius grows from 132 to 154 px as s goes from 0 to 1. The inner gradient uses 55 %
            // of that radius and the tone mixed halfway to white, giving a hot centre.
            float radio = 132f + 22f * s;
            rl.DrawCircleGradient((int)c.X, (int)c.Y, radio,
                Paleta.ConAlfa(tono, 0.45f + 0.45f * s), fuera);
            rl.DrawCircleGradient((int)c.X, (int)c.Y, radio * 0.55f,
                Paleta.ConAlfa(Paleta.Mezclar(tono, Color.White, .5f), 0.35f + 0.5f * s), fuera);
        }

        /// <summary>
        /// With conEquipos false, as called from FranjaJugadores in the rounds mode, team lines,
        /// names and goals are skipped. Only the clock or the last-round banner is drawn, at the
        /// centre of the card strip.
        /// </summary>
        static void MarcadorEquipos(Simulacion sim, int ancho, bool conEquipos = true)
        {
            var pluma = default(Pluma);
            var equipoA = Paleta.Personaje(sim.ColoresEquipo[0]);
            var equipoB = Paleta.Personaje(sim.ColoresEquipo[1]);
            var tonoA = equipoA.Tono;
            var tonoB = equipoB.Tono;
            // A 460 px panel centred on the screen. Team A takes the left half and team B the
            // right half.
            float izq = ancho / 2f - 230f;
            float der = izq + 460f;
            pluma.cx = ancho / 2f;
            bool ultima = sim.UltimaRonda;
            if (conEquipos)
            {
                const float Degradado = 115f;
                var sinA = Paleta.ConAlfa(tonoA, 0f);
                var sinB = Paleta.ConAlfa(tonoB, 0f);
                // The top edge (y 2) and bottom edge (y 44) are each solid in the team colour up
                // to 115 px from the centre. There they fade to transparent, so the two colours
                // meet invisibly in the middle.
                foreach (float y in new[] { 2f, 44f })
                {
                    rl.DrawRectangle((int)izq, (int)y, (int)(pluma.cx - Degradado - izq), 2, tonoA);
                    rl.DrawRectangleGradientH((int)(pluma.cx - Degradado), (int)y, (int)Degradado, 2, tonoA, sinA);
                    rl.DrawRectangleGradientH((int)pluma.cx, (int)y, (int)Degradado, 2, sinB, tonoB);
                    rl.DrawRectangle((int)(pluma.cx + Degradado), (int)y, (int)(der - pluma.cx - Degradado), 2, tonoB);
                }
                rl.DrawRectangle((int)izq, 2, 2, 44, tonoA);
                rl.DrawRectangle((int)(der - 2f), 2, 2, 44, tonoB);
                string nombreA = Idioma.T(equipoA.Nombre).ToUpperInvariant();
                string nombreB = Idioma.T(equipoB.Nombre).ToUpperInvariant();
                Texto.Dibujar(nombreA, (int)izq + 12, 17, 14, tonoA);
                Texto.Dibujar(nombreB, (int)(der - 12f - Texto.Medir(nombreB, 14)), 17, 14, tonoB);
                string golesA = sim.Goles[0].ToString();
                string golesB = sim.Goles[1].ToString();
                // Goal counts sit 110 px either side of the centre. A is right-aligned toward the
                // centre and B left-aligned from it, so the clock fits between them.
                Texto.Dibujar(golesA, (int)(pluma.cx - 110f - Texto.Medir(golesA, 36)), 6, 36, tonoA);
                Texto.Dibujar(golesB, (int)(pluma.cx + 110f), 6, 36, tonoB);
            }
            float tiempo = (float)rl.GetTime();
            // The chosen duration is floored at 1 s, so the progress ratio below never divides by
            // zero or a tiny number.
            float duracion = System.MathF.Max(1f, sim.DuracionElegida);
            if (_bonoPendiente > 0f)
            {
                // A bonus is abandoned 2.3 s after it was granted, even if some of it is still
                // pending.
                if ((float)rl.GetTime() - _bonoDesde > 2.3f) _bonoPendiente = _bonoTotal = 0f;
                // Drains at _bonoTotal/1.3 per second, so any bonus flows into the clock in about
                // 1.3 s. A 30 s bonus drains about 23 s per second.
                _bonoPendiente -= rl.GetFrameTime() * (_bonoTotal / System.MathF.Max(0.01f, 1.3f));
                // Never more pending than the time actually remaining, so the displayed time
                // cannot go below zero through the bonus.
                _bonoPendiente = System.Math.Clamp(_bonoPendiente, 0f, sim.TiempoRestante);
            }
            // The shown time lags the real time by the pending bonus, so the clock appears to
            // climb as the bonus drains.
            float mostrado = System.MathF.Max(0f, sim.TiempoRestante - _bonoPendiente);
            // avance runs from 0 at the start to 1 when time runs out. The heartbeat rate climbs
            // from 1 to 3.5 beats per second.
            float avance = System.Math.Clamp(1f - sim.TiempoRestante / duracion, 0f, 1f);
            float ritmo = 1f + 2.5f * avance;
            // The sine is clipped at zero and raised to the sixth power, so each beat is a short
            // sharp spike. The peak scale grows from 1.06 to 1.36: at avance 0.5, the rate is 2.25
            // and the peak is 1.21.
            float latido = System.MathF.Pow(System.MathF.Max(0f, System.MathF.Sin(tiempo * ritmo * System.MathF.Tau)), 6f);
            float escala = 1f + (0.06f + 0.3f * avance) * latido;
            pluma.temblor = Vector2.Zero;
            pluma.ladeo = 0f;
            // In the last 10 seconds, outside the last round, the clock flashes toward the danger
            // colour on each beat.
            var color = !ultima && sim.TiempoRestante <= 10f
                ? Paleta.Mezclar(Paleta.Texto, Paleta.Peligro, latido) : Paleta.Texto;
            if (_bonoPendiente > 0f)
            {
                // While a bonus drains, the clock tints toward Bueno and grows by up to 28 %. The
                // strength is Ajustes.SeVa of pending over total, times 1.6, capped at 1.
                float brillo = System.MathF.Min(1f, Ajustes.SeVa(_bonoPendiente, _bonoTotal) * 1.6f);
                color = Paleta.Mezclar(color, Paleta.Bueno, brillo);
                escala *= 1f + 0.28f * brillo;
            }
            pluma.fuente = rl.GetFontDefault();
            if (!ultima)
            {
                // Minutes and seconds from the displayed time. 75.4 s shows as "1:15".
                var resto = TimeSpan.FromSeconds((double)mostrado);
                TextoCentrado($"{(int)resto.TotalMinutes}:{resto.Seconds:00}", 24f, 44f * escala, color, 1, 0f, ref pluma);
                float desde = tiempo - _bonoDesde;
                // The "+m:ss" label rises from y 80 to 54 over 2.2 s. Its alpha stays at 1 until
                // about 44 % of that time and then fades. Its size starts 45 % larger and settles
                // within the first few tenths.
                if (desde < 2.2f && _bonoTotal > 0f)
                {
                    float q = desde / 2.2f;
                    var bono = TimeSpan.FromSeconds((double)_bonoTotal);
                    float alfa = System.Math.Clamp((1f - q) * 1.8f, 0f, 1f);
                    float y = 80f - 26f * q;
                    float tam = 26f * (1f + 0.45f * System.MathF.Exp(-q * 14f));
                    string texto = $"+{(int)bono.TotalMinutes}:{bono.Seconds:00}";
                    // The dark copy is drawn 2 px lower and 2 px right first, as a drop shadow
                    // under the green label.
                    TextoCentrado(texto, y + 2f, tam, Paleta.ConAlfa(Color.Black, 0.7f * alfa), 1, 2f, ref pluma);
                    TextoCentrado(texto, y, tam, Paleta.ConAlfa(Paleta.Bueno, alfa), 1, 0f, ref pluma);
                }
                return;
            }
            // In the last round, the clock is replaced by shaking text over a pulsing alarm halo.
            // The halo sits 8 px lower for the two-line banner, so it centres on both words.
            pluma.temblor = Carteles.Temblor(tiempo, 4f, 7f);
            pluma.ladeo = 0f;
            HaloDeAlarma(new Vector2(pluma.cx, 24f + (sim.Desempate ? 0f : 8f)), Sirena(tiempo));
            if (sim.Desempate)
            {
                // A tie-break shows a single word. Otherwise the banner is split over two lines at
                // y 16 and 48.
                TextoConSombra("DESEMPATE", 24f, 30f, ref pluma);
                return;
            }
            TextoConSombra("ULTIMA", 16f, 32f, ref pluma);
            TextoConSombra("RONDA", 48f, 32f, ref pluma);
        }

        /// <summary>Suma segundos al reloj y los muestra entrando al cronómetro.</summary>
        public static void SumoTiempo(float segundos)
        {
            // Zero or negative amounts are ignored, so they never restart the label animation.
            if (segundos <= 0f) return;
            _bonoPendiente += segundos;
            // The label shows the larger of the new amount and everything still pending. Example:
            // 4 s still pending plus 10 s new gives pending 14 and a "+0:14" label.
            _bonoTotal = System.MathF.Max(segundos, _bonoPendiente);
            _bonoDesde = (float)rl.GetTime();
        }

        /// <summary>
        /// Pen state shared by successive TextoCentrado calls within one drawing: font, centre x,
        /// shake offset and rotation. It is passed by ref so every line of a banner uses the same
        /// values.
        /// </summary>
        struct Pluma
        {
            public Font fuente;
            public float cx;
            public Vector2 temblor;
            public float ladeo;
        }

        static void TextoCentrado(string texto, float y, float tam, Color color, int grosor, float corrida, ref Pluma a)
        {
            // Text is translated here, so callers pass source strings.
            texto = Idioma.T(texto);
            float esp = tam / 10f;
            // Measured with the same font, size and spacing used to draw. Using half the size as
            // the origin makes the position the text's centre, which is also the rotation pivot.
            Vector2 t = rl.MeasureTextEx(a.fuente, texto, tam, esp);
            Vector2 pos = new Vector2(a.cx + corrida, y) + a.temblor;
            // Thickness comes from repeated copies: dx runs from 0 to grosor inclusive, dy from 0
            // to grosor − 1. Grosor 1 draws 2 copies one pixel apart horizontally, and grosor 2
            // draws 6.
            for (int dx = 0; dx <= grosor; dx++)
                for (int dy = 0; dy < grosor; dy++)
                    rl.DrawTextPro(a.fuente, texto, pos + new Vector2(dx, dy), t / 2f, a.ladeo, tam, esp, color);
        }
        static void TextoConSombra(string texto, float y, float tam, ref Pluma a)
        {
            // Shadow 2 px down and 2 px right at 75 % black, then the white text on top. Both use
            // thickness 2.
            TextoCentrado(texto, y + 2f, tam, Paleta.ConAlfa(Color.Black, 0.75f), 2, 2f, ref a);
            TextoCentrado(texto, y, tam, Color.White, 2, 0f, ref a);
        }

        /// <summary>
        /// Last ranking points seen per player index and the time they last went up.
        /// PuntosEnLaFicha times its bounce from the latter.
        /// </summary>
        static readonly int[] _puntosAntes = new int[8];
        static readonly float[] _puntosDesde = new float[8];
        static void SeguirPuntos(int i, int puntos)
        {
            // Indices outside the eight slots are ignored, and those players never bounce.
            if (i < 0 || i >= _puntosAntes.Length) return;
            // Only an increase restarts the bounce. A decrease just records the new value.
            if (puntos > _puntosAntes[i]) _puntosDesde[i] = (float)rl.GetTime();
            _puntosAntes[i] = puntos;
        }

        static void PuntosEnLaFicha(int i, Rectangle caja, int puntos, Color color,
            float tiempo, int vidas)
        {
            string s = puntos.ToString();
            const int Blanco = 30;
            // The number may use the card width minus the lives row (10 + 17 per life), an 8 px
            // right margin and 6 px spare. Example: a 200 px card with 3 lives leaves 125 px.
            float maximo = caja.Width - (10f + vidas * 17f) - 8f - 6f;
            int tam = Blanco;
            int ancho = Texto.Medir(s, tam);
            // A number too wide for the space shrinks proportionally, never below 14. A 150 px
            // number at size 30 against 125 px of space drops to size 25.
            if (ancho > maximo)
            {
                tam = System.Math.Max(14, (int)(tam * maximo / ancho));
                ancho = Texto.Medir(s, tam);
            }
            // t goes from 0 to 1 over 0.35 s after the last rise. Untracked indices use 99 and
            // appear settled.
            float t = System.Math.Clamp(
                (i >= 0 && i < _puntosDesde.Length ? tiempo - _puntosDesde[i] : 99f) / .35f,
                0f, 1f);
            // Bounces up to 7 px, peaking halfway, while the colour eases from 85 % white to its
            // own tone.
            float salto = System.MathF.Sin(t * System.MathF.PI) * 7f;
            var tinta = Paleta.Mezclar(color, Color.White, (1f - t) * .85f);
            // Right-aligned 8 px from the card edge and centred vertically, minus the bounce. A 1
            // px black copy is drawn first as a shadow.
            int x = (int)(caja.X + caja.Width - 8f - ancho);
            int y = (int)(caja.Y + (caja.Height - tam) / 2f - salto);
            Texto.Dibujar(s, x + 1, y + 1, tam, Paleta.ConAlfa(Color.Black, 0.6f));
            Texto.Dibujar(s, x, y, tam, tinta);
        }

        static void FranjaJugadores(Simulacion sim, Vistazo v, int ancho)
        {
            int n = sim.Jugadores.Length;
            bool esRondas = sim.Modo == ModoDeJuego.Rondas;
            // The rounds mode always lays out at least four slots and leaves a 380 px gap in the
            // middle for the clock. Other modes use exactly one slot per player and no gap.
            int franjas = esRondas ? System.Math.Max(4, n) : n;
            float anchoDelMarcador = esRondas ? 380f : 0f;
            // Card width is capped at 200 px (170 in rounds). Otherwise it shares the screen minus
            // 28 px margins and 10 px gaps. Example: 1280 px wide with 4 players gives (1280 − 56
            // − 30)/4 ≈ 298, so the cap of 200 applies.
            float wCaja = System.MathF.Min(esRondas ? 170f : 200f, (ancho - 56f - (franjas - 1) * 10f - anchoDelMarcador) / franjas);
            // The row of cards and the gap is centred. With the example above, x0 = (1280 − 830)/2
            // = 225.
            float x0 = (ancho - (franjas * wCaja + (franjas - 1) * 10f + anchoDelMarcador)) / 2f;
            for (int i = 0; i < franjas; i++)
            {
                // Only the rounds mode can have slots beyond the player count. They are drawn as
                // dim empty frames, and those in the right half skip over the clock gap.
                if (i >= n)
                {
                    var hueco = new Rectangle(x0 + i * (wCaja + 10f) + (i >= franjas / 2 ? anchoDelMarcador : 0f), 4, wCaja, 38);
                    rl.DrawRectangleRec(hueco, Paleta.ConAlfa(Color.Black, 0.25f));
                    rl.DrawRectangleLinesEx(hueco, 1, Paleta.ConAlfa(Paleta.Pared, 0.5f));
                    rl.DrawRectangle((int)hueco.X, (int)hueco.Y, 4, (int)hueco.Height, Paleta.ConAlfa(Paleta.Pared, 0.5f));
                    continue;
                }
                ref var j = ref sim.Jugadores[i];
                float xCaja = x0 + i * (wCaja + 10f) + (esRondas && i >= franjas / 2 ? anchoDelMarcador : 0f);
                var caja = new Rectangle(xCaja, 4, wCaja, 38);
                var tono = Paleta.Personaje(j.Color).Tono;
                var apagado = Paleta.ConAlfa(Paleta.Eliminado, 0.72f);
                // The own card gets a fully opaque frame unless spectating. Eliminated players
                // turn grey whatever their colour.
                var marco = j.Fuera ? apagado : Paleta.ConAlfa(tono, i == v.Yo && !v.Espectador ? 1f : .6f);
                rl.DrawRectangleRec(caja, Paleta.ConAlfa(Color.Black, 0.45f));
                // A 2 px border marks the own card only when there is a single local player who is
                // not spectating.
                rl.DrawRectangleLinesEx(caja, i == v.Yo && !v.Duo && !v.Espectador ? 2 : 1, marco);
                rl.DrawRectangle((int)caja.X, (int)caja.Y, 4, (int)caja.Height, j.Fuera ? apagado : tono);
                // Without a supplied name, the card shows "J" and the 1-based index.
                var nombre = v.Nombres != null && i < v.Nombres.Length ? v.Nombres[i] : $"J{i + 1}";
                // In rounds the name is larger, and it moves up when eliminated so "ELIMINADO"
                // fits below it.
                if (esRondas)
                    Texto.Dibujar(nombre, (int)caja.X + 10, (int)caja.Y + (j.Fuera ? 3 : 9), 20, j.Fuera ? apagado : Paleta.Texto);
                else
                    Texto.Dibujar(nombre, (int)caja.X + 10, (int)caja.Y + 4, 14, j.Fuera ? apagado : Paleta.Texto);
                // Points are tracked before drawing, so a rise in this frame starts the bounce at
                // once.
                int ranking = sim.PuntosDeRanking(i);
                SeguirPuntos(i, ranking);
                PuntosEnLaFicha(i, caja, ranking, j.Fuera ? apagado : tono,
                    (float)rl.GetTime(), j.VidasTope);
                if (j.Fuera)
                    Texto.Dibujar("ELIMINADO", (int)caja.X + 10, (int)caja.Y + (esRondas ? 26 : 22),
                        esRondas ? 9 : 11, apagado);
                else if (sim.Modo != ModoDeJuego.Rondas)
                    for (int k = 0; k < j.VidasTope; k++)
                    {
                        var r = new Rectangle(caja.X + 10 + k * 17, caja.Y + 23, 13, 10);
                        if (k < j.Vidas) rl.DrawRectangleRec(r, tono);
                        else rl.DrawRectangleLinesEx(r, 1, Paleta.ConAlfa(Paleta.TextoTenue, 0.4f));
                    }
            }
            // Draws the rounds clock in the central gap, without the team decorations.
            if (esRondas) MarcadorEquipos(sim, ancho, false);
        }

        static void ComboPropio(Simulacion sim, Vistazo v, int ancho)
        {
            ref var j = ref sim.Jugadores[v.Yo];
            // Nothing is shown without an active combo.
            if (j.Combo <= 0) return;
            // From combo 5 the label switches to the accent colour and grows from 13 to 16 px.
            bool fuerte = j.Combo >= 5;
            var c = fuerte ? Paleta.Acento : Paleta.Texto;
            string s = $"COMBO x{j.Combo}   " + sim.PuntosDeRanking(v.Yo) + " " + Idioma.Pts;
            int tam = fuerte ? 16 : 13;
            int w = Texto.Medir(s, tam);
            // Bottom-right corner, right-aligned with a 28 px margin and its baseline 6 px above
            // the screen bottom.
            Texto.Dibujar(s, ancho - 28 - w, Ui.Alto - 6 - tam, tam, c);
        }

        /// <summary>Texto centrado con contorno negro.</summary>
        static void Cartel(string texto, int ancho, int y, int tam, Color color)
        {
            int w = Texto.Medir(texto, tam);
            int x = ancho / 2 - w / 2;
            // The outline offset scales with size but is at least 2 px. A 52 px banner uses 3 px,
            // drawn at the eight positions around the text.
            int paso = System.Math.Max(2, tam / 14);
            var sombra = Paleta.ConAlfa(Color.Black, 0.85f);
            for (int dx = -paso; dx <= paso; dx += paso)
                for (int dy = -paso; dy <= paso; dy += paso)
                    if (dx != 0 || dy != 0)
                        Texto.Dibujar(texto, x + dx, y + dy, tam, sombra);
            Texto.Dibujar(texto, x, y, tam, color);
        }

        static void CartelEntreRondas(Simulacion sim, Vistazo v, int ancho, int alto)
        {
            // Ends on the highest-indexed player still in, who is announced as the round winner.
            // It stays −1 when everyone is out.
            int vivo = -1;
            for (int i = 0; i < sim.Jugadores.Length; i++)
                if (!sim.Jugadores[i].Fuera) vivo = i;
            string quien = vivo >= 0 && v.Nombres != null && vivo < v.Nombres.Length
                ? v.Nombres[vivo] : Idioma.T("JUGADOR") + " " + (vivo + 1);
            var tono = vivo >= 0 ? Paleta.Personaje(sim.Jugadores[vivo].Color).Tono : Paleta.Acento;
            // In free-for-all only the classic mode shows a score under the name.
            string marcador = sim.Modo == ModoDeJuego.Clasico ? $"{sim.Goles[0]} - {sim.Goles[1]}" : "";
            string lema = Idioma.T("GANA LA RONDA");
            if (sim.PorEquipos)
            {
                // Football credits the team that scored last. Other team modes credit the
                // surviving player's team, or team 0 when nobody survived. The index is clamped to
                // the two team colours.
                int equipo = sim.Modo == ModoDeJuego.Futbol ? sim.UltimoGol
                    : vivo < 0 ? 0 : sim.Jugadores[vivo].Equipo;
                if (equipo < 0) equipo = 0;
                var kit = Paleta.Personaje(sim.ColoresEquipo[System.Math.Clamp(equipo, 0, 1)]);
                quien = sim.Modo == ModoDeJuego.Futbol
                    ? Idioma.T("GOL DE") + " " + Idioma.T(kit.Nombre)
                    : Idioma.T("EQUIPO") + " " + Idioma.T(kit.Nombre);
                // Football announces "GOL DE" followed by the team, with no slogan after it.
                if (sim.Modo == ModoDeJuego.Futbol) lema = "";
                tono = kit.Tono;
                marcador = $"{sim.Goles[0]} - {sim.Goles[1]}";
            }
            // When the animated banner is available it replaces the plain text. The seed Ronda·31
            // + vivo + 1 changes with both round and winner.
            if (Carteles.HayBanda)
            {
                Carteles.GanaLaRonda(v.Entreacto, (quien.ToUpperInvariant() + " " + lema).Trim(), marcador, tono,
                    sim.Ronda * 31 + vivo + 1, ancho, alto);
                return;
            }
            // Plain fallback: round title, winner and optional score stacked around the screen
            // centre, each with a black outline.
            Cartel(Idioma.T("RONDA") + " " + sim.Ronda, ancho, alto / 2 - 90, 52, Paleta.Texto);
            Cartel(quien, ancho, alto / 2 - 26, 40, tono);
            float y = alto / 2f + 34f;
            if (marcador.Length > 0)
            {
                Cartel(marcador, ancho, alto / 2 + 30, 46, Paleta.Acento);
                // The "next round" line moves lower to clear the score when one is shown.
                y = alto / 2f + 92f;
            }
            // The classic mode has no "next round on its way" line.
            if (sim.Modo != ModoDeJuego.Clasico)
                Cartel(Idioma.T("RONDA") + " " + (sim.Ronda + 1) + " " + Idioma.T("EN CAMINO..."), ancho, (int)y, 18, Paleta.Texto);
        }

        /// <summary>
        /// Last combo seen per player index and the time it last increased. ComboEnCabeza uses them
        /// to time its pop.
        /// </summary>
        static readonly int[] _comboAntes = new int[8];
        static readonly float[] _comboDesde = new float[8];

        static void SeguirCombo(int i, int combo)
        {
            if (i < 0 || i >= _comboAntes.Length) return;
            // Only a higher combo restarts the pop. A reset to 0 simply records the new value.
            if (combo > _comboAntes[i]) _comboDesde[i] = (float)rl.GetTime();
            _comboAntes[i] = combo;
        }

        static void ComboEnCabeza(int i, Vector2 p, int combo, float tiempo, bool conFlecha)
        {
            // Local copy with the same 0.42 s as the class constant.
            const float EntradaDura = 0.42f;
            // Size growth stops at combo 12. fuerza runs from 0 at combo 2 to 1 at combo 10: combo
            // 6 gives 0.5.
            int tam = System.Math.Min(combo, 12);
            float fuerza = System.Math.Clamp((combo - 2) / 8f, 0f, 1f);
            float t = System.Math.Clamp(
                (i >= 0 && i < _comboDesde.Length ? tiempo - _comboDesde[i] : 99f) / EntradaDura,
                0f, 1f);
            // Damped spring: the scale starts at 1.85, overshoots below 1, is floored at 0.7 and
            // settles at 1. Settled size is 16 + 2·min(combo, 12), so combo 6 is 28 px.
            float esc = 1f + 0.85f * System.MathF.Exp(-t * 5.5f) * System.MathF.Cos(t * 11f);
            if (esc < 0.7f) esc = 0.7f;
            float grande = (16 + tam * 2) * esc;

            // El color se enciende con los combos buenos: blanco → rojo → dorado.
            Color color;
            // From combo 8 the colour is gold flashing up to 55 % toward white.
            if (combo >= 8)
            {
                float destello = 0.5f + 0.5f * System.MathF.Sin(tiempo * 9f);
                color = Paleta.Mezclar(Paleta.Oro, Color.White, destello * 0.55f);
            }
            else if (combo >= 5) color = Paleta.Mezclar(Paleta.Acento, new Color(255, 70, 40, 255), (combo - 5) / 3f);
            else if (combo >= 3) color = Paleta.Mezclar(Color.White, Paleta.Acento, (combo - 2) / 2f);
            else color = Color.White;

            // El combo vibra más y bambolea más cuanto más grande.
            var temblor = Carteles.Temblor(tiempo, .6f + fuerza * 3.2f, i * 0.37f);
            // Sway amplitude grows from 2 to 11 with fuerza and the sway speeds up. The index
            // offsets the phase so neighbouring players do not sway in step.
            float ladeo = System.MathF.Sin(tiempo * (4f + fuerza * 5f) + i) * (2f + fuerza * 9f);
            // The label is raised an extra 24 px for the own player, clearing the arrow drawn over
            // the name.
            float y0 = conFlecha ? 24 : 5;
            var centro = new Vector2(p.X, p.Y - 26f - y0 - grande * 0.5f) + temblor;

            // Halo tenue en los combos largos.
            if (combo >= 5)
            {
                // Two translucent discs, whose alpha pulses with a 7 rad/s sine, sit behind long
                // combos. Radii scale with the label size and fuerza.
                float r = grande * (.9f + fuerza * .5f);
                float pulso = 0.75f + 0.25f * System.MathF.Sin(tiempo * 7f);
                rl.DrawCircleV(centro, r * 1.25f, Paleta.ConAlfa(color, .1f * pulso));
                rl.DrawCircleV(centro, r * .8f, Paleta.ConAlfa(color, .16f * pulso));
            }
            Carteles.TextoGrueso("x" + combo, centro, grande,
                new Pinta(color, Paleta.Mezclar(color, Color.Black, .78f)), giro: ladeo);
        }

        /// <summary>
        /// _vidaDesde drives the Rebote scale of the own player's markers after the life piece is
        /// revealed. The other two timestamps time the Resplandor glows. All start at −99 so
        /// nothing plays before a reveal.
        /// </summary>
        static float _vidaDesde = -99f, _brilloVida = -99f, _brilloDash = -99f;
        /// <summary>
        /// Per player index: the time the dash last became ready, and whether it was ready last
        /// frame. Together they detect the rising edge that starts the icon pop.
        /// </summary>
        static readonly float[] _dashDesde = new float[8];
        static readonly bool[] _dashAntes = new bool[8];
        static void Resplandor(Vector2 centro, float t, float radio)
        {
            const float DuracionBrillo = 1.8f;
            // Only plays during the first 1.8 s. A negative t, a start time in the future, draws
            // nothing.
            if (t < 0 || t >= DuracionBrillo) return;
            // Alpha falls linearly from 0.5 to 0 as t goes from 0 to 1.8 s.
            float a = 0.5f * (1f - t / DuracionBrillo);
            rl.DrawCircleGradient((int)centro.X, (int)centro.Y, radio,
                Paleta.ConAlfa(Color.White, a), Paleta.ConAlfa(Color.White, 0f));
        }

        /// <summary>
        /// Lo que el jugador aprendió a mirar se le revela con un destello: su vida, su dash y su parry.
        /// </summary>
        public static void Revelar(Tutorial.PiezaHud pieza, int yo)
        {
            float t = (float)rl.GetTime();
            // The life reveal sets global timers whatever yo is. Dash and parry need yo inside the
            // eight tracked slots.
            if ((pieza & Tutorial.PiezaHud.Vida) != 0) { _vidaDesde = t; _brilloVida = t; }
            if (yo < 0 || yo >= _dashDesde.Length) return;
            // Flags can combine, so one call can reveal several pieces. The parry only restarts
            // its icon pop and gets no glow.
            if ((pieza & Tutorial.PiezaHud.Dash) != 0) { _dashDesde[yo] = t; _brilloDash = t; }
            if ((pieza & Tutorial.PiezaHud.Parry) != 0) _parryDesde[yo] = t;
        }

        /// <summary>La burbuja no aparece de golpe — crece con un rebote amortiguado.</summary>
        static float Rebote(float t)
        {
            // Outside the first 0.45 s the scale is exactly 1, so old or future start times leave
            // markers untouched.
            if (t < 0 || t >= 0.45f) return 1f;
            float q = t / 0.45f;
            // Grows from 0.40 to 1.28 over the first third (0.15 s), then settles linearly back to
            // 1.0. At t = 0.3 s it returns about 1.14.
            if (q < 0.33f) return 0.40f + 0.88f * (q / 0.33f);
            return 1.28f - 0.28f * ((q - 0.33f) / 0.67f);
        }

        /// <summary>
        /// Per player index: the time parry last became ready, and whether it was ready last frame.
        /// </summary>
        static readonly float[] _parryDesde = new float[8];
        static readonly bool[] _parryAntes = new bool[8];

        /// <summary>
        /// Extra dash charges seen last frame, which charge slot was just spent, and when.
        /// Flotantes uses them to draw a fading icon where the spent charge was.
        /// </summary>
        static readonly int[] _dashCargasAntes = new int[8];
        static readonly int[] _dashGastado = new int[8];
        static readonly float[] _dashGastoDesde = new float[8];

        static void IconoDash(Vector2 c, Color tono, float desde, float alfa = 1f)
        {
            // Nace con un empuje y se acomoda solo.
            float u = System.Math.Clamp(desde / 0.45f, 0f, 1f);
            // Spring scale starts at 2.05, dips and is floored at 0.65, and settles at 1. The 1.24
            // factor sets the icon's base size.
            float esc = 1f + 1.05f * System.MathF.Exp(-u * 5.5f) * System.MathF.Cos(u * 11f);
            if (esc < 0.65f) esc = 0.65f;
            float s = esc * 0.62f * 2f;
            float H = 5f * s, W = 4f * s;
            float Grueso = 2.6f * s;
            var tinta0 = alfa < 1f ? Paleta.ConAlfa(tono, alfa) : tono;
            var contorno = Paleta.ConAlfa(Color.Black, 0.9f * alfa);
            // Primero el marco negro y el color encima.
            for (int pasada = 0; pasada < 2; pasada++)
            {
                var tinta = pasada == 0 ? contorno : tinta0;
                float g = pasada == 0 ? Grueso + 3 : Grueso;
                for (int rayo = 0; rayo < 2; rayo++)
                {
                    // Two chevrons, 5 units apart. Each is two strokes meeting at a point W to the
                    // right, halfway down its height of 2H.
                    float x0 = c.X + (-4.5f + rayo * 5f) * s;
                    rl.DrawLineEx(new Vector2(x0, c.Y - H), new Vector2(x0 + W, c.Y), g, tinta);
                    rl.DrawLineEx(new Vector2(x0 + W, c.Y), new Vector2(x0, c.Y + H), g, tinta);
                }
            }
        }

        static void IconoParry(Vector2 c, Color tono, DatosJugador j, float desde)
        {
            // Bloqueando: la V crece y se ilumina blanca.
            bool bloqueando = j.BloqueoRestante > 0f;
            // Same spring pop as IconoDash, over 0.45 s.
            float u = System.Math.Clamp(desde / 0.45f, 0f, 1f);
            float esc = 1f + 1.05f * System.MathF.Exp(-u * 5.5f) * System.MathF.Cos(u * 11f);
            if (esc < 0.65f) esc = 0.65f;
            // k is the fraction of block time remaining. While blocking the icon grows by up to 55
            // % and turns white, then shrinks back as the block runs out.
            float k = bloqueando ? j.BloqueoRestante / Ajustes.DuracionBloqueo : 0f;
            float s = esc * (1f + .55f * k);
            var tinta = bloqueando ? Color.White : tono;
            var contorno = Paleta.ConAlfa(Color.Black, 0.9f);
            // A white disc behind the icon, shrinking and fading with k, marks an active block.
            if (bloqueando) rl.DrawCircleV(c, 13f * s * k, Paleta.ConAlfa(Color.White, 0.22f * k));
            // Primero el marco negro y los trazos encima.
            var arriba = c + new Vector2(-4.8f, -5.2f) * s;
            var arribaDer = c + new Vector2(4.8f, -5.2f) * s;
            var abajoIzq = c + new Vector2(-4.8f, .4f) * s;
            var abajoDer = c + new Vector2(4.8f, .4f) * s;
            var tope = c + new Vector2(0, 6.2f) * s;
            float G = 2.6f * s;
            for (int pasada = 0; pasada < 2; pasada++)
            {
                var trazo = pasada == 0 ? contorno : tinta;
                float g = pasada == 0 ? G + 3 : G;
                rl.DrawLineEx(arriba, arribaDer, g, trazo);
                rl.DrawLineEx(arriba, abajoIzq, g, trazo);
                rl.DrawLineEx(arribaDer, abajoDer, g, trazo);
                rl.DrawLineEx(abajoIzq, tope, g, trazo);
                rl.DrawLineEx(abajoDer, tope, g, trazo);
            }
        }

        static void BarritaVida(Vector2 centro, DatosJugador j)
        {
            // A 56 px bar centred on the anchor, with a 60×11 dark backing 2 px wider on each
            // side.
            float x = centro.X - 28f, y = centro.Y - 8;
            rl.DrawRectangleRec(new Rectangle(x - 2, y - 2, 60, 11), Paleta.ConAlfa(Color.Black, 0.6f));
            // Segments share 56 px with 2 px gaps. With 3 lives each is (56 − 4)/3 ≈ 17.3 px.
            float w = (56 - 2 * (j.VidasTope - 1)) / (float)j.VidasTope;
            for (int k = 0; k < j.VidasTope; k++)
                rl.DrawRectangleRec(new Rectangle(x + k * (w + 2), y, w, 7),
                    k < j.Vidas ? Paleta.Personaje(j.Color).Tono : Paleta.ConAlfa(Color.White, 0.12f));
            // A thin white strip under the lives shrinks with the remaining post-hit immunity.
            if (j.Inmunidad > 0)
            {
                float e = j.Inmunidad / Ajustes.InmunidadTrasGolpe;
                rl.DrawRectangleRec(new Rectangle(x, y + 7 + 1, 56 * e, 2), Paleta.ConAlfa(Color.White, 0.8f));
            }
        }

        static void BarraVidas(Vector2 origen, DatosJugador j, string titulo, bool derecha)
        {
            // Title sits at the origin. With derecha the whole group is mirrored so it grows
            // leftward from the right edge.
            var tono = Paleta.Personaje(j.Color).Tono;
            int w = Texto.Medir(titulo, 14);
            float x = derecha ? origen.X - w : origen.X;
            Texto.Dibujar(titulo, (int)x, (int)origen.Y + 6, 14, Paleta.TextoTenue);
            float cx = derecha ? origen.X - w - 12 : origen.X + w + 12;
            int cuadro = 22;
            for (int i = 0; i < j.VidasTope; i++)
            {
                // 22 px squares every 28 px, extending away from the title on each side.
                float px = derecha ? cx - cuadro - i * 28f : cx + i * 28f;
                var r = new Rectangle(px, origen.Y, cuadro, cuadro);
                bool vivo = i < j.Vidas;
                rl.DrawRectangleRec(r, vivo ? tono : Paleta.ConAlfa(Color.White, 0.08f));
                rl.DrawRectangleLinesEx(r, 2, vivo ? Paleta.Mezclar(tono, Color.White, .4f) : Paleta.TextoTenue);
            }
            if (j.Inmunidad > 0)
            {
                // Immunity strip under the squares, as wide as the squares row (28 px each minus
                // the last 6 px gap), scaled by the remaining fraction.
                float f = j.Inmunidad / Ajustes.InmunidadTrasGolpe;
                float ancho = j.VidasTope * 28f - 6;
                rl.DrawRectangleRec(new Rectangle(derecha ? cx - ancho : cx, origen.Y + cuadro + 4, ancho * f, 4),
                    Paleta.ConAlfa(Color.White, 0.7f));
            }
        }

        /// <summary>Carga del dash como barra fina.</summary>
        static void BarraDash(DatosJugador j, Rectangle caja, bool derecha)
        {
            // Fraction of the dash cooldown done: 1 when ready, otherwise rising from 0 as the
            // cooldown counts down.
            float listo = j.EsquiveEnfriamiento <= 0 ? 1f
                : 1f - j.EsquiveEnfriamiento / Ajustes.EnfriamientoEsquive;
            var tono = Paleta.Personaje(j.Color).Tono;
            rl.DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, 0.10f));
            float w = caja.Width * listo;
            // With derecha the fill grows from the right edge, so it mirrors the opposite side.
            rl.DrawRectangleRec(new Rectangle(derecha ? caja.X + caja.Width - w : caja.X, caja.Y, w, caja.Height),
                listo >= 1 ? tono : Paleta.ConAlfa(tono, 0.4f));
            int ancho = Texto.Medir("DASH", 12);
            Texto.Dibujar("DASH", (int)(derecha ? caja.X + caja.Width + 10 : caja.X - ancho - 10), (int)caja.Y - 3, 12,
                listo >= 1 ? Paleta.TextoTenue : Paleta.ConAlfa(Paleta.TextoTenue, .45f));
            // El parry con su propio tono en la punta lejana.
            var punta = new Vector2(derecha ? caja.X - 24 : caja.X + caja.Width + 24, caja.Y + caja.Height * .5f);
            if (j.Armado)
            {
                // An armed player shows the parry icon only when it is ready or a block is active.
                // desde 99 shows it settled, with no pop.
                if (j.BloqueoEnfriamiento <= 0 || j.BloqueoRestante > 0)
                    IconoParry(punta, Paleta.Personaje(j.Color).Tono, j, 99f);
            }
            if (!j.Armado) SinCuchillo(j, punta);
        }

        /// <summary>Aviso de que el jugador está desarmado: un cuchillo tachado que late.</summary>
        static void SinCuchillo(DatosJugador j, Vector2 centro)
        {
            // Eliminated players get no warning either.
            if (j.Armado || j.Fuera) return;
            float latido = 0.5f + 0.5f * System.MathF.Sin((float)rl.GetTime() * 6.5f);
            var tinta = Paleta.ConAlfa(Paleta.Peligro, 0.65f + 0.35f * latido);
            // A faint danger-coloured disc breathes behind the icon, with radius 11 to 13 px.
            rl.DrawCircleV(centro, 11f + latido * 2, Paleta.ConAlfa(Paleta.Peligro, 0.16f * latido));
            var pomo = centro + new Vector2(5.5f, -6.5f);
            var guarda = centro + new Vector2(-1.5f, .5f);
            var punta = centro + new Vector2(-5.5f, 4.5f);
            // Thick handle from guard to pommel, thinner blade toward the lower left, and one
            // diagonal slash across the whole icon.
            rl.DrawLineEx(guarda, pomo, 3.4f, tinta);
            rl.DrawLineEx(punta, guarda, 2.2f, Paleta.ConAlfa(Paleta.Texto, .55f + .35f * latido));
            rl.DrawLineEx(centro + new Vector2(-8f, -8f), centro + new Vector2(8f, 8f), 2.6f, tinta);
        }

        /// <summary>
        /// Compares RGB only, so two colours differing only in alpha count as equal.
        /// </summary>
        static bool MismoColor(Color a, Color b) => a.R == b.R && a.G == b.G && a.B == b.B;
        static bool EsClaro(Color c) => c.R >= 190 && c.G >= 190 && c.B >= 190;

        /// <summary>
        /// Public entry that draws the countdown alone at the current screen size.
        /// </summary>
        public static void SoloCuentaRegresiva(Simulacion sim, Vistazo v)
        {
            CuentaRegresiva(sim, v, Ui.Ancho, Ui.Alto);
        }

        static void CuentaRegresiva(Simulacion sim, Vistazo v, int ancho, int alto)
        {
            // El "0" no se muestra: la cuenta termina en "YA".
            int n = (int)MathF.Ceiling(sim.Reloj);
            string s = n > 0 ? n.ToString() : "YA";
            float u = System.Math.Clamp(n - sim.Reloj, 0f, 1f);
            if (Carteles.HayContador)
            {
                // The two colours are the team colours in team modes, otherwise players 0 and 1. A
                // lone player reuses index 0 for both.
                var rojo = sim.PorEquipos && sim.ColoresEquipo.Length > 0
                    ? Paleta.Personaje(sim.ColoresEquipo[0]).Tono
                    : Paleta.Personaje(sim.Jugadores[0].Color).Tono;
                var azul = sim.PorEquipos && sim.ColoresEquipo.Length > 1
                    ? Paleta.Personaje(sim.ColoresEquipo[1]).Tono
                    : Paleta.Personaje(sim.Jugadores[System.Math.Min(1, sim.Jugadores.Length - 1)].Color).Tono;
                // Identical colours would blend together, so the second becomes black on light
                // colours and white otherwise.
                if (MismoColor(rojo, azul)) azul = EsClaro(rojo) ? Color.Black : Color.White;
                // Stays 0 until the last 0.34 s, then ramps to 1 as Reloj reaches 0.
                float escala = sim.Reloj < .34f ? 1f - System.Math.Clamp(sim.Reloj / .34f, 0f, 1f) : 0f;
                // The seed Ronda·13 + n changes with both round and number.
                Carteles.Contador(s, u, rojo, azul, escala, sim.Ronda * 13 + n, ancho, alto);
            }
            else
            {
                int w = Texto.Medir(s, 140);
                Texto.Dibujar(s, ancho / 2 - w / 2, alto / 2 - 90, 140, Paleta.ConAlfa(Paleta.Texto, 0.9f));
            }
            // The help line only shows with the plain fallback countdown.
            if (string.IsNullOrEmpty(v.Ayuda)) return;
            if (Carteles.HayContador) return;
            int w0 = Texto.Medir(v.Ayuda, 18);
            Texto.Dibujar(v.Ayuda, ancho / 2 - w0 / 2, alto / 2 + 70, 18, Paleta.TextoTenue);
        }

        /// <summary>
        /// Frames drawn since the current showing of the final screen began.
        /// </summary>
        public static int CuadrosDeCampeon { get; private set; }
        /// <summary>
        /// Frames drawn on the losers' page since PasarAlPerdedor.
        /// </summary>
        public static int CuadrosDePerdedor { get; private set; }
        /// <summary>
        /// Bottom edge of the final panel, without the page slide offset, so layout below it does
        /// not move during the transition. It is −1 until the panel is first drawn.
        /// </summary>
        public static float AbajoDelCampeon { get; private set; } = -1f;

        /// <summary>Pasa la pantalla final del campeón a la de los perdedores.</summary>
        public static void PasarAlPerdedor()
        {
            // Only moves forward from the champion page, and only when the last Campeon frame
            // found losers.
            if (PaginaFinal != 0 || !HayPerdedores) return;
            PaginaFinal = 1;
            CambioFinalDesde = rl.GetTime();
            CuadrosDePerdedor = 0;
            Sonidos.Reproducir("elegir");
        }

        static List<int> Perdedores(Simulacion sim)
        {
            var lista = new List<int>();
            // Without a winner there are no losers.
            if (sim.Ganador < 0) return lista;
            if (sim.PorEquipos)
            {
                // In team modes Ganador is compared with each player's team. Up to three players
                // of any other team are listed, in index order.
                for (int i = 0; i < sim.Jugadores.Length && lista.Count < 3; i++)
                    if (sim.Jugadores[i].Equipo != sim.Ganador) lista.Add(i);
                return lista;
            }
            var resto = new List<int>();
            if (sim.Modo == ModoDeJuego.Rondas)
            {
                // Rounds mode: everyone off the points podium, best points first.
                var podio = TresDelPodio(sim);
                for (int i = 0; i < sim.Jugadores.Length; i++)
                    if (!podio.Contains(i)) resto.Add(i);
                resto.Sort((a, b) => sim.PuntosDeRanking(b).CompareTo(sim.PuntosDeRanking(a)));
            }
            else if (sim.Modo == ModoDeJuego.Supervivencia)
            {
                for (int i = 0; i < sim.Jugadores.Length; i++)
                {
                    int puesto = sim.Jugadores[i].Puesto;
                    // Survival: places after third, plus players without a place (0). Sorting
                    // treats 0 as 99, so unplaced players come last.
                    if (puesto > 3 || puesto == 0) resto.Add(i);
                }
                resto.Sort((a, b) =>
                {
                    int pa = sim.Jugadores[a].Puesto == 0 ? 99 : sim.Jugadores[a].Puesto;
                    return pa.CompareTo(sim.Jugadores[b].Puesto == 0 ? 99 : sim.Jugadores[b].Puesto);
                });
            }
            else
            {
                // Other modes: everyone but the winner, best points first. Ties keep no guaranteed
                // order because List.Sort is not stable.
                for (int i = 0; i < sim.Jugadores.Length; i++)
                    if (i != sim.Ganador) resto.Add(i);
                resto.Sort((a, b) => sim.PuntosDeRanking(b).CompareTo(sim.PuntosDeRanking(a)));
            }
            // The list is capped at three to match the card layout.
            for (int i = 0; i < resto.Count && i < 3; i++) lista.Add(resto[i]);
            return lista;
        }

        static List<int> TresDelPodio(Simulacion sim)
        {
            var lista = new List<int>();
            if (sim.Modo == ModoDeJuego.Rondas)
            {
                // Rounds mode ranks everybody by points, highest first.
                for (int i = 0; i < sim.Jugadores.Length; i++) lista.Add(i);
                lista.Sort((a, b) => sim.PuntosDeRanking(b).CompareTo(sim.PuntosDeRanking(a)));
            }
            else
            {
                // Other modes take, for each place 1 to 3, the first player holding it. A missing
                // place is skipped, so the list can be shorter than three.
                for (int puesto = 1; puesto <= 3; puesto++)
                    for (int i = 0; i < sim.Jugadores.Length; i++)
                        if (sim.Jugadores[i].Puesto == puesto)
                        {
                            lista.Add(i);
                            break;
                        }
            }
            return lista.Count <= 3 ? lista : lista.GetRange(0, 3);
        }

        static bool ConPodio(Simulacion sim) =>
            sim.Modo == ModoDeJuego.Supervivencia || sim.Modo == ModoDeJuego.Rondas;

        /// <summary>
        /// Counts players with strictly more points, so ties share a place. Points 10, 10, 5 give
        /// places 1, 1, 3.
        /// </summary>
        static int PuestoPorPuntos(Simulacion sim, int quien)
        {
            int puesto = 1;
            for (int i = 0; i < sim.Jugadores.Length; i++)
                if (sim.PuntosDeRanking(i) > sim.PuntosDeRanking(quien)) puesto++;
            return puesto;
        }

        static int PuestoDe(Simulacion sim, int puesto)
        {
            for (int i = 0; i < sim.Jugadores.Length; i++)
                if (sim.Jugadores[i].Puesto == puesto) return i;
            return -1;
        }

        static string NombreDe(Vistazo v, int i)
        {
            // Missing or empty names fall back to "JUGADOR" and the 1-based index. Real names are
            // shown upper-cased.
            if (v.Nombres == null || i >= v.Nombres.Length || v.Nombres[i].Length <= 0)
                return Idioma.T("JUGADOR") + " " + (i + 1);
            return v.Nombres[i].ToUpperInvariant();
        }

        public static int PuntosDeLaPartida(int toques, int goles, int comboMax, bool gano = true) =>
            Ajustes.PuntosDeRanking(toques, goles, comboMax, gano);

        static void Campeon(Simulacion sim, Vistazo v, int ancho, int alto)
        {
            // The winner index is clamped into the player array, so a negative Ganador shows
            // player 0.
            int ganador = System.Math.Clamp(sim.Ganador, 0, sim.Jugadores.Length - 1);
            ref var campeon = ref sim.Jugadores[ganador];
            string nombre = NombreDe(v, ganador);
            var tono = Paleta.Personaje(campeon.Color).Tono;
            double ahora = rl.GetTime();
            // A gap of more than 0.25 s since the last call counts as a new showing. The clock,
            // frame counts and page all reset to the champion page.
            if (ahora - _ultimaVezCampeon > 0.25)
            {
                _relojCampeon = 0f;
                CuadrosDeCampeon = 0;
                PaginaFinal = 0;
                CuadrosDePerdedor = 0;
            }
            else
            {
                _relojCampeon += rl.GetFrameTime();
                CuadrosDeCampeon++;
                if (PaginaFinal == 1) CuadrosDePerdedor++;
            }
            _ultimaVezCampeon = ahora;
            float reloj = _relojCampeon;
            var perdedores = Perdedores(sim);
            // Recomputed every frame, so PasarAlPerdedor always sees the current result.
            HayPerdedores = perdedores.Count > 0;
            float relojFondo = reloj;
            float desdeCambio = (float)(ahora - CambioFinalDesde);
            // For the first 0.38 s after the switch the champion page plays out. After that the
            // losers' page is shown.
            bool saliendo = PaginaFinal == 1 && desdeCambio < SalidaDura;
            bool perdedor = PaginaFinal == 1 && !saliendo;
            float mezcla = PaginaFinal == 1 ? System.Math.Clamp(desdeCambio / (SalidaDura + EntradaDura), 0f, 1f) : 0f;
            // Smoothstep of the transition over 0.8 s. At 0.4 s it is exactly 0.5.
            mezcla = mezcla * mezcla * (3f - 2f * mezcla);
            // The panel slides up to 22 px upward while leaving. The losers' page then starts 22
            // px low and eases up into place.
            float corrimiento = saliendo ? -(desdeCambio / SalidaDura) * 22f
                : perdedor ? (1f - Suave(desdeCambio - SalidaDura, EntradaDura)) * 22f : 0f;
            // While leaving, the clock runs backward from 2.2 s to 0, so the entrance animations
            // visibly play in reverse. The losers' page restarts its clock at 0.
            if (saliendo) reloj = 2.2f * (1f - desdeCambio / SalidaDura);
            else if (perdedor) reloj = desdeCambio - SalidaDura;
            var tonoGanador = tono;
            // Losers' tone: silver when there are none, the other team's colour in team modes,
            // otherwise the first loser's colour.
            Color tonoPerdedor = perdedores.Count == 0 ? Paleta.Plata
                : sim.PorEquipos ? Paleta.Personaje(sim.ColoresEquipo[1 - sim.Ganador]).Tono
                : Paleta.Personaje(sim.Jugadores[perdedores[0]].Color).Tono;
            if (perdedor) tono = tonoPerdedor;
            int equipo = perdedor ? 1 - sim.Ganador : sim.Ganador;
            // General fade-in of the panel, halo and names over the first 0.4 s.
            float pop = System.MathF.Min(1f, reloj / 0.4f);

            var fichas = new List<int>();
            // Cards come from the losers on the losers' page. On the champion page they are the
            // winning team's players (up to three) in team modes, plus the podium in podium modes.
            if (perdedor) fichas.AddRange(perdedores);
            else if (sim.PorEquipos)
                for (int i = 0; i < sim.Jugadores.Length && fichas.Count < 3; i++)
                    if (sim.Jugadores[i].Equipo == sim.Ganador) fichas.Add(i);
            if (!perdedor && ConPodio(sim)) fichas.AddRange(TresDelPodio(sim));
            // If nothing else applies, the winner alone gets a card.
            if (fichas.Count == 0) fichas.Add(ganador);
            while (FichasForzadas > fichas.Count && fichas.Count < 3)
                fichas.Add(fichas.Count % sim.Jugadores.Length);

            int cuantos = fichas.Count;
            // A podium only appears on the champion page, in a podium mode, with exactly three
            // cards. Team modes with three cards sort them by points.
            bool podio = !perdedor && ConPodio(sim) && cuantos == 3;
            bool trio = sim.PorEquipos && cuantos == 3;
            if (trio) fichas.Sort((a, b) => sim.PuntosDeRanking(b).CompareTo(sim.PuntosDeRanking(a)));
            bool enPodio = podio | trio;
            // Second, first, third: the best card stands in the middle, drawn 9.48 % larger while
            // the sides shrink to 92 %.
            var orden = enPodio ? new List<int> { fichas[1], fichas[0], fichas[2] } : fichas;
            float escMayor = enPodio ? 1.0948001f : 1f;

            var podioReal = TresDelPodio(sim);
            int[] tres =
            {
                podioReal.Count > 0 ? podioReal[0] : -1,
                podioReal.Count > 1 ? podioReal[1] : -1,
                podioReal.Count > 2 ? podioReal[2] : -1
            };
            // With three real places the frame uses all three colours. Each colour drifts toward
            // the losers' tone as the page changes.
            if (ConPodio(sim) && tres[0] >= 0 && tres[1] >= 0 && tres[2] >= 0)
                Carteles.MarcoFinal(relojFondo,
                    Paleta.Mezclar(Paleta.Personaje(sim.Jugadores[tres[0]].Color).Tono, tonoPerdedor, mezcla),
                    Paleta.Mezclar(Paleta.Personaje(sim.Jugadores[tres[1]].Color).Tono, tonoPerdedor, mezcla),
                    Paleta.Mezclar(Paleta.Personaje(sim.Jugadores[tres[2]].Color).Tono, tonoPerdedor, mezcla),
                    ancho, alto, 1f);
            else
                Carteles.MarcoFinal(relojFondo, Paleta.Mezclar(tonoGanador, tonoPerdedor, mezcla), ancho, alto, 1f);

            bool apretado = cuantos > 1;
            bool dos = cuantos == 2;
            bool varios = cuantos >= 3 && !podio;
            // Sizes come from four layouts: podium, two cards, three or more without a podium, or
            // a single card.
            int tamRotulo = podio ? 47 : apretado ? 34 : 38;
            int tamTitulo = podio ? 65 : apretado ? 50 : 56;
            int tamNombre = podio ? 20 : dos ? 26 : varios ? 22 : 30;
            int tamQue = podio ? 13 : dos ? 18 : varios ? 15 : 22;
            int tamCifra = podio ? 26 : dos ? 36 : varios ? 30 : 46;
            float anchoVitrina = podio ? 152f : dos ? 210f : varios ? 176f : 244f;
            float altoVitrina = podio ? 168f : dos ? 220f : varios ? 196f : 268f;
            float renglon = podio ? 30f : dos ? 40f : varios ? 36f : 48f;
            float separacion = podio ? 28f : dos ? 36f : varios ? 24f : 30f;
            float anchoColumna = podio ? 196f : dos ? 300f : varios ? 200f : 400f;
            // Total width is the sum of the scaled columns plus the gaps. Podium: 2·196·0.92 +
            // 196·1.0948 + 2·28 ≈ 631 px.
            float anchoTotal = separacion * (cuantos - 1);
            for (int k = 0; k < cuantos; k++) anchoTotal += anchoColumna * Escala(k);
            float margen = apretado ? 18f : 34f;
            // Height stacks the title, a gap, the tallest showcase, 12 px, the name row (or 18
            // px), and four stat rows at the largest scale.
            float altoTotal = tamTitulo + (podio ? 44f : 10f) + altoVitrina * escMayor + 12f
                + (apretado ? tamNombre * escMayor + 14f : 18f) + renglon * escMayor * 4f;
            // The panel is centred, lifted 34 px, and offset by the page slide. Its height adds
            // 1.6 gaps of padding.
            var marco = new Rectangle(ancho / 2f - anchoTotal / 2f - margen, alto / 2f - altoTotal / 2f - 34f + corrimiento,
                anchoTotal + margen * 2f, altoTotal + separacion * 1.6f);
            AbajoDelCampeon = marco.Y - corrimiento + marco.Height;
            rl.DrawRectangleRec(marco, Paleta.ConAlfa(Carteles.FondoDelMarco, pop));
            float pulso = 0.5f + 0.5f * System.MathF.Sin(reloj * 4.2f);

            string titular;
            // Team modes title the team. Otherwise the losers' page names a single loser, or
            // leaves the name empty for several.
            if (sim.PorEquipos && equipo >= 0 && equipo < sim.ColoresEquipo.Length)
                titular = Idioma.T("EQUIPO") + " " + Idioma.T(Paleta.Personaje(sim.ColoresEquipo[equipo]).Nombre).ToUpperInvariant();
            else
                titular = perdedor && fichas.Count == 1 ? NombreDe(v, fichas[0]) : perdedor ? "" : nombre;
            // With no name, "PERDEDORES" stands alone. The trailing space in the other labels
            // separates them from the name.
            string rotulo = perdedor ? titular.Length > 0 ? "PERDEDOR " : "PERDEDORES" : "GANADOR ";
            string nombreGrande = perdedor ? titular : titular + "!";
            float wRotulo = Carteles.AnchoDe(rotulo, tamRotulo, Carteles.GrosorPara(tamRotulo));
            float wNombre = Carteles.AnchoDe(nombreGrande, tamTitulo, Carteles.GrosorPara(tamTitulo));
            float cabe = marco.Width - margen * 2f;
            // If label and name do not fit, both shrink by the same ratio, with floors of 20 and
            // 30. Example: 800 px of text in 600 px of space gives f = 0.75, so 47 becomes 35 and
            // 65 becomes 48.
            if (wRotulo + wNombre > cabe)
            {
                float f = cabe / (wRotulo + wNombre);
                tamRotulo = System.Math.Max(20, (int)(tamRotulo * f));
                tamTitulo = System.Math.Max(30, (int)(tamTitulo * f));
                wRotulo = Carteles.AnchoDe(rotulo, tamRotulo, Carteles.GrosorPara(tamRotulo));
                wNombre = Carteles.AnchoDe(nombreGrande, tamTitulo, Carteles.GrosorPara(tamTitulo));
            }
            float xTitulo = ancho / 2f - (wRotulo + wNombre) / 2f;
            float yTitulo = marco.Y + separacion * 0.8f;
            // The title row sways ±1.1° and floats ±4.5 px. Girar rotates each part about the
            // screen-centre axis so both words tilt together.
            float grados = System.MathF.Sin(reloj * 0.7f) * 1.1f;
            float flote = System.MathF.Sin(reloj * 1.1f) * 4.5f;
            float rad = grados * System.MathF.PI / 180f;
            float cos = System.MathF.Cos(rad);
            float sin = System.MathF.Sin(rad);
            float yEje = yTitulo + tamTitulo * 0.5f + flote;
            var eje = new Vector2(ancho / 2f, yEje);

            // The label eases in from 0.15 s and the name from 0.45 s, each over 0.3 s.
            float entraRotulo = Suave(reloj - 0.15f, 0.3f);
            if (entraRotulo > 0f)
            {
                var metalRotulo = perdedor ? Paleta.Plata : Paleta.Oro;
                var brillo = Paleta.ConAlfa(metalRotulo, 0.82f + 0.18f * pulso);
                Carteles.TextoGrueso(rotulo, Girar(new Vector2(xTitulo + wRotulo / 2f, yEje)), tamRotulo,
                    new Pinta(brillo, Paleta.Mezclar(metalRotulo, Color.Black, 0.7f)), entraRotulo, -1, grados);
            }
            float entraNombre = Suave(reloj - 0.45f, 0.3f);
            if (entraNombre > 0f)
            {
                // The name drops 26 px into place, then flashes white, fading out between 0.75 s
                // and 1.05 s.
                float destello = System.Math.Clamp(1f - (reloj - 0.75f) / 0.3f, 0f, 1f);
                var pos = Girar(new Vector2(xTitulo + wRotulo + wNombre / 2f, yEje - (1f - entraNombre) * 26f));
                var tinta = Paleta.Mezclar(tono, Color.White, destello * 0.85f);
                Carteles.TextoGrueso(nombreGrande, pos, tamTitulo,
                    new Pinta(tinta, Paleta.Mezclar(tono, Color.Black, 0.72f)), entraNombre, -1, grados);
            }

            float yCeldas = yTitulo + tamTitulo + (podio ? 48f : 14f);
            float x0 = ancho / 2f - anchoTotal / 2f;
            for (int columna = 0; columna < cuantos; columna++)
            {
                int quien = orden[columna];
                ref var j = ref sim.Jugadores[quien];
                float esc = Escala(columna);
                float wCol = anchoColumna * esc;
                float wVitrina = anchoVitrina * esc;
                float hVitrina = altoVitrina * esc;
                float hRenglon = renglon * esc;
                int tamNom = (int)System.MathF.Round(tamNombre * esc);
                int tQue = (int)System.MathF.Round(tamQue * esc);
                int tCifra = (int)System.MathF.Round(tamCifra * esc);
                float x = x0;
                // Column x is the left edge plus all earlier scaled columns and gaps.
                for (int k = 0; k < columna; k++) x += anchoColumna * Escala(k) + separacion;
                float centro = x + wCol / 2f;
                var tonoJ = Paleta.Personaje(j.Color).Tono;
                // Rounds mode ranks by points, ties included. Other modes use the place the
                // simulation stored.
                int puesto = sim.Modo == ModoDeJuego.Rondas ? PuestoPorPuntos(sim, quien) : j.Puesto;
                // Silver on the losers' page and gold without a podium. On a podium each card gets
                // its medal colour, with gold for places that have no medal.
                Color metal = perdedor ? Paleta.Plata
                    : !podio ? Paleta.Oro
                    : Paleta.Medalla(puesto) ?? Paleta.Oro;
                // Faint gold divider halfway through each gap between columns.
                if (columna > 0)
                {
                    float xl = x - separacion / 2f;
                    rl.DrawLineEx(new Vector2(xl, yCeldas + 8f), new Vector2(xl, yCeldas + altoTotal - tamTitulo - 18f), 1f,
                        Paleta.ConAlfa(Paleta.Oro, 0.18f * pop));
                }
                // A smaller side column is pushed down by half its height difference from the
                // centre column, so all columns share a vertical centre.
                float yVitrina = yCeldas + (AltoColumna(escMayor) - AltoColumna(esc)) * 0.5f;
                var vitrina = new Rectangle(centro - wVitrina / 2f, yVitrina, wVitrina, hVitrina);
                HaloDeCampeon(new Vector2(centro, vitrina.Y + vitrina.Height * 0.55f),
                    vitrina.Width * (apretado ? 0.434f : 0.62f), tonoJ, reloj + columna * 0.7f, pop,
                    perdedor ? 0 : !podio ? 44 : j.Puesto == 1 ? 88 : j.Puesto == 3 ? 22 : 44);
                Ui.Vitrina(new Vector2(vitrina.X + vitrina.Width / 2f, vitrina.Y + vitrina.Height * 0.62f),
                    j.Color, j.Skin, j.Sombrero, v.Tiempo, Ui.ZoomQueEntra(vitrina.Height * 0.9f, 4.6f * esc),
                    0.7f, float.MaxValue, 0f);
                float y = vitrina.Y + vitrina.Height + 10f;
                // Names under the showcases only appear with several cards. A single card already
                // shows its name in the big title.
                if (apretado)
                {
                    Carteles.TextoGrueso(NombreDe(v, quien), new Vector2(centro, y + tamNom * 0.5f), tamNom,
                        new Pinta(Paleta.Mezclar(tonoJ, Color.White, 0.25f), Paleta.Mezclar(tonoJ, Color.Black, 0.72f)),
                        pop, -1, 0f);
                    y += tamNom + 12f;
                }
                else y += 4f;
                // In team modes the rounds stat shows the titled team's goals. Otherwise it shows
                // the player's own entry in Goles, or 0 beyond it.
                int rondas = sim.PorEquipos
                    ? (equipo >= 0 && equipo < sim.Goles.Length ? sim.Goles[equipo] : 0)
                    : quien < sim.Goles.Length ? sim.Goles[quien] : 0;
                int comboMax = j.ComboMax;
                // Personal goals only count in modes with a ball.
                int goles = sim.HayPelota ? j.Goles : 0;
                float e0 = Entrada(0, columna);
                float e1 = Entrada(1, columna);
                float e2 = Entrada(2, columna);
                float e3 = Entrada(3, columna);

                Celda(x, y, wCol, hRenglon, e0, false);
                // && binds tighter than ||: place is shown on a podium, on the survival losers'
                // page, or anywhere in the rounds mode.
                bool porPuesto = podio || perdedor && sim.Modo == ModoDeJuego.Supervivencia || sim.Modo == ModoDeJuego.Rondas;
                string que = porPuesto ? "PUESTO"
                    : sim.Modo == ModoDeJuego.Futbol ? "GOLES"
                    : sim.PorEquipos ? "RONDAS"
                    : apretado ? "RONDAS" : "RONDAS GANADAS";
                // Numbers count up with their row's entrance. Sube(7, 0.5) gives 4.
                string cuanto = porPuesto ? (puesto > 0 ? Idioma.Puesto(puesto) : "-")
                    : sim.Modo == ModoDeJuego.Futbol ? Sube(goles, e0).ToString() : Sube(rondas, e0).ToString();
                Dato(x + 10f, y, que, cuanto, wCol - 20f, tQue, tCifra, e0, pulso, metal);
                y += hRenglon;

                Celda(x, y, wCol, hRenglon, e1, false);
                Dato(x + 10f, y, "APUÑALADAS", Sube(j.Toques, e1).ToString(), wCol - 20f, tQue, tCifra, e1, pulso, metal);
                y += hRenglon;

                Celda(x, y, wCol, hRenglon, e2, false);
                Dato(x + 10f, y, apretado ? "COMBO" : "MEJOR COMBO", comboMax > 0 ? $"x{Sube(comboMax, e2)}" : "-",
                    wCol - 20f, tQue, tCifra, e2, pulso, metal);
                y += hRenglon;

                Celda(x, y, wCol, hRenglon, e3, true);
                // The points formula counts a win on the champion page, except for podium places
                // below first.
                int puntos = Sube(PuntosDeLaPartida(j.Toques, goles, comboMax, !perdedor && (!podio || puesto == 1)), e3);
                Texto.Dibujar("PUNTOS", (int)(x + 10f), (int)(y + hRenglon * 0.5f - tQue * 0.5f), tQue,
                    Paleta.ConAlfa(metal, (0.6f + 0.4f * pulso) * e3));
                float wPuntos = Carteles.AnchoDe(puntos.ToString(), tCifra, Carteles.GrosorPara(tCifra));
                // Points sit right-aligned in the gold bottom cell. A slight tremble is scaled in
                // with the entrance.
                var posPuntos = new Vector2(x + wCol - 10f - wPuntos * 0.5f, y + hRenglon * 0.5f)
                    + Carteles.Temblor(reloj, 0.38f, 0.37f) * e3;
                Carteles.TextoGrueso(puntos.ToString(), posPuntos, tCifra,
                    new Pinta(metal, Paleta.Mezclar(metal, Color.Black, 0.72f)), e3, -1, 0f);
            }

            int Sube(int valor, float parte) => (int)System.MathF.Round(valor * parte);

            float Escala(int col) => !enPodio ? 1f : col == 1 ? 1.0948001f : 0.92f;

            // Mirrors the column stack below the title: showcase, 10 px, name row or 4 px, and
            // four stat rows.
            float AltoColumna(float e) =>
                altoVitrina * e + 10f + (apretado ? System.MathF.Round(tamNombre * e) + 12f : 4f) + renglon * e * 4f;

            Vector2 Girar(Vector2 punto)
            {
                var rel = punto - eje;
                // Standard 2D rotation of the point about the title axis by the sway angle.
                return eje + new Vector2(rel.X * cos - rel.Y * sin, rel.X * sin + rel.Y * cos);
            }

            // Entrances are staggered 0.18 s per row and 0.1 s per column after 0.85 s, each
            // lasting 0.34 s. Row 2 of column 1 starts at 1.31 s.
            float Entrada(int fila, int col) => Suave(reloj - (0.85f + fila * 0.18f + col * 0.1f), 0.34f);
        }

        static float Suave(float pasado, float dura)
        {
            // Ease-out cubic. Halfway through it already reads 0.875, and negative elapsed time
            // reads 0.
            float q = System.Math.Clamp(pasado / dura, 0f, 1f);
            return 1f - System.MathF.Pow(1f - q, 3f);
        }

        static void TituloEncendido(string texto, float x, float y, int tamano, float t, float pulso)
        {
            float espacio = tamano / 10f;
            float cx = x;
            // Each letter advances by its measured width plus a tenth of the size. Spaces advance
            // but draw nothing.
            for (int i = 0; i < texto.Length; i++)
            {
                string letra = texto[i].ToString();
                int w = Texto.Medir(letra, tamano);
                if (texto[i] != ' ')
                {
                    // Letters start 0.035 s apart and each rises 20 px over 0.28 s.
                    float entra = Suave(t - i * 0.035f, 0.28f);
                    if (entra > 0f)
                    {
                        int ly = (int)(y + (1f - entra) * 20f);
                        // After landing, each letter flashes toward white, fading out over 0.22 s.
                        float destello = System.Math.Clamp(1f - (t - (i * 0.035f + 0.28f)) / 0.22f, 0f, 1f);
                        var tinta = Paleta.Mezclar(Paleta.Oro, Color.White, destello * 0.9f);
                        float halo = entra * (0.14f + 0.1f * pulso + 0.3f * destello);
                        // A gold halo made of copies at 2, 4 and 6 px in four directions. Farther
                        // copies are fainter.
                        for (int r = 2; r <= 6; r += 2)
                        {
                            var c = Paleta.ConAlfa(Paleta.Oro, halo * 2f / (r + 2f));
                            Texto.Dibujar(letra, (int)cx - r, ly, tamano, c);
                            Texto.Dibujar(letra, (int)cx + r, ly, tamano, c);
                            Texto.Dibujar(letra, (int)cx, ly - r, tamano, c);
                            Texto.Dibujar(letra, (int)cx, ly + r, tamano, c);
                        }
                        Texto.Dibujar(letra, (int)cx, ly, tamano, Paleta.ConAlfa(tinta, entra));
                    }
                }
                cx += w + espacio;
            }
        }

        static void Dato(float x, float y, string que, string cuanto, float ancho, int tamQue, int tamCifra,
            float p, float pulso, Color? metal = null)
        {
            // Nothing is drawn until the row has started to enter.
            if (p <= 0f) return;
            // The label slides in from the left and the value from the right, both by up to 26 px.
            float corrida = (1f - p) * 26f;
            // The label is lowered by half the size difference, so it centres against the larger
            // value.
            Texto.Dibujar(que, (int)(x - corrida), (int)(y + (tamCifra - tamQue) / 2f), tamQue,
                Paleta.ConAlfa(Paleta.TextoTenue, p));
            int w = Texto.Medir(cuanto, tamCifra);
            int cx = (int)(x + ancho - w + corrida);
            float halo = p * (0.15f + 0.15f * pulso);
            var tono = metal ?? Paleta.Oro;
            // A metal-coloured halo made of copies at 3, 6 and 9 px in four directions. Alpha
            // falls with distance and pulses with the row.
            for (int r = 3; r <= 9; r += 3)
            {
                var c = Paleta.ConAlfa(tono, halo * 3f / (r + 3f));
                Texto.Dibujar(cuanto, cx - r, (int)y, tamCifra, c);
                Texto.Dibujar(cuanto, cx + r, (int)y, tamCifra, c);
                Texto.Dibujar(cuanto, cx, (int)y - r, tamCifra, c);
                Texto.Dibujar(cuanto, cx, (int)y + r, tamCifra, c);
            }
            Texto.Dibujar(cuanto, cx, (int)y, tamCifra,
                Paleta.ConAlfa(Paleta.Mezclar(tono, Color.White, 0.2f + 0.3f * pulso), p));
        }

        static void RelojDeLosEscudos(Simulacion sim, Camera2D camara)
        {
            // Shield countdowns show only during play, and never in ball modes.
            if (sim.Fase != FasePartida.Jugando || sim.HayPelota) return;
            int n = System.Math.Min(sim.Cristales.Length, sim.EscudosReloj.Length);
            for (int i = 0; i < n; i++)
            {
                // Only shields that are warning or locked count down. Indices past the Escudos
                // array are not filtered here.
                if (i < sim.Escudos.Length
                    && sim.Escudos[i] != EstadoEscudo.Avisando
                    && sim.Escudos[i] != EstadoEscudo.Encerrado) continue;
                float resta = sim.EscudosReloj[i];
                // The number appears only in the last five seconds.
                if (resta <= 0f || resta > 5f) continue;
                int segundos = (int)System.MathF.Ceiling(resta);
                // Within each second the number grows from 0.55 to 2.25 and fades. At 3.2 s left
                // it shows "4" with u = 0.8, scale 1.91 and alpha 0.36.
                float u = System.Math.Clamp(segundos - resta, 0f, 1f);
                var pos = rl.GetWorldToScreen2D(sim.Cristales[i], camara);
                float escala = 0.55f + 1.7f * u;
                float alfa = 1f - u * u;
                float tam = 20f * escala;
                // Numbers smaller than 6 px are skipped.
                if (tam < 6f) continue;
                Carteles.TextoGrueso(segundos.ToString(), pos, tam,
                    new Pinta(Paleta.Peligro, new Color(46, 10, 16, 255)), alfa, -1, 0f);
            }
        }

        static void HaloDeCampeon(Vector2 centro, float radio, Color tono, float t, float pop, int papeles = 22)
        {
            float latido = 0.5f + 0.5f * System.MathF.Sin(t * 3.1f);
            // The outermost ring is drawn first so the brighter inner rings stack on top. Radii
            // run from 1.45 down to 0.85 times the base, and alpha from about 0.1 to 0.2.
            for (int c = 3; c >= 1; c--)
            {
                float r = radio * (0.55f + c * 0.3f) * (0.94f + 0.06f * latido);
                rl.DrawCircleV(centro, r, Paleta.ConAlfa(tono, (0.26f - c * 0.055f) * pop));
            }
            rl.DrawCircleV(centro, radio * 0.5f, Paleta.ConAlfa(tono, (0.2f + 0.12f * latido) * pop));
            for (int i = 0; i < papeles; i++)
            {
                // Three pseudo-random numbers per piece, derived from its index. Every frame
                // therefore lays out the same confetti, with no stored state.
                float f = Sorteo(i * 3 + 1);
                float g = Sorteo(i * 3 + 2);
                float h = Sorteo(i * 3 + 3);
                float caida = radio * 3.4f;
                // Pieces fall 26 to 60 px/s through a drop of 3.4 radii and wrap around with the
                // modulo. The f·400 term spreads their starting heights.
                float recorrido = (t * (26f + g * 34f) + f * 400f) % caida;
                float px = centro.X + (f - 0.5f) * radio * 2.9f;
                float py = centro.Y - radio * 1.7f + recorrido;
                float lado = 3f + g * 3.5f;
                float giro = t * (40f + h * 120f) + i * 37f;
                var color = Paleta.Personaje((int)(h * 97f)).Tono;
                float q = recorrido / caida;
                // Each piece fades in over the first 18 % of its fall and out over the last 32 %.
                float asoma = System.MathF.Min(q / 0.18f, (1f - q) / 0.32f);
                rl.DrawRectanglePro(new Rectangle(px, py, lado, lado * 1.6f), new Vector2(lado * 0.5f, lado * 0.8f), giro,
                    Paleta.ConAlfa(color, 0.75f * pop * System.Math.Clamp(asoma, 0f, 1f)));
            }

            // Integer hash folded to 24 bits and scaled to [0, 1). The multiplications wrap in
            // unchecked arithmetic.
            static float Sorteo(int w)
            {
                int x = w * 668265263;
                x = (x ^ (x >> 13)) * 1274126177;
                return ((x ^ (x >> 16)) & 16777215) / 16777216f;
            }
        }

        static void Celda(float x, float y, float ancho, float alto, float entrada, bool premio)
        {
            // Rows barely started are skipped entirely.
            if (entrada <= 0.004f) return;
            var caja = new Rectangle(x, y, ancho, alto);
            // The points row is a gold box. Other rows get a faint fill and an underline.
            if (premio)
            {
                rl.DrawRectangleRec(caja, Paleta.ConAlfa(Paleta.Oro, 0.1f * entrada));
                rl.DrawRectangleLinesEx(caja, 1, Paleta.ConAlfa(Paleta.Oro, 0.75f * entrada));
                return;
            }
            rl.DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, 0.03f * entrada));
            rl.DrawLineEx(new Vector2(x, y + alto), new Vector2(x + ancho, y + alto), 1f,
                Paleta.ConAlfa(Paleta.TextoTenue, 0.28f * entrada));
        }

        static void Contorno(string texto, int x, int y, int tamano, Color color, float alfa = 1f)
        {
            // Black outline from the eight 2 px offsets around the text, faded with the same alpha
            // as the text.
            for (int dx = -2; dx <= 2; dx += 2)
                for (int dy = -2; dy <= 2; dy += 2)
                    if (dx != 0 || dy != 0)
                        Texto.Dibujar(texto, x + dx, y + dy, tamano, Paleta.ConAlfa(Color.Black, 0.85f * alfa));
            Texto.Dibujar(texto, x, y, tamano, Paleta.ConAlfa(color, alfa));
        }

        /// <summary>
        /// Which side (0 or 1) won each of the three rounds, or −1 when unknown. The previous goal
        /// counts are kept so a new round's winner can be detected.
        /// </summary>
        static readonly int[] _ganadorDeRonda = new int[] { -1, -1, -1 };
        static readonly int[] _golesAntes = new int[2];

        /// <summary>Olvida lo guardado de la partida anterior al empezar otra.</summary>
        public static void OlvidarPartida()
        {
            System.Array.Fill(_ganadorDeRonda, -1);
            _golesAntes[0] = _golesAntes[1] = 0;
            _relojCampeon = 0f; _ultimaVezCampeon = double.NegativeInfinity;
            PaginaFinal = 0; HayPerdedores = false; CambioFinalDesde = -99;
        }

        static void SeguirRondas(Simulacion sim)
        {
            int goles0 = sim.Goles[0], goles1 = sim.Goles[1];
            // No goals, or a count lower than before, means a new match, so the record clears.
            if (goles0 + goles1 == 0 || goles0 < _golesAntes[0] || goles1 < _golesAntes[1]) System.Array.Fill(_ganadorDeRonda, -1);
            else
            {
                // The round index is the previous total. From 1–0 to 1–1, round 1 goes to side 1.
                // If both counts rise in the same frame, only side 0 is recorded.
                int ronda = _golesAntes[0] + _golesAntes[1];
                if (ronda < _ganadorDeRonda.Length)
                {
                    if (goles0 > _golesAntes[0]) _ganadorDeRonda[ronda] = 0;
                    else if (goles1 > _golesAntes[1]) _ganadorDeRonda[ronda] = 1;
                }
            }
            _golesAntes[0] = goles0; _golesAntes[1] = goles1;
        }

        static void PipsMejorDe3(Simulacion sim, int ancho, int alto, float tiempo)
        {
            // Tracking runs here, so the round record only updates while these squares are drawn.
            SeguirRondas(sim);
            float anchoCasillas = 3 * LadoCasilla + 2 * HuecoCasilla;
            var encuadre = Camara.Encuadre(ancho, alto);
            // Bottom of the strip above the board: the play area's top plus 0.77 of one map
            // column's width. The box centres vertically in that strip, at least 2 px from the
            // top.
            float borde = encuadre.Y + encuadre.Width / Mapa.Columnas * 0.77f;
            int wRotulo = Texto.Medir("RONDAS", 13);
            float anchoCaja = System.MathF.Max(anchoCasillas, wRotulo) + 18f;
            float altoCaja = 19f + LadoCasilla + 18f;
            float y = System.MathF.Round(System.MathF.Max(2f, (borde - altoCaja) / 2f));
            float x = System.MathF.Round(ancho / 2f - anchoCaja / 2f);
            float brillo = 0.55f + 0.45f * (0.5f + 0.5f * System.MathF.Sin(tiempo * 2.6f));
            var caja = new Rectangle(x, y, anchoCaja, altoCaja);
            rl.DrawRectangleRec(caja, Paleta.ConAlfa(Color.Black, 0.42f));
            rl.DrawRectangleLinesEx(caja, 1, Paleta.ConAlfa(Paleta.Oro, 0.35f + 0.35f * brillo));
            Texto.Dibujar("RONDAS", (int)(ancho / 2f - wRotulo / 2f), (int)(y + 9f), 13,
                Paleta.ConAlfa(Paleta.Oro, 0.6f + 0.4f * brillo));
            float yCasillas = System.MathF.Round(y + 9f + 13f + 6f);
            float xCasillas = System.MathF.Round(ancho / 2f - anchoCasillas / 2f);
            for (int i = 0; i < 3; i++)
            {
                var casilla = new Rectangle(xCasillas + AireCaja + i * (LadoCasilla + HuecoCasilla), yCasillas + AireCaja,
                    LadoCasilla, LadoCasilla);
                int g = _ganadorDeRonda[i];
                rl.DrawRectangleRec(new Rectangle(casilla.X + 1f, casilla.Y + 1f, casilla.Width, casilla.Height),
                    Paleta.ConAlfa(Color.Black, 0.45f));
                // Undecided rounds are outlined squares. Decided rounds are filled with the colour
                // of the player whose index matches the winning side.
                if (g < 0 || g >= sim.Jugadores.Length)
                    rl.DrawRectangleLinesEx(casilla, 1, Paleta.ConAlfa(Paleta.TextoTenue, 0.75f));
                else
                {
                    var tono = Paleta.Personaje(sim.Jugadores[g].Color).Tono;
                    // The latest decided round glows slightly toward white.
                    float destello = i == _golesAntes[0] + _golesAntes[1] - 1
                        ? 0.1f + 0.16f * (0.5f + 0.5f * System.MathF.Sin(tiempo * 4f)) : 0f;
                    rl.DrawRectangleRec(casilla, Paleta.Mezclar(tono, Color.White, destello));
                }
            }
        }

        static void Ping(int ms, int alto)
        {
            // Under 90 ms dim, under 180 ms accent, otherwise danger.
            var tinta = ms < 90 ? Paleta.TextoTenue : ms < 180 ? Paleta.Acento : Paleta.Peligro;
            Texto.Dibujar($"{ms} ms", 28, alto - 18, 14, tinta);
        }

        /// <summary>Lo que flota sobre cada jugador: vida, dash, parry, combo, nombre y flecha propia.</summary>
        public static void Flotantes(Simulacion sim, Camera2D camara, string[] nombres, int yo = -1, bool duo = false)
        {
            RelojDeLosEscudos(sim, camara);
            for (int i = 0; i < sim.Jugadores.Length; i++)
            {
                ref var j = ref sim.Jugadores[i];
                // Eliminated players get no markers at all.
                if (j.Fuera) continue;
                // Anchor point just above the body, projected to the screen.
                var p = rl.GetWorldToScreen2D(new Vector2(j.Pos.X, j.Pos.Y - Pinceles.AltoCuerpo * 0.62f - 10f), camara);
                // In a duo the first two players count as own; otherwise only yo.
                bool propio = duo ? i < 2 : i == yo;
                // Markers follow the cinematic zoom while the tutorial runs. For own players they
                // also bounce after the life piece is revealed.
                float escala = (Tutorial.Corriendo ? Camara.ZoomCine : 1f)
                    * (propio ? Rebote((float)rl.GetTime() - _vidaDesde) : 1f);
                bool escalado = System.MathF.Abs(escala - 1f) > 0.001f;
                // Scaling runs through the Rlgl matrix about the anchor, so everything drawn below
                // grows around that point. The finally block pops the matrix even on continue.
                if (escalado)
                {
                    Rlgl.PushMatrix();
                    Rlgl.Translatef(p.X, p.Y, 0f);
                    Rlgl.Scalef(escala, escala, 1f);
                    Rlgl.Translatef(-p.X, -p.Y, 0f);
                }
                try
                {
                    if (j.Paralisis > 0f)
                    {
                        string s = Idioma.T("PARALIZADO") + " " + j.Paralisis.ToString("0.0");
                        int w = Texto.Medir(s, 14);
                        Texto.Dibujar(s, (int)(p.X - w / 2f) + 1, (int)p.Y - 45, 14, Paleta.ConAlfa(Color.Black, 0.8f));
                        Texto.Dibujar(s, (int)(p.X - w / 2f), (int)p.Y - 46, 14, Paleta.Peligro);
                        // The paralysis bar shrinks against Ajustes.ParalisisFutbol, capped at 56
                        // px.
                        float resto = j.Paralisis / Ajustes.ParalisisFutbol;
                        rl.DrawRectangle((int)(p.X - 28f), (int)p.Y - 30, (int)(56f * System.MathF.Min(1f, resto)), 4, Paleta.Peligro);
                    }
                    // The life bar is hidden in the rounds mode and until the tutorial shows the
                    // life piece. The own player also gets the reveal glow.
                    if (sim.Modo != ModoDeJuego.Rondas && Tutorial.Muestra(Tutorial.PiezaHud.Vida))
                    {
                        if (propio) Resplandor(new Vector2(p.X, p.Y - 4f), (float)rl.GetTime() - _brilloVida, 52f);
                        BarritaVida(p, j);
                    }
                    // Extra charges only count while the held power is the extra dash.
                    int cargas = j.PoderTipo == Poder.DashExtra ? j.PoderCargas : 0;
                    bool dashListo = j.EsquiveEnfriamiento <= 0f || cargas > 0;
                    if (i < _dashAntes.Length)
                    {
                        // The time is recorded only when the dash becomes ready, so the icon pops
                        // once per recharge.
                        if (dashListo && !_dashAntes[i]) _dashDesde[i] = (float)rl.GetTime();
                        _dashAntes[i] = dashListo;
                    }
                    if (i < _dashCargasAntes.Length)
                    {
                        // A drop of exactly one charge records which slot was spent. Going from 3
                        // to 2 sets slot 2, and its ghost is drawn 38 px left, just past the
                        // remaining two icons.
                        if (cargas == _dashCargasAntes[i] - 1)
                        {
                            _dashGastado[i] = cargas;
                            _dashGastoDesde[i] = (float)rl.GetTime();
                        }
                        _dashCargasAntes[i] = cargas;
                    }
                    if (propio && dashListo && Tutorial.Muestra(Tutorial.PiezaHud.Dash))
                    {
                        var centro = new Vector2(p.X - 44f, p.Y - 4.5f);
                        float ahora = (float)rl.GetTime();
                        Resplandor(centro, ahora - _brilloDash, 26f);
                        float desde = i < _dashAntes.Length ? ahora - _dashDesde[i] : 99f;
                        var tono = Paleta.Personaje(j.Color).Tono;
                        var tinta = tono;
                        // With charges held, the icon tint pulses toward the power's colour and
                        // then toward white.
                        if (cargas > 0)
                        {
                            float brillo = System.MathF.Pow(0.5f + 0.5f * System.MathF.Sin(ahora * 7.5f), 2f);
                            tinta = Paleta.Mezclar(tono, Pinceles.ColorPoder(Poder.DashExtra), brillo * 0.85f);
                            tinta = Paleta.Mezclar(tinta, Color.White, brillo * 0.45f);
                        }
                        // One icon per charge, at least one and at most three, stepping left from
                        // the first.
                        int rayitos = System.Math.Clamp(System.Math.Max(cargas, 1), 1, TopeRayitosDash);
                        for (int k = 0; k < rayitos; k++)
                            IconoDash(centro - new Vector2(k * SeparacionDashes, 0f), tinta, desde, 1f);
                        if (i < _dashGastado.Length && _dashGastado[i] > 0)
                        {
                            float pasado = ahora - _dashGastoDesde[i];
                            // The ghost of a spent charge fades over ApagadoDash seconds in the
                            // power's colour, settled at full size.
                            if (pasado < ApagadoDash)
                                IconoDash(centro - new Vector2(_dashGastado[i] * SeparacionDashes, 0f),
                                    Pinceles.ColorPoder(Poder.DashExtra), 99f, Ajustes.SeVa(ApagadoDash - pasado, ApagadoDash));
                        }
                    }
                    // Parry is ready only when armed and off cooldown. The own icon also stays
                    // visible during an active block.
                    bool parryListo = j.BloqueoEnfriamiento <= 0f && j.Armado;
                    if (i < _parryAntes.Length)
                    {
                        if (parryListo && !_parryAntes[i]) _parryDesde[i] = (float)rl.GetTime();
                        _parryAntes[i] = parryListo;
                    }
                    if (propio && (parryListo || j.BloqueoRestante > 0f) && Tutorial.Muestra(Tutorial.PiezaHud.Parry))
                        IconoParry(new Vector2(p.X + 44f, p.Y - 4.5f), Paleta.Personaje(j.Color).Tono, j,
                            i < _parryAntes.Length ? (float)rl.GetTime() - _parryDesde[i] : 99f);
                    // Combos are tracked for every player, and shown above each head from combo 2.
                    SeguirCombo(i, j.Combo);
                    if (j.Combo >= 2) ComboEnCabeza(i, p, j.Combo, (float)rl.GetTime(), propio);
                    string nombre = nombres != null && i < nombres.Length ? nombres[i] : "";
                    int yNombre = (int)p.Y - 26;
                    // Until the life piece is shown, names and the own arrow are skipped. The
                    // continue still runs the finally block and pops the matrix.
                    if (!Tutorial.Muestra(Tutorial.PiezaHud.Vida)) continue;
                    if (!string.IsNullOrWhiteSpace(nombre))
                    {
                        int w = Texto.Medir(nombre, 15);
                        int x = (int)(p.X - w / 2f);
                        Texto.Dibujar(nombre, x + 1, yNombre + 1, 15, Paleta.ConAlfa(Color.Black, 0.75f));
                        Texto.Dibujar(nombre, x, yNombre, 15, Paleta.Texto);
                    }
                    if (propio)
                    {
                        // The own arrow bobs 2.5 px above the name line.
                        float flote = 2.5f * System.MathF.Sin((float)rl.GetTime() * 3.2f);
                        Pinceles.FlechaTuya(new Vector2(p.X, yNombre - 5f + flote), 16f, 1f);
                    }
                }
                finally
                {
                    if (escalado) Rlgl.PopMatrix();
                }
            }
        }
    }
}
