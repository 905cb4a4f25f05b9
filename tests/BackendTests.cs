using Stab;
using Stab.Servidores;
using Xunit;

namespace Stab.Tests;

/// <summary>
/// The backend's jobs: install and uninstall, the key check against the stand-in, the key's
/// written form, the local profile and the ranking table. Every test moves HOME (and clears
/// XDG_*) to a folder of its own; the assembly runs test collections one at a time.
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
    public void LimpiarLlaveDaLaFormaEscrita()
    {
        Assert.Equal("", Licencia.LimpiarLlave(""));
        Assert.Equal("STAB-54DS-4NA3", Licencia.LimpiarLlave("54DS4NA3"));
        // Cleaning what was already cleaned (the STAB in front goes) changes nothing.
        Assert.Equal("STAB-54DS-4NA3", Licencia.LimpiarLlave(Licencia.LimpiarLlave("54ds4na3")));
        // While typing: half a key, in the same form.
        Assert.Equal("STAB-54D", Licencia.LimpiarLlave("54d"));
        Assert.Equal("STAB-54DS-4NA3", Licencia.LimpiarLlave("54DS4NA3XYZ"));
    }

    [Fact]
    public void ElPerfilSeGuardaYSeLeeEnOtroArranque()
    {
        PerfilLocal.Cargar();
        Assert.True(PerfilLocal.AvisarSolicitudes);
        Assert.False(PerfilLocal.TieneInvitado(2));
        PerfilLocal.AvisoPrivadaVisto = true;
        PerfilLocal.AvisarSolicitudes = false;
        PerfilLocal.MejorPuesto = 7;
        Assert.True(PerfilLocal.GuardarEnLibreta(" Bea "));
        Assert.False(PerfilLocal.GuardarEnLibreta("BEA"));
        Assert.False(PerfilLocal.GuardarEnLibreta("   "));
        Assert.True(PerfilLocal.GuardarEnLibreta("Leo"));
        PerfilLocal.BorrarDeLibreta("Leo");
        PerfilLocal.AlternarMapaFavorito("PUERTO");
        PerfilLocal.AlternarMapaFavorito("BOSQUE");
        PerfilLocal.AlternarMapaFavorito("BOSQUE");
        PerfilLocal.GuardarPintaInvitado(2, new Aspecto(1, 2, 3));

        PerfilLocal.Cargar();
        Assert.True(PerfilLocal.AvisoPrivadaVisto);
        Assert.False(PerfilLocal.AvisoNombreVisto);
        Assert.False(PerfilLocal.AvisarSolicitudes);
        Assert.Equal(7, PerfilLocal.MejorPuesto);
        Assert.Equal(new[] { "Bea" }, PerfilLocal.Libreta);
        Assert.True(PerfilLocal.EsMapaFavorito("PUERTO"));
        Assert.False(PerfilLocal.EsMapaFavorito("BOSQUE"));
        Assert.True(PerfilLocal.TieneInvitado(2));
        var pinta = PerfilLocal.PintaInvitado(2, new Aspecto(0, 0, 0));
        Assert.Equal((1, 2, 3), (pinta.Color, pinta.Skin, pinta.Sombrero));
        // A seat with nothing saved gets the owner's look moved on, never the owner's own.
        var otra = PerfilLocal.PintaInvitado(1, new Aspecto(0, 0, 4));
        Assert.Equal((1, 1, 4), (otra.Color, otra.Skin, otra.Sombrero));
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
