using System.Net.Sockets;

namespace MultiLaunch
{
    public static class NetworkExtensions
    {
        public static bool IsConnected(this TcpClient tcpClient)
        {
            try
            {
                var part1 = tcpClient.Client.Poll(0, SelectMode.SelectRead);
                var part2 = (tcpClient.Client.Available == 0);
                return !((part1 && part2));
            }
            catch
            {
                return false;
            }
        }
    }
}
