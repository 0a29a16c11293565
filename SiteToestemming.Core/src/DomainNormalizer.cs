using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace SiteToestemming.Core;

public static partial class DomainNormalizer
{
    private static readonly IdnMapping Idn = new();

    [GeneratedRegex("^[a-z0-9]([a-z0-9-]{0,61}[a-z0-9])?$")]
    private static partial Regex Label();

    /// <summary>
    /// For hosts the proxy sees: trimmed, lower-cased, without a trailing dot or IPv6 brackets,
    /// international names as punycode. IP addresses keep their own form.
    /// </summary>
    public static string NormalizeHost(string host)
    {
        var value = (host ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
        if (value.StartsWith('[') && value.EndsWith(']'))
            value = value[1..^1];
        if (value.Length == 0)
            throw new FormatException("Vul een website in.");
        if (IsIpAddress(value))
            return IPAddress.Parse(value).ToString();
        try
        {
            return Idn.GetAscii(value).ToLowerInvariant();
        }
        catch (ArgumentException exception)
        {
            throw new FormatException("Dit is geen geldig websiteadres.", exception);
        }
    }

    /// <summary>
    /// Accepts a host or a URL as a parent types it and returns the host a rule is stored under.
    /// Scheme, user info, port, path and query are dropped. An IP address stays an exact host;
    /// a public suffix such as "com" or "co.uk" is refused, since a rule on it would cover
    /// unrelated sites.
    /// </summary>
    public static string NormalizeManualRule(string input)
    {
        var text = (input ?? string.Empty).Trim();
        if (text.Length == 0)
            throw new FormatException("Vul een website in, bijvoorbeeld voorbeeld.nl.");
        // A bare IPv6 address is no URL; an IP address, with or without brackets, is its own host.
        if (IsIpAddress(text))
            return NormalizeHost(text);
        var schemeEnd = text.IndexOf("://", StringComparison.Ordinal);
        var candidate = schemeEnd > 0 && Uri.CheckSchemeName(text[..schemeEnd]) ? text : "http://" + text;
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            throw new FormatException("Dit is geen geldig websiteadres. Typ bijvoorbeeld voorbeeld.nl.");

        var host = NormalizeHost(uri.Host);
        if (IsIpAddress(host))
            return host;
        if (host.Length > 253 || host.Split('.').Any(label => !Label().IsMatch(label)))
            throw new FormatException("Dit is geen geldig websiteadres. Typ bijvoorbeeld voorbeeld.nl.");
        if (PublicSuffixGuard.IsPublicSuffix(host))
            throw new FormatException($"{host} is een algemene domeinextensie en geen website. Typ de website zelf, bijvoorbeeld voorbeeld.{host}.");
        return host;
    }

    internal static bool IsIpAddress(string host) => IPAddress.TryParse(host, out _);
}
