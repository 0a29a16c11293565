namespace SiteToestemming.Service;

/// <summary>
/// Start options. Only "--data-directory &lt;path&gt;" is read here; the default is
/// %ProgramData%\SiteToestemming, the folder the installer prepares.
/// </summary>
public sealed record ServiceOptions
{
    public const int DefaultProxyPort = 18080;

    public static string DefaultDataDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SiteToestemming");

    public string DataDirectory { get; init; } = DefaultDataDirectory;

    /// <summary>
    /// The loopback port the filtering proxy listens on; 0 lets the system choose one.
    /// </summary>
    public int ProxyPort { get; init; } = DefaultProxyPort;

    public bool UsesDefaultDataDirectory => string.Equals(
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(DataDirectory)),
        Path.TrimEndingDirectorySeparator(Path.GetFullPath(DefaultDataDirectory)),
        StringComparison.OrdinalIgnoreCase);

    public static ServiceOptions FromArgs(string[] args)
    {
        var options = new ServiceOptions();
        for (var index = 0; index < args.Length; index++)
        {
            if (!args[index].Equals("--data-directory", StringComparison.OrdinalIgnoreCase))
                continue;
            if (index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]))
                throw new ArgumentException("Na --data-directory hoort een map.");
            options = options with { DataDirectory = Path.GetFullPath(args[++index]) };
        }

        return options;
    }
}
