/*
 * Keeps a short-lived, in-memory record of blocked requests, one entry per request key, child
 * account SID and configuration revision, with string parts compared case-insensitively. Each
 * Record, GetRecent and GetCurrent call first drops entries last seen more than 15 minutes ago.
 * Record also evicts the oldest entries once more than 512 remain. GetCurrent and GetLast return
 * only entries matching both the account and the exact revision, so entries under any other
 * revision are never returned for that revision.
 */
using System.Collections.Concurrent;
using SiteToestemming.Core;

namespace SiteToestemming.Service;

public sealed class BlockedAttemptRegistry(TimeProvider timeProvider)
{
    private static readonly TimeSpan RequestWindow = TimeSpan.FromMinutes(15);
    private const int MaximumRecentAttempts = 512;
    /// <summary>
    /// Keyed with the case-insensitive comparer below, so "ABC" and "abc" keys share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<AttemptScope, ScopedBlockedAttempt> _attempts = new(new AttemptScopeComparer());

    public void Record(PolicyDecision decision)
    {
        var attempt = new ScopedBlockedAttempt(new BlockedAttempt(
            decision.RequestKey,
            decision.DisplayName,
            decision.NormalizedHost,
            decision.Category,
            timeProvider.GetUtcNow()), decision.ChildConfigurationRevision, decision.ChildAccountSid);
        var key = new AttemptScope(decision.RequestKey, decision.ChildAccountSid, decision.ChildConfigurationRevision);
        // A repeat of the same scope replaces the stored attempt, which refreshes its
        // LastSeenAtUtc rather than adding a second entry.
        _attempts.AddOrUpdate(key, attempt, (_, _) => attempt);
        Prune();
        // Evicts by smallest LastSeenAtUtc until the count is back to 512, so the 513th distinct
        // scope pushes out whichever entry was seen longest ago.
        while (_attempts.Count > MaximumRecentAttempts)
        {
            var oldest = _attempts.Values.MinBy(item => item.Attempt.LastSeenAtUtc);
            if (oldest is null)
            {
                break;
            }

            // The key is found by reference to the chosen value, and the pair overload removes it
            // only if that key still maps to this value.
            var oldestEntry = _attempts.FirstOrDefault(entry => ReferenceEquals(entry.Value, oldest));
            if (oldestEntry.Value is not null)
            {
                _attempts.TryRemove(new KeyValuePair<AttemptScope, ScopedBlockedAttempt>(oldestEntry.Key, oldestEntry.Value));
            }
        }
    }

    public BlockedAttempt? GetRecent(string key, string childAccountSid, long childConfigurationRevision)
    {
        Prune();
        var scope = new AttemptScope(key, childAccountSid, childConfigurationRevision);
        return _attempts.TryGetValue(scope, out var attempt) ? attempt.Attempt : null;
    }

    public BlockedAttempt? GetLast(string childAccountSid, long childConfigurationRevision)
        => GetCurrent(childAccountSid, childConfigurationRevision).FirstOrDefault();

    public IReadOnlyList<BlockedAttempt> GetCurrent(string childAccountSid, long childConfigurationRevision)
    {
        Prune();
        return _attempts
            .Where(entry => entry.Key.ChildConfigurationRevision == childConfigurationRevision &&
                            childAccountSid.Equals(entry.Key.ChildAccountSid, StringComparison.OrdinalIgnoreCase))
            .Select(entry => entry.Value)
            .OrderByDescending(attempt => attempt.Attempt.LastSeenAtUtc)
            .Select(attempt => attempt.Attempt)
            .ToArray();
    }

    public void Clear()
    {
        _attempts.Clear();
    }

    private void Prune()
    {
        // With a 15-minute window, an attempt last seen 16 minutes ago falls before the cutoff and
        // is removed, one seen 14 minutes ago stays.
        var cutoff = timeProvider.GetUtcNow() - RequestWindow;
        foreach (var entry in _attempts.Where(entry => entry.Value.Attempt.LastSeenAtUtc < cutoff))
        {
            _attempts.TryRemove(entry);
        }
    }

    private readonly record struct AttemptScope(string RequestKey, string ChildAccountSid, long ChildConfigurationRevision);

    private sealed record ScopedBlockedAttempt(BlockedAttempt Attempt, long ChildConfigurationRevision, string ChildAccountSid);

    private sealed class AttemptScopeComparer : IEqualityComparer<AttemptScope>
    {
        public bool Equals(AttemptScope left, AttemptScope right) => left.ChildConfigurationRevision == right.ChildConfigurationRevision &&
            StringComparer.OrdinalIgnoreCase.Equals(left.RequestKey, right.RequestKey) &&
            StringComparer.OrdinalIgnoreCase.Equals(left.ChildAccountSid, right.ChildAccountSid);

        /// <summary>
        /// A null account SID hashes as 0, matching Equals, which treats two null SIDs as equal.
        /// </summary>
        public int GetHashCode(AttemptScope scope) => HashCode.Combine(
            StringComparer.OrdinalIgnoreCase.GetHashCode(scope.RequestKey),
            scope.ChildAccountSid is null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(scope.ChildAccountSid),
            scope.ChildConfigurationRevision);
    }
}
