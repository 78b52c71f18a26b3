namespace FenroRo.Library
{
    /// <summary>
    /// The engine's audio codec ids, which are the static RTP payload type numbers.
    /// </summary>
    public enum CodecId
    {
        PCMU = 0,
        GSM = 3,
        G723 = 4,
        PCMA = 8,
        G722 = 9,
        G729 = 18,
    }
}
