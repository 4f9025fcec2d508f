// A stand-in for the VELTERIO server, not the server itself: it answers the Hub's calls (src/HubApi.cs)
// on this machine from users.json and products.json. Standing in for a licence server, it never
// grants a licence, a trial or a download. Tokens live in memory until it stops.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var files = new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip };
T Read<T>(string name) => JsonSerializer.Deserialize<T>(
    File.ReadAllText(Path.Combine(builder.Environment.ContentRootPath, name)), files)!;
var users = Read<User[]>("users.json");
var products = Read<Product[]>("products.json");
var hubTokens = new ConcurrentDictionary<string, User>();
var tokens = new ConcurrentDictionary<string, (User User, DateTimeOffset Expires)>();

static IResult Refuse(int status, string code, string message) =>
    Results.Json(new { error = new { code, message } }, statusCode: status);

static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

// A fresh product token for 15 minutes; hubToken is sent only at sign-in.
object Session(User user, string? hubToken)
{
    string token = NewToken();
    var expiresAt = DateTimeOffset.UtcNow.AddMinutes(15);
    tokens[token] = (user, expiresAt);
    return new { token, hubToken, expiresAt, user = new { user.Email, user.Name } };
}

User? Bearer(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..], out var held)
        && held.Expires > DateTimeOffset.UtcNow ? held.User : null;
}

IResult SignedOut() => Refuse(401, "TOKEN_INVALID", "Your sign-in has ended. Please sign in again.");

app.MapPost("api/hub/login", (Login body) =>
{
    var user = users.FirstOrDefault(u => string.Equals(u.Email, body.Email?.Trim(), StringComparison.OrdinalIgnoreCase)
        && u.Password == body.Password);
    if (user is null) return Refuse(401, "BAD_LOGIN", "Wrong email or password.");
    string hubToken = NewToken();
    hubTokens[hubToken] = user;
    return Results.Json(Session(user, hubToken));
});

app.MapPost("api/hub/login-google", () =>
    Refuse(503, "GOOGLE_UNREACHABLE", "This stand-in server cannot reach Google's sign-in service."));

app.MapPost("api/hub/refresh", (HubTokenBody body) =>
    body.HubToken is { } hub && hubTokens.TryGetValue(hub, out var user)
        ? Results.Json(Session(user, null))
        : Refuse(401, "HUB_TOKEN_INVALID", "You were signed out. Please sign in again."));

app.MapPost("api/hub/logout", (HubTokenBody body) =>
{
    if (body.HubToken is { } hub) hubTokens.TryRemove(hub, out _);
    return Results.Json(new { });
});

app.MapPost("api/hub/logout-all", (HttpRequest request) =>
{
    if (Bearer(request) is not { } user) return SignedOut();
    foreach (var held in hubTokens.Where(h => h.Value.Email == user.Email)) hubTokens.TryRemove(held.Key, out _);
    return Results.Json(new { });
});

app.MapGet("api/hub/config", () => Results.Json(new { googleClientId = app.Configuration["GoogleClientId"] }));

app.MapGet("api/catalog", () =>
    Results.Json(new { products = products.Select(p => new { p.Id, p.Name, p.Kind, p.RevitVersions }) }));

app.MapGet("api/hub/products", (HttpRequest request) => Bearer(request) is null ? SignedOut() : Results.Json(new
{
    products = products.Select(p => new
    {
        p.Id, p.Name, p.Kind, p.RevitVersions,
        licenses = Array.Empty<object>(),
        canInstall = false,
        installMessage = "You have no licence for " + p.Name + " yet. See pricing to get one.",
        latest = (object?)null,
        p.TrialAvailable, p.TrialDays,
    }),
    links = new { account = app.Configuration["Links:Account"], pricing = app.Configuration["Links:Pricing"] },
}));

app.MapPost("api/hub/download", (HttpRequest request) => Bearer(request) is null ? SignedOut()
    : Refuse(403, "NO_LICENCE", "You have no licence that allows this download."));

app.MapPost("api/account/trial", (HttpRequest request) => Bearer(request) is null ? SignedOut()
    : Refuse(403, "TRIAL_UNAVAILABLE", "A free trial cannot be started here. Please try again later."));

app.Run();

record User(string Email, string Password, string Name);
record Product(string Id, string Name, string Kind, List<string> RevitVersions, bool TrialAvailable, int TrialDays = 2);
record Login(string? Email, string? Password);
record HubTokenBody(string? HubToken);
