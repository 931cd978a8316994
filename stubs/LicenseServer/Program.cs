// Stand-in for the licence server: /activate, /validate, /deactivate and /register always refuse, answering in the
// shape LicenseService reads (HTML, then the JSON after the last </div>). Usage: LicenseServer <port>
using System.Text.Json;

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls($"http://127.0.0.1:{int.Parse(args[0])}");
var app = builder.Build();

foreach (var action in new[] { "activate", "validate", "deactivate", "register" })
{
    app.MapPost("/" + action, async (HttpRequest request) =>
    {
        var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
        var key = form?["softwarekey"].ToString() ?? "";
        var errors = new Dictionary<string, string> { ["license_refused"] = $"The licence server refused to {action} software key '{key}'." };
        // "errors" fills a licence's Errors, "error" fills RegistrationData.Errors.
        var json = JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["softwarekey"] = key,
            ["registered"] = false,
            ["errors"] = errors,
            ["error"] = errors
        });
        return Results.Content($"<div>Request refused.</div>{json}", "text/html");
    });
}

await app.StartAsync();
Console.WriteLine($"LicenseServer listening on http://127.0.0.1:{args[0]}/");
await app.WaitForShutdownAsync();
