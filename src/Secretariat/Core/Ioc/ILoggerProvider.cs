using System;
using LorroMex.Logging;

namespace Secretariat.Core.Ioc
{
    /// <summary>
    /// Scope: Global
    /// </summary>
    public interface ILoggerProvider
    {
        /// <summary>
        /// Returns a logger for a type; the overload below does the same for a plain name.
        /// </summary>
        ILogger GetLogger(Type type);

        ILogger GetLogger(string name);

        /// <summary>
        /// Returns the proper type to request to get the appropriate level logger.
        /// In a traditional WPF application, this is usually the unchanged type.
        /// In DI-enabled applications, this type must be resolved.
        /// </summary>
        /// <returns>The logger type variant.</returns>
        /// <param name="requestingType">Requesting type.</param>
        Type GetLoggerType(Type requestingType);
    }
}
