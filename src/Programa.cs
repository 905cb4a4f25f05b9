using System;
using System.IO;
using System.Runtime.InteropServices;
using Raylib_cs;

namespace Stab;

public static class Programa
{
    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int idProceso);

    /// <summary>
    /// La app es GUI (sin ventana de consola). Si la lanzo una consola, se engancha a ella
    /// para que lo que imprime Console.WriteLine se vea ahi.
    /// </summary>
    private static void EngancharConsola()
    {
        if (!OperatingSystem.IsWindows()) return;
        // Returns false when the process was not started from a console, and the program then
        // keeps its default output.
        if (!AttachConsole(-1)) return;   // -1 = consola del proceso que me lanzo
        // AutoFlush makes each line appear right away in the attached console without waiting for
        // the buffer to fill.
        var salida = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };
        Console.SetOut(salida);
    }

    public static int Main(string[] argumentos)
    {
        EngancharConsola();
        var opciones = Opciones.Leer(argumentos);

        // Instalar o quitar, y salir.
        if (opciones.Instalar || opciones.InstalarYAbrir)
        {
            var problema = Instalacion.Instalar(true, true);
            Console.WriteLine(problema == null
                ? "STAB instalado en " + Instalacion.Carpeta
                : "No pude instalar: " + problema);
            // The installed copy gets this run's other options, without the install ones.
            if (problema == null && opciones.InstalarYAbrir)
                Instalacion.AbrirInstalado(argumentos.Where(x => x is not ("--instalar" or "--instalar-y-abrir" or "--desinstalar")));
            // The exit code is nonzero only when installing failed, so scripts can tell the cases
            // apart.
            return problema == null ? 0 : 1;
        }
        if (opciones.Desinstalar)
        {
            var problema = Instalacion.Desinstalar();
            Console.WriteLine(problema == null ? "STAB desinstalado." : "No pude desinstalar: " + problema);
            return problema == null ? 0 : 1;
        }

        // Los recursos se cargan primero.
        var recursos = Recursos.Carpeta;
        Paleta.Cargar(recursos);
        Mapas.Cargar(recursos);

        // These modes return before InitWindow, so they run without ever opening a window.
        if (opciones.PruebaModos > 0) return Prueba.CorrerModos(opciones.PruebaModos);
        if (opciones.Estadisticas > 0) return Prueba.Estadisticas(opciones.Estadisticas, opciones.Csv);
        if (opciones.PartidosFutbol > 0) return Prueba.CorrerFutbol(opciones.PartidosFutbol, opciones.Mapa ?? -1);
        if (opciones.Recortar is { Length: 4 } partes)
            return Recortador.Correr(partes[0], partes[1], partes[2], int.TryParse(partes[3], out var gap) ? gap : 12);
        if (opciones.Convertir is { Length: 2 } png)
            return Recortador.Convertir(png[0], png[1]);
        if (opciones.Partidas > 0) return Prueba.Correr(opciones.Partidas, opciones.Detallado, opciones.Mapa ?? 0);
        if (opciones.Diagnostico) return Prueba.Red();
        if (opciones.Servidor) return ServidorMaestro.Correr(opciones.Libreta);

        Raylib.SetTraceLogLevel(TraceLogLevel.Warning);
        Raylib.SetConfigFlags(ConfigFlags.ResizableWindow | ConfigFlags.Msaa4xHint | ConfigFlags.VSyncHint);
        Raylib.InitWindow(opciones.Ancho, opciones.Alto, "STAB YOUR FRIENDS");
        // Piso de achique de la ventana.
        Raylib.SetWindowMinSize(800, 450);
        PonerIcono(recursos);
        Raylib.SetTargetFPS(144);
        // Por defecto Raylib cierra la ventana con Esc; aca se desactiva.
        Raylib.SetExitKey(KeyboardKey.Null);

        // Exportar los iconos a disco, y se va.
        // Tiene que ser antes de subir imágenes a la GPU.
        if (opciones.Iconos is { } carpetaIconos)
        {
            Iconos.Exportar(carpetaIconos);
            Raylib.CloseWindow();
            return 0;
        }

        Pinceles.Cargar(recursos);
        PincelesHud.Cargar(recursos);
        Impacto.Cargar(recursos);
        Logo.Cargar(recursos);
        if (opciones.Hoja is { } carpeta)
        {
            HojaSprites.Exportar(carpeta, 0.6f);
            Raylib.CloseWindow();
            return 0;
        }
        if (opciones.SinSonido) Sonidos.Volumen = 0f;
        // Only values 0 to 8 force a power. Any other value leaves the choice to the game.
        if (opciones.Poder is >= 0 and < 9) Poderes.Forzado = (Poder)(byte)opciones.Poder;
        Sonidos.Cargar(recursos);
        Musica.Preparar(recursos);

        var preferencias = Preferencias.Cargar();
        // The command line wins over the saved language. Without either, 0 is used if a
        // preferences file already existed and 1 on a first run. The result is always held to 0 or
        // 1.
        Idioma.Actual = (Idioma.Cual)(byte)Math.Clamp(
            opciones.Idioma >= 0 ? opciones.Idioma
            : preferencias.Idioma >= 0 ? preferencias.Idioma
            : Preferencias.Habia ? 0
            : 1, 0, 1);
        Sensibilidad.Punteria = Math.Clamp(preferencias.Punteria, 1, 10);
        Sensibilidad.AyudaPunteria = preferencias.AyudaPunteria;
        AjustesVivos.VolumenEfectos = Math.Clamp(preferencias.VolumenEfectos, 0, 10);
        AjustesVivos.VolumenMusica = Math.Clamp(preferencias.VolumenMusica, 0, 10);
        // Pantalla: 0 ventana, 1 sin bordes, 2 completa. Sin modo guardado se toma
        // la opción vieja de pantalla completa (sin bordes) o ventana.
        AjustesVivos.ModoPantalla = preferencias.ModoPantalla >= 0
            ? Math.Clamp(preferencias.ModoPantalla, 0, 2)
            : (preferencias.PantallaCompleta ? 1 : 0);
        // Both borderless and full screen count as full screen for the older flag.
        AjustesVivos.PantallaCompleta = AjustesVivos.ModoPantalla != 0;
        // Keeps an old or edited saved index inside the table used below.
        AjustesVivos.Resolucion = Math.Clamp(preferencias.Resolucion, 0, PantallaAjustes.Resoluciones.Length - 1);
        FiltroCrt.Activo = preferencias.CrtActivo;
        FiltroCrt.Scan = Math.Clamp(preferencias.CrtScan, 0, 10);
        FiltroCrt.Curva = Math.Clamp(preferencias.CrtCurva, 0, 10);
        FiltroCrt.Vineta = Math.Clamp(preferencias.CrtVineta, 0, 10);
        FiltroCrt.Desfase = Math.Clamp(preferencias.CrtDesfase, 0, 10);
        FiltroCrt.Rayita = Math.Clamp(preferencias.CrtRayita, 0, 10);
        Atajos.Cargar(preferencias.Teclas, preferencias.TeclasVersion);
        // Captures and automatic runs skip this step, so they never turn the filter on or mark the
        // first-run flag as done.
        if (!preferencias.CrtEstreno && opciones.Captura == null && !opciones.Automatico)
        {
            // Primera vez: se enciende el filtro CRT con sus valores de fábrica.
            // Una vez sola, y queda guardado para no repetirse.
            preferencias.CrtEstreno = true;
            preferencias.CrtActivo = true;
            FiltroCrt.Activo = true;
            FiltroCrt.DeFabrica();
            // The current identity is written as well, so this first save does not overwrite it
            // with stale values.
            preferencias.Anotar(
                opciones.Nombre ?? preferencias.Nombre,
                opciones.Color ?? preferencias.Color,
                opciones.Skin ?? preferencias.Skin,
                opciones.Sombrero ?? preferencias.Sombrero);
            preferencias.Guardar();
        }
        // With sound off, the effects volume already set to zero is left as it is rather than
        // replaced by the saved level.
        if (!opciones.SinSonido) Sonidos.AplicarVolumen(AjustesVivos.VolumenEfectos / 10f);
        Musica.AplicarVolumen(opciones.SinSonido ? 0f : AjustesVivos.VolumenMusica / 10f);
        Licencia.Cargar(opciones.Libreta);
        CuentaLocal.Cargar();
        PerfilLocal.Cargar();
        Historial.Cargar();
        Historial.ResetSiHaceFalta("2026-08-25-reset-total");
        Actualizacion.Consultar(opciones.Libreta ?? Ajustes.LibretaDeHoy);

        var juego = new Juego
        {
            Color = opciones.Color ?? preferencias.Color,
            Skin = opciones.Skin ?? preferencias.Skin,
            Sombrero = opciones.Sombrero ?? preferencias.Sombrero,
            Nombre = opciones.Nombre ?? preferencias.Nombre,
            Automatico = opciones.Automatico,
            DestinoDirecto = opciones.Directo,
            CodigoForzado = opciones.Codigo,
            PausaDeArranque = opciones.Pausa,
            MapaElegido = opciones.Mapa ?? 0,
            CarpetaSprites = opciones.CarpetaSprites,
            UrlLibreta = opciones.Libreta ?? Ajustes.LibretaDeHoy,
            // La captura y las pruebas no guardan nada en disco.
            GuardadoBloqueado = opciones.Captura != null || opciones.Automatico,
            ModoDeJuegoElegido = (ModoDeJuego)(byte)Math.Clamp(opciones.ModoJuego, 0, 5),
        };
        try
        {
            Console.WriteLine($"[stab] {(Actualizacion.DePrueba ? "PRUEBA" : "oficial")} {Actualizacion.Actual} | salas: {juego.UrlLibreta} | version: {Actualizacion.Anunciador}");
            AplicarArranque(juego, opciones);
            // Captures keep the window size given on the command line, so images come out at a
            // predictable size.
            if (opciones.Captura == null)
            {
                // En pantalla completa toma el tamaño del monitor actual.
                if (AjustesVivos.ModoPantalla == 2)
                {
                    var monitor = Raylib.GetCurrentMonitor();
                    Raylib.SetWindowSize(Raylib.GetMonitorWidth(monitor), Raylib.GetMonitorHeight(monitor));
                    Raylib.ToggleFullscreen();
                }
                else
                {
                    // La resolución elegida baja a una que quepa en la pantalla.
                    AjustesVivos.Resolucion = PantallaAjustes.ResolucionQueCabe(AjustesVivos.Resolucion);
                    if (AjustesVivos.ModoPantalla == 1)
                        PantallaAjustes.ArmarSinBordes();
                    else
                    {
                        var (modoAncho, modoAlto) = PantallaAjustes.Resoluciones[AjustesVivos.Resolucion];
                        // The window is only resized and moved when the chosen mode differs from
                        // the size it was opened with.
                        if (modoAncho != opciones.Ancho || modoAlto != opciones.Alto)
                        {
                            Raylib.SetWindowSize(modoAncho, modoAlto);
                            // Centrada, dejando sitio arriba para la barra de título.
                            var monitor = Raylib.GetCurrentMonitor();
                            Raylib.SetWindowPosition(
                                Math.Max(0, (Raylib.GetMonitorWidth(monitor) - modoAncho) / 2),
                                Math.Max(36, (Raylib.GetMonitorHeight(monitor) - modoAlto) / 2));
                        }
                    }
                }
            }

            // Esperar a que ocurra un evento para sacar la foto.
            if (opciones.CapturaTras is { } etiqueta
                && Enum.TryParse(etiqueta, true, out TipoEvento tipo))
            {
                Efectos.Esperando = tipo;
                Efectos.Saltar = opciones.CapturaSaltar;
                Console.WriteLine($"[stab] esperando un {tipo} para sacar la foto");
            }

            int cuadros = 0;         // corridos
            int congelado = 0;       // cuadros ya dentro del acto pedido del tutorial
            while (!Raylib.WindowShouldClose() && !juego.Salir)
            {
                // dt is read once and given to the game; the sound call reads the frame time again
                // on its own.
                float dt = Raylib.GetFrameTime();
                // F11: alterna pantalla completa.
                if (Raylib.IsKeyPressed(KeyboardKey.F11)) Raylib.ToggleFullscreen();
                Musica.Avanzar();
                Sonidos.Avanzar(Raylib.GetFrameTime());
                Efectos.EstamparPendientes();
                // Pausar al llegar a un acto del tutorial, una sola vez.
                if (opciones.PausaActo >= 0 && Tutorial.Corriendo && Tutorial.Renglon >= opciones.PausaActo)
                {
                    juego.PausaDeArranque = true;
                    // Set to -1 so the pause fires only once, even while the tutorial stays at or
                    // past that act.
                    opciones.PausaActo = -1;
                }
                Raylib.BeginDrawing();
                juego.Correr(dt);
                Raylib.EndDrawing();
                cuadros++;
                Efectos.CuadroDelBucle = cuadros;

                if (opciones.CuadrosPerdedor >= 0)
                {
                    // Foto de la página del perdedor: se pasa a ella tras 40 cuadros del campeón.
                    if (cuadros > 30000) { Console.WriteLine("[stab] no llego nunca el final, me voy sin foto"); break; }
                    // Page 0 is the champion page. After 40 frames on it the loser page is forced,
                    // so the wanted frames can then be counted there.
                    if (Hud.PaginaFinal == 0 && Hud.CuadrosDeCampeon >= 40) Hud.PasarAlPerdedor();
                    // Each continue skips the capture and the exit check, so the loop just keeps
                    // drawing frames.
                    if (Hud.PaginaFinal == 0 || Hud.CuadrosDePerdedor < opciones.CuadrosPerdedor) continue;
                }
                else if (opciones.CuadrosCampeon >= 0)
                {
                    // Foto de la página del campeón tras los cuadros pedidos.
                    if (cuadros > 30000) { Console.WriteLine("[stab] no llego nunca el final, me voy sin foto"); break; }
                    if (Hud.CuadrosDeCampeon < opciones.CuadrosCampeon) continue;
                }
                else if (opciones.CuadrosClavado >= 0)
                {
                    if (cuadros > 30000) { Console.WriteLine("[stab] no se clavo nunca, me voy sin foto"); break; }
                    if (Renderizador.CuadrosDeClavado < opciones.CuadrosClavado) continue;
                }
                else if (opciones.CortinaMinima > 0f)
                {
                    // Se espera a que la cortina llegue al punto pedido.
                    if (cuadros > 30000) { Console.WriteLine("[stab] no se cerro nunca la cortina, me voy sin foto"); break; }
                    if (Renderizador.CortinaVista < opciones.CortinaMinima) continue;
                }
                else if (Efectos.Esperando.HasValue)
                {
                    if (cuadros > 30000) { Console.WriteLine("[stab] no paso nunca, me voy sin foto"); break; }
                    // A negative count means the awaited event has not happened yet; after it, the
                    // frame counter moves up here by one each frame.
                    if (Efectos.PasaronCuadros < 0) continue;   // todavía no pasó
                    if (Efectos.PasaronCuadros++ < opciones.CuadrosCaptura) continue;
                }
                // Hasta llegar a un acto del tutorial y sacarle la foto.
                else if (opciones.CapturaActo >= 0)
                {
                    if (cuadros > 30000)
                    {
                        Console.WriteLine("[stab] el tutorial no llego nunca a ese acto, me voy sin foto");
                        break;
                    }
                    // A tutorial that has finished counts as having arrived, even if it never
                    // reached the requested act.
                    if (!Tutorial.Corriendo || (Tutorial.Renglon < opciones.CapturaActo && !Tutorial.Termino)) continue;
                    // congelado only starts counting once the act is reached, so CuadrosCaptura is
                    // measured from that point.
                    if (congelado++ < opciones.CuadrosCaptura) continue;
                }
                else if (cuadros < opciones.CuadrosCaptura) continue;
                if (opciones.Captura is { } destino) Capturar(destino);
                // A capture always ends the program after a single image; CuadrosSueltos ends it
                // even without a capture.
                if (opciones.Captura != null || opciones.CuadrosSueltos) break;
            }

            // Preferences are saved before the window closes; Guardar itself returns early for
            // captures and automatic runs.
            Guardar(preferencias, juego, opciones);
            Idioma.VolcarFaltantes("idioma-faltantes.txt");

            Musica.Descargar();
            Sonidos.Descargar();
            Pinceles.Descargar();
            PincelesHud.Descargar();
        }
        finally
        {
            // Textures go back while the window (and its GL context) still exists.
            juego.Dispose();
        }
        Raylib.CloseWindow();
        return 0;
    }

    private static void Guardar(Preferencias preferencias, Juego juego, Opciones opciones)
    {
        // Una captura o una prueba no deben cambiar lo que el jugador eligió.
        if (opciones.Captura != null || opciones.Automatico) return;
        // Solo si cambió de verdad: abrir el juego por abrirlo no vuelve a escribir
        // el archivo.
        if (!preferencias.Cambio(juego.Nombre, juego.Color, juego.Skin, juego.Sombrero)) return;
        preferencias.Anotar(juego.Nombre, juego.Color, juego.Skin, juego.Sombrero);
        preferencias.Guardar();
    }

    private static void AplicarArranque(Juego juego, Opciones opciones)
    {
        // Sin nada elegido: si conviene ofrecer la instalación, esa es la primera pantalla.
        if (opciones.Modo == null && opciones.Pantalla == null && Instalacion.ConvieneOfrecer())
        {
            juego.IrA(Vista.Instalar);
            return;
        }
        // Sin nada elegido y sin la cerradura abierta, primero se pide la llave.
        if (opciones.Modo == null && opciones.Pantalla == null
            && !opciones.IntentarModos && !opciones.LocalModos && !opciones.Tutorial
            && !Cerradura.Abierta)
        {
            juego.PedirLlave();
            return;
        }

        if (opciones.IntentarModos)
        {
            juego.IniciarModo(Modo.Modos);
            return;
        }
        if (opciones.Tutorial)
        {
            juego.ArrancarTutorial();
            if (opciones.TutorialEscena > 0)
            {
                // The command-line scene number starts at 1, while SaltarA takes an index starting
                // at 0.
                Tutorial.SaltarA(opciones.TutorialEscena - 1, juego.Sesion);
            }
            Tutorial.AutoCumplir = opciones.TutorialCumplir;
            return;
        }
        if (opciones.LocalModos)
        {
            juego.EmpezarModoLocal((ModoDeJuego)(byte)Math.Clamp(opciones.ModoJuego, 0, 5), opciones.Mapa ?? -1, 1);
            return;
        }
        if (opciones.Modo is { } modo)
        {
            juego.Arrancar(modo, opciones.CodigoSala);
            return;
        }
        if (opciones.Pantalla is { } pantalla)
        {
            // La pantalla de modos locales arranca con el modo pedido.
            if (pantalla == Vista.ModosLocal)
                PantallaModosLocal.ModoInicial = opciones.ModoJuego;
            juego.IrA(pantalla);
        }
    }

    /// <summary>Icono de la ventana, desde icono.png de los recursos.</summary>
    private static void PonerIcono(string recursos)
    {
        string png = Path.Combine(recursos, "icono.png");
        if (!File.Exists(png)) return;
        var imagen = Raylib.LoadImage(png);
        Raylib.SetWindowIcon(imagen);
        Raylib.UnloadImage(imagen);
    }

    private static void Capturar(string destino)
    {
        // Raylib takes only a file name and writes it relative to the working directory. The file
        // is then moved to the requested destination.
        Raylib.TakeScreenshot("stab-captura.png");
        try
        {
            // TakeScreenshot aterriza en el directorio de trabajo, a secas.
            string generado = Path.Combine(Directory.GetCurrentDirectory(), "stab-captura.png");
            if (!File.Exists(generado)) { Console.WriteLine("[stab] no se genero " + generado); return; }
            string? carpeta = Path.GetDirectoryName(Path.GetFullPath(destino));
            // Creates any missing folders for the destination; a bare file name has no folder part
            // and needs none.
            if (!string.IsNullOrEmpty(carpeta)) Directory.CreateDirectory(carpeta);
            File.Move(generado, destino, overwrite: true);
            Console.WriteLine("[stab] captura guardada en " + destino);
        }
        catch (Exception e) { Console.WriteLine("[stab] no pude mover la captura: " + e.Message); }
    }
}
