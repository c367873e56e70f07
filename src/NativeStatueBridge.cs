/*
 * Maps an HTTPS statue image address on the default port, with no user info and a numeric .png
 * path, to the configured API under "/statue" and keeps its query. Anything else, or an empty API,
 * gives null.
 */
using System;
using System.Text.RegularExpressions;

internal static class NativeStatueBridge
{
    internal static string ImageUrl(string api, string original)
    {
        if (string.IsNullOrEmpty(api) || !Uri.TryCreate(original, UriKind.Absolute, out var uri) ||
            uri.Scheme != "https" || !uri.IsDefaultPort ||
            !string.Equals(uri.Host, "statue.aq.com", StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !Regex.IsMatch(uri.AbsolutePath, "^/[0-9]+\\.png$"))
            return null;
        return api.TrimEnd('/') + "/statue" + uri.AbsolutePath + uri.Query;
    }
}
