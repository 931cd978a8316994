/*
 * Trace listener that accepts messages and discards them, since both write methods are empty.
 */
using System.Diagnostics;
using log4net;

namespace Secretariat.WPF
{
    public class DebugTraceListener : TraceListener
    {
        public override void Write(string message)
        {
        }
        public override void WriteLine(string message)
        {
        }
    }
}
