using Newtonsoft.Json;

namespace Secretariat.Core.Model
{   
    /// <summary>
    /// Relation of trait to form with controls and meta-data
    ///
    /// This object defines how the trait will be used in the form
    /// </summary>
    public class FormTrait : TenantObject
    {
        /// <summary>
        /// Reference to trait
        /// </summary>
        private Trait _trait;
        /// <summary>
        /// Reference to form
        /// </summary>
        private Form _form;
        /// <summary>
        /// Trait primary key reference
        /// </summary>
        [JsonIgnore]
        public virtual Trait Trait
        {
            // The reference setters update the key strings only when the assigned object has an
            // Id. Clearing a reference leaves its key in place.
            get => _trait;
            set
            {
                _trait = value;
                if (value?.Id != null)
                {
                    //
                    // Keep primary and foreign keys in sync
                    //
                    TraitId = value.Id;
                }
            }
        }

        /// <summary>
        /// Form primary key reference
        /// </summary>
        [JsonIgnore]
        public virtual Form Form
        {
            get => _form;
            set
            {
                _form = value;
                if (value?.Id != null)
                {
                    //
                    // Keep primary and foreign keys in sync
                    //
                    FormId = value.Id;
                }
            }
        }
        /// <summary>
        /// Trait load key reference
        /// </summary>
        public string TraitId { get; set; }
        /// <summary>
        /// Form load key reference
        /// </summary>
        public string FormId { get; set; }

        /// <summary>
        /// "Hidden"
        /// When a trait is hidden from x form action
        ///
        /// Properties:
        /// Hidden trait is still in the form and the developer
        /// can choose to do something with the value of the trait and display it
        /// wherever in the form.
        /// E.g. select from the mare list and include the name of the mare calling from across the hall
        /// In the summary include "Bring mare(s) at 5pm" and based on the value of the mare name trait(Sex) show "him" or "them"
        /// 
        /// </summary>
        public bool Hidden { get; set; }
        /// <summary>
        /// Include in summary item list
        /// </summary>
        public bool IsSummaryItem { get; set; }
        /// <summary>
        /// Sorting value for items in form listed by this index
        /// </summary>
        public int? SortOrder { get; set; }
        /// <summary>
        /// "Required"
        /// When submitting the form or retrieving all traits
        /// x trait is required and will create an error and show user
        /// to correct by supplying the missing information
        /// </summary>
        public bool Required { get; set; }
        /// <summary>
        /// Listing of traits based on field sets
        /// </summary>
        public int? Group { get; set; }
        /// <summary>
        /// Trait specific settings for options for displaying the trait in x form
        /// </summary>
        private MetaData _metaData;
        /// <summary>
        /// Never returns null, because an empty MetaData is created on the first read.
        /// </summary>
        public MetaData MetaData
        {
            get
            {
                if (_metaData == null)
                    _metaData = new MetaData();
                return _metaData;
            }

            set
            {
                _metaData = value;
            }
        }

        /// <summary>
        /// Create a new form with this method to validate all required properties
        /// for this object are supplied.
        /// </summary>
        public static FormTrait New(Trait trait, Form form, bool required = false, bool isSummaryItem = false, int? sortOrder = null, MetaData metaData = null)
        {
            // Assigned through the properties, so TraitId and FormId are filled from objects that
            // already have Ids.
            var formTrait = New<FormTrait>();

            formTrait.Trait = trait;
            formTrait.Form = form;
            formTrait.Required = required;
            formTrait.IsSummaryItem = isSummaryItem;
            formTrait.SortOrder = sortOrder;
            formTrait.MetaData = metaData;

            return formTrait;
        }

        /// <summary>
        /// Create a copy of this based on a given form trait
        /// </summary>
        public static FormTrait Copy(FormTrait trait)
        {
            // Shallow copy: the MetaData instance is shared with the source, so changing it
            // through either copy affects both. Id and tenant fields are not copied. Trait and
            // Form are set after their keys, so an Id-less reference keeps the copied key.
            return new FormTrait()
            {
                TraitId = trait.TraitId,
                Trait = trait.Trait,
                FormId = trait.FormId,
                Form = trait.Form,
                MetaData = trait.MetaData,
                Group = trait.Group,
                Hidden = trait.Hidden,
                IsSummaryItem = trait.IsSummaryItem,
                SortOrder = trait.SortOrder,
                Required = trait.Required,
            };
        }
    }
}
