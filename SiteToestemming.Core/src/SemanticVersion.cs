/*
 * Parses major.minor.patch strings with optional prerelease and build parts, and orders them.
 * Numbers are compared first. A release then ranks above any prerelease with the same numbers, and
 * prereleases are compared identifier by identifier. Build metadata is matched but discarded, so
 * it affects neither equality, ordering nor ToString.
 */
using System.Globalization;
using System.Numerics;
using System.Text.RegularExpressions;

namespace SiteToestemming.Core;

/// <summary>Semantische versie met echte prerelease-volgorde.</summary>
public readonly partial record struct SemanticVersion(int Major, int Minor, int Patch, string PreRelease)
    : IComparable<SemanticVersion>
{
    /// <summary>
    /// Leading zeros are rejected in the numeric parts. A part too large for int still matches the
    /// pattern, but int.Parse then throws OverflowException instead of FormatException.
    /// </summary>
    [GeneratedRegex(@"^(0|[1-9]\d*)\.(0|[1-9]\d*)\.(0|[1-9]\d*)(?:-([0-9A-Za-z.-]+))?(?:\+[0-9A-Za-z.-]+)?$")]
    private static partial Regex Pattern();

    public static SemanticVersion Parse(string value)
    {
        // Null is treated as empty and so ends in FormatException.
        var match = Pattern().Match(value ?? string.Empty);
        if (!match.Success)
        {
            throw new FormatException("De updateversie is ongeldig.");
        }

        return new SemanticVersion(
            int.Parse(match.Groups[1].Value),
            int.Parse(match.Groups[2].Value),
            int.Parse(match.Groups[3].Value),
            match.Groups[4].Success ? match.Groups[4].Value : null);
    }

    public int CompareTo(SemanticVersion other)
    {
        var comparison = Major.CompareTo(other.Major);
        if (comparison == 0)
        {
            comparison = Minor.CompareTo(other.Minor);
        }

        if (comparison == 0)
        {
            comparison = Patch.CompareTo(other.Patch);
        }

        if (comparison != 0)
        {
            return comparison;
        }

        // For example, 1.0.0 ranks above 1.0.0-rc.1.
        if (PreRelease is null)
        {
            return other.PreRelease is null ? 0 : 1;
        }

        if (other.PreRelease is null)
        {
            return -1;
        }

        var left = PreRelease.Split('.');
        var right = other.PreRelease.Split('.');
        // When all shared identifiers are equal, the shorter list ranks lower: "alpha" < "alpha.1"
        // because the left list runs out at index 1.
        for (var index = 0; index < Math.Max(left.Length, right.Length); index++)
        {
            if (index == left.Length)
            {
                return -1;
            }

            if (index == right.Length)
            {
                return 1;
            }

            var identifierComparison = CompareIdentifier(left[index], right[index]);
            if (identifierComparison != 0)
            {
                return identifierComparison;
            }
        }

        return 0;
    }

    /// <summary>
    /// Build metadata was not kept by Parse and so never appears here.
    /// </summary>
    public override string ToString() =>
        $"{Major}.{Minor}.{Patch}{(PreRelease is null ? string.Empty : "-" + PreRelease)}";

    private static int CompareIdentifier(string left, string right)
    {
        // Numeric identifiers compare by value (2 < 10) and rank below alphanumeric ones (1 <
        // beta); only digits make a numeric identifier, of any length. Other identifiers compare
        // ordinally by character code.
        var leftIsNumeric = BigInteger.TryParse(left, NumberStyles.None, CultureInfo.InvariantCulture, out var leftValue);
        var rightIsNumeric = BigInteger.TryParse(right, NumberStyles.None, CultureInfo.InvariantCulture, out var rightValue);
        if (leftIsNumeric && rightIsNumeric)
        {
            return leftValue.CompareTo(rightValue);
        }

        if (leftIsNumeric)
        {
            return -1;
        }

        if (rightIsNumeric)
        {
            return 1;
        }

        // Ordinal comparison places uppercase before lowercase, so "RC" < "beta".
        return string.Compare(left, right, StringComparison.Ordinal);
    }
}
