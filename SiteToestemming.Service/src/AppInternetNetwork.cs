/*
 * Records pairing the app network filters and choice strings from before and after a change.
 */
namespace SiteToestemming.Service;

internal sealed record AppNetworkFilter(Guid Key, Guid Layer, string ChildSid, byte[] AppId);

internal sealed record AppNetworkTransaction(
    string BeforeChoices,
    string AfterChoices,
    IReadOnlyList<AppNetworkFilter> Before,
    IReadOnlyList<AppNetworkFilter> After);
