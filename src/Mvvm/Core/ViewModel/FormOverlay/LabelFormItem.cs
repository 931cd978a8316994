/*
 * Read-only text line in a form: the text is its value, its key is a fresh GUID string, and it
 * always validates, so it never blocks OK.
 */
using GalaSoft.MvvmLight;
using System;
using System.Windows;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class LabelFormItem : FormItem<string>
    {
        private bool _isBold = false;
        public LabelFormItem(string text)
            : base(Guid.NewGuid().ToString())
        {
            Value = text;
        }

        public bool IsBold
        {
            get
            {
                return _isBold;
            }
            set
            {
                _isBold = value;
                RaisePropertyChanged(() => IsBold);
            }
        }

        protected override bool ValidateValue()
        {
            return true;
        }
    }
}
