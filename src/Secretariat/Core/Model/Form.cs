using MvvmHelpers;
using Newtonsoft.Json;

namespace Secretariat.Core.Model
{
    /// <summary>
    /// Represents a form, a collection or grouping of traits to be collected together.
    /// </summary>
    public class Form : TenantObject
    {   
        /// <summary>
        /// Form Title
        ///
        /// Properties:
        /// In UI when a form instance data is shown for example:
        /// Pregnancy Check - Mr. Ed - 2019-09-10 - 
        /// This is the first text in the string
        ///
        /// Always provided
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Form description
        /// 
        /// When selecting a form from a list this is shown
        /// -----Exam Form -----
        /// This form is for documentation of pregnancy exam
        /// Then traits included in a summary
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Form parent reference if Any
        /// </summary>
        private Form _parent;

        /// <summary>
        /// Form parent reference if Any
        /// </summary>
        [JsonIgnore]
        public virtual Form Parent
        {
            // Assigning a form with a null Id keeps the previous ParentId. Assigning null clears
            // only the reference, never ParentId.
            get => _parent;
            set
            {
                _parent = value;
                if (value?.Id != null)
                {
                    //
                    // Keep primary and foreign keys in sync
                    //
                    ParentId = value.Id;
                }
            }
        }

        /// <summary>
        /// Parent form primary key reference
        /// </summary>
        public string ParentId { get; set; }

        /// <summary>
        /// "Sort Order"
        ///
        /// Properties:
        /// In UI a list of forms is shown
        /// 
        /// Exam
        /// Reproductive Exam
        /// Pregnancy Exam
        ///
        /// The sotring of the list uses this index to determine
        /// the order of the items
        ///
        /// </summary>
        public int? SortOrder { get; set; }
        /// <summary>
        /// "Icon"
        /// Enum value for the icon
        /// </summary>
        /// <summary>
        /// Form Icon value
        /// </summary>

        /// <see cref="ReservedForms.GetIcon(Form)"/>
        public int? Icon { get; set; }

        /// <summary>
        /// Material Color for form
        /// </summary>
        public string Color { get; set; }

        /// <summary>
        /// Flag to determine if the form display needs 
        /// special processing or being a bit more dynamic with the
        /// positioning of the traits in the layout.
        ///
        /// Choices are:
        ///     Default
        ///     Complex
        /// </summary>
        public int? Layout { get; set; }

        /// <summary>
        /// Helper function to get layout enum value
        /// 
        /// Use this to avoid using Layout formdata property
        /// </summary>
        /// <returns>Form layout if set, O/W default</returns>
        public FormLayout GetLayout()
        {
            // A stored value with no matching FormLayout member is still cast and returned as it
            // is.
            if (Layout == null) return FormLayout.Default;
            return (FormLayout)Layout;
        }

        /// <summary>
        /// Helper function to set the layout value
        /// </summary>
        public void SetLayout(FormLayout layout)
        {
            Layout = (int)layout;
        }

        /// <summary>
        /// Reserved data storage
        /// Values can be used for searching
        /// </summary>
        private MetaData _metaData;
        /// <summary>
        /// Never returns null: the getter creates an empty MetaData on first read, even after null
        /// is assigned.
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
        public static Form New(string name, string description = null, string parentId = null, int? sortOrder = null, MetaData metaData = null)
        {
            var dataObject = New<Form>();

            dataObject.Name = name;
            dataObject.Description = description;
            dataObject.ParentId = parentId;
            dataObject.SortOrder = sortOrder;
            // Passing null here is fine because the getter creates an empty MetaData on the next
            // read.
            dataObject.MetaData = metaData;

            return dataObject;
        }
    }
}
