using Stab;
using Xunit;

namespace Stab.Tests;

/// What the online screen's zones ask for and get back, through the program's own clients against the
/// stand-ins of the "Red local" collection: the mode queue that hands out a room once it is full and the
/// master server opens, and a refused request that comes back with its reason for the screen to show.
[Collection("Red local")]
public sealed class OnlineTests(RedLocal red)
{
    [Fact]
    public async Task LaColaLlenaDaLaSalaQueAbreElMaestroYLosDeLaColaEntran()
    {
        string url = red.Libreta;
        new Thread(() => ServidorMaestro.Correr(url)) { IsBackground = true }.Start();
        var libreta = new Libreta(url);
        // As the searching zone asks: the mode's index and its seat count from the mode list.
        int modo = (int)ModoDeJuego.Rondas, cupo = Maqueta.Cupos[modo];
        string[] ids = Enumerable.Range(0, cupo).Select(_ => Guid.NewGuid().ToString("N")).ToArray();

        // Until the queue holds a full room nobody gets one.
        for (int i = 0; i < cupo - 1; i++)
            Assert.Equal("", (await libreta.Encolar(ids[i], modo, cupo))!.Value.Sala);
        var lleno = (await libreta.Encolar(ids[^1], modo, cupo))!.Value;
        Assert.True(CodigoSala.EsValido(lleno.Sala));
        Assert.Equal((cupo, cupo), (lleno.Cuantos, lleno.Cupo));
        var primero = (await libreta.Encolar(ids[0], modo, cupo))!.Value;
        Assert.Equal(lleno.Sala, primero.Sala);

        // Then, like the screen, each leaves the queue and joins the room, waiting for it to be made.
        foreach (var id in ids) await libreta.Desencolar(id);
        using var ana = new SesionInvitado(primero.Sala, new Aspecto(1, 0, -1), "Ana", null, url, true);
        using var bob = new SesionInvitado(lleno.Sala, new Aspecto(3, 2, 0), "Bob", null, url, true);
        Assert.True(RedTests.Hasta(() => ana.Estado == EstadoSesion.EnSala && bob.Estado == EstadoSesion.EnSala
            && ana.AsientoOcupado(bob.Yo) && bob.AsientoOcupado(ana.Yo), 40f, RedTests.Pasos(14, ana, bob)));
        Assert.Equal((lleno.Sala, ModoDeJuego.Rondas, cupo), (ana.Codigo, ana.Sim.Modo, ana.Cupo));
    }

    [Fact]
    public void UnCodigoQueNoExisteVuelveConSuMotivo()
    {
        // The room code screen and a chat invitation join without waiting for the room to be made.
        using var inv = new SesionInvitado("ZZZZZ", new Aspecto(2, 1, 0), "Ana", null, red.Libreta, false);
        // The waiting room shows the session's message while it has no room.
        Assert.True(RedTests.Hasta(() => inv.Mensaje == "Ese codigo no existe o ya se cerro", 10f, RedTests.Pasos(14, inv)));
        Assert.True(string.IsNullOrEmpty(inv.Codigo));
    }
}
