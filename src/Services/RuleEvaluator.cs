/*
 * IsAllowed walks the rules in order and asks Matches about each one, so a later matching rule
 * overrides an earlier one; null or empty input permits, while a non-empty list where no rule
 * matches denies.
 */
using MicLauncher.Models;

namespace MicLauncher.Services
{
    public static class RuleEvaluator
    {
        public static bool IsAllowed(IEnumerable<Rule>? rules)
        {
            if (rules == null) return true;
            var list = rules.ToList();
            if (list.Count == 0) return true;
            bool decision = false;
            foreach (var rule in list)
            {
                if (Matches(rule))
                {
                    decision = string.Equals(rule.Action, "allow", StringComparison.OrdinalIgnoreCase);
                }
            }
            return decision;
        }

        private static bool Matches(Rule rule)
        {
            if (rule.Os != null)
            {
                if (!string.IsNullOrWhiteSpace(rule.Os.Name))
                {
                    if (!rule.Os.Name.Equals("windows", StringComparison.OrdinalIgnoreCase)) return false;
                }
                if (!string.IsNullOrWhiteSpace(rule.Os.Arch))
                {
                    var arch = rule.Os.Arch!;
                    var is64 = Environment.Is64BitOperatingSystem;
                    // Only the suffix is checked, so "x86" on a 64-bit OS, or any value ending in
                    // "64" on a 32-bit OS, makes the rule fail to match.
                    if (arch.EndsWith("64", StringComparison.OrdinalIgnoreCase) && !is64) return false;
                    if (arch.EndsWith("86", StringComparison.OrdinalIgnoreCase) && is64) return false;
                }
                if (!string.IsNullOrWhiteSpace(rule.Os.Version))
                {
                    try
                    {
                        // The rule's version value is applied as a regular expression against the
                        // full OS version text, not compared as a number.
                        if (!System.Text.RegularExpressions.Regex.IsMatch(Environment.OSVersion.VersionString, rule.Os.Version)) return false;
                    }
                    catch { }
                }
            }
            if (rule.Features != null)
            {
                foreach (var kv in rule.Features)
                {
                    // Any feature whose value is true makes the rule fail to match, and entries
                    // set to false are ignored.
                    if (kv.Value) return false;
                }
            }
            return true;
        }
    }
}
