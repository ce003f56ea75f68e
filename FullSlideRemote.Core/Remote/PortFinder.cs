/*
 * Finds the first port in a range that a listener on all interfaces can bind.
 */
using System.Net;
using System.Net.Sockets;

namespace FullSlideRemote.Core.Remote;

public static class PortFinder
{
    public static int FindAvailablePort(int firstPort, int lastPort)
    {
        for (var port = firstPort; port <= lastPort; port++)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
                return port;
            }
            catch (SocketException)
            {
            }
            finally
            {
                listener.Stop();
            }
        }

        throw new InvalidOperationException($"Nenhuma porta livre entre {firstPort} e {lastPort}.");
    }
}
