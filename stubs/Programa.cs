// Starts the three stand-ins for the outside servers on 127.0.0.1: the maker's web server
// (sala.php, cuentas.php, version.php), STUN servers on 3478 and 3479 and a UPnP router on 1900, the ports
// the game's --red-local looks for. Until Ctrl+C.
//
//   dotnet run --project stubs -- [--web 8080]
//       [--version 1.0.0] [--minima 0.0.0] [--notas TEXTO] [--descarga URL] [--discord URL]

namespace Stab.Servidores;

public static class Programa
{
    public static int Main(string[] a)
    {
        int web = 8080;
        string version = "1.0.0", minima = "0.0.0", notas = "", descarga = "", discord = "";
        for (int i = 0; i + 1 < a.Length; i += 2)
        {
            string v = a[i + 1];
            switch (a[i])
            {
                case "--web": web = int.Parse(v); break;
                case "--version": version = v; break;
                case "--minima": minima = v; break;
                case "--notas": notas = v; break;
                case "--descarga": descarga = v; break;
                case "--discord": discord = v; break;
                default:
                    Console.Error.WriteLine("No conozco " + a[i]);
                    return 2;
            }
        }

        using var servidorWeb = new ServidorWeb(web, version, minima, notas, descarga, discord);
        Sembrar(servidorWeb);
        using var servidorStun = new ServidorStun(3478);
        using var servidorStun2 = new ServidorStun(3479);
        using var enrutador = new ServidorEnrutador(1900);
        Console.WriteLine($"[servidores] web    : {servidorWeb.Iniciar()}  (cuentas.php y version.php al lado)");
        Console.WriteLine($"[servidores] stun   : {servidorStun.Iniciar()} y {servidorStun2.Iniciar()}");
        Console.WriteLine($"[servidores] router : {enrutador.Iniciar()}  (descripcion {enrutador.Descripcion})");
        Console.WriteLine($"[servidores] el juego: --libreta {servidorWeb.UrlLibreta} --red-local 127.0.0.1");

        using var fin = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; fin.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => fin.Set();
        fin.Wait();
        return 0;
    }

    /// <summary>
    /// Doce jugadores con partidas al azar en el ranking: nadie manda puntos desde el juego, y sin
    /// ellos las tablas saldrian vacias.
    /// </summary>
    private static void Sembrar(ServidorWeb web)
    {
        var azar = new Random(12);
        for (int i = 0; i < 12; i++)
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
    }
}
