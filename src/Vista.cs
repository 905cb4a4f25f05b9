/*
 * Declares three plain enums for screens, Modo and Sello; none sets explicit values, so each
 * numbers from 0 in declaration order.
 */
namespace Stab;

/// <summary>Las pantallas del menú y del juego.</summary>
public enum Vista
{
    Menu,
    Seleccion,
    SeleccionDuo,
    Sala,
    Partida,
    Controles,
    Sprites,
    Instalar,
    Diagnostico,
    Mapa,
    Llave,
    Actualizar,
    MenuLocal,
    MenuOnline,
    Online,
    Reconectar,
    Ajustes,
    ModosLocal,
}

public enum Modo
{
    Practica,
    Crear,
    Unirse,
    Duo,
    Modos,
    Tutorial,
}

public enum Sello
{
    Ko,
    SplatKo,
    BandaRonda,
    SplatContador,
    MarcoFinal,
}
