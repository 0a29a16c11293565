/*
 * Holds the allow or block decision for one host, with its reason and policy revision.
 */
namespace SiteToestemming.Core;

public sealed record WebsiteCheckResult(
    string Host,
    string DisplayName,
    bool IsAllowed,
    DecisionReason Reason,
    Category? Category,
    string? BlockingRuleName = null,
    long PolicyRevision = 0);
