/*
 * Server side of the launcher: it keeps the table of named programs, owns the listening thread and
 * answers client messages. Start loads settings, settles the token, wires the listener's events
 * and starts the network thread. Client messages then arrive on connection threads through the
 * handlers, which start programs or fill in replies. Changes to programs or token are saved at
 * once through the callback given to Start, so Start must run before AddProgram, DeleteProgram,
 * RegenerateToken, Save or Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

namespace MultiLaunch
{
    public class LauncherWorker
    {
        private readonly NetworkListener _networkListener;
        /// <summary>
        /// Keyed by name without regard to case, so a client asking for "notepad" finds "Notepad".
        /// </summary>
        private readonly Dictionary<string, Program> _programs;
        /// <summary>
        /// Created once, and a thread cannot be started twice, so Start can run only once per
        /// instance.
        /// </summary>
        private readonly Thread _networkThread;
        private readonly Crypt _crypt;

        private string _token;
        private bool _isRunning;
        private Action<LauncherSettings> _saveSettings;

        public event EventHandler<LauncherEventArgs> ClientConnected;
        public event EventHandler<LauncherEventArgs> StartingProgram;
        public event EventHandler<LauncherEventArgs> InvalidMessageReceived;
        public event EventHandler<LauncherEventArgs> ProgramsRequested;
        public event EventHandler<LauncherEventArgs> PingRequested;
        public event EventHandler<LauncherEventArgs> StoppedListening;

        public LauncherWorker()
        {
            _networkListener = new NetworkListener();
            _programs = new Dictionary<string, Program>(StringComparer.OrdinalIgnoreCase);
            _networkThread = new Thread(NetworkLoop);
            _crypt = new Crypt();
        }

        public string Token => _token;

        public bool Notifications { get; set; }

        public bool IsRunning => _isRunning;

        public void Start(Func<LauncherSettings> getSettings, Action<LauncherSettings> saveSettings)
        {
            _saveSettings = saveSettings;
            var settings = getSettings();
            string password;
            // With no settings or no saved token, no programs are loaded and notifications are
            // off.
            if (settings == null || string.IsNullOrWhiteSpace(settings.Token))
            {
                password = _crypt.GeneratePassword();
                Notifications = false;
            }
            else
            {
                password = _crypt.DecryptString(settings.Token, _crypt.FixedPassword());
                // Programs load even if the token then fails to decrypt; Dictionary.Add throws on
                // a second name differing only in case.
                foreach (var executable in settings.Executables)
                {
                    _programs.Add(executable.Name, new Program(executable.Exe, executable.Args));
                }

                Notifications = settings.Notifications;
            }

            if (string.IsNullOrWhiteSpace(password)) // the saved token does not decrypt with this machine's key
            {
                password = _crypt.GeneratePassword();
            }

            _isRunning = true;
            _token = password;
            // The listener gets the token before the thread starts, so the first client is already
            // checked against it.
            _networkListener.Token = _token;
            _networkListener.MessageReceived += NetworkListener_MessageReceived;
            _networkListener.ClientConnected += NetworkListener_ClientConnected;
            _networkListener.RequestReceived += NetworkListener_RequestReceived;
            _networkThread.Start();
        }

        public void Save()
        {
            var settings = new LauncherSettings();

            // Stored encrypted with the machine-derived password; on a machine where that differs,
            // Start cannot decrypt it and makes a new token.
            settings.Token = _crypt.EncryptString(_token, _crypt.FixedPassword());
            settings.Notifications = Notifications;

            settings.Executables = new List<Executable>();
            foreach (var program in _programs)
            {
                settings.Executables.Add(new Executable { Name = program.Key, Exe = program.Value.Executable, Args = program.Value.Args });
            }

            _saveSettings.Invoke(settings);
        }

        public void Stop()
        {
            // Saved first; _isRunning is cleared before the listener stops, so NetworkLoop exits
            // when the accept loop returns instead of restarting it.
            Save();

            _isRunning = false;
            _networkListener.Stop();
        }

        public (string Executable, string Args) GetProgram(string name)
        {
            if (!_programs.ContainsKey(name))
            {
                return (string.Empty, string.Empty);
            }

            var program = _programs[name];
            return (program.Executable, program.Args);
        }

        public List<(string Name, string Executable, string Args)> GetPrograms()
        {
            var programs = new List<(string Name, string Executable, string Args)>();
            foreach (var program in _programs)
            {
                programs.Add((program.Key, program.Value.Executable, program.Value.Args));
            }

            return programs;
        }

        public bool AddProgram(string name, string executable, string args)
        {
            if (_programs.ContainsKey(name))
            {
                return false;
            }
            _programs.Add(name, new Program(executable, args));
            Save();
            return true;
        }

        public void DeleteProgram(string name)
        {
            _programs.Remove(name);
            Save();
        }

        public void RegenerateToken()
        {
            _token = _crypt.GeneratePassword();
            // Connections read the listener's Token for every frame, so the next message already
            // needs the new token and clients on the old one fail.
            _networkListener.Token = _token;
            Save();
        }

        private void NetworkListener_MessageReceived(object sender, LauncherEventArgs args)
        {
            // An unknown name, including text that failed to decrypt and arrived empty, gets
            // RESPONSE_NOT_FOUND; changing Message makes the connection answer ERR, leaving it
            // unchanged gives ACK.
            if (!_programs.ContainsKey(args.Message))
            {
                InvalidMessageReceived?.Invoke(this, new LauncherEventArgs(args.RemoteEndPoint, args.Message));
                args.Message = NetworkConstants.RESPONSE_NOT_FOUND;
                return;
            }

            StartingProgram?.Invoke(this, new LauncherEventArgs(args.RemoteEndPoint, args.Message));
            // With UseShellExecute, Exe may be anything the shell can open, not only an executable
            // file.
            Process.Start(new ProcessStartInfo(_programs[args.Message].Executable, _programs[args.Message].Args) { UseShellExecute = true });
        }

        private void NetworkListener_ClientConnected(object sender, LauncherEventArgs args)
        {
            ClientConnected?.Invoke(this, new LauncherEventArgs(args.RemoteEndPoint, args.Message));
        }

        private void NetworkListener_RequestReceived(object sender, LauncherEventArgs args)
        {
            // Any other request leaves Message as it is, so the connection sends the decrypted
            // request back.
            switch (args.Message)
            {
                case NetworkConstants.REQUEST_PROGRAMS: // send programs
                    ProgramsRequested?.Invoke(this, new LauncherEventArgs(args.RemoteEndPoint, string.Empty));
                    args.Message = JsonSerializer.Serialize(_programs.Keys);
                    break;
                case NetworkConstants.REQUEST_PING: // are you here?
                    PingRequested?.Invoke(this, new LauncherEventArgs(args.RemoteEndPoint, string.Empty));
                    args.Message = NetworkConstants.RESPONSE_PING;
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// NetworkListener.Start blocks while accepting; if it returns while _isRunning is still
        /// set, it is started again. A SocketException from it, such as the port being in use, ends
        /// the loop.
        /// </summary>
        private void NetworkLoop()
        {
            while (_isRunning)
            {
                try
                {
                    _networkListener.Start();
                }
                catch (SocketException)
                {
                    // aborted_connection
                    _isRunning = false;
                    StoppedListening?.Invoke(this, new LauncherEventArgs(string.Empty, string.Empty));
                }
            }
        }

        private class Program
        {
            public Program(string executable, string args)
            {
                Executable = executable;
                Args = args;
            }

            public string Executable { get; }

            public string Args { get; }
        }
    }
}
