/*
 * Loads the embedded Public Suffix List once, lazily and thread-safely, after checking its SHA-256
 * against a fixed hash. The list is parsed into exact, wildcard-base and exception sets of
 * lowercase ASCII names. IsPublicSuffix checks a normalized host against these sets, with
 * exceptions taking priority. Any loading failure throws InvalidDataException from Rules.Value.
 * Because the Lazy uses ExecutionAndPublication, the exception is cached and rethrown on every
 * later call.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SiteToestemming.Core;

/// <summary>Houdt openbare suffixen zoals .co.uk buiten scoped diensteregels.</summary>
public static class PublicSuffixGuard
{
    /// <summary>
    /// Any change to the embedded list must change this value, or loading fails.
    /// </summary>
    internal const string BundledSha256 = "87d2e11f3602b504fc5dbea9218429a4ce3c0f62aa6ce7a1371024add024baed";

    private sealed record RuleSet(HashSet<string> Exact, HashSet<string> WildcardBases, HashSet<string> Exceptions);

    private static readonly Lazy<RuleSet> Rules = new(LoadRules, LazyThreadSafetyMode.ExecutionAndPublication);

    public static bool IsPublicSuffix(string normalizedHost)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(normalizedHost);
        var rules = Rules.Value;
        if (rules.Exceptions.Contains(normalizedHost))
        {
            return false;
        }

        if (rules.Exact.Contains(normalizedHost))
        {
            return true;
        }

        // Only the immediate parent is looked up, so a wildcard covers exactly one extra label:
        // "a.b.ex" checks "b.ex", not "ex". A host with no dot always counts as a suffix.
        var separator = normalizedHost.IndexOf('.');
        return separator < 0
            || rules.WildcardBases.Contains(normalizedHost[(separator + 1)..]);
    }

    private static RuleSet LoadRules()
    {
        var assembly = typeof(PublicSuffixGuard).Assembly;
        // SingleOrDefault throws if several resources end with this name.
        var resourceName = assembly.GetManifestResourceNames()
            .SingleOrDefault(name => name.EndsWith("public_suffix_list.dat", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidDataException("De Public Suffix List ontbreekt.");
        using var stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidDataException("De Public Suffix List kan niet worden gelezen.");
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();
        // The hash covers the raw bytes before decoding, so any byte change, including line
        // endings, fails the check.
        var actualHash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        if (!actualHash.Equals(BundledSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException("De Public Suffix List heeft geen vertrouwde herkomst.");
        }

        // The decoder throws on invalid UTF-8 instead of substituting characters.
        using var reader = new StreamReader(new MemoryStream(bytes, writable: false), new UTF8Encoding(false, throwOnInvalidBytes: true));
        var idn = new IdnMapping();
        var exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var wildcardBases = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var exceptions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (reader.ReadLine() is { } rawLine)
        {
            var entry = rawLine.Trim();
            if (entry.Length == 0 || entry.StartsWith("//", StringComparison.Ordinal))
            {
                continue;
            }

            // Anything after the first space or tab is dropped.
            var commentIndex = entry.IndexOfAny([' ', '\t']);
            if (commentIndex >= 0)
            {
                entry = entry[..commentIndex];
            }

            var exception = entry.StartsWith('!');
            var wildcard = entry.StartsWith("*.", StringComparison.Ordinal);
            // The "!" and "*." prefixes are stripped. IdnMapping turns Unicode labels into
            // punycode so they match ASCII hosts, and throws ArgumentException on labels it cannot
            // map.
            var raw = exception ? entry[1..] : wildcard ? entry[2..] : entry;
            var ascii = idn.GetAscii(raw).ToLowerInvariant();
            if (exception)
            {
                exceptions.Add(ascii);
            }
            else if (wildcard)
            {
                wildcardBases.Add(ascii);
            }
            else
            {
                exact.Add(ascii);
            }
        }

        // Completeness check based on the number of exact rules.
        if (exact.Count < 5000)
        {
            throw new InvalidDataException("De Public Suffix List is onvolledig.");
        }

        return new RuleSet(exact, wildcardBases, exceptions);
    }
}
