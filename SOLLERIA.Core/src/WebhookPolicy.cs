/*
 * Checks a webhook address string and returns the parsed absolute Uri, or throws an
 * ArgumentException naming the first rule broken. ValidateUri runs cheap text checks, parses,
 * rejects non-http schemes, user information and fragments, then classifies the host as a name or
 * an IP literal before applying the scope rule. A local destination must be a loopback IP or
 * exactly localhost; a public one must not be a localhost name, and an IP literal must pass
 * IsPublicAddress, which rejects reserved IPv4 and IPv6 ranges and judges IPv4 embedded in IPv6.
 * Host names are accepted without lookup.
 */
using System.Net;
using System.Net.Sockets;

namespace SOLLERIA.Core;

/// <summary>
/// Destination class a webhook URL is validated against.
/// </summary>
public enum DestinationScope
{
    Local = 0,
    Public = 1,
}

public static class WebhookPolicy
{
    public const int MaxUriLength = 2048;

    public static Uri ValidateUri(string? value, DestinationScope scope)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Webhook URL is required.", nameof(value));
        // Measured on the untrimmed input.
        if (value.Length > MaxUriLength)
            throw new ArgumentException("Webhook URL is too long.", nameof(value));
        if (!Enum.IsDefined(scope))
            throw new ArgumentException("Unknown destination scope.", nameof(scope));

        var raw = value.Trim();
        // Any '#' in the raw text is refused before Uri parsing; the parsed fragment is checked
        // again below.
        if (raw.Contains('#'))
            throw new ArgumentException("Webhook URL must not contain a fragment.", nameof(value));

        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri))
            throw new ArgumentException("Webhook URL is not a valid absolute URL.", nameof(value));

        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Webhook URL must use http or https.", nameof(value));
        if (!string.IsNullOrEmpty(uri.UserInfo))
            throw new ArgumentException("Webhook URL must not contain user information.", nameof(value));
        if (!string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("Webhook URL must not contain a fragment.", nameof(value));

        // For IPv6 this is the address without brackets, which IPAddress.TryParse accepts.
        string host = uri.DnsSafeHost;
        if (string.IsNullOrEmpty(host))
            throw new ArgumentException("Webhook URL must contain a host.", nameof(value));

        IPAddress? literal = null;
        switch (uri.HostNameType)
        {
            case UriHostNameType.Dns:
                // Hostnames are not resolved here. Only syntactic localhost is
                // treated as local.
                break;
            case UriHostNameType.IPv4:
            case UriHostNameType.IPv6:
                if (!IPAddress.TryParse(host, out literal))
                    throw new ArgumentException("Webhook URL host is not a valid IP address.", nameof(value));
                break;
            // Hosts that are neither names nor IP literals are refused.
            default:
                throw new ArgumentException("Webhook URL host is not supported.", nameof(value));
        }

        // A trailing dot is dropped so "localhost." and "api.localhost." count as localhost names
        // in the public check.
        string trimmedHost = host.TrimEnd('.');
        bool isLocalhostName = trimmedHost.Equals("localhost", StringComparison.OrdinalIgnoreCase)
                            || trimmedHost.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase);

        // Local scope compares the host to exactly "localhost", unlike the broader name test used
        // for public scope, so "localhost." and "api.localhost" are refused here.
        if (scope == DestinationScope.Local)
        {
            if (literal is not null)
            {
                if (!IsLoopback(literal))
                    throw new ArgumentException("Local webhooks must target a loopback address.", nameof(value));
            }
            else if (!host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Local webhooks must target localhost or a loopback address.", nameof(value));
            }
        }
        else
        {
            if (isLocalhostName)
                throw new ArgumentException("Public webhooks must not target localhost.", nameof(value));
            // Host names other than localhost pass public scope without resolution; only IP
            // literals are range-checked.
            if (literal is not null && !IsPublicAddress(literal))
                throw new ArgumentException("Public webhooks must target a public address.", nameof(value));
        }

        return uri;
    }

    /// <summary>
    /// Non-IP address families are never public; IPv4-mapped IPv6 is judged as its IPv4 address.
    /// </summary>
    public static bool IsPublicAddress(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);

        if (address.AddressFamily == AddressFamily.InterNetwork)
            return IsPublicIPv4(address.GetAddressBytes());

        if (address.AddressFamily != AddressFamily.InterNetworkV6)
            return false;

        if (address.IsIPv4MappedToIPv6)
            return IsPublicIPv4(address.MapToIPv4().GetAddressBytes());

        byte[] b = address.GetAddressBytes();
        if (IPAddress.IPv6Loopback.Equals(address) || IPAddress.IPv6Any.Equals(address)) return false;
        if (address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6Multicast) return false;
        // Keeps only addresses whose first three bits are 001; fc00:: fails here.
        if ((b[0] & 0b1110_0000) != 0b0010_0000) return false;                       // require 2000::/3
        if (b[0] == 0x20 && b[1] == 0x01)
        {
            if (b[2] == 0x0 && b[3] == 0x0) return false;                           // 2001:0000::/32 (Teredo)
            if (b[2] == 0x0D && b[3] == 0xB8) return false;                          // 2001:DB8::/32 (doc)
            // Covers a fourth byte from 0x10 to 0x1F.
            if (b[2] == 0x00 && (b[3] & 0xF0) == 0x10) return false;                 // 2001:10::/28 (ORCHID)
            if (b[2] == 0x00 && b[3] == 0x02 && b[4] == 0x00 && b[5] == 0x00) return false; // 2001:2::/48 (benchmarking)
        }
        // 6to4: judged by the embedded IPv4 address.
        if (b[0] == 0x20 && b[1] == 0x02)
        {
            return IsPublicIPv4([b[2], b[3], b[4], b[5]]);
        }
        return true;
    }

    private static bool IsLoopback(IPAddress address)
    {
        if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        return IPAddress.IsLoopback(address);
    }

    private static bool IsPublicIPv4(byte[] b)
    {
        // Anything but four bytes is treated as not public.
        if (b.Length != 4) return false;
        if (b[0] == 0) return false;                                              // 0.0.0.0/8
        if (b[0] == 10) return false;                                             // 10/8
        // Masks test ranges on bit boundaries: here the second byte must be 64 to 127.
        if (b[0] == 100 && (b[1] & 0b1100_0000) == 0b0100_0000) return false;     // 100.64/10 (CGNAT)
        if (b[0] == 127) return false;                                            // 127/8
        if (b[0] == 169 && b[1] == 254) return false;                             // 169.254/16
        // Second byte 16 to 31.
        if (b[0] == 172 && (b[1] & 0b1111_0000) == 0b0001_0000) return false;     // 172.16/12
        if (b[0] == 192 && b[1] == 0 && b[2] == 0) return false;                  // 192.0.0/24
        if (b[0] == 192 && b[1] == 0 && b[2] == 2) return false;                  // 192.0.2/24 (doc)
        if (b[0] == 192 && b[1] == 88 && b[2] == 99) return false;                // 192.88.99/24
        if (b[0] == 192 && b[1] == 168) return false;                             // 192.168/16
        // Second byte 18 or 19.
        if (b[0] == 198 && (b[1] & 0b1111_1110) == 0b0001_0010) return false;     // 198.18/15 (benchmark)
        if (b[0] == 198 && b[1] == 51 && b[2] == 100) return false;               // 198.51.100/24 (doc)
        if (b[0] == 203 && b[1] == 0 && b[2] == 113) return false;                // 203.0.113/24 (doc)
        // Covers 224 through 255, including the broadcast address 255.255.255.255.
        if (b[0] >= 224) return false;                                            // multicast + reserved
        return true;
    }
}
