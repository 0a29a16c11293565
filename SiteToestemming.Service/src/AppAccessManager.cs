/*
 * Applies an app block or unblock in two separate steps: first the native app rule, then the
 * internet rule. Before each step, the policy store is read again to confirm that the child
 * account SID and configuration revision still match the state read at the start. If a step fails
 * with one of the expected exception types, the failure is collected and the other step still
 * runs. Any collected failures are then raised together as one exception, so a half-applied change
 * is reported. AddExecutable follows the same pattern, registering the native executable before
 * the network rule.
 */
using SiteToestemming.Core;

namespace SiteToestemming.Service;

internal sealed class AppAccessManager(
    IPolicyStore store,
    NativeAppManager native,
    AppInternetManager network)
{
    public void SetBlocked(string id, bool blocked)
    {
        var state = store.Read();
        var preset = NativeAppCatalog.Find(id);
        var app = state.NativeApps.GetValueOrDefault(id);
        var internet = state.AppInternetRules.GetValueOrDefault(id);
        // The "all" id may only be unblocked. Any other id must be a catalog preset or already
        // appear in the stored native or internet rules.
        if (id == "all" && blocked || id != "all" && preset is null && app is null && internet is null)
            throw new ArgumentException("Kies een bekende of eerder toegevoegde app.");
        var failures = new List<Exception>();
        Attempt(() =>
        {
            RequireSameChild(state);
            // An id known only through an internet rule gets no native unblock. On block, a native
            // rule is added only if that internet rule lists exactly one executable, so a rule
            // with two executables adds none.
            if (id == "all" || preset is not null || app is not null) native.SetBlocked(id, blocked);
            else if (blocked)
            {
                var executables = internet?.Executables;
                if (executables is { Count: 1 }) native.AddExecutable(executables[0]);
            }
        }, failures);
        Attempt(() =>
        {
            RequireSameChild(state);
            if (!blocked)
            {
                // Unblocking skips the network manager for an id that has only a native rule.
                if (id == "all" || preset is not null || internet is not null) network.SetBlocked(id, false);
                return;
            }
            // Presets use the conditional network block. Otherwise an .exe path from the native
            // rule is registered for the app, and failing that an existing internet rule is
            // switched on.
            if (preset is not null) { network.SetBlockedIfAvailable(id); return; }
            var path = app?.ExecutablePath;
            if (path is not null && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                network.AddExecutableForApp(path, id);
            else if (internet is not null) network.SetBlocked(id, true);
        }, failures);
        ThrowIfIncomplete(failures);
    }

    public void AddExecutable(string path)
    {
        var before = store.Read();
        native.AddExecutable(path);
        var full = Path.GetFullPath(path);
        // Single requires exactly one stored app with this full path, compared case-insensitively.
        // It runs outside Attempt, so a miss throws at once instead of being collected.
        var app = store.Read().NativeApps.Values.Single(item =>
            string.Equals(item.ExecutablePath, full, StringComparison.OrdinalIgnoreCase));
        var failures = new List<Exception>();
        if (full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            Attempt(() =>
            {
                // The comparison is against the state read before the native add, not after it.
                RequireSameChild(before);
                network.AddExecutableForApp(full, app.Id);
            }, failures);
        ThrowIfIncomplete(failures);
    }

    private void RequireSameChild(PolicyState before)
    {
        var now = store.Read();
        if (now.ChildAccountSid != before.ChildAccountSid
            || now.ChildConfigurationRevision != before.ChildConfigurationRevision)
            throw new InvalidOperationException("Het gekozen kinderaccount is intussen gewijzigd. Controleer de accountkeuze vóór je opnieuw probeert.");
    }

    private static void Attempt(Action action, List<Exception> failures)
    {
        try { action(); }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException
            or System.Security.SecurityException or System.ComponentModel.Win32Exception or System.Xml.XmlException)
        {
            failures.Add(error);
        }
    }

    private static void ThrowIfIncomplete(List<Exception> failures)
    {
        if (failures.Count != 0)
            throw new AppAccessIncompleteException(
                "De toegangskeuze is niet volledig bevestigd. Een deel kan al gewijzigd zijn. Controleer de appstatus en kies Controleren en herstellen; klik niet herhaaldelijk. Details: "
                    + string.Join(" ", failures.Select(error => error.Message)),
                new AggregateException(failures));
    }
}

internal sealed class AppAccessIncompleteException(string message, Exception inner) : InvalidOperationException(message, inner);
