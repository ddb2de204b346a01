/*
 * Holds the library's fixed texts as parameterless static methods, each returning one literal,
 * with no state and no required call order. Relative paths here are appended to
 * RemoteSettings.ServerUrl: for example, HistoryClient fetches the master list from ServerUrl +
 * GetString169, and RemoteSettings builds its licence addresses from GetString166 and
 * GetString167. Format strings need exactly as many arguments as their highest placeholder plus
 * one; with fewer, string.Format throws a FormatException.
 */
namespace App.Text
{
    /// <summary>
    /// The library's strings, each behind its own number. Every value is the one its caller needs to
    /// run: names that code looks up, formats with exactly the arguments their callers pass, the
    /// relative paths and hub methods of the servers, and plain log and host messages.
    /// </summary>
    internal static class StringTable
    {
        internal static string GetString2() => "|";
        internal static string GetString3() => "Streaming notifier";
        internal static string GetString4() => "";
        /// <summary>
        /// Takes two arguments, the symbols in use and then the licensed seats, for example 50 and
        /// 50.
        /// </summary>
        internal static string GetString5() => "{0} of {1} licensed symbols are in use: no further symbol is streamed";
        internal static string GetString19() => "Open";
        internal static string GetString20() => "High";
        internal static string GetString21() => "Low";
        internal static string GetString22() => "Close";
        /// <summary>
        /// Matches the route that the stub server maps for TickHub, so the live feed connects at
        /// ServerUrl + this path.
        /// </summary>
        internal static string GetString32() => "hubs/ticks";
        internal static string GetString40() => "history/lastbardate";
        /// <summary>
        /// This is the same pattern the stub uses to write history/lastbardate, so the answer can
        /// be parsed back with it.
        /// </summary>
        internal static string GetString41() => "yyyy-MM-dd";
        internal static string GetString42() => "Loading history of ";
        internal static string GetString43() => " as ";
        internal static string GetString44() => "{0}: reading {1} at bar {2} ({3})";
        /// <summary>
        /// The from value is a whole number, matching the stub's int query parameter for ticks;
        /// RemoteSettings counts such times in seconds since 1980-01-01.
        /// </summary>
        internal static string GetString45() => "ticks?symbol={0}&from={1}";
        internal static string GetString46() => "history/eod?symbol={0}&from={1:yyyy-MM-dd}";
        /// <summary>
        /// Asks by expiry and underlying instead of by symbol. For the master line
        /// "3,EURX,,,expiry,EURXU", the stub resolves expiry plus EURXU to EURX, because the record
        /// has no current ticker.
        /// </summary>
        internal static string GetString47() => "history/eod?expiry={0:yyyy-MM-dd}&underlying={1}&from={2:yyyy-MM-dd}";
        internal static string GetString48() => "history/bars?symbol={0}&from={1:yyyy-MM-dd}";
        internal static string GetString49() => "history/bars?expiry={0:yyyy-MM-dd}&underlying={1}&from={2:yyyy-MM-dd}";
        internal static string GetString50() => "{0} merged in {1} ms";
        internal static string GetString51() => "Merge failed: ";
        internal static string GetString52() => "Tick history unreadable: ";
        internal static string GetString55() => "-";
        /// <summary>
        /// Must equal the method name the stub's hub group sends ticks with; otherwise no live tick
        /// reaches a handler.
        /// </summary>
        internal static string GetString76() => "ReceiveTicks";
        internal static string GetString77() => "Live feed closed";
        internal static string GetString78() => "Live feed lost: {0}";
        internal static string GetString79() => "the live feed failed";
        internal static string GetString80() => "ticks?symbol={0}&from={1}";
        internal static string GetString81() => "X-Product-Id";
        internal static string GetString82() => "{0}: {1} bytes in {2} ms ({3}, from {4})";
        internal static string GetString83() => "Tick download failed: ";
        internal static string GetString84() => "Ticks unreadable: ";
        internal static string GetString85() => "C";
        internal static string GetString86() => "win32_logicaldisk.deviceid=\"";
        internal static string GetString87() => ":\"";
        internal static string GetString88() => "VolumeSerialNumber";
        internal static string GetString89() => "disk";
        internal static string GetString97() => "win32_processor";
        internal static string GetString98() => "processorID";
        internal static string GetString99() => "processor";
        internal static string GetString100() => "Win32_NetworkAdapterConfiguration";
        internal static string GetString101() => "MACAddress";
        internal static string GetString102() => "adapter";
        /// <summary>
        /// WMI class names are case-insensitive, so this lower-case form names the Win32_Processor
        /// class.
        /// </summary>
        internal static string GetString103() => "{0};{1};{2};{3};{4};{5:o};{6}";
        internal static string GetString104() => "Fingerprint: ";
        internal static string GetString105() => "{0};{1};{2};{3};{4};{5:o};{6};{7};{8}";
        internal static string GetString106() => "disk:";
        internal static string GetString107() => ";adapter:";
        internal static string GetString108() => "tn27RP8Diqsbw17wgBCTog==";
        /// <summary>
        /// Needs seven arguments, and the "o" specifier on {5} gives a round-trip ISO 8601 form of
        /// a date.
        /// </summary>
        internal static string GetString109() => "jlEg3NPp4AJBfCRYkQjfTVV3mTnNOmaRg9P81nA0LSo=";
        internal static string GetString110() => "application/json";
        /// <summary>
        /// Same layout as the seven-field form, with two more fields appended.
        /// </summary>
        internal static string GetString111() => "success";
        internal static string GetString112() => "verified";
        internal static string GetString113() => "The licence server's token does not match";
        internal static string GetString114() => "The licence server's answer is unreadable";
        internal static string GetString115() => "The licence server's answer is incomplete";
        internal static string GetString116() => "The licence server's answer is not for this request";
        /// <summary>
        /// The licence stub answers its report with a different status, so a comparison with this
        /// word never succeeds against it.
        /// </summary>
        internal static string GetString117() => "Oi";
        internal static string GetString118() => "Avg";
        internal static string GetString119() => "{0} {1:yyyy-MM-dd HH:mm:ss} Price {2} Qty {3} Volume {4} Oi {5} Open {6} High {7} Low {8} Close {9} Avg {10} Bid {11} x {12} Ask {13} x {14}";
        internal static string GetString120() => "{0} {1} Price {2} Qty {3} Volume {4} Oi {5}";
        internal static string GetString121() => "data plug-in";
        internal static string GetString122() => "Backfill: ";
        /// <summary>
        /// The optional to bound is included. When the stub gets no to, it uses DateTime.MaxValue,
        /// so the range is open-ended.
        /// </summary>
        internal static string GetString123() => "history/bars?symbol={0}&from={1:yyyy-MM-dd}&to={2:yyyy-MM-dd}";
        internal static string GetString124() => "history/bars?expiry={0:yyyy-MM-dd}&underlying={1}&from={2:yyyy-MM-dd}&to={3:yyyy-MM-dd}";
        /// <summary>
        /// Takes fifteen arguments, and {1} must be a DateTime for its custom format to apply.
        /// </summary>
        internal static string GetString125() => "Bars";
        internal static string GetString126() => "End-of-day bars";
        internal static string GetString127() => "{0} of {1}: {2} bytes ({3})";
        internal static string GetString128() => "Bar download failed: ";
        internal static string GetString129() => "Tick history loaded: ";
        internal static string GetString130() => "Tick history download failed: ";
        internal static string GetString148() => "The live feed could not be asked for ticks";
        internal static string GetString154() => "Connected to the live feed";
        internal static string GetString155() => "Live feed connected";
        internal static string GetString156() => "Live feed connection failed: {0}";
        internal static string GetString157() => "Live feed stopped";
        internal static string GetString158() => "Disconnected from the live feed";
        internal static string GetString159() => "Reason: ";
        internal static string GetString160() => "Live feed shutting down";
        /// <summary>
        /// Names TickHub.RequestTicks, which adds the caller's connection to a group named by the
        /// symbol.
        /// </summary>
        internal static string GetString161() => "RequestTicks";
        internal static string GetString162() => "Ticks of {0} requested ({1})";
        /// <summary>
        /// Ends in a slash so that a channel can be appended; the stub's optional channel segment
        /// accepts the path with or without one.
        /// </summary>
        internal static string GetString163() => "licence/ping/";
        internal static string GetString164() => "No device fingerprint could be read";
        internal static string GetString165() => "server.url";
        internal static string GetString166() => "licence/report";
        internal static string GetString167() => "licence/packages/";
        /// <summary>
        /// The stub's hub method with this name logs the integer it receives as a Periodicity.
        /// </summary>
        internal static string GetString168() => "SetPeriodicity";
        internal static string GetString169() => "master";
    }
}
