using System.Security.Cryptography;

namespace SiteToestemming.Core;

/// <summary>
/// Domain lists per category, read from a folder with one "Category.txt" per category (one
/// domain a line, "#" starts a comment) and a SHA256SUMS file in sha256sum format that lists
/// every one of them.
/// </summary>
public sealed class CategoryRuleSet
{
    private readonly Dictionary<string, Category> _domains;

    private CategoryRuleSet(Dictionary<string, Category> domains) => _domains = domains;

    public static CategoryRuleSet Empty { get; } = new(new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// The host itself or its nearest listed parent domain decides, so the longest listed domain
    /// wins: "a.example.com" matches "example.com" but "badexample.com" does not.
    /// </summary>
    public Category? Match(string normalizedHost)
    {
        for (var candidate = normalizedHost; ;)
        {
            if (_domains.TryGetValue(candidate, out var category))
                return category;
            var separator = candidate.IndexOf('.');
            if (separator < 0)
                return null;
            candidate = candidate[(separator + 1)..];
        }
    }

    public static CategoryRuleSet LoadVerified(string directory)
    {
        var sumsPath = Path.Combine(directory, "SHA256SUMS");
        if (!File.Exists(sumsPath))
            throw new InvalidDataException("De controlelijst van de categorielijsten ontbreekt.");
        var expected = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var line in File.ReadAllLines(sumsPath).Where(line => line.Trim().Length > 0))
        {
            // sha256sum writes "<hash>  <name>", or "<hash> *<name>" in binary mode.
            var parts = line.Split(' ', 2);
            if (parts.Length != 2)
                throw new InvalidDataException("De controlelijst van de categorielijsten is ongeldig.");
            expected[parts[1].TrimStart(' ', '*')] = parts[0].ToLowerInvariant();
        }

        var domains = new Dictionary<string, Category>(StringComparer.OrdinalIgnoreCase);
        foreach (var category in Enum.GetValues<Category>())
        {
            var name = category + ".txt";
            var path = Path.Combine(directory, name);
            if (!File.Exists(path))
                throw new InvalidDataException($"De categorielijst {name} ontbreekt.");
            if (!expected.TryGetValue(name, out var hash))
                throw new InvalidDataException($"De categorielijst {name} staat niet in de controlelijst.");
            var bytes = File.ReadAllBytes(path);
            if (Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != hash)
                throw new InvalidDataException($"De categorielijst {name} is gewijzigd.");

            using var reader = new StringReader(System.Text.Encoding.UTF8.GetString(bytes));
            while (reader.ReadLine() is { } raw)
            {
                var entry = raw.Split('#', 2)[0].Trim();
                if (entry.Length == 0)
                    continue;
                try
                {
                    if (DomainNormalizer.NormalizeManualRule(entry) != entry.ToLowerInvariant())
                        throw new FormatException(entry);
                }
                catch (FormatException exception)
                {
                    throw new InvalidDataException($"De categorielijst {name} bevat een ongeldig domein: {entry}", exception);
                }
                domains[entry] = category;
            }
        }

        return new CategoryRuleSet(domains);
    }
}
