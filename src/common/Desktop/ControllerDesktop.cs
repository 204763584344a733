/*
 * Client-side handle to one remote launcher, reached by IP and authenticated with a shared token.
 * Connect opens a NetworkTarget and checks it with an encrypted ping. SendMessage and GetPrograms
 * encrypt their text with the token and, when the link has failed, reconnect once and retry. Each
 * failing branch in Connect disposes the target, so IsConnected tells whether a successful connect
 * is still held.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MultiLaunch
{
    public class ControllerDesktop : IDisposable
    {
        /// <summary>
        /// One instance serves every call, so any given response string can be decrypted only once
        /// here.
        /// </summary>
        private readonly Crypt _crypt = new Crypt();

        private NetworkTarget _desktopTarget;

        public string Name { get; }

        public string IP { get; }

        public string Token { get; }

        [JsonIgnore]
        public bool IsConnected => _desktopTarget != null;

        public ControllerDesktop(string name, string ip, string token)
        {
            Name = name;
            IP = ip;
            Token = token;
        }

        /// <summary>
        /// Also used to drop a failed connection; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_desktopTarget == null)
            {
                return;
            }
            _desktopTarget.Dispose();
            _desktopTarget = null;
        }

        public bool Connect()
        {
            NetworkTarget GetTarget(string ip)
            {
                try
                {
                    return new NetworkTarget(ip);
                }
                catch
                {
                    return null;
                }
            }

            if (string.IsNullOrWhiteSpace(IP))
            {
                Dispose();
                return false;
            }

            // An existing target is dropped before a new one is opened, so a reconnect never
            // leaves two open.
            Dispose();
            _desktopTarget = GetTarget(IP);
            if (_desktopTarget == null)
            {
                Dispose();
                return false;
            }

            var encryptedText = _crypt.EncryptString(NetworkConstants.REQUEST_PING, Token);
            if (!_desktopTarget.SendRequest(encryptedText, out var response))
            {
                Dispose();
                return false;
            }

            // Matches only if the launcher holds the same token; otherwise decryption yields an
            // empty string and the comparison fails.
            var decryptedResponse = _crypt.DecryptString(response, Token);

            if (decryptedResponse != NetworkConstants.RESPONSE_PING)
            {
                Dispose();
                return false;
            }

            return true;
        }

        public NetworkConstants.SendResult SendMessage(string message)
        {
            if (_desktopTarget == null)
                return NetworkConstants.SendResult.CantConnect;

            var encryptedMessage = _crypt.EncryptString(message, Token);

            var result = _desktopTarget.SendMessage(encryptedMessage);
            // Success and NotFound return directly; only CantConnect leads to one reconnect and a
            // single retry with freshly encrypted text.
            if (result != NetworkConstants.SendResult.CantConnect)
                return result;

            try
            {
                if (!Connect())
                {
                    return NetworkConstants.SendResult.CantConnect;
                }
                return _desktopTarget.SendMessage(_crypt.EncryptString(message, Token));
            }
            catch
            {
                return NetworkConstants.SendResult.CantConnect;
            }
        }

        public bool GetPrograms(out List<string> programs)
        {
            // Set first, so every false return leaves an empty list.
            programs = new List<string>();

            if (_desktopTarget == null)
                return false;

            var encryptedText = _crypt.EncryptString(NetworkConstants.REQUEST_PROGRAMS, Token);

            if (!_desktopTarget.SendRequest(encryptedText, out var response))
            {
                if (!Connect())
                    return false;

                if (!_desktopTarget.SendRequest(_crypt.EncryptString(NetworkConstants.REQUEST_PROGRAMS, Token), out response))
                    return false;
            }

            if (string.IsNullOrWhiteSpace(response))
                return false;

            var decryptedResponse = _crypt.DecryptString(response, Token);

            if (string.IsNullOrWhiteSpace(decryptedResponse))
                return false;

            try
            {
                // The launcher replies with a JSON array of its program names.
                programs = JsonSerializer.Deserialize<List<string>>(decryptedResponse);
                return true;
            }
            catch
            {
                programs = new List<string>();
                return false;
            }
        }
    }
}
