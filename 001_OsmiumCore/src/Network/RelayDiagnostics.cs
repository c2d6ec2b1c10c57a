using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Osmium.Core.Network;

/// <summary>
/// Helpers for producing actionable <c>CloudRelayTransport</c> failure diagnostics without ever
/// leaking the relay's bearer token (which the relay code carries in the WSS query string).
/// </summary>
/// <remarks>
/// The non-obvious policy decisions live here so they can be unit-tested as pure functions:
/// <list type="bullet">
///   <item><description>Token redaction is applied at format time (not at the strip-query site),
///     so the inner exception chain is preserved but its URL substring is sanitised.</description></item>
///   <item><description>Status-code resolution is <em>first non-zero wins</em>. A late
///     <see cref="WebSocketException"/> in the chain would otherwise erase an earlier
///     <see cref="HttpStatusCode"/> that the operator actually needs to see.</description></item>
///   <item><description>Correlation header capture is keyed and bounded — we never dump arbitrary
///     response headers because some upstreams stuff sensitive values there.</description></item>
/// </list>
/// </remarks>
public static class RelayDiagnostics
{
    // Ordered most-useful → least-useful. We deliberately do NOT include Set-Cookie,
    // Authorization, X-Forwarded-For, or any header whose value can carry auth material.
    private static readonly string[] CorrelationHeaderKeys =
    [
        "x-request-id",
        "x-correlation-id",
        "cf-ray",
        "x-trace-id",
        "request-id",
        "traceparent",
    ];

    /// <summary>
    /// Redacts the value of a <c>token=...</c> query parameter in any URL substring found in the input. Applied
    /// at format time so the inner exception chain that <see cref="ClientWebSocket.ConnectAsync"/>
    /// surfaces (which usually echoes the request URL verbatim) cannot leak the bearer token.
    /// </summary>
    public static string SanitizeErrorText(string? text)
    {
        // Null, empty and whitespace-only input all yield an empty string.
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        // The "token=" prefix is kept and only the value is replaced, up to the next '&',
        // whitespace or quote. For example, "?sessionId=a&token=abc x" becomes
        // "?sessionId=a&token=<redacted> x".
        return Regex.Replace(
            text,
            @"([?&]token=)[^&\s""']+",
            "$1<redacted>",
            RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Builds the <c>CloudRelayTransport</c> failure-summary string. Walks the exception chain
    /// incrementally so each signal (HTTP status, WSS error code, socket error code) is captured
    /// from whichever layer provided it, with <b>first non-zero / first non-empty wins</b> resolution
    /// to avoid later wrapping exceptions overwriting earlier useful state.
    /// </summary>
    public static string FormatFailure(
        Uri relayUri,
        int localRole,
        string stage,
        HttpStatusCode statusCode,
        IReadOnlyDictionary<string, IEnumerable<string>>? responseHeaders,
        Exception? ex)
    {
        // Only role 2 reports as host. Every other value reports as client.
        var role = localRole == 2 ? "host" : "client";
        // The node string leaves out the query, so the token never reaches it. sessionId is the
        // only query value printed.
        var node = relayUri.Scheme + "://" + relayUri.Authority + relayUri.AbsolutePath;
        var session = ExtractQueryParam(relayUri.Query, "sessionId");
        var correlation = ExtractCorrelationId(responseHeaders);

        // Walk the chain — first non-zero wins for each field so a later WebSocketException cannot
        // erase an earlier HttpRequestException(StatusCode), and vice versa.
        var http = (int)statusCode;
        // The caller-supplied status seeds http, so a non-zero argument always beats any status
        // found in the chain.
        var wsErr = string.Empty;
        var sockErr = string.Empty;
        for (var e = ex; e != null; e = e.InnerException)
        {
            // Because this is an else-if chain, each exception contributes at most one field,
            // tested in this order.
            if (e is WebSocketException wse && string.IsNullOrEmpty(wsErr))
            {
                wsErr = wse.WebSocketErrorCode.ToString();
            }
            else if (e is HttpRequestException hre && http == 0 && hre.StatusCode != null)
            {
                http = (int)hre.StatusCode;
            }
            else if (e is SocketException sock && string.IsNullOrEmpty(sockErr))
            {
                // Formatted as name and numeric code, e.g. "ConnectionRefused(10061)".
                sockErr = $"{sock.SocketErrorCode}({(int)sock.SocketErrorCode})";
            }
        }

        var sb = new StringBuilder(256);
        sb.Append("CloudRelayTransport ").Append(stage).Append(" failed (role=").Append(role)
          .Append(", node=").Append(node);
        if (!string.IsNullOrEmpty(session))
        {
            sb.Append(", session=").Append(session);
        }
        // Zero means no status was known, so the field is omitted.
        if (http > 0)
        {
            sb.Append(", http=").Append(http);
        }
        if (!string.IsNullOrEmpty(correlation))
        {
            sb.Append(", reqId=").Append(correlation);
        }
        if (!string.IsNullOrEmpty(wsErr))
        {
            sb.Append(", wsErr=").Append(wsErr);
        }
        if (!string.IsNullOrEmpty(sockErr))
        {
            sb.Append(", sockErr=").Append(sockErr);
        }
        sb.Append(')');

        if (ex != null)
        {
            // Only the outermost message is appended, sanitised. Inner exceptions contribute only
            // their codes.
            sb.Append(": ").Append(SanitizeErrorText(ex.Message));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Pulls a single value out of a URL's query string by parameter name. Tolerant of an optional
    /// leading <c>?</c>, empty queries, and unset parameters (returns <see cref="string.Empty"/>).
    /// </summary>
    private static string ExtractQueryParam(string? query, string key)
    {
        if (string.IsNullOrEmpty(query))
        {
            return string.Empty;
        }

        var trimmed = query.AsSpan();
        if (trimmed.Length > 0 && trimmed[0] == '?')
        {
            trimmed = trimmed.Slice(1);
        }

        foreach (var pair in trimmed.ToString().Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = pair.IndexOf('=');
            // Skips pairs with no '=' and pairs with an empty name.
            if (eq <= 0)
            {
                continue;
            }

            if (string.Equals(pair.Substring(0, eq), key, StringComparison.OrdinalIgnoreCase))
            {
                // The first matching pair wins, and its value is unescaped. For example,
                // "sessionId=a%20b" yields "a b".
                return Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Pulls the first non-empty value among the well-known distributed-tracing / API-gateway
    /// correlation headers. Returns the header key with its value formatted as
    /// <c>key=value</c> so the operator can tell which upstream stamped it. Empty if none present.
    /// </summary>
    private static string ExtractCorrelationId(
        IReadOnlyDictionary<string, IEnumerable<string>>? headers)
    {
        if (headers == null || headers.Count == 0)
        {
            return string.Empty;
        }

        // Header keys are tried in priority order. The label aids grep across upstream logs.
        foreach (var wanted in CorrelationHeaderKeys)
        {
            // Scans every header for each key, so matching stays case-insensitive whatever
            // comparer the dictionary uses, and key priority beats dictionary order.
            foreach (var kv in headers)
            {
                if (!string.Equals(kv.Key, wanted, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var first = kv.Value?.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                if (!string.IsNullOrWhiteSpace(first))
                {
                    // Keeps the header's own key spelling and trims the value, e.g.
                    // "X-Request-Id=abc".
                    return kv.Key + "=" + first!.Trim();
                }
            }
        }

        return string.Empty;
    }
}
