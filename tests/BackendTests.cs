using Stab;
using Stab.Servidores;
using Xunit;

namespace Stab.Tests;

/// <summary>
/// The backend's jobs: install and uninstall, the key check against the stand-in, the update check
/// and the ranking table. Every test moves HOME (and clears XDG_*) to a folder of its own; the
/// assembly runs test collections one at a time.
/// </summary>
public sealed class BackendTests : IDisposable
{
    private static readonly string[] Variables = ["HOME", "XDG_DATA_HOME", "XDG_CONFIG_HOME"];
    private readonly Dictionary<string, string?> _antes = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);
    private readonly string _home = Directory.CreateTempSubdirectory("stab-home-").FullName;

    public BackendTests()
    {
        foreach (var v in Variables) Environment.SetEnvironmentVariable(v, v == "HOME" ? _home : null);
    }

    public void Dispose()
    {
        foreach (var (v, valor) in _antes) Environment.SetEnvironmentVariable(v, valor);
        Licencia.Cargar();
        try { Directory.Delete(_home, true); } catch { }
    }

    [Fact]
    public void InstalarYDesinstalarEnLaCarpetaDelUsuario()
    {
        Assert.StartsWith(_home, Instalacion.Carpeta);
        Assert.Null(Instalacion.Instalar(true, true));

        string exe = Path.Combine(Instalacion.Carpeta, OperatingSystem.IsWindows() ? "Stab.exe" : "Stab");
        Assert.True(File.Exists(exe));
        Assert.True(File.Exists(Path.Combine(Instalacion.Carpeta, "Stab.dll")));
        string escritorio = Path.Combine(_home, "Desktop", "stab.desktop");
        string menu = Path.Combine(_home, ".local", "share", "applications", "stab.desktop");
        Assert.Contains($"Exec=\"{exe}\"", File.ReadAllText(escritorio));
        Assert.True(File.Exists(menu));
        // A build run from bin/ is never offered the install screen.
        Assert.False(Instalacion.ConvieneOfrecer());

        // The player's data is not part of the program and stays.
        Directory.CreateDirectory(Instalacion.CarpetaDatos);
        File.WriteAllText(Path.Combine(Instalacion.CarpetaDatos, "cuenta.json"), "{}");
        Assert.Null(Instalacion.Desinstalar());
        Assert.False(Directory.Exists(Instalacion.Carpeta));
        Assert.False(File.Exists(escritorio));
        Assert.False(File.Exists(menu));
        Assert.True(File.Exists(Path.Combine(Instalacion.CarpetaDatos, "cuenta.json")));
    }

    [Fact]
    public async Task LaLlaveSeRechazaYLaCerraduraSigueCerrada()
    {
        using var web = new ServidorWeb();
        string libreta = web.Iniciar();
        Licencia.Cargar(libreta);
        CuentaLocal.Cargar();

        // The key screen's check: the refusal comes back as a message to show.
        string motivo = await Licencia.Ver("TESTTEST");
        Assert.Equal("Esa llave no existe. Revisa que este bien escrita.", motivo);
        // The master's validation: refused, with the reason, nothing saved.
        Assert.False(await Licencia.Validar("STAB-XXXX-XXXX", libreta));
        Assert.Equal("Tu llave no existe", Licencia.Problema);
        Assert.False(Licencia.Validada);
        Assert.False(File.Exists(Path.Combine(Instalacion.CarpetaDatos, "licencia.json")));
        // An account made with a typed key opens a session, but not the lock.
        Assert.Equal("", await CuentaLocal.Crear("ana@prueba.example", "clave1", "ANA", "TESTTEST"));
        Assert.True(CuentaLocal.SesionAbierta);
        Assert.False(Cerradura.Abierta);
        // Without a typed key and without a validated licence no account is even asked for.
        Assert.Equal("hace falta una llave para crear la cuenta",
            await CuentaLocal.Crear("otro@prueba.example", "clave1", "OTRO"));
    }

    [Fact]
    public void UnaLicenciaEscritaAManoNoAbreLaCerradura()
    {
        // Only the server's own answer in this run opens the lock; a file saying so does not.
        Directory.CreateDirectory(Instalacion.CarpetaDatos);
        File.WriteAllText(Path.Combine(Instalacion.CarpetaDatos, "licencia.json"),
            """{ "Llave": "STAB-ABCD-EFGH", "Validada": true }""");
        Licencia.Cargar();
        CuentaLocal.Cargar();
        Assert.False(Cerradura.Abierta);
    }

    [Fact]
    public void LaVersionDelServidorPideActualizarSugiereONoDiceNada()
    {
        // This build is 1.0.0; each stand-in's version.php gives another version and minimum (the
        // last one this build's own, which is still enough).
        foreach (var (version, minima, obligatoria, sugerida) in new[]
            { ("1.2.0", "1.1.0", true, false), ("1.0.0", "0.0.0", false, false), ("1.1.0", "1.0.0", false, true) })
        {
            using var web = new ServidorWeb(version: version, minima: minima);
            string libreta = web.Iniciar();
            Licencia.Cargar(libreta);
            Actualizacion.Consultar(libreta);
            Assert.True(RedTests.Hasta(() => Actualizacion.Ultima == version && Actualizacion.Obligatoria == obligatoria
                && Actualizacion.Sugerida == sugerida, 10f, () => Thread.Sleep(20)), version);
        }
    }

    [Fact]
    public async Task LaTablaDelRankingLlegaDelSustituto()
    {
        using var web = new ServidorWeb();
        Licencia.Cargar(web.Iniciar());
        web.Anotar("LEO", "semana", 2, 900, 20, 12, 7, 2, 3, 5);
        string bea = web.Anotar("BEA", "semana", 0, 500, 10, 4, 3);
        CuentaLocal.Cargar();
        Assert.Equal("", await CuentaLocal.Crear("ana@prueba.example", "clave1", "ANA", "TESTTEST"));

        var tabla = await RankingRed.PedirTabla("semana", -1, true, bea, 0, 2);
        Assert.NotNull(tabla);
        Assert.Equal(3, tabla.Total);
        Assert.Equal(new RankingRed.Fila(tabla.Top[0].Id, "LEO", 900, 20, 12, 7, 2, 3, 5), tabla.Top[0]);
        Assert.Equal(new[] { "LEO", "BEA" }, tabla.Top.Select(f => f.Nombre));
        Assert.Equal(bea, Assert.Single(tabla.Amigos).Id);
        // The session travels with the request, so the table knows where the player stands.
        Assert.Equal(3, tabla.Yo?.Lugar);
    }
}
