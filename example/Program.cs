// Does the host's part, as AmiBroker and the plug-in's Windows front end would (neither runs here): it
// calls CoreBridge's jobs in a host's order, all within the 5 s before CoreBridge's notifier thread,
// finding no host window, cleans up. Start the stub server first (README).
using PrinoNor.Client.Core;
using PrinoNor.Client.Core.Models;

CoreBridge.PluginCallback = (code, text) => Console.WriteLine($"PluginCallback {code}: {text}");
CoreBridge.NofityStreamingUpdate = () => Console.WriteLine("NofityStreamingUpdate");

var answer = new TaskCompletionSource<string>();
CoreBridge.Validate((code, res) => answer.TrySetResult($"{code} {res.Msg}"));
Console.WriteLine($"Validate: {await answer.Task}");
Console.WriteLine($"License: {(await CoreBridge.License() == null ? "none (refused)" : "granted")}");
Console.WriteLine($"LoadMaster: {CoreBridge.LoadMaster()}");
foreach (var record in CoreBridge.GetMasterList())
    Console.WriteLine($"  {record.Ticker} -> {record.CurrentTicker ?? record.Ticker} {record.Instrument} {record.UnderlyingTicker} {record.ExpiryDate:yyyy-MM-dd}");

CoreBridge.AddSymbolsToWatchList(new List<string> { "ACME", "GLOBEX-I" });
Console.WriteLine($"ActiveTicker: {CoreBridge.ActiveTicker()}");
CoreBridge.SetPeriodicity(Periodicity.OneMinute);

var quotes = new Quotation[1000];
foreach (string ticker in new[] { "ACME", "GLOBEX-I" })
{
    int valid = GetQuotes(ticker);
    Console.WriteLine($"GetQuotesEx {ticker}: {valid} valid quotes");
    foreach (Quotation quote in quotes.Take(valid))
        Console.WriteLine($"  {new AmiDate(quote.DateTime).PackedDateTime:yyyy-MM-dd HH:mm:ss} {quote.Open} {quote.High} {quote.Low} {quote.Price} {quote.Volume}");
}

RecentInfo info = CoreBridge.GetRecentInfo("ACME", (ticker, update) => Console.WriteLine($"RecentInfo {ticker}: {update.fLast}"));
Console.WriteLine($"GetRecentInfo ACME: last {info.fLast}, total volume {info.fTotalVol}");
CoreBridge.BackfillQuotes();
Console.WriteLine($"BackfillQuotes, then GetQuotesEx ACME: {GetQuotes("ACME")}");
CoreBridge.Disconnect();
Console.WriteLine("Disconnect: done");

unsafe int GetQuotes(string ticker)
{
    fixed (Quotation* q = quotes)
        return CoreBridge.GetQuotesEx(ticker, Periodicity.OneMinute, -1, quotes.Length, q);
}
