using System.Text.Json.Serialization;

namespace SiteToestemming.Core;

/// <summary>
/// Publicatiecontract voor de versieclient.
/// </summary>
public sealed record UpdateManifest(
    int SchemaVersion,
    string Version,
    [property: JsonPropertyName("releasedAt")] DateTimeOffset ReleasedAtUtc,
    string InstallerUrl,
    [property: JsonPropertyName("sha256")] string InstallerSha256,
    string MinimumWindowsVersion,
    string ReleaseNotesUrl,
    string ReleaseNotes,
    string Signature);
