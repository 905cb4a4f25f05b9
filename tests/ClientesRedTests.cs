using System.Net;
using System.Text.RegularExpressions;
using Stab.Servidores;
using Xunit;

// The data folder (XDG_CONFIG_HOME / HOME) and the network settings are process-wide: test
// collections that change them must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Stab.Tests;

/// <summary>
/// Los clientes de red del juego (cuentas, amigos, STUN y la revision de red, router) contra los
/// suplentes de stubs/, en esta maquina.
/// </summary>
[Collection("Red local")]
public sealed class ClientesRedTests(RedLocal red)
{
    private static string Correo() => $"p{Guid.NewGuid():N}"[..12] + "@prueba.example";
    private static string Nombre() => "J" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

    [Fact]
    public async Task Cuenta_amistad_y_chat_entre_dos_jugadores()
    {
        // B crea su cuenta y sale; A crea la suya, busca a B y le pide amistad.
        string correoB = Correo(), nombreB = Nombre(), nombreA = Nombre(), correoA = Correo();
        Assert.Equal("", await CuentaLocal.Crear(correoB, "clave-b", nombreB, "ABCD1234"));
        string idB = CuentaLocal.Id;
        CuentaLocal.CerrarSesion();
        Assert.Equal("", await CuentaLocal.Crear(correoA, "clave-a", nombreA, "ABCD1234"));
        string idA = CuentaLocal.Id;
        Assert.True(CuentaLocal.SesionAbierta);
        var hallados = await AmigosRed.Buscar(nombreB.ToLowerInvariant());
        Assert.Equal(idB, Assert.Single(hallados).Id);
        Assert.True(await AmigosRed.Solicitar(idB));
        CuentaLocal.CerrarSesion();

        // B entra con su contraseña, ve la solicitud, la acepta y le escribe.
        Assert.Equal("", await CuentaLocal.Entrar(correoB.ToUpperInvariant(), "clave-b"));
        Assert.Equal(nombreB, CuentaLocal.Nombre);
        await CuentaLocal.Latido();
        Assert.Equal(1, CuentaLocal.Solicitudes);
        Assert.Equal(idA, Assert.Single(await AmigosRed.Pendientes()).Id);
        Assert.True(await AmigosRed.Aceptar(idA));
        Assert.Equal(nombreA, Assert.Single(await AmigosRed.Lista()).Nombre);
        Assert.True(await AmigosRed.Mandar(idA, "hola, juegas?"));
        Assert.True(await AmigosRed.Invitar(idA, "K7RQ2"));
        CuentaLocal.CerrarSesion();

        // A vuelve: tiene el mensaje sin leer, la invitacion, y al leer el chat queda leido.
        Assert.Equal("", await CuentaLocal.Entrar(correoA, "clave-a"));
        await CuentaLocal.Latido();
        Assert.Equal(2, CuentaLocal.MensajesNuevos);
        Assert.Equal<(string, string)?>(("K7RQ2", nombreB), CuentaLocal.TomarInvitacion());
        var charla = Assert.Single(await AmigosRed.Charlas());
        Assert.Equal((idB, 2, "/inv K7RQ2"), (charla.Id, charla.Nuevos, charla.Ultimo));
        var chat = await AmigosRed.Chat(idB);
        Assert.Equal(new[] { "hola, juegas?", "/inv K7RQ2" }, chat.Select(m => m.Texto));
        Assert.All(chat, m => Assert.Equal(idB, m.De));
        await CuentaLocal.Latido();
        Assert.Equal(0, CuentaLocal.MensajesNuevos);
        Assert.Null(CuentaLocal.TomarInvitacion());

        // Ninguna de las dos tiene llave: la cuenta no abre el candado.
        Assert.False(CuentaLocal.LlaveOk);
        CuentaLocal.CerrarSesion();
    }

    [Fact]
    public async Task Los_errores_de_la_cuenta_llegan_con_su_motivo_y_sin_sesion()
    {
        string correo = Correo();
        Assert.Equal("", await CuentaLocal.Crear(correo, "buena", Nombre(), "ABCD1234"));
        CuentaLocal.CerrarSesion();

        Assert.Equal("la contraseña no es (o es muy corta)", await CuentaLocal.Entrar(correo, "mala"));
        Assert.False(CuentaLocal.SesionAbierta);
        // Sin sesion, los amigos no preguntan nada.
        Assert.False(await AmigosRed.Solicitar("x"));

        // La contraseña olvidada se cambia con el codigo del correo, que el suplente escribe en su consola.
        var consola = Console.Out;
        var escrito = new StringWriter();
        Console.SetOut(escrito);
        try { Assert.Equal("", await CuentaLocal.Olvide(correo)); }
        finally { Console.SetOut(consola); }
        string codigo = Regex.Match(escrito.ToString(), $@"codigo para {Regex.Escape(correo)}: (\d+)").Groups[1].Value;
        Assert.Equal("", await CuentaLocal.Resetear(correo, codigo, "nueva"));
        Assert.Equal("", await CuentaLocal.Entrar(correo, "nueva"));

        // La llave no se canjea nunca.
        Assert.NotEqual("", await CuentaLocal.Canjear("ABCD1234"));
        await CuentaLocal.Latido();
        Assert.False(CuentaLocal.LlaveOk);
        CuentaLocal.CerrarSesion();
    }

    [Fact]
    public void La_revision_de_red_da_la_direccion_publica_y_el_tipo_de_router()
    {
        // --red asks two STUN servers, so two stand-ins answer here, on the ports --red-local names.
        using ServidorStun uno = new(3478), dos = new(3479);
        uno.Iniciar();
        dos.Iniciar();
        var (antes, router) = (Stun.Servidores, Enrutador.Busqueda);
        try
        {
            var (codigo, salida) = PartidaTrabajosTests.Correr("--red", "--red-local", "127.0.0.1");
            Assert.Equal(0, codigo);
            Assert.Contains("IP publica         : 127.0.0.1", salida);
            Assert.Contains("Puerto que ve afuera: 7777", salida);
            Assert.Contains("Tipo de router     : normal (cone)", salida);
        }
        finally { (Stun.Servidores, Enrutador.Busqueda) = (antes, router); }
    }

    [Fact]
    public async Task El_enrutador_abre_el_puerto_y_lo_cierra_al_terminar()
    {
        var enrutador = new Enrutador();
        enrutador.AbrirPuerto(7791);
        for (int i = 0; i < 100 && enrutador.Estado == EstadoPuerto.Abriendo; i++) await Task.Delay(50);
        Assert.Equal(EstadoPuerto.Abierto, enrutador.Estado);
        // The documentation address the stand-in router says it has outside.
        Assert.Equal(IPAddress.Parse("203.0.113.1"), enrutador.IpPublica);
        var mapeo = Assert.Single(red.Router.Mapeos, m => m.PuertoExterno == 7791);
        Assert.Equal(("UDP", Direcciones.Local()!.ToString(), 7791), (mapeo.Protocolo, mapeo.Cliente, mapeo.PuertoInterno));

        enrutador.Dispose();
        Assert.DoesNotContain(red.Router.Mapeos, m => m.PuertoExterno == 7791);

        // A router that is itself behind another one gives a private address: the port is of no
        // use, and the mapping it took is not left open.
        red.Router.IpExterna = IPAddress.Parse("192.168.1.1");
        using var detras = new Enrutador();
        try
        {
            detras.AbrirPuerto(7792);
            for (int i = 0; i < 100 && detras.Estado == EstadoPuerto.Abriendo; i++) await Task.Delay(50);
        }
        finally { red.Router.IpExterna = IPAddress.Parse("203.0.113.1"); }
        Assert.Equal(EstadoPuerto.Fallo, detras.Estado);
        Assert.DoesNotContain(red.Router.Mapeos, m => m.PuertoExterno == 7792);
    }
}

/// <summary>
/// Los suplentes de los servidores de afuera, uno de cada uno para todas las pruebas de la
/// coleccion "Red local", y el juego apuntado a ellos: el STUN, la busqueda del router, la red
/// local, la libreta (y con ella cuentas.php) y la carpeta de datos, que va a una temporal.
/// </summary>
public sealed class RedLocal : IDisposable
{
    public ServidorWeb Web { get; } = new();
    public ServidorStun ServidorStun { get; } = new();
    public ServidorEnrutador Router { get; } = new();
    /// <summary>La URL de sala.php.</summary>
    public string Libreta { get; }
    private readonly string _datos = Directory.CreateTempSubdirectory("stab-pruebas-").FullName;
    private readonly string? _antes = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public RedLocal()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _datos);
        Libreta = Web.Iniciar();
        Stun.Servidores = [("127.0.0.1", ServidorStun.Iniciar().Port)];
        Enrutador.Busqueda = Router.Iniciar();
        DirectorioLan.Difusion = IPAddress.Loopback;
        Licencia.Cargar(Libreta);
    }

    public void Dispose()
    {
        Web.Dispose();
        ServidorStun.Dispose();
        Router.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _antes);
        try { Directory.Delete(_datos, true); } catch (IOException) { }
    }
}

[CollectionDefinition("Red local")]
public sealed class ColeccionRedLocal : ICollectionFixture<RedLocal> { }
