using Raylib_cs;

namespace Stab;

/// <summary>
/// Los sonidos del juego. Cada uno vive como archivo en una carpeta (sonido_&lt;nombre&gt;, .wav o .mp3).
/// Un sonido guarda algunas copias para que se puedan solapar sin pisarse.
/// Si la máquina no tiene salida de audio, todo esto es inerte: llamar no cuesta nada.
/// </summary>
public static class Sonidos
{
    /// <summary>Volumen general: 0,7 por defecto.</summary>
    public static float Volumen { get; set; } = 0.7f;

    /// <summary>
    /// Each key holds Voces sounds: slot 0 is the loaded file and the other slots are aliases of
    /// it, so they share its data.
    /// </summary>
    private static readonly Dictionary<string, Sound[]> _sonidos = new();
    /// <summary>
    /// Holds the next voice to use for each name. A name that is missing here starts at voice 0.
    /// </summary>
    private static readonly Dictionary<string, int> _turno = new();
    private const int Voces = 4;
    private static bool _abierto;

    /// <summary>Cada sonido va con su propio volumen de fábrica, además del general.</summary>
    private static readonly Dictionary<string, float> _ganancia = new()
    {
        ["aplauso"] = 0.5f, ["aplausoronda"] = 0.45f, ["ko"] = 1.8f,
    };

    private const float NivelWow = 0.3f;

    /// <summary>Por nombre, o por el prefijo de familia, para los que no tienen su propio número.</summary>
    private static float GananciaDe(string nombre)
    {
        // An exact name wins over any prefix. Prefixes are checked in order, so "romper" is tested
        // before "fuego" and "wow".
        if (_ganancia.TryGetValue(nombre, out float g)) return g;
        if (nombre.StartsWith("romper")) return 0.32f;
        if (nombre.StartsWith("fuego")) return 0.45f;
        if (nombre.StartsWith("wow")) return NivelWow;
        return 1f;
    }

    /// <summary>Lee los archivos de la carpeta (sonido_&lt;nombre&gt;.wav o .mp3) y prepara las copias de cada uno.</summary>
    public static void Cargar(string carpeta)
    {
        // With a volume of zero or less at startup, the audio device is never opened. Every later
        // call then returns early, and raising the volume with AplicarVolumen will not load
        // anything.
        if (Volumen <= 0f) return;
        try
        {
            Raylib.InitAudioDevice();
            if (!Raylib.IsAudioDeviceReady()) return;
            _abierto = true;

            foreach (string archivo in Directory.EnumerateFiles(carpeta, "sonido_*")
                .Where(r => r.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
                         || r.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase)))
            {
                string nombre = Path.GetFileNameWithoutExtension(archivo);
                // The key is the file name minus "sonido_" and the extension, so
                // "sonido_golpe.wav" becomes "golpe". A .wav and an .mp3 with the same key leave
                // only the one enumerated last.
                string clave = nombre["sonido_".Length..];
                var grupo = new Sound[Voces];
                grupo[0] = Raylib.LoadSound(archivo);
                for (int i = 1; i < Voces; i++) grupo[i] = Raylib.LoadSoundAlias(grupo[0]);
                // Effective level is the general volume times the gain. For "ko" at the default
                // that is 0.7 × 1.8 = 1.26.
                foreach (var s in grupo) Raylib.SetSoundVolume(s, Volumen * GananciaDe(clave));
                _sonidos[clave] = grupo;
            }
            Console.WriteLine($"[stab] {_sonidos.Count} sonidos cargados");
        }
        catch
        {
            // Any failure leaves the game silent. Groups loaded before the failure remain in the
            // dictionary.
            _abierto = false;
        }
    }

    /// <summary>Aplica el volumen de nuevo a todas las voces ya cargadas.</summary>
    public static void AplicarVolumen(float volumen)
    {
        // Out-of-range input is clamped, so 1.4 becomes 1 and -0.2 becomes 0.
        Volumen = Math.Clamp(volumen, 0f, 1f) * 1f;
        if (!_abierto) return;
        foreach (var (nombre, grupo) in _sonidos)
            foreach (var s in grupo) Raylib.SetSoundVolume(s, Volumen * GananciaDe(nombre));
    }

    /// <summary>Toca un sonido por nombre (un golpe, un lanzamiento, un aplauso…); la copia que toca rota por si se solapa.</summary>
    public static void Reproducir(string nombre) => Reproducir(nombre, 1f);

    /// <summary>
    /// Igual que arriba, pero subiendo o bajando el tono (1 es normal).
    /// </summary>
    public static void Reproducir(string nombre, float tono)
    {
        if (!_abierto || !_sonidos.TryGetValue(nombre, out var grupo)) return;
        // Voices are used in rotation. With 4 voices, a fifth quick call for the same name
        // restarts voice 0.
        int i = _turno.GetValueOrDefault(nombre);
        _turno[nombre] = (i + 1) % grupo.Length;
        // Pitch stays set on that voice. The one-argument overload passes 1, which puts it back to
        // normal.
        try { Raylib.SetSoundPitch(grupo[i], tono); Raylib.PlaySound(grupo[i]); }
        catch { /* Un sonido que falla no puede tumbar el combate. */ }
    }

    /// <summary>Toca un sonido de una familia cualquiera ("golpe", "romper", "fuego"); devuelve cuál fue, o "" si no hay ninguno.</summary>
    public static string AlAzar(string familia)
    {
        // This is a prefix match, so any key that starts with the family counts. An empty family
        // matches every sound.
        var nombres = _sonidos.Keys.Where(k => k.StartsWith(familia)).ToList();
        if (nombres.Count == 0) return "";
        string elegido = nombres[Random.Shared.Next(nombres.Count)];
        Reproducir(elegido);
        return elegido;
    }

    // Reacciones que tardan un poco en sonar (un momento gordo que merece un aplauso de la tribuna encima).
    private static readonly List<(float dentro, string sonido)> _agenda = new();

    /// <summary>Toca un sonido dentro de un rato (segundos del combate).</summary>
    public static void Programar(string nombre, float dentro) => _agenda.Add((dentro, nombre));

    // Los sonidos que se están apagando a propósito: volumen que baja y al final paran.
    private static readonly List<(string sonido, float queda, float total)> _apagando = new();

    /// <summary>Toca los programados que ya tocan y apaga del todo los que se hayan pedido con <see cref="Apagar"/>.</summary>
    public static void Avanzar(float dt)
    {
        // Fades advance before the scheduled cues are handled.
        AvanzarApagados(dt);
        // The loop runs backwards so that RemoveAt does not skip the entry after the removed one.
        for (int i = _agenda.Count - 1; i >= 0; i--)
        {
            var (dentro, sonido) = _agenda[i];
            dentro -= dt;
            if (dentro > 0) { _agenda[i] = (dentro, sonido); continue; }
            _agenda.RemoveAt(i);
            // A name that matches neither a sound nor a family is dropped without any sound.
            if (_sonidos.ContainsKey(sonido)) Reproducir(sonido);
            else AlAzar(sonido);     // si no existe el nombre, se prueba como familia
        }
    }

    /// <summary>
    /// Baja un sonido hasta el silencio en unas décimas y lo para.
    /// </summary>
    public static void Apagar(string nombre, float en = 0.45f)
    {
        if (!_abierto || !_sonidos.ContainsKey(nombre)) return;
        // A second request for a sound that is already fading is ignored, and the first duration
        // is kept.
        if (_apagando.Any(x => x.sonido == nombre)) return;
        // With en at 0 or less, the sound stops on the next Avanzar. The stop branch runs first,
        // so queda / total is never computed in that case.
        _apagando.Add((nombre, en, en));
    }

    private static void AvanzarApagados(float dt)
    {
        for (int i = _apagando.Count - 1; i >= 0; i--)
        {
            var (nombre, queda, total) = _apagando[i];
            queda -= dt;
            if (!_sonidos.TryGetValue(nombre, out var grupo)) { _apagando.RemoveAt(i); continue; }
            // The normal level is restored after the stop, so the next play of this sound is not
            // silent.
            float volver = Volumen * GananciaDe(nombre);
            if (queda <= 0f)
            {
                foreach (var s in grupo)
                {
                    try { Raylib.StopSound(s); } catch { }
                    Raylib.SetSoundVolume(s, volver);
                }
                _apagando.RemoveAt(i);
            }
            else
            {
                // The fade is linear. Halfway through a 0.45 s fade, the volume is half the normal
                // level.
                foreach (var s in grupo) Raylib.SetSoundVolume(s, volver * (queda / total));
                _apagando[i] = (nombre, queda, total);
            }
        }
    }

    /// <summary>Lo programado y lo que se estaba apagando se olvida al acabar el combate.</summary>
    public static void Olvidar()
    {
        _agenda.Clear();
        _apagando.Clear();
    }

    /// <summary>Callan todas las copias de todos los sonidos en ese instante: al salir a otra pantalla, una cancha nueva no hereda sonidos de fondo ni pitidos olvidados.</summary>
    public static void CallarTodo()
    {
        _agenda.Clear();
        _apagando.Clear();
        if (!_abierto) return;
        // Each voice is stopped and its volume reset, so a fade cut off midway does not leave a
        // voice quiet.
        foreach (var (nombre, grupo) in _sonidos)
            foreach (var s in grupo)
            {
                try { Raylib.StopSound(s); } catch { }
                Raylib.SetSoundVolume(s, Volumen * GananciaDe(nombre));
            }
    }

    /// <summary>Quita de la agenda lo que quede pendiente de una familia.</summary>
    public static void Olvidar(string familia) => _agenda.RemoveAll(x => x.sonido.StartsWith(familia));

    /// <summary>Qué sonido suena para cada cosa que pasa en el combate.</summary>
    public static void Reaccionar(Evento e, int yo)
    {
        switch (e.Tipo)
        {
            case TipoEvento.Lanza:
                Reproducir("lanzar");
                break;
            case TipoEvento.Clava:
                Reproducir("clavar");
                break;
            case TipoEvento.ClavaEspadon:
                Reproducir("clavar");
                break;
            case TipoEvento.PropRoto:
                AlAzar("romper");
                break;
            case TipoEvento.Cae:
                Reproducir("caer");
                break;
            case TipoEvento.Recoge:
                Reproducir("recoger");
                break;
            case TipoEvento.Robo:
                Reproducir("chispas");
                Reproducir("recoger");
                ReaccionaLaTribuna();
                break;
            case TipoEvento.Golpe:
                Reproducir("golpe");
                ReaccionaLaTribuna();
                break;
            case TipoEvento.Esquiva:
                Reproducir("dash");
                break;
            case TipoEvento.Bloquea:
                Reproducir("clavar");
                break;
            case TipoEvento.Rebote:
                Reproducir("chispas");
                Reproducir("clavar");
                ReaccionaLaTribuna();
                break;
            case TipoEvento.Chispas:
                Reproducir("chispas");
                break;
            case TipoEvento.Relevo:
                Reproducir("chispas");
                Reproducir("clavar");
                break;
            case TipoEvento.EscudoSale:
                Reproducir("emerge");
                break;
            case TipoEvento.CupulaRota:
                Reproducir("vidrio");
                break;
            case TipoEvento.Escudo:
                Reproducir("escudo");
                break;
            case TipoEvento.EscudoRoto:
                Reproducir("escudoroto");
                break;
            case TipoEvento.Fin:
                // The local player, yo, is compared with the event's Quien to choose between the
                // win and loss sounds.
                Reproducir(e.Quien == yo ? "ganaste" : "perdiste");
                break;
            default:
                // El resto (paraliza, pelota, gol, ronda, reaparece, eliminado, última ronda…) de momento no suena, a propósito.
                break;
        }
    }

    /// <summary>Una reacción de la tribuna a un golpe gordo: de tres a cinco oles, cada uno a su tiempo.</summary>
    private static void ReaccionaLaTribuna()
    {
        // Next(3, 6) yields 3 to 5 cheers. Each one is delayed between 0.10 and 0.44 s.
        int olas = Random.Shared.Next(3, 6);
        for (int i = 0; i < olas; i++) Programar("wow", 0.10f + (float)Random.Shared.NextDouble() * 0.34f);
    }

    /// <summary>Libera todos los sonidos y cierra el audio.</summary>
    public static void Descargar()
    {
        // Aliases are unloaded before the sound they share data with.
        if (!_abierto) return;
        try
        {
            foreach (var grupo in _sonidos.Values)
            {
                // Primero las copias (alias), después el sonido original.
                for (int i = grupo.Length - 1; i >= 1; i--) Raylib.UnloadSoundAlias(grupo[i]);
                Raylib.UnloadSound(grupo[0]);
            }
            _sonidos.Clear();
            Raylib.CloseAudioDevice();
        }
        catch { /* Cerrar el audio no debe impedir que el juego se cierre. */ }
        // Audio is marked closed even when unloading throws.
        _abierto = false;
    }
}
