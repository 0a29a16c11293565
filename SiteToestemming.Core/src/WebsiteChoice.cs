namespace SiteToestemming.Core;

/// <summary>
/// What a parent typed in the manual-rule card: a whole catalog service, or one website with its
/// subdomains. IsService picks the helper verb that Command returns.
/// </summary>
public sealed record WebsiteChoice(
    string Argument,
    string CheckHost,
    string Scope,
    string? SuggestedServiceName,
    bool IsService)
{
    public string Command(bool block) => (IsService ? "service-" : "manual-") + (block ? "block" : "allow");

    /// <summary>
    /// A service's display name or id (case-insensitive) gives a service choice; anything else
    /// must be a valid website. The suggestion is the matching service, or else the owner domain
    /// ("www.bbc.co.uk" gives "bbc.co.uk"), and Parse accepts it when it is typed back.
    /// </summary>
    public static WebsiteChoice Parse(string text)
    {
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0)
            throw new FormatException("Vul een website of dienst in, bijvoorbeeld voorbeeld.nl.");
        var catalog = new ServiceCatalog();
        var service = catalog.Services.FirstOrDefault(item =>
            item.DisplayName.Equals(trimmed, StringComparison.OrdinalIgnoreCase) ||
            item.Id.Equals(trimmed, StringComparison.OrdinalIgnoreCase));
        if (service is not null)
        {
            return new WebsiteChoice(service.Id, service.Domains[0],
                $"Geldt voor de hele dienst {service.DisplayName}: {string.Join(", ", service.Domains)} en hun subdomeinen.",
                null, true);
        }

        var host = DomainNormalizer.NormalizeManualRule(trimmed);
        if (DomainNormalizer.IsIpAddress(host))
            return new WebsiteChoice(host, host, $"Geldt alleen voor precies dit adres: {host}.", null, false);

        var owner = OwnerDomain(host);
        return new WebsiteChoice(host, host, $"Geldt voor {host} en alle subdomeinen daarvan.",
            catalog.Match(host)?.DisplayName ?? (owner == host ? null : owner), false);
    }

    /// <summary>
    /// The public suffix plus one label. The walk starts at the longest suffix, and a single label
    /// always counts as a suffix, so a match is always found.
    /// </summary>
    private static string OwnerDomain(string host)
    {
        var labels = host.Split('.');
        for (var index = 1; index < labels.Length; index++)
        {
            if (PublicSuffixGuard.IsPublicSuffix(string.Join('.', labels[index..])))
                return string.Join('.', labels[(index - 1)..]);
        }

        return host;
    }
}

public sealed record WebsiteCheckPresentation(string Title, string Explanation, bool NeedsPermission)
{
    public static WebsiteCheckPresentation Create(WebsiteCheckResult result)
    {
        var name = result.BlockingRuleName ?? result.DisplayName;
        var category = result.Category is { } value ? CategoryNames.ToDutch(value) : "een beperkte categorie";
        return result.Reason switch
        {
            DecisionReason.ExplicitBlock => new("Geblokkeerd door je eigen keuze",
                $"{name} staat bij Zelf geblokkeerd. Je kind kan om toestemming vragen.", !result.IsAllowed),
            DecisionReason.ExplicitAllow => new("Toegestaan door je eigen keuze",
                $"{name} staat bij Toegestaan.", !result.IsAllowed),
            DecisionReason.RestrictedCategory => new($"Beperkt: {category}",
                $"{result.DisplayName} valt onder {category}. Je kind moet eerst om toestemming vragen.", !result.IsAllowed),
            _ => new("Toegestaan",
                $"{result.DisplayName} valt niet onder een beperkte categorie of eigen blokkade.", !result.IsAllowed)
        };
    }
}
