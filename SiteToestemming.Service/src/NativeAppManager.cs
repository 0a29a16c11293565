/*
 * Keeps a Windows app-blocking policy in step with the stored per-app choices for one child
 * account, or hands every call to a FileAppManager when one was created. Each change reads the
 * stored state, builds a new app map, and passes it to Commit, which backs up the machine's
 * original policy on first use, records the fingerprints it owns in a ledger, applies the new
 * policy, checks that Windows reports it back, and only then saves the map. Restore applies the
 * backup again, and Evaluate compares fingerprints of the live policy with the expected one. All
 * of this work runs under one lock.
 */
using System.Security;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;
using SiteToestemming.Core;

namespace SiteToestemming.Service;

public sealed class NativeAppManager {
    private readonly IPolicyStore _store;
    private readonly INativeAppPlatform _platform;
    private readonly string _backupPath;
    private readonly string _ledgerPath;
    /// <summary>
    /// Serializes every read-modify-apply sequence and access to the cached health result.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Last health result, reused for up to 15 seconds after _healthChecked; any Commit or Restore
    /// clears it.
    /// </summary>
    private HealthItem? _cachedHealth;
    /// <summary>
    /// When set, every public method forwards to it and no native policy work happens here.
    /// </summary>
    private readonly FileAppManager? _fileApps;
    private DateTimeOffset _healthChecked;

    /// <summary>
    /// With no backup file, nothing was applied natively on this machine, so work goes to a
    /// FileAppManager; an existing backup keeps this instance on the native policy path.
    /// </summary>
    public NativeAppManager(IPolicyStore store, ServiceOptions options) : this(store, options, new WindowsNativeAppPlatform(options)) {
        if (!File.Exists(_backupPath)) _fileApps = new FileAppManager(store, options, new WindowsFileAppPlatform(options));
    }

    internal NativeAppManager(IPolicyStore store, ServiceOptions options, INativeAppPlatform platform) {
        _store = store;
        _platform = platform;
        _backupPath = Path.Combine(options.DataDirectory, "native-app-policy.original.xml");
        _ledgerPath = Path.Combine(options.DataDirectory, "native-app-policy.ownership.json");
    }

    /// <summary>
    /// Always sets up forwarding to a FileAppManager built on the given platform.
    /// </summary>
    internal NativeAppManager(IPolicyStore store, ServiceOptions options, IFileAppPlatform filePlatform) : this(store, options, new WindowsNativeAppPlatform(options)) {
        _fileApps = new FileAppManager(store, options, filePlatform);
    }

    public void SetBlocked(string id, bool blocked) {
        if (_fileApps is not null) {
            _fileApps.SetBlocked(id, blocked);
            return;
        }
        lock (_gate) {
            var state = _store.Read();
            RequireChild(state);
            var next = new Dictionary<string, NativeAppPermission>(state.NativeApps, StringComparer.Ordinal);
            // "all" rebuilds the preset for each catalog app; on unblock it also clears IsBlocked
            // on every other entry, including added executables.
            if (id == "all") {
                foreach (var app in NativeAppCatalog.Apps) next[app.Id] = BuildPreset(app, blocked, next.GetValueOrDefault(app.Id));
                if (!blocked) foreach (var (key, value) in next.ToArray()) next[key] = value with { IsBlocked = false };
            } else {
                var catalog = NativeAppCatalog.Find(id);
                if (catalog is not null) next[id] = BuildPreset(catalog, blocked, next.GetValueOrDefault(id));
                else if (next.TryGetValue(id, out var custom)) next[id] = custom with { IsBlocked = blocked };
                else throw new ArgumentException("Deze app wordt niet herkend.");
            }
            Commit(state, next);
        }
    }

    public void AddExecutable(string path) {
        if (_fileApps is not null) {
            _fileApps.AddFile(path);
            return;
        }
        lock (_gate) {
            var state = _store.Read();
            RequireChild(state);
            var full = Path.GetFullPath(path);
            var windows = Path.TrimEndingDirectorySeparator(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
            // Rejects relative paths, missing files, non-.exe files, anything under the Windows or
            // application folder, UNC paths, and files that are reparse points.
            if (!Path.IsPathFullyQualified(path) || !File.Exists(full) || !full.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || full.StartsWith(windows + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || full.StartsWith(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || full.StartsWith(@"\\", StringComparison.Ordinal) || (File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Kies het .exe-bestand van het spel of programma, niet een Windows-onderdeel of snelkoppeling.");
            // Walks up to the root so a file reached through a linked parent folder is rejected
            // too.
            for (var directory = new DirectoryInfo(Path.GetDirectoryName(full)!); directory is not null; directory = directory.Parent) if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new ArgumentException("Kies het originele programmabestand, niet een bestand via een koppeling.");
            // The cap counts all existing entries, so re-adding an already listed path at 40
            // entries is still refused.
            if (state.NativeApps.Count >= 40) throw new ArgumentException("Er zijn maximaal 40 appkeuzes mogelijk.");
            var rules = _platform.IdentifyFiles([full]);
            if (rules.Count == 0) throw new InvalidOperationException("Het programma kon niet betrouwbaar worden herkend.");
            // The key comes from the upper-cased path, so the same file added twice overwrites its
            // own entry instead of adding a second one.
            var key = "file-" + NativeAppPolicy.Fingerprint($"<Path Value=\"{SecurityElement.Escape(full.ToUpperInvariant())}\" />")[..24];
            var next = new Dictionary<string, NativeAppPermission>(state.NativeApps, StringComparer.Ordinal) {
                [key] = new(key, Path.GetFileNameWithoutExtension(full), true, rules, full)
            };
            Commit(state, next);
        }
    }

    public void Repair() {
        if (_fileApps is not null) {
            _fileApps.Repair();
            return;
        }
        lock (_gate) {
            var state = _store.Read();
            // With nothing stored there is nothing to rebuild, so repair means putting the
            // original policy back.
            if (state.NativeApps.Count == 0) {
                Restore();
                return;
            }
            RequireChild(state);
            var next = new Dictionary<string, NativeAppPermission>(state.NativeApps, StringComparer.Ordinal);
            // Re-scans each catalog app already present, keeping its blocked flag and merging its
            // earlier rules.
            foreach (var app in NativeAppCatalog.Apps.Where(app => next.ContainsKey(app.Id))) next[app.Id] = BuildPreset(app, next[app.Id].IsBlocked, next[app.Id]);
            // Custom executables get fresh identity rules appended. Deduplication keeps each rule's
            // last place and then the last 64 are kept, so the newest rules survive the cap.
            foreach (var app in next.Values.Where(app => app.IsBlocked && app.ExecutablePath is not null).ToArray())
                if (File.Exists(app.ExecutablePath!)) next[app.Id] = app with { IdentityRules = app.IdentityRules.Concat(_platform.IdentifyFiles([app.ExecutablePath!])).Reverse().Distinct(StringComparer.Ordinal).Reverse().TakeLast(64).ToArray() };
            Commit(state, next);
        }
    }

    public void Restore() {
        if (_fileApps is not null) {
            _fileApps.Restore();
            return;
        }
        lock (_gate) {
            // Without a backup this manager never applied anything, so there is nothing to undo; a
            // restored backup file is left in place.
            if (!File.Exists(_backupPath)) return;
            ValidateOwnership(_platform.Read());
            var backup = File.ReadAllText(_backupPath);
            _platform.Apply(backup);
            // Only the local policy is compared here; the effective policy is not checked after a
            // restore.
            if (NativeAppPolicy.Fingerprint(_platform.Read().LocalPolicy) != NativeAppPolicy.Fingerprint(backup)) throw new InvalidOperationException("De oorspronkelijke Windows-appregels zijn niet hersteld. Verwijderen is gestopt.");
            _cachedHealth = null;
        }
    }

    public HealthItem Evaluate() {
        if (_fileApps is not null) return _fileApps.Evaluate(false);
        lock (_gate) {
            var state = _store.Read();
            var selected = state.NativeApps.Values.Any(item => item.IsBlocked);
            // No selection and no backup means nothing was applied, so health is reported as fine
            // without querying Windows.
            if (!selected && !File.Exists(_backupPath)) return new HealthItem("nativeApps", true, "Geen appblokkade gekozen; alleen de websitebescherming geldt.");
            if (_cachedHealth is not null && DateTimeOffset.UtcNow - _healthChecked < TimeSpan.FromSeconds(15)) return _cachedHealth;
            try {
                if (selected) RequireChild(state);
                // Expected is the policy built from the current choices, or the backup when
                // nothing is blocked.
                var expected = NativeAppPolicy.Fingerprint(selected ? NativeAppPolicy.Build(state.ChildAccountSid, state.NativeApps.Values) : File.ReadAllText(_backupPath));
                var current = _platform.Read();
                // The app service has to be running and set to automatic only while something is
                // blocked; both the local and the effective policy must match.
                var ok = (!selected || (current.ServiceRunning && current.ServiceAutomatic)) && NativeAppPolicy.Fingerprint(current.LocalPolicy) == expected && NativeAppPolicy.Fingerprint(current.EffectivePolicy) == expected;
                _cachedHealth = new("nativeApps", ok, ok
                    ? selected ? "Windows-appregels en appservice zijn ingesteld. Controleer het openen vanuit het kinderaccount." : "Appblokkade is uitgeschakeld; de oorspronkelijke Windows-appregels zijn hersteld."
                    : "Appblokkade heeft aandacht nodig. Kies Controleren en herstellen.");
            } catch (Exception ex) { _cachedHealth = new("nativeApps", false, "Appblokkade niet bevestigd: " + ex.Message); }
            // Failures are cached for 15 seconds as well, because the timestamp is set after the
            // try.
            _healthChecked = DateTimeOffset.UtcNow;
            return _cachedHealth;
        }
    }

    public HealthItem EvaluateInBackground() => _fileApps is not null ? _fileApps.EvaluateInBackground() : Evaluate();

    private void Commit(PolicyState before, Dictionary<string, NativeAppPermission> next) {
        // Current is captured before any change so it can be applied again if a later step fails.
        var current = _platform.Read();
        ValidateOwnership(current);
        if (!File.Exists(_backupPath)) {
            // A first commit only goes ahead when the machine has no policy of its own, so the
            // backup is always an empty policy that this code can own.
            if (!NativeAppPolicy.IsEmpty(current.LocalPolicy) || !NativeAppPolicy.IsEmpty(current.EffectivePolicy)) throw new InvalidOperationException("Er staan al andere Windows-appregels op deze laptop. Ze worden niet overschreven.");
            WriteAtomic(_backupPath, current.LocalPolicy);
        }
        // With nothing blocked, the desired policy is the backup, so the last unblock restores the
        // original.
        var desired = next.Values.Any(item => item.IsBlocked) ? NativeAppPolicy.Build(before.ChildAccountSid, next.Values) : File.ReadAllText(_backupPath);
        // The ledger is rewritten on every commit with just the backup, the current and the
        // desired fingerprints, and is written before Apply so a crash mid-apply still leaves the
        // new policy recognised as owned.
        var ledger = new HashSet<string>(StringComparer.Ordinal) { NativeAppPolicy.Fingerprint(File.ReadAllText(_backupPath)) };
        ledger.Add(NativeAppPolicy.Fingerprint(current.LocalPolicy));
        ledger.Add(NativeAppPolicy.Fingerprint(desired));
        WriteAtomic(_ledgerPath, JsonSerializer.Serialize(ledger));
        try {
            _platform.Apply(desired);
            var applied = _platform.Read();
            if (NativeAppPolicy.Fingerprint(applied.LocalPolicy) != NativeAppPolicy.Fingerprint(desired) || NativeAppPolicy.Fingerprint(applied.EffectivePolicy) != NativeAppPolicy.Fingerprint(desired) || (next.Values.Any(item => item.IsBlocked) && (!applied.ServiceRunning || !applied.ServiceAutomatic))) throw new InvalidOperationException("Windows heeft de nieuwe appblokkade niet bevestigd.");
            _store.Update(state => {
                // Child SID and configuration revision must be unchanged since the read, otherwise
                // the change is rolled back through the catch.
                if (state.ChildAccountSid != before.ChildAccountSid || state.ChildConfigurationRevision != before.ChildConfigurationRevision) throw new InvalidOperationException("De instellingen zijn intussen gewijzigd. Probeer opnieuw.");
                state.NativeApps = next;
                state.Revision++;
                return true;
            });
        } catch (Exception ex) {
            // Whatever failed, including the store update, the previous local policy is applied
            // again before the error propagates.
            try { _platform.Apply(current.LocalPolicy); }
            catch (Exception restoreEx) { throw new InvalidOperationException("Appwijziging en herstel zijn mislukt. Controleer de bescherming vóór gebruik.", new AggregateException(ex, restoreEx)); }
            throw;
        } finally {
            _cachedHealth = null;
        }
    }

    /// <summary>
    /// Both the local and the effective policy must match a fingerprint in the ledger or the
    /// backup; anything else counts as foreign and stops every change.
    /// </summary>
    private void ValidateOwnership(NativePlatformState current) {
        if (!File.Exists(_backupPath)) return;
        var known = ReadLedger();
        known.Add(NativeAppPolicy.Fingerprint(File.ReadAllText(_backupPath)));
        if (!known.Contains(NativeAppPolicy.Fingerprint(current.LocalPolicy)) || !known.Contains(NativeAppPolicy.Fingerprint(current.EffectivePolicy))) throw new InvalidOperationException("Andere Windows-appregels zijn aangetroffen. SiteToestemming verandert die niet.");
    }

    /// <summary>
    /// A missing ledger gives an empty set, and ValidateOwnership still adds the backup.
    /// </summary>
    private HashSet<string> ReadLedger() => File.Exists(_ledgerPath)
        ? new HashSet<string>(JsonSerializer.Deserialize<string[]>(File.ReadAllText(_ledgerPath)) ?? [], StringComparer.Ordinal)
        : new HashSet<string>(StringComparer.Ordinal);

    private NativeAppPermission BuildPreset(NativeAppDefinition app, bool blocked, NativeAppPermission? previous) {
        // Earlier rules are kept even when unblocking, so a later block starts from them.
        var rules = previous?.IdentityRules.ToList() ?? [];
        if (blocked) {
            // The search is lazy, so Take(32) stops the directory walk after the 32nd match.
            var files = FindPresetFiles(app).Take(32).ToArray();
            rules.AddRange(_platform.IdentifyFiles(files));
        }
        // Previous rules come first and new ones are appended; a repeated rule keeps its last place,
        // so TakeLast(64) drops the oldest. For example, 60 old rules plus 10 new keeps the last 64.
        return new(app.Id, app.DisplayName, blocked, rules.AsEnumerable().Reverse().Distinct(StringComparer.Ordinal).Reverse().TakeLast(64).ToArray());
    }

    private IEnumerable<string> FindPresetFiles(NativeAppDefinition app) {
        // Reads the child's profile folder from the registry using the SID stored now, not the SID
        // from the caller's earlier read.
        using var profileKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + _store.Read().ChildAccountSid);
        var profile = profileKey?.GetValue("ProfileImagePath") as string;
        var roots = new List<string>();
        foreach (var programFiles in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            foreach (var name in new[] { "Steam", "Epic Games", "CurseForge", "Overwolf", "Discord" }) roots.Add(Path.Combine(programFiles, name));
        if (!string.IsNullOrWhiteSpace(profile))
            foreach (var folder in new[] { "Discord", "DiscordPTB", "DiscordCanary", @"Programs\CurseForge", "Overwolf" }) roots.Add(Path.Combine(profile, "AppData", "Local", folder));
        // Each root gets its own breadth-first walk, with reparse points skipped so links are not
        // followed.
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase)) {
            var queue = new Queue<(string Path, int Depth)>();
            queue.Enqueue((root, 0));
            var visited = 0;
            // Stops after 400 dequeued directories per root; visited counts every dequeue,
            // including paths that no longer exist.
            while (queue.Count > 0 && visited++ < 400) {
                var (current, depth) = queue.Dequeue();
                if (!Directory.Exists(current) || (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) continue;
                foreach (var name in app.ExecutableNames) {
                    var path = Path.Combine(current, name);
                    if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0) yield return path;
                }
                // Directories at depth 5 are still searched for executables, but their subfolders
                // are not queued.
                if (depth >= 5) continue;
                string[] children;
                // Folders that cannot be listed are skipped instead of ending the search.
                try { children = Directory.GetDirectories(current); } catch (UnauthorizedAccessException) { continue; }
                foreach (var child in children) queue.Enqueue((child, depth + 1));
            }
        }
    }

    private static void RequireChild(PolicyState state) {
        if (string.IsNullOrWhiteSpace(state.ChildAccountSid)) throw new InvalidOperationException("Kies eerst het standaardaccount van je kind.");
        // A malformed SID string makes the SecurityIdentifier constructor throw.
        var sid = new SecurityIdentifier(state.ChildAccountSid);
        // Needs an account SID in the S-1-5-21- range used by machine and domain accounts, which
        // rules out well-known and service SIDs.
        if (!sid.IsAccountSid() || !state.ChildAccountSid.StartsWith("S-1-5-21-", StringComparison.Ordinal)) throw new InvalidOperationException("Het kinderaccount is ongeldig.");
    }

    private static void WriteAtomic(string path, string content) {
        var temporary = path + ".tmp";
        // Write-through plus Flush(true) pushes the bytes to disk before the rename.
        using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough)) { using var writer = new StreamWriter(stream); writer.Write(content); writer.Flush(); stream.Flush(true); }
        // Replacing the target in a single move means readers see either the old file or the
        // complete new one, never a half-written one.
        File.Move(temporary, path, true);
    }
}
