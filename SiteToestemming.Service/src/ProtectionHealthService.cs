using System.Reflection;
using SiteToestemming.Core;

namespace SiteToestemming.Service;

/// <summary>
/// One health item per part of the protection. Each part is checked on its own, so one failing
/// check gives one unhealthy item instead of no status at all.
/// </summary>
public sealed class ProtectionHealthService(
    IPolicyStore store,
    HttpConnectProxy proxy,
    BrowserPolicyManager browserPolicies,
    NativeAppManager nativeApps,
    AppInternetManager appInternet)
{
    /// <summary>
    /// The service's informational version without build metadata: "1.2.0+abc" gives "1.2.0".
    /// </summary>
    public string Version { get; } = typeof(ProtectionHealthService).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+', 2)[0] ?? "0.0.0";

    public ProtectionHealth Evaluate()
    {
        string? child = null;
        HealthItem[] items =
        [
            Check("childAccount", "Kinderaccount", () =>
            {
                child = store.Read().ChildAccountSid;
                return string.IsNullOrWhiteSpace(child)
                    ? new("childAccount", false, "Er is nog geen kinderaccount gekozen.")
                    : new("childAccount", true, "Het kinderaccount is gekozen.");
            }),
            Check("proxy", "Websitefilter", () => proxy.Endpoint is { } endpoint
                ? new("proxy", true, $"Het websitefilter werkt op {endpoint}.")
                : new("proxy", false, "Het websitefilter werkt niet. Kies Controleren en herstellen of start de computer opnieuw.")),
            Check("browserPolicies", "Browserinstellingen", () => string.IsNullOrWhiteSpace(child)
                ? new("browserPolicies", false, "Browserinstellingen wachten op de keuze van een kinderaccount.")
                : browserPolicies.IsApplied(child)
                    ? new("browserPolicies", true, "Chrome, Edge en Firefox van het kinderaccount gebruiken het websitefilter.")
                    : new("browserPolicies", false, "De browserinstellingen van het kinderaccount zijn niet compleet. Kies Controleren en herstellen.")),
            Check("nativeApps", "Appblokkade", nativeApps.EvaluateInBackground),
            Check("appInternet", "Internet-appblokkade", appInternet.EvaluateInBackground),
        ];

        var (status, summary) = items.All(item => item.IsHealthy)
            ? (ProtectionStatus.Active, "Bescherming actief")
            : !items[0].IsHealthy
                ? (ProtectionStatus.NotProtected, "Niet beschermd: kies het kinderaccount")
                : !items[1].IsHealthy
                    ? (ProtectionStatus.NotProtected, "Niet beschermd: het websitefilter werkt niet")
                    : (ProtectionStatus.Partial, "Bescherming vraagt aandacht");
        return new ProtectionHealth(status, summary, items);
    }

    private static HealthItem Check(string id, string part, Func<HealthItem> check)
    {
        try
        {
            return check();
        }
        catch (Exception exception)
        {
            return new HealthItem(id, false, $"{part} niet bevestigd: {exception.Message}");
        }
    }
}
