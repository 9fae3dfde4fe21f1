// STAND-IN for the SOLLERIA account server, which can't be had here. It answers only what
// StudioAccounts calls, on https://localhost:<port>/ (default 5443) with a self-signed certificate
// it makes for localhost and standin.r2.cloudflarestorage.com (exported to localhost.cer in the
// working directory for trusting). On port 443 it also stands in for the sound storage host: point
// that name at this machine in the hosts file, and https://<name>.r2.cloudflarestorage.com/sounds/{id}
// answers the bytes of the matching --sounds file.
// There is no browser login: after /api/signin/start it calls the app's loopback /complete itself.
// The account is this machine's user; it holds the free mz-harness game only (the paid farm-208
// stays locked). Sounds are the .wav/.mp3 files in --sounds DIR; speech is the stand-in provider.
// Run: dotnet run --project stubs/account-server [-- --port 5443 --sounds DIR --shared-speech]
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using SOLLERIA.SpeechServer;

string Arg(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
var port = int.Parse(Arg("--port", "5443"));
var soundDir = Arg("--sounds", Path.Combine(AppContext.BaseDirectory, "sounds"));
var sharedSpeech = args.Contains("--shared-speech");

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
names.AddDnsName("standin.r2.cloudflarestorage.com");
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
File.WriteAllBytes("localhost.cer", certificate.Export(X509ContentType.Cert));

var builder = WebApplication.CreateSlimBuilder(args);
builder.WebHost.ConfigureKestrel(k => { k.ListenLocalhost(port, o => o.UseHttps(certificate)); k.ListenLocalhost(443, o => o.UseHttps(certificate)); });
var app = builder.Build();
var challenges = new ConcurrentDictionary<string, string>();
var sessions = new ConcurrentDictionary<string, bool>();
var loopback = new HttpClient();
string Hex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();
bool SignedIn(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") && sessions.ContainsKey(h[7..]);
IEnumerable<(string Path, string Sha, string Ext)> Sounds() => !Directory.Exists(soundDir) ? [] : Directory.GetFiles(soundDir)
    .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".wav" or ".mp3")
    .Select(f => (f, Hex(SHA256.HashData(File.ReadAllBytes(f))), Path.GetExtension(f).ToLowerInvariant()));

app.MapPost("/api/signin/start", (JsonElement body) =>
{
    var ticket = Hex(RandomNumberGenerator.GetBytes(32));
    challenges[ticket] = body.GetProperty("challenge").GetString()!;
    var callback = $"http://127.0.0.1:{body.GetProperty("port").GetInt32()}/complete?ticket={ticket}";
    _ = Task.Run(async () => { await Task.Delay(500); try { await loopback.GetAsync(callback); } catch (HttpRequestException) { } });
    return Results.Json(new { url = "https://accounts.google.com/o/oauth2/v2/auth?client_id=solleria-standin" });
});
app.MapPost("/api/signin/redeem", (JsonElement body) =>
{
    if (!challenges.TryRemove(body.GetProperty("ticket").GetString() ?? "", out var challenge)
        || !string.Equals(challenge, Hex(SHA256.HashData(Encoding.ASCII.GetBytes(body.GetProperty("proof").GetString() ?? ""))), StringComparison.OrdinalIgnoreCase))
        return Results.BadRequest();
    var token = Hex(RandomNumberGenerator.GetBytes(32));
    sessions[token] = true;
    return Results.Json(new { token });
});
app.MapGet("/api/account", (HttpContext context) =>
{
    if (!SignedIn(context.Request)) return Results.Unauthorized();
    if (sharedSpeech) context.Response.Headers["X-SolleRia-Shared-Speech"] = "google-default";
    context.Response.Headers.Date = DateTimeOffset.UtcNow.ToString("R");
    var user = Environment.UserName;
    return Results.Json(new
    {
        subject = "standin-" + Hex(SHA256.HashData(Encoding.UTF8.GetBytes(user)))[..16], name = user, email = user + "@localhost",
        role = "user", games = new[] { new { gameId = "mz-harness", expiresAt = (DateTimeOffset?)null, kind = "free" } }, proWidgets = Array.Empty<string>(),
    });
});
app.MapPost("/api/signout", (HttpRequest r) => { sessions.TryRemove(r.Headers.Authorization.ToString().Replace("Bearer ", ""), out _); return Results.NoContent(); });
app.MapGet("/api/sounds", (HttpRequest r) => !SignedIn(r) ? Results.Unauthorized() : Results.Json(Sounds().Select(s => new
    { sha256 = s.Sha, extension = s.Ext, name = Path.GetFileNameWithoutExtension(s.Path), bytes = new FileInfo(s.Path).Length })));
// The app accepts only a storage-host link on port 443; the route below answers it once the hosts
// file points that name here. The app sends no token there, so it asks for none.
app.MapGet("/api/sounds/{id}/download", (string id, HttpRequest r) => !SignedIn(r) ? Results.Unauthorized()
    : Sounds().Any(s => s.Sha + s.Ext == id) ? Results.Json(new { url = $"https://standin.r2.cloudflarestorage.com/sounds/{id}" }) : Results.NotFound());
app.MapGet("/sounds/{id}", (string id) => Sounds().FirstOrDefault(s => s.Sha + s.Ext == id) is { Path: not null } s
    ? Results.Bytes(File.ReadAllBytes(s.Path), s.Ext == ".wav" ? "audio/wav" : "audio/mpeg") : Results.NotFound())
    .RequireHost("*.r2.cloudflarestorage.com:443");
app.MapPost("/api/speech", async (HttpRequest r, JsonElement body) =>
{
    if (!SignedIn(r)) return Results.Unauthorized();
    var voice = body.GetProperty("voice").GetString() ?? "default";
    if (voice is not ("default" or "translate")) return Results.UnprocessableEntity();
    var provider = new StandInSpeechProvider();
    var wav = await new TunedSpeechRouter(body.GetProperty("text").GetString() ?? "", new Dictionary<string, ISpeechProvider> { ["standin"] = provider })
        .SynthesizeAsync(provider, new SpeechSelection(null, voice, voice == "translate" ? null : body.GetProperty("speed").GetDouble(), body.GetProperty("pitch").GetDouble()), "default", CancellationToken.None);
    return Results.Bytes(wav, "audio/wav");
});
app.Run();
