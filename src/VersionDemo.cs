/*
 * Groups compile-time constants for a demo build; as const values they are copied into each use
 * when the code is built, so changing one needs a rebuild.
 */
namespace Stab;

/// <summary>Ajustes de la versión demo.</summary>
public static class VersionDemo
{
    public const bool Activa = false;
    public const string Sufijo = "";
    public const string Contacto = "contact@studio.example";
    public const string Discord = "https://discord.gg/example";
    public const string Anunciador = "version-demo.php";
    public const int PrimeraDeLaSerie = 900;
    public const float Volumen = 0.5f;
}
