/*
 * A LogLevel enum and extensions that route a level to the matching ILogger method. The
 * PlatformLogger extension property simply returns the logger it is called on.
 */
using LorroMex.Logging;

namespace LorroMex.Core.Logging
{
	public enum LogLevel
	{
		Debug,
		Info,
		Warn,
		Error,
		Fatal
	}

	public static class PlatformLoggerExtensions
	{
		extension(ILogger logger)
		{
			public ILogger PlatformLogger => logger;
		}

		public static void Log(this ILogger logger, LogLevel level, string message)
		{
			switch (level)
			{
				case LogLevel.Debug: logger.Debug(message); break;
				case LogLevel.Info: logger.Info(message); break;
				case LogLevel.Warn: logger.Warn(message); break;
				case LogLevel.Error: logger.Error(message); break;
				// Fatal and any value outside the enum both end up here.
				default: logger.Fatal(message); break;
			}
		}
	}
}
