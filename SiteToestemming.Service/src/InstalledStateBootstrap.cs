using SiteToestemming.Core;

namespace SiteToestemming.Service;

/// <summary>
/// The installer's one-time preparation of the default data directory, and the check the
/// service makes of it at every start.
/// </summary>
public static class InstalledStateBootstrap
{
    internal const string PolicyFileName = "policy.json";

    public static int Run()
    {
        try
        {
            var directory = ServiceOptions.DefaultDataDirectory;
            DataDirectorySecurity.EnsureProtected(directory);
            // Reading a missing policy writes the default one and its backup; the protected
            // directory passes its rules on to them.
            new JsonPolicyStore(Path.Combine(directory, PolicyFileName)).Read();
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("SiteToestemming kon de gegevensmap niet voorbereiden: " + exception.Message);
            return 1;
        }
    }

    public static void ValidateForService(string dataDirectory)
    {
        if (!Directory.Exists(dataDirectory) || !File.Exists(Path.Combine(dataDirectory, PolicyFileName)))
            throw new InvalidOperationException("De gegevensmap van SiteToestemming ontbreekt of is onvolledig. Voer de installer opnieuw uit.");
        DataDirectorySecurity.RejectReparsePoints(dataDirectory);
        DataDirectorySecurity.EnsureProtected(dataDirectory);
    }
}
