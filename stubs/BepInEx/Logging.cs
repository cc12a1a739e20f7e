// Stand-in for BepInEx's ManualLogSource: console lines like BepInEx's, also kept in a list for the host and tests.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line logged by any source, in order.</summary>
        public static readonly List<string> Lines = new List<string>();
        public static bool WriteToConsole = true;

        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);

        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            Lines.Add(line);
            if (WriteToConsole)
            {
                Console.WriteLine(line);
            }
        }
    }
}
