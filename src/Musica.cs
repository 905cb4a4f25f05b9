using System;
using System.IO;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Musica de fondo por escenas. Cada pista se busca como
/// &lt;carpeta&gt;/musica_&lt;nombre&gt;.wav, con .mp3 de repuesto.
///
/// Decisiones:
/// - VOLUMEN 0 LITERAL: si la opcion cae a cero ni se carga el archivo.
/// - LOS MENUS RESPIRAN: "menu" elige entre menu1 y menu2 al azar y, al
///   terminar una, manda la otra, ida y vuelta sin corte. El resto de
///   pistas suenan en bucle.
/// </summary>
public static class Musica
{
    /// <summary>
    /// Holds the currently loaded stream; it is only valid while _sonando is true, because Parar
    /// unloads it.
    /// </summary>
    private static Music _musica;
    private static bool _sonando;
    /// <summary>
    /// An empty _pista means nothing is playing, so the next Poner with any name starts fresh.
    /// </summary>
    private static string _pista = "", _carpeta = "";
    private static bool _esMenu;
    private static int _menuActual;
    private static float _volumen = 0.70f;

    public static void Preparar(string carpetaRecursos) => _carpeta = carpetaRecursos;

    /// <summary>Para y olvida la pista: la siguiente vuelve a arrancar.</summary>
    public static void Olvidar()
    {
        Parar();
        _pista = "";
        _esMenu = false;
    }

    /// <summary>
    /// "menu" alterna entre menu1 y menu2; cualquier otro nombre elige la
    /// pista musica_&lt;nombre&gt;. Pedir la pista que ya suena (o el menu
    /// mientras suena) no la corta.
    /// </summary>
    public static void Poner(string nombre)
    {
        // The menu is checked before the _pista comparison, because _pista holds "menu1" or
        // "menu2" and never equals "menu".
        if (nombre == "menu")
        {
            // A menu that is already playing keeps its track; a menu that stopped because of
            // volume or a load failure picks again.
            if (_esMenu && _sonando) return;
            // Next(2) gives 0 or 1, so the starting track is menu1 or menu2.
            PonerMenu(Random.Shared.Next(2) + 1);
            return;
        }
        // Asking for the same track again leaves it running without restarting it.
        if (nombre == _pista) return;
        // With zero volume, no folder or no audio device, nothing is loaded, and the previous
        // track keeps playing.
        if (_volumen <= 0f || _carpeta == "" || !Raylib.IsAudioDeviceReady()) return;
        // The old stream is unloaded before the new one is loaded, so only one stream is open at a
        // time.
        Parar();
        var ruta = Ruta(nombre);
        // With neither file present, the old track has already been stopped, so the result is
        // silence.
        if (ruta == null) return;
        try
        {
            _musica = Raylib.LoadMusicStream(ruta);
            // Scene tracks loop on their own; only menu tracks hand over to each other in Avanzar.
            _musica.Looping = true;
            Raylib.SetMusicVolume(_musica, _volumen);
            Raylib.PlayMusicStream(_musica);
            _sonando = true;
            _pista = nombre;
            _esMenu = false;
        }
        catch { /* sin musica: el juego sigue */ }
    }

    /// <summary>La pista de menú indicada, desde su principio, sin bucle.</summary>
    private static void PonerMenu(int cual)
    {
        if (_volumen <= 0f || _carpeta == "" || !Raylib.IsAudioDeviceReady()) return;
        // Also reached from Avanzar, so it unloads the finished menu track before loading the
        // other.
        Parar();
        var ruta = Ruta("menu" + cual);
        if (ruta == null) return;
        try
        {
            _musica = Raylib.LoadMusicStream(ruta);
            _musica.Looping = false;      // el alterno lo decide Avanzar
            Raylib.SetMusicVolume(_musica, _volumen);
            Raylib.PlayMusicStream(_musica);
            _sonando = true;
            _pista = "menu" + cual;
            _esMenu = true;
            _menuActual = cual;
        }
        catch { /* sin musica: el juego sigue */ }
    }

    /// <summary>
    /// Looks for the .wav first, then the .mp3, and returns null if neither file exists.
    /// </summary>
    private static string Ruta(string nombre)
    {
        var wav = Path.Combine(_carpeta, "musica_" + nombre + ".wav");
        if (File.Exists(wav)) return wav;
        var mp3 = Path.Combine(_carpeta, "musica_" + nombre + ".mp3");
        return File.Exists(mp3) ? mp3 : null;
    }

    /// <summary>
    /// Reposta el buffer (las pistas son streaming y piden alimento cada
    /// frame) y, en los menús, al terminar una pista hace sonar la otra.
    /// </summary>
    public static void Avanzar()
    {
        // Must be called every frame while playing, otherwise the stream buffer runs dry.
        if (!_sonando) return;
        Raylib.UpdateMusicStream(_musica);
        if (_esMenu)
        {
            float total = Raylib.GetMusicTimeLength(_musica);
            // The swap happens 0.15 s before the end, because a non-looping stream may stop before
            // its played time reaches the full length. A length of 0 means the length is unknown,
            // so no swap happens.
            if (total > 0f && Raylib.GetMusicTimePlayed(_musica) >= total - 0.15f)
                PonerMenu(_menuActual == 1 ? 2 : 1);
        }
    }

    /// <summary>
    /// Aplica el volumen en vivo (0..1); a 0 para y descarga la pista.
    /// </summary>
    public static void AplicarVolumen(float volumen)
    {
        // Values outside 0..1 are clamped; for example, 1.4 becomes 1 and -0.2 becomes 0.
        _volumen = Math.Clamp(volumen, 0f, 1f) * 1f;
        // At zero the stream is unloaded, not just muted, and Parar clears _pista, so a later
        // Poner loads the track again.
        if (_volumen <= 0f) Parar();
        else if (_sonando) Raylib.SetMusicVolume(_musica, _volumen);
    }

    /// <summary>¿La música tiene volumen?</summary>
    public static bool Activa => _volumen > 0f;

    /// <summary>
    /// Safe to call repeatedly, because it does nothing when no stream is loaded.
    /// </summary>
    private static void Parar()
    {
        if (!_sonando) return;
        Raylib.StopMusicStream(_musica);
        Raylib.UnloadMusicStream(_musica);
        _sonando = false;
        _pista = "";
    }

    public static void Descargar() => Parar();
}
