/*
 * Runs one frame of the host. It drains the socket unless STUN holds it, and ages each guest's
 * silence: in a match a silent guest is marked absent, in the room it is dropped. It also times
 * out or re-sends a pending seat offer and sends pause notices, lobby heartbeats and pings on
 * their own timers. Only in a running, unpaused match does it then advance the Simulacion by the
 * fixed steps the clock owes. For each step it gathers one input per seat, sends a snapshot every
 * TicksPorSnapshot steps and checks the rematch.
 */
using System;

namespace Stab
{
    //The host's loop: what it hears, the clocks of each guest, and the match at a fixed step.
    public sealed partial class SesionAnfitrion
    {
        public bool HaySalaDeEspera => true;
        public bool RevanchaImposible => _revanchaImposible;
        public int JugadoresEnLaSala => _invitados.Count;

        /// <summary>
        /// Counts only the guests in _invitados whose QuiereRevancha is set.
        /// </summary>
        public int QuierenRevancha
        {
            get
            {
                int n = 0;
                foreach (Invitado g in _invitados) if (g.QuiereRevancha) n++;
                return n;
            }
        }

        public void VolverALaSala() => VolverTodosALaSala();

        public void Avanzar(float dt, EntradaJugador local0, EntradaJugador local1)
        {
            // The list is cleared on every call, so Eventos holds only what this call's steps
            // produced.
            _eventos.Clear();
            if (Estado == EstadoSesion.Cortada) return;

            //STUN uses the same socket from its own thread: while it asks, the datagrams are its.
            if (!_encuentro.Ocupado) RecibirTodo();
            if (Preparando) Preparar(dt);
            Apreton(dt);
            _directorio.Avanzar(dt);

            bool enSala = Estado is EstadoSesion.EnSala or EstadoSesion.Esperando;
            // Walks the guests from the end, so a guest removed from the list inside the loop does
            // not shift the ones still to be visited.
            for (int i = _invitados.Count - 1; i >= 0; i--)
            {
                Invitado g = _invitados[i];
                g.SinNoticias += dt;
                g.DesdeCambio += dt;
                if (Estado == EstadoSesion.Jugando)
                {
                    //se cayó en plena partida: DecidirLosAusentes lo espera un rato
                    if (!g.Ausente && g.SinNoticias >= Ajustes.SeNotaLaCaida)
                    {
                        // Ausente is set only once, so the log line appears once per fall and not
                        // on every frame after it.
                        g.Ausente = true;
                        Console.WriteLine($"[srv] SIN NOTICIAS de '{g.Nombre}' hace {g.SinNoticias:0.0}s: lo esperamos");
                    }
                }
                else if (enSala && g.SinNoticias >= Ajustes.TiempoDeEspera)
                {
                    // Outside a match, silence past TiempoDeEspera frees the seat: Reservar runs
                    // before the guest is let go.
                    Reservar(g);
                    SoltarInvitado(g, "sin noticias");
                }
            }

            AvanzarReservas(dt);

            if (_ofertaCambio is { } oc)
            {
                // Expira bounds the whole offer and Reenvio repeats it every second; at expiry the
                // asker is told no and the offer is dropped.
                oc.Expira -= dt;
                oc.Reenvio -= dt;
                if (oc.Expira <= 0)
                {
                    Console.WriteLine($"[srv] la oferta de '{oc.Solicitante.Nombre}' vencio sin respuesta");
                    _ofertaCambio = null;
                    MandarResultadoCambio(oc.Solicitante, false);
                }
                else if (oc.Reenvio <= 0)
                {
                    oc.Reenvio = 1f;
                    MandarOfertaCambio();
                }
            }

            if (EnPausa)
            {
                _proximoAviso -= dt;
                if (_proximoAviso <= 0) AvisarPausa();
            }

            //the newcomers hear about the others only through this
            if (enSala)
            {
                _proximoLatidoLobby -= dt;
                if (_proximoLatidoLobby <= 0)
                {
                    _proximoLatidoLobby = 0.5f;
                    MandarLobby();
                }
            }

            // Toca gates the ping on its own timer; the mark it carries comes back in the guest's
            // Pong.
            if (_latencia.Toca(dt)) MandarMarca(Paquete.Ping, _latencia.Marca);

            DecidirLosAusentes(dt);
            DecidirLaRondaQueViene(dt);

            // Everything below advances the match, so it runs only while playing and not paused.
            if (Estado != EstadoSesion.Jugando || EnPausa) return;

            _mios.Anotar(local0);
            // Pendientes turns the frame time into whole fixed steps. The input span is sized for
            // the current player count, so the loop stops early if the match ends or the count
            // changes mid-frame.
            int pasos = _reloj.Pendientes(dt);
            int n = Sim.Jugadores.Length;
            Span<EntradaJugador> entradas = stackalloc EntradaJugador[n];
            for (int p = 0; p < pasos && Estado == EstadoSesion.Jugando && Sim.Jugadores.Length == n; p++)
            {
                entradas.Clear();
                if (!_dedicado)
                {
                    // On a non-dedicated host seat 0 is the local player; each step works on a
                    // copy of local0 adjusted by _mios.Aplicar.
                    EntradaJugador mia = local0;
                    _mios.Aplicar(ref mia);
                    entradas[0] = mia;
                }

                foreach (Invitado g in _invitados)
                {
                    if (g.Asiento < 0 || g.Asiento >= n) continue;
                    // A guest with nothing queued repeats its last input. The pending press flags
                    // go only into the first step that reads them and are then cleared, so one
                    // press acts once.
                    EntradaJugador e = g.Entradas.Count > 0 ? g.Entradas.Dequeue() : g.Ultima;
                    g.Ultima = e;
                    e.Lanzar = g.LanzarPendiente;
                    e.Esquivar = g.EsquivarPendiente;
                    e.Bloquear = g.BloquearPendiente;
                    g.LanzarPendiente = g.EsquivarPendiente = g.BloquearPendiente = false;
                    entradas[g.Asiento] = e;
                }

                // Bots fill seats. On a dedicated host, any seat with a brain in _cerebroBot takes
                // that brain's input. Otherwise a seat s above 0 with no guest uses _bots[s - 1],
                // so seat 3 uses _bots[2].
                for (int s = 0; s < n; s++)
                {
                    if (_dedicado)
                    {
                        if (_cerebroBot.TryGetValue(s, out Bot cerebro)) entradas[s] = cerebro.Pensar(Sim, Ajustes.PasoFijo);
                    }
                    else if (s > 0 && s - 1 < _bots.Length && EnAsiento(s) == null)
                        entradas[s] = _bots[s - 1].Pensar(Sim, Ajustes.PasoFijo);
                }

                Sim.HumanosPresentes = HumanosDeVerdad();
                Sim.Avanzar(entradas);
                _eventos.AddRange(Sim.Eventos);
                // The counter carries over between frames, so snapshots keep a steady rhythm in
                // ticks whatever the frame rate.
                if (++_ticksDesdeSnapshot >= Ajustes.TicksPorSnapshot)
                {
                    _ticksDesdeSnapshot = 0;
                    MandarEstado();
                }

                DecidirLaRevancha();
            }
        }

        /// <summary>The whole room back to the waiting room: same seats, nobody ready.</summary>
        private void VolverTodosALaSala()
        {
            Estado = EstadoSesion.EnSala;
            foreach (Invitado g in _invitados)
            {
                g.OlvidarLaPartida();
                g.Listo = false;
                g.Ausente = false;
            }

            _revanchaImposible = false;
            _avisoVotos = _avisoCuantos = -1;
            _relojAvisoRevanchas = 0f;
            _pausaPorCaida = false;
            EnPausa = false;
            AsientoEsperado = -1;
            SegundosParaVolver = 0;
            _esperandoRonda = 0;
            _cupo = _cupoLleno;
            RearmarPartida();
            _reloj.Reiniciar();

            Span<byte> datos = stackalloc byte[1];
            datos[0] = (byte)Paquete.AlLobby;
            Difundir(datos);
            MandarLobby();
            _proximoLatidoLobby = 0.5f;
            RepublicarLibreta();
        }
    }
}
