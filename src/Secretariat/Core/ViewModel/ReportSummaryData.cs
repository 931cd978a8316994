using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
	public class ReportSummaryData : IReportSummaryData
	{
		public ReportSummaryData(FormData source, IDataStorage storage, string name = null)
		{
			Source = source;
			Storage = storage;
			// Falls back to the form data's own name when none is given.
			Name = name ?? source.Name;
		}

		/// <summary>
		/// Gets the storage.
		/// </summary>
		public IDataStorage Storage { get; }

		/// <summary>
		/// Gets the source.
		/// </summary>
		public FormData Source { get; }

		/// <summary>
		/// Gets or sets the Name of the record
		/// </summary>
		public string Name { get; set; }

		public async Task<IList<TraitDataViewModel>> GetSummaryData()
		{
			// Loads the form once and caches it on the source, so later calls skip the lookup.
			if (Source.Form == null) Source.Form = await Storage.LookupAsync<Form>(Source.FormId);
			return await GetSummaryTraitData(Source, Storage);
		}

		/// <summary>
		/// Gets the summary trait data.
		/// </summary>
		/// <param name="formData">The form data.</param>
		/// <param name="storage">The data storage.</param>
		/// <returns>IList&lt;TraitDataViewModel&gt;.</returns>
		public static async Task<IList<TraitDataViewModel>> GetSummaryTraitData(FormData formData,
			IDataStorage storage)
		{
			var vms = new List<TraitDataViewModel>();
			foreach (var td in await storage.GetTraitData(formData))
			{
				// skip trait data not marked as the first entry
				if (td.IsFirst == false) continue;

				// if trait isn't loaded, load it
				if (td.Trait == null)
				{
					td.Trait = await storage.LookupAsync<Trait>(td.TraitId);
				}

				var traitVm = TraitDataViewModel.Create(td.Trait, td, storage.App);

				await traitVm.LoadAsync();

				// Traits with a blank display value after loading are left out of the summary, so
				// the list may be empty.
				if (!string.IsNullOrWhiteSpace(traitVm.DisplayValue)) vms.Add(traitVm);
			}

			return vms;
		}
	}
}
