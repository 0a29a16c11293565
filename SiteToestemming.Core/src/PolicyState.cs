/*
 * Holds the persisted parent configuration that PolicyEngine reads: category switches, explicit
 * rules keyed by domain or "service:{id}", requests, app permissions and browser policy backups.
 */
namespace SiteToestemming.Core;

public sealed class PolicyState
{
    public string? ChildAccountSid { get; set; }

    public long Revision { get; set; }
    /// <summary>
    /// Copied into every PolicyDecision together with ChildAccountSid.
    /// </summary>
    public long ChildConfigurationRevision { get; set; }

    public int SchemaVersion { get; set; } = 6;

    /// <summary>
    /// All four categories start switched on, and PolicyEngine also treats any category absent from
    /// the map as switched on.
    /// </summary>
    public Dictionary<Category, bool> EnabledCategories { get; set; } = new()
    {
        [Category.Games] = true,
        [Category.SocialMedia] = true,
        [Category.VideoStreaming] = true,
        [Category.AdultContent] = true,
    };

    /// <summary>
    /// Keys are compared case-insensitively, so "service:X" and "Service:x" refer to the same rule.
    /// </summary>
    public Dictionary<string, ExplicitRule> Rules { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, ExplicitRule> QuarantinedRules { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, PermissionRequest> Requests { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike the rule and request maps, app keys here are compared case-sensitively.
    /// </summary>
    public Dictionary<string, NativeAppPermission> NativeApps { get; set; }
        = new(StringComparer.Ordinal);

    public Dictionary<string, AppInternetPermission> AppInternetRules { get; set; }
        = new(StringComparer.Ordinal);

    public Dictionary<string, BrowserPolicyBackup> BrowserPolicyBackups { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

public sealed record ExplicitRule(
    string Domain,
    ExplicitRuleAction Action,
    DateTimeOffset ChangedAtUtc,
    string DisplayName);

/// <summary>
/// Records whether the value and its key existed beforehand, along with the previous value,
/// security descriptor and value kind.
/// </summary>
public sealed record BrowserPolicyBackup(
    bool ValueExisted,
    string? PreviousValue,
    bool KeyExisted = false,
    string? PreviousSecurityDescriptor = null,
    int? PreviousValueKind = null);

public sealed record PermissionRequest(
    string Key,
    string DisplayName,
    string Domain,
    Category? Category,
    DateTimeOffset FirstRequestedAtUtc,
    DateTimeOffset LastRequestedAtUtc,
    RequestStatus Status,
    string? ChildAccountSid = null,
    long ChildConfigurationRevision = 0);
