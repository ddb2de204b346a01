// Stand-in servers for running the library on this machine; not the vendor's servers.
// The market-data server is a small working replacement (MarketData.cs): it serves the ticks file and
// the master file it is started with. The licence server is a plain stand-in that refuses every
// request (LicenceServer.cs).
// Start: dotnet run --project stubs/StubServer -- TICKS_FILE MASTER_FILE --urls http://127.0.0.1:5080
using FeedData.Models;
using MessagePack;
using MessagePack.Resolvers;
using Microsoft.AspNetCore.SignalR;

public static class StubServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var market = new MarketData(args[0], args[1]);
        var builder = WebApplication.CreateBuilder(args.Skip(2).ToArray());
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSignalR().AddMessagePackProtocol();
        var app = builder.Build();

        // The client reads every answer as LZ4 MessagePack with these resolvers.
        var options = MessagePackSerializerOptions.Standard
            .WithResolver(CompositeResolver.Create(NativeDateTimeResolver.Instance, StandardResolver.Instance))
            .WithCompression(MessagePackCompression.Lz4Block);
        IResult Packed<T>(T value) => Results.Bytes(MessagePackSerializer.Serialize(value, options));

        app.MapGet("history/lastbardate", () => Results.Text(market.LastBarDate.ToString("yyyy-MM-dd")));
        app.MapGet("history/bars", (string symbol, DateTime? expiry, string underlying, DateTime from, DateTime? to) =>
            Packed(market.Bars(market.FeedName(symbol, expiry, underlying), from, to ?? DateTime.MaxValue, false)));
        app.MapGet("history/eod", (string symbol, DateTime? expiry, string underlying, DateTime from) =>
            Packed(market.Bars(market.FeedName(symbol, expiry, underlying), from, DateTime.MaxValue, true)));
        app.MapGet("ticks", (string symbol, int from) => Packed(market.Ticks(market.FeedName(symbol, null, null), from)));
        app.MapGet("master", () => Packed(market.Master));
        // One tick, a line in the ticks file's format, joins the data and goes to the symbol's subscribers.
        app.MapPost("ticks", async (HttpRequest request, IHubContext<TickHub> hub) =>
        {
            Tick tick = market.Add(await new StreamReader(request.Body).ReadToEndAsync());
            await hub.Clients.Group(tick.Ticker).SendAsync("ReceiveTicks", new List<Tick> { tick });
            return Results.Text(tick.ToString());
        });
        app.MapHub<TickHub>("hubs/ticks");
        LicenceServer.Map(app);
        return app;
    }
}
