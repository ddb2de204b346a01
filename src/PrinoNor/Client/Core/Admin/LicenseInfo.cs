/*
 * Plain data object for one entry of the list that LicenseFetcher deserializes from JSON. Package,
 * Segments and Expiry are kept as unparsed strings, and the backing fields are hidden from the
 * debugger.
 */
using System.Diagnostics;

namespace PrinoNor.Client.Core.Admin
{
    public class LicenseInfo
    {
        public LicenseInfo()
        {
        }

        public string Package { get => package; set => package = value; }
        public string Segments { get => segments; set => segments = value; }
        public string Expiry { get => expiry; set => expiry = value; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string package;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string segments;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string expiry;
    }
}
