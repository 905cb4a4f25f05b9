using System.Numerics;
using Raylib_cs;
using static Raylib_cs.Raylib;
using static Stab.Maqueta;

namespace Stab;

/// <summary>
/// Pantalla ONLINE con interfaz RETAIL: jugar contra rivales conectados. Dos vistas
/// que ya son el juego, no un menú: las SALAS (partidas abiertas, reservar lugar) y la SALA DE
/// ESPERA (la mesa de un modo, con el código de invitación grande). Maqueta de interfaz sobre datos
/// falsos hasta que haya host.
/// </summary>
public sealed partial class PantallaOnline
{
    void CrearLaSala(Juego juego)
    {
        if (!CartelDemo.Deja()) return;   // en la demo gratis, este modo viene en la versión completa
        // A blank or whitespace-only name falls back to the default room name built from the
        // player's name; anything else is trimmed.
        juego.NombreSalaOnline = string.IsNullOrWhiteSpace(_crearNombre) ? Idioma.SalaDe(juego.Nombre) : _crearNombre.Trim();
        juego.SalaPublicaOnline = !_crearPrivada;   // si la sala aparece o no en la lista de SALAS
        _origenEspera = "crear";
        // The room name and visibility are stored on juego before CrearSalaOnline runs, so the
        // creation step reads the values chosen here.
        juego.CrearSalaOnline((ModoDeJuego)(byte)_crearModo, _crearArena, 0);   // host: repartir y armar
    }
    /// <summary>El toggle mueve el candado: aparecer en la lista o quedar escondida, sin discutir.</summary>
    void CambiarTipo()
    {
        _crearPrivada = !_crearPrivada;
        // A code is generated only the first time the room becomes private; switching back and
        // forth keeps the same code.
        if (_crearPrivada && _codigoSala == "") _codigoSala = CodigoDePrueba();
    }
    /// <summary>Fila de elegir clase de sala (PUBLICA sin clave / PRIVADA con código).</summary>
    static void DibujarTipo(Rectangle caja, string titulo, string sub, bool elegido, bool foco, Color tono)
    {
        DrawRectangleRec(caja, elegido ? Paleta.ConAlfa(tono, 0.13f) : Paleta.ConAlfa(Color.White, 0.01f));
        DrawRectangleLinesEx(caja, elegido ? 2 : 1, elegido ? (foco ? Paleta.Acento : tono) : Paleta.ConAlfa(Paleta.Pared, 0.8f));
        if (elegido) DrawCircleV(new Vector2(caja.X + 22, caja.Y + 18), 6, tono);
        else DrawCircleLines((int)(caja.X + 22), (int)(caja.Y + 18), 6, Paleta.ConAlfa(Paleta.TextoTenue, 0.5f));
        Texto.Dibujar(titulo, (int)caja.X + 38, (int)caja.Y + 8, 20, elegido ? tono : Paleta.TextoTenue);
        Texto.Dibujar(sub, (int)caja.X + 38, (int)caja.Y + 32, 12, Paleta.ConAlfa(Paleta.TextoTenue, 0.8f));
    }

    void ArmarMesa(int modo, bool privada, bool conAmigos, int adentro = 2, string arena = "")
    {
        // Si vienes de una sala que ya eligió cancha y equipo, la mesa LA RESPETA.
        _arenaDeLaMesa = arena != "" ? arena : Mapa.Disenos[modo == (int)ModoDeJuego.Futbol ? Mapa.CanchaAlAzar() : Random.Shared.Next(Mapa.Cuantos)].Nombre;
        _modoDeLaMesa = modo;
        _mesaPrivada = privada;
        _mesaConAmigos = conAmigos;
        _relojMesa = 0;
        // The code is made only once and reused, so the one shown when the table is built matches
        // the one made when the room was switched to private.
        if (_codigoSala == "") _codigoSala = CodigoDePrueba();
        _mesa.Clear();
        _mesa.Add(new Puesto { Nombre = "TU", Puntos = Demo ? PuntosSemana : Historial.PuntosDeEstaSemana(), EsVos = true });
        if (Demo) foreach (var a in Amigos)
        {
            // Seat 0 is always the local player, so Count - 1 is how many demo friends are seated;
            // the cap keeps at least one seat free, e.g. with adentro = 2 and 4 seats at most 2
            // friends join, leaving one empty.
            if (_mesa.Count - 1 >= Math.Min(adentro, Cupos[modo] - 1)) break;
            _mesa.Add(new Puesto { Nombre = a.Nombre, Puntos = a.Puntos, Listo = true, Amigo = conAmigos });
        }
        // El resto, a la espera: los humanos se van sumando a medida que su señal llega sola.
        while (_mesa.Count < Cupos[modo]) _mesa.Add(null);
    }

    void VistaEspera(Juego juego, float dt)
    {
        _relojMesa += dt;
        BarraSuperior(juego, "SALA DE ESPERA", () => Ir(Zona.Salas), null, true);
        var r = Contenido;
        int cupo = Cupos[_modoDeLaMesa];
        // Indexed by mode number, so this list must stay in the same order as NombresModo and
        // Cupos.
        string[] queGana =
        [
            "3 VIDAS", "3 VIDAS - ULTIMO VIVO", "POR TIEMPO - REAPARECES A LOS 3S", "POR TIEMPO - REAPARECES A LOS 3S",
            "3 GOLES O 5 MINUTOS", "5 MAPAS - UN TOQUE Y AFUERA",
        ];

        // En la demo la mesa se va llenando SOLA: a los pocos segundos entran jugadores de a uno
        // (como en SSB), cada uno en el primer lugar libre.
        if (Demo && _relojMesa > 4 && _mesa.Contains(null))
        {
            // Each arrival takes the first free seat, and resetting the clock below spaces
            // arrivals at least 4 seconds apart.
            int i = _mesa.IndexOf(null);
            string[] gente = ["SEBA_FILOSO", "FIERRITO", "EL_CARNICERO", "DONA_PUNZON"];
            // Name and points come from the seat index, e.g. seat 2 gets EL_CARNICERO with 20000 +
            // 2 * 1500 = 23000 points; the modulo lets tables with more than four seats reuse
            // names.
            _mesa[i] = new Puesto { Nombre = gente[i % gente.Length], Puntos = 20000 + i * 1500, Listo = true };
            _relojMesa = 0;
        }
        // La franja del código solo va donde de verdad hay código: privada o con amigos.
        if (_mesaPrivada || _mesaConAmigos)
        {
            Rayada(new Rectangle(r.X, r.Y, r.Width, 30), Paleta.Peligro);
            Texto.Dibujar(_mesaConAmigos ? "CON AMIGOS - NO SUMA PUNTOS" : "PRIVADA - SIN RANKING", (int)r.X + 12, (int)r.Y + 8, 16, Paleta.Peligro);
            string cod = Idioma.T("CODIGO") + " " + _codigoSala;
            int cw = Texto.Medir(cod, 16);
            Texto.Dibujar(cod, (int)(r.X + r.Width) - cw - 12, (int)r.Y + 8, 16, Paleta.Texto);
        }

        // Cabecera + contador a la derecha (el "4 / 8" ya no aparta la vista).
        float y = r.Y + 44;
        Texto.Dibujar($"{Idioma.T(NombresModo[_modoDeLaMesa])} - {Idioma.T(queGana[_modoDeLaMesa])}", (int)r.X, (int)y, 16, Paleta.Texto);
        int lleno = _mesa.Count(p => p != null);
        string contador = $"{lleno} / {cupo} {Idioma.T("JUGADORES")}";
        int wc = Texto.Medir(contador, 16);
        Texto.Dibujar(contador, (int)(r.X + r.Width) - wc, (int)y, 16, Paleta.TextoTenue);
        y += 24;
        // Contenedor de siguiente nivel: un chip — ARENA + el nombre de la cancha.
        Texto.Dibujar("ARENA:", (int)r.X, (int)y + 2, 12, Paleta.TextoTenue);
        Texto.Dibujar(_arenaDeLaMesa, (int)r.X + 58, (int)y, 16, Paleta.Acento);
        y += 30;

        // Por equipos la mesa van en dos columnas (azul a la izquierda, fucsia a la derecha) y la
        // grilla ya no trae mitades sueltas: el equipo lo da la columna. En los demás sigue en fila.
        bool porEquipos = ModosDeJuego.PorEquipos((ModoDeJuego)(byte)_modoDeLaMesa);
        // Seats before mitad go to the left (blue) column and the rest to the right, e.g. with 8
        // seats indices 0-3 are blue and 4-7 fuchsia; Max keeps the modulo below from dividing by
        // zero when cupo is 1.
        int mitad = Math.Max(1, cupo / 2);
        Navegar(_mesa.Count, conBotones: true);
        NavegarBotones(3);   // los tres de abajo traen A, no el mouse
        for (int i = 0; i < _mesa.Count; i++)
        {
            // In team mode both columns restart at the top through i % mitad; otherwise seats
            // stack in one column 58 px apart.
            float ry = y + (porEquipos ? (i % mitad) * 62 : i * 58);
            float cajaX = porEquipos && i >= mitad ? r.X + r.Width / 2 + 8 : r.X;
            float cajaAncho = porEquipos ? r.Width / 2 - 8 : r.Width;
            // The team heading goes above the first seat of each column, and the 16 px added below
            // makes room for it.
            if (porEquipos && i % mitad == 0)
            {
                var col = Paleta.Personaje(i < mitad ? 4 : 0);   // azul = 4, fucsia = 0
                Texto.Dibujar($"{Idioma.T("EQUIPO")} {Idioma.T(col.Nombre).ToUpperInvariant()}", (int)cajaX, (int)(y - 4), 12, col.Tono);
            }
            if (porEquipos) ry += 16;
            var caja = new Rectangle(cajaX, ry, cajaAncho, 52);
            var p = _mesa[i];
            bool foco = !_enAccion && _fila == i;

            if (p == null)   // el lugar está libre
            {
                Rayada(caja, Paleta.TextoTenue);
                Texto.Dibujar("LIBRE", (int)caja.X + 14, (int)caja.Y + 8, 16, Paleta.TextoTenue);
                Texto.Dibujar("(A) INVITAR AMIGO", (int)caja.X + 14, (int)caja.Y + 30, 12, foco ? Paleta.Texto : Paleta.ConAlfa(Paleta.TextoTenue, .6f));
                if (foco) DrawRectangleLinesEx(caja, 2, Paleta.Acento);
                if (foco && _nav.Confirmar())
                    Avisar(Demo ? "demo: aqui se abre tu lista de amigos" : "los amigos llegan con el servidor");
                continue;
            }

            // The stripe color decides the team the same way as the heading, by column, and is
            // drawn only in team mode.
            var stripe = porEquipos ? (i < mitad ? Paleta.Personaje(4).Tono : Paleta.Personaje(0).Tono) : Paleta.Pared;
            DrawRectangleRec(caja, Paleta.ConAlfa(Color.White, p.EsVos ? .05f : .03f));
            DrawRectangleLinesEx(caja, foco ? 2 : 1, foco ? Paleta.Acento : Paleta.Pared);
            if (porEquipos) DrawRectangle((int)caja.X, (int)caja.Y, 4, (int)caja.Height, stripe);
            Texto.Dibujar(p.EsVos ? NombreVisible(juego) : p.Nombre, (int)caja.X + 16, (int)caja.Y + 6, 20, Paleta.Texto);
            IconoPuntos(caja.X + 21, caja.Y + 38, 5);
            Texto.Dibujar($"{Miles(p.Puntos)} {Idioma.Pts}", (int)caja.X + 32, (int)caja.Y + 31, 12, Paleta.TextoTenue);

            // The crown goes only to the local player in seat 0, the host; the AMIGO tag shows
            // only when there is no crown.
            if (p.EsVos && i == 0) IconoCorona(caja.X + caja.Width - 28, caja.Y + 9);
            else if (p.Amigo) Texto.Dibujar("AMIGO", (int)(caja.X + caja.Width) - 60, (int)caja.Y + 8, 12, Paleta.TextoTenue);

            // El lateral derecho lo arma LA MESA, no cada fila dónde le alcance: así el
            // botón LISTO, el chip TÚ, la corona y el AMIGO caen en el mismo lugar. Decides
            // tú AUN con gente adentro — nadie te arranca del asiento LISTO.
            float xL = caja.X + caja.Width - 12;
            if (p.Listo)
            {
                // El check dibujado (INV_Listo): el tilde azul es de Windows, acá no.
                int w = Texto.Medir("LISTO", 12);
                Texto.Dibujar("LISTO", (int)(xL - w), (int)caja.Y + 31, 12, Bien);
                IconoListo(xL - w - 16, caja.Y + 29);
                // xL moves left past the status text, so the TU chip drawn next lines up right
                // after it on every row.
                xL -= w + 24;
            }
            else
            {
                int w = Texto.Medir("ESPERANDO", 12);
                Texto.Dibujar("ESPERANDO", (int)(xL - w), (int)caja.Y + 31, 12, Paleta.ConAlfa(Paleta.TextoTenue, .8f));
                xL -= w + 8;
            }

            if (p.EsVos)
            {
                var rs = new Rectangle(xL - 44, caja.Y + 29, 38, 17);   // el chip TÚ
                DrawRectangleRec(rs, Paleta.Acento);
                Texto.Dibujar("TU", (int)rs.X + 10, (int)rs.Y + 3, 12, Paleta.Fondo);
            }
            // Only the local player's own seat changes ready state; confirming on other filled
            // seats does nothing.
            if (p.EsVos && foco && _nav.Confirmar()) p.Listo = !p.Listo;
        }

        // El plano de la mesa, flotando abajo (una cajita sin caja — LoL): miniatura +
        // nombre del arena. Andar por mercado o fuego ES ir para ese duelo: aquí SE VE el mapa.
        int idxMesa = Array.FindIndex(Mapa.Disenos, d => d.Nombre == _arenaDeLaMesa);
        // The preview is drawn only when the table's arena name matches a known design.
        if (idxMesa >= 0)
        {
            const float mw = 220, mh = 104;   // reducido: angosto para no tapar la lista de jugadores
            var rs = new Rectangle(r.X + (r.Width - mw) / 2, r.Y + r.Height - mh - 6, mw, mh);
            DrawRectangleRec(rs, Paleta.ConAlfa(Paleta.Fondo, 0.9f));
            PantallaMapa.Miniatura(new Rectangle(rs.X + 6, rs.Y + 6, rs.Width - 12, rs.Height - 12), PantallaMapa.Armada(idxMesa));
            DrawRectangleLinesEx(rs, 1, Paleta.ConAlfa(Paleta.Acento, 0.5f));
            int aw = Texto.Medir(_arenaDeLaMesa, 12);
            Texto.Dibujar(_arenaDeLaMesa, (int)(rs.X + rs.Width / 2 - aw / 2f), (int)rs.Y - 16, 12, Paleta.TextoTenue);
        }
        // Starting needs every seat filled and every occupied seat ready.
        bool dispuestos = lleno == cupo && _mesa.All(p => p == null || p.Listo);
        // The missing count adds empty seats to seated players who are not ready, e.g. 8 seats, 6
        // filled, 1 not ready gives 8 - 6 + 1 = 3.
        int faltan = cupo - lleno + _mesa.Count(p => p != null && !p.Listo);
        int b = BarraAccion([
            new("EMPEZAR", "A", dispuestos, Deshabilitado: !dispuestos, Motivo: dispuestos ? "" : $"{Idioma.T("FALTA")} {faltan}"),
            new("COPIAR CODIGO", "X"),
            new(Idioma.Salir, "B", Peligro: true),
        ]);
        if (b == 0 && dispuestos) Avisar("hasta aqui llega la interfaz: los modos online se juegan cuando este el servidor");
        if (b == 1) { Raylib.SetClipboardText(_codigoSala); Avisar($"{Idioma.T("codigo")} {_codigoSala} {Idioma.T("copiado")}"); }
        // Leaving returns at once so nothing else is drawn for a screen that is already gone.
        if (b == 2 || _nav.Volver()) { Ir(Zona.Salas); return; }

        Hints("A: listo  -  X: copiar codigo  -  ESC: salir");
        // The side panel uses the same column split as the seats to name the focused row's team.
        Ficha(juego, porEquipos ? (_fila < mitad ? "EQUIPO AZUL" : "EQUIPO FUCSIA") : "ANFITRION");
    }

    /// <summary>Los asientos de la sala ocupados de verdad.</summary>
    static int OcupadosReal(ISesion sesion)
    {
        int n = 0;
        // Counts only seats the session reports as taken, checking every index from 0 up to Cupo.
        for (int i = 0; i < sesion.Cupo; i++) if (sesion.AsientoOcupado(i)) n++;
        return n;
    }
}
