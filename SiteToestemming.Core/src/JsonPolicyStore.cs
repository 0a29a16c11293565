/*
 * Stores one PolicyState as camelCase JSON at a given path and keeps a ".last-good" copy beside
 * it. Read and Update both take the same lock and load through ReadCore, which creates a default
 * file if none exists, migrates older schema versions to 6 and falls back to the copy when the
 * main file is damaged. All saves go through WriteAtomically, which writes to a ".tmp" file,
 * checks that the file loads back, and only then moves it over the main file. Read hands out a
 * separate copy, while Update lets the delegate change the loaded state in place before it is
 * saved.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SiteToestemming.Core;

public sealed class JsonPolicyStore : IPolicyStore
{
    /// <summary>
    /// The same options are used for saving, loading and cloning, so names and enum strings
    /// round-trip unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    private readonly string _path;
    private readonly string _backupPath;
    /// <summary>
    /// ReadCore can write as well as read (new file, migration, repair), so every access, Read
    /// included, is serialized on this gate.
    /// </summary>
    private readonly object _gate = new();

    public JsonPolicyStore(string path)
    {
        // Backup and temp names are built from this absolute path, so later changes to the current
        // directory do not move them.
        _path = Path.GetFullPath(path);
        _backupPath = _path + ".last-good";
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
    }

    public PolicyState Read()
    {
        lock (_gate)
            return Clone(ReadCore());
    }

    public T Update<T>(Func<PolicyState, T> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        lock (_gate)
        {
            var state = ReadCore();
            // The delegate changes the loaded state in place. If it throws, nothing is written and
            // the exception reaches the caller.
            var result = change(state);
            WriteAtomically(state);
            return result;
        }
    }

    private PolicyState ReadCore()
    {
        // A missing file produces a default state that is saved at once, which also creates the
        // backup through the first-write branch.
        if (!File.Exists(_path))
        {
            var state = new PolicyState();
            WriteAtomically(state);
            return state;
        }

        try
        {
            var current = Deserialize(_path);
            // RequiresRewrite is set when migration or rule cleanup changed anything, so the file
            // on disk catches up with what was returned.
            if (current.RequiresRewrite)
                WriteAtomically(current.State);

            return current.State;
        }
        catch (JsonException ex)
        {
            // A damaged main file falls back to the backup, which is then written back as the
            // main file. An IO error (a locked file, a failed rewrite) is not damage and is thrown.
            if (!File.Exists(_backupPath))
                throw new InvalidDataException("Het beleid is beschadigd en er is geen herstelkopie.", ex);

            try
            {
                var backup = Deserialize(_backupPath);
                // Repair mode keeps the readable backup from being overwritten by the damaged main
                // file before the repaired one is in place.
                WriteAtomically(backup.State, preserveExistingBackup: true);
                return backup.State;
            }
            catch (Exception backupEx) when (backupEx is JsonException or IOException)
            {
                throw new InvalidDataException(
                    "Het beleid en de herstelkopie zijn beschadigd.",
                    new AggregateException(ex, backupEx));
            }
        }
    }

    /// <summary>
    /// JSON "null" is turned into a JsonException, so ReadCore treats it like damage. Versions 1 to
    /// 6 are accepted and stamped 6. Version 1 also loses its Requests, and
    /// ChildConfigurationRevision becomes 1 if a child SID is set, otherwise 0. A version-3 file
    /// comes back as 6 with RequiresRewrite true. Version 7 throws, which sends ReadCore to the
    /// backup.
    /// </summary>
    private static DeserializeResult Deserialize(string path)
    {
        using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var state = JsonSerializer.Deserialize<PolicyState>(input, JsonOptions)
            ?? throw new JsonException("Leeg beleidsbestand.");
        // Answers stored with schema v1 are discarded so that they are asked again.
        bool rewrite = false;
        if (state.SchemaVersion == 1)
        {
            state.Requests.Clear();
            state.ChildConfigurationRevision =
                string.IsNullOrWhiteSpace(state.ChildAccountSid) ? 0 : 1;
            rewrite = true;
        }
        else if (state.SchemaVersion is not 2 and not 3 and not 4 and not 5 and not 6)
            throw new JsonException($"Niet-ondersteunde beleidsversie {state.SchemaVersion}.");

        if (state.SchemaVersion != 6)
        {
            state.SchemaVersion = 6;
            rewrite = true;
        }

        // Deserialized dictionaries get default comparers, so they are rebuilt with the store's
        // comparers before rules are checked.
        state = NormalizeCollections(state);
        if (SanitizeRules(state))
            rewrite = true;

        return new DeserializeResult(state, rewrite);
    }

    private void WriteAtomically(PolicyState state, bool preserveExistingBackup = false)
    {
        // The state is stamped and cleaned here too, so the check on the temp file below cannot
        // reject it for version or rule reasons.
        state.SchemaVersion = 6;
        SanitizeRules(state);
        var tempPath = _path + ".tmp";
        using (var output = new FileStream(
            tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            JsonSerializer.Serialize(output, state, JsonOptions);
            output.Flush(flushToDisk: true);
        }

        // Never replace the last usable policy with JSON that we would reject
        // on the next start.
        Deserialize(tempPath);
        // In a normal save, the current main file becomes the backup first, so the backup holds
        // the previous version.
        if (File.Exists(_path))
        {
            // Do not overwrite the only readable rollback copy during repair.
            if (!preserveExistingBackup)
                File.Copy(_path, _backupPath, overwrite: true);
            File.Move(tempPath, _path, overwrite: true);
            if (preserveExistingBackup) File.Copy(_path, _backupPath, overwrite: true);
        }
        else
        {
            // On the very first save, the main file and the backup end up with the same content.
            File.Move(tempPath, _path);
            File.Copy(_path, _backupPath, overwrite: true);
        }
    }

    /// <summary>
    /// The JSON round trip yields an object graph that shares nothing with the loaded one. Its
    /// dictionaries then get the store's comparers again.
    /// </summary>
    private static PolicyState Clone(PolicyState state)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        return NormalizeCollections(JsonSerializer.Deserialize<PolicyState>(json, JsonOptions)!);
    }

    private static PolicyState NormalizeCollections(PolicyState state)
    {
        // Native-app and app-internet keys compare ordinally (case matters). Rule, request and
        // browser-backup keys ignore case.
        state.EnabledCategories = new Dictionary<Category, bool>(state.EnabledCategories);
        state.NativeApps = new Dictionary<string, NativeAppPermission>(state.NativeApps ?? [], StringComparer.Ordinal);
        state.AppInternetRules = new Dictionary<string, AppInternetPermission>(
            state.AppInternetRules ?? [], StringComparer.Ordinal);
        state.Rules = new Dictionary<string, ExplicitRule>(
            state.Rules, StringComparer.OrdinalIgnoreCase);
        state.QuarantinedRules = new Dictionary<string, ExplicitRule>(
            state.QuarantinedRules ?? [], StringComparer.OrdinalIgnoreCase);
        state.Requests = new Dictionary<string, PermissionRequest>(
            state.Requests, StringComparer.OrdinalIgnoreCase);
        state.BrowserPolicyBackups = new Dictionary<string, BrowserPolicyBackup>(
            state.BrowserPolicyBackups, StringComparer.OrdinalIgnoreCase);
        return state;
    }

    /// <summary>
    /// Entries starting with "service:" are kept as they are. Every other domain goes through
    /// DomainNormalizer. If two entries normalize to the same domain, the one with the later
    /// ChangedAtUtc wins, and on a tie the one enumerated last wins. Invalid Allow entries
    /// disappear, while invalid Block entries are added to the existing quarantine. Returns true
    /// when either dictionary differs from before.
    /// </summary>
    private static bool SanitizeRules(PolicyState state)
    {
        var clean = new Dictionary<string, ExplicitRule>(StringComparer.OrdinalIgnoreCase);
        var quarantined = new Dictionary<string, ExplicitRule>(
            state.QuarantinedRules, StringComparer.OrdinalIgnoreCase);

        foreach (var rule in state.Rules.Values)
        {
            if (rule.Domain.StartsWith("service:", StringComparison.OrdinalIgnoreCase))
            {
                // The key is taken from rule.Domain, not from the old dictionary key, so a
                // mismatched key is corrected here.
                clean[rule.Domain] = rule;
                continue;
            }

            try
            {
                var normalized = DomainNormalizer.NormalizeManualRule(rule.Domain);
                var normalizedRule = rule with { Domain = normalized };
                if (!clean.TryGetValue(normalized, out var existing)
                    || normalizedRule.ChangedAtUtc >= existing.ChangedAtUtc)
                {
                    clean[normalized] = normalizedRule;
                }
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException)
            {
                // Invalid allow entries are dropped; invalid block entries are
                // retained so persistence cannot silently remove protection.
                if (rule.Action == ExplicitRuleAction.Block)
                    quarantined[rule.Domain] = rule;
            }
        }

        // Keys are compared through the right-hand dictionary's case-insensitive comparer, and
        // values through record equality.
        bool changed = !DictionariesEqual(state.Rules, clean)
                       || !DictionariesEqual(state.QuarantinedRules, quarantined);
        state.Rules = clean;
        state.QuarantinedRules = quarantined;
        return changed;
    }

    private static bool DictionariesEqual(
        IReadOnlyDictionary<string, ExplicitRule> left,
        IReadOnlyDictionary<string, ExplicitRule> right)
        => left.Count == right.Count &&
           left.All(pair => right.TryGetValue(pair.Key, out var value) && value == pair.Value);

    private sealed record DeserializeResult(PolicyState State, bool RequiresRewrite);
}
