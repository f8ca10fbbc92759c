/*
 * Writes Microsoft.Extensions.Logging entries into a text file. Each logger made by the provider
 * formats an entry with local time, level and category, adds the exception text when there is one,
 * and hands the line to the provider, which appends it under a lock. Scopes are ignored, and every
 * level except None is written.
 */
using System;
using System.IO;
using Microsoft.Extensions.Logging;

namespace EVLAREL.ZenneVel.Common.Log
{
    /// <summary>
    /// Appends every entry to logs/&lt;program name&gt;.log under the application root.
    /// </summary>
    public sealed class FileLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// Static, so two provider instances writing the same file in one process still append one
        /// whole line at a time.
        /// </summary>
        private static readonly object FileLock = new();
        private readonly string _filePath;

        public FileLoggerProvider()
        {
            string folder = Path.Combine(new ApplicationPaths().GetRootFolderPath(), "logs");
            Directory.CreateDirectory(folder);
            _filePath = Path.Combine(folder, AppDomain.CurrentDomain.FriendlyName + ".log");
        }

        public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

        public void Dispose()
        {
        }

        private void Write(string line)
        {
            lock (FileLock)
            {
                // The file is opened and closed for each entry, so no handle stays open and
                // Dispose has nothing to release.
                File.AppendAllText(_filePath, line + Environment.NewLine);
            }
        }

        private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
                Func<TState, Exception?, string> formatter)
            {
                if (!IsEnabled(logLevel))
                    return;

                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logLevel}] {category}: {formatter(state, exception)}";
                if (exception != null)
                    line += Environment.NewLine + exception;

                provider.Write(line);
            }
        }
    }
}
