/*
 * Logging contract with one method per level and an optional exception on each. It adds an Error
 * overload taking only an exception, and format-string variants for every level but Fatal.
 */
using System;

namespace LorroMex.Logging
{
	public interface ILogger
	{
		bool IsDebugEnabled { get; }

		void Debug(string message, Exception exception = null);

		void Info(string message, Exception exception = null);

		void Warn(string message, Exception exception = null);

		void Error(string message, Exception exception = null);

		void Error(Exception exception);

		void Fatal(string message, Exception exception = null);

		void DebugFormatted(string format, params object[] args);

		void InfoFormatted(string format, params object[] args);

		void WarnFormatted(string format, params object[] args);

		void ErrorFormatted(string format, params object[] args);
	}
}
