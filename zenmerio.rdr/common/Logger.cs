using System;
using System.IO;
using Serilog;

namespace zenmerio.rdr.common
{
    /// <summary>
    /// The daemon's one Serilog logger: a daily rolling file and, when asked, the console.
    /// </summary>
    public static class Logger
    {
        public static ILogger _logger = new LoggerConfiguration().CreateLogger();

        /// <summary>
        /// Folder of the rolling log file; Helper.Run_Elkcollect writes beside it.
        /// </summary>
        public static string LogsPath { get; private set; } = Directory.GetCurrentDirectory();

        /// <param name="path">File path whose name carries {Date}, e.g. logs/rdrd-{Date}.log</param>
        /// <param name="console">Also write to the console.</param>
        public static void Init(string path, bool console)
        {
            LogsPath = Path.GetDirectoryName(Path.GetFullPath(path));

            var configuration = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.RollingFile(path, shared: true);

            if (console)
            {
                configuration = configuration.WriteTo.Console();
            }

            _logger = configuration.CreateLogger();
        }

        public static void Information(string message)
        {
            _logger.Information(message);
        }

        public static void Warning(string message)
        {
            _logger.Warning(message);
        }

        public static void Error(string message)
        {
            _logger.Error(message);
        }

        public static void Error(Exception ex)
        {
            _logger.Error(ex, ex.GetFullMessage());
        }

        /// <summary>
        /// Logs the full message chain and the stack trace of the exception.
        /// </summary>
        public static void ErrorEx(Exception ex)
        {
            _logger.Error(ex.GetFullMessage() + " - " + ex.StackTrace);
        }
    }
}
