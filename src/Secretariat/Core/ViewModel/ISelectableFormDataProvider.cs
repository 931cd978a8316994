/*
 * Collection of search results that supports removal and raises ItemsChanged for observers.
 */
using System;
using System.Collections.Generic;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public interface ISelectableFormDataProvider
    {
        ICollection<FormDataSearchResult> Items { get; }

        event System.EventHandler ItemsChanged;

        void Remove(FormDataSearchResult item);
    }
}
