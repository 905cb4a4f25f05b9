using System.Net;
using Raylib_cs;
using Xunit;

namespace Stab.Tests;

/// <summary>
/// Los ajustes y los atajos guardados en jugador.json, leidos como los lee un arranque nuevo
/// (Preferencias.Cargar y luego Atajos.Cargar). La carpeta de datos va a un directorio temporal;
/// como eso se hace cambiando variables del proceso, estas pruebas corren solas.
/// </summary>
[Collection("CarpetaDatos")]
public sealed class AjustesTests : IDisposable
{
    private readonly string _carpeta = Directory.CreateTempSubdirectory("stab-ajustes-").FullName;
    private readonly Dictionary<string, string?> _antes = new();

    public AjustesTests()
    {
        // La carpeta de datos sigue a XDG_CONFIG_HOME (o a HOME/.config).
        foreach (var v in new[] { "HOME", "XDG_CONFIG_HOME" })
        {
            _antes[v] = Environment.GetEnvironmentVariable(v);
            Environment.SetEnvironmentVariable(v, _carpeta);
        }
        Atajos.DeFabrica();
    }

    public void Dispose()
    {
        foreach (var (v, valor) in _antes) Environment.SetEnvironmentVariable(v, valor);
        Atajos.DeFabrica();
        Sensibilidad.Punteria = 10; Sensibilidad.AyudaPunteria = true;
        AjustesVivos.VolumenEfectos = AjustesVivos.VolumenMusica = 7;
        AjustesVivos.ModoPantalla = AjustesVivos.Resolucion = 0;
        FiltroCrt.Activo = false; FiltroCrt.DeFabrica();
        try { Directory.Delete(_carpeta, true); } catch { }
    }

    private static string Archivo => Path.Combine(Instalacion.CarpetaDatos, "jugador.json");

    [Fact]
    public void LosAjustesYLosAtajosGuardadosVuelvenEnElProximoArranque()
    {
        Sensibilidad.Punteria = 4; Sensibilidad.AyudaPunteria = false;
        AjustesVivos.VolumenEfectos = 3; AjustesVivos.VolumenMusica = 0;
        AjustesVivos.ModoPantalla = 1; AjustesVivos.Resolucion = 2;
        FiltroCrt.Activo = false; FiltroCrt.Scan = 2; FiltroCrt.Rayita = 9;
        Atajos.Asignar(Accion.Lanzar, false, (int)KeyboardKey.J);
        Atajos.AsignarPad(Accion.Esquivar, true, BotonPad.Y);

        var p = Preferencias.Cargar();
        p.Anotar("ANA", 3, 2, 1);
        p.Guardar();
        Assert.StartsWith(_carpeta, Archivo);
        Assert.True(File.Exists(Archivo));

        // Un arranque nuevo: todo de fabrica, y luego lo guardado.
        Atajos.DeFabrica();
        var leidas = Preferencias.Cargar();
        Assert.True(Preferencias.Habia);
        Atajos.Cargar(leidas.Teclas, leidas.TeclasVersion);

        Assert.Equal(("ANA", 3, 2, 1), (leidas.Nombre, leidas.Color, leidas.Skin, leidas.Sombrero));
        Assert.Equal((4, false, 3, 0), (leidas.Punteria, leidas.AyudaPunteria, leidas.VolumenEfectos, leidas.VolumenMusica));
        Assert.Equal((1, 2), (leidas.ModoPantalla, leidas.Resolucion));
        Assert.Equal((false, 2, 9), (leidas.CrtActivo, leidas.CrtScan, leidas.CrtRayita));
        Assert.Equal((int)KeyboardKey.J, Atajos.Tecla[(int)Accion.Lanzar]);
        Assert.Equal(BotonPad.Y, Atajos.PadAlt[(int)Accion.Esquivar]);
        Assert.Equal(BotonPad.RT, Atajos.Pad[(int)Accion.Bloquear]);
        // Nada cambio desde lo guardado: salir no vuelve a escribir el archivo.
        Assert.False(leidas.Cambio("ANA", 3, 2, 1));
        Atajos.AsignarPad(Accion.Bloquear, false, BotonPad.B);
        Assert.True(leidas.Cambio("ANA", 3, 2, 1));
    }

    [Fact]
    public void UnArchivoFaltanteOEstropeadoArrancaConLosDeFabrica()
    {
        var nueva = Preferencias.Cargar();
        Assert.False(Preferencias.Habia);
        Assert.Equal((10, 7, -1), (nueva.Punteria, nueva.VolumenMusica, nueva.Idioma));

        Directory.CreateDirectory(Instalacion.CarpetaDatos);
        foreach (var roto in new[] { "{ no es json", "null" })
        {
            File.WriteAllText(Archivo, roto);
            var p = Preferencias.Cargar();
            Assert.True(Preferencias.Habia);
            Assert.Equal((10, true), (p.Punteria, p.AyudaPunteria));
            Assert.Null(p.Teclas);
            // Sin atajos guardados, Cambio pide guardarlos.
            Assert.True(p.Cambio(p.Nombre, p.Color, p.Skin, p.Sombrero));
        }
    }

    [Fact]
    public void AtajosCargarSoloTomaSuVersionYAcotaLosBotones()
    {
        var guardados = Atajos.AGuardar();
        guardados[(int)Accion.Lanzar] = (int)KeyboardKey.K;
        guardados[Atajos.Cuantas * 2 + (int)Accion.Lanzar] = 99;   // fuera de BotonPad
        guardados[Atajos.Cuantas * 3 + (int)Accion.Lanzar] = -5;

        // Otra version, u otro largo: se quedan los de fabrica.
        Atajos.Cargar(guardados, Atajos.Version - 1);
        Atajos.Cargar(guardados[..^1], Atajos.Version);
        Atajos.Cargar(null, Atajos.Version);
        Assert.Equal(Atajos.MouseIzquierdo, Atajos.Tecla[(int)Accion.Lanzar]);
        Assert.Equal(BotonPad.RB, Atajos.Pad[(int)Accion.Lanzar]);

        Atajos.Cargar(guardados, Atajos.Version);
        Assert.Equal((int)KeyboardKey.K, Atajos.Tecla[(int)Accion.Lanzar]);
        Assert.Equal(BotonPad.Select, Atajos.Pad[(int)Accion.Lanzar]);
        Assert.Equal(BotonPad.Ninguno, Atajos.PadAlt[(int)Accion.Lanzar]);
    }

    [Fact]
    public void UnaTeclaOUnBotonAsignadoSeLeQuitaALaOtraAccion()
    {
        // Espacio es el dash de fabrica; al darselo a lanzar, el dash se queda sin el.
        Atajos.Asignar(Accion.Lanzar, true, (int)KeyboardKey.Space);
        Assert.Equal((int)KeyboardKey.Space, Atajos.TeclaAlt[(int)Accion.Lanzar]);
        Assert.Equal(Atajos.Nada, Atajos.Tecla[(int)Accion.Esquivar]);

        // RB es lanzar de fabrica; al darselo al parry como repuesto, lanzar lo pierde.
        Atajos.AsignarPad(Accion.Bloquear, true, BotonPad.RB);
        Assert.Equal(BotonPad.RB, Atajos.PadAlt[(int)Accion.Bloquear]);
        Assert.Equal(BotonPad.Ninguno, Atajos.Pad[(int)Accion.Lanzar]);
        // Las acciones de caminar no tienen boton en el mando.
        Assert.Equal(BotonPad.Ninguno, Atajos.Pad[(int)Accion.Arriba]);
    }
}

[CollectionDefinition("CarpetaDatos", DisableParallelization = true)]
public sealed class ColeccionCarpetaDatos { }

/// <summary>Las reglas de Opciones.Leer de las que viven los trabajos de la linea de comando.</summary>
public sealed class OpcionesTests
{
    [Fact]
    public void ModosTomaElNumeroOUsaDosPorDefecto()
    {
        Assert.Equal(7, Opciones.Leer(["--modos", "7"]).PruebaModos);
        // Al final, sin valor, o con un valor que no es numero: 2.
        Assert.Equal(2, Opciones.Leer(["--modos"]).PruebaModos);
        Assert.Equal(2, Opciones.Leer(["--modos", "muchos"]).PruebaModos);
    }

    [Fact]
    public void PantallaEligeLaVistaPorNombreSinMirarMayusculas()
    {
        Assert.Equal(Vista.Ajustes, Opciones.Leer(["--pantalla", "AJUSTES"]).Pantalla);
        // teclas-mando abre los ajustes con la ventanita de las teclas encima.
        Assert.Equal(Vista.Ajustes, Opciones.Leer(["--pantalla", "teclas-mando"]).Pantalla);
        Assert.True(ModalTeclas.Activo);
        // Un nombre que no existe lleva al menu; sin nombre no elige ninguna.
        Assert.Equal(Vista.Menu, Opciones.Leer(["--pantalla", "ninguna-tal"]).Pantalla);
        Assert.Null(Opciones.Leer(["--pantalla"]).Pantalla);
    }

    [Fact]
    public void LosValoresSeLeenEnOrdenYGanaElUltimo()
    {
        var o = Opciones.Leer(["--libreta", "http://127.0.0.1:8080/libreta", "--servidor",
                               "--mapa", "2", "--mapa", "-3", "--ancho", "mil", "--idioma", "EN"]);
        Assert.Equal("http://127.0.0.1:8080/libreta", o.Libreta);
        Assert.True(o.Servidor);
        Assert.Equal(-3, o.Mapa);          // el ultimo gana, y un negativo valido se respeta
        Assert.Equal(1280, o.Ancho);       // lo que no es numero deja el valor de antes
        Assert.Equal(1, o.Idioma);
    }

    [Fact]
    public void UnaOpcionDesconocidaOIncompletaNoSeComeLasDemas()
    {
        var o = Opciones.Leer(["--no-existe", "5", "--auto", "--libreta"]);
        Assert.True(o.Automatico);
        Assert.Null(o.Libreta);
        Assert.Equal(Opciones.Leer([]), o with { Automatico = false });

        // --recortar necesita sus cuatro valores; con tres no toma ninguno.
        var r = Opciones.Leer(["--recortar", "a.wav", "salida", "--sin-sonido"]);
        Assert.Null(r.Recortar);
        Assert.True(r.SinSonido);
    }

    [Fact]
    public void UnirseALeeIpYPuerto()
    {
        var o = Opciones.Leer(["--unirse-a", "127.0.0.1:7777"]);
        Assert.Equal(Modo.Unirse, o.Modo);
        Assert.Equal(new IPEndPoint(IPAddress.Loopback, 7777), o.Directo);
        Assert.Equal("TEST2", o.CodigoSala);
        // Sin exactamente un ':' no hay direccion.
        Assert.Null(Opciones.Leer(["--unirse-a", "::1"]).Directo);
    }
}
