using Raylib_cs;

namespace Stab;

/// <summary>
/// Si el juego esta desbloqueado: con la llave de la cuenta local o con la
/// licencia validada. Las armas y los sombreros no se cierran.
/// </summary>
public static class Cerradura
{
    /// <summary>
    /// Either of the two is enough to unlock.
    /// </summary>
    public static bool Abierta =>
        CuentaLocal.LlaveOk || Licencia.Validada;

    // Nada se cierra: se deja todo lo que hay.
    public static int ArmasLibres(int cuantas) => cuantas;
    public static int SombrerosLibres(int cuantos) => cuantos;

    /// <summary>Lo que no existe, no se le deja usar.</summary>
    public static void Ajustar(ref int skin, ref int sombrero)
    {
        // If either array were empty, Length - 1 would be -1 and Math.Clamp would throw because
        // min exceeds max.
        skin = Math.Clamp(skin, 0, Paleta.Cuchillos.Length - 1);
        sombrero = Math.Clamp(sombrero, 0, Paleta.Sombreros.Length - 1);
    }
}
