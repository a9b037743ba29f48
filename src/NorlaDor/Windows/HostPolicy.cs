/*
 * Classifies URLs for the embedded browser by comparing them with one fixed https origin and then
 * checking their path, query or host. Most checks start from SameOrigin, which needs an absolute
 * https URL with no user info whose scheme, host and port together equal Origin. AuthNavigation
 * also accepts Telegram's https sign-in hosts, and Telegram accepts tg: app links. AssetKey and
 * Mime turn a same-origin path into a relative file key and a content type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorlaDor.Windows;

static class HostPolicy
{
    internal const string Origin = "https://portal.studio-demo.example";
    internal const string RuntimeDownload = "https://developer.microsoft.com/microsoft-edge/webview2/";

    /// <summary>
    /// Uri lowercases the scheme and host, and GetLeftPart leaves out the default port. So an
    /// explicit :443 still matches Origin, while any other port does not.
    /// </summary>
    internal static bool SameOrigin(string value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
           && uri.Scheme == "https"
           && uri.GetLeftPart(UriPartial.Authority) == Origin
           && string.IsNullOrEmpty(uri.UserInfo);

    internal static bool MainDocument(string value)
        => SameOrigin(value)
           && new Uri(value).AbsolutePath is "/" or "/index.html";

    internal static bool Api(string value)
        => SameOrigin(value) && new Uri(value).AbsolutePath.StartsWith("/api/", StringComparison.Ordinal);

    internal static bool LoginStart(string value)
        => SameOrigin(value) && new Uri(value).AbsolutePath == "/auth/telegram";

    internal static bool BrowserSignIn(string value)
    {
        // Only /auth/google or /auth/apple is accepted, with no fragment and exactly the query
        // fields platform=browser and a 43-character handoff made of letters, digits, _ or -.
        if (value.Length > 2048 || !SameOrigin(value)) return false;
        var uri = new Uri(value);
        if (uri.AbsolutePath is not ("/auth/google" or "/auth/apple") ||
            !string.IsNullOrEmpty(uri.Fragment)) return false;
        // For ?platform=browser&handoff=X the split gives two pairs. An empty query gives one
        // empty pair and fails the count, and values are compared without URL decoding.
        var pairs = uri.Query.TrimStart('?').Split('&');
        if (pairs.Length != 2) return false;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pair in pairs)
        {
            var split = pair.Split('=', 2);
            // A pair without '=' or a repeated name rejects the whole URL, so neither field can
            // appear twice.
            if (split.Length != 2 || !fields.TryAdd(split[0], split[1])) return false;
        }
        return fields.TryGetValue("platform", out var platform) &&
               platform == "browser" &&
               fields.TryGetValue("handoff", out var handoff) &&
               Regex.IsMatch(handoff, "\\A[A-Za-z0-9_-]{43}\\z");
    }

    internal static bool ChildDocument(string value) => value == "about:srcdoc";

    internal static bool AuthNavigation(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !string.IsNullOrEmpty(uri.UserInfo)) return false;
        // && binds tighter than ||, so the second line is a separate case: any path over https on
        // port 443 whose host is exactly one of the three Telegram hosts, with subdomains not
        // matched.
        return SameOrigin(value) && (uri.AbsolutePath.StartsWith("/auth/", StringComparison.Ordinal) || uri.AbsolutePath is "/" or "/index.html")
            || uri.Scheme == "https" && uri.IsDefaultPort &&
               uri.Host is "oauth.telegram.org" or "telegram.org" or "t.me";
    }

    /// <summary>
    /// Unlike the other checks here, this one also accepts plain http.
    /// </summary>
    internal static bool External(string value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
           && string.IsNullOrEmpty(uri.UserInfo)
           && uri.Scheme is "https" or "http";

    /// <summary>
    /// In a tg: link the action is the host part, and only resolve and login are accepted.
    /// </summary>
    internal static bool Telegram(string value)
        => Uri.TryCreate(value, UriKind.Absolute, out var uri)
           && uri.Scheme == "tg"
           && uri.Host is "resolve" or "login";

    internal static string? AssetKey(string value)
    {
        if (!SameOrigin(value)) return null;
        // Unescaping first means encoded dots or backslashes reach the check below. For example,
        // /app/main.js gives app/main.js and / gives index.html.
        var path = Uri.UnescapeDataString(new Uri(value).AbsolutePath);
        if (path.Contains('\\') || path.Split('/').Any(part => part is "." or "..")) return null;
        return path == "/" ? "index.html" : path.TrimStart('/');
    }

    /// <summary>
    /// Matching uses the lowercased extension, so .PNG maps like .png. A missing or unknown
    /// extension falls back to application/octet-stream.
    /// </summary>
    internal static string Mime(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".md" => "text/markdown; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".webp" => "image/webp",
        ".ttf" => "font/ttf",
        ".woff2" => "font/woff2",
        ".zip" => "application/zip",
        ".wasm" => "application/wasm",
        _ => "application/octet-stream",
    };
}
