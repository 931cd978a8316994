/*
 * Text input item for a form: it holds display settings (header text, maximum length, read-only
 * flag, header visibility) that raise property changes for binding, plus validation that combines
 * the required flag with an optional caller predicate.
 */
using GalaSoft.MvvmLight;
using System;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class StringFormItem : FormItem<string>
    {
        #region Fields
        private readonly Func<string, bool> _validator;        
        
        private string _displayName;
        /// <summary>
        /// The default means no limit; this class only stores the value for the view and does not
        /// check it in ValidateValue.
        /// </summary>
        private int _maxLength = int.MaxValue;
        private bool _readOnly;
        private bool _showHeader = true;
        #endregion

        #region Constructors
        public StringFormItem(string key)
            : this(key, null, null)
        {
        }


        public StringFormItem(string key, string displayName)
            : this(key, displayName, null)
        { }

        public StringFormItem(string key, string displayName, Func<string, bool> validator) : base(key)
        {
            DisplayName = displayName;
            _validator = validator;

            if (!string.IsNullOrEmpty(displayName))
            {
                ShowHeader = true ;
            }
        }
        #endregion

        #region Properties
        public string DisplayName
        {
            get
            {
                return _displayName;
            }
            set
            {
                _displayName = value;
                this.RaisePropertyChanged(() => DisplayName);
            }
        }

        public int MaxLength
        {
            get
            {
                return _maxLength;
            }
            set
            {
                _maxLength = value;
                this.RaisePropertyChanged(() => MaxLength);
            }
        }

        public bool ReadOnly
        {
            get
            {
                return _readOnly;
            }
            set
            {
                _readOnly = value;
                this.RaisePropertyChanged(() => ReadOnly);
            }
        }

        public bool ShowHeader
        {
            get
            {
                return _showHeader;
            }
            set
            {
                _showHeader = value;
                this.RaisePropertyChanged(() => ShowHeader);
            }
        }
        #endregion
       
        #region Methods
        protected override bool ValidateValue()
        {
            // A required item fails on null or empty text before the validator is consulted.
            // Example: required, validator s => s.Length <= 5: "" fails, "abc" passes, "abcdef"
            // fails.
            if (IsRequired && string.IsNullOrEmpty(Value))
            {
                return false;
            }

            
            // A missing validator accepts any text; for an item that is not required, empty or
            // null text still reaches the validator.
            return _validator == null || _validator(Value);
        }
        #endregion
    }
}
