/*
 * Holds the shared logic for the form-designer controls that edit one numeric trait setting: min,
 * max, increment or default. The constructor seeds Value from the trait's numeric metadata, or
 * else from its decimal metadata. Every change to Value re-runs ValidateValue, which checks range
 * and emptiness and compares Min against its sibling Max control found in Parent.EditControls. The
 * step commands nudge Value without clamping. Subclasses implement Update to write Value back into
 * one kind of metadata.
 */
using System;
using System.Linq;
using GalaSoft.MvvmLight.Command;
using Secretariat.Core.Extension;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public abstract class NumericMetaDataBase : EditControlViewModel
    {
        /// <summary>
        /// Selects which metadata field a control edits; only Min and Max are checked against each
        /// other.
        /// </summary>
        public enum MetaType
        {
            Min,
            Max,
            Increment,
            Default,
            Precision
        }

        protected NumericMetaDataBase(MetaType type, IFormTraitEditor parent) : base(parent, ToDisplayName(type))
        {
            Type = type;

            // Numeric metadata is preferred. Decimal values are cast to long?, which drops any
            // fraction, so 2.75 becomes 2. Setting Value here runs ValidateValue, which returns
            // early while Parent or its EditControls is null.
            var metaData = ReservedMetaData.GetNumericMetaData(FormTrait);
            if (metaData != null)
            {
                switch (type)
                {
                    case MetaType.Min:
                        Value = metaData.MinValue;
                        return;
                    case MetaType.Max:
                        Value = metaData.MaxValue;
                        return;
                    case MetaType.Increment:
                        Value = metaData.Increment;
                        return;
                    case MetaType.Default:
                        Value = metaData.DefaultValue;
                        return;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }
            }

            var decMetaData = ReservedMetaData.GetDecimalMetaData(FormTrait);
            if (decMetaData != null)
            {
                switch (type)
                {
                    case MetaType.Min:
                        Value = (long?) decMetaData.MinValue;
                        return;
                    case MetaType.Max:
                        Value = (long?) decMetaData.MaxValue;
                        return;
                    case MetaType.Increment:
                        Value = (long?) decMetaData.Increment;
                        return;
                    case MetaType.Default:
                        Value = (long?) decMetaData.DefaultValue;
                        return;
                    case MetaType.Precision:
                        Value = (long?) decMetaData.Precision;
                        return;
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type), type, null);
                }
            }
        }

        public MetaType Type { get; }

        private long? _value;

        public long? Value
        {
            get => _value;
            set
            {
                // Validation runs only when the value actually changes.
                if (Set(ref _value, value))
                {
                    ValidateValue();
                }
            }
        }

        private RelayCommand _incrementCommand;
        public RelayCommand IncrementCommand => _incrementCommand ?? (_incrementCommand = new RelayCommand(Increment));
        private RelayCommand _decrementCommand;
        public RelayCommand DecrementCommand => _decrementCommand ?? (_decrementCommand = new RelayCommand(Decrement));

        public override void ValidateValue()
        {
            if (Parent?.EditControls == null)
            {
                return;
            }

            string errorMessage = null;

            // Only Min and Max have a partner. For the other types dependentType stays null, which
            // matches no control further down, so the cross check is skipped.
            MetaType? dependentType = null;
            switch (Type)
            {
                case MetaType.Min:
                    dependentType = MetaType.Max;
                    break;
                case MetaType.Max:
                    dependentType = MetaType.Min;
                    break;
            }

            // The checks run in order and the first failure wins. A null value never trips the
            // range checks, because lifted comparisons with null are false, so it reaches the
            // empty check.
            if (Value > 999999999999999)
            {
                errorMessage = "Value is too large";
            }
            else if (Value < -99999999999999)
            {
                errorMessage = "Value is too small";
            }
            else if (Value == null)
            {
                errorMessage = "Value cannot be empty";
            }
            else
            {
                // Looks for the sibling control of the partner type among the editor's controls.
                var dependentTrait = Parent.EditControls.OfType<NumericMetaDataBase>().FirstOrDefault(t => t.Type == dependentType);
                if (dependentTrait != null)
                {
                    if (dependentType == MetaType.Max)
                    {
                        // Equal bounds are rejected from both sides: Min 10 with Max 10 gives an
                        // error on each control. An empty partner skips the comparison.
                        if (Value >= dependentTrait.Value && Value != null && dependentTrait.Value != null)
                        {
                            errorMessage = "Min value must be less than the max value";
                        }
                    }
                    else
                    {
                        if (Value <= dependentTrait.Value && Value != null && dependentTrait.Value != null)
                        {
                            errorMessage = "Max value must be greater than the min value";
                        }
                    }
                }
            }

            // A null message clears any earlier error.
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// An empty Max starts at 9 and any other type at 0. Nothing is clamped here; out-of-range
        /// results are left for ValidateValue to report.
        /// </summary>
        private void Increment()
        {
            if (Value == null)
            {
                if (Type == MetaType.Max)
                {
                    Value = 9;
                    return;
                }

                Value = 0;
                return;
            }

            Value++;
        }

        private void Decrement()
        {
            // Stepping down from empty starts Max at 9999 and any other type at 0.
            if (Value == null)
            {
                if (Type == MetaType.Max)
                {
                    Value = 9999;
                    return;
                }

                Value = 0;
                return;
            }

            Value--;
        }

        /// <summary>
        /// Gives the label passed to the base constructor for each type.
        /// </summary>
        private static string ToDisplayName(MetaType type)
        {
            switch (type)
            {
                case MetaType.Min:
                    return "Min Value";
                case MetaType.Max:
                    return "Max Value";
                case MetaType.Increment:
                    return "Increment Size";
                case MetaType.Default:
                    return "Default Value";
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
