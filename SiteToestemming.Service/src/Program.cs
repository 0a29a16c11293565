/*
 * Starts the Windows service host. A single "--initialize-installed-state" argument instead runs
 * the installed-state bootstrap and exits with its code. Otherwise the data directory is checked,
 * logging goes to a bounded file under it, the shared services are registered as singletons, and
 * the proxy and control-pipe workers run until the host stops.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Logging;
using SiteToestemming.Core;
using SiteToestemming.Service;

if (args.Length == 1 && args[0].Equals("--initialize-installed-state", StringComparison.OrdinalIgnoreCase))
    return InstalledStateBootstrap.Run();
var options = ServiceOptions.FromArgs(args);
// The default data directory goes through install validation, while a custom one only passes
// through DataDirectorySecurity.EnsureProtected. Both happen before the file logger is created in
// that folder.
if (options.UsesDefaultDataDirectory)
{
    InstalledStateBootstrap.ValidateForService(options.DataDirectory);
}
else DataDirectorySecurity.EnsureProtected(options.DataDirectory);
var builder = Host.CreateApplicationBuilder(args);
builder.Logging.AddProvider(new BoundedFileLoggerProvider(Path.Combine(options.DataDirectory, "logs", "service.log")));
builder.Services.AddWindowsService(windows => windows.ServiceName = "SiteToestemming");
builder.Services.AddSingleton(options);
builder.Services.AddSingleton<ServiceCatalog>();
// A factory is used, so the verified rule set loads from the "rules" folder beside the executable
// when it is first resolved.
builder.Services.AddSingleton<CategoryRuleSet>(_ => CategoryRuleSet.LoadVerified(Path.Combine(AppContext.BaseDirectory, "rules")));
builder.Services.AddSingleton<PolicyEngine>();
builder.Services.AddSingleton<TimeProvider>(TimeProvider.System);
builder.Services.AddSingleton<PolicyMutator>();
builder.Services.AddSingleton<IPolicyStore>(_ => new JsonPolicyStore(Path.Combine(options.DataDirectory, InstalledStateBootstrap.PolicyFileName)));
builder.Services.AddSingleton<HttpConnectProxy>();
builder.Services.AddSingleton<BlockedAttemptRegistry>();
builder.Services.AddSingleton<BrowserPolicyManager>();
builder.Services.AddSingleton<WindowsAccountValidator>();
builder.Services.AddSingleton<NativeAppManager>();
builder.Services.AddSingleton<AppInternetManager>();
builder.Services.AddSingleton<ProtectionHealthService>();
builder.Services.AddSingleton<ControlRequestDispatcher>();
builder.Services.AddHostedService<ProxyWorker>();
builder.Services.AddHostedService<ControlPipeWorker>();
// RunAsync returns only once the host shuts down, after which the process exits with 0.
await builder.Build().RunAsync();
return 0;
