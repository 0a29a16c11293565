using SiteToestemming.Core;

namespace SiteToestemming.Service;

/// <summary>
/// Windows side of the internet block: the child's app files and this service's own filter group.
/// </summary>
internal interface IAppNetworkPlatform
{
    IReadOnlyList<string> Discover(NativeAppDefinition app, string childSid);
    byte[] Identify(string path);
    IReadOnlyList<AppNetworkFilter> Read();
    void Replace(IReadOnlyList<AppNetworkFilter> expected, IReadOnlyList<AppNetworkFilter> desired);
}

/// <summary>
/// Windows side of the legacy AppLocker start block.
/// </summary>
internal interface INativeAppPlatform
{
    NativePlatformState Read();
    void Apply(string policyXml);
    IReadOnlyList<string> IdentifyFiles(IReadOnlyList<string> paths);
}

/// <summary>
/// Policies are AppLocker XML; the flags describe the Application Identity service (AppIDSvc).
/// </summary>
internal sealed record NativePlatformState(string LocalPolicy, string EffectivePolicy, bool ServiceRunning, bool ServiceAutomatic);

/// <summary>
/// Windows side of the file-based start block. Security is the DACL as SDDL.
/// </summary>
internal interface IFileAppPlatform
{
    IReadOnlyList<string> Discover(NativeAppDefinition app, string childSid);
    AppFileSnapshot Capture(string path);
    /// <summary>
    /// The given security plus a deny ACE for the child: execute, and read too when denyRead.
    /// </summary>
    string Block(string security, string childSid, bool denyRead);
    /// <summary>
    /// Writes the security only while the path still holds the file with this identity.
    /// </summary>
    void Write(string path, AppFileIdentity identity, string security);
}
