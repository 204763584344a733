/*
 * Serves one accepted client on the launcher side. Start exchanges ACK shorts, then reads a 2-byte
 * message type asynchronously. ReadCallback handles one MSG or REQ frame, writes the reply and
 * arms the next read, so each client's frames are handled one at a time. Strings travel
 * length-prefixed through BinaryReader and BinaryWriter and are decrypted and encrypted with the
 * listener's current token; any I/O error closes the connection.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace MultiLaunch
{
    public class NetworkConnection
    {
        private readonly NetworkListener _networkListener;
        private readonly TcpClient _tcpClient;
        private readonly NetworkStream _networkStream;
        private readonly BinaryReader _reader;
        private readonly BinaryWriter _writer;
        private readonly byte[] _readBuffer;

        private bool _connected;

        public NetworkConnection(NetworkListener networkListener, TcpClient tcpClient)
        {
            _networkListener = networkListener;
            _tcpClient = tcpClient;
            _networkStream = _tcpClient.GetStream();
            _reader = new BinaryReader(_networkStream, Encoding.UTF8);
            _writer = new BinaryWriter(_networkStream, Encoding.UTF8);
            // Holds exactly one message-type short.
            _readBuffer = new byte[2];
        }

        public BinaryWriter Writer => _writer;

        public void Start()
        {
            try
            {
                _networkListener.OnClientConnected(_tcpClient.Client.RemoteEndPoint?.ToString());

                // sent ACK
                var tries = 0;
                // Sends ACK and waits for the client to echo it; a match breaks before tries
                // grows, so tries reaches 10 only after ten non-ACK replies.
                do
                {
                    _writer.Write(NetworkConstants.ACK);
                    _writer.Flush();

                    var ack = _reader.ReadInt16();
                    if (ack == NetworkConstants.ACK) // if confirm ACK then break
                        break;
                    tries++;
                } while (tries < 10);

                if (tries == 10)
                {
                    Close();
                    return;
                }

                _connected = true;
                // From here reads are asynchronous; each callback arms the next one.
                _networkStream.BeginRead(_readBuffer, 0, _readBuffer.Length, ReadCallback, this);
            }
            catch (Exception)
            {
                Close();
            }
        }

        public void Close()
        {
            try
            {
                _connected = false;
                _reader?.Close();
                _writer?.Close();
                _networkStream?.Close();
                _tcpClient?.Close();
            }
            catch (Exception)
            {
                // ignored
            }
        }

        private void ReadCallback(IAsyncResult asyncResult)
        {
            // A fresh Crypt per frame, so its once-only decryption rule applies within a single
            // frame only.
            var crypt = new Crypt();
            int size;

            try
            {
                size = _networkStream.EndRead(asyncResult);
                // A read may deliver just one of the two type bytes; the second is read
                // synchronously.
                if (size == 1)
                    size += _networkStream.Read(_readBuffer, 1, 1);
            }
            catch
            {
                size = 0;
            }

            var connected = _tcpClient.IsConnected();

            // A zero-size read while the socket still counts as connected falls through as type 0
            // and simply arms the next read.
            if (size == 0 && !connected)
            {
                Close();
                return;
            }
            var messageType = size == 2
                ? BitConverter.ToInt16(_readBuffer)
                : (short)0;

            try
            {
                switch (messageType)
                {
                    case NetworkConstants.MSG:
                        // A string that does not decrypt reaches the handler as empty, which
                        // LauncherWorker answers as not found.
                        var message = _reader.ReadString();
                        var decode = crypt.DecryptString(message, _networkListener.Token);
                        // The client expects RCV first, then ACK or ERR.
                        _writer.Write(NetworkConstants.RCV);
                        if (_networkListener.OnMessageReceived(_tcpClient.Client.RemoteEndPoint?.ToString(), decode))
                        {
                            _writer.Write(NetworkConstants.ACK);
                        }
                        else
                        {
                            _writer.Write(NetworkConstants.ERR);
                        }
                        _writer.Flush();
                        break;
                    case NetworkConstants.REQ:
                        var query = _reader.ReadString();
                        var decoded = crypt.DecryptString(query, _networkListener.Token);
                        // A request that does not decrypt gets ERR instead of RCV, so the client's
                        // SendRequest returns false.
                        if (string.IsNullOrWhiteSpace(decoded))
                        {
                            _writer.Write(NetworkConstants.ERR);
                            break;
                        }
                        _writer.Write(NetworkConstants.RCV);
                        var result = _networkListener.OnRequestReceived(_tcpClient.Client.RemoteEndPoint?.ToString(), decoded);
                        // REQ marks the reply, which is followed by the handler's result encrypted
                        // with the same token.
                        _writer.Write(NetworkConstants.REQ);
                        _writer.Write(crypt.EncryptString(result, _networkListener.Token));
                        _writer.Flush();
                        break;
                    // Unknown types are ignored and reading continues.
                    default:
                        break;
                }

                _networkStream.BeginRead(_readBuffer, 0, _readBuffer.Length, ReadCallback, this);
            }
            catch (Exception)
            {
                Close();
            }
        }
    }
}
