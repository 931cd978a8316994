/*
 * Extension helpers that build, load, order and hash the links between forms and traits. Fetch
 * fills a link's Form and Trait from IDataStorage by id. CompareTo defines the ordering, and
 * SortFormTraits and GenerateFormDataHash both sort with it, possibly fetching from storage.
 * GenerateFormDataHash concatenates identity values in that sorted order, so any change to the
 * comparison also changes the hashes it produces.
 */
using LorroMex.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Secretariat.Core.Model
{
    public static class ReservedFormTrait
    {
        /// <summary>
        /// Prefers the name override in the link's own metadata; otherwise uses the linked trait's
        /// name, or returns null when no trait is loaded.
        /// </summary>
        public static string GetTraitName(this FormTrait formTrait)
        {
            var overideName = ReservedMetaData.GetNameOverride(formTrait);
            if (!string.IsNullOrEmpty(overideName))
                return overideName;

            return formTrait.Trait?.Name;
        }

        public static FormTrait ToFormTrait(this Trait trait, Form form, int? sortOrder = null, bool isSummaryItem = false, bool isRequired = false, int? groupNumber = null, MetaData meta = null)
        {
            var formTrait = ToFormTrait(trait, form.Id, sortOrder, isSummaryItem, isRequired, groupNumber, meta);
            formTrait.Form = form;
            return formTrait;
        }


        /// <summary>
        /// Rejects a trait without an id, or a null form id, with ArgumentNullException; SortOrder
        /// and Group stay null unless passed.
        /// </summary>
        public static FormTrait ToFormTrait(this Trait trait, string formId, int? sortOrder = null, bool isSummaryItem = false, bool isRequired = false, int? groupNumber = null, MetaData meta = null)
        {
            if (trait?.Id == null)
                throw new ArgumentNullException(nameof(trait), "Trait ID must be set");

            if (formId == null)
                throw new ArgumentNullException(nameof(formId));

            return new FormTrait()
            {
                Trait = trait,
                FormId = formId,
                SortOrder = sortOrder,
                IsSummaryItem = isSummaryItem,
                Required = isRequired,
                Group = groupNumber,
                MetaData = meta
            };
        }

        public static void SortFormTraits(this List<FormTrait> formTraits, IDataStorage storage = null)
        {
            formTraits.Sort((t1, t2) => CompareTo(t1, t2, storage));
        }

        /// <summary>
        /// Negative means t1 goes first. Links belonging to different forms are ranked by their
        /// forms before any per-link rule applies.
        /// </summary>
        public static int CompareTo(this FormTrait t1, FormTrait t2, IDataStorage storage = null)
        {
            if (t1.FormId != t2.FormId)
            {
                if (storage != null)
                {
                    // Loads a missing Form or Trait on a pool thread and blocks the caller until
                    // both loads finish, so the comparison stays synchronous.
                    var fetchTask = Task.Run(() =>
                    {
                        if (t1.Form == null)
                            t1.Fetch(storage).Wait();

                        if (t2.Form == null)
                            t2.Fetch(storage).Wait();
                    });

                    fetchTask.Wait();
                }

                if (t1.Form != null && t2.Form != null)
                {
                    // When t1's form has a parent, both traits are ranked by that form's metadata
                    // sort orders, with t1's own SortOrder taking precedence for itself. For
                    // example, own order 3 against metadata order 5 gives -1. If either order is
                    // missing, t1 goes first.
                    if (t1.Form.ParentId != null)
                    {
                        var index1 = t1.SortOrder ?? t1.Form.MetaData.GetSortOrder(t1.TraitId);
                        var index2 = t1.Form.MetaData.GetSortOrder(t2.TraitId);

                        if (index1.HasValue && index2.HasValue)
                            return index1.Value.CompareTo(index2.Value);

                        return -1;
                    }

                    // Mirror of the case above using t2's form, except that a missing order puts
                    // t2 first.
                    if (t2.Form.ParentId != null)
                    {
                        var index1 = t2.Form.MetaData.GetSortOrder(t1.TraitId);
                        var index2 = t2.SortOrder ?? t2.Form.MetaData.GetSortOrder(t2.TraitId);

                        if (index1.HasValue && index2.HasValue)
                            return index1.Value.CompareTo(index2.Value);

                        return 1;
                    }


                    // When neither form has a parent, the form sort orders are compared; if either
                    // is unset, the per-link rules below decide.
                    if (t1.Form.SortOrder != null && t2.Form.SortOrder != null)
                    {
                        return t1.Form.SortOrder.Value.CompareTo(t2.Form.SortOrder.Value);
                    }
                }
            }


            // sort order on assigned traits take priority over a required status
            if (t1.SortOrder != null)
            {
                // Both ordered: numeric comparison. Only t1 ordered: t1 comes first, so 2 against
                // null gives -1.
                if (t2.SortOrder != null)
                    return t1.SortOrder.Value.CompareTo(t2.SortOrder.Value);

                return -1;
            }

            // if only the second one has a sortorder then it should go first
            if (t2.SortOrder != null)
                return 1;

            // if one is required and the other isn't then the required item should come first
            if (t1.Required && t2.Required == false)
                return -1;

            if (t2.Required && t1.Required == false)
                return 1;

            // Final tie-break on displayed names, case-insensitive in the current culture; a null
            // name sorts before any non-null name.
            return string.Compare(GetTraitName(t1), GetTraitName(t2), StringComparison.CurrentCultureIgnoreCase);
        }


        /// <summary>
        /// Fills in the link's Form and Trait from storage; when both are already present, it only
        /// writes a debug log.
        /// </summary>
        public static async Task Fetch(this FormTrait formTrait, IDataStorage storage)
        {
            if (formTrait.Form != null && formTrait.Trait != null)
            {
                storage.Logger.Debug($"Form trait {formTrait.Id} ({formTrait.Form.Name}-{formTrait.Trait.Name}) was fetched previously");
                return;
            }

            // A link missing either id is loaded by its own Id, and all four fields are copied
            // from the stored junction, replacing any values already set.
            if (formTrait.FormId == null || formTrait.TraitId == null)
            {
                var junction = await storage.LookupAsync<FormTrait>(formTrait.Id);

                formTrait.Form = junction.Form;
                formTrait.FormId = junction.FormId;
                formTrait.Trait = junction.Trait;
                formTrait.TraitId = junction.TraitId;
            }

            if (formTrait.Form != null && formTrait.Trait != null) return;

            if (formTrait.Form == null)
            {
                formTrait.Form = await storage.LookupAsync<Form>(formTrait.FormId);
            }

            if (formTrait.Trait == null)
            {
                formTrait.Trait = await storage.LookupAsync<Trait>(formTrait.TraitId);
            }
        }

        public static async Task FetchForm(this FormData formData, IDataStorage storage)
        {
            if (formData.Form == null)
            {
                formData.Form = await storage.LookupAsync<Form>(formData.FormId);
            }
        }

        public static string GenerateFormDataHash(this IEnumerable<(FormTrait, TraitData)> traitData, IDataStorage storage, string formName)
        {
            // Sorting fixes the byte order of the concatenated hashes, so the same values give the
            // same hash regardless of input order.
            var formTraitData = traitData.ToList();
            // When we get all of the relations, we need to sort them
            formTraitData.Sort((t1, t2) => CompareTo(t1.Item1, t2.Item1, storage));

            // get list of trait data that is only a part of the identity
            var identityTraitData = formTraitData.Where(p => p.Item2 != null && (p.Item1.IsSummaryItem || p.Item1.Required)).ToList();
            // if there are no identity tags, or the only identity tags are form data, then the datetime should function as the identity.
            // Form Data is not created yet and the identity of data is in nested datatypes instead.
            // Lets make sure the datetime is a part of the summary.
            if (!identityTraitData.Any() || identityTraitData.All(c => c.Item1.Trait?.DataType == DataType.FormData))
            {
                // Fallback: the current Unix time in seconds is hashed, so records saved in
                // different seconds get different identities, and the value cannot be recomputed
                // later.
                var timeStamp = DateTimeOffset.Now.ToUnixTimeSeconds();
                var unixTimeStampBytes = BitConverter.GetBytes(timeStamp);
                return Convert.ToBase64String(FnvHash.Compute128(unixTimeStampBytes));
            }
            else
            {
                // Concatenates each identity value's Hash bytes in sorted order, treating a null
                // hash as no bytes, appends the form-name hash, then hashes the whole sequence
                // with FnvHash.Compute128.
                return Convert.ToBase64String(FnvHash.Compute128(identityTraitData.Where(p => p.Item2 != null && (p.Item1.IsSummaryItem || p.Item1.Required)).SelectMany(p => p.Item2.Hash() ?? new byte[] { }).ToList()
                                         .Concat(HashString(formName)).ToList()));
            }
        }

        /// <summary>
        /// Lower-cases the name with the current culture so that letter case does not change the
        /// record hash; a null name is treated as empty.
        /// </summary>
        static IEnumerable<byte> HashString(string formName)
        {
            // name hash
            return FnvHash.Compute32(Encoding.UTF8.GetBytes((formName?.ToLower()) ?? ""));
        }
    }
}
