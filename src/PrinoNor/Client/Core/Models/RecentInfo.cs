namespace PrinoNor.Client.Core.Models
{
    /// <summary>
    /// The latest streamed values of one ticker, with the host ADK's member names: only the members
    /// that a streamed trade fills. Dates are YYYYMMDD and times HHMMSS.
    /// </summary>
    public class RecentInfo
    {
        public string Name;
        public RecentInfoStatus nStatus;
        public RecentInfoField nBitmap;
        public float fLast;
        public float fTradeVol;
        public float fTotalVol;
        public float fOpenInt;
        public int nDateUpdate;
        public int nTimeUpdate;
    }
}
