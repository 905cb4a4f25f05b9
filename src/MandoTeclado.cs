/*
 * Keyboard-and-mouse input. Muestrear latches action press edges and aims from the player toward
 * the mouse's world position. Tomar reads the held movement keys, hands over the latched actions
 * and clears them.
 */
using Raylib_cs;
using System.Numerics;

namespace Stab;

public sealed class MandoTeclado : IMando
{
    private bool _lanzar, _esquivar, _bloquear;

    public string Nombre => "Teclado + mouse";
    public bool Conectado => true;
    public bool ConControl => false;
    public float Mira { get; private set; }

    public void Muestrear(Vector2 miPos, Camera2D camara, Blanco[] rivales)
    {
        if (Atajos.Flanco(Accion.Lanzar)) _lanzar = true;
        if (Atajos.Flanco(Accion.Esquivar)) _esquivar = true;
        if (Atajos.Flanco(Accion.Bloquear)) _bloquear = true;

        Vector2 hacia = Camara.MouseEnMundo(camara) - miPos;
        // With the mouse within 1 unit of the player, the previous aim is kept, since the
        // direction would be meaningless.
        if (hacia.LengthSquared() > 1f) Mira = Angulos.DeVector(hacia);
    }

    public EntradaJugador Tomar()
    {
        EntradaJugador s = new() { Mira = Mira };
        // Opposite keys held together cancel to 0.
        if (Atajos.Sostenida(Accion.Arriba)) s.EjeY -= 1;
        if (Atajos.Sostenida(Accion.Abajo)) s.EjeY += 1;
        if (Atajos.Sostenida(Accion.Izquierda)) s.EjeX -= 1;
        if (Atajos.Sostenida(Accion.Derecha)) s.EjeX += 1;
        s.Lanzar = _lanzar; s.Esquivar = _esquivar; s.Bloquear = _bloquear;
        _lanzar = _esquivar = _bloquear = false;
        return s;
    }
}
