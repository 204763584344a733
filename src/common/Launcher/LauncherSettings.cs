/*
 * Saved launcher state: the token, the notification flag and the named executables it can start.
 */
using System.Collections.Generic;

namespace MultiLaunch
{
    public class LauncherSettings
    {
        public string Version { get; set; }

        /// <summary>
        /// Holds the token encrypted with Crypt.FixedPassword, not the plain token.
        /// </summary>
        public string Token { get; set; }

        public bool Notifications { get; set; }

        public List<Executable> Executables { get; set; }
    }

    public class Executable
    {
        public Executable()
        {
        }

        public Executable(string name, string exe, string args)
        {
            Name = name;
            Exe = exe;
            Args = args;
        }

        public string Name { get; set; }

        public string Exe { get; set; }

        public string Args { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
