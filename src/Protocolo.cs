/*
 * Turns the match state and one player's input into byte messages, and reads them back into a
 * Simulacion. Every message starts with a type byte followed by the tick as a 32-bit integer,
 * which lets TickDe read the tick of either kind. EscribirEstado and LeerEstado must list the same
 * fields in the same order and widths. Timers are packed into one byte as a fraction of a fixed
 * maximum, angles into 16 bits, and the stick axes into one byte each. After the fixed header,
 * player blocks and knife blocks, the props and shield sections are written only when the buffer
 * has room, and read only when present.
 */
using System.Buffers.Binary;

namespace Stab;

public static class Protocolo
{
    public const int TamanoBuffer = 1024;
    /// <summary>
    /// The header before the first player is one type byte, a 4-byte tick, twelve single bytes,
    /// five floats and two vectors: 1+4+12+20+16 = 53.
    /// </summary>
    private const int CabeceraEstado = 53;
    /// Por jugador: el de siempre y, al final, los datos de poder (tipo, cargas y relojes comprimidos).
    private const int PorJugador = 113;
    /// <summary>
    /// Each knife is one state byte, two vectors, four floats and four more single bytes: 1+16+16+4
    /// = 37.
    /// </summary>
    private const int PorCuchillo = 37;

    /// El tick de un mensaje, o <see cref="int.MinValue"/> si no parece uno válido.
    public static int TickDe(ReadOnlySpan<byte> origen)
    {
        // Fewer than five bytes cannot hold the type byte and the tick.
        if (origen.Length < 5) return int.MinValue;
        var lector = new Lector(origen);
        lector.Byte();
        return lector.Entero();
    }

    /// El estado entero de la partida. Si no cabe, se quedan fuera los trastos y los escudos del final.
    public static int EscribirEstado(Span<byte> destino, Simulacion sim)
    {
        var escritor = new Escritor(destino);
        // Type 4 marks a full state; EscribirEntrada uses 3.
        escritor.Byte(4);
        escritor.Entero(sim.Tick);
        escritor.Byte((byte)sim.Fase);
        // Ganador, Cuchillo, Sombrero, Duenio, EscudoLado and Lanzador are sent plus one, so -1
        // for none fits an unsigned byte as 0. The reader subtracts the one back.
        escritor.Byte((byte)(sim.Ganador + 1));
        escritor.Byte((byte)sim.Mapa.Indice);
        escritor.Byte((byte)sim.Escudo);
        escritor.Flotante(sim.EscudoReloj);
        escritor.Flotante(sim.Reloj);
        escritor.Byte((byte)sim.Modo);
        escritor.Byte((byte)sim.Jugadores.Length);
        escritor.Byte((byte)sim.Ronda);
        escritor.Flotante(sim.TiempoRestante);
        escritor.Byte((byte)sim.Goles[0]);
        escritor.Byte((byte)sim.Goles[1]);
        // Counters are clamped so large values saturate instead of wrapping: a MetaToques of 300
        // is sent as 255.
        escritor.Byte((byte)Math.Clamp(sim.MetaToques, 0, 255));
        escritor.Vector(sim.Pelota.Pos);
        escritor.Vector(sim.Pelota.Vel);
        escritor.Byte((byte)(sim.Pelota.Duenio + 1));
        escritor.Byte((byte)(sim.EscudoLado + 1));
        escritor.Flotante(sim.EscudoFutbolReloj[0]);
        escritor.Flotante(sim.EscudoFutbolReloj[1]);
        for (int i = 0; i < sim.Jugadores.Length; i++)
        {
            ref var j = ref sim.Jugadores[i];
            escritor.Vector(j.Pos);
            escritor.Vector(j.Empuje);
            escritor.Vector(j.EsquiveDir);
            escritor.Flotante(j.Mira);
            escritor.Flotante(j.Inmunidad);
            escritor.Flotante(j.EsquiveRestante);
            escritor.Flotante(j.EsquiveEnfriamiento);
            escritor.Byte((byte)j.Vidas);
            escritor.Byte((byte)(j.Cuchillo + 1));
            escritor.Byte((byte)j.Color);
            escritor.Byte((byte)j.Skin);
            escritor.Byte((byte)(j.Sombrero + 1));
            escritor.Flotante(j.EscudoRestante);
            escritor.Byte(j.Equipo);
            escritor.Bandera(j.Fuera);
            escritor.Flotante(j.Reaparicion);
            escritor.Flotante(j.Paralisis);
            escritor.Flotante(j.ParalisisProxima);
            escritor.Entero(j.Puntos);
            escritor.Corto((ushort)Math.Clamp(j.Combo, 0, 65535));
            escritor.Corto((ushort)Math.Clamp(j.Toques, 0, 65535));
            escritor.Corto((ushort)Math.Clamp(j.ComboMax, 0, 65535));
            escritor.Corto((ushort)Math.Clamp(j.Goles, 0, 65535));
            escritor.Byte((byte)Math.Clamp(j.Puesto, 0, 255));
            escritor.Byte(j.VidasMax);
            // Worked example: a BloqueoRestante of 0.08 against a maximum of 0.16 gives
            // 0.5*255+0.5, which is 128. DeFraccion turns 128 back into about 0.0803.
            escritor.Byte(Fraccion(j.BloqueoRestante, 0.16f));
            escritor.Byte(Fraccion(j.BloqueoEnfriamiento, 2.4f));
            // The power type goes in the low nibble and the charges, capped at 15, in the high
            // nibble. Type 3 with 2 charges becomes 0x23.
            escritor.Byte((byte)((byte)j.PoderTipo & 0x0F | Math.Min(j.PoderCargas, (byte)0x0F) << 4));
            escritor.Byte(Fraccion(j.PoderRestante, 12f));
            escritor.Byte(Fraccion(j.LentoRestante, 5f));
        }
        for (int i = 0; i < sim.Cuchillos.Length; i++)
        {
            ref var c = ref sim.Cuchillos[i];
            escritor.Byte((byte)c.Estado);
            escritor.Vector(c.Pos);
            escritor.Vector(c.Vel);
            escritor.Flotante(c.Angulo);
            escritor.Flotante(c.Giro);
            escritor.Flotante(c.Recorrido);
            escritor.Flotante(c.DemoraRecoger);
            escritor.Byte((byte)(c.Lanzador + 1));
            escritor.Byte((byte)c.Skin);
            // Three flags share one byte: Grande is bit value 1, Volviendo is 2 and Ardiendo is 4.
            escritor.Byte((byte)((c.Grande ? 1 : 0) | (c.Volviendo ? 2 : 0) | (c.Ardiendo ? 4 : 0)));
            escritor.Byte(Fraccion(c.Encogiendo, 0.8f));
        }
        // At most 255 props are sent so the count fits in a byte. Each broken flag takes one bit,
        // eight per byte, so 20 props need (20+7)/8 = 3 bytes.
        int total = Math.Min(sim.Props.Length, 255);
        int marcas = (total + 7) / 8;
        // The 6 is the count byte, the 4-byte seed and the humans byte. Without room for them plus
        // the bit bytes, the message ends after the knives.
        if (!escritor.HayEspacio(6 + marcas)) return escritor.Largo;
        escritor.Byte((byte)total);
        escritor.Entero(sim.SemillaTrastos);
        escritor.Byte((byte)Math.Clamp(sim.HumanosPresentes, 0, 255));
        for (int m = 0; m < marcas; m++)
        {
            byte juntos = 0;
            for (int k = 0; k < 8; k++)
            {
                int i = m * 8 + k;
                // Bit k of byte m stands for prop m*8+k.
                if (i < total && sim.Props[i].Roto) juntos |= (byte)(1 << k);
            }
            escritor.Byte(juntos);
        }
        // Up to 32 shields are sent. Each takes 6 bytes: a state byte, a float timer and a crystal
        // power byte.
        int escudos = Math.Min(sim.Escudos.Length, 32);
        if (!escritor.HayEspacio(1 + 6 * escudos)) return escritor.Largo;
        escritor.Byte((byte)escudos);
        for (int t = 0; t < escudos; t++)
        {
            escritor.Byte((byte)sim.Escudos[t]);
            escritor.Flotante(sim.EscudosReloj[t]);
            escritor.Byte((byte)sim.PoderCristal[t]);
        }
        return escritor.Largo;
    }

    public static void LeerEstado(ReadOnlySpan<byte> origen, Simulacion sim)
    {
        // Every check up to the player-block length returns before sim is touched. The later
        // checks return with the earlier parts already applied.
        if (origen.Length < CabeceraEstado) return;
        var lector = new Lector(origen);
        lector.Byte();
        int tick = lector.Entero();
        var fase = (FasePartida)lector.Byte();
        int ganador = lector.Byte() - 1;
        int mapa = lector.Byte();
        var escudo = (EstadoEscudo)lector.Byte();
        float escudoReloj = lector.Flotante();
        float reloj = lector.Flotante();
        var modo = (ModoDeJuego)lector.Byte();
        int cuantos = lector.Byte();
        // Player counts outside 2..8, or out-of-range mode, phase or shield values, drop the whole
        // message.
        if (cuantos < 2 || cuantos > 8) return;
        if ((byte)modo > (byte)ModoDeJuego.Rondas || (byte)fase > 3 || (byte)escudo > (byte)EstadoEscudo.Libre) return;
        if (origen.Length < CabeceraEstado + cuantos * PorJugador) return;

        sim.Tick = tick;
        sim.Fase = fase;
        sim.Ganador = ganador;
        sim.CambiarMapa(mapa);
        // The single shield state and timer from the header go to every shield. The per-shield
        // list at the end overwrites them when it is present.
        for (int i = 0; i < sim.Escudos.Length; i++)
        {
            sim.Escudos[i] = escudo;
            sim.EscudosReloj[i] = escudoReloj;
        }
        sim.Reloj = reloj;
        // A different mode or player count rebuilds the simulation on the current map with
        // placeholder looks (color i, skin i, no hat). The colors and skins read below replace
        // those when they are in range.
        if (sim.Modo != modo || sim.Jugadores.Length != cuantos)
        {
            var aspectos = new Aspecto[cuantos];
            for (int i = 0; i < cuantos; i++) aspectos[i] = new Aspecto(i, i, -1);
            sim.Reiniciar(aspectos, sim.Mapa.Indice, modo);
        }
        // Reading resumes right after the player-count byte.
        sim.Ronda = lector.Byte();
        sim.TiempoRestante = lector.Flotante();
        sim.Goles[0] = lector.Byte();
        sim.Goles[1] = lector.Byte();
        sim.MetaToques = lector.Byte();
        sim.Pelota.Pos = lector.Vector();
        sim.Pelota.Vel = lector.Vector();
        sim.Pelota.Duenio = (sbyte)(lector.Byte() - 1);
        sim.EscudoLado = (sbyte)(lector.Byte() - 1);
        sim.EscudoFutbolReloj[0] = lector.Flotante();
        sim.EscudoFutbolReloj[1] = lector.Flotante();
        for (int i = 0; i < cuantos; i++)
        {
            ref var j = ref sim.Jugadores[i];
            j.Pos = lector.Vector();
            j.Empuje = lector.Vector();
            j.EsquiveDir = lector.Vector();
            j.Mira = lector.Flotante();
            j.Inmunidad = lector.Flotante();
            j.EsquiveRestante = lector.Flotante();
            j.EsquiveEnfriamiento = lector.Flotante();
            j.Vidas = lector.Byte();
            j.Cuchillo = lector.Byte() - 1;
            byte color = lector.Byte();
            // Color and skin are taken only if they index the palettes; otherwise the previous
            // value stays.
            if (color < Paleta.Personajes.Length) j.Color = color;
            byte skin = lector.Byte();
            if (skin < Paleta.Cuchillos.Length) j.Skin = skin;
            j.Sombrero = lector.Byte() - 1;
            j.EscudoRestante = lector.Flotante();
            j.Equipo = lector.Byte();
            j.Fuera = lector.Bandera();
            j.Reaparicion = lector.Flotante();
            j.Paralisis = lector.Flotante();
            j.ParalisisProxima = lector.Flotante();
            j.Puntos = lector.Entero();
            j.Combo = lector.Corto();
            j.Toques = lector.Corto();
            j.ComboMax = lector.Corto();
            j.Goles = lector.Corto();
            j.Puesto = lector.Byte();
            j.VidasMax = lector.Byte();
            j.BloqueoRestante = DeFraccion(lector.Byte(), 0.16f);
            j.BloqueoEnfriamiento = DeFraccion(lector.Byte(), 2.4f);
            byte juntos = lector.Byte();
            byte crudo = (byte)(juntos & 0x0F);
            // Unknown power types become Poder.Ninguno. Charges come from the high nibble, so they
            // range from 0 to 15.
            j.PoderTipo = crudo < Poderes.Cuantos ? (Poder)crudo : Poder.Ninguno;
            j.PoderCargas = (byte)(juntos >> 4);
            j.PoderRestante = DeFraccion(lector.Byte(), 12f);
            j.LentoRestante = DeFraccion(lector.Byte(), 5f);
        }
        // If the knives are missing, they keep their old values while the players are already
        // updated.
        if (!lector.HayEspacio(PorCuchillo * sim.Cuchillos.Length)) return;
        for (int i = 0; i < sim.Cuchillos.Length; i++)
        {
            ref var c = ref sim.Cuchillos[i];
            c.Estado = (EstadoCuchillo)lector.Byte();
            c.Pos = lector.Vector();
            c.Vel = lector.Vector();
            c.Angulo = lector.Flotante();
            c.Giro = lector.Flotante();
            c.Recorrido = lector.Flotante();
            c.DemoraRecoger = lector.Flotante();
            c.Lanzador = lector.Byte() - 1;
            byte skinCuchillo = lector.Byte();
            if (skinCuchillo < Paleta.Cuchillos.Length) c.Skin = skinCuchillo;
            byte banderas = lector.Byte();
            c.Grande = (banderas & 1) != 0;
            c.Volviendo = (banderas & 2) != 0;
            c.Ardiendo = (banderas & 4) != 0;
            c.Encogiendo = DeFraccion(lector.Byte(), 0.8f);
        }
        if (!lector.HayEspacio(1)) return;
        int total = lector.Byte();
        int marcas = (total + 7) / 8;
        if (!lector.HayEspacio(5 + marcas)) return;
        int semilla = lector.Entero();
        // A new seed rebuilds the props before the broken bits are applied to them.
        if (semilla != sim.SemillaTrastos) sim.RearmarTrastos(semilla);
        sim.HumanosPresentes = lector.Byte();
        for (int m = 0; m < marcas; m++)
        {
            byte juntos = lector.Byte();
            for (int k = 0; k < 8; k++)
            {
                int i = m * 8 + k;
                // A set bit only marks a prop as broken. A zero bit never clears a prop that is
                // already broken.
                if (i < total && i < sim.Props.Length && (juntos & (1 << k)) != 0) sim.Props[i].Roto = true;
            }
        }
        if (!lector.HayEspacio(1)) return;
        int escudos = lector.Byte();
        for (int i = 0; i < escudos; i++)
        {
            // A shield list cut short stops there and keeps the entries already read.
            if (!lector.HayEspacio(6)) return;
            var estado = (EstadoEscudo)lector.Byte();
            float tiempo = lector.Flotante();
            byte poderCristal = lector.Byte();
            // Entries with an invalid state, or with an index past the local shields, are still
            // read through so the cursor stays aligned, but they are not applied.
            if (i < sim.Escudos.Length && (byte)estado <= (byte)EstadoEscudo.Libre)
            {
                sim.Escudos[i] = estado;
                sim.EscudosReloj[i] = tiempo;
                if (i < sim.PoderCristal.Length && poderCristal < Poderes.Cuantos) sim.PoderCristal[i] = (Poder)poderCristal;
            }
        }
    }

    public static int EscribirEntrada(Span<byte> destino, int tick, EntradaJugador entrada, byte apretonLanzar, byte apretonEsquivar, byte apretonBloquear)
    {
        var escritor = new Escritor(destino);
        escritor.Byte(3);
        escritor.Entero(tick);
        // Each axis maps -1..1 onto 27..227. 0 becomes 127 and 0.5 becomes 177, and LeerEntrada
        // reverses this with (b-127)/100.
        escritor.Byte((byte)(Math.Clamp(entrada.EjeX, -1f, 1f) * 100 + 127));
        escritor.Byte((byte)(Math.Clamp(entrada.EjeY, -1f, 1f) * 100 + 127));
        escritor.Corto(AnguloACorto(entrada.Mira));
        escritor.Byte(apretonLanzar);
        escritor.Byte(apretonEsquivar);
        escritor.Byte(apretonBloquear);
        return escritor.Largo;
    }

    public static (int Tick, EntradaJugador Entrada, byte ApretonLanzar, byte ApretonEsquivar, byte ApretonBloquear) LeerEntrada(ReadOnlySpan<byte> origen)
    {
        var lector = new Lector(origen);
        lector.Byte();
        int tick = lector.Entero();
        EntradaJugador entrada = new()
        {
            EjeX = (lector.Byte() - 127) / 100f,
            EjeY = (lector.Byte() - 127) / 100f,
            Mira = CortoAAngulo(lector.Corto())
        };
        // Tuple elements are evaluated left to right, so the three press bytes come out in the
        // order they were written.
        return (tick, entrada, lector.Byte(), lector.Byte(), lector.Byte());
    }

    /// Si llegó un apretón nuevo. El contador vuelve a cero después de 255 y ahí entra en cuenta el byte de más.
    public static bool ApretonNuevo(byte llego, byte ultimo)
    {
        // The difference wraps modulo 256. A last value of 250 and an arrival of 3 gives 9, which
        // counts as new. Equal values give 0, and 249 after 250 gives 255; only advances of 1 to
        // 127 count.
        byte avance = unchecked((byte)(llego - ultimo));
        return avance > 0 && avance < 128;
    }

    /// Un temporizador en una fracción de su tope.
    private static byte Fraccion(float cuanto, float tope) => (byte)Math.Clamp((int)(cuanto / tope * 255f + 0.5f), 0, 255);
    /// <summary>
    /// This is the inverse of Fraccion, so a value is recovered only to 1/255 of its maximum.
    /// </summary>
    private static float DeFraccion(byte b, float tope) => b / 255f * tope;

    private static ushort AnguloACorto(float radianes)
    {
        // Takes the fraction of a full turn and moves negatives into 0..1. -π/2 gives -0.25, which
        // becomes 0.75 and is stored as 49151.
        float llenos = radianes / MathF.Tau % 1f;
        if (llenos < 0) llenos += 1f;
        return (ushort)(llenos * 65535f);
    }

    /// <summary>
    /// A 16-bit step is a turn divided by 65535, about 0.0001 radians.
    /// </summary>
    private static float CortoAAngulo(ushort v) => v / 65535f * MathF.Tau;
}
