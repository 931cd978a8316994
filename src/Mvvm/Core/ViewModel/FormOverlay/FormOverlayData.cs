/*
 * FormDictionary keys form items by their own Key; FormOverlayData wraps one for an overlay,
 * giving access as a list and by key.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class FormDictionary : KeyedCollection<string, FormItem>
    {
        protected override string GetKeyForItem(FormItem item)
        {
            return item.Key;
        }
    }

    public class FormOverlayData
    {
        private readonly FormDictionary _items;

        public FormOverlayData(FormDictionary items)
        {
            _items = items;
        }

        public IList<FormItem> FormItems => _items;

        /// <summary>
        /// An unknown key throws KeyNotFoundException, and adding a second item with an existing
        /// key throws ArgumentException.
        /// </summary>
        public FormItem this[string key] => _items[key];

        public bool AllowCancel { get; set; } = true;
    }
}
