/*
 * Fills a date-range trait with a computed gestation period when the trait's metadata names a
 * compute function. The extension method dispatches on that function id, then walks up from the
 * trait data to its form. If the form's profile has no animal yet, it subscribes to property
 * changes (the animal-examined trait's selection, or else the form's trait list) and retries from
 * the handler. Once an animal is known, its reproductive exam forms are searched for a recent exam
 * whose ovulation trait is true, and the range is set from that exam's date to now.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using Secretariat.Core.ViewModel;

namespace Secretariat.Core.Model
{
    internal static class ComputedFromFunctions
    {
        /// <summary>
        /// Returns false when the trait carries no function id or an unknown one (the unknown case
        /// is logged). The gestation case casts to DateRangeTraitDataViewModel, so any other trait
        /// data type throws there.
        /// </summary>
        public static async Task<bool> ExecuteComputeFromFunction(this TraitDataViewModel vm)
        {
            var computeFromFunctionId = ReservedMetaData.GetComputedFromFunctionId(vm.Trait);

            if(computeFromFunctionId == null)
                return false;

            switch (computeFromFunctionId)
            {
                case ComputedFromFunctionIds.GestationLengthFunctionId:
                    return await ComputeGestationLength((DateRangeTraitDataViewModel) vm);
                default:
                    vm.Logger.Error($"Failed to execute compute from function ID: {computeFromFunctionId}");
                    return false;
            }
        }

        private static async Task<bool> ComputeGestationLength(DateRangeTraitDataViewModel vm)
        {
            if (vm.Parent == null)
            {
                return false;
            }

            // Only the chain from trait data to form trait to new form is handled; any other
            // parent shape is logged and yields false.
            if (vm.Parent is FormTraitViewModel trait && trait.Parent is NewFormDataViewModel viewModel)
            {
                return await ComputeGestationLength(viewModel, vm);
            }

            vm.Logger.Error("Gestation length cannot be computed because the trait data parent could not be determined");
            return false;
        }

        /// <summary>
        /// Call once the profile details are added
        /// </summary>
        private static async Task<bool> ComputeGestationLength(NewFormDataViewModel viewModel, DateRangeTraitDataViewModel vm)
        {
            // Retries once the form's trait list has items. It detaches itself before recomputing,
            // so a later FormTraits change starts no second retry. The retry's result is discarded
            // through DoNotAwait.
            void MakeSureAnimalDataIsUpdatedThenCompare(object sender, System.ComponentModel.PropertyChangedEventArgs args)
            {
                if (args.PropertyName.Equals(nameof(NewFormDataViewModel.FormTraits)))
                {
                    if (viewModel.FormTraits?.Count > 0)
                    {
                        viewModel.PropertyChanged -= MakeSureAnimalDataIsUpdatedThenCompare;
                        ComputeGestationLength(viewModel, vm).DoNotAwait(viewModel.Logger);
                    }
                }
            }

            // With no animal on the profile this returns false at once; the range is then filled
            // later from an event handler, not reported through this return value.
            var horse = viewModel.ProfileData.FormData;
            if (horse == null)
            {
                // Waits on the animal-examined trait's selection when that trait exists; otherwise
                // waits for FormTraits to change and re-enters this method.
                var animalTrait = viewModel.FormTraits?.FirstOrDefault(f =>
                    f.Trait.MatchesReserved(ReservedTraits.IxriVan.AnimalExamined));
                if (animalTrait != null)
                    WatchForAnimalSelection(vm, animalTrait);
                else viewModel.PropertyChanged += MakeSureAnimalDataIsUpdatedThenCompare;
                return false;
            }

            return await ComputeGestationLength(vm, horse);
        }

        private static async Task<bool> ComputeGestationLength(DateRangeTraitDataViewModel vm, FormData horse)
        {
            var forms = await vm.Storage.SearchFormData(horse, forms: ReservedForms.IxriVan.ReproExam);
            var computedDate = await GetFirstExamWithPregnancy(forms, ReservedTraits.IxriVan.Ovulation.Id);
            
            // A found date more than 365 days before now gives false and leaves the range
            // untouched.
            if (!computedDate.HasValue || DateTimeOffset.Now - computedDate.Value > TimeSpan.FromDays(365))
                return false;

            vm.StartDate.SetValue(computedDate);
            vm.EndDate.SetValue(DateTimeOffset.Now);

            // Moves on to the next trait only when this one is currently selected.
            if (vm.IsSelected)
                vm.NextCommand.Execute(null);

            return true;
        }

        private static void WatchForAnimalSelection(DateRangeTraitDataViewModel vm, FormTraitViewModel animalTrait)
        {
            // Stays subscribed until a selected animal produces a computed range. Selecting an
            // animal with no qualifying exam therefore keeps waiting for another selection.
            async void WaitForSelection(object sender, System.ComponentModel.PropertyChangedEventArgs args)
            {
                if (args.PropertyName.Equals(nameof(FormDataTraitDataViewModel.SelectedFormData)))
                {
                    if (sender is FormDataTraitDataViewModel traitData && traitData.SelectedFormData?.FormData != null)
                    {
                        if (await ComputeGestationLength(vm, traitData.SelectedFormData.FormData))
                            animalTrait.TraitData.PropertyChanged -= WaitForSelection;
                    }
                }
            }

            if (animalTrait?.TraitData == null)
                return;

            animalTrait.TraitData.PropertyChanged += WaitForSelection;
        }

        /// <summary>
        /// Gets the date of the first exam had that had a pregnancy test
        /// </summary>
        private static async Task<DateTimeOffset?> GetFirstExamWithPregnancy(IEnumerable<FormDataSearchResult> existingExams, string pregnantTraidId)
        {
            // Drops exams created more than 11 months ago. An exam with no LocalCreated passes,
            // because the lifted comparison with null is false and is then negated.
            foreach (var existingExam in existingExams.Where(existingExam =>
                !(existingExam.LocalCreated < DateTime.Now.AddMonths(-11))))
            {
                var traitData = await existingExam.GetTraitData();
                var pregnancyData = traitData.FirstOrDefault(x => x.TraitId == pregnantTraidId);

                // Takes the first exam in search order whose ovulation trait is true. The
                // exam-date trait's value wins; without that trait, the exam's creation time is
                // used, then the trait data's. An exam-date trait that is not a DateTimeTraitData
                // with a value sends the loop on to the next exam.
                if (pregnancyData is BoolTraitData boolTrait && boolTrait.Value == true)
                {
                    var examDate = traitData.FirstOrDefault(x => ReservedTraits.IxriVan.ExamDate.Id.Equals(x.TraitId));
                    if (examDate == null)
                        return existingExam.LocalCreated?.ToLocalTime() ?? pregnancyData.LocalCreated?.ToLocalTime();


                    if (examDate is DateTimeTraitData t && t.Value != null)
                    {
                        return t.Value.Value.ToLocalTime();
                    }
                }


            }
            // No exam in the window had a true ovulation trait with a usable date.
            return null;
        }
    }
}
