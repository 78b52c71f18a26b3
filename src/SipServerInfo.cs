namespace FenroRo.Library
{
    public enum ServerModes
    {
        P2P,
        SipServer,
    }

    public class SipServerInfo
    {
        /// <summary>
        /// Strings default to empty, because the engine parameters they are written to do not
        /// take null.
        /// </summary>
        public ServerModes ServerMode { get; set; } = ServerModes.P2P;
        public string Username { get; set; } = "";
        public string DisplayName { get; set; } = "";
        public string SipServer { get; set; } = "";
        public string Domain { get; set; } = "";
        public string OutboundProxy { get; set; } = "";
        public string Password { get; set; } = "";
        public string AuthenticationName { get; set; } = "";
    }
}
