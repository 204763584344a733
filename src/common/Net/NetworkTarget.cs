/*
 * Client side of one connection to a launcher. The constructor connects with a 2-second timeout
 * and completes the ACK handshake, throwing if either fails. SendMessage and SendRequest then
 * write a type short and a length-prefixed string and read the reply codes NetworkConnection
 * writes. Their failures come back as results, not exceptions.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace MultiLaunch
{
    public class NetworkTarget : IDisposable
    {
        private BinaryReader _reader;
        private BinaryWriter _writer;

        public NetworkTarget(string ip)
        {
            var stream = GetTcpClientWithTimeout(ip, NetworkConstants.PORT, 2000).GetStream();
            _reader = new BinaryReader(stream, Encoding.UTF8);
            _writer = new BinaryWriter(stream, Encoding.UTF8);
            if (!Handshake())
            {
                throw new Exception("Unable to establish connection with target");
            }
        }

        public void Dispose()
        {
            // Disposing the reader also closes the shared network stream; later sends meet null
            // fields, throw inside their try and report failure.
            _reader?.Dispose();
            _reader = null;

            _writer?.Dispose();
            _writer = null;
        }

        public NetworkConstants.SendResult SendMessage(string message)
        {
            try
            {
                _writer.Write(NetworkConstants.MSG);
                _writer.Write(message);
                _writer.Flush();

                var result = _reader.ReadInt16();
                // Anything but RCV, or an exception, means the link is unusable; after RCV, any
                // code but ACK means the launcher has no such program.
                if (result != NetworkConstants.RCV)
                    return NetworkConstants.SendResult.CantConnect;

                result = _reader.ReadInt16();

                return result switch
                {
                    NetworkConstants.ACK => NetworkConstants.SendResult.Success,
                    _ => NetworkConstants.SendResult.NotFound
                };
            }
            catch
            {
                return NetworkConstants.SendResult.CantConnect;
            }
        }

        public bool SendRequest(string request, out string result)
        {
            result = string.Empty;

            try
            {
                _writer.Write(NetworkConstants.REQ);
                _writer.Write(request);
                _writer.Flush();

                int nextResult;

                nextResult = _reader.ReadInt16();
                // A request the launcher cannot decrypt gets ERR instead of RCV and ends here as
                // false.
                if (nextResult != NetworkConstants.RCV)
                    return false;

                nextResult = _reader.ReadInt16();
                if (nextResult != NetworkConstants.REQ)
                    return false;

                // Still encrypted; callers decrypt it with the token.
                result = _reader.ReadString();
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        private TcpClient GetTcpClientWithTimeout(string ip, short port, int milliseconds)
        {
            var tcpClient = new TcpClient();

            // The wait handle puts a deadline on connecting; EndConnect then rethrows any connect
            // error, such as a refused connection.
            var asyncResult = tcpClient.BeginConnect(ip, port, null, null);
            var connected = asyncResult.AsyncWaitHandle.WaitOne(milliseconds);
            if (!connected)
            {
                tcpClient.Close();
                throw new Exception($"Unable to connect to {ip}:{port}");
            }
            tcpClient.EndConnect(asyncResult);
            return tcpClient;
        }

        private bool Handshake()
        {
            try
            {
                var tries = 0;
                do
                {
                    // Skips up to 10 non-ACK shorts waiting for the launcher's ACK, then echoes
                    // ACK so the launcher's own wait ends.
                    var ack = _reader.ReadInt16();
                    if (ack == NetworkConstants.ACK) // if confirm ACK then break
                        break;
                    tries++;
                } while (tries < 10);

                if (tries == 10)
                    return false;

                _writer.Write(NetworkConstants.ACK);
                _writer.Flush();

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
