using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Raylib_cs;

namespace Stab
{
    /// <summary>Multijugador online: alta de cuenta, modos, emparejamiento y salas.</summary>
    public sealed partial class PantallaOnline
    {
        private sealed partial class dg
        {
            internal void DibujarChip(int i, float cxChip, bool activa)
            {
                // Distance from the strip centre in chip widths: 134 px away gives 1, and anything
                // beyond that counts as fully far.
                float distancia = MathF.Abs(cxChip - centroTira) / 134f;
                float cercania = Math.Clamp(1f - distancia, 0f, 1f);
                // Smoothstep of closeness (3c² − 2c³), so the size change eases in and out. At c =
                // 0.5 this gives 0.5, and at c = 0.9 it gives 0.972.
                float suave = cercania * cercania * (3f - 2f * cercania);
                // Scale runs from 0.7 at the edges to 1.0 at the centre. For example, a chip 67 px
                // off centre has suave = 0.5, giving scale 0.85 and a width of 129.2 px.
                float escala = 0.7f + 0.3f * suave;
                float ancho = 152f * escala;
                float alto = hChip * escala;
                Rectangle rect = new Rectangle(cxChip - ancho / 2f, zona.Y + (hChip - alto) / 2f, ancho, alto);
                // Chips lying wholly outside the visible strip are neither drawn nor clickable.
                if (rect.X > tira.X + tira.Width || rect.X + rect.Width < tira.X)
                    return;

                // The mouse must also be inside the strip, so the clipped part of a chip that
                // hangs past the strip edge does not take hover or clicks.
                bool encima = Raylib.CheckCollisionPointRec(Ui.Mouse, rect) && Raylib.CheckCollisionPointRec(Ui.Mouse, tira);
                // The first sinIcono chips have no mode icon and use the accent colour. Later
                // chips index TonoModo from zero by subtracting sinIcono.
                Color tono = i < sinIcono ? Paleta.Acento : TonoModo[i - sinIcono];
                // Inactive chips fade with distance but keep at least 0.28 opacity. At distance 1
                // this gives max(0.28, 0.55) = 0.55.
                float opacidad = activa ? 1f : MathF.Max(0.28f, 1f - distancia * 0.45f);

                if (activa)
                {
                    // The glow breathes between 0.6 and 1.0 over about 1.57 s, since sin(4t) has a
                    // period of 2π/4.
                    float pulso = 0.8f + 0.2f * MathF.Sin(tiempo * 4f);
                    for (int v = 1; v <= 3; v++)
                    {
                        // Three outlines at 3, 6 and 9 px out. Their alpha falls as 0.22/v, so the
                        // outer rings are fainter.
                        Raylib.DrawRectangleLinesEx(new Rectangle(rect.X - v * 3, rect.Y - v * 3, rect.Width + v * 6, rect.Height + v * 6), 1f, Paleta.ConAlfa(tono, 0.22f / v * pulso * suave));
                    }
                }
                Raylib.DrawRectangleRec(rect, activa ? Paleta.ConAlfa(tono, 0.16f + 0.1f * suave) : Paleta.ConAlfa(Paleta.Fondo, 0.92f));
                if (!activa && encima)
                    Raylib.DrawRectangleRec(rect, Paleta.ConAlfa(tono, 0.07f));
                Raylib.DrawRectangleLinesEx(rect, activa ? 2f : 1f, Paleta.ConAlfa(activa ? tono : i < sinIcono ? Paleta.Pared : tono, activa ? 1f : 0.45f * opacidad));

                int tamLetra = (int)MathF.Round(17f * escala);
                float tamIcono = 19f * escala;
                // Icon chips shift the text right by the icon size plus a 7 px gap, and the icon
                // plus text block is centred as one unit.
                float sangria = i < sinIcono ? 0f : tamIcono + 7f;
                int anchoTexto = Texto.Medir(etiquetas[i], tamLetra);
                float x = rect.X + (rect.Width - anchoTexto - sangria) / 2f;
                if (i >= sinIcono)
                    IconoModo(new Rectangle(x, rect.Y + (rect.Height - tamIcono) / 2f, tamIcono, tamIcono), i - sinIcono, Paleta.ConAlfa(tono, opacidad));
                Texto.Dibujar(etiquetas[i], (int)(x + sangria), (int)(rect.Y + (rect.Height - tamLetra) / 2f), tamLetra, Paleta.ConAlfa(activa ? Paleta.Texto : Paleta.TextoTenue, opacidad));

                // Chips overlap when scaled, so several can be under the mouse in the same frame.
                // Only the one nearest the centre wins. clicCerca must start above any real
                // distance each frame for this comparison to work.
                if (encima && Raylib.IsMouseButtonPressed(MouseButton.Left) && distancia < clicCerca)
                {
                    clicCerca = distancia;
                    clicEn = i;
                }
            }
        }

        private sealed class PedidoAmistad
        {
            public string busco;
            public Func<AmigosRed.Jugador, bool> coincide;

            internal async Task Enviar()
            {
                List<AmigosRed.Jugador> encontrados = await AmigosRed.Buscar(busco);
                // The default match is the exact name, ignoring case. This is set lazily so a
                // caller can supply its own predicate first.
                if (coincide == null)
                    coincide = h => h.Nombre.Equals(busco, StringComparison.OrdinalIgnoreCase);
                AmigosRed.Jugador jugador = encontrados.FirstOrDefault(coincide);
                // Reading Id directly relies on FirstOrDefault returning default when nothing
                // matches. An empty Id then skips the request.
                string id = jugador.Id;
                if (!string.IsNullOrEmpty(id))
                    await AmigosRed.Solicitar(jugador.Id);
            }
        }

        private sealed class ContextoSala
        {
            public PantallaOnline pantalla;
            public ISesion sesion;
            public Juego juego;
            public bool anfitrion;
            public SesionInvitado invitado;
            public SesionAnfitrion anfSesion;
            public bool dosColumnas;
            public int cupo;

            internal void CerrarSala()
            {
                // Every room modal and per-room flag is reset before leaving, so none of them leak
                // into the next room.
                pantalla._confirmarSalir = false;
                pantalla._confirmarPrivada = false;
                pantalla._avisoPrivadaEnSala = false;
                pantalla._modalMapas = false;
                pantalla._perfilSala = "";
                pantalla._amigoPedidoEnSala.Clear();
                // A large timer value makes the room list refresh right away on return.
                pantalla._relojSalas = 99f;
                string cod = sesion.Codigo;
                if (!string.IsNullOrEmpty(cod))
                    pantalla._salasReales.RemoveAll(s => s.Codigo == cod);
                // The host returns to the create screen. A guest returns to where they came from,
                // or to the room list when that origin is empty.
                juego.CerrarSalaYVolverA(anfitrion ? "crear" : pantalla._origenEspera == "" ? "salas" : pantalla._origenEspera);
            }

            internal void PedirConfirmarSalir()
            {
                pantalla._confirmarSalir = true;
            }

            internal void AccionAsiento(string cual, int m, bool ocupadoM, string nombreM)
            {
                switch (cual)
                {
                    case "sentarme":
                    case "pedir":
                        // The same request covers sitting in an empty seat and asking for an
                        // occupied one. The only difference is the notice text.
                        invitado?.PedirAsiento(m);
                        pantalla._ultimoCambio = juego.Tiempo;
                        pantalla.Avisar(ocupadoM ? Idioma.T("le pediste el puesto a") + " " + nombreM + "..." : "cambiando de asiento...");
                        break;
                    case "perfil":
                        pantalla.AbrirPerfilSala(nombreM);
                        break;
                    case "dificultad":
                        // The host applies the change directly, while a guest sends it to the
                        // host. A null invitado makes the guest branch do nothing.
                        if (anfSesion != null)
                            anfSesion.CambiarDificultadBot(m, pantalla._difElegida);
                        else
                            invitado?.MandarDificultadBot(m, pantalla._difElegida);
                        pantalla.Avisar(Idioma.T("el bot ahora es") + " " + Idioma.T(Dificultades.Nombre(pantalla._difElegida)).ToLowerInvariant());
                        break;
                    case "repintar":
                    case "sinbot":
                    case "bot":
                        if (anfSesion != null)
                            anfSesion.AlternarBot(m, cual == "repintar", pantalla._difElegida);
                        else
                            invitado?.MandarBot(m, cual == "repintar", pantalla._difElegida);
                        string aviso;
                        switch (cual)
                        {
                            case "bot":
                                aviso = Idioma.T("bot") + " " + Idioma.T(Dificultades.Nombre(pantalla._difElegida)).ToLowerInvariant() + " " + Idioma.T("agregado - con bots la sala no puntua");
                                break;
                            case "sinbot":
                                aviso = "bot retirado";
                                break;
                            default:
                                aviso = "el bot cambio de aspecto";
                                break;
                        }
                        pantalla.Avisar(aviso);
                        break;
                    case "amigo":
                        if (CuentaLocal.SesionAbierta)
                        {
                            PedidoAmistadSala pedido = new PedidoAmistadSala();
                            pedido.busco = nombreM;
                            // The friend request runs in the background without being awaited. The
                            // name is marked as requested right away, whether or not the lookup
                            // finds anyone.
                            Task.Run(pedido.Enviar);
                            pantalla._amigoPedidoEnSala.Add(nombreM.ToUpperInvariant());
                            pantalla.Avisar(Idioma.T("le mandaste solicitud de amistad a") + " " + nombreM);
                            break;
                        }
                        pantalla.AvisarSinCuenta();
                        break;
                    case "corona":
                        if (anfSesion != null)
                            anfSesion.DarElMaster(m);
                        else
                            invitado?.DarMaster(m);
                        pantalla.Avisar(nombreM + " " + Idioma.T("es el nuevo master"));
                        break;
                    case "expulsar":
                        if (anfSesion != null)
                            anfSesion.ExpulsarAsiento(m);
                        else
                            invitado?.Expulsar(m);
                        pantalla.Avisar(Idioma.T("expulsaste a") + " " + nombreM);
                        break;
                }
                // Every action, including unknown ones, closes the seat menu and plays the pick
                // sound.
                pantalla._menuAsiento = -1;
                Sonidos.Reproducir("elegir");
            }

            /// <summary>
            /// In two-column layout seats fill row by row: seat 5 is column 1, row 2, and Indice(1,
            /// 2) gives 5 back. In one column the seat number is the row.
            /// </summary>
            internal int Columna(int s) => dosColumnas ? s % 2 : 0;

            internal int Fila(int s) => dosColumnas ? s / 2 : s;

            internal int Indice(int col, int f) => dosColumnas ? f * 2 + col : f;

            /// <summary>
            /// Eligible seats are those within capacity other than the local player's own seat.
            /// </summary>
            internal bool Elegible(int s) => s >= 0 && s < cupo && s != sesion.Yo;

            internal int PrimeroElegible()
            {
                for (int s = 0; s < cupo; s++)
                {
                    if (Elegible(s))
                        return s;
                }
                // -1 means there is no other seat, for example when cupo is 1 or 0.
                return -1;
            }

            internal int UltimoElegible()
            {
                for (int s = cupo - 1; s >= 0; s--)
                {
                    if (Elegible(s))
                        return s;
                }
                return -1;
            }
        }

        private sealed class PedidoAmistadSala
        {
            public string busco;
            public Func<AmigosRed.Jugador, bool> coincide;

            internal async Task Enviar()
            {
                List<AmigosRed.Jugador> encontrados = await AmigosRed.Buscar(busco);
                if (coincide == null)
                    coincide = h => h.Nombre.Equals(busco, StringComparison.OrdinalIgnoreCase);
                AmigosRed.Jugador jugador = encontrados.FirstOrDefault(coincide);
                string id = jugador.Id;
                if (!string.IsNullOrEmpty(id))
                    await AmigosRed.Solicitar(jugador.Id);
            }
        }

        private sealed class ContextoRanking
        {
            public PantallaOnline pantalla;
            public (string, string, string, string, int, Aspecto, bool, bool)[] filas;

            internal void VolverAModos()
            {
                pantalla.Ir(Zona.Modos);
            }

            internal (string, string, string, string, int, Aspecto, bool, bool) FilaDesdePuntaje(Maqueta.Puntaje r, int i)
            {
                return (r.Nombre,
                        $"x{r.Combo}",
                        $"{r.PartidasSemana * Math.Max(40, 62 - i * 2) / 100}",
                        $"{r.PartidasSemana}",
                        r.Puntos,
                        new Aspecto(r.Nombre.Length % 6, r.Nombre.Length / 2 % 4, r.Nombre.Length % 4),
                        true,
                        r.Amigo && pantalla._tablaRanking != 1);
            }

            internal int Comparar(int a, int b)
            {
                // Sorting is descending by the chosen column. Ties keep the original index order,
                // which makes the sort stable.
                int c = Valor(b).CompareTo(Valor(a));
                return c == 0 ? a.CompareTo(b) : c;
            }

            internal int Valor(int k)
            {
                switch (pantalla._ordenRanking)
                {
                    case 1:
                        // Order 1 sorts by combo, order 2 by the derived column, and anything else
                        // by weekly games. Values are parsed back from the text cells.
                        return Numero(filas[k].Item2);
                    case 2:
                        return Numero(filas[k].Item3);
                    default:
                        return Numero(filas[k].Item4);
                }
            }
        }

        private sealed class CargaPerfilSala
        {
            public string nombre;
            public PantallaOnline pantalla;
            public Func<AmigosRed.Jugador, bool> coincide;

            internal async Task Cargar()
            {
                try
                {
                    List<AmigosRed.Jugador> encontrados = await AmigosRed.Buscar(nombre);
                    if (coincide == null)
                        coincide = h => h.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase);
                    AmigosRed.Jugador jugador = encontrados.FirstOrDefault(coincide);
                    string id = jugador.Id;
                    if (string.IsNullOrEmpty(id))
                        return;
                    // The player's id is passed in and the rows are then searched in tabla.Amigos
                    // for a matching Id. If none matches, _perfilSalaFila is left unchanged.
                    RankingRed.Tabla tabla = await RankingRed.PedirTabla("total", -1, false, jugador.Id, 0, 50);
                    if (tabla == null)
                        return;
                    foreach (RankingRed.Fila fila in tabla.Amigos)
                    {
                        if (fila.Id == jugador.Id)
                        {
                            pantalla._perfilSalaFila = fila;
                            return;
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    // The loading flag is cleared on every path, including an early return and a
                    // swallowed exception, so the profile view never stays stuck loading.
                    pantalla._perfilSalaCargando = false;
                }
            }
        }

        private enum Zona { Cuenta, Modos, Buscando, Salas, Crear, Espera, Ranking, Perfil, Amigos, Chats }
    }
}
