/*
 * Adapts a LorroMex logger to the Mvvm.Core ILog interface by wrapping it in a LogWrapper.
 */
using Mvvm.Core;

namespace Secretariat.Core.ViewModel
{
    public static class LoggerExtensions
    {
        public static ILog ToMvvmLogger( this LorroMex.Logging.ILogger logger )
        {
            return new LogWrapper( logger );
        }
    }
}
