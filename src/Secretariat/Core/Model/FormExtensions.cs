/*
 * Builds display names for form data records from their trait values. The public overloads turn
 * form trait and data pairs, or trait data view models, into trait, data and optional view model
 * triples, then try three sources in turn: the trait named by ReservedTraits.NameResource, a name
 * composed from summary, required, date and form-data traits, and the form name with today's date.
 * GetDefaultFormDataName on a FormData is a separate fallback using the record's own name or
 * timestamps.
 */
using Secretariat.Core.Helpers;
using Secretariat.Core.ViewModel;

using LorroMex;
using LorroMex.Core;

using System;
using System.Collections.Generic;
using System.Linq;


namespace Secretariat.Core.Model
{
    public static class FormExtensions
    {
        /// <summary>
        /// Only the first TraitData of each form trait is used, null when there is none; with no
        /// view models, display values come from TraitDataViewModel.GetDisplayValue.
        /// </summary>
        public static string GetFormDataName(this Form form,
            IEnumerable<(FormTrait, IEnumerable<TraitData>)> traitPairs, IApplication application) =>
            GetFormDataName(traitPairs.Select(item => (item.Item1.Trait, item.Item2.FirstOrDefault())).ToList(),
                form.Name, application);

        public static string GetFormDataName(this ICollection<(Trait, TraitData)> traitData, string formName, IApplication application) =>
            GetFormDataName(traitData.Select(item => (item.Item1, item.Item2, (TraitDataViewModel)null)).ToList(),
                formName, application);

        /// <summary>
        /// The application and form name come from the first view models that supply them; an empty
        /// sequence leaves both null, and the default name then starts with a space.
        /// </summary>
        public static string GetFormDataName(this IEnumerable<TraitDataViewModel> traitData)
        {
            List<(Trait, TraitData, TraitDataViewModel)> list = new List<(Trait, TraitData, TraitDataViewModel)>();

            IApplication app = null;
            string formName = null;

            foreach (TraitDataViewModel traitDataViewModel in traitData)
            {
                if (app == null)
                {
                    app = traitDataViewModel.App;
                }

                if (formName == null)
                {
                    formName = traitDataViewModel.FormTrait?.Form?.Name;
                }

                list.Add((traitDataViewModel.Trait, traitDataViewModel.TraitData, traitDataViewModel));
            }

            return GetFormDataName(list, formName, app);
        }

        /// <summary>
        /// A null result at any step passes to the next, so the dated default is used only when
        /// neither trait-based source yields a name.
        /// </summary>
        private static string GetFormDataName(this ICollection<(Trait, TraitData, TraitDataViewModel)> traitData, string formName,
            IApplication application) =>
            GetNameTraitValue(traitData, application) ??
            FindSecondaryFormDataName(traitData, application, formName) ??
            GetDefaultFormDataName(formName);

        private static string FindSecondaryFormDataName(
            ICollection<(Trait, TraitData, TraitDataViewModel)> traitPairs,
            IApplication application,
            string formName = null)
        {
            // this would ideally left the main orgnizer make known what would be used., this,
            // however, will search through until it finds one that can be used in the name
            string name = null;
            // count and first track FormData traits that have no form trait or are summary or
            // required; first is overwritten on each match, so it is the only one when count is 1.
            int count = 0;
            (Trait, TraitData, TraitDataViewModel) first = default;
            DateTimeTraitDataViewModel dateFirst = null;
            bool hasSummaryValue = false;

            foreach ((Trait, TraitData, TraitDataViewModel) pair in traitPairs)
            {
                if (pair.Item3?.FormTrait?.IsSummaryItem == true
                    && pair.Item3.DisplayValue != null)
                {
                    hasSummaryValue = true;
                }

                if (pair.Item1.DataType == DataType.FormData 
                    && ((pair.Item3?.FormTrait == null) || pair.Item3.FormTrait.IsSummaryItem || pair.Item3.FormTrait.Required))
                {
                    count++;
                    first = pair;
                }

                if (dateFirst == null
                    && pair.Item1.DataType == DataType.DateTime 
                    && pair.Item3?.DisplayValue != null 
                    && pair.Item3 is DateTimeTraitDataViewModel pairDateVM)
                {
                    dateFirst = pairDateVM;
                }

                // Each trait whose name contains the name resource, ignoring case, adds its
                // display value after a space; the leading space is trimmed at the end, and a
                // blank result resets to null.
                if (pair.Item1.Name.ContainsIgnoreCase(ReservedTraits.NameResource) && pair.Item2 != null)
                {
                    name = $"{name} {pair.Item3?.DisplayValue ?? TraitDataViewModel.GetDisplayValue(pair.Item1, pair.Item2, application).Result}";
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        name = null;
                    }
                }
            }

            // One form-data reference with a shown value, a form name and no summary values gives,
            // e.g., Room 4 and Visit as Room 4 Visit - and a date from the first dated view model,
            // the record's creation time, or now.
            if (count == 1 && formName != null)
            {
                if (first.Item3?.DisplayValue != null && !hasSummaryValue)
                {
                    DateTimeOffset date = dateFirst?.Value ?? first.Item2.LocalCreated ?? DateTimeOffset.Now;
                    return
                        $"{first.Item3.DisplayValue} {formName} - {date:d MMM yyyy}";
                }
            }

            bool useDate = false;

            if (string.IsNullOrWhiteSpace(name))
            {
                int partCount = 0;

                // Joins summary item values, or required ones when no summary item has a value,
                // with " - "; the first dated item met while the name is empty is held back as a
                // date suffix.
                foreach ((Trait, TraitData, TraitDataViewModel) pair in traitPairs)
                {
                    if (pair.Item3?.DisplayValue is not null 
                        && (pair.Item3?.FormTrait?.IsSummaryItem == true || (!hasSummaryValue && pair.Item3?.FormTrait?.Required == true)))
                    {
                        TraitDataViewModel dvm = pair.Item3;
                        if (string.IsNullOrWhiteSpace(name) && dateFirst == dvm && dateFirst.Value is not null)
                        {
                            useDate = true;
                            continue;
                        }

                        if (!string.IsNullOrEmpty(name))
                        {
                            name += " - ";
                        }

                        name += dvm.DisplayValue;

                        ++partCount;

                        // Stops once two parts are joined and the name exceeds 12 characters, e.g.
                        // Room 4 then North gives Room 4 - North at 14.
                        if (partCount >= 2 && name.Length > 12)
                        {
                            break;
                        }
                    }
                }

                int length = name?.Length ?? 0;
                if (length == 0 && count == 1)
                {
                    if (first.Item3?.DisplayValue != null)
                    {
                        name = first.Item3.DisplayValue;
                        length = name.Length;
                    }
                }

                // The date suffix goes only on names of 1 to 19 characters; a name of at most one
                // part first gets the single form-data value in parentheses, unless already
                // included, or else the form name.
                if (useDate && length < 20 && length > 0)
                {

                    if (partCount <= 1)
                    {
                        if (count == 1)
                        {
                            if (first.Item3?.DisplayValue != null && !name.Contains(first.Item3.DisplayValue))
                            {
                                name = name + " (" + first.Item3.DisplayValue + ")";
                            }
                        }
                        else
                        {
                            name = name + " " + formName;
                        }
                    }

                    name = name + dateFirst.Value.Value.ToString(" - d MMM yyyy");
                }
            }

            name = name?.Trim();

            return string.IsNullOrWhiteSpace(name) ? null : name;
        }

        private static string GetNameTraitValue(ICollection<(Trait, TraitData, TraitDataViewModel)> traitPairs, IApplication application) =>
            traitPairs.FirstOrNullable(pair =>  string.Compare(pair.Item1.Name, ReservedTraits.NameResource,
                StringComparison.OrdinalIgnoreCase) == 0).MapToObject(pair => pair.Item3?.DisplayValue ?? TraitDataViewModel.GetDisplayValue(pair.Item1, pair.Item2, application).Result);

        /// <summary>
        /// Prefers the record's own name, then the form name with the last update or creation time
        /// in short general format, where a null form leaves a leading space; only without
        /// timestamps does it fall back to the record's form name and then its Id.
        /// </summary>
        public static string GetDefaultFormDataName(this FormData formData, Form form = null)
        {
            if (!(formData is null) && formData.Name != null)
            {
                return formData.Name;
            }

            if ((formData != null) && formData.LocalUpdated.HasValue)
            {
                return form?.Name + " " + formData.LocalUpdated.Value.ToString("g");
            }

            if ((formData != null) && formData.LocalCreated.HasValue)
            {
                return form?.Name + " " + formData.LocalCreated.Value.ToString("g");
            }

            if ((form is null))
            {
                form = formData?.Form;
            }

            return form?.Name ?? formData?.Id;
        }

        private static string GetDefaultFormDataName(string formName) =>
            $"{formName} {System.DateTime.Now.ToString("d MMM yyyy")}";
    }
}
