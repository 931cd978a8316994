/*
 * Tracks outstanding work in a static list guarded by a lock. Send creates a message for a key,
 * records it, logs it and broadcasts it on MvvmLight's default Messenger. Hide removes it, stops
 * its stopwatch, logs the elapsed time and broadcasts the same instance again. IsWorking stays
 * true while any sent message remains unhidden.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GalaSoft.MvvmLight.Messaging;

namespace Mvvm.Core.Notification
{
    public class WorkingMessage
    {
        private static readonly List<WorkingMessage> Outstanding = new List<WorkingMessage>();
        private readonly object _key;
        /// <summary>
        /// The stopwatch starts when Send constructs the message, so Elapsed runs from the send.
        /// </summary>
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        private WorkingMessage(object key)
        {
            _key = key;
        }

        public static ILog Logger { get; set; }

        public static bool IsWorking
        {
            get { lock (Outstanding) return Outstanding.Count > 0; }
        }

        public TimeSpan Elapsed => _stopwatch.Elapsed;

        public static WorkingMessage Send(object key)
        {
            var message = new WorkingMessage(key);
            lock (Outstanding) Outstanding.Add(message);
            Logger?.Debug($"Working on {key}");
            Messenger.Default.Send(message);
            return message;
        }

        public void Hide()
        {
            lock (Outstanding)
            {
                // A second Hide, or a Hide after Cleanup, finds nothing and returns without
                // logging or broadcasting.
                if (!Outstanding.Remove(this)) return;
            }
            _stopwatch.Stop();
            Logger?.Debug($"Done working on {_key} after {Elapsed.TotalMilliseconds} ms");
            Messenger.Default.Send(this);
        }

        public static void Cleanup()
        {
            // Clears without broadcasting, so listeners get no hide messages for the dropped
            // entries.
            lock (Outstanding) Outstanding.Clear();
        }
    }
}
