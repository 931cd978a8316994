/*
 * Observes a task without awaiting it: being async void, the call returns at once, and any failure
 * is logged, or dropped when logger is null.
 */
using System;
using System.Threading.Tasks;
using LorroMex.Logging;

public static class DoNotAwaitExtensions
{
	public static async void DoNotAwait(this Task task, ILogger logger, bool continueOnCapturedContext = false)
	{
		try
		{
			await task.ConfigureAwait(continueOnCapturedContext);
		}
		catch (Exception e)
		{
			logger?.Error(e.Message, e);
		}
	}
}
