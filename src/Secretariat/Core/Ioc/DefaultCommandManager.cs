/*
 * Tells listeners to requery command state: InvalidateRequerySuggested raises InvalidateRequery
 * synchronously, with this manager as sender and empty arguments.
 */
using Mvvm.Core;
using System;

namespace Secretariat.Core.Ioc
{
    public class DefaultCommandManager : ICommandManager
    {
		public event EventHandler InvalidateRequery;

		public void InvalidateRequerySuggested()
		{
			this.RaiseInvalidateRequery();
		}

		protected virtual void RaiseInvalidateRequery()
		{
			InvalidateRequery?.Invoke(this, EventArgs.Empty);
		}
    }
}
