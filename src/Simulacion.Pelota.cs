using System.Numerics;

namespace Stab;

public sealed partial class Simulacion
{
    // ---------------------------------------------------------------
    // La pelota del fútbol
    // ---------------------------------------------------------------

    /// <summary>La línea de cada arco, y la boca del arco: un tercio del alto de la cancha.</summary>
    private const float LineaDeGol = 78f, BocaDesde = Ajustes.AltoArena / 3f, BocaHasta = Ajustes.AltoArena * 2f / 3f;

    /// <summary>
    /// La pelota rueda y frena, rebota en las paredes y en los rebotadores, los jugadores la
    /// empujan con el cuerpo y la patean con el dash o el parry; si cruza la línea de un arco es
    /// gol y la ronda se termina.
    /// </summary>
    private void AvanzarPelota(float dt)
    {
        // The chaining window after a kick runs down here; PatearPelota opens it.
        if (Pelota.Pateada > 0) Pelota.Pateada = MathF.Max(0, Pelota.Pateada - dt);

        for (int i = 0; i < Jugadores.Length; i++) TocarPelota(i);

        // Friction in the same form as the push decay of the players.
        Pelota.Vel *= MathF.Max(0, 1 - Ajustes.FriccionPelota * dt);
        if (Pelota.Vel.LengthSquared() < 1) Pelota.Vel = Vector2.Zero;
        float rapidez = Pelota.Vel.Length();
        if (rapidez > Ajustes.VelocidadMaximaPelota) Pelota.Vel *= Ajustes.VelocidadMaximaPelota / rapidez;

        // The step is cut into pieces no longer than 20 units, so a fast ball never jumps over a
        // wall one column thick.
        Vector2 mover = Pelota.Vel * dt;
        int pedazos = Math.Max(1, (int)MathF.Ceiling(mover.Length() / 20f));
        for (int p = 0; p < pedazos; p++)
        {
            Vector2 paso = Pelota.Vel * (dt / pedazos);
            Vector2 quiere = Pelota.Pos + paso;
            Vector2 queda = Colisiones.MoverCirculo(Mapa, Pelota.Pos, paso, Ajustes.RadioPelota);
            Pelota.Pos = queda;
            // Whatever the wall took back is the direction it pushed from.
            Vector2 empuje = queda - quiere;
            if (empuje.LengthSquared() > 1e-6f) Rebotar(Angulos.Normalizar(empuje), Ajustes.RebotePared);
            foreach (var r in Mapa.Rebotes)
            {
                Vector2 hacia = Pelota.Pos - r;
                float libre = Ajustes.RadioRebotador + Ajustes.RadioPelota;
                if (hacia.LengthSquared() >= libre * libre) continue;
                Vector2 n = Angulos.Normalizar(hacia);
                if (n == Vector2.Zero) n = new Vector2(1, 0);
                Pelota.Pos = r + n * libre;
                // The bouncer hits back: the ball leaves faster than it came.
                Rebotar(n, 1f);
                Pelota.Vel += n * MathF.Max(Ajustes.VelocidadMinimaRebote, Pelota.Vel.Length() * Ajustes.ImpulsoRebotador);
            }
            if (Gol()) return;
        }
    }

    /// <summary>Refleja la velocidad contra una cara de normal n, perdiendo lo que diga el rebote.</summary>
    private void Rebotar(Vector2 n, float rebote)
    {
        float contra = Vector2.Dot(Pelota.Vel, n);
        if (contra < 0) Pelota.Vel -= (1 + rebote) * contra * n;
    }

    /// <summary>
    /// El jugador que toca la pelota: con el cuerpo la empuja, con el dash o el parry la patea.
    /// Dentro de la ventana de un pelotazo anterior la patada suma parte de lo que ya llevaba.
    /// </summary>
    private void TocarPelota(int i)
    {
        ref var j = ref Jugadores[i];
        if (j.Fuera) return;
        Vector2 hacia = Pelota.Pos - j.Pos;
        float d = hacia.Length();
        // The parry reaches the ball from farther away than the body, as far as the bots try it.
        bool parry = j.Bloqueando && d < 55f;
        float cuerpo = RadioDe(i) + Ajustes.RadioPelota;
        if (!parry && d >= cuerpo) return;

        Vector2 n = d > 0.001f ? hacia / d : Angulos.ADireccion(j.Mira);
        if (d < cuerpo) Pelota.Pos = SacarDePared(j.Pos + n * cuerpo);
        bool recien = Pelota.Pateada > Ajustes.VentanaEncadenado - 0.2f && Pelota.Duenio == i;
        Pelota.Duenio = (sbyte)i;

        bool dash = j.EsquiveRestante > 0;
        // One dash or one parry kicks once: the same player does not kick again for 0.2 s, longer
        // than either move lasts.
        if ((dash || parry) && !recien)
        {
            // The ball leaves along the contact, turned at most so far from where the move aims:
            // the dash opens wide, the parry sends it closer to its aim.
            Vector2 apunta = dash ? j.EsquiveDir : Angulos.ADireccion(j.Mira);
            float abre = dash ? Ajustes.AperturaDesvio : Ajustes.AperturaRebote;
            float desvio = MathF.IEEERemainder(Angulos.DeVector(n) - Angulos.DeVector(apunta), MathF.Tau);
            Vector2 dir = Angulos.ADireccion(Angulos.DeVector(apunta) + Math.Clamp(desvio, -abre, abre));
            float fuerza = dash ? Ajustes.PelotazoDash : Ajustes.PelotazoParry;
            if (Pelota.Pateada > 0) fuerza += Pelota.Vel.Length() * Ajustes.ImpulsoEncadenado;
            Pelota.Vel = dir * fuerza;
            Pelota.Pateada = Ajustes.VentanaEncadenado;
            Eventos.Add(new Evento(TipoEvento.PelotaGolpe, Pelota.Pos, i, 0f));
            return;
        }
        if (d >= cuerpo) return;
        // Con el cuerpo la tapa: rebota en el jugador y sale al menos con el empuje mínimo.
        Rebotar(n, Ajustes.ReboteTapada);
        float sale = Vector2.Dot(Pelota.Vel, n);
        if (sale < Ajustes.VelocidadMinimaRebote) Pelota.Vel += n * (Ajustes.VelocidadMinimaRebote - sale);
    }

    /// <summary>
    /// Si la pelota cruzó la línea de un arco: el equipo 0 ataca hacia la derecha, así que un gol
    /// en el arco izquierdo es del equipo 1.
    /// </summary>
    private bool Gol()
    {
        if (Fase != FasePartida.Jugando) return false;
        var p = Pelota.Pos;
        if (p.Y < BocaDesde || p.Y > BocaHasta) return false;
        int equipo;
        if (p.X <= LineaDeGol) equipo = 1;
        else if (p.X >= Ajustes.AnchoArena - LineaDeGol) equipo = 0;
        else return false;

        Eventos.Add(new Evento(TipoEvento.Gol, p, equipo, 0f));
        UltimoGol = (sbyte)equipo;
        // Only a goal in the other team's net is credited; an own goal counts for the team alone.
        int autor = Pelota.Duenio;
        if (autor >= 0 && autor < Jugadores.Length && Jugadores[autor].Equipo == equipo)
        {
            Jugadores[autor].Goles++;
            Jugadores[autor].Puntos += Ajustes.PuntosPorGol;
        }
        // Los escudos de la cancha salen del lado del que recibió el gol.
        EscudoLado = (sbyte)(1 - equipo);
        Pelota.Vel = Vector2.Zero;
        TerminarRondaEquipos(equipo, p);
        return true;
    }
}
