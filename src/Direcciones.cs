using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Stab;

/// <summary>
/// De que direccion hay que irse. Las privadas sirven estando en la misma red y las publicas son
/// las que el otro necesita desde afuera.
/// </summary>
public static class Direcciones
{
    /// <summary>
    /// La de la red por la que se sale a internet: si hay varias, gana la de una interfaz que
    /// tiene puerta de salida; si ninguna la tiene, la primera que aparezca.
    /// </summary>
    public static IPAddress? Local()
    {
        // Holds the first usable IPv4 address seen, so a PC with no gateway on any interface still
        // gets an address back.
        IPAddress? primera = null;
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }
            IPInterfaceProperties prop = nic.GetIPProperties();
            bool salida = prop.GatewayAddresses.Any(g => g.Address is { } a && !a.Equals(IPAddress.Any));
            foreach (UnicastIPAddressInformation en in prop.UnicastAddresses)
            {
                // Only IPv4 is considered, because the UPnP mapping and the LAN broadcast in this
                // program both work over IPv4.
                if (en.Address.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(en.Address))
                {
                    continue;
                }
                if (salida)
                {
                    return en.Address;
                }
                primera ??= en.Address;
            }
        }
        return primera;
    }

    /// <summary>
    /// Redes privadas, loopback y links locales.
    /// </summary>
    public static bool EsPrivada(IPAddress ip)
    {
        // MapToIPv4 makes an IPv4-mapped IPv6 address reach the same byte checks; the switch only
        // needs the first two bytes.
        byte[] b = ip.MapToIPv4().GetAddressBytes();
        return b[0] switch
        {
            10 => true,
            127 => true,
            169 => b[1] == 254,
            172 => b[1] is >= 16 and <= 31,
            192 => b[1] == 168,
            _ => false
        };
    }
}
