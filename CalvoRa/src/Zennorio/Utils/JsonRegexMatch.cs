/*
 * Picks, from a JSON array of named rule sets, the name of the first set whose rules all match an
 * input dictionary of strings. The JSON has the form [["name", ["key", "pattern"], ...], ...]. The
 * public FindFirstMatch overloads parse it into RuleSet and Rule objects, then try the sets in
 * order and stop at the first set in which every rule finds its key in the dictionary with a value
 * that the pattern matches in full. Parse errors and regex failures go to the optional onException
 * callback instead of being thrown. JSON line numbers kept while loading appear in the error
 * messages.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Zennorio.Utils
{
    public static class JsonRegexMatch
    {
        /// <summary>
        /// Ordinal comparison, so keys in a dictionary built with CreateDict are matched
        /// case-sensitively and without regard to culture.
        /// </summary>
        public static readonly StringComparer RuleSetNameComparer = StringComparer.Ordinal;

        public static Dictionary<string, string> CreateDict()
        {
            return new Dictionary<string, string>(RuleSetNameComparer);
        }

        /// <summary>
        /// Returns null both when no set matches and when the JSON fails to parse; only the
        /// callback tells the two apart. Example: [["A", ["os", "Win.*"]], ["B"]] with os = "Linux"
        /// gives "B", because A's rule fails and B has no rules at all.
        /// </summary>
        public static string FindFirstMatch(IReadOnlyDictionary<string, string> inputDict, string json, Action<Exception> onException = null)
        {
            RuleSet[] ruleSets;
            try { ruleSets = ParseRuleSets(json); }
            catch (Exception ex) { onException?.Invoke(ex); return null; }
            RuleSet ruleSet = FindFirstMatch(inputDict, ruleSets, onException);
            return ruleSet?.Name;
        }

        public static string FindFirstMatch(IReadOnlyDictionary<string, string> inputDict, JArray array, Action<Exception> onException = null)
        {
            RuleSet[] ruleSets;
            try { ruleSets = ParseRuleSets(array); }
            catch (Exception ex) { onException?.Invoke(ex); return null; }
            RuleSet ruleSet = FindFirstMatch(inputDict, ruleSets, onException);
            return ruleSet?.Name;
        }

        /// <summary>
        /// A rule set with no rules matches any dictionary. When a set fails because its regex
        /// threw, the exception is reported and the search goes on with the next set, so one bad
        /// pattern does not hide later matches.
        /// </summary>
        private static RuleSet FindFirstMatch(IReadOnlyDictionary<string, string> inputDict, RuleSet[] ruleSets, Action<Exception> onException)
        {
            try
            {
                if (ruleSets == null || ruleSets.Length == 0) return null;
                foreach (RuleSet rs in ruleSets)
                {
                    if (rs.AreAllMatching(inputDict, out Exception ex)) return rs;
                    if (ex != null) onException?.Invoke(ex);
                }
            }
            catch (Exception ex) { onException?.Invoke(ex); }
            return null;
        }

        private static RuleSet[] ParseRuleSets(string json)
        {
            using (StringReader sr = new StringReader(json))
            using (JsonTextReader jsonReader = new JsonTextReader(sr))
            {
                // Loading line info lets GetLineNumber report real JSON lines in error messages;
                // without it they read -1. JArray.Load throws if the top-level value is not an
                // array, and the caller passes that to the callback.
                JsonLoadSettings settings = new JsonLoadSettings() { LineInfoHandling = LineInfoHandling.Load };
                JArray array = JArray.Load(jsonReader, settings);
                return ParseRuleSets(array);
            }
        }

        /// <summary>
        /// Any malformed entry throws, so one bad rule set makes the whole array unusable instead
        /// of being skipped.
        /// </summary>
        private static RuleSet[] ParseRuleSets(JArray array)
        {
            if (array == null) throw new ArgumentNullException(nameof(array));
            List<RuleSet> list = new List<RuleSet>();
            for (int ruleSetIndex = 0; ruleSetIndex < array.Count; ruleSetIndex++)
            {
                JToken jToken = array[ruleSetIndex];
                if (jToken.Type != JTokenType.Array) throw new FormatException($"Unexpected item in array of rule sets: array expected but found {jToken.Type} instead! (item index: {ruleSetIndex})");
                JArray jRuleSet = (JArray)jToken;
                RuleSet rs = RuleSet.Parse(jRuleSet, ruleSetIndex);
                list.Add(rs);
            }
            return list.ToArray();
        }

        internal class RuleSet
        {
            internal List<Rule> Rules { get; } = new List<Rule>();

            /// <summary>
            /// A null or empty name throws, so a rule set whose first item is JSON null or "" fails
            /// parsing.
            /// </summary>
            internal RuleSet(string name, int ruleSetIndex, int jsonLineNumber)
            {
                if (string.IsNullOrEmpty(name)) throw new ArgumentException("Name null or empty!");
                Name = name;
                RuleSetIndex = ruleSetIndex;
                JsonLineNumber = jsonLineNumber;
            }

            internal string Name { get; }

            internal int RuleSetIndex { get; }

            internal int JsonLineNumber { get; }

            private static string ToDebugPosition(string name, int ruleSetIndex, int jsonLineNumber)
            {
                string str = FormattableString.Invariant($"rule set name: \"{name}\"; rule set index: {ruleSetIndex}; rule set line: {jsonLineNumber}");
                return str;
            }

            /// <summary>
            /// Accepts null, and then shows a null name and -1 for both index and line.
            /// </summary>
            internal static string ToDebugPosition(RuleSet rs) => ToDebugPosition(rs?.Name, rs?.RuleSetIndex ?? -1, rs?.JsonLineNumber ?? -1);

            internal string DebugPosition => ToDebugPosition(Name, RuleSetIndex, JsonLineNumber);

            /// <summary>
            /// Stops at the first failing rule. The exception is set only when that rule's regex
            /// threw, not when the key is missing or the value simply does not match.
            /// </summary>
            internal bool AreAllMatching(IReadOnlyDictionary<string, string> inputDict, out Exception exception)
            {
                foreach (Rule rule in Rules)
                    if (!rule.IsMatch(inputDict, out exception)) return false;
                exception = null;
                return true;
            }

            internal static RuleSet Parse(JArray array, int ruleSetIndex)
            {
                if (array == null) throw new ArgumentNullException(nameof(array));
                int jsonLineNumber = GetLineNumber(array);
                if (array.Count == 0)
                    throw new FormatException($"At least 1 item expected in a rule set, but found 0 instead! ({ToDebugPosition((string)null, ruleSetIndex, jsonLineNumber)})");
                string name = JsonRegexMatch.ToString(array[0]);
                RuleSet rs = new RuleSet(name, ruleSetIndex, jsonLineNumber);
                // Item 0 is the name, so rules start at index 1 and a rule's index equals its
                // position in the JSON array.
                for (int i = 1; i < array.Count; i++)
                {
                    JToken jToken = array[i];
                    if (jToken.Type != JTokenType.Array)
                        throw new FormatException($"Unexpected item in rule set: array expected but found {jToken.Type} instead! ({ToDebugPosition(rs)})");
                    JArray jRule = (JArray)jToken;
                    Rule rule = Rule.Parse(jRule, i, rs);
                    rs.Rules.Add(rule);
                }
                return rs;
            }
        }

        internal class Rule
        {
            internal Rule(string key, string pattern, int ruleIndex, int jsonLineNumber, RuleSet parent)
            {
                Key = key;
                Pattern = pattern;
                RuleIndex = ruleIndex;
                JsonLineNumber = jsonLineNumber;
                Parent = parent ?? throw new ArgumentNullException(nameof(parent));
            }

            internal string Key { get; }

            internal string Pattern { get; }

            internal int RuleIndex { get; }

            internal int JsonLineNumber { get; }

            internal RuleSet Parent { get; }

            private static string ToDebugPosition(RuleSet parent, int ruleSetIndex, int jsonLineNumber)
            {
                string str = FormattableString.Invariant($"{RuleSet.ToDebugPosition(parent)}; rule index: {ruleSetIndex}; rule line: {jsonLineNumber}");
                return str;
            }

            internal string DebugPosition => ToDebugPosition(Parent, RuleIndex, JsonLineNumber);

            internal bool IsMatch(IReadOnlyDictionary<string, string> inputDict, out Exception exception)
            {
                string value = null;
                // A null dictionary or an absent key is a plain non-match with no exception. A
                // null Key is looked up as an empty string, so the lookup never gets a null key.
                bool match = inputDict?.TryGetValue(Key ?? string.Empty, out value) ?? false;
                if (!match) { exception = null; return false; }
                return IsMatch(value, out exception);
            }

            internal bool IsMatch(string input, out Exception exception)
            {
                exception = null;
                try
                {
                    string pattern = Pattern ?? string.Empty;
                    // The pattern is anchored so it must match the whole value; for example "12"
                    // does not match "A123", but "A1.*" does. The pattern is grouped first, so
                    // every alternative is anchored; patterns already anchored still match alike.
                    pattern = "^(?:" + pattern + ")$";
                    // A null input is matched as an empty string. An invalid pattern throws here;
                    // the catch turns that into a false result with a wrapped exception carrying
                    // the rule's position.
                    return Regex.IsMatch(input ?? string.Empty, pattern, RegexOptions.Singleline | RegexOptions.CultureInvariant);
                }
                catch (Exception ex) { exception = new Exception($"Failed to match input \"{input}\" to pattern \"{Pattern}\"! ({DebugPosition})", ex); return false; }
            }

            internal static Rule Parse(JArray array, int ruleIndex, RuleSet parent)
            {
                if (array == null) throw new ArgumentNullException(nameof(array));
                int jsonLineNumber = GetLineNumber(array);
                // Items after the second are ignored.
                if (array.Count < 2) throw new FormatException($"At least 2 items expected in a rule, but found {array.Count} instead! ({ToDebugPosition(parent, ruleIndex, jsonLineNumber)})");
                // Both values can come back null from ToString. A null pattern is later used as an
                // empty pattern, which matches an empty value.
                string key = JsonRegexMatch.ToString(array[0]);
                string pattern = JsonRegexMatch.ToString(array[1]);
                Rule rule = new Rule(key, pattern, ruleIndex, jsonLineNumber, parent);
                return rule;
            }
        }

        /// <summary>
        /// Only JSON strings and null are accepted; numbers, booleans and containers throw, with
        /// the token text in the message when it can be rendered.
        /// </summary>
        internal static string ToString(JToken token)
        {
            if (token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.String) return (string)token;
            string tokenString = null;
            try { tokenString = token.ToString(Formatting.None); } catch { }
            throw new FormatException($"String json item expected, but found \"{tokenString}\" ({token.Type})!");
        }

        /// <summary>
        /// Gives -1 when the token carries no line info, for example when it was built in code or
        /// loaded without LineInfoHandling.Load.
        /// </summary>
        internal static int GetLineNumber(JToken token) => (token is IJsonLineInfo li && li.HasLineInfo()) ? li.LineNumber : -1;
    }
}
