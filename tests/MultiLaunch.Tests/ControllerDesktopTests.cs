/*
 * Runs ControllerDesktop against a real LauncherWorker on loopback. Each test starts a worker
 * through TestLauncher with in-memory settings, drives it from a controller, and checks both the
 * controller's return values and the exact order of launcher events. Every worker is stopped in
 * finally so the fixed port is free for the next test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace MultiLaunch.Tests
{
    public class ControllerDesktopTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test starts with an empty
        /// queue. It is a concurrent queue because the handlers may run off the test thread.
        /// </summary>
        private readonly ConcurrentQueue<string> _events = new ConcurrentQueue<string>();

        private LauncherWorker StartRecordedWorker()
        {
            var worker = TestLauncher.Start(null, new List<LauncherSettings>());
            worker.ClientConnected += (sender, args) => _events.Enqueue("ClientConnected");
            worker.PingRequested += (sender, args) => _events.Enqueue("PingRequested");
            worker.ProgramsRequested += (sender, args) => _events.Enqueue("ProgramsRequested");
            // These two entries carry the message, so assertions can check which name arrived, for
            // example "StartingProgram touch".
            worker.StartingProgram += (sender, args) => _events.Enqueue("StartingProgram " + args.Message);
            worker.InvalidMessageReceived += (sender, args) => _events.Enqueue("InvalidMessageReceived " + args.Message);
            return worker;
        }

        [Fact]
        public void ConnectNeedsAddressAndRightToken()
        {
            var worker = StartRecordedWorker();
            try
            {
                using (var right = new ControllerDesktop("right", "127.0.0.1", worker.Token))
                using (var wrong = new ControllerDesktop("wrong", "127.0.0.1", "not-the-token"))
                using (var empty = new ControllerDesktop("empty", string.Empty, worker.Token))
                {
                    Assert.True(right.Connect());
                    // A good Connect must raise exactly ClientConnected and then PingRequested,
                    // and nothing else.
                    Assert.Equal(new[] { "ClientConnected", "PingRequested" }, _events);

                    Assert.False(wrong.Connect());
                    Assert.False(empty.Connect());
                    // Slicing from index 2 skips the good connect's events. Neither the wrong
                    // token nor the empty address may reach the ping stage, though either may
                    // still log ClientConnected.
                    Assert.DoesNotContain("PingRequested", _events.ToArray()[2..]);

                    // a client that goes away in the middle of a message leaves the launcher serving
                    using (var dropped = new TcpClient("127.0.0.1", NetworkConstants.PORT))
                    {
                        var stream = dropped.GetStream();
                        // The launcher sends an ACK first. The client answers ACK, pauses, then
                        // starts a MSG and closes the socket partway through it.
                        Assert.Equal(NetworkConstants.ACK, new BinaryReader(stream).ReadInt16());
                        var writer = new BinaryWriter(stream);
                        writer.Write(NetworkConstants.ACK);
                        Thread.Sleep(100);
                        writer.Write(NetworkConstants.MSG);
                    }
                    // This second connect shows the launcher's accept loop outlived the half-sent
                    // message.
                    Assert.True(right.Connect());
                }
            }
            finally
            {
                worker.Stop();
            }
        }

        [Fact]
        public void GetProgramsListsTheLauncherNames()
        {
            var worker = StartRecordedWorker();
            try
            {
                worker.AddProgram("editor", "/usr/bin/vi", string.Empty);
                worker.AddProgram("shell", "/bin/sh", string.Empty);
                using (var desktop = new ControllerDesktop("desk", "127.0.0.1", worker.Token))
                {
                    Assert.True(desktop.Connect());
                    Assert.True(desktop.GetPrograms(out var programs));
                    // Only names come back, in the order they were added.
                    Assert.Equal(new[] { "editor", "shell" }, programs);
                    Assert.Contains("ProgramsRequested", _events);
                }
            }
            finally
            {
                worker.Stop();
            }
        }

        [Fact]
        public void SendMessageStartsKnownProgramOnly()
        {
            // The unique temp name means the file can exist only if this test's program ran.
            var marker = Path.Combine(Path.GetTempPath(), "multilaunch-" + Guid.NewGuid().ToString("N"));
            var worker = StartRecordedWorker();
            try
            {
                // The marker path is passed as the program's argument.
                worker.AddProgram("touch", "/usr/bin/touch", marker);
                using (var desktop = new ControllerDesktop("desk", "127.0.0.1", worker.Token))
                using (var neverConnected = new ControllerDesktop("never", "127.0.0.1", worker.Token))
                {
                    Assert.True(desktop.Connect());

                    Assert.Equal(NetworkConstants.SendResult.Success, desktop.SendMessage("touch"));
                    Assert.Contains("StartingProgram touch", _events);
                    // The test polls for the file, up to 100 checks 50 ms apart, rather than
                    // checking it at once after Success.
                    Assert.True(TestLauncher.WaitUntil(() => File.Exists(marker)), "the program did not run");

                    Assert.Equal(NetworkConstants.SendResult.NotFound, desktop.SendMessage("missing"));
                    Assert.Contains("InvalidMessageReceived missing", _events);

                    // A desktop that never called Connect gets CantConnect and does not connect on
                    // demand.
                    Assert.Equal(NetworkConstants.SendResult.CantConnect, neverConnected.SendMessage("touch"));
                }
            }
            finally
            {
                worker.Stop();
                // The marker is deleted even when an assertion failed.
                File.Delete(marker);
            }
        }

        [Fact]
        public void JsonKeepsNameAddressAndToken()
        {
            // IsConnected must be left out of the JSON, while name, address and token must survive
            // a round trip.
            var json = JsonSerializer.Serialize(new ControllerDesktop("desk", "127.0.0.1", "token"));
            Assert.DoesNotContain("IsConnected", json);

            var desktop = JsonSerializer.Deserialize<ControllerDesktop>(json);
            Assert.Equal(("desk", "127.0.0.1", "token"), (desktop.Name, desktop.IP, desktop.Token));
        }
    }
}
