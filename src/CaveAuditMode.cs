/*
 * Reads the cave audit switches from the process command line once, when the class is first
 * touched, into read-only fields. The flags must match exactly, ignoring case, while the world
 * expansion switches match by prefix. Value switches take the text after their "=" prefix, with
 * defaults for a blank output directory and for a missing, invalid or zero seed. WriteFailure
 * records a failure message in the output directory, but only when auditing is enabled.
 */
using System;
using System.IO;

namespace MuckReforged
{
    internal static class CaveAuditMode
    {
        internal static readonly bool Enabled;
        internal static readonly bool AutoExit;
        internal static readonly string OutputDirectory;
        internal static readonly int Seed;
        internal static readonly bool WorldExpansionAuditRequested;

        static CaveAuditMode()
        {
            string[] arguments = Environment.GetCommandLineArgs();
            Enabled = Array.Exists(arguments, value => string.Equals(value, "-mr-cave-audit", StringComparison.OrdinalIgnoreCase));
            WorldExpansionAuditRequested = Array.Exists(arguments, value => value != null &&
                (value.StartsWith("-mr-world-expansion", StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith("-mr-world-audit", StringComparison.OrdinalIgnoreCase) ||
                    value.StartsWith("-mr-expansion-audit", StringComparison.OrdinalIgnoreCase)));
            // Auto exit is ignored whenever any world expansion audit switch is present.
            AutoExit = !WorldExpansionAuditRequested && Array.Exists(arguments, value => string.Equals(value, "-mr-cave-audit-exit", StringComparison.OrdinalIgnoreCase));
            OutputDirectory = FindValue(arguments, "-mr-cave-audit-output=");
            if (string.IsNullOrWhiteSpace(OutputDirectory))
            {
                OutputDirectory = Path.Combine(Path.GetTempPath(), "MuckReplayable-CaveAudit");
            }

            int seed;
            // An unparsable or zero seed falls back to 824371.
            Seed = int.TryParse(FindValue(arguments, "-mr-cave-audit-seed="), out seed) && seed != 0 ? seed : 824371;
        }

        internal static void WriteFailure(string message)
        {
            if (!Enabled)
            {
                return;
            }

            // Failures to create the directory or write the file are swallowed, so reporting a
            // failure never throws.
            try
            {
                Directory.CreateDirectory(OutputDirectory);
                File.WriteAllText(Path.Combine(OutputDirectory, "audit-failed.txt"), message ?? "Unknown cave audit failure");
            }
            catch
            {
            }
        }

        private static string FindValue(string[] args, string prefix)
        {
            // Takes the first matching argument and strips its surrounding quotes, so
            // -mr-cave-audit-seed="42" yields 42.
            string value = Array.Find(args, argument => argument != null && argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return value == null ? null : value.Substring(prefix.Length).Trim('"');
        }

    }
}
