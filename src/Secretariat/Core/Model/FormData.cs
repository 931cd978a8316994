using MvvmHelpers;
using Newtonsoft.Json;

namespace Secretariat.Core.Model
{
    /// <summary>
    /// Provides data storage of instances for tasks(forms)
    /// 
    /// Note: Form data can be created of any form regardless of the
    /// application or tenant. The form selection is used to determine
    /// if it gets stored in a shared database, application specific DB,
    /// and/or a tenant specific DB
    /// </summary>
    public class FormData : TenantObject
    {
        /// <summary>
        /// Reference to form object
        /// </summary>
        private Form _form;

        /// <inheritdoc cref="_form" />
        /// <summary>
        /// Reference to form object
        /// </summary>
        [JsonIgnore]
        public virtual Form Form
        {
            // Because of JsonIgnore, only FormId travels in JSON. The Form reference has to be
            // restored separately after loading.
            get => _form;
            set
            {
                _form = value;
                // FormId follows the form only when it has an Id. Forms created before their Id is
                // set leave FormId unchanged.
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
        /// Foreign key reference to form primary key
        /// </summary>
        public string FormId { get; set; }

        private MetaData _metaData;

        /// <summary>
        /// Flexible storage of keys and values for fast searches
        /// Examples can include any primary or foreign key
        /// </summary>
        public MetaData MetaData
        {
            // Lazily created, so callers can add keys without a null check.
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
        /// Used an an abstract display title
        ///
        /// In UI when a form date instance is shown for example:
        /// Pregnancy Check - Mr. Ed - 2019-09-10 - 
        ///
        /// This helps search for all exams that were conducted on Mr. Ed
        /// Or by a particular vet
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Latitude
        /// </summary>
        public double? Latitude { get; set; }

        /// <summary>
        /// Longitude
        /// </summary>
        public double? Longitude { get; set; }

        /// <summary>
        /// Sync will use this value to determine if any of the values in the trait data have been
        /// changed. A good identifier for the version of the data that includes the traits.
        /// 
        /// For example when building the trait data, the hashes from each can be concatenated
        /// and then an FNV 32 bit hash generated for the string of bytes
        /// </summary>
        public string Hash { get; set; }

        /// <summary>
        /// Create a new form with this method to validate all required properties
        /// for this object are supplied.
        /// </summary>
        public static FormData New(Form form, string name, string hash = null)
        {
            var dataObject = New<FormData>();

            // Assigned through the property, so FormId is copied when the form already has an Id.
            dataObject.Form = form;
            dataObject.Name = name;
            dataObject.Hash = hash;

            return dataObject;
        }
    }
}
