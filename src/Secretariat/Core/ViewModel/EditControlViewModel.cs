/*
 * Defines the base view model for the setting controls shown while a form trait is edited, plus a
 * factory that chooses which controls to build. Each control reaches the trait, form trait and
 * storage through the IFormTraitEditor parent passed to its constructor. Setting ErrorMessage also
 * sets IsValid, and IsValid calls the parent's InvalidateCommands, so a control's validation state
 * reaches the parent's commands. The static Load reads the trait's DataType and ValueType and
 * dispatches to an overload that returns the controls for that kind of value.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using GalaSoft.MvvmLight;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public abstract class EditControlViewModel : ViewModelBase
    {
        string _errorMessage;
        /// <summary>
        /// Writes the control's edited values back into the model; the editing screen calls it on
        /// every control during Save, before the trait is stored.
        /// </summary>
        public abstract void Update();
        /// <summary>
        /// Starts true so a control that never sets an error does not block saving.
        /// </summary>
        bool _isValid = true;

        protected EditControlViewModel(IFormTraitEditor parent, string header)
        {
            Parent = parent;
            Header = header;
        }

        public IFormTraitEditor Parent { get; }

        public FormTrait FormTrait => Parent.FormTrait;
        public Trait Trait => Parent.Trait;
        public string Header { get; set; }

        public bool IsValid
        {
            get => _isValid;
            set
            {
                if(Set(ref _isValid, value)) RaisePropertyChanged(() => IsValid);
                // Runs even when the value is unchanged, so the parent re-checks its commands on
                // every assignment.
                Parent?.InvalidateCommands();
            }
        }

        public IDataStorage Storage => Parent.Storage;

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                if(Set(ref _errorMessage, value)) RaisePropertyChanged(() => ErrorMessage);
                // A null message means valid; any other text, including an empty string, marks the
                // control invalid, and that change then reaches the parent through IsValid.
                IsValid = _errorMessage == null;
            }
        }

        public static IEnumerable<EditControlViewModel> Load(IFormTraitEditor formTrait)
        {
            var trait = formTrait.Trait;
            switch(trait.DataType)
            {
                // A null ValueType is read as 0 and cast to the enum that matches the trait's
                // DataType, so each overload then receives that enum's member with value 0.
                case DataType.String: return Load((StringValueTypes) (trait.ValueType ?? 0), formTrait);
                case DataType.Number: return Load((NumberValueTypes) (trait.ValueType ?? 0), formTrait);
                case DataType.Decimal: return Load((DecimalValueTypes) (trait.ValueType ?? 0), formTrait);
                case DataType.Bool: return Load((BoolValueTypes) (trait.ValueType ?? 0), formTrait);
                case DataType.DateTime: return Load((DateValueTypes) (trait.ValueType ?? 0), formTrait);
                case DataType.Form: return Load((FormValueTypes) (trait.ValueType ?? 0), formTrait);
                case DataType.FormData: return Load((FormDataValueTypes) (trait.ValueType ?? 0), formTrait);
                case DataType.TraitGroup: return Load((TraitGroupValueTypes) (trait.ValueType ?? 0), formTrait);
                case DataType.Blob: return Load((BlobValueTypes) (trait.ValueType ?? 0), formTrait);
                // Any DataType without a case here throws.
                default: throw new ArgumentOutOfRangeException();
            }
        }

        static IEnumerable<EditControlViewModel> Load(BlobValueTypes type, IFormTraitEditor formTrait)
        {
            return null;
        }

        static IEnumerable<EditControlViewModel> Load(TraitGroupValueTypes type, IFormTraitEditor formTrait)
        {
            return null;
        }

        static IEnumerable<EditControlViewModel> Load(FormDataValueTypes type, IFormTraitEditor formTrait)
        {
            var items = new List<EditControlViewModel>();
            switch (type)
            {
                case FormDataValueTypes.Default:
                    // Default adds the field setup control and then jumps to the List case, which
                    // returns the list; List on its own yields an empty list, and every other
                    // value throws.
                    items.Add(new FormDataFieldSetupViewModel(formTrait));
                    goto case FormDataValueTypes.List;
                default: throw new ArgumentOutOfRangeException(nameof(type), type, null);
                case FormDataValueTypes.List: return items;
            }
        }

        static IEnumerable<EditControlViewModel> Load(FormValueTypes type, IFormTraitEditor formTrait)
        {
            return null;
        }

        static IEnumerable<EditControlViewModel> Load(DateValueTypes type, IFormTraitEditor formTrait)
        {
            return null;
        }

        static IEnumerable<EditControlViewModel> Load(BoolValueTypes type, IFormTraitEditor formTrait)
        {
            // The value type is never consulted: a bool trait always gets two controls, one for
            // false and one for true.
            return new List<EditControlViewModel>()
            {
                new BooleanOptionControl(false, formTrait),
                new BooleanOptionControl(true, formTrait),
            };
        }

        static IEnumerable<EditControlViewModel> Load(DecimalValueTypes type, IFormTraitEditor formTrait)
        {
            // The value type is ignored here; a decimal trait always gets a Min control and a Max
            // control.
            return new List<EditControlViewModel>()
            {
                new DecimalMetaDataControl(NumericMetaDataBase.MetaType.Min, formTrait),
                new DecimalMetaDataControl(NumericMetaDataBase.MetaType.Max, formTrait),

            };
        }

        static IEnumerable<EditControlViewModel> Load(NumberValueTypes type, IFormTraitEditor formTrait)
        {
            // The Min and Max controls are built before the type is checked, so an unsupported
            // type throws only after both have been constructed.
            var items = new List<EditControlViewModel>()
            {
                new NumericMetaDataControl(NumericMetaDataBase.MetaType.Min, formTrait),
                new NumericMetaDataControl(NumericMetaDataBase.MetaType.Max, formTrait),
            };
            switch (type)
            {
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
                case NumberValueTypes.Default:
                case NumberValueTypes.List:
                case NumberValueTypes.Rating:
                case NumberValueTypes.Slider:
                    return items;
            }
        }

        static IEnumerable<EditControlViewModel> Load(StringValueTypes type, IFormTraitEditor formTrait)
        {
            var items = new List<EditControlViewModel>();
            switch (type)
            {
                case StringValueTypes.PickList:
                    // PickList and Checkboxes each add a single configuration control with its own
                    // header and number, then jump via goto to the shared return; the types listed
                    // under Default return an empty list, and any other value throws.
                    items.Add(new PickListConfigurationControl(formTrait, "Pick List Values", 10));
                    goto case StringValueTypes.Default;
                case StringValueTypes.Checkboxes:
                    items.Add(new PickListConfigurationControl(formTrait, "Checkbox Values", 20));
                    goto case StringValueTypes.Default;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
                case StringValueTypes.Default:
                case StringValueTypes.List:
                case StringValueTypes.ImageAssetLocation:
                case StringValueTypes.ImageAssetList:
                case StringValueTypes.FileLocation:
                case StringValueTypes.MultiSelectPickList:
                case StringValueTypes.MultilineText:
                case StringValueTypes.Url:
                case StringValueTypes.ReadonlyText:
                case StringValueTypes.Combobox:
                    return items;
            }
        }


        /// <summary>
        /// Does nothing unless a derived control overrides it.
        /// </summary>
        public virtual void ValidateValue() { }
    }
}
