/*
 * Presents one attachment trait value: a blob whose deserialized record supplies the name and
 * thumbnail, with the file content held in an IFileCache keyed by the trait data id. Before upload
 * the item shows the picked local FilePath, and Save copies that file into the cache, saves the
 * trait data and then marks it uploaded. Download and View either open an existing local file or
 * fetch the bytes from the cache. The bytes go to a chosen path or to a shared Downloads folder,
 * after which IsDownloadedLocal is refreshed. LoadAsync sets that flag by asking the cache whether
 * the id is held locally.
 */
using GalaSoft.MvvmLight.Command;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Data;
using Secretariat.Core.Model;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Secretariat.Core.ViewModel
{
	public class AttachmentTraitDataViewModel : TraitDataListItemViewModel<BlobTraitData>
	{
		private readonly IFileCache _cache;
		private readonly Action<AttachmentTraitDataViewModel> _deleteAction;
		/// <summary>
		/// Snapshots taken in the constructor so CommitSaveData can tell whether an uploaded
		/// attachment was relinked or reordered after loading.
		/// </summary>
		private readonly bool? _initialIsFirst;
		private readonly string _initialLinkedId;
		private string _filePath;
		private bool _isUploaded;
		private bool? _isDownloadedLocal;
		private RelayCommand _viewCommand;

		public bool HasThumbnail => Thumbnail != null;

		public AttachmentRecord Record { get; }

		public byte[] Thumbnail => Record?.Thumbnail;

		public AttachmentTraitDataViewModel(ITraitDataHost parent, Trait trait, BlobTraitData traitData, bool isUploaded, IFileCache cache,
			Action<AttachmentTraitDataViewModel> deleteAction)
			: base(parent, trait, traitData)
		{
			DeleteCommand = new RelayCommand(() => _deleteAction(this));
			// The download runs on a thread-pool task, so exceptions rethrown by Download stay on
			// that task rather than reaching the command caller.
			DownloadCommand =  new RelayCommand<string>(s => Task.Run(async () =>
			{
				await Download(s);
			}));
			_isUploaded = isUploaded;
			_cache = cache;
			_deleteAction = deleteAction;
			// A blob that fails to deserialize is logged and leaves Record null, so FileName and
			// Thumbnail read as null.
			try
			{
				if (TraitData.Value != null) Record = AttachmentRecord.Deserialize(TraitData.Value);
			}
			catch (Exception e)
			{
				parent.Logger.Error($"Error occurred deserializing attachment blob for id {TraitData.Id}.", e);
			}

			_initialIsFirst = TraitData.IsFirst;
			_initialLinkedId = TraitData.LinkedDataId;
		}

		public override async Task LoadAsync()
		{
			// The base load is started first and awaited last, so it overlaps the cache lookup.
			Task loadTask = base.LoadAsync();

			if (!Parent.LoadDisplayTextOnly) IsDownloadedLocal = await HasLocalCache();

			await loadTask;
		}

		protected internal override bool CommitSaveData()
		{
			// Items not yet uploaded always save; uploaded ones save only if LinkedDataId or
			// IsFirst differs from the snapshot, e.g. a link changed from A to B returns true.
			return !IsUploaded ||
				TraitData.LinkedDataId != _initialLinkedId ||
				TraitData.IsFirst != _initialIsFirst;
		}

		private string GetFileName() => Path.GetFileName(FilePath);

		public async Task Download(string savePath)
		{
			// A null savePath means open: a picked file that still exists locally is opened
			// directly, without touching the cache.
			if (savePath == null && FilePath != null && File.Exists(FilePath))
			{
				App.Ioc.Get<ILocations>().StartProcess(FilePath);
				return;
			}

			if (!IsUploaded)
			{
				throw new InvalidOperationException("File has not been uploaded.");
			}

			// Progress text is shown only when the cache is not known to hold the file already.
			ProgressMessage msg = new ProgressMessage(IsDownloadedLocal == null || IsDownloadedLocal == false ? "Downloading" : null, true);
			App.BeginInvokeOnUI(() => ((ScreenChangeMessage)msg).Show());

			try
			{
				var data = await _cache.GetFile(TraitData.Id);

				if (!string.IsNullOrWhiteSpace(savePath))
				{
					File.WriteAllBytes(savePath, data);
					ToastNotification.SendSuccess($"Attachment {Record.Name} download successfully to \"{savePath}\".", "Download Complete");
				}
				else
				{
					var localApp = App.Ioc.Get<ILocations>();
					var attachmentsDir = Path.Combine(localApp.AllUsersAppDataRoot, "Downloads");
					if (!Directory.Exists(attachmentsDir))
						Directory.CreateDirectory(attachmentsDir);

					// The output is always named "attachment" plus an extension from the first
					// non-null of savePath, FilePath and the record name, so each open replaces
					// the previous file.
					string attPath = Path.Combine(attachmentsDir, "attachment" + Path.GetExtension(savePath ?? FilePath ?? FileName));
					File.WriteAllBytes(attPath, data);
					localApp.StartProcess(attPath);
				}
				// Asked again so the flag reflects whatever the cache holds after GetFile.
				IsDownloadedLocal = await _cache.HasCache(TraitData.Id);
			}
			catch (Exception e)
			{
				Logger.Error($"An error occurred while downloading attachment {TraitData.Id} to \"{savePath}\".", e);
				ToastNotification.SendError($"Failed to download attachment {Record.Name}.", "Download Failed");
				// Rethrown after logging and notifying so callers still see the failure; the
				// finally hides the progress message in every case.
				throw;
			}
			finally
			{
				msg.Hide();
			}
		}

		public bool? IsDownloadedLocal
		{
			get => _isDownloadedLocal;
			set => Set(ref _isDownloadedLocal, value);
		}

		private Task<bool> HasLocalCache()
		{
			return _cache.HasCache(TraitData.Id);
		}

		/// <summary>
		/// Before upload the shown name comes from the picked file path, afterwards from the stored
		/// record.
		/// </summary>
		protected override string GetCustomDisplayValue() => !IsUploaded ? GetFileName() : FileName;

		public override async Task Save()
		{
			// Only a not-yet-uploaded item with a picked file copies its bytes into the cache
			// under the trait data id, before the base save runs.
			if (!IsUploaded && !string.IsNullOrWhiteSpace(FilePath))
			{
				using (FileStream stream = File.OpenRead(FilePath))
					await _cache.AddFile(BlobId, stream);
			}

			await base.Save();
			IsUploaded = true;
		}

		protected string BlobId => TraitData.Id;

		public ICommand DeleteCommand { get; }

		public ICommand DownloadCommand { get; }

		public string FileName => Record?.Name;

		public string FilePath
		{
			get => _filePath;
			set => Set(ref _filePath, value);
		}

		public bool IsUploaded
		{
			get => _isUploaded;
			set => Set(ref _isUploaded, value);
		}

		public RelayCommand ViewCommand => _viewCommand ?? (_viewCommand = new RelayCommand(View));

		private async void View()
		{
			// Opens the picked file if it exists; otherwise it opens the attachment through
			// Download(null) only when the cache is known to hold it.
			if (File.Exists(FilePath))
			{
				App.Ioc.Get<ILocations>().StartProcess(FilePath);
			}
			else
			{
				if (!IsDownloadedLocal.HasValue || IsDownloadedLocal == false)
				{
					UserNotification.SendWarning("Attachment must be downloaded before viewing", "Attachment not downloaded");
					return;
				}

				await Download(null);
			}
		}
	}
}
