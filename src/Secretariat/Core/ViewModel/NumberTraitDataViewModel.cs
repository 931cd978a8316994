/*
 * Edits one whole-number trait value from a numeric keypad, either alone or as an item in a list.
 * The constructor reads min, max, increment and default from the trait's numeric metadata. Digit
 * keys, custom keys and the step commands all write through Value, whose setter calls
 * OnValueChanged to rebuild DisplayValue, set IsValid and possibly move to the next field. Append
 * keys are kept as flag bits in the first byte EndianAwareBitConverter gives for the long, and
 * ValueNoAppend, CurrentAppendByte and ReappendCustomKeys split the digits from those flags and
 * join them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalaSoft.MvvmLight.Command;
using Secretariat.Core.Extension;
using Secretariat.Core.Model;
using LorroMex;

namespace Secretariat.Core.ViewModel
{
    public class NumberTraitDataViewModel : TraitDataListItemViewModel<NumberTraitData>
    {
        private readonly NumericTraitMetaData _metaData;

        public NumberTraitDataViewModel(ITraitDataHost parent, Trait trait, NumberTraitData traitData) : base(parent, trait, traitData)
        {
            _metaData = GetNumericMetaData();

            // Length is the longer text of the two bounds, with the sign counted, and it drives
            // both digit overflow and auto-advance. With min 0 and max 100 it is max(1, 3) = 3;
            // with no metadata the 16-character "-999999999999999" gives 16.
            Length = Math.Max(MinValue.ToString().Length, MaxValue.ToString().Length);

            // Saved data (a non-null Id) wins over the metadata default; a new entry with no
            // default starts empty.
            if (traitData.Id != null)
            {
                Value = traitData.Value;
            }
            else if (_metaData?.DefaultValue != null)
            {
                Value = _metaData.DefaultValue.Value;
            }

            DisabledKeys.Add(NumPadKey.Add);
            DisabledKeys.Add(NumPadKey.Remove);
        }

        public int Length { get; }

        /// <summary>
        /// Without metadata the bounds fall back to plus or minus 999999999999999 and the step
        /// falls back to 1.
        /// </summary>
        public long MinValue => _metaData?.MinValue ?? -999999999999999;
        public long MaxValue => _metaData?.MaxValue ?? 999999999999999;
        public int IncrementSize => _metaData?.Increment ?? 1;

        /// <summary>
        /// Set while Increment or Decrement runs, so stepping to a value of full length does not
        /// jump to the next field.
        /// </summary>
        private bool _preventAutoAdvance;

        private long? _value;

        public long? Value
        {
            get => _value;
            set
            {
                // The work runs only when Set reports a change, so assigning the same value again
                // does not repeat display, validation or auto-advance.
                if (Set(ref _value, value))
                {
                    OnValueChanged(value);

                    // Whether the step commands can run depends on Value sitting at a bound, so
                    // both are refreshed after every change.
                    DecrementCommand.RaiseCanExecuteChanged();
                    IncrementCommand.RaiseCanExecuteChanged();
                }
            }
        }

        private void OnValueChanged(long? value)
        {
            // An empty value counts as valid only when the trait is not required.
            if (value == null)
            {
                DisplayValue = null;
                IsValid = !FormTrait.Required;
                return;
            }

            // An Alias key matches only when its NumericAlias equals the whole stored value.
            var customKey = CustomKeys?.FirstOrDefault(k => k.Action == KeyAction.Alias && k.NumericAlias == value);
            if (customKey == null && CustomKeys != null)
            {
                // Failing that, the first byte is checked for Append flags. The first Append key
                // whose bit is set wins, and that byte is zeroed so the shown number is the typed
                // digits without the flags.
                var originalBytes = EndianAwareBitConverter.GetBytes(value.Value);
                var appendByte = originalBytes[0];

                customKey = CustomKeys.FirstOrDefault(k => k.Action == KeyAction.Append && appendByte.IsBitSet((byte)k.NumericAlias));
                if (customKey != null)
                {
                    originalBytes[0] = 0;
                    value = EndianAwareBitConverter.ToInt64(originalBytes, 0);
                }
            }

            if (customKey != null)
            {
                switch (customKey.Action)
                {
                    case KeyAction.Alias:
                        DisplayValue = customKey.DisplayKey;
                        // Picking the MSF alias also moves the parent list on to its next item.
                        if (customKey.DisplayKey == ReservedTraits.IxriVanTraits.MSF)
                        {
                            ParentList?.NextCommand.Execute(null);
                        }
                        // The Alias and Append returns skip the range check, so IsValid keeps
                        // whatever value it had before.
                        return;
                    case KeyAction.Append:
                        // For example, a typed 12 with an Append key whose DisplayKey is X shows
                        // as 12X.
                        DisplayValue = $"{value}{customKey.DisplayKey}";
                        return;
                }

                return;
            }

            DisplayValue = value.ToString();

            // The range check uses the value with the flags removed. Only a valid value can
            // auto-advance, and only once its text, sign included, is as long as Length.
            if (value >= MinValue && value <= MaxValue)
            {
                IsValid = true;

                if (DisplayValue.Length >= Length && !_preventAutoAdvance)
                {
                    GoNext();
                }
            }
            else
            {
                IsValid = false;
            }
        }

        private RelayCommand _decrementCommand;
        /// <summary>
        /// Both commands are created on first access and then reused.
        /// </summary>
        public RelayCommand DecrementCommand => _decrementCommand ?? (_decrementCommand = new RelayCommand(Decrement, CanDecrement));
        private RelayCommand _incrementCommand;
        public RelayCommand IncrementCommand => _incrementCommand ?? (_incrementCommand = new RelayCommand(Increment, CanIncrement));

        public override bool HandleNumPadKey(NumPadKey key)
        {
            // Inside a list, Add appends a fresh empty item and then still falls through to the
            // base handler. Remove is reported as handled whether or not CanRemove allowed it.
            if (ParentList != null)
            {
                switch (key)
                {
                    case NumPadKey.Add:
                        ParentList.Values.Add(ParentList.CreateChild(new NumberTraitData()));
                        break;
                    case NumPadKey.Remove:
                        if (CanRemove())
                        {
                            Remove();
                        }
                        return true;
                }
            }

            if (base.HandleNumPadKey(key))
            {
                return true;
            }

            // Keys whose enum value is 0 through 9 are taken as that digit and appended to the
            // value without its flags.
            var i = (int)key;
            if (i >= 0 && i <= 9)
            {
                var s = $"{ValueNoAppend}{i}";
                // Typing past Length starts the entry over with just the new digit: with Length 3
                // and 125 shown, pressing 7 gives 7, not 1257. An empty value gives just the
                // digit, and this path does not put the Append flags back.
                if (s.Length > Length)
                {
                    Value = i;
                    return true;
                }

                // Convert.ToInt64 parses the joined text, then the current flag byte is written
                // back so Append marks survive typing.
                Value = ReappendCustomKeys(Convert.ToInt64(s));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes CurrentAppendByte over the first byte of the new number; when there is no flag
        /// byte the number is returned unchanged.
        /// </summary>
        private long ReappendCustomKeys(long value)
        {
            if (CurrentAppendByte == null)
            {
                return value;
            }

            var originalBytes = EndianAwareBitConverter.GetBytes(value);
            originalBytes[0] = CurrentAppendByte.Value;

            return EndianAwareBitConverter.ToInt64(originalBytes, 0);
        }

        /// <summary>
        /// The raw first byte that holds the Append flags, or null when there is no value or no
        /// Append key is configured.
        /// </summary>
        public byte? CurrentAppendByte
        {
            get
            {
                if (Value == null)
                {
                    return null;
                }

                var customKey = CustomKeys?.FirstOrDefault(k => k.Action == KeyAction.Append);
                if (customKey == null)
                {
                    return null;
                }

                var originalBytes = EndianAwareBitConverter.GetBytes(Value.Value);
                return originalBytes[0];
            }
        }

        /// <summary>
        /// Value with its flag byte cleared. When no Append key exists, Value is returned
        /// untouched, because the first byte then holds ordinary digits.
        /// </summary>
        protected long? ValueNoAppend
        {
            get
            {
                if (Value == null)
                {
                    return null;
                }

                var customKey = CustomKeys?.FirstOrDefault(k => k.Action == KeyAction.Append);
                if (customKey == null)
                {
                    return Value;
                }

                var originalBytes = EndianAwareBitConverter.GetBytes(Value.Value);
                originalBytes[0] = 0;

                return EndianAwareBitConverter.ToInt64(originalBytes, 0);
            }
        }

        /// <summary>
        /// An Alias key replaces the value with its NumericAlias; an Append key toggles one flag
        /// bit.
        /// </summary>
        protected internal override bool HandleCustomKey(CustomNumericKey customKey)
        {
            switch (customKey.Action)
            {
                case KeyAction.Alias:
                    Value = customKey.NumericAlias;
                    return true;

                case KeyAction.Append:
                    // An empty item that is not first in the list hands the Append key to the item
                    // before it. That item does the same, until an item with a value or the first
                    // item takes it.
                    if (Value == null && ParentList != null && ParentList.Values.IndexOf(this) > 0)
                    {
                        var prev = ParentList.Values.IndexOf(this) - 1;
                        return ParentList.Values[prev].HandleCustomKey(customKey);
                    }

                    // Negative values refuse Append flags, and the key is left unhandled.
                    if (Value < 0) return false;

                    // An empty first item counts as 0, so the result carries only the flag byte.
                    var currentBytes = EndianAwareBitConverter.GetBytes(Value ?? 0);

                    // The alias is made positive and capped at 255 so it fits in a byte: -3
                    // becomes 3 and 300 becomes 255.
                    var alias = Convert.ToByte(Math.Min(Math.Abs(customKey.NumericAlias), 255));

                    // Pressing the same Append key twice clears the flag the first press set.
                    if (currentBytes[0].IsBitSet(alias))
                    {
                        currentBytes[0] = currentBytes[0].SetBit(alias, false);
                    }
                    else
                    {
                        currentBytes[0] = currentBytes[0].SetBit(alias, true);
                    }

                    Value = EndianAwareBitConverter.ToInt64(currentBytes, 0);
                    return true;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Only an exact match with the bound disables a button; an empty Value leaves both buttons
        /// enabled.
        /// </summary>
        private bool CanDecrement()
        {
            if (Value == MinValue)
            {
                return false;
            }

            return true;
        }

        private bool CanIncrement()
        {
            if (Value == MaxValue)
            {
                return false;
            }

            return true;
        }

        private void Increment()
        {
            _preventAutoAdvance = true;
            try
            {
                // An empty value steps to MinValue, whichever direction is used.
                if (Value == null)
                {
                    Value = MinValue;
                    return;
                }

                // The result is clamped into range, and both bounds are checked since the step
                // comes from metadata. With min 0, max 10, step 3 and value 9, the sum 12 becomes
                // 10.
                Value += IncrementSize;

                if (Value > MaxValue)
                {
                    Value = MaxValue;
                }

                if (Value < MinValue)
                {
                    Value = MinValue;
                }
            }
            finally
            {
                _preventAutoAdvance = false;
            }
        }

        private void Decrement()
        {
            _preventAutoAdvance = true;
            try
            {
                if (Value == null)
                {
                    Value = MinValue;
                    return;
                }

                // Same clamping: with min 0, step 3 and value 2, the result -1 becomes 0.
                Value -= IncrementSize;

                if (Value > MaxValue)
                {
                    Value = MaxValue;
                }

                if (Value < MinValue)
                {
                    Value = MinValue;
                }
            }
            finally
            {
                _preventAutoAdvance = false;
            }
        }

        protected internal override bool CommitSaveData()
        {
            // A write happens when either side holds a value, which also stores null when the user
            // emptied a saved value. True reports that a write happened; when both sides are empty
            // nothing is touched and false is returned.
            if (Value != null || TraitData.Value != null)
            {
                TraitData.Value = Value;
                return true;
            }

            return false;
        }

        public static TraitDataViewModel<NumberTraitData> Create(ITraitDataHost parent, Trait trait, NumberTraitData numberTraitData)
        {
            // A null ValueType falls back to Default. Slider logs an error and falls back to the
            // plain number editor.
            var type = (NumberValueTypes?)trait.ValueType ?? NumberValueTypes.Default;
            switch (type)
            {
                case NumberValueTypes.Default:
                    return new NumberTraitDataViewModel(parent, trait, numberTraitData);

                case NumberValueTypes.Rating:
                    return new RatingTraitDataViewModel(parent, trait, numberTraitData);

                case NumberValueTypes.List:
                    return new NumberListTraitDataViewModel(parent, trait, numberTraitData);

                case NumberValueTypes.Slider:
                    parent.Logger.Error($"Unsupported numeric form data view model type {type}");
                    return new NumberTraitDataViewModel(parent, trait, numberTraitData);

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
