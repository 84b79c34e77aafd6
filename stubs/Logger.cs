// Stand-ins for the maker's Logger (ILog, Logger handing on to log4net) and
// LoaderWorkerFileLogService (the worker's last status in a file).
using System;
using System.IO;
using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;

namespace Logger
{
    public interface ILog : IDisposable
    {
        void Info(string message, Exception exception = null);
        void Error(string message, Exception exception);
    }

    /// <summary>Logs through log4net to &lt;name&gt;.log in the working folder when logToFile is set.</summary>
    public class Logger : ILog
    {
        private readonly log4net.ILog log;

        public Logger(string name, bool logToFile)
        {
            var hierarchy = (Hierarchy)LogManager.GetRepository(typeof(Logger).Assembly);
            if (logToFile && !hierarchy.Configured)
            {
                var layout = new PatternLayout("%date %-5level %logger - %message%newline%exception");
                layout.ActivateOptions();
                var appender = new FileAppender { File = Path.GetFullPath(name + ".log"), AppendToFile = true, Layout = layout };
                appender.ActivateOptions();
                log4net.Config.BasicConfigurator.Configure(hierarchy, appender);
            }
            log = LogManager.GetLogger(typeof(Logger).Assembly, name);
        }

        public void Info(string message, Exception exception = null) => log.Info(message, exception);

        public void Error(string message, Exception exception) => log.Error(message, exception);

        public void Dispose() => LogManager.GetRepository(typeof(Logger).Assembly).Shutdown();
    }
}

namespace LoaderWorkerFileLogService
{
    public static class LoaderWorkerFileLogService
    {
        public const string StatusFile = "LoaderWorkerStatus.txt";

        public static void SaveStatusOkToFile() => File.WriteAllText(StatusFile, $"OK {DateTime.Now:s}");

        public static void SaveStatusErrorToFile(string message) => File.WriteAllText(StatusFile, $"ERROR {DateTime.Now:s}{Environment.NewLine}{message}");
    }
}
