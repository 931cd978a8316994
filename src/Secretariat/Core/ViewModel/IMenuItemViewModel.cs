/*
 * View model that receives the selected menu item of type T, exposes the application, and raises
 * property changes.
 */
using System.ComponentModel;
using System;

namespace Secretariat.Core.ViewModel
{
    public interface IMenuItemViewModel<T> : INotifyPropertyChanged where T : IMenuItem
    {
        void OnItemSelect(T selected);

        IApplication App { get; }

        void Invalidate();
    }
}
