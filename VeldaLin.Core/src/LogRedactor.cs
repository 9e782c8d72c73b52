/*
 * Masks registered secret strings in log text and then runs three regex substitutions over the
 * result. Secrets are kept in a process-wide array, in per-scope arrays and in a bounded list of
 * released scopes, and all three are guarded by Gate. Every change rebuilds Mixed, the merged
 * longest-first union, which the one-argument Redact reads without taking the lock. The
 * two-argument Redact instead builds a narrower union under the lock: the shared secrets plus
 * those of the named scope or its latest retired entry. Apply always replaces literal secrets
 * before any regex runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VeldaLin.Localization;

namespace VeldaLin
{
    /// <summary>
    /// Keeps credentials and provider/upstream-identifying text out of log text.
    /// </summary>
    public static class LogRedactor
    {
        /// <summary>
        /// Used for every literal secret and for Address matches; the other two regex passes use
        /// their own replacement strings.
        /// </summary>
        public const string Mask = "***";

        /// <summary>
        /// Both AddSecret overloads silently ignore shorter values, so a two-character value such
        /// as "ab" is never masked.
        /// </summary>
        private const int MinSecretLength = 3;
        /// <summary>
        /// When a 257th scope is released, the earliest retired one leaves Recent and, after
        /// Recompile, leaves Mixed as well.
        /// </summary>
        private const int MaxRetiredScopes = 256;

        private static readonly object Gate = new object();
        /// <summary>
        /// Never changed in place: Add either returns the same array or a new one, so a reference
        /// read under Gate stays stable after the lock is released.
        /// </summary>
        private static string[] Shared = new string[0];
        /// <summary>
        /// Ordinal keys mean that scope ids differing only in case are separate scopes.
        /// </summary>
        private static readonly Dictionary<string, string[]> Scopes =
            new Dictionary<string, string[]>(StringComparer.Ordinal);

        // Recently released scopes, bounded to MaxRetiredScopes; the oldest is dropped first.
        private static readonly List<KeyValuePair<string, string[]>> Recent = new List<KeyValuePair<string, string[]>>();

        // Published array. The hot path reads this with no lock at all.
        private static volatile string[] Mixed = new string[0];

        // Pattern shapes that are safe to hide without knowing the value
        private static readonly Regex UrlCredentials = new Regex(
            BooleanParsing.m(),
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex SensitiveQuery = new Regex(
            BooleanParsing.N(),
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Only applied to text that contains an '@'.
        private static readonly Regex Address = new Regex(
            BooleanParsing.n(),
            RegexOptions.CultureInvariant | RegexOptions.Compiled);

        /// <summary>
        /// Registers a secret that must never appear in logs.
        /// </summary>
        public static void AddSecret(string value)
        {
            // Null or short values return before the lock is taken.
            if (value == null || value.Length < MinSecretLength)
                return;

            lock (Gate)
            {
                Shared = Add(Shared, value);
                // Runs inside the lock because it enumerates Scopes and Recent, which are only
                // touched under Gate.
                Recompile();
            }
        }

        /// <summary>
        /// Registers a secret owned by one account's lifetime.
        /// </summary>
        public static void AddSecret(string scope, string value)
        {
            if (scope == null || value == null || value.Length < MinSecretLength)
                return;

            lock (Gate)
            {
                string[] current;
                // Leaves current null when the scope has no entry yet, so the first secret for a
                // scope creates it.
                Scopes.TryGetValue(scope, out current);
                Scopes[scope] = Add(current ?? new string[0], value);
                Recompile();
            }
        }

        /// <summary>
        /// Stops a scope accumulating without bound and retires it into a bounded window keyed by the same
        /// id, so frames still sitting in the drain queues when the account closes are redacted exactly.
        /// </summary>
        public static void ReleaseScope(string scope)
        {
            lock (Gate)
            {
                string[] retained;
                // An unknown scope, or one that is already released, returns without touching
                // Recent.
                if (scope == null || !Scopes.TryGetValue(scope, out retained))
                    return;

                Scopes.Remove(scope);
                // If a scope is re-added and released again it appears twice in Recent; the
                // two-argument Redact uses FindLast, so it picks the newer entry.
                Recent.Add(new KeyValuePair<string, string[]>(scope, retained));
                if (Recent.Count > MaxRetiredScopes)
                    Recent.RemoveAt(0);

                // Retired secrets stay in Mixed until they age out of Recent.
                Recompile();
            }
        }

        public static string Redact(string text)
        {
            // Null and empty text are returned unchanged. Mixed is read once, so a concurrent
            // Recompile never mixes two arrays within one call.
            return string.IsNullOrEmpty(text) ? text : Apply(text, Mixed);
        }

        /// <summary>
        /// Redacts one account's frame with the scope folded into the same pass, so masking happens once.
        /// A null scope falls back to the full set; an unknown one still gets the process-wide set.
        /// </summary>
        public static string Redact(string text, string scope)
        {
            // A null scope uses Mixed, which covers every live and retired scope.
            if (scope == null || string.IsNullOrEmpty(text))
                return Redact(text);

            string[] combined;
            lock (Gate)
            {
                string[] retained;
                if (!Scopes.TryGetValue(scope, out retained))
                    retained = Recent.FindLast(kv => kv.Key == scope).Value ?? new string[0];

                // Recomputed on every call. Other accounts' secrets are left out, so they are not
                // masked in this frame.
                combined = Merge(Shared.Concat(retained));
            }
            // Runs outside the lock on an array that no other thread holds.
            return Apply(text, combined);
        }

        private static string[] Add(string[] current, string value)
        {
            // A value already present returns the same instance, so adding "abcd" twice does not
            // grow the array.
            return Array.IndexOf(current, value) < 0 ? Merge(current.Concat(new[] { value })) : current;
        }

        /// <summary>Longest first, so a shorter secret never splits a longer one before it is replaced.</summary>
        private static string[] Merge(IEnumerable<string> values)
        {
            // Example: with "pass" and "password", "password" is replaced first and becomes "***";
            // in the reverse order "pass" would match first and leave "***word".
            return values.Distinct(StringComparer.Ordinal)
                         .OrderByDescending(s => s.Length)
                         .ToArray();
        }

        private static string Apply(string text, string[] secrets)
        {
            // string.Replace is ordinal and case-sensitive, so "Secret" does not mask "secret".
            foreach (var secret in secrets)
                text = text.Replace(secret, Mask);

            text = UrlCredentials.Replace(text, BooleanParsing.l());

            text = SensitiveQuery.Replace(text, BooleanParsing.M());

            // The Address regex is skipped entirely when no '@' is present.
            return text.IndexOf('@') < 0 ? text : Address.Replace(text, Mask);
        }

        private static void Recompile()
        {
            // Union of the shared, live-scope and retired-scope secrets, deduplicated and ordered
            // longest first.
            Mixed = Merge(Shared.Concat(Scopes.Values.SelectMany(s => s))
                                .Concat(Recent.SelectMany(kv => kv.Value)));
        }
    }
}
