// Starts the three stand-ins for the outside servers on 127.0.0.1: the maker's web server
// (sala.php, cuentas.php, version.php), a STUN server and a UPnP router. Until Ctrl+C.
//
//   dotnet run --project stubs -- [--web 8080] [--stun 3478] [--ssdp 1900]
//       [--version 1.0.0] [--minima 0.0.0] [--notas TEXTO] [--descarga URL] [--discord URL]
//       [--ip-externa 203.0.113.1] [--semilla N]

namespace Stab.Servidores;

public static class Programa
{
    public static int Main(string[] a)
    {
        int web = 8080, stun = 3478, ssdp = 1900;
        string version = "1.0.0", minima = "0.0.0", notas = "", descarga = "", discord = "", ipExterna = "203.0.113.1";
        int semilla = 0;
        for (int i = 0; i + 1 < a.Length; i += 2)
        {
            string v = a[i + 1];
            switch (a[i])
            {
                case "--web": web = int.Parse(v); break;
                case "--stun": stun = int.Parse(v); break;
                case "--ssdp": ssdp = int.Parse(v); break;
                case "--version": version = v; break;
                case "--minima": minima = v; break;
                case "--notas": notas = v; break;
                case "--descarga": descarga = v; break;
                case "--discord": discord = v; break;
                case "--ip-externa": ipExterna = v; break;
                case "--semilla": semilla = int.Parse(v); break;
                default:
                    Console.Error.WriteLine("No conozco " + a[i]);
                    return 2;
            }
        }

        using var servidorWeb = new ServidorWeb(web, version, minima, notas, descarga, discord);
        Sembrar(servidorWeb, semilla);
        using var servidorStun = new ServidorStun(stun);
        using var enrutador = new ServidorEnrutador(ssdp, ipExterna);
        Console.WriteLine($"[servidores] web    : {servidorWeb.Iniciar()}  (cuentas.php y version.php al lado)");
        Console.WriteLine($"[servidores] stun   : {servidorStun.Iniciar()}");
        Console.WriteLine($"[servidores] router : {enrutador.Iniciar()}  (descripcion {enrutador.Descripcion})");
        Console.WriteLine($"[servidores] el juego: --libreta {servidorWeb.UrlLibreta} --red-local 127.0.0.1");
        // --red-local busca el STUN en el 3478 y el router en el 1900.
        if (stun != 3478 || ssdp != 1900)
            Console.WriteLine("[servidores] ojo: --red-local del juego espera el STUN en 3478 y el router en 1900");

        using var fin = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; fin.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => fin.Set();
        fin.Wait();
        return 0;
    }

    /// <summary>
    /// N jugadores con partidas al azar en el ranking (nadie manda puntos desde el juego), para
    /// ver las tablas con algo.
    /// </summary>
    private static void Sembrar(ServidorWeb web, int cuantos)
    {
        var azar = new Random(cuantos);
        for (int i = 0; i < cuantos; i++)
        {
            string nombre = "JUGADOR" + (i + 1);
            int color = azar.Next(8), skin = azar.Next(6), sombrero = azar.Next(10);
            for (int modo = 0; modo < 6; modo++)
            {
                int partidas = azar.Next(0, 12);
                int victorias = azar.Next(0, partidas + 1);
                web.Anotar(nombre, azar.Next(2) == 0 ? "semana" : "total", modo, victorias * 50 + partidas * 10,
                    partidas, victorias, azar.Next(0, 8), color, skin, sombrero);
            }
        }
        if (cuantos > 0) Console.WriteLine($"[servidores] ranking sembrado con {cuantos} jugadores");
    }
}
