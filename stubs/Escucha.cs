// Plumbing shared by the stand-ins: an HttpListener on 127.0.0.1 only, on a given or a free port
// (the maker's web server and the router's description and control URLs), and the answer loop of
// the UDP ones (STUN and the router's SSDP search).

using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stab.Servidores;

/// <summary>Un HttpListener en 127.0.0.1 que le pasa cada pedido a un manejador.</summary>
internal sealed class Escucha : IDisposable
{
    private readonly HttpListener _http = new();
    private readonly Func<HttpListenerContext, Task> _manejar;
    private Task? _bucle;

    public int Puerto { get; }

    /// <summary>Con puerto 0 toma uno libre.</summary>
    public Escucha(int puerto, Func<HttpListenerContext, Task> manejar)
    {
        _manejar = manejar;
        for (int intento = 0; ; intento++)
        {
            int p = puerto != 0 ? puerto : PuertoLibre();
            _http.Prefixes.Clear();
            _http.Prefixes.Add($"http://127.0.0.1:{p}/");
            try
            {
                _http.Start();
                Puerto = p;
                break;
            }
            catch (HttpListenerException) when (puerto == 0 && intento < 5) { }
        }
    }

    public string Base => $"http://127.0.0.1:{Puerto}";

    private static int PuertoLibre()
    {
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int p = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return p;
    }

    public void Iniciar() => _bucle ??= Task.Run(Atender);

    private async Task Atender()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch { break; }
            _ = Task.Run(async () =>
            {
                try { await _manejar(ctx); }
                catch (Exception e)
                {
                    Console.Error.WriteLine($"[servidores] {ctx.Request.Url}: {e.Message}");
                    try { Responder(ctx, 500, "text/plain", "error"); } catch { }
                }
            });
        }
    }

    public static void Responder(HttpListenerContext ctx, int estado, string tipo, string cuerpo)
    {
        byte[] datos = Encoding.UTF8.GetBytes(cuerpo);
        ctx.Response.StatusCode = estado;
        ctx.Response.ContentType = tipo + "; charset=utf-8";
        ctx.Response.ContentLength64 = datos.Length;
        ctx.Response.OutputStream.Write(datos);
        ctx.Response.Close();
    }

    public static async Task<string> Cuerpo(HttpListenerRequest pedido)
    {
        if (!pedido.HasEntityBody) return "";
        using var lector = new StreamReader(pedido.InputStream, Encoding.UTF8);
        return await lector.ReadToEndAsync();
    }

    /// <summary>
    /// Contesta cada datagrama que llega al socket con lo que diga <paramref name="responder"/>
    /// (null: nada), hasta el corte o hasta que se cierre el socket.
    /// </summary>
    public static async Task AtenderUdp(Socket socket, Func<byte[], IPEndPoint, byte[]?> responder, CancellationToken corte)
    {
        var buffer = new byte[2048];
        while (!corte.IsCancellationRequested)
        {
            SocketReceiveFromResult r;
            try
            {
                r = await socket.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), corte);
            }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }

            var respuesta = responder(buffer[..r.ReceivedBytes], (IPEndPoint)r.RemoteEndPoint);
            if (respuesta is null) continue;
            try { await socket.SendToAsync(respuesta, SocketFlags.None, r.RemoteEndPoint); }
            catch (SocketException) { }
            catch (ObjectDisposedException) { break; }
        }
    }

    public void Dispose()
    {
        try { _http.Stop(); } catch { }
        try { _http.Close(); } catch { }
        try { _bucle?.Wait(1000); } catch { }
    }
}
