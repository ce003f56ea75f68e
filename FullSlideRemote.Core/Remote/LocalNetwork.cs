/*
 * Picks the PC's IPv4 address on the local network from the interface list, without connecting
 * anywhere.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace FullSlideRemote.Core.Remote;

public static class LocalNetwork
{
    /// <summary>
    /// Up, non-loopback interfaces only; an address that LanAccessPolicy counts as local network
    /// wins over any other. With none, "127.0.0.1".
    /// </summary>
    public static string DiscoverLocalIpAddress()
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.OperationalStatus == OperationalStatus.Up && network.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(network => network.GetIPProperties().UnicastAddresses)
            .Select(unicast => unicast.Address)
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(address))
            .ToList();
        var chosen = addresses.FirstOrDefault(LanAccessPolicy.IsAllowedRemote) ?? addresses.FirstOrDefault();
        return chosen?.ToString() ?? "127.0.0.1";
    }
}
