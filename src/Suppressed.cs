using System;
using System.Collections.Generic;

namespace REPOFixesPlus
{
    // For the places where a patch deliberately swallows an exception. This logs each
    // distinct call site's first occurrence, then every 1000th, so a patch that quietly
    // stops doing its job shows up in the log instead of looking like nothing happened at all.
    internal static class Suppressed
    {
        private static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();

        internal static void Report(string site, Exception e)
        {
            int n;
            lock (Counts)
            {
                Counts.TryGetValue(site, out n);
                Counts[site] = ++n;
            }
            if (n == 1 || n % 1000 == 0)
                Plugin.Log.LogWarning(
                    $"Suppressed exception in {site} ({n} so far): {e.GetType().Name}: {e.Message}");
        }
    }
}
