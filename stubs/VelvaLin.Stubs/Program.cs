// Stand-in for the game's servers: the backend API (sign-in, login tokens, content, reports, support, ping),
// the update mirror and the site pages named in links.json, all on http://localhost:5080 for running the
// launcher's jobs on this machine. Nothing here is the real service.
using System.Net;
using System.Text.Json;
using VelvaLin.Stubs;

StubOptions options;
try
{
    if (args.Contains("--help") || args.Contains("-h"))
    {
        Console.WriteLine(StubOptions.Usage);
        return 0;
    }
    options = StubOptions.Parse(args);
}
catch (ArgumentException ex)
{
    Console.Error.WriteLine(ex.Message);
    Console.Error.WriteLine(StubOptions.Usage);
    return 2;
}

var builder = WebApplication.CreateBuilder(options.HostArgs.ToArray());
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(StubOptions.DefaultUrl);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
    o.SerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull;
});
builder.Services.AddSingleton(options);
builder.Services.AddSingleton(new AuthStore(options.Accounts));
builder.Services.AddSingleton<ReportInbox>();
builder.Services.AddSingleton<Mirror>();

var app = builder.Build();
var log = app.Logger;

// One line per request, so a run of the launcher can be followed here.
app.Use(async (context, next) =>
{
    await next(context);
    log.LogInformation("{Method} {Path}{Query} -> {Status}", context.Request.Method, context.Request.Path,
        context.Request.QueryString, context.Response.StatusCode);
});

AuthStore.Map(app);
ReportInbox.Map(app);
Mirror.Map(app);

// The site pages behind links.json (http://localhost:5080/site/<key>) and the host root the support
// diagnostics probe.
app.MapGet("/site/{key}", (string key, HttpRequest request) => Results.Content(
    $"<!doctype html><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(key)}</title>" +
    $"<h1>VelvaLin stand-in: link “{WebUtility.HtmlEncode(key)}”</h1>" +
    $"<p>This page stands in for the project's <b>{WebUtility.HtmlEncode(key)}</b> page.</p>" +
    (request.QueryString.HasValue
        ? $"<p>Query: <code>{WebUtility.HtmlEncode(Uri.UnescapeDataString(request.QueryString.Value!))}</code></p>"
        : ""),
    "text/html; charset=utf-8"));
app.MapMethods("/", ["GET", "HEAD"], () => Results.Text("VelvaLin stand-in for the game's servers\n"));

var inbox = app.Services.GetRequiredService<ReportInbox>();
log.LogInformation("Accounts: {Accounts}", options.Accounts.Count == 0
    ? "none (every sign-in is refused)"
    : string.Join(", ", options.Accounts.Select(a => a.Login + (a.TotpSecret is null ? "" : " (TOTP)"))));
log.LogInformation("Mirror: {Client}", options.ClientDirectory is null
    ? "no --client folder, /mirror/manifest.json answers 404" : options.ClientDirectory);
log.LogInformation("Signing key: {Key}", inbox.SigningKey() is null
    ? $"none yet at {options.ApiJsonPath ?? "(no repository found; give --api-json)"}; signed requests get 503"
    : options.ApiJsonPath);
log.LogInformation("Content: {Content}; inbox: {Inbox}", options.ContentPath, options.InboxDirectory);

app.Run();
return 0;
