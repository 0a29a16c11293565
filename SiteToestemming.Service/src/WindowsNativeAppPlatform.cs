using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace SiteToestemming.Service;

/// <summary>
/// The legacy AppLocker start block through the AppLocker cmdlets of Windows PowerShell.
/// </summary>
sealed class WindowsNativeAppPlatform(ServiceOptions options) : INativeAppPlatform
{
    public NativePlatformState Read()
    {
        var policies = JsonSerializer.Deserialize<string[]>(PowerShell(
            "ConvertTo-Json -Compress @([string](Get-AppLockerPolicy -Local -Xml), [string](Get-AppLockerPolicy -Effective -Xml))"))!;
        using var service = new ServiceController("AppIDSvc");
        return new(policies[0], policies[1], service.Status == ServiceControllerStatus.Running, service.StartType == ServiceStartMode.Automatic);
    }

    public void Apply(string policyXml)
    {
        // The policy goes through a file in the protected data directory. Without -Merge it
        // replaces the local policy. AppLocker enforces nothing while AppIDSvc is stopped, so a
        // policy with rules also sets that service to start automatically and starts it.
        var file = Path.Combine(options.DataDirectory, "native-app-policy.apply.xml");
        File.WriteAllText(file, policyXml);
        try
        {
            PowerShell("Set-AppLockerPolicy -XmlPolicy $env:ST_POLICY" + (NativeAppPolicy.IsEmpty(policyXml) ? ""
                : "; sc.exe config AppIDSvc start= auto | Out-Null; if ($LASTEXITCODE) { throw 'AppIDSvc kon niet automatisch worden ingesteld.' }; Start-Service AppIDSvc"),
                ("ST_POLICY", file));
        }
        finally { File.Delete(file); }
    }

    /// <summary>
    /// Returns one AppLocker FileHash element per file, as New-AppLockerPolicy writes it; these
    /// are the identity rules NativeAppPolicy.Build puts into the deny rules.
    /// </summary>
    public IReadOnlyList<string> IdentifyFiles(IReadOnlyList<string> paths)
    {
        if (paths.Count == 0) return [];
        var policy = PowerShell("Get-AppLockerFileInformation -Path (ConvertFrom-Json $env:ST_PATHS) | New-AppLockerPolicy -RuleType Hash -Xml",
            ("ST_PATHS", JsonSerializer.Serialize(paths)));
        return XElement.Parse(policy).Descendants("FileHash").Select(hash => hash.ToString(SaveOptions.DisableFormatting)).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Data goes in through environment variables, never into the script text. Errors are written
    /// as plain text to stderr and end the run with exit code 1.
    /// </summary>
    private static string PowerShell(string script, params (string Name, string Value)[] environment)
    {
        var command = "$ErrorActionPreference='Stop';[Console]::OutputEncoding=[Text.UTF8Encoding]::new($false);try{" + script
            + "}catch{[Console]::Error.WriteLine($_.Exception.Message);exit 1}";
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
            ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes(command))])
        { RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, CreateNoWindow = true };
        foreach (var (name, value) in environment) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? output : throw new InvalidOperationException("Windows-appregels gaven een fout: " + error.Result.Trim());
    }
}
