/*
 * Adapts log4net to the LorroMex ILogger interface. The provider returns loggers by type or by
 * name, and GetLoggerType supplies a closed generic logger type that can be built with no
 * arguments because its constructor picks the log4net logger for T. Log4NetLogger forwards each
 * call to the wrapped ILog.
 */
using System;
using log4net;
using Secretariat.Core.Ioc;

namespace Secretariat.WPF
{
    /// <summary>
    /// Hands out log4net loggers named after the requesting type; the container builds one
    /// Log4NetLogger&lt;T&gt; per consumer type.
    /// </summary>
    public class Log4NetLogProvider : ILoggerProvider
    {
        public LorroMex.Logging.ILogger GetLogger(Type type)
        {
            return new Log4NetLogger(LogManager.GetLogger(type));
        }

        public LorroMex.Logging.ILogger GetLogger(string name)
        {
            // Named loggers are resolved in the repository of this assembly, the same one
            // Log4NetConfigure configures.
            return new Log4NetLogger(LogManager.GetLogger(typeof(Log4NetLogProvider).Assembly, name));
        }

        public Type GetLoggerType(Type requestingType)
        {
            // For a requesting type Foo this returns Log4NetLogger<Foo>, whose log entries are
            // named after Foo.
            return typeof(Log4NetLogger<>).MakeGenericType(requestingType);
        }
    }

    public class Log4NetLogger<T> : Log4NetLogger
    {
        public Log4NetLogger() : base(LogManager.GetLogger(typeof(T)))
        {
        }
    }

    public class Log4NetLogger : LorroMex.Logging.ILogger
    {
        private readonly ILog _log;

        public Log4NetLogger(ILog log)
        {
            _log = log;
        }

        public bool IsDebugEnabled => _log.IsDebugEnabled;

        public void Debug(string message, Exception exception = null) => _log.Debug(message, exception);

        public void Info(string message, Exception exception = null) => _log.Info(message, exception);

        public void Warn(string message, Exception exception = null) => _log.Warn(message, exception);

        public void Error(string message, Exception exception = null) => _log.Error(message, exception);

        /// <summary>
        /// Uses the exception's message as the log message; a null exception gives a null message.
        /// </summary>
        public void Error(Exception exception) => _log.Error(exception?.Message, exception);

        public void Fatal(string message, Exception exception = null) => _log.Fatal(message, exception);

        /// <summary>
        /// The formatted variants use string.Format-style placeholders with the given arguments.
        /// </summary>
        public void DebugFormatted(string format, params object[] args) => _log.DebugFormat(format, args);

        public void InfoFormatted(string format, params object[] args) => _log.InfoFormat(format, args);

        public void WarnFormatted(string format, params object[] args) => _log.WarnFormat(format, args);

        public void ErrorFormatted(string format, params object[] args) => _log.ErrorFormat(format, args);
    }
}
