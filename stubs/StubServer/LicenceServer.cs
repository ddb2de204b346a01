// A plain stand-in for the vendor's licence server, which can't be had here: it refuses every request.
// The report is answered with a status that is not the success word and a message that says why;
// the package list and the ping are refused outright.
public static class LicenceServer
{
    public const string Refusal = "This licence server is a stand-in: it grants no licence";

    public static void Map(WebApplication app)
    {
        app.MapPost("licence/report", () => Results.Json(new { Status = "refused", Msg = Refusal }));
        app.MapGet("licence/packages/{channel?}", () => Results.StatusCode(StatusCodes.Status403Forbidden));
        app.MapGet("licence/ping/{channel?}", () => Results.StatusCode(StatusCodes.Status403Forbidden));
    }
}
