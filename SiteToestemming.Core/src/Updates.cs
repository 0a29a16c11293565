/*
 * Checks for an application update: it fetches a size-capped manifest over HTTPS, verifies its
 * fields and RSA signature, then downloads the installer the manifest names and checks its hash.
 * UpdateChecker reads the manifest from a fixed URI on the allowed host and passes the text to
 * UpdateManifestVerifier. The verifier's VerifiedUpdate carries the checked installer URI and its
 * lowercase SHA-256. VerifiedUpdateDownloader streams that URI into a temporary file, recomputes
 * the hash, and moves the file into place only when the hashes match. Each network stage rejects a
 * response whose final request URI is no longer HTTPS on the allowed host, and invalid input
 * surfaces as exceptions.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SiteToestemming.Core;

/// <summary>
/// A successfully verified manifest. IsNewer and IsCompatible are computed flags, so a record with
/// both set to false still describes a valid, signed manifest.
/// </summary>
public sealed record VerifiedUpdate(
    SemanticVersion Version,
    Uri InstallerUri,
    string InstallerSha256,
    DateTimeOffset ReleasedAtUtc,
    Version MinimumWindowsVersion,
    Uri ReleaseNotesUri,
    string ReleaseNotes,
    bool IsNewer,
    bool IsCompatible);

public sealed class UpdateManifestVerifier
{
    /// <summary>
    /// Case-insensitive matching is off, so property names must match the camelCase form exactly. A
    /// field spelled with different casing is not bound and keeps its default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly string _publicKeyPem;
    private readonly string _allowedHost;

    public UpdateManifestVerifier(string publicKeyPem, string allowedHost)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(publicKeyPem);
        ArgumentException.ThrowIfNullOrWhiteSpace(allowedHost);
        _publicKeyPem = publicKeyPem;
        // Whitespace and a trailing dot are stripped so that a fully qualified host setting
        // compares equal to the Uri.Host of a URL written without that dot.
        _allowedHost = allowedHost.Trim().TrimEnd('.');
    }

    public VerifiedUpdate Verify(string manifestJson, string currentVersion, Version? windowsVersion = null)
    {
        UpdateManifest manifest;
        try
        {
            // A JSON literal null deserializes to null and is reported as empty. Syntax or type
            // errors are rewrapped, so every manifest problem arrives as InvalidDataException.
            manifest = JsonSerializer.Deserialize<UpdateManifest>(manifestJson, JsonOptions)
                ?? throw new InvalidDataException("Het updatemanifest is leeg.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Het updatemanifest is ongeldig.", exception);
        }

        // Only schema 1 is accepted, because the field layout in CreateSigningPayload is tied to
        // it.
        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidDataException("Deze update-indeling wordt niet ondersteund.");
        }

        var version = SemanticVersion.Parse(manifest.Version);
        var current = SemanticVersion.Parse(currentVersion);
        // Both URLs must be absolute HTTPS, on exactly the allowed host, with no user-info part. A
        // subdomain of the allowed host fails the equality check.
        if (!Uri.TryCreate(manifest.InstallerUrl, UriKind.Absolute, out var installerUri)
            || installerUri.Scheme != Uri.UriSchemeHttps
            || !installerUri.Host.Equals(_allowedHost, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(installerUri.UserInfo))
        {
            throw new InvalidDataException("De update verwijst niet naar de vertrouwde downloadlocatie.");
        }
        if (!Uri.TryCreate(manifest.ReleaseNotesUrl, UriKind.Absolute, out var releaseNotesUri)
            || releaseNotesUri.Scheme != Uri.UriSchemeHttps
            || !releaseNotesUri.Host.Equals(_allowedHost, StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(releaseNotesUri.UserInfo))
        {
            throw new InvalidDataException("De update verwijst niet naar vertrouwde release-informatie.");
        }
        // Version.TryParse needs at least major.minor, so a bare "10" is rejected, as is any major
        // version below 10.
        if (!Version.TryParse(manifest.MinimumWindowsVersion, out var minimumWindowsVersion) || minimumWindowsVersion.Major < 10)
        {
            throw new InvalidDataException("De minimale Windows-versie is ongeldig.");
        }

        // The hash is trimmed and lowercased here and again in CreateSigningPayload, so the
        // signature check and the later download comparison both use the same form. For example,
        // 64 uppercase hex digits with surrounding spaces become 64 lowercase digits.
        var normalizedHash = manifest.InstallerSha256.Trim().ToLowerInvariant();
        if (normalizedHash.Length != 64 || normalizedHash.Any(character => !char.IsAsciiHexDigit(character)))
        {
            throw new InvalidDataException("De update bevat geen geldige SHA-256-controlewaarde.");
        }
        // The signing payload is newline-delimited, so a line break inside a field could shift
        // text into the next field. That would let a different manifest produce the same payload.
        RejectLineBreaks(manifest.Version, manifest.InstallerUrl, normalizedHash, manifest.MinimumWindowsVersion, manifest.ReleaseNotesUrl);
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(manifest.Signature);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("De updatehandtekening is ongeldig.", exception);
        }

        using var rsa = RSA.Create();
        try
        {
            // PEM text without a usable key raises ArgumentException, which is rewrapped like the
            // other failures.
            rsa.ImportFromPem(_publicKeyPem);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("De ingebouwde updatesleutel is ongeldig.", exception);
        }

        // The signature covers a canonical payload rebuilt from the parsed fields, not the raw
        // JSON bytes. Whitespace or property order in the manifest therefore does not affect
        // verification.
        var payload = System.Text.Encoding.UTF8.GetBytes(CreateSigningPayload(manifest));
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new InvalidDataException("De updatehandtekening klopt niet.");
        }

        // With no override, the running OS version is used. For example, 10.0.19045 against a
        // minimum of 10.0.22000 compares lower, so IsCompatible is false.
        var windows = windowsVersion ?? Environment.OSVersion.Version;
        return new VerifiedUpdate(
            version,
            installerUri,
            normalizedHash,
            manifest.ReleasedAtUtc,
            minimumWindowsVersion,
            releaseNotesUri,
            manifest.ReleaseNotes,
            version.CompareTo(current) > 0,
            windows.CompareTo(minimumWindowsVersion) >= 0);
    }

    /// <summary>
    /// Builds the exact text that is signed: eight fields in fixed order, each followed by \n. The
    /// release-notes body is replaced by its lowercase hex SHA-256, so free-form notes never enter
    /// the payload directly. ReleasedAtUtc uses the round-trip "O" format, so its offset and
    /// fractional seconds must match what was signed.
    /// </summary>
    public static string CreateSigningPayload(UpdateManifest manifest)
    {
        var notesDigest = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(manifest.ReleaseNotes))).ToLowerInvariant();
        return $"{manifest.SchemaVersion}\n{manifest.Version}\n{manifest.ReleasedAtUtc:O}\n{manifest.InstallerUrl}\n{manifest.InstallerSha256.Trim().ToLowerInvariant()}\n{manifest.MinimumWindowsVersion}\n{manifest.ReleaseNotesUrl}\n{notesDigest}\n";
    }

    private static void RejectLineBreaks(params string[] values)
    {
        // A single CR or LF in any of the values rejects the whole manifest.
        if (values.Any(value => value.Contains('\r') || value.Contains('\n')))
        {
            throw new InvalidDataException("Het updatemanifest bevat ongeldige tekens.");
        }
    }
}

public sealed class VerifiedUpdateDownloader
{
    /// <summary>
    /// 250 MiB (262,144,000 bytes). The cap is enforced both against the declared Content-Length
    /// and against the bytes actually read.
    /// </summary>
    private const long MaximumInstallerBytes = 250L * 1024 * 1024;

    private readonly HttpClient _httpClient;
    private readonly string _allowedHost;

    public VerifiedUpdateDownloader(HttpClient httpClient, string allowedHost)
    {
        _httpClient = httpClient;
        _allowedHost = allowedHost;
    }

    public async Task<string> DownloadAsync(VerifiedUpdate update, string destinationDirectory, CancellationToken cancellationToken = default)
    {
        // The linked source adds a 15-minute overall limit while still honouring the caller's
        // token. The parameter is replaced so every later await observes both.
        using var downloadTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        downloadTimeout.CancelAfter(TimeSpan.FromMinutes(15));
        cancellationToken = downloadTimeout.Token;
        Directory.CreateDirectory(destinationDirectory);
        // Only major, minor and patch form the name. For example, version 2.3.1 gives
        // SiteToestemming-2.3.1-setup.exe.
        var destination = Path.Combine(destinationDirectory, $"SiteToestemming-{update.Version.Major}.{update.Version.Minor}.{update.Version.Patch}-setup.exe");
        // Data goes to a .download sibling first, so the final name only appears once the file has
        // passed the hash check.
        var temporary = destination + ".download";

        try
        {
            // Completing on headers lets the redirect and size checks run before any of the body
            // is read.
            using var response = await _httpClient.GetAsync(update.InstallerUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            // After automatic redirects, RequestMessage.RequestUri holds the last requested URI.
            // This check therefore catches a redirect that leaves HTTPS or the allowed host.
            if (response.RequestMessage?.RequestUri is not { Scheme: "https" } finalUri
                || !finalUri.Host.Equals(_allowedHost, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("De download is doorgestuurd naar een onbekende locatie.");
            }
            // A missing Content-Length is null and does not match this pattern, so the streamed
            // byte count below is then the only limit.
            if (response.Content.Headers.ContentLength is > MaximumInstallerBytes)
            {
                throw new InvalidDataException("Het updatebestand is onverwacht groot.");
            }

            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = new FileStream(
                temporary,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                FileOptions.Asynchronous | FileOptions.WriteThrough))
            using (var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buffer = new byte[81920];
                long total = 0;
                while (true)
                {
                    var read = await input.ReadAsync(buffer, cancellationToken);
                    if (read == 0)
                    {
                        break;
                    }
                    total += read;
                    // The limit is checked before hashing and writing, so bytes past the cap are
                    // never written.
                    if (total > MaximumInstallerBytes)
                    {
                        throw new InvalidDataException("Het updatebestand is onverwacht groot.");
                    }
                    hasher.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                await output.FlushAsync(cancellationToken);
                var actual = Convert.ToHexString(hasher.GetHashAndReset()).ToLowerInvariant();
                // After verification, both sides are 64 lowercase ASCII hex characters.
                // FixedTimeEquals compares them without stopping early at the first differing
                // byte.
                if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(actual),
                    System.Text.Encoding.ASCII.GetBytes(update.InstallerSha256)))
                {
                    throw new InvalidDataException("De controlewaarde van het updatebestand klopt niet.");
                }
            }

            // This runs after the streams are disposed, so the temporary file is closed before it
            // is moved over any existing installer.
            File.Move(temporary, destination, overwrite: true);
            return destination;
        }
        catch
        {
            // Any failure removes the partial file, including cancellation, timeout, oversize or a
            // hash mismatch. File.Delete does nothing when the file was never created.
            File.Delete(temporary);
            throw;
        }
    }
}

public sealed class UpdateChecker
{
    /// <summary>
    /// 256 KiB (262,144 bytes) cap on the manifest text.
    /// </summary>
    private const int MaximumManifestBytes = 256 * 1024;

    private readonly HttpClient _httpClient;
    private readonly UpdateManifestVerifier _verifier;
    private readonly Uri _manifestUri;
    private readonly string _allowedHost;

    public UpdateChecker(HttpClient httpClient, UpdateManifestVerifier verifier, Uri manifestUri, string allowedHost)
    {
        _httpClient = httpClient;
        _verifier = verifier;
        _manifestUri = manifestUri;
        _allowedHost = allowedHost;
    }

    public async Task<VerifiedUpdate> CheckAsync(string currentVersion, CancellationToken cancellationToken = default)
    {
        // The configured URI is checked on every call, before any request is sent.
        if (_manifestUri.Scheme != Uri.UriSchemeHttps || !_manifestUri.Host.Equals(_allowedHost, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("De updatebron is niet vertrouwd.");
        }

        using var response = await _httpClient.GetAsync(_manifestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        if (response.RequestMessage?.RequestUri is not { Scheme: "https" } requestUri
            || !requestUri.Host.Equals(_allowedHost, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Het updatemanifest is doorgestuurd naar een onbekende locatie.");
        }
        if (response.Content.Headers.ContentLength is > MaximumManifestBytes)
        {
            throw new InvalidDataException("Het updatemanifest is onverwacht groot.");
        }
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
        using var memory = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                break;
            }
            // For example, with 260,000 bytes kept, a 16,384-byte read would reach 276,384 and is
            // rejected before it is written.
            if (memory.Length + read > MaximumManifestBytes)
            {
                throw new InvalidDataException("Het updatemanifest is onverwacht groot.");
            }
            memory.Write(buffer, 0, read);
        }
        // The body is decoded as UTF-8. With no windowsVersion passed, Verify judges compatibility
        // against the running OS.
        return _verifier.Verify(System.Text.Encoding.UTF8.GetString(memory.ToArray()), currentVersion);
    }
}
