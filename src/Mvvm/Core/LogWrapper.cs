/*
 * Adapts LorroMex's ILogger to this layer's ILog by forwarding each call unchanged, including the
 * optional exception and the format arguments.
 */
using System;
using LorroMex.Logging;

namespace Mvvm.Core
{
    public class LogWrapper : ILog
    {
        private readonly ILogger _logger;

        public LogWrapper(ILogger logger)
        {
            // There is no null check: a null logger is stored, and the first logging call throws
            // NullReferenceException.
            _logger = logger;
        }

        public void Debug(string message, Exception exception = null) => _logger.Debug(message, exception);

        public void Info(string message, Exception exception = null) => _logger.Info(message, exception);

        public void Warn(string message, Exception exception = null) => _logger.Warn(message, exception);

        public void Error(string message, Exception exception = null) => _logger.Error(message, exception);

        /// <summary>
        /// Formatting happens in the wrapped logger; with DebugLogger that is string.Format, which
        /// throws when the placeholders don't match args.
        /// </summary>
        public void DebugFormatted(string format, params object[] args) => _logger.DebugFormatted(format, args);

        public void InfoFormatted(string format, params object[] args) => _logger.InfoFormatted(format, args);

        public void WarnFormatted(string format, params object[] args) => _logger.WarnFormatted(format, args);

        public void ErrorFormatted(string format, params object[] args) => _logger.ErrorFormatted(format, args);
    }
}
