/*
 * Parses version strings, orders them, and tests them against comparator ranges, and also holds
 * string constants for package types and optional content. SemanticVersion fills missing minor and
 * patch numbers with zero, so "1.2" prints as "1.2.0". VersionRange keeps a list of operator and
 * version pairs, and Contains requires each pair to hold for the version under test. Because
 * Equals and GetHashCode follow CompareTo, versions that compare equal behave as one key in sets
 * and dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace VeldaLin.Packages
{
    /// <summary>
    /// Semantic version: MAJOR.MINOR.PATCH with an optional prerelease.
    /// Comparison follows SemVer 2.0.0; build metadata is not accepted.
    /// </summary>
    public sealed class SemanticVersion : IComparable<SemanticVersion>, IEquatable<SemanticVersion>
    {
        public int Major { get; }
        public int Minor { get; }
        public int Patch { get; }
        public string Prerelease { get; }

        private SemanticVersion(int major, int minor, int patch, string prerelease)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
            Prerelease = prerelease;
        }

        /// <summary>
        /// Each number group takes at most nine digits with no leading zero, so int.Parse in Number
        /// can never overflow. Prerelease identifiers are not held to that rule, so "rc.01" is
        /// accepted.
        /// </summary>
        private static readonly Regex Format = new Regex(
            @"^(0|[1-9][0-9]{0,8})(?:\.(0|[1-9][0-9]{0,8}))?(?:\.(0|[1-9][0-9]{0,8}))?(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?\z",
            RegexOptions.CultureInvariant);

        /// <summary>Accepts 1, 1.2, 1.2.3 and 1.2.3-rc.1.</summary>
        public static bool TryParse(string text, out SemanticVersion version)
        {
            version = null;
            // A null text returns false here instead of throwing.
            var match = text == null ? null : Format.Match(text);
            if (match == null || !match.Success) return false;
            // A missing minor or patch group becomes 0 through Number, so "1" parses as 1.0.0.
            version = new SemanticVersion(
                Number(match.Groups[1]),
                Number(match.Groups[2]),
                Number(match.Groups[3]),
                match.Groups[4].Success ? match.Groups[4].Value : null);
            return true;
        }

        public static SemanticVersion Parse(string text)
        {
            if (!TryParse(text, out var version)) throw new FormatException("Not a version: " + text);
            return version;
        }

        private static int Number(System.Text.RegularExpressions.Group group)
        {
            // The value is read with the invariant culture, so local number settings do not change
            // how a version parses.
            return group.Success ? int.Parse(group.Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        }

        public int CompareTo(SemanticVersion other)
        {
            // A null version sorts below every version.
            if (other == null) return 1;
            var diff = Major.CompareTo(other.Major);
            if (diff == 0) diff = Minor.CompareTo(other.Minor);
            if (diff == 0) diff = Patch.CompareTo(other.Patch);
            if (diff != 0) return diff;

            // Ordinal equality. It covers two versions without a prerelease and two identical
            // prerelease strings.
            if (Prerelease == other.Prerelease) return 0;
            if (Prerelease == null) return 1;         // 1.2.3 outranks 1.2.3-rc
            if (other.Prerelease == null) return -1;

            var left = Prerelease.Split('.');
            var right = other.Prerelease.Split('.');
            for (var i = 0; i < Math.Min(left.Length, right.Length); i++)
            {
                var leftNumeric = long.TryParse(left[i], out var leftNumber);
                var rightNumeric = long.TryParse(right[i], out var rightNumber);
                // Two numeric identifiers compare by value, and a numeric identifier ranks below a
                // non-numeric one. Other identifiers compare by ordinal order. For example, "rc.2"
                // against "rc.10" is equal on "rc" and then gives 2 < 10, so the result is -1.
                diff = leftNumeric && rightNumeric ? leftNumber.CompareTo(rightNumber)
                       : leftNumeric ? -1
                       : rightNumeric ? 1
                       : string.CompareOrdinal(left[i], right[i]);
                // Math.Sign turns the result into -1, 0 or 1 whatever the ordinal difference was.
                if (diff != 0) return Math.Sign(diff);
            }
            // When all shared identifiers are equal, the version with more identifiers ranks
            // higher. For example, "rc" is below "rc.1".
            return left.Length.CompareTo(right.Length);
        }

        /// <summary>
        /// Two versions are equal when CompareTo returns 0, so "1.0.0-rc.1" equals "1.0.0-rc.01".
        /// </summary>
        public bool Equals(SemanticVersion other) => other != null && CompareTo(other) == 0;
        public override bool Equals(object obj) => Equals(obj as SemanticVersion);
        /// <summary>
        /// The hash uses the same fields that CompareTo treats as equal, numeric prerelease
        /// identifiers by value, so equal versions such as rc.1 and rc.01 hash alike.
        /// </summary>
        public override int GetHashCode() => ((Major * 397 ^ Minor) * 397 ^ Patch) ^ (Prerelease?.Split('.').Aggregate(0, (hash, part) => hash * 31 ^ (long.TryParse(part, out var number) ? number.GetHashCode() : part.GetHashCode())) ?? 0);
        public override string ToString() => $"{Major}.{Minor}.{Patch}" + (Prerelease == null ? "" : "-" + Prerelease);
    }

    /// <summary>
    /// Comparator ranges written as space separated terms, such as ">=1.2.0 &lt;2.0.0";
    /// "*" matches all.
    /// </summary>
    public sealed class VersionRange
    {
        /// <summary>
        /// Each pair holds an operator in Key and the version it compares against in Value.
        /// </summary>
        private readonly List<KeyValuePair<string, SemanticVersion>> _terms;

        private VersionRange(List<KeyValuePair<string, SemanticVersion>> terms) { _terms = terms; }

        public static VersionRange Parse(string text)
        {
            // A blank range is rejected. An explicit "*" parses to an empty term list, and
            // Contains matches every version for it because All is true on no terms.
            if (string.IsNullOrWhiteSpace(text)) throw new FormatException("Empty version range.");
            var terms = new List<KeyValuePair<string, SemanticVersion>>();
            foreach (var part in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == "*") continue;
                // The operators ">=" and "<=" are tried before ">" and "<". Otherwise ">=1.0.0"
                // would match ">" and leave "=1.0.0" to parse, which fails.
                var op = new[] { ">=", "<=", ">", "<", "=" }.FirstOrDefault(o => part.StartsWith(o, StringComparison.Ordinal));
                var version = SemanticVersion.Parse(part.Substring(op?.Length ?? 0));
                // A term with no operator, such as "1.2.0", becomes an exact "=" match.
                terms.Add(new KeyValuePair<string, SemanticVersion>(op ?? "=", version));
            }
            return new VersionRange(terms);
        }

        public bool Contains(SemanticVersion version)
        {
            return _terms.All(term =>
            {
                var diff = version.CompareTo(term.Value);
                switch (term.Key)
                {
                    case ">=": return diff >= 0;
                    case "<=": return diff <= 0;
                    case ">": return diff > 0;
                    case "<": return diff < 0;
                    // The "=" operator lands here and needs CompareTo to return 0.
                    default: return diff == 0;
                }
            });
        }
    }

    public static class OptionalContent
    {
        public const string Renderer3D = "renderer-godot";
    }

    public static class PackageTypes
    {
        public const string Maps = "maps";
        public const string Geodata = "geodata";
        public const string Renderer3D = "renderer3d";
        public const string Plugin = "plugin";
        public const string Script = "script";
        public const string App = "app";
    }
}
