// Stand-in for the host game's log (namespace Mafi): lines go to the console and are kept in order.
using System;
using System.Collections.Generic;

namespace Mafi
{
    public static partial class Log
    {
        private static readonly List<string> s_lines = new List<string>();

        /// <summary>Every line logged so far, "[Level] message".</summary>
        public static IReadOnlyList<string> Lines { get { lock (s_lines) return s_lines.ToArray(); } }

        public static void Info(string message) => Write("Info", message);
        public static void Warning(string message) => Write("Warning", message);
        public static void Error(string message) => Write("Error", message);

        private static void Write(string level, string message)
        {
            string line = $"[{level}] {message}";
            lock (s_lines) s_lines.Add(line);
            Console.WriteLine(line);
        }
    }
}
