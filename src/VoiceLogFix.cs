/*
 * Prefixes Photon Voice's logger. A line whose text holds { or } and cannot be formatted (the
 * text of an earlier error pasted into it) has its braces escaped and its arguments dropped, so
 * the logger writes it as it is instead of throwing a second error. Other lines are untouched.
 */
using System;
using HarmonyLib;
using Photon.Voice.Unity;

namespace REPOFixesPlus
{
    /// <summary>
    /// Photon Voice formats every log line. When the first error's text holds { or }, the
    /// formatting throws, and on a voice's decode thread nothing catches that.
    /// </summary>
    internal static class VoiceLogFix
    {
        private static readonly char[] Braces = { '{', '}' };

        [HarmonyPatch(typeof(VoiceLogger), "Log")]
        internal static class LogPatch
        {
            private static void Prefix(ref string fmt, ref object[] args)
            {
                // Lines without braces are formatted by the logger as before.
                if (fmt == null || fmt.IndexOfAny(Braces) < 0) return;
                try
                {
                    string.Format(fmt, args);
                }
                catch (FormatException)
                {
                    // Escaped, with nothing to fill in, the text comes out of Format as it is.
                    fmt = fmt.Replace("{", "{{").Replace("}", "}}");
                    args = Array.Empty<object>();
                }
                catch (Exception e) { Suppressed.Report("Voice log fix", e); }
            }
        }
    }
}
