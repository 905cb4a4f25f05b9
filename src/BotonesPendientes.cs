namespace Stab;

/// <summary>
/// Los botones que se pulsaron mientras no se simulaba: no se pueden tirar,
/// porque el usuario los ha pulsado de verdad. Se acumulan y se sirven en la
/// siguiente entrada que se simula.
/// </summary>
public struct BotonesPendientes
{
    private bool _lanzar;
    private bool _esquivar;
    private bool _bloquear;

    /// <summary>Anota lo que vino en una entrada.</summary>
    public void Anotar(in EntradaJugador entrada)
    {
        // OR keeps a press that arrived in any of several entries noted before the next Aplicar.
        _lanzar |= entrada.Lanzar;
        _esquivar |= entrada.Esquivar;
        _bloquear |= entrada.Bloquear;
    }

    /// <summary>
    /// Mete lo anotado en la entrada que se va a simular y lo olvida.
    /// </summary>
    public void Aplicar(ref EntradaJugador entrada)
    {
        // Overwrites rather than merges: the entry's own buttons survive only if they were noted
        // first.
        entrada.Lanzar = _lanzar;
        entrada.Esquivar = _esquivar;
        entrada.Bloquear = _bloquear;
        _lanzar = false;
        _esquivar = false;
        _bloquear = false;
    }

    public void Limpiar()
    {
        _lanzar = false;
        _esquivar = false;
        _bloquear = false;
    }
}
