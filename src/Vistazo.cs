namespace Stab;

/// <summary>Los datos que la pantalla de partida necesita para dibujar el HUD de un asiento.</summary>
public readonly record struct Vistazo(
    int Yo,
    float Tiempo,
    string CodigoSala = null,
    bool MostrarMira = true,
    bool MostrarHud = true,
    bool Duo = false,
    string Ayuda = "",
    string[] Nombres = null,
    int Ping = 0,
    int Locales = 1,
    bool Espectador = false,
    bool FinalListo = true,
    float Entreacto = 0f,
    float Cortina = 0f);
