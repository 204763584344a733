/*
 * Event data with a client's endpoint and text; handlers may overwrite Message to supply the
 * reply.
 */
using System;

namespace MultiLaunch
{
    public class LauncherEventArgs : EventArgs
    {
        public LauncherEventArgs(string remoteEndPoint, string message)
        {
            RemoteEndPoint = remoteEndPoint;
            Message = message;
        }

        public string RemoteEndPoint { get; }

        public string Message { get; set; }
    }
}
