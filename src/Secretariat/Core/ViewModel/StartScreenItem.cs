/*
 * Wraps one form-data search result as a start-screen list row, adding selection state, icon
 * visibility and a short list of linked form-data traits to the row that the base class builds.
 * Building the row through CreateRowAsync also fills RelatedData, so callers that need the related
 * entries must await that method first. Related data is checked against the parent view model's
 * current SelectedItem, so the same result can show different entries depending on the level it is
 * listed at. Equality and hashing use only the form-data ID. The message class opens the start
 * screen and passes itself to the view model's OnLoad once shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using Mvvm.Core;
using Newtonsoft.Json;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class StartScreenItem : FormDataRowData, IEquatable<StartScreenItem>
    {
        /// <summary>
        /// The icon flag is set for every form except the reserved location form; the ShowFormIcon
        /// getter also hides it while the item is checked for a report.
        /// </summary>
        public StartScreenItem(FormDataSearchResult result,StartScreenViewModel parent) : base(result,parent.Headers)
        {
            Parent = parent;
            if (result.Form != ReservedForms.IxriVan.Location)
            {
                ShowFormIcon = true;
            }
        }

        /// <summary>
        /// Related data is loaded after the base row, so each row rebuild also rebuilds
        /// RelatedData.
        /// </summary>
        public override async Task<List<string>> CreateRowAsync()
        {
            var result = await base.CreateRowAsync();
            await LoadRelatedData();
            return result;
        }

        private bool _selected;
        private List<TraitDataViewModel> _relatedData;
        private bool _showFormIcon;

        public StartScreenViewModel Parent { get; }
        public bool Selected
        {
            get => _selected;
            set => Set(ref _selected, value);
        }

        public string FormDataName => Result.FormDataName;
        public string DisplayDate => Result.DisplayUpdated ?? Result.DisplayCreated;

        public bool ReportSelected
        {
            get => Result.IsSelected;
            set
            {
                Result.IsSelected = value;
                RaisePropertyChanged("ReportSelected");
                // ShowFormIcon's getter reads ReportSelected, so bindings to the icon must be told
                // as well.
                RaisePropertyChanged("ShowFormIcon");
            }
        }

        public bool ShowFormIcon
        {
            get => _showFormIcon && !ReportSelected;
            set => Set(ref _showFormIcon, value);
        }

        public string FormColor => Result.FormColor;
        public AppIcon FormIcon => Result.Icon;

        public List<TraitDataViewModel> RelatedData
        {
            get => _relatedData;
            set => Set(ref _relatedData, value);
        }

        /// <summary>
        /// Builds RelatedData in three tiers: every required form-data trait, else the first
        /// optional one, else an empty placeholder for the first form-data trait of the form. A
        /// trait that points at the parent's selected record is dropped, since that record's name
        /// is already the screen header.
        /// </summary>
        private async Task LoadRelatedData()
        {
            var relatedData = new List<FormDataTraitDataViewModel>();
            var notRequired =new  List<FormDataTraitDataViewModel>();
            var traitData = await Result.GetTraitData();
            var formTraits = (await Result.GetFormTraits()).ToList();
            foreach (var item in traitData)
            {
                if (item.Trait == null)
                {
                    // Trait can be unset on stored trait data; it is resolved here and kept on the
                    // item for later passes.
                    item.Trait = await Result.Storage.LookupAsync<Trait>(item.TraitId);
                }
                if (item.Trait.DataType == DataType.FormData)
                {
                     var formDataTrait = formTraits.FirstOrDefault(f => f.TraitId == item.TraitId);
                    var data = (FormDataTraitDataViewModel) TraitDataViewModel.Create(item.Trait,
                        item, Result.Storage.App, formDataTrait ,item.FormData, true);
                    await data.LoadAsync();
                    if (Parent.SelectedItem != null)
                    {
                        // Skips a link back to the record the user drilled in from. For example,
                        // on a list opened from record 12, a trait pointing at record 12 is not
                        // shown.
                        if (Parent.SelectedItem.Result?.FormDataId == data.SelectedFormData?.FormDataId)
                        {
                            continue;
                        }
                    }
                    if (formDataTrait != null && formDataTrait.Required)
                    {
                        relatedData.Add(data);
                    }else
                    {
                        notRequired.Add(data);
                    }
                }
            }
            // With no required links, the first optional link stands in so the row still shows one
            // related entry.
            if (relatedData.Count == 0 && notRequired.Count>0)
            {
                relatedData.Add(notRequired.FirstOrDefault());
            }

            if (relatedData.Count == 0)
            {
                var formDataTrait = formTraits.FirstOrDefault(t=>{
                    if (t.Trait == null)
                    {
                        // Blocks on the lookup because the FirstOrDefault predicate cannot await.
                        t.Trait = Result.Storage.LookupAsync<Trait>(t.TraitId).Result;
                    }
                    return t.Trait.DataType == DataType.FormData;
                });
                if (formDataTrait != null)
                {
                    // No placeholder is added when the trait's form is the form of the item the
                    // list was opened from.
                    if(Parent.SelectedItem?.Result?.FormId != ReservedMetaData.GetFormDataTraitFormId(formDataTrait))
                    {
                        var trait = TraitDataViewModel.CreateTraitDataHost(formDataTrait.Trait,
                            new FormDataTraitData(), Result.Storage.App,
                            formTraits.FirstOrDefault(f => f.TraitId == formDataTrait.TraitId), null, true);
                        var newData = new FormDataTraitDataViewModel(trait, trait.Trait, new FormDataTraitData());
                        relatedData.Add(newData);
                    }
                    

                }
            }
            // An empty result leaves any earlier RelatedData in place.
            if(relatedData.Count>0)
            {
                RelatedData = relatedData.Cast<TraitDataViewModel>().ToList();
            }
        }

        /// <summary>
        /// Two items are equal when they wrap results with the same FormDataId, even if they are
        /// different objects.
        /// </summary>
        public bool Equals(StartScreenItem other)
        {
            if (ReferenceEquals(null, other)) return false;
            if (ReferenceEquals(this, other)) return true;
            return Result.FormDataId == other.Result.FormDataId;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return Equals((StartScreenItem) obj);
        }

        public override int GetHashCode()
        {
            return Result.FormDataId.GetHashCode();
        }

        public static bool operator ==(StartScreenItem left, StartScreenItem right)
        {
            // object.Equals handles null on either side before calling the virtual Equals, so two
            // nulls compare equal.
            return Equals(left, right);
        }

        public static bool operator !=(StartScreenItem left, StartScreenItem right)
        {
            return !Equals(left, right);
        }
    }

    public class StartScreenMessage : ScreenChangeMessage<StartScreenViewModel>
    {
        public StartScreenMessage() : base(ViewContext.CleanOnMain)
        {
            
        }

        protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            // OnLoad receives this message so it can read IsReshow.
            base.OnShow(viewHost, viewModel, isReshow);
            ViewModel.OnLoad(this);
        }
    }
}
