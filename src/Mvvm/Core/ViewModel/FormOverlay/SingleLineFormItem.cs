/*
 * Groups several form items into one row whose value is the child items themselves. Its validity
 * is the conjunction of the children's, and enumerating it yields the children, so a view can lay
 * them out side by side under an optional group header.
 */
using GalaSoft.MvvmLight;
using System;
using System.Linq;

using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class SingleLineFormItem :
            FormItem<IEnumerable<FormItem>>, IEnumerable<FormItem>
    {
        #region Fields
        private readonly IReadOnlyDictionary<string, FormItem> _formItems;
        private string _groupHeader = null;
        private bool _showGroupHeader = false;
        #endregion

        #region Constructors
        public SingleLineFormItem(string key, string groupDisplayName, IDictionary<string, FormItem> formItems)
            : base(key)
        {
            GroupHeader = groupDisplayName;
            // ReadOnlyDictionary wraps rather than copies, so Items reflects later changes made to
            // the caller's dictionary.
            _formItems = new ReadOnlyDictionary<string, FormItem>(formItems);

            Value = formItems.Values;

            // The header is shown only for a non-blank name; the shorter constructors pass an
            // empty string, so their header stays hidden.
            if (!string.IsNullOrWhiteSpace(groupDisplayName))
            {
                ShowGroupHeader = true;
            }
        }

        public SingleLineFormItem(string key, IDictionary<string, FormItem> formItems)
            : this(key, string.Empty, formItems)
        {

        }
        
        /// <summary>
        /// Without a key, a fresh GUID string is used.
        /// </summary>
        public SingleLineFormItem(IDictionary<string, FormItem> formItems)
            : this(Guid.NewGuid().ToString(), string.Empty, formItems)
        {

        }
        #endregion

        #region Properties
        
        /// <summary>
        /// The Group header to display
        /// </summary>
        public string GroupHeader
        {
            get
            {
                return _groupHeader;
            }
            set
            {
                _groupHeader = value;
                this.RaisePropertyChanged(() => GroupHeader);
            }
        }

        /// <summary>
        /// Gets all items as a collection
        /// </summary>
        public IReadOnlyDictionary<string, FormItem> Items
        {
            get { return _formItems; }
        }

        /// <summary>
        /// Determines whether or not the group header should be displayed
        /// </summary>
        public bool ShowGroupHeader
        {
            get
            {
                return _showGroupHeader;
            }
            set
            {
                _showGroupHeader = value;
                this.RaisePropertyChanged(() => ShowGroupHeader);
            }
        }
        #endregion

        #region Methods
        protected override bool ValidateValue()
        {
            // True when every child is valid, and also when there are no children. Example: two
            // children with one invalid gives false.
            return Value.All(item => item.IsValidValue);
        }
        #endregion

        #region Enumerable<FormItem>
        public IEnumerator<FormItem> GetEnumerator()
        {
            // Enumerates Value, the dictionary's values, in the dictionary's own order.
            return Value.GetEnumerator();
        }

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion
    }
}
