/*
 * Holds the license details from the last accepted server payload in one process-wide instance,
 * with plain getters and setters over private fields. ParseLicenseData stores the second semicolon
 * section as the status and as RemoteSettings.Channel. It then walks the colon-separated packages
 * in the third section, and each package is a pipe-separated record.
 */
using App.Text;
using System;
using System.Diagnostics;

namespace Composition
{
    internal class LicenseStore
    {
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static readonly LicenseStore instance = new LicenseStore();
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string packageNames;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int totalSeats;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int seatCount;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int timeLimit;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private int usageCount;
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string statusText;

        internal string GetPackageNames() => packageNames;
        internal void SetPackageNames(string value) => packageNames = value;

        internal int GetTotalSeats() => totalSeats;
        internal void SetTotalSeats(int value) => totalSeats = value;

        internal int GetSeatCount() => seatCount;
        internal void SetSeatCount(int value) => seatCount = value;

        internal int GetTimeLimit() => timeLimit;
        internal void SetTimeLimit(int value) => timeLimit = value;

        internal int GetUsageCount() => usageCount;
        internal void SetUsageCount(int value) => usageCount = value;

        internal string GetStatusText() => statusText;
        internal void SetStatusText(string value) => statusText = value;

        private LicenseStore()
        {
        }
        public static LicenseStore GetInstance() => LicenseStore.instance;


        internal void ParseLicenseData(string data)
        {
            // Total seats and package names are reset first so that a new parse does not add to
            // the previous one. Seat count, time limit and usage count are not reset here.
            this.SetTotalSeats(0);
            this.SetPackageNames(StringTable.GetString4());

            if (string.IsNullOrEmpty(data))
                return;

            // RemoveEmptyEntries drops empty parts, so the indexes count only non-empty sections.
            // sections[0] is the token LicenseClient already checked, and it is not stored.
            string[] sections = data.Split(new char[]{';'}, StringSplitOptions.RemoveEmptyEntries);
            this.SetStatusText(sections[1]);
            RemoteSettings.Channel = this.GetStatusText();

            string[] packages = sections[2].Split(new char[]{':'}, StringSplitOptions.RemoveEmptyEntries);
            // For packages A|x|3|1|30|5 and B|y|2|4|60|0, total seats becomes 3+2=5. Seat count,
            // time limit and usage count keep only B's 4, 60 and 0. Names get each field 0, the
            // StringTable.GetString2 text and field 1 appended with nothing between packages.
            foreach (string package in packages)
            {
                string[] fields = package.Split(new char[]{'|'});
                this.SetPackageNames(this.GetPackageNames() + fields[0] + StringTable.GetString2() + fields[1]);
                this.SetTotalSeats(this.GetTotalSeats() + int.Parse(fields[2]));
                this.SetSeatCount(int.Parse(fields[3]));
                this.SetTimeLimit(int.Parse(fields[4]));
                this.SetUsageCount(int.Parse(fields[5]));
            }
        }
    }
}
