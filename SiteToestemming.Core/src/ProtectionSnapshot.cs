/*
 * Immutable records that describe protection state: a snapshot gathers category toggles, pending
 * requests, allowed and blocked rules, the last blocked attempt and an overall health built from
 * individual checks.
 */
namespace SiteToestemming.Core;

public sealed record HealthItem(string Id, bool IsHealthy, string DutchMessage);

public sealed record ProtectionHealth(ProtectionStatus Status, string DutchSummary, IReadOnlyList<HealthItem> Items);

/// <summary>
/// Category is nullable, so an attempt may have no category.
/// </summary>
public sealed record BlockedAttempt(string Key, string DisplayName, string Domain, Category? Category, DateTimeOffset LastSeenAtUtc);

/// <summary>
/// The last three lists default to null, not empty, when omitted.
/// </summary>
public sealed record ProtectionSnapshot(
    string Version,
    long Revision,
    string ChildAccountSid,
    IReadOnlyDictionary<Category, bool> EnabledCategories,
    IReadOnlyList<PermissionRequest> PendingRequests,
    IReadOnlyList<ExplicitRule> AllowedRules,
    IReadOnlyList<ExplicitRule> BlockedRules,
    BlockedAttempt? LastBlockedAttempt,
    ProtectionHealth Health,
    IReadOnlyList<ExplicitRule>? QuarantinedRules = null,
    IReadOnlyList<NativeAppPermission>? NativeApps = null,
    IReadOnlyList<AppInternetPermission>? AppInternetRules = null);
