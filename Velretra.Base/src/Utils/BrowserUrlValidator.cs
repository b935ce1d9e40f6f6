/*
 * Accepts a URL only when it parses as absolute with an http or https scheme; anything else
 * returns false.
 */
using System;

namespace Velretra.Base.Utils;

public static class BrowserUrlValidator
{
    public static bool IsAllowed(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
    }
}
