/*
 * Runs code on the application's dispatcher thread: InvokeOnUI blocks until the code finishes and
 * returns its result, while BeginInvokeOnUI queues it and returns at once.
 */
using System;
using System.Windows;

namespace Secretariat.WPF
{
    public static class ApplicationExtensions
    {
        public static void InvokeOnUI(this Application application, Action action)
        {
            application.Dispatcher.Invoke(action);
        }

        public static T InvokeOnUI<T>(this Application application, Func<T> action)
        {
            return application.Dispatcher.Invoke(action);
        }

        public static void BeginInvokeOnUI(this Application application, Action action)
        {
            application.Dispatcher.BeginInvoke(action);
        }
    }
}
