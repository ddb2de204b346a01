/*
 * Reply shape used by LicenseClient, where Status and Msg choose how a reply is handled and Data
 * carries the encrypted token or payload. Local errors reuse this class with only Msg set.
 */
using System.Diagnostics;

namespace PrinoNor.Client.Core.Admin
{
    public class MsgRes
    {
        public MsgRes()
        {
        }

        public string Status { get => status; set => status = value; }
        public string Msg { get => msg; set => msg = value; }
        public string Data { get => data; set => data = value; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string status;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string msg;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string data;
    }
}
