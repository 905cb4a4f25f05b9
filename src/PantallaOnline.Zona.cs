using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Raylib_cs;

namespace Stab
{
    /// <summary>Multijugador online: alta de cuenta, modos, emparejamiento y salas.</summary>
    public sealed partial class PantallaOnline
    {
        private enum Zona { Cuenta, Modos, Buscando, Salas, Crear, Espera, Ranking, Perfil, Amigos, Chats }
    }
}
