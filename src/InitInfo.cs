namespace FenroRo.Library
{
    public class InitInfo
    {
        public bool EnableVocalLogging { get; set; }
        public string LocalIp { get; set; } = "0.0.0.0";
        public int LocalSipPort { get; set; } = 5070;
        public int RemoteSipPort { get; set; } = 5070;
        public int SipSessionTimeout { get; set; } = 60;
        public int RtpSessionTimeout { get; set; } = 15;
        public bool EnableEchoCancellation { get; set; } = true;
        public bool EnableComfortNoiseGeneration { get; set; } = true;
        /// <summary>
        /// Starts non-null, so callers can set its members directly.
        /// </summary>
        public SipServerInfo SipServerInfo { get; set; } = new SipServerInfo();
    }
}
