/*
 * Holds the download host, a second accepted host, and the release and update-manifest addresses
 * built from the first. IsReleaseHost accepts either host, ignoring case.
 */
namespace SiteToestemming.Core;

/// <summary>Centrale productlocatie voor downloads en de updatecontrole.</summary>
public static class ProductDistribution
{
    public const string Host = "downloads.example";
    public const string LegacyHost = "legacy-downloads.example";
    public const string Website = "https://" + Host;
    public const string ReleaseBaseUrl = Website + "/site-toestemming/releases";

    /// <summary>
    /// Each access builds a new Uri.
    /// </summary>
    public static Uri ManifestUri => new(Website + "/site-toestemming/latest.json");

    public static bool IsReleaseHost(string host) =>
        host.Equals(Host, StringComparison.OrdinalIgnoreCase) || host.Equals(LegacyHost, StringComparison.OrdinalIgnoreCase);
}
