using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Raylib_cs;

namespace Stab;

/// <summary>
/// Instalar en la carpeta del usuario, sin pedir permisos: se copia el programa, se ponen
/// los accesos (en el escritorio y en el menu) y se puede quitar todo igual de facil.
/// Los datos del jugador van aparte, en su propia carpeta, y quedan al desinstalar.
/// </summary>
public static class Instalacion
{
    /// <summary>
    /// Donde se guardan cuenta.json, jugador.json y los demas: la misma para la copia suelta
    /// y la instalada. Se lee en cada uso, asi sigue a HOME o APPDATA.
    /// </summary>
    public static string CarpetaDatos =>
        Path.Combine(Especial(Environment.SpecialFolder.ApplicationData), "STAB");

    /// <summary>Donde queda instalado el juego.</summary>
    public static string Carpeta =>
        Path.Combine(Especial(Environment.SpecialFolder.LocalApplicationData), "STAB");

    /// <summary>
    /// Without DoNotVerify a folder that doesn't exist yet comes back empty, and the files would
    /// land in the working folder.
    /// </summary>
    private static string Especial(Environment.SpecialFolder carpeta) =>
        Environment.GetFolderPath(carpeta, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>El nombre del ejecutable instalado.</summary>
    private static string Ejecutable => Path.Combine(Carpeta,
        (typeof(Instalacion).Assembly.GetName().Name ?? "Stab") + (OperatingSystem.IsWindows() ? ".exe" : ""));

    /// <summary>
    /// A single-file build has everything inside the exe and no assembly path of its own; a
    /// loose build (bin/) needs the whole folder beside it.
    /// </summary>
    private static bool ArchivoUnico => string.IsNullOrEmpty(typeof(Instalacion).Assembly.Location);

    /// <summary>La carpeta de la que corre esta copia.</summary>
    private static string Origen => ArchivoUnico
        ? Path.GetDirectoryName(Environment.ProcessPath) ?? AppContext.BaseDirectory
        : AppContext.BaseDirectory;

    /// <summary>Esta copia es la que quedo instalada.</summary>
    private static bool EsLaInstalada =>
        string.Equals(Path.GetFullPath(Origen).TrimEnd(Path.DirectorySeparatorChar),
                      Path.GetFullPath(Carpeta).TrimEnd(Path.DirectorySeparatorChar),
                      OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Copia el juego a <see cref="Carpeta"/> y pone los accesos pedidos.
    /// Devuelve null si salio bien, o el motivo.
    /// </summary>
    public static string? Instalar(bool escritorio, bool menuInicio)
    {
        try
        {
            Directory.CreateDirectory(Carpeta);
            if (!EsLaInstalada)
            {
                // An update starts the new copy and closes the old one right after, so the
                // installed exe can still be busy for a moment: a few tries before giving up.
                for (int intento = 0; ; intento++)
                {
                    try { Copiar(); break; }
                    catch (IOException) when (intento < 10) { Thread.Sleep(500); }
                }
            }
            Acceso(Especial(Environment.SpecialFolder.DesktopDirectory), escritorio);
            Acceso(CarpetaMenu, menuInicio);
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    /// <summary>Arranca la copia instalada, en su carpeta, con las opciones que se le pasan.</summary>
    public static void AbrirInstalado(params IEnumerable<string> opciones)
    {
        try
        {
            Process.Start(new ProcessStartInfo(Ejecutable, opciones) { WorkingDirectory = Carpeta, UseShellExecute = false });
        }
        catch (Exception e) { Console.WriteLine("No pude abrir el juego instalado: " + e.Message); }
    }

    /// <summary>Quita los accesos y la carpeta del juego. Null si salio bien, o el motivo.</summary>
    public static string? Desinstalar()
    {
        try
        {
            Acceso(Especial(Environment.SpecialFolder.DesktopDirectory), false);
            Acceso(CarpetaMenu, false);
            if (Directory.Exists(Carpeta)) Directory.Delete(Carpeta, true);
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    /// <summary>
    /// Ofrecer instalar solo a una copia suelta del juego empaquetado: ni a la ya
    /// instalada ni a una corrida de desarrollo.
    /// </summary>
    public static bool ConvieneOfrecer() => ArchivoUnico && !EsLaInstalada;

    /// <summary>Abre la pagina en el navegador.</summary>
    public static void AbrirEnlace(string url) => Raylib.OpenURL(url);

    /// <summary>Donde van los accesos del menu: el menu de inicio o las aplicaciones del escritorio.</summary>
    private static string CarpetaMenu => OperatingSystem.IsWindows()
        ? Especial(Environment.SpecialFolder.Programs)
        : Path.Combine(Especial(Environment.SpecialFolder.LocalApplicationData), "applications");

    /// <summary>
    /// Copia lo que hace falta para correr: el exe solo (con los recursos al lado, si estan)
    /// o, de una compilacion suelta, toda su carpeta.
    /// </summary>
    private static void Copiar()
    {
        if (ArchivoUnico)
        {
            File.Copy(Environment.ProcessPath!, Ejecutable, true);
            string recursos = Path.Combine(Origen, "recursos");
            if (Directory.Exists(recursos)) CopiarCarpeta(recursos, Path.Combine(Carpeta, "recursos"));
        }
        else CopiarCarpeta(Origen, Carpeta);
    }

    private static void CopiarCarpeta(string desde, string hacia)
    {
        Directory.CreateDirectory(hacia);
        foreach (var archivo in Directory.GetFiles(desde))
            File.Copy(archivo, Path.Combine(hacia, Path.GetFileName(archivo)), true);
        foreach (var carpeta in Directory.GetDirectories(desde))
            CopiarCarpeta(carpeta, Path.Combine(hacia, Path.GetFileName(carpeta)));
    }

    /// <summary>
    /// Pone (o quita) el acceso en esa carpeta: un .url en Windows, un .desktop en Linux.
    /// </summary>
    private static void Acceso(string carpeta, bool poner)
    {
        if (carpeta.Length == 0) return;
        string archivo = Path.Combine(carpeta, OperatingSystem.IsWindows() ? "STAB.url" : "stab.desktop");
        if (!poner)
        {
            if (File.Exists(archivo)) File.Delete(archivo);
            return;
        }
        Directory.CreateDirectory(carpeta);
        string icono = Path.Combine(Carpeta, "recursos", "icono.png");
        if (OperatingSystem.IsWindows())
        {
            File.WriteAllText(archivo,
                "[InternetShortcut]\r\n" +
                $"URL=file:///{Ejecutable.Replace('\\', '/')}\r\n" +
                $"IconFile={Ejecutable}\r\nIconIndex=0\r\n");
            return;
        }
        File.WriteAllText(archivo,
            "[Desktop Entry]\n" +
            "Type=Application\n" +
            $"Name={Ajustes.Titulo}\n" +
            $"Exec=\"{Ejecutable}\"\n" +
            $"Path={Carpeta}\n" +
            (File.Exists(icono) ? $"Icon={icono}\n" : "") +
            "Terminal=false\n" +
            "Categories=Game;\n");
        // The desktop only starts a launcher it is allowed to run.
        File.SetUnixFileMode(archivo, File.GetUnixFileMode(archivo) | UnixFileMode.UserExecute);
    }
}
