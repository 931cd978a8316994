/*
 * Writes one edited number into a form trait's decimal metadata. Update loads the trait's existing
 * decimal metadata or starts a fresh one, stores this control's Value in the field chosen by Type,
 * and passes the result to ReservedMetaData.AddDecimalMetaData.
 */
using System;
using Secretariat.Core.Extension;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class DecimalMetaDataControl : NumericMetaDataBase
    {
        public override void Update()
        {
            var metaData = ReservedMetaData.GetDecimalMetaData(FormTrait) ?? new DecimalTraitMetaData();
            switch (Type)
            {
                case MetaType.Min:
                    metaData.MinValue = Value;
                    break;
                case MetaType.Max:
                    metaData.MaxValue = Value;
                    break;
                case MetaType.Increment:
                    // An empty Increment leaves the stored increment as it was, while an empty
                    // Min, Max or Default clears its field; the long is narrowed to int.
                    if (Value != null)
                    {
                        metaData.Increment = (int) Value.Value;
                    }
                    break;
                case MetaType.Default:
                    metaData.DefaultValue = Value;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

            // The metadata container is created on the first edit so AddDecimalMetaData has
            // somewhere to write.
            if (FormTrait.MetaData == null)
            {
                FormTrait.MetaData = new MetaData();
            }

            ReservedMetaData.AddDecimalMetaData(FormTrait.MetaData, metaData);
        }

        public DecimalMetaDataControl(MetaType type, IFormTraitEditor parent) : base(type, parent)
        {
        }
    }
}
