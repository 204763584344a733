/*
 * Tests LauncherWorker's lifecycle on the fixed port. Settings come from a loader delegate and
 * every save is appended to a list, so a test can inspect what was persisted and start a later
 * worker from the last snapshot. The tests cover token persistence and regeneration, the program
 * list and its saves, Stop, and a port that is already taken.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace MultiLaunch.Tests
{
    public class LauncherWorkerTests
    {
        [Fact]
        public void StartGivesFreshTokenAndRestoresSavedSettings()
        {
            var saved = new List<LauncherSettings>();
            // With null settings, the first worker has to generate its own token.
            var first = TestLauncher.Start(null, saved);
            string token;
            try
            {
                token = first.Token;
                Assert.False(string.IsNullOrWhiteSpace(token));
                first.AddProgram("editor", "/usr/bin/vi", "notes.txt");
            }
            finally
            {
                first.Stop();
            }

            // Each change appends a snapshot, so the last one holds the token and the program. A
            // worker started from it must report both unchanged.
            var second = TestLauncher.Start(saved.Last(), new List<LauncherSettings>());
            try
            {
                Assert.Equal(token, second.Token);
                Assert.Equal(new[] { ("editor", "/usr/bin/vi", "notes.txt") }, second.GetPrograms());
            }
            finally
            {
                second.Stop();
            }

            // saved under another machine key, e.g. when another network interface came up first
            var moved = new LauncherSettings { Token = new Crypt().EncryptString(token, "another key"), Executables = new List<Executable>() };
            // The token cannot be decrypted with the worker's key, yet the worker must still come
            // up with a usable, non-empty token instead of failing.
            var third = TestLauncher.Start(moved, new List<LauncherSettings>());
            try
            {
                Assert.False(string.IsNullOrWhiteSpace(third.Token));
            }
            finally
            {
                third.Stop();
            }
        }

        [Fact]
        public void ProgramListIsKeptAndSaved()
        {
            var saved = new List<LauncherSettings>();
            var worker = TestLauncher.Start(null, saved);
            try
            {
                Assert.True(worker.AddProgram("Editor", "/usr/bin/vi", "notes.txt"));
                var settings = saved.Last();
                // The saved token is encrypted with FixedPassword and can be read back by a fresh
                // Crypt instance.
                Assert.Equal(worker.Token, new Crypt().DecryptString(settings.Token, new Crypt().FixedPassword()));
                var executable = Assert.Single(settings.Executables);
                Assert.Equal(("Editor", "/usr/bin/vi", "notes.txt"), (executable.Name, executable.Exe, executable.Args));

                // Names compare without case. "EDITOR" is rejected, and "editor" finds the entry,
                // which keeps its first spelling "Editor" and its original exe and args.
                Assert.False(worker.AddProgram("EDITOR", "/usr/bin/nano", string.Empty));
                Assert.Equal(("/usr/bin/vi", "notes.txt"), worker.GetProgram("editor"));
                Assert.Equal(new[] { ("Editor", "/usr/bin/vi", "notes.txt") }, worker.GetPrograms());

                var saves = saved.Count;
                // Deleting saves exactly one more snapshot, and that snapshot has no executables.
                worker.DeleteProgram("editor");
                Assert.Equal(saves + 1, saved.Count);
                Assert.Empty(saved.Last().Executables);
                Assert.Empty(worker.GetPrograms());
            }
            finally
            {
                worker.Stop();
            }
        }

        [Fact]
        public void RegenerateTokenLocksOutTheOldToken()
        {
            var worker = TestLauncher.Start(null, new List<LauncherSettings>());
            try
            {
                var oldToken = worker.Token;
                worker.RegenerateToken();
                Assert.NotEqual(oldToken, worker.Token);

                using (var oldDesktop = new ControllerDesktop("old", "127.0.0.1", oldToken))
                using (var newDesktop = new ControllerDesktop("new", "127.0.0.1", worker.Token))
                {
                    // After RegenerateToken the old token must fail to connect.
                    Assert.False(oldDesktop.Connect());
                    Assert.True(newDesktop.Connect());
                }
            }
            finally
            {
                worker.Stop();
            }
        }

        [Fact]
        public void StopSavesAndDropsConnectedController()
        {
            var saved = new List<LauncherSettings>();
            var worker = TestLauncher.Start(null, saved);
            using (var desktop = new ControllerDesktop("desk", "127.0.0.1", worker.Token))
            {
                // The connect result is kept and asserted only after Stop, because this test has
                // no finally; a failed assertion would otherwise leave the port held.
                var connected = desktop.Connect();

                worker.Stop();

                Assert.True(connected);
                // Across Start and Stop with null settings, exactly one save happens.
                Assert.Single(saved);
                // Stop has closed the existing connection, so the desktop reports CantConnect.
                Assert.Equal(NetworkConstants.SendResult.CantConnect, desktop.SendMessage("editor"));
            }
        }

        [Fact]
        public void TakenPortRaisesStoppedListening()
        {
            // The worker is started directly rather than through TestLauncher. That helper's
            // listening check would pass on the occupier's port.
            var occupier = new TcpListener(IPAddress.Loopback, NetworkConstants.PORT);
            occupier.Start();
            var worker = new LauncherWorker();
            try
            {
                using (var stopped = new ManualResetEventSlim())
                {
                    worker.StoppedListening += (sender, args) => stopped.Set();
                    worker.Start(() => null, settings => { });

                    // StoppedListening must arrive within 5 s, after which the worker reports it
                    // is not running.
                    Assert.True(stopped.Wait(5000));
                    Assert.False(worker.IsRunning);
                }
            }
            finally
            {
                // The occupier is stopped last so the port is free for the next test.
                worker.Stop();
                occupier.Stop();
            }
        }
    }
}
