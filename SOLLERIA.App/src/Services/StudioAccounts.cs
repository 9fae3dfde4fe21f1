/*
 * Connects the studio to one configured HTTPS account server. FromBuild checks the server address.
 * Sign-in runs a browser login that returns to a short-lived loopback listener, and the resulting
 * 64-hex-digit session token is kept in memory and, protected by WindowsProtection, in a
 * per-server file. RestoreAsync reloads that file and checks the token against the account
 * endpoint; any malformed or rejected token is cleared by Forget. Sound listing, imports, game
 * data and the shared speech endpoint all carry the token that sign-in or restore set.
 */
using SOLLERIA.Core;
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace SOLLERIA.App.Services;

internal sealed class StudioAccounts : IDisposable
{
    /// <summary>
    /// Separate client for storage downloads. It follows no redirects and keeps no cookies, so a
    /// 3xx reply fails EnsureSuccessStatusCode instead of reaching another host, and the account
    /// bearer token is not attached to these requests.
    /// </summary>
    private static readonly HttpClient SoundDownloadClient = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
        Timeout = TimeSpan.FromSeconds(25),
    };
    /// <summary>
    /// Count of one: ImportSoundAsync holds it across the cache check, download and save, so
    /// imports through this instance run one after another.
    /// </summary>
    private readonly SemaphoreSlim _soundDownloadGate = new(1);

    private sealed record SoundLink(Uri Url);

    public async Task<System.Collections.Generic.IReadOnlyList<OnlineSound>> ListSoundsAsync(
        CancellationToken cancellation)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/sounds", cancellation);
        response.EnsureSuccessStatusCode();
        // Null or invalid records are dropped, duplicates by Id keep their first occurrence, and
        // at most 500 remain. A null body yields an empty list, and 600 valid distinct entries
        // return the first 500.
        return (await response.Content.ReadFromJsonAsync<OnlineSound[]>(cancellation) ?? [])
            .Where(item => item is not null && item.IsValid)
            .DistinctBy(item => item.Id)
            .Take(500)
            .ToArray();
    }

    public async Task<string> ImportSoundAsync(
        OnlineSound sound,
        MediaCatalog media,
        CancellationToken cancellation)
    {
        if (!sound.IsValid)
        {
            throw new InvalidDataException("Invalid sound record.");
        }
        await _soundDownloadGate.WaitAsync(cancellation);
        try
        {
        // A cached copy returns at once without contacting the server.
        if (await media.GetCachedSoundAsync(sound, cancellation) is { } cached)
        {
            return cached;
        }
        // The account server returns only a link; the audio itself is fetched with the storage
        // client.
        using var link = await SendAsync(
            HttpMethod.Get,
            $"/api/sounds/{sound.Id}/download",
            cancellation);
        link.EnsureSuccessStatusCode();
        var grant = await link.Content.ReadFromJsonAsync<SoundLink>(cancellation);
        var uri = grant?.Url;
        // The link must be absolute HTTPS on the default port, with no user info, on a host ending
        // in the storage suffix. Its path must end with /sounds/ plus this sound's Id, so a link
        // for a different Id is rejected.
        if (uri is null
            || !uri.IsAbsoluteUri
            || uri.Scheme != Uri.UriSchemeHttps
            || !uri.IsDefaultPort
            || uri.UserInfo.Length != 0
            || !uri.IdnHost.EndsWith(".r2.cloudflarestorage.com", StringComparison.OrdinalIgnoreCase)
            || !uri.AbsolutePath.EndsWith(
                $"/sounds/{sound.Id}",
                StringComparison.Ordinal))
        {
            throw new InvalidDataException("Invalid audio download URL.");
        }
        // The linked 25-second deadline also covers reading the body, which the client Timeout
        // stops covering once ResponseHeadersRead returns headers. The caller's token can still
        // cancel earlier.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(
            cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        using var response = await SoundDownloadClient.GetAsync(
            uri,
            HttpCompletionOption.ResponseHeadersRead,
            deadline.Token);
        response.EnsureSuccessStatusCode();
        // The length is checked only when the server sends one; without the header the stream goes
        // to SaveDownloadedSoundAsync unchecked here.
        if (response.Content.Headers.ContentLength is { } length
            && length != sound.Bytes)
        {
            throw new InvalidDataException("Audio size mismatch.");
        }
        await using var incoming = await response.Content.ReadAsStreamAsync(deadline.Token);
        return await media.SaveDownloadedSoundAsync(
            sound,
            incoming,
            deadline.Token);
        }
        finally
        {
            _soundDownloadGate.Release();
        }
    }

    private readonly Uri _origin;
    private readonly string _file;
    private readonly HttpClient _client;
    private string? _token;
    private bool _sharedSpeech;

    /// <summary>
    /// The session file name hashes the origin's absolute URI, giving "account-", then 64 hex
    /// digits, then ".dpapi". Each server address therefore gets its own file under root, and root
    /// is created if missing.
    /// </summary>
    private StudioAccounts(Uri origin, string root)
    {
        _client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
        _origin = origin;
        Directory.CreateDirectory(root);
        _file = Path.Combine(
            root,
            "account-"
            + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(origin.AbsoluteUri)))
            + ".dpapi");
    }

    /// <summary>
    /// The environment variable takes precedence over account-server.txt beside the executable;
    /// with neither set, or only whitespace, no instance is created.
    /// </summary>
    internal static StudioAccounts? FromBuild(string profile)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "account-server.txt");
        var configured = Environment.GetEnvironmentVariable("SOLLERIA_ACCOUNT_SERVER");
        if (string.IsNullOrWhiteSpace(configured) && File.Exists(file))
        {
            configured = File.ReadAllText(file);
        }
        if (string.IsNullOrWhiteSpace(configured))
        {
            return null;
        }
        if (!Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.AbsolutePath != "/"
            || uri.UserInfo.Length != 0
            || uri.Query.Length != 0
            || uri.Fragment.Length != 0)
        {
            throw new InvalidDataException("Invalid account server address.");
        }
        return new StudioAccounts(uri, profile);
    }

    /// <summary>
    /// Reflects only that the file exists; the token inside is not checked until RestoreAsync.
    /// </summary>
    internal bool HasSavedSession => File.Exists(_file);

    internal async Task<StudioAccount?> RestoreAsync(
        CancellationToken ct = default)
    {
        if (!File.Exists(_file))
        {
            return null;
        }
        // A Win32Exception from reading or unprotecting clears the session. Other exceptions
        // propagate and leave the file in place.
        try
        {
            var encrypted = await File.ReadAllBytesAsync(_file, ct);
            var roaming = WindowsProtection.Unprotect(encrypted);
            try
            {
                _token = Encoding.ASCII.GetString(roaming);
            }
            finally
            {
                // The decrypted bytes are wiped once they have been copied into the string.
                System.Security.Cryptography.CryptographicOperations
                    .ZeroMemory(roaming);
            }
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Forget();
            return null;
        }
        // A token that is not 64 hex digits is discarded together with its file.
        if (!IsToken(_token))
        {
            Forget();
            return null;
        }
        // The server decides last: a 401 or an empty account body also deletes the saved file.
        var account = await FetchAsync(ct);
        if (account is null)
        {
            Forget();
        }
        return account;
    }

    internal async Task<StudioAccount?> SignInAsync(
        CancellationToken cancellationToken)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken);
        // Five minutes bounds the whole sign-in, including the wait for the browser callback.
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        var ct = timeout.Token;
        // The proof is 32 random bytes written as 64 hex digits and is sent only with the redeem
        // request. The start request carries only its SHA-256 hex, the challenge.
        var proof = Convert.ToHexString(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        var challenge = Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(proof)));
        var ticket = new TaskCompletionSource<string?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS choose a free loopback port, which is read back later from the single
        // bound URL.
        builder.WebHost.ConfigureKestrel(server => server.Listen(IPAddress.Loopback, 0));
        await using var loopback = builder.Build();
        var reply = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        loopback.MapGet(
            "/complete",
            async (HttpContext context) =>
            {
                var ticketValue = context.Request.Query["ticket"].ToString();
                // A request with neither a well-formed ticket nor error=cancelled gets 400 and
                // leaves sign-in waiting.
                if (!IsToken(ticketValue)
                    && context.Request.Query["error"] != "cancelled")
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }
                // Only the first accepted callback completes the ticket, with null standing for
                // cancellation; any repeat gets 409.
                if (!ticket.TrySetResult(IsToken(ticketValue) ? ticketValue : null))
                {
                    context.Response.StatusCode = StatusCodes.Status409Conflict;
                    return;
                }
                // The browser response waits for the outcome. Reply becomes true after the session
                // is saved, or false from the finally block on any failure or timeout.
                var accepted = await reply.Task.WaitAsync(ct);
                context.Response.Headers.CacheControl = "no-store";
                context.Response.Headers["Referrer-Policy"] = "no-referrer";
                context.Response.ContentType = "text/plain; charset=utf-8";
                await context.Response.WriteAsync(
                    accepted
                        ? "SOLLERIA: ลงชื่อเข้าใช้แล้ว กลับไปที่โปรแกรมได้เลย"
                        : "SOLLERIA: ลงชื่อเข้าใช้ไม่สำเร็จ กลับไปลองใหม่ในโปรแกรม",
                    ct);
            });
        await loopback.StartAsync(ct);
        try
        {
            var port = new Uri(loopback.Urls.Single()).Port;
            string? stoppedTicket;
            StudioAccount? stoppedAccount = null;
            // Start sends the listener port and the challenge; PostAsync throws on any non-success
            // status.
            using (var response = await PostAsync(
                new Uri(_origin, "/api/signin/start"),
                new { port, challenge },
                ct))
            {
                var login = await response.Content.ReadFromJsonAsync<SignInLink>(ct);
                var target = login?.Url;
                // The login page must be Google's OAuth endpoint over HTTPS on the default port,
                // with no user info, before it is opened in the browser.
                if (target is null
                    || !target.IsAbsoluteUri
                    || target.Scheme != Uri.UriSchemeHttps
                    || target.Host != "accounts.google.com"
                    || target.AbsolutePath != "/o/oauth2/v2/auth"
                    || !target.IsDefaultPort
                    || target.UserInfo.Length != 0)
                {
                    throw new InvalidDataException("Invalid Google login URL.");
                }
                Open(target);
            }
            stoppedTicket = await ticket.Task.WaitAsync(ct);
            // A cancelled callback surfaces as OperationCanceledException, the same as the
            // timeout.
            if (stoppedTicket is null)
            {
                throw new OperationCanceledException();
            }
            using (var response = await PostAsync(
                new Uri(_origin, "/api/signin/redeem"),
                new { ticket = stoppedTicket, proof },
                ct))
            {
                var issued = await response.Content.ReadFromJsonAsync<SessionToken>(ct);
                var previousToken = _token;
                var previousSpeech = _sharedSpeech;
                _token = issued?.Token;
                try
                {
                    if (!IsToken(_token))
                    {
                        throw new InvalidDataException("Invalid sign-in session.");
                    }
                    stoppedAccount = await FetchAsync(ct)
                        ?? throw new InvalidDataException("Invalid account.");
                }
                catch
                {
                    _token = previousToken;
                    _sharedSpeech = previousSpeech;
                    throw;
                }
                var roaming = Encoding.ASCII.GetBytes(_token);
                // The protected token goes to a uniquely named temporary file, which is then moved
                // over the session file, so a failed write leaves any earlier file untouched.
                // File.Delete does nothing once the move has taken the temporary.
                var temporary = _file + "." + Guid.NewGuid().ToString("N") + ".new";
                try
                {
                    File.WriteAllBytes(
                        temporary,
                        WindowsProtection.Protect(roaming));
                    File.Move(temporary, _file, overwrite: true);
                }
                finally
                {
                    System.Security.Cryptography.CryptographicOperations
                        .ZeroMemory(roaming);
                    File.Delete(temporary);
                }
                // Lets the waiting callback show the success message.
                reply.TrySetResult(true);
                return stoppedAccount;
            }
        }
        finally
        {
            // Has no effect after success; otherwise the browser gets the failure message.
            // Stopping the listener is limited to three seconds.
            reply.TrySetResult(false);
            using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await loopback.StopAsync(stop.Token);
        }
    }

    internal async Task<byte[]> DownloadFarmAsync(string digest, CancellationToken ct)
    {
        // The digest is appended to the path unchanged.
        var farmUrl = new Uri(_origin, "/api/games/farm-208/" + digest);
        using var request = new HttpRequestMessage(HttpMethod.Get, farmUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        using var response = await _client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct);
        response.EnsureSuccessStatusCode();
        // The body is buffered with a 32,000,000-byte limit, so a larger response throws instead
        // of being returned.
        await response.Content.LoadIntoBufferAsync(32_000_000, ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    internal async Task<StudioAccount?> FetchAsync(
        CancellationToken ct = default)
    {
        using var response = await SendAsync(HttpMethod.Get, "/api/account", ct);
        // A 401 means there is no valid session and returns null; other failures throw.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            return null;
        }
        response.EnsureSuccessStatusCode();
        var account = await response.Content.ReadFromJsonAsync<StudioAccount>(ct);
        // Shared speech is turned on only when an account came back and the header holds exactly
        // google-default. Every fetch recomputes it.
        _sharedSpeech = account is not null
            && response.Headers.TryGetValues("X-SolleRia-Shared-Speech", out var values)
            && values.Contains("google-default", StringComparer.Ordinal);
        // The returned copy carries the response Date header as ServerTime, which is null when the
        // header is absent.
        return account is null
            ? null
            : account with { ServerTime = response.Headers.Date };
    }

    internal RelaySpeechEndpoint? GetSharedSpeechEndpoint()
    {
        // The token is read once, so the check and the endpoint use the same value.
        var token = _token;
        return _sharedSpeech && IsToken(token)
            ? new RelaySpeechEndpoint(new Uri(_origin, "/api/speech"), token!)
            : null;
    }

    internal async Task SignOutAsync()
    {
        // The server call is best effort. It is skipped without a token, limited to five seconds,
        // and its status is ignored; HTTP and cancellation errors are swallowed. The local session
        // is forgotten in every case.
        try
        {
            if (_token is not null)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var response = await SendAsync(
                    HttpMethod.Post,
                    "/api/signout",
                    timeout.Token);
            }
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException)
        {
        }
        finally
        {
            Forget();
        }
    }

    internal void OpenAdmin() => Open(new Uri(_origin, "/admin"));

    /// <summary>
    /// Owners use the profile directly. Any other role gets profile/accounts/ plus the 64-hex
    /// SHA-256 of Subject, keeping each account's data apart.
    /// </summary>
    internal static string AccountProfile(string profile, StudioAccount account) => account.Role == "owner"
        ? profile
        : Path.Combine(
            profile, "accounts",
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                Encoding.UTF8.GetBytes(account.Subject))));

    private async Task<HttpResponseMessage> PostAsync(
        Uri url,
        object payload,
        CancellationToken ct)
    {
        // On failure the response is disposed and rethrown carrying only the status code; the body
        // is not read.
        var response = await _client.PostAsJsonAsync(url, payload, ct);
        if (response.IsSuccessStatusCode)
        {
            return response;
        }
        var status = response.StatusCode;
        response.Dispose();
        throw new HttpRequestException("Sign-in request failed.", null, status);
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, CancellationToken ct)
    {
        // Each call builds a fresh request with the current token, and the caller owns and
        // disposes the response.
        using var request = new HttpRequestMessage(method, new Uri(_origin, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        return await _client.SendAsync(request, ct);
    }

    private void Forget()
    {
        // File.Delete does not throw for a missing file, so this also works when no session was
        // saved.
        File.Delete(_file);
        _sharedSpeech = false;
        _token = null;
    }

    /// <summary>
    /// Exactly 64 hex digits, the hex form of 32 bytes, which is what the proof and challenge
    /// produce; either letter case passes.
    /// </summary>
    private static bool IsToken(string? value) => value is { Length: 64 }
        && value.All(Uri.IsHexDigit);

    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler.
    /// </summary>
    private static void Open(Uri url) => Process.Start(
        new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });

    private record SignInLink(Uri Url);
    private record SessionToken(string Token);

    public void Dispose() => _client.Dispose();
}
