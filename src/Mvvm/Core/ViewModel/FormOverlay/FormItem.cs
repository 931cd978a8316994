/*
 * Base for form fields: each has a fixed Key, a required flag and a typed Value, and subclasses
 * decide validity in ValidateValue. Setting IsRequired or Value raises notifications for itself
 * and for IsValidValue, since either can change the outcome.
 */
using GalaSoft.MvvmLight;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public abstract class FormItem : ObservableObject
    {
        private bool _isRequired;

        protected FormItem(string key)
        {
            Key = key;
        }

        public string Key { get; }

        public bool IsRequired
        {
            get { return _isRequired; }
            set
            {
                _isRequired = value;
                RaisePropertyChanged(() => IsRequired);
                RaisePropertyChanged(() => IsValidValue);
            }
        }

        /// <summary>
        /// Computed on every read and never cached, so it always reflects the current Value and
        /// IsRequired.
        /// </summary>
        public bool IsValidValue => ValidateValue();

        protected abstract bool ValidateValue();
    }

    public abstract class FormItem<T> : FormItem
    {
        private T _value;

        protected FormItem(string key) : base(key)
        {
        }

        public T Value
        {
            get { return _value; }
            set
            {
                // There is no equality check, so assigning the same value again still raises both
                // notifications.
                _value = value;
                RaisePropertyChanged(() => Value);
                RaisePropertyChanged(() => IsValidValue);
            }
        }
    }
}
