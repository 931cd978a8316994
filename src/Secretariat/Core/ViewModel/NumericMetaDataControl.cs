/*
 * Writes one edited number into a form trait's integer metadata. Update loads the trait's existing
 * numeric metadata or starts a fresh one, stores this control's Value in the field chosen by Type,
 * and passes the result to ReservedMetaData.AddNumericMetaData.
 */
using System;
using Secretariat.Core.Extension;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class NumericMetaDataControl : NumericMetaDataBase
    {
        public override void Update()
        {
            var metaData = ReservedMetaData.GetNumericMetaData(FormTrait) ?? new NumericTraitMetaData();
            switch (Type)
            {
                case MetaType.Min:
                    metaData.MinValue = Value;
                    break;
                case MetaType.Max:
                    metaData.MaxValue = Value;
                    break;
                case MetaType.Increment:
                    // An empty Increment keeps the stored increment, while an empty Min, Max or
                    // Default clears its field; the long is narrowed to int.
                    if (Value != null)
                    {
                        metaData.Increment = (int)Value.Value;
                    }
                    break;
                case MetaType.Default:
                    metaData.DefaultValue = Value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The container is created on the first edit so AddNumericMetaData has a MetaData to
            // write into.
            if (FormTrait.MetaData == null)
            {
                FormTrait.MetaData = new MetaData();
            }

            ReservedMetaData.AddNumericMetaData(FormTrait.MetaData, metaData);
        }

        public NumericMetaDataControl(MetaType type, IFormTraitEditor parent) : base(type, parent)
        {
        }
    }
}
