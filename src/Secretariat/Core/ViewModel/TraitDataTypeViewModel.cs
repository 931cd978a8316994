/*
 * Describes a data type that can be picked for a trait. It is built either from an existing trait
 * used as a template or from a fixed type with filter tags. Save copies the chosen type, value
 * type, searchable flag and metadata onto a trait and inserts it. It then links the trait to a
 * form through an inserted FormTrait, whose TraitId is read from the trait after its insert.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class TraitDataTypeViewModel : ViewModelBase
    {
        private string _description;
        private string _name;

        /// <summary>
        /// Template-based entries leave Types null and RequiresConfiguration false, and they keep
        /// the template's metadata for Save.
        /// </summary>
        public TraitDataTypeViewModel( Trait traitTemplate)
        {
            DataType = traitTemplate.DataType;
            Name = traitTemplate.Name;
            Description = traitTemplate.Description;
            TraitTemplate = traitTemplate;
            ConfiguredMetaData = traitTemplate.MetaData;
        }


        /// <summary>
        /// Fixed-type entries have no TraitTemplate or ConfiguredMetaData.
        /// </summary>
        public TraitDataTypeViewModel( DataType dataType, string name, int? valueType, bool requiresAdditionalConfig,
            params NewTraitViewModel.TraitDataTypeFilters[] types )
        {
            Types = types;
            DataType = dataType;
            Name = name;
            ValueType = valueType;
            RequiresConfiguration = requiresAdditionalConfig;
        }

        public NewTraitViewModel.TraitDataTypeFilters[] Types { get; }

        public DataType DataType { get; }

        public string Name
        {
            get => _name;
            set => Set( ref _name, value );
        }

        public string Description
        {
            get => _description;
            set => Set( ref _description, value );
        }

        public int? ValueType { get; set; }
        public Trait TraitTemplate { get; }
        public bool RequiresConfiguration { get; set; }
        public MetaData ConfiguredMetaData { get; set; }

        public async Task<FormTrait> Save( Form form, Trait trait, FormTrait formTrait, IDataStorage storage )
        {
            trait.DataType = DataType;
            // Precedence runs explicit ValueType, then the template's, then the trait's own. For
            // example, null with a template value of 5 gives 5, and both null keep the trait's
            // value.
            trait.ValueType = ValueType ?? TraitTemplate?.ValueType ?? trait.ValueType;
            if( TraitTemplate != null ) trait.Searchable = TraitTemplate.Searchable;
            if( ConfiguredMetaData != null )
            {
                // Existing metadata may be replaced only when it holds no entries; a non-empty
                // Data makes Save throw.
                if( trait.MetaData != null )
                {
                    if( trait.MetaData.Data?.Count > 0 ) throw new InvalidOperationException();
                }
                trait.MetaData = ConfiguredMetaData;
            }

            await storage.Insert( trait );
            await SaveNewFormTrait( form, trait, formTrait, storage );
            return formTrait;
        }

        public static async Task<FormTrait> SaveNewFormTrait( Form form, Trait trait, IDataStorage storage )
        {
            // Creates a new FormTrait for the pair, then uses the shared overload to fill and
            // insert it.
            var forTrait = FormTrait.New( trait, form );
            await SaveNewFormTrait( form, trait, forTrait, storage );
            return forTrait;
        }

        public static async Task SaveNewFormTrait( Form form, Trait trait, FormTrait formTrait, IDataStorage storage )
        {
            formTrait.Form = form;
            formTrait.FormId = form.Id;
            formTrait.TraitId = trait.Id;
            // Form, FormId and TraitId are set before this check, so they remain changed if a
            // FormTrait already bound to a different trait makes it throw.
            if( formTrait.Trait != null && formTrait.Trait != trait )
            {
                throw new InvalidOperationException();
            }
            formTrait.Trait = trait;
            await storage.Insert( formTrait );
        }



    }
}
