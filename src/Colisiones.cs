using System;
using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Pura (ni dibujo ni red): círculo contra paredes rectas. El mapa es todo rectangular, así cada
/// colisión es decidir si un círculo se mete en un rectángulo y, si es así, devolverlo a su borde.
/// </summary>
public static class Colisiones
{
    /// <summary>Punto del rectángulo más cercano al centro. Con el círculo metido en el rectángulo
    /// este punto es a la vez donde está la pared y la dirección por la que hay que salir.</summary>
    public static Vector2 PuntoMasCercano(Rectangle r, Vector2 p) =>
        new(Math.Clamp(p.X, r.X, r.X + r.Width),
            Math.Clamp(p.Y, r.Y, r.Y + r.Height));

    /// <summary>
    /// True only on strict overlap, so a circle exactly touching a wall does not count as inside
    /// it.
    /// </summary>
    public static bool CirculoContraRect(Vector2 centro, float radio, Rectangle r) =>
        Vector2.DistanceSquared(PuntoMasCercano(r, centro), centro) < radio * radio;

    /// <summary>
    /// Mueve el centro del círculo un desplazamiento respetando las paredes: donde querría quedarse
    /// y se queda dentro de una pared, sale por el lado más cercano. Un tanteo de tres pasadas basta
    /// porque las paredes no rotan.
    /// </summary>
    public static Vector2 MoverCirculo(Mapa mapa, Vector2 desde, Vector2 desplazamiento, float radio)
    {
        // The whole displacement is applied first and corrected afterwards, so a displacement
        // longer than a wall's thickness can carry the circle through it.
        Vector2 pos = desde + desplazamiento;
        // Pushing out of one wall can push into another, so it re-checks; after the third pass the
        // position is returned even if it still overlaps.
        for (int vuelta = 0; vuelta < 3; vuelta++)
        {
            bool algo = false;
            foreach (Rectangle r in mapa.Paredes)
            {
                Vector2 cercano = PuntoMasCercano(r, pos);
                Vector2 hacia = pos - cercano;
                float lejos = hacia.LengthSquared();
                // Same strict test as CirculoContraRect: a distance exactly equal to the radius is
                // left alone.
                if (lejos >= radio * radio) continue;
                algo = true;
                // Centro dentro de la pared: no se sabe por dónde salir, así que al lado más cercano.
                pos = lejos > 1e-8f
                    ? cercano + hacia / MathF.Sqrt(lejos) * radio
                    : SalirDeAdentro(r, pos, radio);
            }
            // No wall overlapped on this pass, so later passes would change nothing.
            if (!algo) break;
        }
        return pos;
    }

    /// <summary>Salida de emergencia cuando el centro cae dentro de la pared a pelo.</summary>
    private static Vector2 SalirDeAdentro(Rectangle r, Vector2 pos, float radio)
    {
        // Distance from the centre to each side; the smallest is the shortest way out.
        float izq = pos.X - r.X, der = r.X + r.Width - pos.X, arb = pos.Y - r.Y, aba = r.Y + r.Height - pos.Y;
        float min = MathF.Min(MathF.Min(izq, der), MathF.Min(arb, aba));
        // On a tie the order decides: left, then right, then top, then bottom.
        if (min == izq) return new Vector2(r.X - radio, pos.Y);
        if (min == der) return new Vector2(r.X + r.Width + radio, pos.Y);
        if (min == arb) return new Vector2(pos.X, r.Y - radio);
        return new Vector2(pos.X, r.Y + r.Height + radio);
    }

    /// <summary>
    /// El primer punto donde el segmento a→b atraviesa el rectángulo y la normal de la cara por
    /// donde entra. Slab por ejes —x entre los costados del rectángulo, después y—: la normal es la
    /// de la cara cuya parada es mayor.
    /// -1 sin choque.
    /// </summary>
    public static float SegmentoContraRect(Vector2 a, Vector2 b, Rectangle r, out Vector2 normal)
    {
        normal = Vector2.Zero;
        Vector2 dir = b - a;
        // Segment parameters clipped to 0..1; entra stays at 0 if the segment already starts
        // inside the rectangle.
        float entra = 0f, sale = 1f;
        Vector2 nEntra = Vector2.Zero;

        // Por el eje x (costado izquierdo y derecho)
        if (!Losa(a.X, dir.X, r.X, r.X + r.Width, new Vector2(-1, 0), new Vector2(1, 0), ref entra, ref sale, ref nEntra)) return -1f;
        // Por el eje y (arriba y abajo)
        if (!Losa(a.Y, dir.Y, r.Y, r.Y + r.Height, new Vector2(0, -1), new Vector2(0, 1), ref entra, ref sale, ref nEntra)) return -1f;

        // Zero normal when the segment starts inside, because no face was crossed.
        normal = nEntra;
        return entra;
    }

    /// <summary>Un par de caras paralelas del slab: si el rayo ya está entre ellas en este eje lo deja pasar; si camina, mira cuándo entra y cuándo sale.</summary>
    private static bool Losa(float origen, float direccion, float min, float max, Vector2 normalMin, Vector2 normalMax, ref float tEntra, ref float tSale, ref Vector2 normalEntra)
    {
        // Parallel to this axis: it crosses only if it already lies between the two faces;
        // otherwise it never enters.
        if (MathF.Abs(direccion) < 1e-6f) return origen >= min && origen <= max;

        float tMin = (min - origen) / direccion;
        float tMax = (max - origen) / direccion;
        Vector2 nMin = normalMin, nMax = normalMax;
        // Moving in the negative direction it meets the max face first, so the times and their
        // normals swap.
        if (tMin > tMax) { (tMin, tMax) = (tMax, tMin); (nMin, nMax) = (nMax, nMin); }
        if (tMin > tEntra) { tEntra = tMin; normalEntra = nMin; }
        if (tMax < tSale) tSale = tMax;
        // The entry/exit interval must be non-empty and must overlap the segment between 0 and 1.
        return tEntra <= tSale && tSale >= 0f && tEntra <= 1f;
    }

    /// <summary>
    /// Primer punto, de 0 (empieza dentro) a 1 (termina), donde el segmento a→b se mete dentro del
    /// círculo; -1 si no. Es ecuación de segundo grado: dónde el punto del rayo cae exactamente a
    /// radio de distancia.
    /// </summary>
    public static float SegmentoContraCirculo(Vector2 a, Vector2 b, Vector2 centro, float radio)
    {
        Vector2 dir = b - a;
        Vector2 desde = a - centro;

        float A = Vector2.Dot(dir, dir);
        // Zero-length segment: 0 if the point is already inside the circle, -1 if not.
        if (A < 1e-6f)
            return Vector2.DistanceSquared(a, centro) <= radio * radio ? 0f : -1f;

        float B = 2f * Vector2.Dot(desde, dir);
        float C = Vector2.Dot(desde, desde) - radio * radio;
        float discriminante = B * B - 4f * A * C;
        if (discriminante < 0f) return -1f;

        discriminante = MathF.Sqrt(discriminante);
        float t1 = (-B - discriminante) / (2f * A);
        float t2 = (-B + discriminante) / (2f * A);
        // t1 is the entry, the smaller root; if it falls before 0 while t2 does not, the segment
        // starts inside and the answer is 0.
        if (t1 < 0f && t2 >= 0f) return 0f;
        if (t1 >= 0f && t1 <= 1f) return t1;
        if (t2 >= 0f && t2 <= 1f) return t2;
        return -1f;
    }

    /// <summary>Empuja una posición de centro libre fuera de todos los rebotadores, recolocada contra las paredes tras cada vuelta.</summary>
    public static Vector2 RodearRebotadores(Mapa mapa, Vector2 pos, float radio)
    {
        // Without bouncers the wall pass is skipped too, so the position comes back unchanged.
        if (mapa.Rebotes.Length == 0) return pos;
        // Fixed 25 clearance plus the circle's radius around each bouncer centre.
        float libre = Ajustes.RadioRebotador + radio;

        for (int vuelta = 0; vuelta < 2; vuelta++)
        {
            bool algo = false;
            foreach (Vector2 c in mapa.Rebotes)
            {
                Vector2 hacia = pos - c;
                float lejos = hacia.LengthSquared();
                if (lejos >= libre * libre) continue;
                algo = true;
                // Centre right on the bouncer: no direction exists, so it goes out along +x.
                pos = lejos > 1e-8f ? c + hacia / MathF.Sqrt(lejos) * libre : c + new Vector2(libre, 0f);
            }
            if (!algo) break;
            // Leaving a bouncer can push into a wall, so it goes back through the walls with zero
            // displacement.
            pos = MoverCirculo(mapa, pos, Vector2.Zero, radio);
        }
        return pos;
    }
}
