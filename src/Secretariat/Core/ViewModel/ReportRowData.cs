/*
 * Extends a search-result row with image loading: FetchImages reads the row's trait data, looks up
 * any missing trait definitions in storage, and downloads the bytes of every string trait typed as
 * an image asset list from a named cloud cache.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Secretariat.Core.Data;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
	public class ReportRowData : FormDataRowData
	{


		public ReportRowData(FormDataSearchResult result, IList<FormDataColumnHeader> tableHeader)
			: base(result, tableHeader)
		{

		}

		public async Task<IList<byte[]>> FetchImages()
		{
			var examData = Result;
			var traitData = await Result.GetTraitData();
			return await FetchImages(examData, traitData);
		}


		private static async Task<IList<byte[]>> FetchImages(FormDataSearchResult examData, IEnumerable<TraitData> traitDatas)
		{
			var imageDatas = new List<byte[]>();
			foreach (TraitData traitData in traitDatas)
			{
				if (traitData.Trait == null)
				{
					// Trait must be filled in before the data type test below reads it, and the
					// looked-up trait stays on the trait data object.
					traitData.Trait = await examData.Storage.LookupAsync<Trait>(traitData.TraitId);
				}
				if (traitData.Trait.DataType == DataType.String && traitData.Trait.ValueType.HasValue)
				{
					var traitValue = (StringValueTypes)traitData.Trait.ValueType.Value;
					switch (traitValue)
					{
						case StringValueTypes.ImageAssetList:
							imageDatas.Add(await GetImageData(traitData, examData.Storage));
							break;
					}
				}
			}
			return imageDatas;
		}

		private static async Task<byte[]> GetImageData(IDataObject traitData, IDataStorage storage)
		{
			// The cache file is keyed by the trait data record's Id, not by the trait's Id.
			return await storage.App.Ioc.Get<ICloudCacheManager>().GetCache("UltrasoundImages").GetFile(traitData.Id);
		}

		public double GetWeight(int headerIndex)
		{
			return Headers[headerIndex].Weight;
		}
	}
}
