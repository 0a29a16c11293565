/*
 * Brings an observable list in line with a new snapshot using the fewest edits: it removes,
 * inserts, moves and replaces items, matched by key. Items that did not change stay the same
 * objects, so bindings and selection survive.
 */
using System.Collections.ObjectModel;

namespace SiteToestemming.Core;

/// <summary>
/// Werkt lijsten bij op sleutel, zodat de selectie niet bij elk verversen kwijtraakt.
/// </summary>
public static class SnapshotList
{
    public static void Update<T>(ObservableCollection<T> current, IEnumerable<T> desired, Func<T, string> key)
    {
        var desiredItems = desired.ToArray();
        var desiredKeys = desiredItems.Select(key).ToHashSet(StringComparer.Ordinal);
        // Duplicate keys are rejected before the list is changed at all.
        if (desiredKeys.Count != desiredItems.Length)
        {
            throw new ArgumentException("Snapshot bevat dubbele sleutels.");
        }

        // Goes backwards so that removing an item does not shift indexes that are still to be
        // checked.
        for (var i = current.Count - 1; i >= 0; i--)
        {
            if (!desiredKeys.Contains(key(current[i])))
            {
                current.RemoveAt(i);
            }
        }

        for (var desiredIndex = 0; desiredIndex < desiredItems.Length; desiredIndex++)
        {
            var oldIndex = -1;
            // Positions before desiredIndex are already final, so the search starts at
            // desiredIndex.
            for (var search = desiredIndex; search < current.Count; search++)
            {
                if (key(current[search]) == key(desiredItems[desiredIndex]))
                {
                    oldIndex = search;
                    break;
                }
            }

            if (oldIndex < 0)
            {
                current.Insert(desiredIndex, desiredItems[desiredIndex]);
                continue;
            }

            if (oldIndex != desiredIndex)
            {
                current.Move(oldIndex, desiredIndex);
            }

            // An item is replaced only if it differs by default equality, so records that are
            // equal by value are left in place.
            if (!EqualityComparer<T>.Default.Equals(current[desiredIndex], desiredItems[desiredIndex]))
            {
                current[desiredIndex] = desiredItems[desiredIndex];
            }
        }
    }
}
