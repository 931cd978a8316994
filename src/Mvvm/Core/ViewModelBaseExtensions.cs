/*
 * Creates a RelayCommand for the action on first call and stores it in the caller's field,
 * returning that same command afterwards.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace Mvvm.Core
{
    public static class ViewModelBaseExtensions
    {
        public static ICommand LazyCommand(this ViewModelBase viewModel, Action action, ref ICommand storage)
        {
            return storage ?? (storage = new RelayCommand(action));
        }
    }
}
