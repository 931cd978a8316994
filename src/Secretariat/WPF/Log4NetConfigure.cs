/*
 * Configures log4net in code with a size-rolling file appender and installs the application
 * logger.
 */
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace Secretariat.WPF
{
    public static class Log4NetConfigure
    {
        /// <summary>
        /// Logs to Locations.ErrorLogFilepath, rolling at 5 MB, and sets App.Logger.
        /// </summary>
        public static void ConfigureLog4Net()
        {
            // Pattern: timestamp, thread, padded level, logger name, message, then any exception.
            var layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline%exception");
            // log4net options take effect only after ActivateOptions, on both the layout and the
            // appender.
            layout.ActivateOptions();
            // When the file reaches 5 MB it rolls, keeping at most five backups; the minimal lock
            // opens the file only for each write.
            var appender = new RollingFileAppender
            {
                File = Locations.ErrorLogFilepath,
                AppendToFile = true,
                RollingStyle = RollingFileAppender.RollingMode.Size,
                MaximumFileSize = "5MB",
                MaxSizeRollBackups = 5,
                StaticLogFileName = true,
                LockingModel = new FileAppender.MinimalLock(),
                Layout = layout
            };
            appender.ActivateOptions();
            // Attaches the appender to the repository of this assembly.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(Log4NetConfigure).Assembly), appender);
            App.SetLogger(new Log4NetLogger(LogManager.GetLogger(typeof(App))));
        }
    }
}
