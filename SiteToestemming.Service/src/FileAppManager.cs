using System.Security.Cryptography;
using System.Text.Json;
using SiteToestemming.Core;

namespace SiteToestemming.Service;

/// <summary>
/// Start blocking through file security: each blocked app file gets a deny ACE for the child.
/// The order follows AppInternetManager: the own ledger must match Windows, a pending record is
/// written before Windows is touched, each write is read back, the store update rechecks the
/// child, and a failure undoes only what was written.
/// </summary>
internal sealed class FileAppManager
{
    private const string HealthId = "nativeApps";
    private readonly object _gate = new();
    private readonly BackgroundHealthProbe _probe = new(HealthId, "Appbestanden worden op de achtergrond gecontroleerd; appblokkade is nog niet bevestigd.");
    private readonly IPolicyStore _store;
    private readonly IFileAppPlatform _platform;
    private readonly string _ledger, _pending, _failure;
    private HealthItem? _cached;
    private DateTimeOffset _checked;
    private volatile bool _failed;

    public FileAppManager(IPolicyStore store, ServiceOptions options, IFileAppPlatform platform)
    {
        _store = store;
        _platform = platform;
        _ledger = Path.Combine(options.DataDirectory, "app-files.owned.json");
        _pending = Path.Combine(options.DataDirectory, "app-files.pending.json");
        _failure = Path.Combine(options.DataDirectory, "app-files.failure.json");
    }

    public void SetBlocked(string id, bool blocked) => Change(() =>
    {
        Recover();
        var state = _store.Read();
        var sid = RequireChild(state);
        var next = new Dictionary<string, NativeAppPermission>(state.NativeApps, StringComparer.Ordinal);
        if (id == "all" && !blocked)
        {
            foreach (var (key, value) in next.ToArray()) next[key] = value with { IsBlocked = false };
        }
        else if (NativeAppCatalog.Find(id) is { } app)
        {
            // Files are looked up only to block; giving access needs none, because the ledger
            // keeps each file's original security.
            var files = blocked ? _platform.Discover(app, sid) : [];
            if (blocked && files.Count == 0) throw new InvalidOperationException(
                "Geen programmabestand van deze app gevonden voor het kinderaccount. Voeg het bestand toe via App toevoegen.");
            next[id] = new(id, app.DisplayName, blocked, [], null, files);
        }
        else if (next.TryGetValue(id, out var custom)) next[id] = custom with { IsBlocked = blocked };
        else throw new ArgumentException("Deze app wordt niet herkend.");
        Commit(state, next);
    });

    public void AddFile(string path) => Change(() =>
    {
        Recover();
        var state = _store.Read();
        RequireChild(state);
        var full = Path.GetFullPath(path);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        if (!Path.IsPathFullyQualified(path) || !File.Exists(full) || Path.GetExtension(full).ToLowerInvariant() is not (".exe" or ".jar")
            || windows.Length > 0 && full.StartsWith(Path.TrimEndingDirectorySeparator(windows) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Kies het .exe- of .jar-bestand van het spel of programma, niet een Windows-onderdeel.");
        if (WindowsFileAppPlatform.HasReparseAncestor(full)) throw new ArgumentException("Kies het originele programmabestand, niet een bestand via een koppeling.");
        // The same key AppInternetManager gives this file, so both sides share one id.
        var key = "file-" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(full.ToUpperInvariant())))[..24];
        var next = new Dictionary<string, NativeAppPermission>(state.NativeApps, StringComparer.Ordinal)
        {
            [key] = new(key, Path.GetFileNameWithoutExtension(full), true, [], full, [full])
        };
        if (next.Count > 40) throw new ArgumentException("Er zijn maximaal 40 appkeuzes mogelijk.");
        Commit(state, next);
    });

    public void Repair() => Change(() =>
    {
        Recover();
        var state = _store.Read();
        if (!state.NativeApps.Values.Any(item => item.IsBlocked))
        {
            // As in AppInternetManager, a recorded failure is cleared only by an explicit choice.
            if (_failed || File.Exists(_failure)) throw new InvalidOperationException(
                "De laatste appactie is mislukt. Kies Blokkeren opnieuw of geef de app expliciet toegang.");
            return;
        }
        var sid = RequireChild(state);
        var next = new Dictionary<string, NativeAppPermission>(state.NativeApps, StringComparer.Ordinal);
        // Catalog apps are looked up again, so the files of a new app version are blocked too.
        foreach (var app in NativeAppCatalog.Apps.Where(app => next.GetValueOrDefault(app.Id)?.IsBlocked == true))
        {
            var files = _platform.Discover(app, sid);
            if (files.Count == 0) throw new InvalidOperationException(
                "Een geblokkeerde app is niet meer gevonden. Voeg het nieuwe bestand toe via App toevoegen of geef toegang.");
            next[app.Id] = next[app.Id] with { ProtectedFiles = files };
        }
        Commit(state, next);
    });

    public void Restore() => Change(() =>
    {
        Recover();
        var state = _store.Read();
        if (!File.Exists(_ledger) && state.NativeApps.Count == 0) return;
        Commit(state, []);
    });

    public HealthItem Evaluate(bool force)
    {
        // Does not wait, so a health request never blocks behind a running change.
        if (!Monitor.TryEnter(_gate)) return new(HealthId, false, "Appwijziging loopt; appblokkade is nog niet bevestigd.");
        try
        {
            if (force || _cached is null || DateTimeOffset.UtcNow - _checked >= TimeSpan.FromSeconds(15))
            {
                _cached = Check(recover: true);
                _checked = DateTimeOffset.UtcNow;
            }
            return _cached;
        }
        finally { Monitor.Exit(_gate); }
    }

    public HealthItem EvaluateInBackground()
    {
        var state = _store.Read();
        if (!_failed && Blocked(state.NativeApps).Length == 0
            && !File.Exists(_ledger) && !File.Exists(_pending) && !File.Exists(_failure))
            return new(HealthId, true, "Geen appblokkade gekozen; alleen de websitebescherming geldt.");
        return _probe.Get(state.Revision, () => Check(recover: false));
    }

    private HealthItem Check(bool recover)
    {
        try
        {
            if (recover) Recover();
            else if (File.Exists(_pending)) return new(HealthId, false,
                "Een appwijziging is bezig of onderbroken. Wacht op het resultaat of kies Controleren en herstellen; appblokkade is niet bevestigd.");
            if (_failed || File.Exists(_failure)) return new(HealthId, false,
                "De laatste appactie is mislukt. Kies de app opnieuw of geef expliciet toegang.");
            var paths = Blocked(_store.Read().NativeApps);
            var owned = Load<AppFileRule[]>(_ledger) ?? [];
            if (paths.Length == 0 && owned.Length == 0) return new(HealthId, true, "Geen appblokkade gekozen; alleen de websitebescherming geldt.");
            // The ledger must cover exactly the chosen files, and each must still be the same file
            // with the blocked security.
            var ok = new HashSet<string>(owned.Select(rule => rule.Path), StringComparer.OrdinalIgnoreCase).SetEquals(paths)
                && owned.All(rule => _platform.Capture(rule.Path) is var file && file.Identity == rule.Identity && file.Security == rule.Blocked);
            return new(HealthId, ok, ok
                ? $"Startblokkade ingesteld op {owned.Length} appbestanden, alleen voor het kinderaccount. Controleer het openen vanuit het kinderaccount."
                : "Een geblokkeerd appbestand is vervangen of gewijzigd. Kies Controleren en herstellen.");
        }
        catch (Exception error)
        {
            return new(HealthId, false, "Appblokkade niet bevestigd: " + error.Message);
        }
    }

    private void Commit(PolicyState state, Dictionary<string, NativeAppPermission> next)
    {
        var before = Owned();
        var expected = new List<AppFileRule>();
        foreach (var path in Blocked(next))
        {
            if (before.FirstOrDefault(rule => Same(rule.Path, path)) is { } owned)
            {
                expected.Add(owned);
                continue;
            }
            var file = _platform.Capture(path);
            expected.Add(new(file.Path, file.Identity, file.Security,
                _platform.Block(file.Security, state.ChildAccountSid!, path.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))));
        }
        var pending = new AppFileTransaction(ChoiceHash(state.NativeApps), ChoiceHash(next), before, expected);
        AppInternetManager.Save(_pending, pending);
        try
        {
            Move(before, expected);
            _store.Update(current =>
            {
                if (current.ChildAccountSid != state.ChildAccountSid
                    || current.ChildConfigurationRevision != state.ChildConfigurationRevision
                    || ChoiceHash(current.NativeApps) != pending.BeforeChoices)
                    throw new InvalidOperationException("De app- of accountkeuzes zijn intussen gewijzigd.");
                current.NativeApps = next; current.Revision++; return true;
            });
        }
        catch (Exception primary)
        {
            // Move skips files still at their old security, so only what was written is undone.
            try { Move(expected, before); AppInternetManager.Save(_ledger, before); File.Delete(_pending); }
            catch (Exception cleanup)
            {
                throw new InvalidOperationException("Appwijziging en herstel mislukt: " + primary.Message + " Herstel: " + cleanup.Message,
                    new AggregateException(primary, cleanup));
            }
            throw;
        }
        AppInternetManager.Save(_ledger, expected); File.Delete(_pending);
    }

    /// <summary>
    /// The ledger's rules as Windows shows them now. A file that is gone or replaced (other
    /// identity) no longer carries our change, so its rule is dropped and nothing is written to
    /// it. A file of ours whose security someone else changed stops every change.
    /// </summary>
    private List<AppFileRule> Owned()
    {
        var owned = new List<AppFileRule>();
        foreach (var rule in Load<AppFileRule[]>(_ledger) ?? [])
        {
            AppFileSnapshot file;
            try { file = _platform.Capture(rule.Path); }
            catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException) { continue; }
            if (file.Identity != rule.Identity) continue;
            if (file.Security != rule.Blocked) throw new InvalidOperationException(
                "De bestandsrechten van een geblokkeerde app zijn buiten SiteToestemming gewijzigd; ze worden niet overschreven.");
            owned.Add(rule);
        }
        return owned;
    }

    /// <summary>
    /// Moves each file whose rule is in only one set from that set's security to the other's.
    /// A file already at the target is skipped; a replaced file or one in neither state stops
    /// the move. Every write is read back.
    /// </summary>
    private void Move(IReadOnlyList<AppFileRule> from, IReadOnlyList<AppFileRule> to)
    {
        var changes = to.Where(rule => !from.Any(other => Same(other.Path, rule.Path))).Select(rule => (Rule: rule, Source: rule.Original, Target: rule.Blocked))
            .Concat(from.Where(rule => !to.Any(other => Same(other.Path, rule.Path))).Select(rule => (Rule: rule, Source: rule.Blocked, Target: rule.Original)));
        foreach (var (rule, source, target) in changes.ToArray())
        {
            var file = _platform.Capture(rule.Path);
            if (file.Identity != rule.Identity || file.Security != source && file.Security != target)
                throw new InvalidOperationException("Onbekende bestandsrechten op " + rule.Path + "; geen blind herstel.");
            if (file.Security == target) continue;
            _platform.Write(rule.Path, rule.Identity, target);
            file = _platform.Capture(rule.Path);
            if (file.Identity != rule.Identity || file.Security != target) throw new InvalidOperationException("Windows heeft de appblokkade niet bevestigd.");
        }
    }

    /// <summary>
    /// Picks the direction from the store as AppInternetManager.Recover does: new choices keep
    /// the change, old ones undo it, anything else stops.
    /// </summary>
    private void Recover()
    {
        var pending = Load<AppFileTransaction>(_pending);
        if (pending is null) return;
        var choices = ChoiceHash(_store.Read().NativeApps);
        if (choices != pending.BeforeChoices && choices != pending.AfterChoices) throw new InvalidOperationException("Appherstelgegevens passen niet bij de keuzes; herstel gestopt.");
        var keep = choices == pending.AfterChoices;
        Move(keep ? pending.Before : pending.After, keep ? pending.After : pending.Before);
        AppInternetManager.Save(_ledger, keep ? pending.After : pending.Before); File.Delete(_pending);
    }

    private void Change(Action action)
    {
        if (!Monitor.TryEnter(_gate, TimeSpan.FromSeconds(5))) throw new InvalidOperationException("Er loopt al een appactie. Wacht op het resultaat.");
        try
        {
            _cached = null;
            _probe.Invalidate();
            try { action(); File.Delete(_failure); _failed = false; }
            catch (Exception error)
            {
                _failed = true;
                try { AppInternetManager.Save(_failure, new { Failed = true }); }
                catch (Exception saveError)
                {
                    throw new InvalidOperationException("Appactie mislukt: " + error.Message + " Foutstatus kon niet worden opgeslagen.",
                        new AggregateException(error, saveError));
                }
                throw;
            }
        }
        finally
        {
            _probe.Invalidate();
            Monitor.Exit(_gate);
        }
    }

    private static string[] Blocked(IReadOnlyDictionary<string, NativeAppPermission> apps) => apps.Values.Where(app => app.IsBlocked)
        .SelectMany(app => app.ProtectedFiles ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

    private static bool Same(string left, string right) => string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only S-1-5-21 account SIDs; the platform checks the SID itself.
    /// </summary>
    private static string RequireChild(PolicyState state) => state.ChildAccountSid is { } sid && sid.StartsWith("S-1-5-21-", StringComparison.Ordinal)
        ? sid : throw new InvalidOperationException("Kies eerst het standaardaccount van je kind.");

    internal static string ChoiceHash(IReadOnlyDictionary<string, NativeAppPermission> choices)
        => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(choices.OrderBy(item => item.Key, StringComparer.Ordinal).ToArray())));

    private static T? Load<T>(string path) where T : class
        => File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? throw new InvalidOperationException("Appherstelgegevens zijn ongeldig.") : null;
}
