using System;
using System.IO;

namespace QuaroMex.Lib
{
    /// <summary>
    /// Local diagnostic logs. Each program run writes to its own file per log, named after the
    /// log and the time Start ran, in the output directory, and only while local diagnostic
    /// logging is enabled.
    /// </summary>
    public static class DiagnosticLogging
    {
        private static readonly object fileLock = new object();

        /// <summary>
        /// Records the start time (first, so the header lines already go to the right file), then
        /// writes the header through the log's own writeLine.
        /// </summary>
        public static void Start(string outputDirectory, bool enabled, ref DateTime startedAt, string applicationName, Action<string> writeLine, string computerId)
        {
            startedAt = DateTime.Now;
            if (!enabled)
                return;
            WriteTitleLine(writeLine, $"{applicationName} diagnostic log started");
            writeLine($"Computer id: {computerId}");
            writeLine($"Output directory: {outputDirectory}");
        }

        /// <summary>
        /// The line with its time stamp, as it goes into the file.
        /// </summary>
        public static string WriteLine(string line)
        {
            return $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}";
        }

        public static void WriteLineToFile(string outputDirectory, string logName, bool enabled, string line, DateTime startedAt)
        {
            if (!enabled || string.IsNullOrEmpty(outputDirectory))
                return;
            lock (fileLock)
            {
                Directory.CreateDirectory(outputDirectory);
                File.AppendAllText(Path.Combine(outputDirectory, $"{logName}-{startedAt:yyyy-MM-dd_HH-mm-ss}.log"), line + Environment.NewLine);
            }
        }

        public static void WriteTitleLine(Action<string> writeLine, string line)
        {
            writeLine("==================== " + line + " ====================");
        }
    }
}
