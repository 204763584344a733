/*
 * Tells without blocking whether a TcpClient's socket is still open.
 */
using System.Net.Sockets;

namespace MultiLaunch
{
    public static class NetworkExtensions
    {
        public static bool IsConnected(this TcpClient tcpClient)
        {
            try
            {
                var readable = tcpClient.Client.Poll(0, SelectMode.SelectRead);
                var nothingToRead = tcpClient.Client.Available == 0;
                // Readable with no bytes waiting means the peer closed or reset the connection;
                // any exception, such as on a disposed socket, counts as disconnected.
                return !(readable && nothingToRead);
            }
            catch
            {
                return false;
            }
        }
    }
}
