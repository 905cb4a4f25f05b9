using System.Net;
using System.Net.Sockets;

namespace Stab;

/// <summary>
/// Arma el encuentro entre las dos PCs: averigua la direccion publica del mismo socket que
/// despues juega y la anuncia en la libreta (el anfitrion) o busca ahi la sala (el que se une).
/// </summary>
public sealed class Encuentro
{
    private const int MsEntreConsultas = 1200;

    private Libreta _libreta;
    private bool _soyAnfitrion;

    /// <summary>Cada cuanto se vuelve a preguntar la direccion publica.</summary>
    private const int MsEntreRefrescos = 15_000;

    private readonly CancellationTokenSource _corte = new();

    public EstadoEncuentro Estado { get; private set; }
    public string Detalle { get; private set; }
    public IPEndPoint? Mio { get; private set; }
    public IPEndPoint? Pareja { get; private set; }
    public string Codigo { get; private set; }
    public bool Ocupado { get; private set; }

    /// <summary>Como esta hecha la sala, que se vuelve a anunciar en cada renovacion.</summary>
    public string SalaNombre;
    public int SalaModo;
    public bool SalaPublica;
    public int SalaCupo;
    public bool SalaDedicada;
    public int SalaJugadores;

    /// <summary>
    /// No para el que crea la sala (la crea ahi mismo), sino para el que se une sin saber si ya
    /// la hicieron: se reintenta hasta que aparezca o se acabe el tiempo.
    /// </summary>
    public bool EsperarCreacion;

    public Encuentro(Libreta libreta, bool soyAnfitrion)
    {
        _libreta = libreta;
        _soyAnfitrion = soyAnfitrion;
        Detalle = "Buscando tu direccion...";
        SalaNombre = "";
        SalaCupo = 2;
        SalaJugadores = 1;
        Codigo = "";
    }

    /// <param name="socket">
    /// El que se va a usar despues para jugar. La direccion que se case tiene que ser la suya.
    /// </param>
    public void Comenzar(Socket socket, string codigo)
    {
        Codigo = codigo;
        Ocupado = true;
        _ = Task.Run(async () =>
        {
            try
            {
                await Trabajar(socket);
            }
            catch (Exception ex)
            {
                Estado = EstadoEncuentro.Fallo;
                Detalle = $"No pude armar la conexion ({ex.GetType().Name})";
            }
            finally
            {
                Ocupado = false;
            }
        });
    }

    private async Task Trabajar(Socket socket)
    {
        // The STUN query goes out on the same socket that will play, so the public address found
        // is the mapping that socket really has.
        Mio = Stun.Consultar(socket, 900);
        // Ocupado goes false as soon as the STUN query is done, even while the later steps still
        // wait on the libreta.
        Ocupado = false;
        if (Mio is null)
        {
            Estado = EstadoEncuentro.Fallo;
            Detalle = "No pude averiguar tu direccion publica";
            return;
        }
        // A shared address, where the provider puts many customers behind one IP, cannot take
        // incoming traffic without a relay.
        if (Stun.EsCompartida(Mio.Address))
        {
            Estado = EstadoEncuentro.Fallo;
            Detalle = "Tu proveedor comparte la IP: hace falta un servidor intermedio";
            return;
        }

        if (_soyAnfitrion)
        {
            Detalle = "Publicando la sala...";
            if (!await _libreta.Abrir(Codigo, Mio, SalaNombre, SalaModo, SalaPublica, SalaCupo, SalaDedicada, SalaJugadores))
            {
                Estado = EstadoEncuentro.Fallo;
                Detalle = _libreta.Problema;
                return;
            }

            Estado = EstadoEncuentro.Listo;
            Detalle = "Tu PC hace de servidor de la partida";

            // Time is counted by adding the delay, so with 1200 ms between checks the address is
            // refreshed after 13 checks, about 15.6 s.
            int desdeElRefresco = 0;
            while (!_corte.IsCancellationRequested && Pareja is null)
            {
                // Cancelling during the delay throws OperationCanceledException, which Comenzar
                // turns into Fallo.
                await Task.Delay(MsEntreConsultas, _corte.Token).ConfigureAwait(false);
                Pareja = await _libreta.Mirar(Codigo);
                if (Pareja is not null)
                {
                    return;
                }
                desdeElRefresco += MsEntreConsultas;
                if (desdeElRefresco >= MsEntreRefrescos)
                {
                    desdeElRefresco = 0;
                    Refrescar(socket);
                }
            }
            return;
        }

        Detalle = EsperarCreacion ? "Creando la sala..." : "Buscando la sala...";
        // With EsperarCreacion it tries 20 times, one second apart, so about 20 s; otherwise it
        // tries only once.
        int intentos = EsperarCreacion ? 20 : 1;
        for (int intento = 0; intento < intentos && !_corte.IsCancellationRequested; intento++)
        {
            Pareja = await _libreta.Entrar(Codigo, Mio);
            if (Pareja is not null)
            {
                break;
            }
            // There is no delay after the last attempt, so a failure is reported straight away.
            if (intento < intentos - 1)
            {
                await Task.Delay(1000, _corte.Token).ConfigureAwait(false);
            }
        }
        if (Pareja is null)
        {
            Estado = EstadoEncuentro.Fallo;
            // The libreta's own message wins over the generic one when it has one.
            Detalle = string.IsNullOrEmpty(_libreta.Problema) ? "No encontre esa sala" : _libreta.Problema;
            return;
        }
        Estado = EstadoEncuentro.Listo;
        Detalle = "Sala encontrada, conectando...";
    }

    /// <summary>Vuelve a anunciar la sala con un nombre o un cupo cambiados.</summary>
    public void Republicar()
    {
        if (Mio is not null)
        {
            // The result is not awaited, so a failed republish is not reported.
            _libreta.Abrir(Codigo, Mio, SalaNombre, SalaModo, SalaPublica, SalaCupo, SalaDedicada, SalaJugadores);
        }
    }

    /// <summary>
    /// A veces el router le cambia el puerto al mapeo. Cada tanto se vuelve a preguntar y, si
    /// cambio, se re-anuncia: sin esto la direccion publicada queda vieja.
    /// </summary>
    private void Refrescar(Socket socket)
    {
        // Ocupado is set while the socket is used for STUN.
        Ocupado = true;
        IPEndPoint? ahora = Stun.Consultar(socket, 900);
        Ocupado = false;
        if (ahora is null || ahora.Equals(Mio))
        {
            return;
        }
        Console.WriteLine($"[stab] el router cambio el puerto: ahora {ahora}. Republico la sala.");
        Mio = ahora;
        _libreta.Abrir(Codigo, Mio, SalaNombre, SalaModo, SalaPublica, SalaCupo, SalaDedicada, SalaJugadores);
    }

    /// <summary>
    /// Corta la espera y, si es el anfitrion, cierra la sala.
    /// </summary>
    public void Terminar()
    {
        // Cancelling stops the host loop and the retries; only a host with a code closes the room.
        _corte.Cancel();
        if (_soyAnfitrion && Codigo.Length > 0)
        {
            _libreta.Cerrar(Codigo);
        }
    }
}
