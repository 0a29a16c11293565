/*
 * Applies a parent's choices to a PolicyState: blocked visits become pending permission requests,
 * and allow or block rules are written for catalogued services or normalized hosts. The mutator
 * can also deny requests, toggle categories and store manual rules. Each method that succeeds
 * increments state.Revision after its changes. Rule keys come in two forms: "service:" followed by
 * a catalogue id, or a domain that may carry a "domain:" prefix. CreateOrRefreshRequest only
 * accepts a decision whose child account and configuration revision still match the state.
 */
namespace SiteToestemming.Core;

/// <summary>
/// The child fields default to 0 and null, so a blocked decision built without them always fails
/// the account check in CreateOrRefreshRequest.
/// </summary>
public sealed record PolicyDecision(
    bool IsAllowed,
    DecisionReason Reason,
    string NormalizedHost,
    ServiceDefinition Service,
    Category? Category,
    string RequestKey,
    string DisplayName,
    long ChildConfigurationRevision = 0,
    string ChildAccountSid = null);

public sealed class PolicyMutator
{
    /// <summary>
    /// Once the request map holds this many entries, the entry with the oldest LastRequestedAtUtc
    /// is evicted before a new one is added.
    /// </summary>
    private const int MaximumStoredRequests = 500;
    private readonly ServiceCatalog _catalog;
    private readonly TimeProvider _timeProvider;

    public PolicyMutator(ServiceCatalog catalog, TimeProvider timeProvider)
    {
        _catalog = catalog;
        _timeProvider = timeProvider;
    }

    /// <summary>
    /// Returns true only when a new request entry is stored. It returns false for allowed decisions
    /// and for refreshes of a matching existing request.
    /// </summary>
    public bool CreateOrRefreshRequest(PolicyState state, PolicyDecision decision)
    {
        if (decision.IsAllowed)
        {
            return false;
        }

        // Throws when the state has no child selected, or when the decision was evaluated for
        // another child or an older configuration revision.
        if (string.IsNullOrWhiteSpace(state.ChildAccountSid)
            || !state.ChildAccountSid.Equals(decision.ChildAccountSid, StringComparison.OrdinalIgnoreCase)
            || state.ChildConfigurationRevision != decision.ChildConfigurationRevision)
        {
            throw new InvalidOperationException("Het geblokkeerde bezoek hoort niet meer bij het gekozen kinderaccount.");
        }

        var now = _timeProvider.GetUtcNow();
        if (state.Requests.TryGetValue(decision.RequestKey, out var existing))
        {
            // A stored request from another child or revision is dropped and recreated below as
            // new. A matching one is refreshed and reset to Pending, even if it had been denied.
            if (!state.ChildAccountSid.Equals(existing.ChildAccountSid, StringComparison.OrdinalIgnoreCase)
                || state.ChildConfigurationRevision != existing.ChildConfigurationRevision)
            {
                state.Requests.Remove(decision.RequestKey);
            }
            else
            {
                state.Requests[decision.RequestKey] = existing with { LastRequestedAtUtc = now, Status = RequestStatus.Pending };
                state.Revision++;
                return false;
            }
        }

        // The stale entry under this key was already removed, so a refresh never evicts an
        // unrelated request. With 500 entries, one is removed and the count returns to 500 after
        // the add.
        if (state.Requests.Count >= MaximumStoredRequests)
        {
            var oldest = state.Requests.Values.MinBy(request => request.LastRequestedAtUtc);
            if (oldest is not null)
            {
                state.Requests.Remove(oldest.Key);
            }
        }

        // Both timestamp arguments get the same now, and the request is tied to the current child
        // and revision.
        state.Requests[decision.RequestKey] = new PermissionRequest(
            decision.RequestKey,
            decision.DisplayName,
            decision.NormalizedHost,
            decision.Category,
            now,
            now,
            RequestStatus.Pending,
            state.ChildAccountSid,
            state.ChildConfigurationRevision);

        state.Revision++;
        return true;
    }

    /// <summary>
    /// A service key is kept as the rule key. A domain key is stripped of "domain:" and normalized
    /// before use as the rule key. The request is removed under the key exactly as passed.
    /// </summary>
    public void Allow(PolicyState state, string key)
    {
        var now = _timeProvider.GetUtcNow();
        var serviceId = GetServiceId(key);
        if (serviceId is not null)
        {
            var service = _catalog.FindById(serviceId) ?? throw new InvalidOperationException("Onbekende dienst.");
            state.Rules[key] = PolicyEngine.ServiceRule(service, ExplicitRuleAction.Allow, now);
        }
        else
        {
            var host = NormalizeDomainKey(key);
            state.Rules[host] = new ExplicitRule(host, ExplicitRuleAction.Allow, now, host);
        }

        state.Requests.Remove(key);
        state.Revision++;
    }

    /// <summary>
    /// displayName only applies to domain rules and falls back to the normalized host. Service
    /// rules take their name from PolicyEngine.ServiceRule.
    /// </summary>
    public void Block(PolicyState state, string key, string displayName = null)
    {
        var now = _timeProvider.GetUtcNow();
        var serviceId = GetServiceId(key);
        if (serviceId is not null)
        {
            var service = _catalog.FindById(serviceId) ?? throw new InvalidOperationException("Onbekende dienst.");
            state.Rules[key] = PolicyEngine.ServiceRule(service, ExplicitRuleAction.Block, now);
        }
        else
        {
            var host = NormalizeDomainKey(key);
            state.Rules[host] = new ExplicitRule(host, ExplicitRuleAction.Block, now, displayName ?? host);
        }

        state.Requests.Remove(key);
        state.Revision++;
    }

    /// <summary>
    /// Resolves the same storage key that Allow uses, requires an existing Allow rule there, and
    /// overwrites it through Block while keeping its display name.
    /// </summary>
    public void RevokeAllow(PolicyState state, string key)
    {
        var storageKey = GetServiceId(key) is null ? NormalizeDomainKey(key) : key;
        if (!state.Rules.TryGetValue(storageKey, out var rule) || rule.Action != ExplicitRuleAction.Allow)
        {
            throw new InvalidOperationException("Deze website is niet toegestaan.");
        }

        Block(state, storageKey, rule.DisplayName);
    }

    /// <summary>
    /// The request stays stored with status Denied. A later blocked visit by the same child and
    /// revision refreshes it back to Pending.
    /// </summary>
    public void DenyRequest(PolicyState state, string key)
    {
        if (!state.Requests.TryGetValue(key, out var request))
        {
            throw new InvalidOperationException("Het verzoek bestaat niet meer.");
        }

        state.Requests[key] = request with { Status = RequestStatus.Denied };
        state.Revision++;
    }

    public void SetCategory(PolicyState state, Category category, bool enabled)
    {
        state.EnabledCategories[category] = enabled;
        state.Revision++;
    }

    /// <summary>
    /// Unlike Allow and Block, this leaves pending requests untouched.
    /// </summary>
    public void SetManualRule(PolicyState state, string input, ExplicitRuleAction action)
    {
        var host = DomainNormalizer.NormalizeManualRule(input);
        var now = _timeProvider.GetUtcNow();
        state.Rules[host] = new ExplicitRule(host, action, now, host);
        state.Revision++;
    }

    /// <summary>
    /// Enum.IsDefined rejects integers cast to ExplicitRuleAction that are outside its members. The
    /// catalogue lookup runs before Allow or Block, so an unknown id surfaces as ArgumentException.
    /// </summary>
    public void SetServiceRule(PolicyState state, string serviceId, ExplicitRuleAction action)
    {
        if (!Enum.IsDefined(action))
        {
            throw new ArgumentException("Kies toestaan of blokkeren.");
        }

        var service = _catalog.FindById(serviceId) ?? throw new ArgumentException("Deze dienst wordt niet herkend.");
        if (action == ExplicitRuleAction.Allow)
        {
            Allow(state, "service:" + service.Id);
            return;
        }

        Block(state, "service:" + service.Id);
    }

    /// <summary>
    /// The prefix match ignores case, so "Service:abc" yields "abc". Keys without the prefix return
    /// null.
    /// </summary>
    private static string GetServiceId(string key) =>
        key.StartsWith("service:", StringComparison.OrdinalIgnoreCase) ? key["service:".Length..] : null;

    /// <summary>
    /// For example, "domain:X" and "X" both normalize the host part "X".
    /// </summary>
    private static string NormalizeDomainKey(string key)
    {
        var host = key.StartsWith("domain:", StringComparison.OrdinalIgnoreCase)
            ? key["domain:".Length..]
            : key;
        return DomainNormalizer.NormalizeManualRule(host);
    }
}
