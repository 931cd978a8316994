using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mvvm.Core.Notification;
using LorroMex.Logging;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Support adding an existing trait to a trait load form
    /// </summary>
    public class SelectExistingTraitViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        #region Private Variables

        /// <summary>
        /// Private backing variable to the ExistingDataTypes property.
        /// </summary>
        private IList<TraitDataTypeViewModel> _existingDataTypes;

        /// <summary>
        /// Private backing variable to the ExistingForms property.
        /// </summary>
        private List<MenuItem<Form>> _existingForms;

        /// <summary>
        /// Private backing variable to the SelectedDataType property.
        /// </summary>
        private TraitDataTypeViewModel _selectedDataType;
        
        /// <summary>
        /// Private backing variable to the SelectedExistingForm property.
        /// </summary>
        private MenuItem<Form> _selectedExistingForm;

        /// <summary>
        /// Private backing form id -> data types map
        /// </summary>
        private readonly Dictionary<string, IList<TraitDataTypeViewModel>> _formTraitMap = new Dictionary<string, IList<TraitDataTypeViewModel>>();

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SelectExistingTraitViewModel"/> class.
        /// </summary>
        /// <param name="newTraitViewModel">New Trait View Model.</param>
        public SelectExistingTraitViewModel(NewTraitViewModel newTraitViewModel)
        {
            Parent = newTraitViewModel;
        }

        #endregion
        
        #region Public Properties

        /// <summary>
        /// Gets the Parent view model
        /// </summary>
        public NewTraitViewModel Parent { get; }

        /// <summary>
        /// Gets or sets the list of existing forms.
        /// </summary>
        public List<MenuItem<Form>> ExistingForms
        {
            get => _existingForms;
            set => Set(ref _existingForms, value, false, nameof(ExistingForms));
        }

        /// <summary>
        /// Gets or sets the selected existing form.
        /// </summary>
        public MenuItem<Form> SelectedExistingForm
        {
            get => _selectedExistingForm;
            set
            {
                // A null selection, or the same value set again, leaves ExistingDataTypes as it
                // was.
                if (Set(ref _selectedExistingForm, value, false, nameof(SelectedExistingForm)) && value != null)
                {
                    var id = value.Key.Id;
                    lock(_formTraitMap)
                    {
                        // A form missing from the map also leaves the previous data type list in
                        // place.
                        if (_formTraitMap.ContainsKey(id))
                        {
                            ExistingDataTypes = _formTraitMap[id];
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the list of existing data types
        /// </summary>
        public IList<TraitDataTypeViewModel> ExistingDataTypes
        {
            get => _existingDataTypes;
            set => Set(ref _existingDataTypes, value, false, nameof(ExistingDataTypes));
        }

        /// <summary>
        /// Gets the parent storage object
        /// </summary>
        public IDataStorage Storage => Parent.Storage;

        /// <summary>
        /// Gets the logger
        /// </summary>
        public ILogger Logger => Parent.Logger;

        /// <summary>
        /// Gets or sets the selected data type
        /// </summary>
        public TraitDataTypeViewModel SelectedDataType
        {
            get => _selectedDataType;
            set
            {
                if (Set(ref _selectedDataType, value, false, nameof(SelectedDataType)))
                {
                    // The parent's commands may depend on whether a data type is chosen, so they
                    // are re-evaluated on each change.
                    Parent.InvalidateCommands();
                }
            }
        }

        #endregion

        #region Load

        /// <summary>
        /// Load 
        /// </summary>
        public async void Load()
        {
            var working = WorkingMessage.Send("Load");
            // OnLoad does blocking waits inside a lock, so it runs on a pool thread rather than on
            // the caller's thread.
            try
            {
                await Task.Run(() => OnLoad().Wait());
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message, ex);
            }
            finally
            {
                // The working message is hidden whether or not loading succeeds.
                working.Hide();
            }
        }
        
        /// <summary>
        /// Load data impl.
        /// </summary>
        private async Task OnLoad()
        {
            var forms = await Storage.GetForms();

            lock(_formTraitMap)
            {
                _formTraitMap.Clear();
            
                MenuItem<Form> selected = null;
                var items = forms
                    .Select(f =>
                    {
                        var item = new MenuItem<Form>(null, f, f.Name, ReservedForms.GetIcon(f)) {Color = f.Color};

                        // load traits to create data types
                        var traits = Storage.GetTraits(f);
                        // Traits are fetched synchronously, one form at a time, because the lambda
                        // inside Select cannot await while the lock is held.
                        traits.Wait();
                        var dataTypes = traits
                            .Result
                            .Select(t => new TraitDataTypeViewModel(t) { Description = t.Description })
                            .ToList();
                        // Add throws if two forms share an Id, which ends the whole load.
                        _formTraitMap.Add(f.Id, dataTypes);
                     
                        // select
                        if(f.Id == Parent.Message.Form?.Id)
                        {
                            selected = item;
                        }

                        return item;
                    }).ToList();
                // Sorting happens after the map is built, so the map is keyed by Id and does not
                // depend on display order.
                items.Sort((i1, i2) => string.Compare(i1.Text, i2.Text, StringComparison.CurrentCultureIgnoreCase));
                // Forms are published before the selection so the chosen item is already in the
                // list when SelectedExistingForm raises its change.
                ExistingForms = items;
                // Setting this fills ExistingDataTypes from the map built above; it must come
                // after the map is filled.
                SelectedExistingForm = selected;
            }
        }
        
        #endregion
    }
}
