/*
 * Keeps one guest cookie on disk between runs, restores it into a cookie container at start, and
 * replaces or deletes the file as the cookie changes. File-system, crypto, JSON and cookie
 * failures are swallowed, and a file that cannot be used is deleted so the next start begins with
 * no visitor.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace SOLLERIA.App.Services.TikTok;

// Stores the guest cookie DPAPI-protected under the user's profile so restarts
// can restore it; its value is never logged.
internal sealed class LiveGuestStore
{
    private readonly string _file;

    public LiveGuestStore(string directory) => _file = Path.Combine(directory, "receiver-visitor.dpapi");

    internal void Restore(CookieContainer cookies)
    {
        try
        {
            var file = new FileInfo(_file);
            if (!file.Exists) return;
            // A file over 16 KiB is deleted unread.
            if (file.Length > 16 * 1024)
            {
                Forget();
                return;
            }
            byte[] protectedBytes = File.ReadAllBytes(_file);
            byte[] plain = WindowsProtection.Unprotect(protectedBytes);
            try
            {
                var visitor = JsonSerializer.Deserialize<Visitor>(plain);
                // A missing or expired record is deleted rather than added.
                if (visitor is null || visitor.ExpiresUtc <= DateTime.UtcNow) { Forget(); return; }
                cookies.Add(new Cookie("ttwid", visitor.Value, "/", ".tiktok.com") { Secure = true, HttpOnly = true, Expires = visitor.ExpiresUtc });
                LiveReceiverTrace.Record("visitor-restored");
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        catch (Exception ex) when (CacheFailure(ex)) { Forget(); }
    }

    internal void Remember(Cookie visitor)
    {
        // Only a persistent cookie with this name, root path and domain is kept. A session cookie,
        // which has no expiry, or any other cookie clears the saved one.
        if (visitor is not { Name: "ttwid", Path: "/", Discard: false, Expired: false }
            || !string.Equals(visitor.Domain, ".tiktok.com", StringComparison.OrdinalIgnoreCase)
            || visitor.Expires == DateTime.MinValue)
        {
            Forget();
            return;
        }
        // There is intentionally no plaintext fallback: if DPAPI is unavailable the
        // restart starts from "no visitor".
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new Visitor(visitor.Value, visitor.Expires.ToUniversalTime()));
        // Writing to a unique temporary file and then moving it over the target keeps a failed
        // write from leaving a partial file under the real name.
        string staging = _file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(staging, WindowsProtection.Protect(json));
            File.Move(staging, _file, overwrite: true);
            LiveReceiverTrace.Record("visitor-saved");
        }
        catch (Exception ex) when (CacheFailure(ex)) { }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            // After a successful move the temporary file is already gone, so this only cleans up
            // after a failure.
            try { File.Delete(staging); }
            catch (Exception ex) when (CacheFailure(ex)) { }
        }
    }

    internal void Forget()
    {
        try { File.Delete(_file); }
        catch (Exception ex) when (CacheFailure(ex)) { }
    }

    /// <summary>
    /// Other exception types are not caught and reach the caller.
    /// </summary>
    private static bool CacheFailure(Exception ex) =>
        ex is IOException or UnauthorizedAccessException or Win32Exception or CryptographicException or JsonException or CookieException;

    private sealed record Visitor(string Value, DateTime ExpiresUtc);
}
