/*
 * Reads armor-audit settings from the command line once, when the class is first used. It writes a
 * failure message to a file in the chosen output directory, but only when audit mode is on.
 */
using System;
using System.IO;

namespace MuckReforged
{
    internal static class ArmorAuditMode
    {
        /// <summary>
        /// Flags must match a whole argument, ignoring case.
        /// </summary>
        internal static readonly bool Enabled = Array.Exists(Environment.GetCommandLineArgs(), value =>
            string.Equals(value, "-mr-armor-audit", StringComparison.OrdinalIgnoreCase));

        internal static readonly bool AutoExit = Array.Exists(Environment.GetCommandLineArgs(), value =>
            string.Equals(value, "-mr-armor-audit-exit", StringComparison.OrdinalIgnoreCase));

        internal static readonly string OutputDirectory = FindValue(Environment.GetCommandLineArgs(),
            "-mr-armor-audit-output=");

        internal static readonly int Seed;

        /// <summary>
        /// Field initializers run before this body, so OutputDirectory already holds the parsed
        /// value here and is replaced only when it is absent or blank.
        /// </summary>
        static ArmorAuditMode()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (string.IsNullOrWhiteSpace(OutputDirectory))
            {
                OutputDirectory = Path.Combine(Path.GetTempPath(), "MuckReplayable-ArmorAudit");
            }

            int parsedSeed;
            // A missing, unparsable or zero seed falls back to 948271.
            Seed = int.TryParse(FindValue(args, "-mr-armor-audit-seed="),
                out parsedSeed) && parsedSeed != 0
                    ? parsedSeed
                    : 948271;
        }

        internal static void WriteFailure(string message)
        {
            if (!Enabled)
            {
                return;
            }

            // I/O errors are swallowed. Each call overwrites audit-failed.txt, so only the latest
            // message survives.
            try
            {
                Directory.CreateDirectory(OutputDirectory);
                System.IO.File.WriteAllText(Path.Combine(OutputDirectory,
                    "audit-failed.txt"), message ?? "Unknown armor audit failure");
            }
            catch
            {
            }
        }

        private static string FindValue(string[] args, string prefix)
        {
            string value = Array.Find(args, argument => argument != null &&
                argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            // Takes the first argument with the prefix and trims surrounding quotes; a bare prefix
            // gives an empty string.
            return value == null ? null : value.Substring(prefix.Length).Trim('"');
        }
    }
}
