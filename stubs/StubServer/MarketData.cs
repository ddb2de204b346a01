// A small working replacement for the vendor's market-data server: everything it answers is built from
// the two text files it is started with.
// Ticks file, a line a trade:  SYMBOL,yyyy-MM-dd HH:mm:ss,PRICE,QUANTITY,OPEN_INTEREST
// Master file, a line a record: EXCHANGE_ID,TICKER,ALT_TICKER,CURRENT_TICKER,EXPIRY(yyyy-MM-dd),UNDERLYING,INSTRUMENT,TERTIARY_TICKER
// Ticks are kept under the live feed's name; a request by a record's ticker or alternative ticker, or by
// its expiry and underlying, is answered with the ticks of the record's current ticker.
using System.Globalization;
using FeedData.Models;
using HistoryApi.Models;
using Microsoft.AspNetCore.SignalR;
using PrinoNor.Client.Core.Models;

public class MarketData
{
    private static readonly DateTime BaseDate = new DateTime(1980, 1, 1);
    private readonly List<HistoryTick> ticks = new List<HistoryTick>();

    public MarketData(string ticksFile, string masterFile)
    {
        Master = Lines(masterFile).Select(f => new MasterRecord
        {
            ExchangeId = byte.Parse(f[0]),
            Ticker = f[1],
            AltTicker = Text(f[2]),
            CurrentTicker = Text(f[3]),
            ExpiryDate = f[4].Length == 0 ? default : DateTime.Parse(f[4], CultureInfo.InvariantCulture),
            UnderlyingTicker = Text(f[5]),
            Instrument = Text(f[6]),
            TertiaryTicker = Text(f[7])
        }).ToList();
        foreach (string[] fields in Lines(ticksFile))
            ticks.Add(ParseTick(fields));
    }

    public List<MasterRecord> Master { get; }

    public DateTime LastBarDate
    {
        get { lock (ticks) return BaseDate.AddSeconds(ticks.Max(t => t.Time)).Date; }
    }

    public string FeedName(string symbol, DateTime? expiry, string underlying)
    {
        MasterRecord record = Master.FirstOrDefault(m => symbol != null
            ? m.Ticker == symbol || m.AltTicker == symbol
            : m.ExpiryDate.Date == expiry && m.UnderlyingTicker == underlying);
        return record == null ? symbol : record.CurrentTicker ?? record.Ticker;
    }

    public List<HistoryTick> Ticks(string symbol, int from)
    {
        lock (ticks) return ticks.Where(t => t.Ticker == symbol && t.Time >= from).OrderBy(t => t.Time).ToList();
    }

    /// <summary>
    /// One-minute bars, or end-of-day bars of every day before the newest one (that day's session is
    /// still open), of the ticks from the day of from to the day of to.
    /// </summary>
    public List<HistoryBar> Bars(string symbol, DateTime from, DateTime to, bool endOfDay)
    {
        DateTime lastBarDate = LastBarDate;
        return Ticks(symbol, 0)
            .Select(t => (Tick: t, Time: BaseDate.AddSeconds(t.Time)))
            .Where(t => t.Time.Date >= from.Date && t.Time.Date <= to.Date && (!endOfDay || t.Time.Date < lastBarDate))
            .GroupBy(t => endOfDay ? t.Time.Date : t.Time.AddSeconds(-t.Time.Second))
            .Select(g => new HistoryBar
            {
                Ticker = symbol,
                TradeDate = g.Key,
                Open = g.First().Tick.Price,
                High = g.Max(t => t.Tick.Price),
                Low = g.Min(t => t.Tick.Price),
                Close = g.Last().Tick.Price,
                Volume = g.Sum(t => t.Tick.Quantity),
                OpenInterest = g.Last().Tick.OpenInterest,
                IsEndOfDay = endOfDay
            }).ToList();
    }

    /// <summary>
    /// Adds one trade, a line in the ticks file's format; the live tick carries the day's volume so far.
    /// </summary>
    public Tick Add(string line)
    {
        HistoryTick trade = ParseTick(line.Trim().Split(','));
        int day = (int)(BaseDate.AddSeconds(trade.Time).Date - BaseDate).TotalSeconds;
        lock (ticks)
        {
            ticks.Add(trade);
            return new Tick
            {
                Ticker = trade.Ticker,
                Time = (uint)trade.Time,
                Price = (float)trade.Price,
                Qty = (uint)trade.Quantity,
                Volume = (uint)ticks.Where(t => t.Ticker == trade.Ticker && t.Time >= day && t.Time <= trade.Time).Sum(t => t.Quantity),
                Oi = (uint)trade.OpenInterest
            };
        }
    }

    private HistoryTick ParseTick(string[] fields) => new HistoryTick
    {
        Ticker = FeedName(fields[0], null, null),
        Time = (int)(DateTime.Parse(fields[1], CultureInfo.InvariantCulture) - BaseDate).TotalSeconds,
        Price = decimal.Parse(fields[2], CultureInfo.InvariantCulture),
        Quantity = int.Parse(fields[3]),
        OpenInterest = int.Parse(fields[4])
    };

    private static string Text(string field) => field.Length == 0 ? null : field;

    private static IEnumerable<string[]> Lines(string file) =>
        File.ReadAllLines(file).Where(l => l.Trim().Length > 0).Select(l => l.Trim().Split(','));
}

/// <summary>
/// The live feed: a client asks for a symbol's ticks and is sent every tick posted for it afterwards.
/// </summary>
public class TickHub : Hub
{
    public async Task RequestTicks(string symbol, int count)
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, symbol);
        Console.WriteLine($"{Context.ConnectionId} subscribed to {symbol}");
    }

    public void SetPeriodicity(int periodicity) =>
        Console.WriteLine($"{Context.ConnectionId} periodicity: {(Periodicity)periodicity}");
}
