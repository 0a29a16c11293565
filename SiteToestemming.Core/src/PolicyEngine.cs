/*
 * Turns a host name into an allow-or-block decision against the stored parent choices, and builds
 * the short parent-facing message shown after a choice is saved. Evaluate normalizes the host,
 * matches it to a catalog service, then checks explicit rules in a fixed order: service block,
 * domain block, service allow, domain allow. After that it applies category restrictions, first
 * from the catalog service and then from the domain category rules, and finally allows by default.
 * Every decision carries the child configuration revision and child account SID copied from the
 * state.
 */
namespace SiteToestemming.Core;

// Calm parent-facing message derived from a stored command result and freshly loaded status.
// No side effects.
public sealed record ParentFeedback(string Title, string Message, bool NeedsAttention)
{
    public static ParentFeedback Saved(string command, bool statusRead, ProtectionStatus? status, string? subject = null)
    {
        // A failed status read always needs attention, whatever the command was.
        if (!statusRead) return new("Keuze opgeslagen, status niet bereikbaar", "De wijziging is bevestigd, maar de nieuwe status kon niet worden gelezen. Controleer de bescherming; klik niet herhaaldelijk.", true);
        // For a repair, only an Active status counts as settled; a null status counts as not
        // Active.
        if (command == "repair")
            return status == ProtectionStatus.Active
                ? new("Controle afgerond", "De ingestelde bescherming is gecontroleerd. Test nieuwe apps en updates ook vanuit het kinderaccount.", false)
                : new("Bescherming vraagt nog aandacht", "Bekijk de melding bovenaan en de details in Instellingen en hulp. Voer niet meerdere herstelacties tegelijk uit.", true);
        // Commands prefixed "access-" get app instructions, and every other command gets website
        // instructions.
        var next = command.StartsWith("access-", StringComparison.Ordinal)
            ? "Meld het kind af en weer aan en test de app. Andere apps en websitekeuzes blijven behouden."
            : "Je keuze blijft bewaard. Laat je kind de website opnieuw laden; andere keuzes blijven behouden.";
        if (status != ProtectionStatus.Active) next += " De beschermingscontrole vraagt nog aandacht; bekijk de status bovenaan.";
        // The title names the subject only when it has visible text, and any status other than
        // Active, including null, sets NeedsAttention.
        return new(string.IsNullOrWhiteSpace(subject) ? "Keuze opgeslagen" : $"Keuze voor {subject} opgeslagen", next, status != ProtectionStatus.Active);
    }
}

public sealed class PolicyEngine
{
    private readonly ServiceCatalog _catalog;
    private readonly CategoryRuleSet _categoryRules;
    public PolicyEngine(ServiceCatalog catalog) : this(catalog, CategoryRuleSet.Empty) { }
    public PolicyEngine(ServiceCatalog catalog, CategoryRuleSet categoryRules) { _catalog = catalog; _categoryRules = categoryRules; }

    public PolicyDecision Evaluate(PolicyState state, string host)
    {
        var normalized = DomainNormalizer.NormalizeHost(host);
        var service = _catalog.Match(normalized);
        var serviceBlock = service is null ? null : FindServiceRule(state, service.Id, ExplicitRuleAction.Block);
        var domainBlock = FindMatchingRule(state, normalized, ExplicitRuleAction.Block);
        // A service block outranks a domain block, and when the service block is used the reported
        // key becomes "service:{id}".
        var block = serviceBlock ?? domainBlock;
        if (block is not null)
            return Build(state, false, DecisionReason.ExplicitBlock, normalized, service, service?.Category, serviceBlock is null ? block.Domain : $"service:{service!.Id}", service?.DisplayName ?? block.DisplayName);

        var serviceAllow = service is null ? null : FindServiceRule(state, service.Id, ExplicitRuleAction.Allow);
        var domainAllow = FindMatchingRule(state, normalized, ExplicitRuleAction.Allow);
        var allow = serviceAllow ?? domainAllow;
        if (allow is not null)
            return Build(state, true, DecisionReason.ExplicitAllow, normalized, service, service?.Category, serviceAllow is null ? allow.Domain : $"service:{service!.Id}", service?.DisplayName ?? allow.DisplayName);
        // A category missing from EnabledCategories defaults to true, meaning restricted. If the
        // service's category is switched off, the host can still be restricted through the domain
        // category rules below.
        if (service is { } restricted && state.EnabledCategories.GetValueOrDefault(restricted.Category, true))
            return Build(state, false, DecisionReason.RestrictedCategory, normalized, service, restricted.Category, $"service:{restricted.Id}", restricted.DisplayName);
        if (_categoryRules.Match(normalized) is { } domainCategory && state.EnabledCategories.GetValueOrDefault(domainCategory, true))
            return Build(state, false, DecisionReason.RestrictedCategory, normalized, null, domainCategory, $"domain:{normalized}", normalized);
        return Build(state, true, DecisionReason.DefaultAllow, normalized, service, service?.Category, $"domain:{normalized}", service?.DisplayName ?? normalized);
    }

    /// <summary>
    /// Builds the same "service:{id}" key that FindServiceRule looks up, so rules created here are
    /// found by Evaluate.
    /// </summary>
    public static ExplicitRule ServiceRule(ServiceDefinition service, ExplicitRuleAction action, DateTimeOffset changedAtUtc) => new($"service:{service.Id}", action, changedAtUtc, service.DisplayName);
    private static PolicyDecision Build(PolicyState state, bool allowed, DecisionReason reason, string host, ServiceDefinition? service, Category? category, string key, string displayName)
        => new(allowed, reason, host, service, category, key, displayName, state.ChildConfigurationRevision, state.ChildAccountSid);
    private static ExplicitRule? FindServiceRule(PolicyState state, string serviceId, ExplicitRuleAction action)
        => state.Rules.TryGetValue($"service:{serviceId}", out var rule) && rule.Action == action ? rule : null;

    /// <summary>
    /// Skips service-keyed rules and matches the host exactly or as a subdomain, where the leading
    /// "." stops "notyoutube.com" from matching "youtube.com". The longest domain wins, so for
    /// "m.youtube.com" a rule for "m.youtube.com" (13 characters) beats one for "youtube.com" (11
    /// characters).
    /// </summary>
    private static ExplicitRule? FindMatchingRule(PolicyState state, string host, ExplicitRuleAction action)
        => state.Rules.Values
            .Where(rule => !rule.Domain.StartsWith("service:", StringComparison.OrdinalIgnoreCase))
            .Where(rule => rule.Action == action)
            .Where(rule => host.Equals(rule.Domain, StringComparison.OrdinalIgnoreCase)
                        || host.EndsWith("." + rule.Domain, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(rule => rule.Domain.Length)
            .FirstOrDefault();
}
