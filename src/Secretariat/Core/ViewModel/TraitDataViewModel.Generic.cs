/*
 * Typed view model for one trait's data record T inside a parent form host. The constructor treats
 * a record that has an Id as already stored, shows the skip marker for skipped records, and
 * disables the custom, Yes and No keys until the trait's custom keys enable Custom1 and Custom2.
 * Key presses flow from NumPadCommand through HandleNumPadKey to the base handling and then to
 * HandleCustomKey, which subclasses override. Save settles the skip flag, commits, and then
 * deletes, does nothing, or calls SaveTraitData, which binds the record to the parent form,
 * inserts or updates it, and raises Saved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Secretariat.Core.Model;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using JetBrains.Annotations;

namespace Secretariat.Core.ViewModel
{
    public abstract class TraitDataViewModel<T> : TraitDataViewModel 
        where T : TraitData<T>
    {
        private CustomNumericKey[] _customKeys;
        /// <summary>
        /// Default key texts; they stay in place unless the trait supplies custom keys.
        /// </summary>
        private string _numPadCustom1KeyText = "MSF";
        private string _numPadCustom2KeyText = " CL";

        protected TraitDataViewModel([NotNull] ITraitDataHost parent, [NotNull] Trait trait, [NotNull] T traitData) 
            : base(parent, trait, traitData)
        {
            // An Id is taken to mean the record is already stored.
            if (!string.IsNullOrEmpty(traitData.Id))
                ExistsInDatabase = true;

            NumPadCommand = new RelayCommand<NumPadKey>(OnNumPadClick);

            // Comparing with true handles a nullable flag, so null counts as not skipped.
            if (traitData.IsSkipped == true)
                DisplayValue = SkipDisplay;

            // Custom keys start disabled and are enabled by LoadCustomKeys; Yes and No stay
            // disabled in this class.
            DisabledKeys = new ObservableCollection<NumPadKey>
            {
                NumPadKey.Custom1,
                NumPadKey.Custom2,
                NumPadKey.Yes,
                NumPadKey.No
            };

            // ENSURE THESE METHODS ARE CALLED AFTER THE ABOVE VARIABLES HAVE BEEN INITIALIZED

            var customKeys = ReservedMetaData.GetCustomNumericKeys(trait);
            // A null result leaves the default texts and the disabled keys as they are.
            LoadCustomKeys(customKeys);
        }

        protected void LoadCustomKeys(CustomNumericKey[] customKeys)
        {
            if (customKeys == null)
                return;
            CustomKeys = customKeys;

            // Only positions 0 and 1 map to keys. With three keys, the first two set the key texts
            // and the third logs an error but still remains in CustomKeys.
            for (var i = 0; i < customKeys.Length; i++)
            {
                CustomNumericKey customKey = customKeys[i];
                switch (i)
                {
                    case 0:
                        NumPadCustom1KeyText = customKey.DisplayKey;
                        DisabledKeys.Remove(NumPadKey.Custom1);
                        break;
                    case 1:
                        NumPadCustom2KeyText = customKey.DisplayKey;
                        DisabledKeys.Remove(NumPadKey.Custom2);
                        break;
                    default:
                        Logger.Error("Currently only 2 custom numeric keys are supported");
                        break;
                }
            }
        }

        public CustomNumericKey[] CustomKeys
        {
            get => _customKeys;
            private set => Set(ref _customKeys, value);
        }

        // If any custom key values are set in the trait then they will override this value
        public string NumPadCustom1KeyText
        {
            get => _numPadCustom1KeyText;
            set => Set(ref _numPadCustom1KeyText, value);
        }

        // If any custom key values are set in the trait then they will override this value
        public string NumPadCustom2KeyText
        {
            get => _numPadCustom2KeyText;
            set => Set(ref _numPadCustom2KeyText, value);
        }

        /// <summary>
        /// True when the skip marker is displayed, or when the record is flagged as skipped and
        /// nothing has been entered yet.
        /// </summary>
        public bool IsSkipped => DisplayValue == SkipDisplay || ((TraitData.IsSkipped == true) && string.IsNullOrEmpty(DisplayValue));

        #region Command Handlers

        public RelayCommand<NumPadKey> NumPadCommand { get; }

        #endregion

        public ObservableCollection<NumPadKey> DisabledKeys { get; }

        /// <summary>
        /// Hides the base property with a typed view of the same object that UpdateTraitData
        /// stores.
        /// </summary>
        public new T TraitData => (T)base.TraitData;

        public override bool HandleNumPadKey(NumPadKey key)
        {
            if (base.HandleNumPadKey(key))
                return true;

            // With no custom keys defined, every key the base does not handle is left unhandled.
            if (CustomKeys == null) 
                return false;
            
            CustomNumericKey customKey = null;
            // Custom1 maps to the first custom key and Custom2 to the second; any other key leaves
            // customKey null, so the method returns false.
            if (key == NumPadKey.Custom1)
                customKey = CustomKeys[0];
            else if (key == NumPadKey.Custom2)
                customKey = CustomKeys[1];

            return customKey != null && HandleCustomKey(customKey);
        }

        // Called when either of the custom keys is pressed
        protected internal virtual bool HandleCustomKey(CustomNumericKey customKey)
        {
            // By default custom keys do nothing; subclasses override this to act on them.
            return false;
        }

        /// <summary>
        /// This function must be called at the end of Load functions in classes that inherit this class
        /// </summary>
        protected internal virtual void UpdateTraitData(T traitData)
        {
            // Stored on the base, and the typed TraitData getter casts it back.
            base.TraitData = traitData;
        }

        protected virtual void OnNumPadClick(NumPadKey key)
        {
            // The handled result is ignored for button clicks.
            HandleNumPadKey(key);
        }

        public override Task Save()
        {
            // Only warns; the save goes ahead anyway.
            if (!IsLoaded)
                Logger.Warn(
                    $"'{Trait.Name}' ({GetType().Name}) trait data was not loaded prior to calling save");
            var traitData = TraitData;
            // The skip marker sets IsSkipped, any other non-blank value clears it, and a blank
            // value leaves the flag unchanged.
            if (DisplayValue == SkipDisplay)
                traitData.IsSkipped = true;
            else if (!string.IsNullOrWhiteSpace(DisplayValue))
                traitData.IsSkipped = false;

            // Commits pending values; the result says whether anything changed.
            var changed = CommitSaveData();
            // Deletion applies only to stored records; a record marked for delete that was never
            // saved is discarded without saving.
            if (MarkedForDelete && ExistsInDatabase)
            {
                Logger.Warn($"Deleting '{Trait.Name}' ({GetType().Name}) ID: {TraitData.Id} Value: '{DisplayValue}' Save: {changed}");
                return Storage.Delete(TraitData);
            }

            if (MarkedForDelete)
                return Task.Delay(0);

            // If we aren't saving, but this value wasn't skipped then stop here. 
            if (!changed && traitData.IsSkipped != true)
            {
                Logger.Info($"No {Trait.Name} data to save");
                return Task.Delay(0);
            }

            // This should be uneccessary, but while we can still have pointers to unitialized data then
            // ensure that it is initialized, and point our linked id field to it
            if (traitData.LinkedDataId == null && traitData.LinkedData != null)
            {
                if (traitData.LinkedData.Id == null)
                {
                    Logger.Warn("Linked trait data was not initialized with an ID when save was called");
                    traitData.LinkedData.InitializeNew();
                }

                // Points the Id field at the linked record so the link is stored with this record.
                traitData.LinkedDataId = traitData.LinkedData.Id;
            }
            return SaveTraitData(traitData);
        }

        protected async Task SaveTraitData([NotNull]T traitData)
        {
            try
            {
                // A record may belong to only one form; saving it under a different form throws,
                // and the exception is logged below and passed to the caller.
                if (traitData.FormDataId != null && traitData.FormDataId != Parent.FormData.Id)
                    throw new InvalidOperationException(
                        $"Trait data has already been assigned the child of id {TraitData.FormDataId} and cannot be assigned to {Parent.FormData.Id}");
                // Binds the record to the parent form and stamps the local update time.
                traitData.FormDataId = Parent.FormData.Id;
                traitData.FormData = Parent.FormData;
                traitData.TraitId = Parent.FormTrait.TraitId;
                traitData.LocalUpdated = DateTimeOffset.Now;
                // Still null here only when the parent form has no Id or the form trait has no
                // TraitId.
                if (traitData.FormDataId == null || traitData.TraitId == null)
                    throw new InvalidOperationException("Trait and Form ids must be assigned before saving trait data");

                if (traitData.Id != null) // guid id and existing id means data was downloaded from server
                {
                    var existing = await Storage.LookupAsync<T>(traitData.Id);
                    if (existing == null)
                    {
                        Logger.Debug(
                            $"Trait data {Trait.Name}:{traitData.Id} did not exist in database even though ID was assigned previously");
                        // ExistsInDatabase is set and Saved raised before the insert completes;
                        // the lines after this branch set and raise them again, so Saved fires
                        // twice on this path.
                        var t = Storage.Insert(traitData);
                        ExistsInDatabase = true;
                        Saved?.Invoke(this, EventArgs.Empty);
                        await t;
                    }
                    else
                    {
                        if (!ExistsInDatabase)
                            Logger.Warn(
                                $"Failed to find {traitData.GetType().Name}:{Trait.Name}({traitData.Id}) but view model states it should exist");
                        await Storage.Update(traitData);
                    }
                }
                else
                {
                    if (ExistsInDatabase)
                        Logger.Error($"{Trait.Name} exists in database but is missing an ID");

                    // A new record receives its Id from InitializeNew before it is inserted.
                    traitData.InitializeNew();
                    await Storage.Insert(traitData);
                }

                ExistsInDatabase = true;
                Saved?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception e)
            {
                Logger.Error($"Failed to save trait data {Trait.Name}", e);
                // Rethrows the original exception after logging so the caller sees the failure.
                throw;
            }
        }

        [NotNull]
        public new Secretariat.Core.Model.NumericTraitMetaData GetNumericMetaData()
        {
            // Form trait metadata takes precedence; the trait's own metadata is used when there is
            // no form trait or the form trait has none.
            var formTrait = FormTrait;
            return (formTrait == null ? null : ReservedMetaData.GetNumericMetaData(formTrait)) ?? ReservedMetaData.GetNumericMetaData(Trait);
        }

        /// <summary>
        /// A new event that hides the base one: handlers attached through a base-typed reference
        /// are not raised by these saves.
        /// </summary>
        public new event EventHandler Saved;

        /// <summary>
        /// Follows LinkedDataId from the given record, loading any link that is not yet in memory
        /// and caching it on LinkedData. The chain A to B to C yields [A, B, C]. It stops at a link
        /// that cannot be found, or at a record already in the list, which guards against cycles.
        /// </summary>
        protected async Task<IList<T1>> GetLinkedTraitData<T1>([NotNull] T1 traitData)
            where T1 : TraitData<T1>
        {
            var chain = new List<T1> { traitData };
            if (traitData.IsFirst == false)
                Logger.Warn("Linked trait data is not being searched from the 'IsFirst' trait data");

            while (traitData.LinkedDataId != null)
            {
                if (traitData.LinkedData == null)
                {
                    traitData.LinkedData = await Storage.LookupAsync<T1>(traitData.LinkedDataId);
                }

                if (traitData.LinkedData == null)
                {
                    Logger.Debug($"Found {chain.Count} linked {traitData.GetType().Name}");
                    if (traitData.LinkedDataId != null)
                        Logger.Warn(
                            $"{traitData.GetType().Name}{traitData.Id} stated it linked to {traitData.LinkedDataId} but data could not be found");
                    break;
                }

                if (chain.Contains(traitData.LinkedData))
                {
                    Logger.Error(
                        $"Linked trait data ({chain.Count}) already included {traitData.LinkedData}({traitData.LinkedDataId}). Possible circular reference");
                    break;
                }

                chain.Add(traitData.LinkedData);
                traitData = traitData.LinkedData;
            }

            return chain;
        }
    }
}
