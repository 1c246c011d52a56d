// Stands in for the Mitaro3Toolkit library: its logger (IMitaroLogger, MitaroLogger, getLogger on ILoggerFacade),
// written from the app's calls.
using System;
using System.IO;
using System.IO.Compression;
using Prism.Logging;

namespace Mitaro3Toolkit
{
    public interface IMitaroLogger
    {
        void Error(string message, Exception exception = null);

        void Info(string message);

        void Warning(string message);

        /// <summary>
        /// Zips the log files and returns the path of the zip.
        /// </summary>
        string createLogAsZipFile();
    }

    /// <summary>
    /// Writes every record to logs/app.log under the app data folder. All instances share that
    /// file, so the container's logger and the DependencyService one write to the same log.
    /// </summary>
    public class MitaroLogger : ILoggerFacade, IMitaroLogger
    {
        private static readonly object _lock = new object();

        private static string LogFolder
        {
            get { return Path.Combine(CommonUtils.getAppDataPath(), "logs"); }
        }

        public IMitaroLogger getLogger()
        {
            return this;
        }

        public void Log(string message, Category category, Priority priority)
        {
            Write(category.ToString().ToUpperInvariant(), message, null);
        }

        public void Error(string message, Exception exception = null)
        {
            Write("ERROR", message, exception);
        }

        public void Info(string message)
        {
            Write("INFO", message, null);
        }

        public void Warning(string message)
        {
            Write("WARNING", message, null);
        }

        public string createLogAsZipFile()
        {
            string zipPath = Path.Combine(CommonUtils.getAppDataPath(), "log.zip");
            lock (_lock)
            {
                Directory.CreateDirectory(LogFolder);
                if (File.Exists(zipPath))
                {
                    File.Delete(zipPath);
                }
                ZipFile.CreateFromDirectory(LogFolder, zipPath);
            }
            return zipPath;
        }

        private static void Write(string level, string message, Exception exception)
        {
            string record = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            if (exception != null)
            {
                record += exception + Environment.NewLine;
            }
            lock (_lock)
            {
                Directory.CreateDirectory(LogFolder);
                File.AppendAllText(Path.Combine(LogFolder, "app.log"), record);
            }
        }
    }

    public static class LoggerFacadeExtensions
    {
        /// <summary>
        /// For loggers typed as ILoggerFacade; like the app's casts, anything but a MitaroLogger throws.
        /// </summary>
        public static IMitaroLogger getLogger(this ILoggerFacade logger)
        {
            return ((MitaroLogger)logger).getLogger();
        }
    }
}
