/*
 * Parses a text setting of per-moon spawn weight overrides and answers weight lookups from it.
 * Resolve first calls Refresh, which reads the setting through the supplied delegate and rebuilds
 * both tables only when the string differs from the one last parsed. Entries separated by commas
 * or semicolons become either a namespaced key (namespace:moon=Weight) or a plain alias
 * (Moon:Weight or Moon=Weight), and malformed entries are skipped with a warning. A lookup tries
 * the namespaced key, then three alias candidates, and otherwise falls back to the caller's
 * authored weight.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ObnoTec.Shared
{
    internal sealed class MoonWeightOverrides
    {
        internal const int MinimumWeight = 0;
        internal const int MaximumWeight = 100;

        private readonly Func<string> _getValue;
        private readonly Action<string> _logWarning;
        private readonly string _creatureName;
        /// <summary>
        /// Namespaced keys match exactly apart from letter case; aliases are stored already
        /// normalized, so ordinal comparison is enough for them.
        /// </summary>
        private readonly Dictionary<string, int> _canonicalWeights =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _aliasWeights =
            new Dictionary<string, int>(StringComparer.Ordinal);

        private string _parsedValue;
        private bool _hasParsed;

        internal MoonWeightOverrides(Func<string> getValue, Action<string> logWarning, string creatureName)
        {
            _getValue = getValue ?? throw new ArgumentNullException(nameof(getValue));
            // May be null; every warning goes through ?.Invoke, so warnings are then dropped.
            _logWarning = logWarning;
            _creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
        }

        internal int Resolve(
            string canonicalKey,
            string shortKey,
            string configName,
            string displayName,
            int authoredWeight)
        {
            // Refresh runs on every lookup, so a changed setting applies from the next call
            // onward.
            Refresh();

            if (!string.IsNullOrWhiteSpace(canonicalKey)
                && _canonicalWeights.TryGetValue(canonicalKey.Trim(), out int weight))
            {
                return weight;
            }

            // The || chain stops at the first hit, so shortKey outranks configName, which outranks
            // displayName; e.g. "Moon-A:40" is stored as alias "moona" and answers any of them
            // spelled "Moon A" or "moon-a".
            if (TryResolveAlias(shortKey, out weight)
                || TryResolveAlias(configName, out weight)
                || TryResolveAlias(displayName, out weight))
            {
                return weight;
            }

            // With no matching override, or an empty setting, the authored weight is returned as
            // given and is not clamped here.
            return authoredWeight;
        }

        private bool TryResolveAlias(string candidate, out int weight)
        {
            // Null, blank or punctuation-only candidates normalize to "" and count as a miss
            // rather than matching anything.
            string normalized = NormalizeAlias(candidate);
            if (normalized.Length > 0)
            {
                return _aliasWeights.TryGetValue(normalized, out weight);
            }

            weight = 0;
            return false;
        }

        private void Refresh()
        {
            string value = _getValue() ?? string.Empty;
            if (_hasParsed && string.Equals(value, _parsedValue, StringComparison.Ordinal))
            {
                return;
            }

            _hasParsed = true;
            _parsedValue = value;
            // Clearing before parsing means entries removed from the setting stop applying; a
            // later duplicate entry overwrites an earlier one, so the last one wins.
            _canonicalWeights.Clear();
            _aliasWeights.Clear();

            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            string[] tokens = value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string rawToken in tokens)
            {
                ParseToken(rawToken.Trim());
            }
        }

        private void ParseToken(string token)
        {
            // Accept both the colon syntax and the equals syntax. Using the last
            // separator keeps canonical namespace:moon keys intact while still
            // accepting a plain Moon:Weight pair.
            int equalsIndex = token.LastIndexOf('=');
            int colonIndex = token.LastIndexOf(':');
            int separatorIndex = Math.Max(equalsIndex, colonIndex);
            // Rejects -1 (no separator), 0 (nothing before it) and a separator as the last
            // character (no weight), e.g. "=5" or "Moon:".
            if (separatorIndex <= 0 || separatorIndex >= token.Length - 1)
            {
                Warn(token, "expected Moon:Weight or namespace:moon=Weight");
                return;
            }

            string identifier = token.Substring(0, separatorIndex).Trim();
            // In "vendor:Moon:30" the last colon is chosen, which leaves a colon in the identifier
            // while the separator is not '=', so the entry is refused; "vendor:Moon=30" splits at
            // '=' and passes.
            if (identifier.IndexOf(':') >= 0 && separatorIndex != equalsIndex)
            {
                Warn(token, "namespaced moons must use namespace:moon=Weight");
                return;
            }

            string weightText = token.Substring(separatorIndex + 1).Trim();
            ParseWeight(identifier, weightText, token);
        }

        private void ParseWeight(string identifier, string weightText, string token)
        {
            // The invariant culture with NumberStyles.Integer accepts surrounding whitespace and a
            // leading sign but no decimals or group separators; values outside the int range also
            // fail here and are ignored.
            if (!int.TryParse(
                weightText,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int authoredWeight))
            {
                Warn(token, "weight must be a whole number");
                return;
            }

            // Out-of-range weights are kept rather than dropped: "Moon:250" stores 100 and
            // "Moon:-5" stores 0, each with a warning.
            int weight = Math.Max(MinimumWeight, Math.Min(MaximumWeight, authoredWeight));
            if (weight != authoredWeight)
            {
                _logWarning?.Invoke(
                    $"[{_creatureName}] MoonWeightOverrides clamped '{token}' to {weight}.");
            }

            if (identifier.IndexOf(':') >= 0)
            {
                // IsCanonicalKey demands exactly one colon with text on both sides, so "a::b" or
                // ":moon" is refused.
                if (!IsCanonicalKey(identifier))
                {
                    Warn(token, "namespaced moons must use namespace:moon=Weight");
                    return;
                }

                _canonicalWeights[identifier] = weight;
                return;
            }

            // "Moon-A 2" and "moona2" reduce to the same key, so spacing, punctuation and case in
            // the setting do not matter.
            string normalizedAlias = NormalizeAlias(identifier);
            if (normalizedAlias.Length == 0)
            {
                Warn(token, "moon name is empty");
                return;
            }

            _aliasWeights[normalizedAlias] = weight;
        }

        private static bool IsCanonicalKey(string identifier)
        {
            int separatorIndex = identifier.IndexOf(':');
            return separatorIndex > 0
                && separatorIndex < identifier.Length - 1
                && identifier.IndexOf(':', separatorIndex + 1) < 0;
        }

        /// <summary>Lower-cases a moon name and keeps only its letters and digits.</summary>
        private static string NormalizeAlias(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                {
                    builder.Append(char.ToLowerInvariant(c));
                }
            }

            return builder.ToString();
        }

        private void Warn(string token, string reason)
        {
            _logWarning?.Invoke(
                $"[{_creatureName}] Ignoring MoonWeightOverrides token '{token}': {reason}.");
        }
    }
}
