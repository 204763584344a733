/*
 * Runs either end of the launcher protocol from the command line. Launcher mode starts a
 * LauncherWorker whose settings are read from and written to a JSON file, optionally registers one
 * program, prints the token and the program list, and serves until a line is entered. Controller
 * mode connects a ControllerDesktop with an address and token, lists the launcher's programs and
 * can ask it to start one. Main returns 2 on bad arguments, 1 when the controller cannot connect,
 * and 0 otherwise.
 */
using System;
using System.IO;
using System.Text.Json;

namespace MultiLaunch
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length >= 2 && args[0] == "launcher")
            {
                return RunLauncher(args);
            }
            if (args.Length >= 3 && args[0] == "controller")
            {
                return RunController(args);
            }
            Console.WriteLine("usage: launcher <settings.json> [<name> <exe> [<args>]]");
            Console.WriteLine("       controller <address> <token> [<program>]");
            return 2;
        }

        private static int RunLauncher(string[] args)
        {
            var settingsPath = args[1];
            var worker = new LauncherWorker();
            // The handlers are attached before Start so that events raised as soon as the worker
            // runs reach the console.
            worker.ClientConnected += (sender, e) => PrintEvent("ClientConnected", e);
            worker.StartingProgram += (sender, e) => PrintEvent("StartingProgram", e);
            worker.InvalidMessageReceived += (sender, e) => PrintEvent("InvalidMessageReceived", e);
            worker.ProgramsRequested += (sender, e) => PrintEvent("ProgramsRequested", e);
            worker.PingRequested += (sender, e) => PrintEvent("PingRequested", e);
            worker.StoppedListening += (sender, e) => PrintEvent("StoppedListening", e);

            // When the file is absent the loader returns null, and the tests show this gives a
            // fresh token and an empty list. The saver rewrites the whole file on every call.
            worker.Start(
                () => File.Exists(settingsPath)
                    ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(settingsPath))
                    : null,
                settings => File.WriteAllText(settingsPath, JsonSerializer.Serialize(settings)));

            if (args.Length >= 4)
            {
                // The arguments are optional and default to empty. AddProgram returns false for a
                // name already present, compared without case, so adding "EDITOR" after "Editor"
                // prints "not added".
                var added = worker.AddProgram(args[2], args[3], args.Length >= 5 ? args[4] : string.Empty);
                Console.WriteLine(added ? $"added {args[2]}" : $"not added: {args[2]} is already there");
            }

            // The printed token is what controller mode expects as its third argument.
            Console.WriteLine($"token: {worker.Token}");
            foreach (var program in worker.GetPrograms())
            {
                Console.WriteLine($"program: {program.Name} = {program.Executable} {program.Args}");
            }
            Console.WriteLine("listening on port " + NetworkConstants.PORT + "; enter a line to stop");

            // Blocks until any line is entered. The tests show that Stop then saves the settings
            // and drops connected controllers.
            Console.ReadLine();
            worker.Stop();
            Console.WriteLine("stopped");
            return 0;
        }

        private static int RunController(string[] args)
        {
            // Disposal runs on every exit, including the early return of 1.
            using (var desktop = new ControllerDesktop("example", args[1], args[2]))
            {
                if (!desktop.Connect())
                {
                    Console.WriteLine("not connected");
                    return 1;
                }
                Console.WriteLine("connected");

                desktop.GetPrograms(out var programs);
                Console.WriteLine("programs: " + string.Join(", ", programs));

                if (args.Length >= 4)
                {
                    // The SendResult is printed by its enum name, for example Success for a known
                    // program and NotFound for an unknown one.
                    Console.WriteLine($"{args[3]}: {desktop.SendMessage(args[3])}");
                }
            }
            return 0;
        }

        private static void PrintEvent(string name, LauncherEventArgs args)
        {
            Console.WriteLine($"{name}: {args.RemoteEndPoint} {args.Message}");
        }
    }
}
