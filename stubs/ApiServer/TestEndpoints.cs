// Stand-in for the service's HTTP API: what a test (or a person trying the app against the stand-in) reads
// in place of an e-mail inbox.
namespace Gartevan.Stubs.ApiServer;

public static class TestEndpoints
{
    public static void Map(WebApplication app)
    {
        // The last code "e-mailed" to an address, as {"code": "123456"}; 404 when none was sent.
        app.MapGet("/test/outbox/{email}", (string email, ApiState state) =>
        {
            lock (state.Sync)
                return state.Outbox.TryGetValue(email.ToLowerInvariant(), out var mail) ? Results.Json(new { code = mail.Code }) : Results.NotFound();
        });
    }
}
