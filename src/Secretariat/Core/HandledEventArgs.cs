/*
 * Event arguments carrying a Handled flag that handlers can set.
 */
using System;

namespace Secretariat.Core
{
    public class HandledEventArgs : EventArgs
    {
        public bool Handled { set; get; }
    }
}
