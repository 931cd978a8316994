/*
 * Edits a numeric rating for a trait, bounded by the trait's numeric metadata or by 0 to 4 when
 * none exists. A rating arrives from RatingCommand or a number-pad key. Both go through the Value
 * setter, which updates DisplayValue and IsValid and advances with GoNext for an in-range value.
 * The constructor loads a stored value and disables digit keys outside the bounds.
 */
using System.Linq;
using Secretariat.Core.Model;
using GalaSoft.MvvmLight.Command;

namespace Secretariat.Core.ViewModel
{
    public class RatingTraitDataViewModel : TraitDataViewModel<NumberTraitData>
    {
        private readonly NumericTraitMetaData _metaData;
        private int? _value;

        public RatingTraitDataViewModel(ITraitDataHost parent, Trait trait, NumberTraitData traitData) : base(parent, trait, traitData)
        {
            _metaData = GetNumericMetaData();
            RatingCommand = new RelayCommand<int>(SelectRating);
            if (traitData.Id != null)
            {
                // Setting Value here runs the setter, so an in-range stored rating also sets
                // IsValid and calls GoNext.
                if(traitData.Value.HasValue)
                    Value = (int)traitData.Value.Value;
            }

            //Attach Num pad keys that exceed the rating bounds
            for (int i = 0; i <= 9; i++)
            {
                // Casts each digit to the key whose enum value equals it; with bounds 1 to 4, keys
                // 0 and 5 through 9 are disabled unless that key is Skip.
                NumPadKey btn = (NumPadKey)i;
                if (i < MinValue || i > MaxValue)
                {
                    if (btn != NumPadKey.Skip)
                        DisabledKeys.Add(btn);
                }
            }
        }

        private void SelectRating(int value)
        {
            Value = value;
        }

        public int MinValue => (int)(_metaData?.MinValue ?? 0);
        public int MaxValue => (int)(_metaData?.MaxValue ?? 4);

        /// <summary>
        /// The span between the bounds, so 0 to 4 gives 4.
        /// </summary>
        public int RatingSize => MaxValue - MinValue;

        public int? Value
        {
            get { return _value; }
            set
            {
                if (Set(ref _value, value))
                {
                    if (!value.HasValue)
                    {
                        DisplayValue = null;
                        // A cleared rating is valid only when the trait is not required.
                        IsValid = !FormTrait.Required;
                    }
                    else
                    {
                        DisplayValue = value.ToString();
                        if (value >= MinValue && value <= MaxValue)
                        {
                            IsValid = true;
                            GoNext();
                        }
                        else
                        {
                            IsValid = false;
                        }
                    }
                }
                else if (value.HasValue)
                {
                    DisplayValue = value.ToString();
                    GoNext();
                }
            }
        }

        public RelayCommand<int> RatingCommand { get; }

        public override bool HandleNumPadKey(NumPadKey key)
        {
            if (base.HandleNumPadKey(key))
            {
                return true;
            }

            // Any key the base does not consume is used as a rating equal to its numeric value; an
            // out-of-range result ends with IsValid false.
            SelectRating((int)key);
            return true;
        }

        protected internal override bool CommitSaveData()
        {
            // Both a display value and a rating are needed before the number is written to the
            // trait data.
            if (DisplayValue == null || !Value.HasValue)
            {
                return false;
            }
            TraitData.Value = Value;
            return true;
        }
    }
}
