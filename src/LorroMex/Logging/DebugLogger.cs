/*
 * Writes every log call to System.Diagnostics.Debug as one line with local time to the
 * millisecond, the level name and the message. When an exception is given, it follows on its own
 * line. The formatted variants run string.Format, then the matching level.
 */
using System;

namespace LorroMex.Logging
{
	public class DebugLogger : ILogger
	{
		/// <summary>
		/// Always true, so callers that check it never skip debug output.
		/// </summary>
		public bool IsDebugEnabled => true;

		public void Debug(string message, Exception exception = null) => Write("DEBUG", message, exception);

		public void Info(string message, Exception exception = null) => Write("INFO", message, exception);

		public void Warn(string message, Exception exception = null) => Write("WARN", message, exception);

		public void Error(string message, Exception exception = null) => Write("ERROR", message, exception);

		/// <summary>
		/// A null exception logs an ERROR line with an empty message and no second line.
		/// </summary>
		public void Error(Exception exception) => Write("ERROR", exception?.Message, exception);

		public void Fatal(string message, Exception exception = null) => Write("FATAL", message, exception);

		public void DebugFormatted(string format, params object[] args) => Debug(string.Format(format, args));

		public void InfoFormatted(string format, params object[] args) => Info(string.Format(format, args));

		public void WarnFormatted(string format, params object[] args) => Warn(string.Format(format, args));

		public void ErrorFormatted(string format, params object[] args) => Error(string.Format(format, args));

		private static void Write(string level, string message, Exception exception)
		{
			// Debug.WriteLine is compiled only when the DEBUG symbol is defined, so builds without
			// it write nothing.
			System.Diagnostics.Debug.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
			if (exception != null) System.Diagnostics.Debug.WriteLine(exception);
		}
	}
}
