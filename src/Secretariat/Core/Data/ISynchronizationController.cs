/*
 * Application-scoped, disposable sync driver with a settable interval, an in-progress flag and an
 * async synchronize call.
 */
using System;
using System.Threading.Tasks;

namespace Secretariat.Core.Data
{
    /// <summary>
    /// Scope: Application
    /// </summary>
    public interface ISynchronizationController : IDisposable
    {
        int SynchronizationInterval { get; set; }

        bool SyncInProgress { get; }

        Task SynchronizeAsync();
    }
}
