/*
 * A RelayCommand that keeps its own references to the execute and can-execute delegates and
 * exposes them, so callers can read them back. It passes false as the base constructor's third
 * argument.
 */
using System;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Mvvm.Core
{
    public class StrongRelayCommand : RelayCommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public StrongRelayCommand(Action execute)
            : this(execute, null)
        {
        }

        public StrongRelayCommand(Action execute, Func<bool> canExecute)
            : base(execute, canExecute, false)
        {
            // This check runs only after the base constructor has already received the same
            // delegate.
            if (execute == null)
            {
                throw new ArgumentNullException(nameof(execute));
            }

            _execute = execute;
            _canExecute = canExecute;
        }

        public Action ExecuteAction => _execute;

        public Func<bool> CanExecuteFunction => _canExecute;
    }
}
