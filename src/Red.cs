/*
 * Declares byte-sized packet kinds, the states for finding a room, opening a port and a session,
 * and two disposable interfaces: one publishes or looks up a room by its code, the other sends and
 * receives raw bytes to and from endpoints.
 */
using System;
using System.Net;

namespace Stab;

public enum Paquete : byte
{
    /// <summary>
    /// Numbering starts at 1 and each later kind takes the next value in order, so SinRevancha ends
    /// at 30; inserting a member renumbers every kind after it.
    /// </summary>
    Hola = 1,
    Bienvenido,
    Entrada,
    Estado,
    Latido,
    Adios,
    Ping,
    Pong,
    Pausa,
    Listo,
    Arrancar,
    Lobby,
    Aspecto,
    PedirAsiento,
    CambioAsiento,
    Buscar,
    Aqui,
    Expulsar,
    Expulsado,
    AlternarPublica,
    ColorEquipo,
    DarMaster,
    Bot,
    Arena,
    SiguienteRonda,
    QuieroRevancha,
    QuieroLobby,
    AlLobby,
    Revanchas,
    SinRevancha,
}

public enum EstadoEncuentro
{
    Buscando,
    Listo,
    Fallo,
}

public enum EstadoPuerto
{
    Sin,
    Abriendo,
    Abierto,
    Fallo,
}

public enum EstadoSesion
{
    Esperando,
    EnSala,
    Jugando,
    Cortada,
}

/// <summary>Publica una sala por su código o busca la de otro.</summary>
public interface IDirectorio : IDisposable
{
    void Publicar(string codigo, int puertoJuego);
    void Buscar(string codigo);
    IPEndPoint Encontrado { get; }
    void Avanzar(float dt);
}

public interface ITransporte : IDisposable
{
    void Enviar(ReadOnlySpan<byte> datos);
    void EnviarA(ReadOnlySpan<byte> datos, IPEndPoint destino);
    int Recibir(Span<byte> destino, out IPEndPoint remitente);
    IPEndPoint Destino { get; set; }
}
