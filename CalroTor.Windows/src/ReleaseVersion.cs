/*
 * Parses strings such as "v1.2-beta.1+build" into a four-part number plus prerelease identifiers
 * and orders them by SemVer precedence. Parse returns null instead of throwing for unmatched or
 * out-of-range input. Build metadata is matched but discarded, so it never affects ordering.
 */
namespace CalroTor.Windows;

using System;
using System.Text.RegularExpressions;
using System.Linq;

/// <summary>SemVer-style release ordering with up to four numeric parts and ordered prerelease identifiers.</summary>
sealed partial record ReleaseVersion(Version Number, string[] Prerelease) : IComparable<ReleaseVersion>
{
    public static ReleaseVersion? Parse(string? text)
    {
        if (text is null) return null;
        var match = Pattern().Match(text);
        if (!match.Success) return null;
        var parts = match.Groups["number"].Value.Split('.');
        var numbers = new int[4];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        var pre = match.Groups["prerelease"].Value;
        var prerelease = pre.Length == 0 ? Array.Empty<string>() : pre.Split('.');
        // SemVer forbids numeric prerelease identifiers with leading zeros.
        if (prerelease.Any(identifier => identifier is ['0', _, ..] && Numeric(identifier))) return null;
        return new ReleaseVersion(new Version(numbers[0], numbers[1], numbers[2], numbers[3]), prerelease);
    }

    public int CompareTo(ReleaseVersion? other)
    {
        if (other is null) return 1;
        var value = Number.CompareTo(other.Number);
        if (value != 0) return value;
        // A release ranks above any prerelease of the same number: for 1.0 versus 1.0-rc,
        // true.CompareTo(false) gives 1.
        if (Prerelease.Length == 0 || other.Prerelease.Length == 0) return (Prerelease.Length == 0).CompareTo(other.Prerelease.Length == 0);
        for (var i = 0; i < Math.Min(Prerelease.Length, other.Prerelease.Length); i++)
        {
            var left = Prerelease[i]; var right = other.Prerelease[i];
            var leftNumber = Numeric(left); var rightNumber = Numeric(right);
            // Parse rejected leading zeros, so a longer numeric identifier is always the larger
            // one and length is checked before characters.
            if (leftNumber && rightNumber)
            {
                // "1" ≤ "10" numerically.
                value = left.Length == right.Length ? string.CompareOrdinal(left, right) : left.Length.CompareTo(right.Length);
            }
            else if (leftNumber) value = -1;
            else if (rightNumber) value = 1;
            else value = string.CompareOrdinal(left, right);
            if (value != 0) return value;
        }
        // When all shared identifiers match, the shorter list ranks lower, so 1.0-alpha <
        // 1.0-alpha.1 < 1.0-beta.
        return Prerelease.Length.CompareTo(other.Prerelease.Length);
    }

    static bool Numeric(string identifier) => identifier.All(char.IsAsciiDigit);

    [GeneratedRegex(@"\A[vV]?(?<number>[0-9]+(?:\.[0-9]+){0,3})(?:-(?<prerelease>[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();
}
