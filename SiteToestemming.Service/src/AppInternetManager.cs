/*
 * Turns per-app internet choices for one child account into platform network filters. Every
 * mutation runs through Change, which serialises it on _gate and records failure. Commit then
 * applies it as a journalled transaction: the ledger file holds the filter set this service last
 * applied, and a pending file records the before and after state. A crash or failure can therefore
 * be finished or rolled back by Recover. Health checks compare three sets by hash: live filters,
 * the ledger, and filters rebuilt from stored choices. Catalog apps are also rediscovered to catch
 * new install paths.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using SiteToestemming.Core;

namespace SiteToestemming.Service;

public sealed class AppInternetManager
{
    /// <summary>
    /// Guards all mutations and the foreground Evaluate cache; _cached and _checked are only
    /// touched while holding it.
    /// </summary>
    private readonly object _gate = new();
    private readonly BackgroundHealthProbe _probe = new(
        "appInternet",
        "Netwerkregels worden op de achtergrond gecontroleerd; internet-appblokkade is nog niet bevestigd.");
    private readonly IPolicyStore _store;
    private readonly IAppNetworkPlatform _platform;
    /// <summary>
    /// Ledger is the owned filter set, pending is an in-flight AppNetworkTransaction, failure is a
    /// marker that the last action failed; all live in the data directory.
    /// </summary>
    private readonly string _ledger, _pending, _failure;
    private HealthItem? _cached;
    private DateTimeOffset _checked;
    /// <summary>
    /// Volatile because EvaluateInBackground reads it without taking _gate.
    /// </summary>
    private volatile bool _failed;

    public AppInternetManager(IPolicyStore store, ServiceOptions options)
        : this(store, options, new WindowsAppNetworkPlatform(options))
    {
    }

    internal AppInternetManager(
        IPolicyStore store, ServiceOptions options, IAppNetworkPlatform platform)
    {
        _store = store;
        _platform = platform;
        _ledger = Path.Combine(options.DataDirectory, "app-network.owned.json");
        _pending = Path.Combine(options.DataDirectory, "app-network.pending.json");
        _failure = Path.Combine(options.DataDirectory, "app-network.failure.json");
    }

    public void SetBlocked(string id, bool blocked)
        => SetBlocked(id, blocked, allowUnavailable: false);

    internal void SetBlockedIfAvailable(string id)
        => SetBlocked(id, true, allowUnavailable: true);

    /// <summary>
    /// allowUnavailable turns "no executable found" into a silent no-op, but only when the app is
    /// not already blocked, so an existing block is never quietly left stale.
    /// </summary>
    private void SetBlocked(string id, bool blocked, bool allowUnavailable)
    {
        Change(() =>
        {
            Recover();
            var state = _store.Read();
            RequireChild(state);
            var next = new Dictionary<string, AppInternetPermission>(
                state.AppInternetRules, StringComparer.Ordinal);
            // The "all" unblock keeps every entry with its paths and only clears IsBlocked, so
            // re-blocking later needs no rediscovery.
            if (id == "all" && !blocked)
            {
                foreach (var (key, value) in next.ToArray()) next[key] = value with { IsBlocked = false };
            }
            else if (NativeAppCatalog.Find(id) is { } app && blocked)
            {
                // Blocking a catalog app always rediscovers its executables for the child account,
                // replacing any earlier path list for that id.
                var paths = _platform.Discover(app, state.ChildAccountSid);
                if (paths.Count == 0)
                {
                    if (allowUnavailable
                        && next.GetValueOrDefault(id)?.IsBlocked != true)
                    {
                        // Returning from the lambda counts as success for Change, so the failure
                        // marker is cleared and nothing is committed.
                        return;
                    }
                    throw new InvalidOperationException(
                        "Geen eigen netwerkprogramma gevonden. Een JAR of browser/PWA is niet automatisch gedekt. "
                        + "Controleer de installatie via Details en hulp.");
                }
                next[id] = new(id, app.DisplayName, true, paths);
            }
            else
            {
                if (next.TryGetValue(id, out var item))
                {
                    next[id] = item with { IsBlocked = blocked };
                }
                else
                {
                    // Unblocking a catalog app that has no rule yet is already satisfied, so it is
                    // a no-op; any other unknown id is rejected.
                    if (!blocked && NativeAppCatalog.Find(id) is not null) return;
                    throw new ArgumentException("Deze internet-appkeuze wordt niet herkend.");
                }
            }
            Commit(state, next);
        });
    }

    public void AddExecutable(string path)
        => AddExecutable(path, null);

    internal void AddExecutableForApp(string path, string id)
        => AddExecutable(path, id);

    private void AddExecutable(string path, string? nativeId)
    {
        Change(() =>
        {
            Recover();
            var state = _store.Read();
            RequireChild(state);
            _platform.Identify(path);
            var full = Path.GetFullPath(path);
            // The id comes from the upper-cased full path, so "C:\A\x.exe" and "c:\a\X.EXE" hash
            // to the same 24-hex-character id and replace one rule.
            var itemId = "file-" + Convert.ToHexString(SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(full.ToUpperInvariant()))).Substring(0, 24);
            if (nativeId is not null)
            {
                // With a native id, the path must be the executable already stored for that app
                // (case-insensitive), and the rule then takes the app's id with only this one
                // path.
                if (!state.NativeApps.TryGetValue(nativeId, out var app)
                    || !string.Equals(app.ExecutablePath, full, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Het netwerkprogramma past niet bij de opgeslagen appkeuze.");
                }
                itemId = nativeId;
            }
            var next = new Dictionary<string, AppInternetPermission>(
                state.AppInternetRules, StringComparer.Ordinal)
            {
                [itemId] = new(itemId, Path.GetFileNameWithoutExtension(full), true, [full])
            };
            Commit(state, next);
        });
    }

    public void Repair()
    {
        Change(() =>
        {
            Recover();
            var state = _store.Read();
            // With nothing blocked there are no filters to repair, but a recorded failure still
            // throws, which keeps the failure marker until the user acts explicitly.
            if (!state.AppInternetRules.Values.Any(item => item.IsBlocked))
            {
                if (_failed || File.Exists(_failure)) throw new InvalidOperationException(
                    "De laatste internet-appactie is mislukt. Kies Internet blokkeren opnieuw of schakel de internet-appblokkade expliciet uit.");
                return;
            }
            RequireChild(state);
            var next = new Dictionary<string, AppInternetPermission>(state.AppInternetRules, StringComparer.Ordinal);
            // Any blocked catalog app whose executables can no longer be found aborts the whole
            // repair before any filter changes.
            foreach (var app in NativeAppCatalog.Apps.Where(app => next.GetValueOrDefault(app.Id)?.IsBlocked == true))
            {
                var paths = _platform.Discover(app, state.ChildAccountSid);
                if (paths.Count == 0) throw new InvalidOperationException(
                    "Een netwerkprogramma is niet meer gevonden. Voeg de nieuwe EXE toe of kies Internet toestaan.");
                next[app.Id] = new(app.Id, app.DisplayName, true, paths);
            }
            // Commits even when nothing changed; Commit still refuses if the live filters differ
            // from the ledger.
            Commit(state, next);
        });
    }

    public void Restore()
    {
        Change(() =>
        {
            Recover();
            var state = _store.Read();
            // Committing an empty choice set removes all owned filters and clears every choice.
            // Build needs no child account for an empty set.
            if (!File.Exists(_ledger) && state.AppInternetRules.Count == 0) return;
            Commit(state, []);
        });
    }

    public HealthItem Evaluate(bool force = false)
    {
        // Does not wait: while a change holds the gate it reports "not confirmed" instead of
        // blocking the caller.
        if (!Monitor.TryEnter(_gate)) return new("appInternet", false,
            "Internet-appwijziging loopt; netwerkblokkade is nog niet bevestigd.");
        try
        {
            // Results are reused for 15 seconds unless force is set; Change clears _cached so a
            // mutation is never hidden by the cache.
            if (!force && _cached is not null && DateTimeOffset.UtcNow - _checked < TimeSpan.FromSeconds(15)) return _cached;
            var check = Check(recover: true);
            _cached = check;
            _checked = DateTimeOffset.UtcNow;
            return check;
        }
        finally { Monitor.Exit(_gate); }
    }

    public HealthItem EvaluateInBackground()
    {
        var state = _store.Read();
        // Reads the store without _gate. When nothing is blocked and no ledger, pending or failure
        // file exists, it answers at once without a platform check.
        if (!_failed && !state.AppInternetRules.Values.Any(item => item.IsBlocked)
            && !File.Exists(_ledger) && !File.Exists(_pending) && !File.Exists(_failure))
            return new("appInternet", true,
                "Internet-appblokkade staat uit; geen nieuwe netwerkregels ingesteld.");
        // Background checks never run Recover; they are keyed by the store revision so a newer
        // revision discards older results.
        return _probe.Get(state.Revision, () => Check(recover: false));
    }

    private HealthItem Check(bool recover)
    {
        try
        {
            // Without recover, a pending transaction is reported as unconfirmed rather than
            // repaired from a background thread.
            if (recover) Recover();
            else if (File.Exists(_pending)) return new("appInternet", false,
                "Een internet-appwijziging is bezig of onderbroken. Wacht op het resultaat of kies Controleren en herstellen; netwerkblokkade is niet bevestigd.");
            var state = _store.Read();
            var blocked = state.AppInternetRules.Values.Where(item => item.IsBlocked).ToArray();
            // A failure marker outranks everything else, even if the filters happen to look
            // correct.
            if (_failed || File.Exists(_failure)) return new("appInternet", false,
                "De laatste internet-appactie is mislukt. Kies de app opnieuw of schakel internet-appblokkade expliciet uit.");
            if (blocked.Length == 0 && !File.Exists(_ledger))
                return new("appInternet", true, "Internet-appblokkade staat uit; geen nieuwe netwerkregels ingesteld.");
            var before = Load<AppNetworkFilter[]>(_ledger) ?? [];
            var expected = Build(state);
            var current = _platform.Read();
            // Confirmed only when live filters, ledger and filters rebuilt from the store all hash
            // equal. Foreign edits, an unrecorded change or stale choices each break the match.
            var matches = Hash(current) == Hash(before) && Hash(expected) == Hash(before);
            if (matches)
            {
                // Even with equal hashes, a catalog app whose discovered executables differ from
                // the saved set (case-insensitive) counts as unconfirmed, e.g. after an update
                // moved it.
                foreach (var app in NativeAppCatalog.Apps.Where(
                    app => state.AppInternetRules.GetValueOrDefault(app.Id)?.IsBlocked == true))
                {
                    var saved = new HashSet<string>(
                        state.AppInternetRules[app.Id].Executables, StringComparer.OrdinalIgnoreCase);
                    if (!saved.SetEquals(_platform.Discover(app, state.ChildAccountSid)))
                    {
                        matches = false;
                        break;
                    }
                }
            }
            // Build adds one filter per layer for each distinct app identity, so dividing by the
            // layer count gives the number of app files covered.
            return new("appInternet", matches, matches
                ? blocked.Length == 0
                    ? "Internet-appblokkade staat uit; eigen netwerkregels verwijderd."
                    : $"Windows-netwerkregels gecontroleerd voor {expected.Count / WindowsAppNetworkPlatform.Layers.Length} appbestanden, alleen het kinderaccount. Test online gebruik; nieuwe locaties apart toevoegen."
                : "Internet-appblokkade niet bevestigd of nieuwe appversie gevonden. Kies Controleren en herstellen en test online gebruik opnieuw.");
        }
        catch (Exception error)
        {
            return new("appInternet", false, "Internet-appblokkade niet bevestigd: " + error.Message);
        }
    }

    private void Commit(PolicyState state, Dictionary<string, AppInternetPermission> next)
    {
        // More than 40 choices are rejected before anything is touched.
        if (next.Count > 40) throw new InvalidOperationException(
            "Er zijn maximaal 40 internet-appkeuzes mogelijk.");
        var before = Load<AppNetworkFilter[]>(_ledger) ?? [];
        // Refuses to proceed if the live filters are not exactly what the ledger says this service
        // applied, so foreign rules are never overwritten.
        if (Hash(_platform.Read()) != Hash(before)) throw new InvalidOperationException(
            "Andere netwerkregels aangetroffen in de eigen regelgroep; deze worden niet overschreven.");
        var nextState = new PolicyState { ChildAccountSid = state.ChildAccountSid, AppInternetRules = next };
        var expected = Build(nextState);
        var pending = new AppNetworkTransaction(ChoiceHash(state.AppInternetRules), ChoiceHash(next), before, expected);
        // The journal is written before touching the platform, so a crash after Replace leaves
        // enough for Recover to finish or undo the change.
        Save(_pending, pending);
        try
        {
            _platform.Replace(before, expected);
            if (Hash(_platform.Read()) != Hash(expected)) throw new InvalidOperationException("Windows heeft de internet-appblokkade niet bevestigd.");
            _store.Update(current =>
            {
                // Optimistic concurrency: if the account, its configuration revision or the
                // choices changed since they were read, the update throws and the catch undoes the
                // filter change.
                if (current.ChildAccountSid != state.ChildAccountSid
                    || current.ChildConfigurationRevision != state.ChildConfigurationRevision
                    || ChoiceHash(current.AppInternetRules) != pending.BeforeChoices)
                    throw new InvalidOperationException("De internet-app- of accountkeuzes zijn intussen gewijzigd.");
                current.AppInternetRules = next; current.Revision++; return true;
            });
        }
        catch (Exception primary)
        {
            try
            {
                var current = _platform.Read();
                // Rollback only acts on a known state: already at before means nothing to undo, at
                // expected is reversed, anything else stops without touching rules.
                if (Hash(current) != Hash(before))
                {
                    if (Hash(current) != Hash(expected)) throw new InvalidOperationException("Onbekende netwerkregels; geen blind herstel.");
                    _platform.Replace(expected, before);
                }
                // The ledger is saved before the journal is deleted. If cleanup fails, the pending
                // file remains for Recover.
                Save(_ledger, before); File.Delete(_pending);
            }
            catch (Exception cleanup)
            {
                throw new InvalidOperationException("Internet-appwijziging en herstel mislukt: " + primary.Message + " Herstel: " + cleanup.Message,
                    new AggregateException(primary, cleanup));
            }
            // Rethrows the original failure so Change records it.
            throw;
        }
        // Same order as rollback: ledger first, then journal removal.
        Save(_ledger, expected); File.Delete(_pending);
    }

    private void Recover()
    {
        var pending = Load<AppNetworkTransaction>(_pending);
        if (pending is null) return;
        var choices = ChoiceHash(_store.Read().AppInternetRules);
        if (choices != pending.BeforeChoices && choices != pending.AfterChoices) throw new InvalidOperationException("Netwerkherstelgegevens passen niet bij de keuzes; herstel gestopt.");
        // The stored choices show how far the transaction got. After-choices mean the store update
        // landed, so the after filters are kept; before-choices roll back. With equal hashes, e.g.
        // Restore when no rules exist, After wins.
        var desired = choices == pending.AfterChoices ? pending.After : pending.Before;
        var current = _platform.Read();
        // Live filters must match one side of the journal; anything else is treated as a foreign
        // change and left alone.
        var match = Hash(current) == Hash(pending.Before) || Hash(current) == Hash(pending.After);
        if (!match) throw new InvalidOperationException("Vreemd gewijzigde netwerkregels; deze worden niet hersteld.");
        if (Hash(current) != Hash(desired)) _platform.Replace(current, desired);
        Save(_ledger, desired); File.Delete(_pending);
    }

    private List<AppNetworkFilter> Build(PolicyState state)
    {
        var executables = state.AppInternetRules.Values.Where(item => item.IsBlocked)
            .SelectMany(item => item.Executables).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (executables.Length > 512) throw new InvalidOperationException("Er zijn te veel netwerkprogramma’s; kies afzonderlijke apps.");
        var rules = new List<AppNetworkFilter>();
        // The child account is only required when there is something to block, so an empty set can
        // always be committed.
        if (executables.Length > 0) RequireChild(state);
        foreach (var executable in executables)
        {
            var appId = _platform.Identify(executable);
            foreach (var layer in WindowsAppNetworkPlatform.Layers)
            {
                // Keys are derived from account, layer and app identity, so rebuilding the same
                // choices always yields identical keys and hashes.
                var key = new Guid(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                    state.ChildAccountSid + "|" + layer + "|" + Convert.ToHexString(appId)))[..16]);
                // Two executables with the same identity collapse into one filter per layer.
                if (rules.All(rule => rule.Key != key)) rules.Add(new(key, layer, state.ChildAccountSid, appId));
            }
        }
        return rules;
    }

    private void Change(Action action)
    {
        // Waits up to 5 seconds for a running action, then fails instead of queueing.
        if (!Monitor.TryEnter(_gate, TimeSpan.FromSeconds(5))) throw new InvalidOperationException(
            "Er loopt al een internet-appactie. Wacht op het resultaat.");
        try
        {
            // Both caches are dropped before and after the action, so no result computed before or
            // during the change survives it.
            _cached = null;
            _probe.Invalidate();
            // The failure marker and flag are cleared only after the action completes without
            // throwing.
            try { action(); File.Delete(_failure); _failed = false; }
            catch (Exception error)
            {
                _failed = true;
                // The marker persists the failure across restarts. If it cannot be written, both
                // errors are surfaced together.
                try { Save(_failure, new { Failed = true }); }
                catch (Exception saveError) { throw new InvalidOperationException("Internet-appactie mislukt: " + error.Message +
                    " Foutstatus kon niet worden opgeslagen.", new AggregateException(error, saveError)); }
                throw;
            }
        }
        finally
        {
            _probe.Invalidate();
            Monitor.Exit(_gate);
        }
    }

    /// <summary>
    /// Sorting by key makes the hash independent of the order the platform returns filters in.
    /// </summary>
    internal static string Hash(IEnumerable<AppNetworkFilter> rules)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(rules.OrderBy(rule => rule.Key).ToArray())));

    internal static string ChoiceHash(IReadOnlyDictionary<string, AppInternetPermission> choices)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
            choices.OrderBy(item => item.Key, StringComparer.Ordinal).ToArray())));

    private static void RequireChild(PolicyState state)
    {
        // Accepts only SIDs with the S-1-5-21- prefix that SecurityIdentifier also classifies as
        // account SIDs.
        if (state.ChildAccountSid is null || !state.ChildAccountSid.StartsWith("S-1-5-21-", StringComparison.Ordinal)
            || !new SecurityIdentifier(state.ChildAccountSid).IsAccountSid())
            throw new InvalidOperationException("Kies eerst het standaard-kinderaccount.");
    }
    private static T? Load<T>(string path) where T : class
    {
        if (!File.Exists(path)) return null;
        // A missing file means "nothing recorded", while a file that deserialises to null is
        // treated as corrupt.
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path))
            ?? throw new InvalidOperationException("Netwerkherstelgegevens zijn ongeldig.");
    }
    internal static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writes to a temporary file with write-through and a full flush, then moves it over the
        // target, so a crash leaves either the old or the new file rather than a partial one.
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(stream, value);
            stream.Flush(true);
        }
        File.Move(path + ".tmp", path, true);
    }
}
