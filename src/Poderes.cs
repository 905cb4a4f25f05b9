// SIMULACION DEL MUNDO — pura lógica, sin dibujo ni red

using System.Numerics;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Lo que uno lleva escrito encima: el color del traje, la skin y el sombrero.
/// </summary>
public struct Aspecto
{
    public int Color;
    public int Skin;
    public int Sombrero;
    public Aspecto(int color, int skin, int sombrero) { Color = color; Skin = skin; Sombrero = sombrero; }
}

/// <summary>
/// Los poderes del mapa: en qué modos salen y cómo se llaman.
/// </summary>
public static class Poderes
{
    /// <summary>
    /// Must match the number of real Poder values (Ninguno, the last, is not one); Nombre sends
    /// any value without its own case to "LENTIN".
    /// </summary>
    public const int Cuantos = 9;
    /// <summary>Si no es null, el poder que sale siempre.</summary>
    public static Poder? Forzado = null;

    /// <summary>Si el poder sale en ese modo.</summary>
    public static bool SaleEn(Poder p, ModoDeJuego modo) => modo switch
    {
        ModoDeJuego.Futbol => p is Poder.Escudo or Poder.TiempoExtra,
        ModoDeJuego.Clasico => p != Poder.TiempoExtra,
        ModoDeJuego.Supervivencia => p != Poder.TiempoExtra,   // sin tiempo que prolongar
        ModoDeJuego.Rondas => p != Poder.DanoExtra,
        _ => true,
    };

    /// <summary>
    /// Un poder al azar de los que salen en ese modo, sin repetir <paramref name="salvo"/>.
    /// Si hay uno forzado, sale siempre ese.
    /// </summary>
    public static Poder AlAzar(ModoDeJuego modo, Poder? salvo = null)
    {
        if (Forzado is Poder forzado) return forzado;
        var posibles = new List<Poder>();
        for (int i = 0; i < Cuantos; i++)
        {
            var p = (Poder)i;
            if (p != salvo && SaleEn(p, modo)) posibles.Add(p);
        }
        return posibles[Random.Shared.Next(posibles.Count)];
    }

    /// <summary>Nombre del poder en pantalla.</summary>
    public static string Nombre(Poder p) => p switch
    {
        Poder.Escudo => "ESCUDO",
        Poder.Espadon => "ESPADON",
        Poder.Agilidad => "AGILIDAD",
        Poder.Devolver => "DEVOLVER",
        Poder.Pequenin => "PEQUEÑIN",
        Poder.DashExtra => "DASH EXTRA",
        Poder.DanoExtra => "DAÑO EXTRA",
        Poder.TiempoExtra => "TIEMPO EXTRA",
        _ => "LENTIN",
    };
}
