/*
 * Selectable list of items of type T, which must derive from ViewModelBase, plus a logger.
 */
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using LorroMex.Logging;

namespace Secretariat.Core.ViewModel
{
    public interface IListViewModel<T> where T : ViewModelBase
    {
        T SelectedItem { get; set; }
        IList<T> Items { get; }
        ILogger Logger { get; }
    }
}
