/*
 * A view model for entering a decimal trait value on a numeric keypad. The constructor copies the
 * stored value, loads min, max and precision metadata, sets a display length and puts the negate
 * and decimal keys ahead of any custom keys. Key presses append text to DisplayValue.
 * OnDisplayValueChanged parses that text into Value, and the Value setter rewrites DisplayValue
 * only when the text no longer matches. CommitSaveData copies Value back into the trait data, and
 * Create chooses the list or default view model from the trait's ValueType.
 */
using Secretariat.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Secretariat.Core.ViewModel
{
    public class DecimalTraitDataViewModel : TraitDataListItemViewModel<DecimalTraitData>
    {
        private readonly DecimalTraitMetaData _metaData;

        public DecimalTraitDataViewModel(ITraitDataHost parent, Trait trait, DecimalTraitData traitData) :
            base(parent, trait, traitData)
        {
            Value = traitData.Value;
            _metaData = GetDecimalTraitMetaData();

            if (Max != null || Min != null)
            {
                // Length is the longer of the two bounds' string lengths, e.g. Min -100 and Max 50
                // give max(4, 2) = 4; when Max is null, 9 is used in its place.
                Length = Math.Max(Min?.ToString().Length ?? 0, Max?.ToString().Length ?? 9);
            }

            List<CustomNumericKey> customKeys = CustomKeys?.ToList() ?? new List<CustomNumericKey>();
            // Both keys are inserted at index 0, so NegateKey ends up first and DecimalKey second,
            // ahead of the trait's own keys.
            customKeys.Insert(0, DecimalKey);
            customKeys.Insert(0, NegateKey);
            LoadCustomKeys(customKeys.ToArray());

            // A null Min makes this comparison false, so Custom1 stays enabled when there is no
            // lower bound.
            if (Min >= 0)
            {
                DisabledKeys.Add(NumPadKey.Custom1);
            }
        }

        public int? Length { get; }

        /// <summary>
        /// The instance is created once and shared, because HandleCustomKey matches keys by
        /// reference and needs the same object every time.
        /// </summary>
        static CustomNumericKey _negateKey;
        static CustomNumericKey NegateKey
        {
            get
            {
                return _negateKey ?? (_negateKey = new CustomNumericKey

                {
                    Action = KeyAction.Append,
                    DisplayKey = "-",
                    NumericAlias = -1
                });
            }
        }
        static CustomNumericKey _decimalKey;
        static CustomNumericKey DecimalKey
        {
            get
            {
                return _decimalKey ?? (_decimalKey = new CustomNumericKey()
                {
                    Action = KeyAction.Append,
                    DisplayKey = ".",
                    NumericAlias = -999
                });
            }
        }

        protected override void OnDisplayValueChanged(string previous, string value)
        {
            if (double.TryParse(value, out double p))
            {
                // A null Min or Max makes its comparison false, so that bound is not enforced.
                IsValid = !((p < Min) || (p > Max));
                Value = p;
            }
            else
            {
                IsValid = false;
            }

            base.OnDisplayValueChanged(previous, value);
        }

        public override bool HandleNumPadKey(NumPadKey key)
        {
            if (base.HandleNumPadKey(key)) return true;

            // This relies on Num0 through Num9 being consecutive in NumPadKey, so the cast value
            // is the digit itself.
            int value = (int)key;
            if (value >= (int)NumPadKey.Num0 && value <= (int)NumPadKey.Num9 )
            {
                DisplayValue += value;
                return true;
            }

            if (key == NumPadKey.Decimal)
            {
                // The hardware decimal key takes the same path as the on-screen decimal key.
                return HandleCustomKey(DecimalKey);
            }

            return false;
        }

        protected internal override bool HandleCustomKey(CustomNumericKey customKey)
        {
            if (customKey == NegateKey)
            {
                HandleNegateKey();
                return true;
            }

            if (customKey == DecimalKey)
            {
                DisplayValue += customKey.DisplayKey;
                return true;
            }


            return base.HandleCustomKey(customKey);
        }

        public void HandleNegateKey()
        {
            // When nothing has been entered yet, only a "-" is shown and Value stays unchanged.
            // Otherwise Value is flipped, and its setter rewrites the text.
            if (Value == null ||  string.IsNullOrEmpty(DisplayValue))
            {
                DisplayValue = NegateKey.DisplayKey;
                return;
            }

            Value *= -1;
        }

        public int? Precision => _metaData?.Precision;
        public double? Min => _metaData?.MinValue;

        public double? Max => _metaData?.MaxValue;

        public DecimalTraitMetaData GetDecimalTraitMetaData()
        {
            // Metadata from the form trait wins, and the trait's own metadata is used when there
            // is no form trait or it has no metadata.
            return (FormTrait == null ? null : ReservedMetaData.GetDecimalMetaData(FormTrait)) ?? ReservedMetaData.GetDecimalMetaData(Trait);
        }
        protected internal override bool CommitSaveData()
        {
            // Nothing is saved only when both values are null. A null Value over a stored value
            // still clears the stored value.
            if (Value == null && TraitData.Value == null) return false;
            TraitData.Value = Value;
            return true;
        }

        double? _value;
        public double? Value
        {
            get { return _value; }
            set
            {
                if (Set(ref _value, value))
                {
                    // update display value
                    double p;
                    // This keeps partly typed text: "1." parses to 1, which equals Value, so the
                    // trailing point is not erased.
                    if (!double.TryParse(DisplayValue, out p) || !Double.Equals(p, value))
                        DisplayValue = value?.ToString();

                    // check for validity
                    if ((value < Min) || (value > Max)) IsValid = false;
                    else IsValid = true;
                }
            }
        }

        public static TraitDataViewModel<DecimalTraitData> Create(ITraitDataHost parent, Trait trait, DecimalTraitData decimalTraitData)
        {
            // A null ValueType counts as Default.
            DecimalValueTypes type = (trait.ValueType != null) ? (DecimalValueTypes)trait.ValueType : DecimalValueTypes.Default;
            switch (type)
            {
                case DecimalValueTypes.Default:
                    return new DecimalTraitDataViewModel(parent, trait, decimalTraitData);

                case DecimalValueTypes.List:
                    return new DecimalListTraitDataViewModel(parent, trait, decimalTraitData);

                default:
                    // Unknown types are logged and fall back to the plain decimal view model.
                    parent.Logger.Error("Unsupported numeric form data view model type " + type);
                    return new DecimalTraitDataViewModel(parent, trait, decimalTraitData);
            }

        }
    }
}
