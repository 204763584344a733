/*
 * Port and 16-bit frame codes shared by both ends, plus the fixed request and reply texts. MSG has
 * the same value as PORT, but one is used as a frame code and the other as a port number.
 */
namespace MultiLaunch
{
    public static class NetworkConstants
    {
        public const short PORT = 30582;
        public const short ACK = 9222;
        public const short MSG = 30582;
        public const short RCV = 30583;
        public const short ERR = 30584;
        public const short REQ = 30585;

        public const string REQUEST_PROGRAMS = "Programs";
        public const string REQUEST_PING = "Ping";
        public const string RESPONSE_PING = "I am here!";
        public const string RESPONSE_NOT_FOUND = "[Not Found]";

        public enum SendResult
        {
            Success = 0,
            CantConnect = 1,
            NotFound = 2
        }
    }
}
