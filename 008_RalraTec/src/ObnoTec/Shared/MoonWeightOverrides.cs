/*
 * Turns a comma- or semicolon-separated override string into per-moon weights and answers lookups
 * against it. Resolve first calls Refresh, which reads the value through the getter and re-parses
 * only when the text differs from the last parse, so edits to the underlying setting take effect
 * on the next lookup. Each token passes through ParseToken and then ParseWeight, and lands in one
 * of two tables: namespaced keys go in the canonical table and everything else goes in as a
 * normalized alias. Resolve checks the canonical table, then the short key, config name and
 * display name, and falls back to the authored weight.
 */
namespace ObnoTec.Shared
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;

    /// <summary>
    /// Parses the per-moon weight override list. A moon's canonical key is resolved before its
    /// short key, config identifier, or display name. Keys are case-insensitive and anything that
    /// isn't a moon key, identifier, name, or name plus a whole-number weight is dropped with a
    /// warning that names the bad token.
    /// </summary>
    internal sealed class MoonWeightOverrides
    {
        /// <summary>
        /// Inclusive clamp range for parsed weights: 150 is stored as 100 and -3 as 0, each with a
        /// warning.
        /// </summary>
        internal const int MinimumWeight = 0;
        internal const int MaximumWeight = 100;

        private readonly Func<string> _getValue;
        private readonly Action<string> _logWarning;
        private readonly string _creatureName;
        /// <summary>
        /// Canonical keys are stored as typed apart from trimming, so matching is case-insensitive
        /// here; aliases are already lowercased letters and digits, so ordinal matching is enough
        /// for them.
        /// </summary>
        private readonly Dictionary<string, int> _canonicalWeights = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _aliasWeights = new Dictionary<string, int>(StringComparer.Ordinal);

        private string _parsedValue;
        private bool _hasParsed;

        internal MoonWeightOverrides(Func<string> getValue, Action<string> logWarning, string creatureName)
        {
            this._getValue = getValue ?? throw new ArgumentNullException(nameof(getValue));
            this._logWarning = logWarning;
            this._creatureName = string.IsNullOrWhiteSpace(creatureName) ? "Creature" : creatureName;
        }

        internal int Resolve(string canonicalKey, string shortKey, string configName, string displayName,
                             int authoredWeight)
        {
            Refresh();
            if (!string.IsNullOrWhiteSpace(canonicalKey)
                && this._canonicalWeights.TryGetValue(canonicalKey.Trim(), out var canonicalWeight))
            {
                return canonicalWeight;
            }

            // Alias candidates are tried in this order and the first hit wins; a candidate that
            // normalizes to nothing, such as null or '---', is skipped.
            return this.TryResolveAlias(shortKey, out var shortWeight)
                   || this.TryResolveAlias(configName, out shortWeight)
                   || this.TryResolveAlias(displayName, out shortWeight)
                   ? shortWeight
                   : authoredWeight;
        }

        private bool TryResolveAlias(string candidate, out int weight)
        {
            var normalized = NormalizeAlias(candidate);
            if (normalized.Length > 0)
            {
                return this._aliasWeights.TryGetValue(normalized, out weight);
            }

            weight = 0;
            return false;
        }

        private void Refresh()
        {
            var value = this._getValue() ?? string.Empty;
            if (this._hasParsed && string.Equals(value, this._parsedValue, StringComparison.Ordinal))
            {
                return;
            }

            this._hasParsed = true;
            this._parsedValue = value;
            // Both tables are cleared before parsing so that tokens removed from the setting stop
            // applying; a later duplicate token overwrites an earlier one.
            this._canonicalWeights.Clear();
            this._aliasWeights.Clear();

            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            foreach (var token in value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                this.ParseToken(token.Trim());
            }
        }

        private void ParseToken(string token)
        {
            // The last '=' or ':' splits the identifier from the weight, so in 'lethal:titan=7'
            // the '=' wins and 'lethal:titan' becomes the identifier.
            var equals = token.LastIndexOf('=');
            var colon = token.LastIndexOf(':');
            var separator = Math.Max(equals, colon);
            // Rejects a token with no separator (-1), one that starts with it such as ':5', or one
            // that ends with it such as 'Titan:'.
            if (separator <= 0 || separator >= token.Length - 1)
            {
                this.Warn(token, "expected Moon:Weight or namespace:moon=Weight");
                return;
            }

            var identifier = token.Substring(0, separator).Trim();
            // 'lethal:titan:7' splits at the final colon, which leaves a colon in the identifier,
            // so the namespaced form must use '='.
            if (identifier.IndexOf(':') >= 0 && separator != equals)
            {
                this.Warn(token, "namespaced moons must use namespace:moon=Weight");
                return;
            }

            var weightText = token.Substring(separator + 1).Trim();
            this.ParseWeight(identifier, weightText, token);
        }

        private void ParseWeight(string identifier, string weightText, string token)
        {
            // NumberStyles.Integer allows surrounding whitespace and a leading sign, so '-3'
            // parses and is then clamped to 0, while '2.5' is rejected.
            if (!int.TryParse(weightText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var weight))
            {
                this.Warn(token, "weight must be a whole number");
                return;
            }

            var clamped = Math.Max(MinimumWeight, Math.Min(MaximumWeight, weight));
            if (clamped != weight)
            {
                this._logWarning?.Invoke(
                    $"[{this._creatureName}] MoonWeightOverrides clamped '{token}' to {clamped}.");
            }

            if (identifier.IndexOf(':') >= 0)
            {
                // The key needs exactly one colon with text on both sides, so 'a:b:c=5' and
                // ':moon=5' are refused.
                if (!IsCanonicalKey(identifier))
                {
                    this.Warn(token, "namespaced moons must use namespace:moon=Weight");
                    return;
                }

                this._canonicalWeights[identifier] = clamped;
                return;
            }

            // '85 Offense' becomes '85offense' and 'Titan' becomes 'titan', so spacing,
            // punctuation and case don't affect matching.
            var alias = NormalizeAlias(identifier);
            if (alias.Length == 0)
            {
                this.Warn(token, "moon name is empty");
                return;
            }

            this._aliasWeights[alias] = clamped;
        }

        private static bool IsCanonicalKey(string identifier)
        {
            var separator = identifier.IndexOf(':');
            return separator > 0
                   && separator < identifier.Length - 1
                   && identifier.IndexOf(':', separator + 1) < 0;
        }

        private static string NormalizeAlias(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            var normalized = new StringBuilder(value.Length);
            foreach (var character in value)
            {
                if (char.IsLetterOrDigit(character))
                {
                    normalized.Append(char.ToLowerInvariant(character));
                }
            }

            return normalized.ToString();
        }

        private void Warn(string token, string reason)
        {
            this._logWarning?.Invoke($"[{this._creatureName}] Ignoring MoonWeightOverrides token '{token}': {reason}.");
        }
    }
}
