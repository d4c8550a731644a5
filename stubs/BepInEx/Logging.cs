// Replacement for BepInEx, written from the mod's calls: log sources writing to the console and to BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        static readonly object gate = new object();
        static string openedPath;
        readonly string source;
        public ManualLogSource(string sourceName) => source = sourceName;
        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogDebug(object data) => Write("Debug", data);

        /// <summary>
        /// Writes straight to the console and to the log file, while a BepInEx log source only
        /// raises an event that registered listeners handle.
        /// </summary>
        void Write(string level, object data)
        {
            string line = $"[{level,-7}:{source,10}] {data}";
            lock (gate)
            {
                Console.WriteLine(line);
                try
                {
                    string path = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
                    if (openedPath != path) { Directory.CreateDirectory(Paths.BepInExRootPath); File.WriteAllText(path, string.Empty); openedPath = path; }
                    File.AppendAllText(path, line + Environment.NewLine);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
