using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Xunit;

// Port 30582 is fixed in the library, so no two tests of this assembly run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultiLaunch.Tests
{
    // Starts a LauncherWorker as its host does, with settings kept in memory,
    // and waits until its listener is up.
    internal static class TestLauncher
    {
        public static LauncherWorker Start(LauncherSettings settings, List<LauncherSettings> saved)
        {
            var worker = new LauncherWorker();
            worker.Start(() => settings, saved.Add);
            Assert.True(WaitUntil(IsListening), "the launcher's listener did not come up");
            return worker;
        }

        public static bool WaitUntil(Func<bool> condition)
        {
            for (var i = 0; i < 100; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }

        private static bool IsListening()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(endPoint => endPoint.Port == NetworkConstants.PORT);
        }
    }
}
