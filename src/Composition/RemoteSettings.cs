using App.Text;
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Composition
{
    /// <summary>
    /// Where the servers are and what the licence answer set. Both servers' addresses come from the one
    /// setting, the address in the server.url file beside this assembly (this machine by default).
    /// </summary>
    internal static class RemoteSettings
    {
        private static readonly DateTime baseDate = new DateTime(1980, 1, 1);

        internal static string ServerUrl { get; set; } =
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(RemoteSettings).Assembly.Location), StringTable.GetString165())).Trim();

        internal static string Channel { get; set; }

        internal static string ProductId { get; set; }

        /// <summary>
        /// Turns on the detailed log lines.
        /// </summary>
        internal static bool IsReady { get; set; }

        internal static string Fingerprint { get; private set; }

        internal static DateTime ReportDate { get; set; }

        /// <summary>
        /// The tickers that hold a licensed seat.
        /// </summary>
        internal static ConcurrentDictionary<string, bool> Flags { get; } = new ConcurrentDictionary<string, bool>();

        internal static string CultureUrl => ServerUrl;

        internal static string SuffixUrl => ServerUrl;

        internal static string BaseUrl() => ServerUrl;

        internal static string FetchUrl() => BaseUrl() + StringTable.GetString166();

        internal static string ChannelUrl() => BaseUrl() + StringTable.GetString167() + Channel;

        internal static void Region(string fingerprint) => Fingerprint = fingerprint;

        /// <summary>
        /// Seconds since 1980-01-01, the base of every tick time.
        /// </summary>
        internal static int ToSecondsSinceBase(DateTime date) => (int)(date - baseDate).TotalSeconds;
    }
}
