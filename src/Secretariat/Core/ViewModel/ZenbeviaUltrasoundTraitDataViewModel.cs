/*
 * Keeps the ultrasound images for one string trait as a chain of StringTraitData records, each
 * holding JSON image metadata and pointing to the next record through LinkedData/LinkedDataId,
 * with image bytes kept in a file cache keyed by record Id. LoadAsync wires up device events and
 * starts the device on a worker thread while placeholder images are built from the chain and their
 * bytes are fetched in a background ImageTask. Images received from the device are added on the UI
 * thread and queued as dirty, and deletions of saved images are queued separately. Save writes the
 * dirty bytes, relinks and saves the records from the tail backwards, then removes the deleted
 * ones. Static helpers build notification actions that restart the device WiFi or image web
 * service.
 */
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Newtonsoft.Json;
using LorroMex.Core;
using LorroMex.Logging;
using Secretariat.Core.Data;
using Secretariat.Core.Zenbevia;
using Secretariat.Core.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using GalaSoft.MvvmLight.Command;

namespace Secretariat.Core.ViewModel
{
	/// <summary>
	/// The TraitData given to the constructor is the head of the chain, and it becomes the record
	/// of the first image added to an empty list.
	/// </summary>
	public class ZenbeviaUltrasoundTraitDataViewModel : TraitDataViewModel<StringTraitData>
	{
		private readonly IZenbeviaCommunication _zenbevia;
		/// <summary>
		/// Saved images the user removed; Save deletes their cached file and trait record. Always
		/// accessed under a lock on the list itself.
		/// </summary>
		private readonly List<ImageViewModel> _deletedImages = new List<ImageViewModel>();
		/// <summary>
		/// Images whose bytes are not yet in the cache. An image deleted while still listed here is
		/// simply dropped, with nothing to delete in storage.
		/// </summary>
		private readonly List<ImageViewModel> _dirtyImages = new List<ImageViewModel>();
		private readonly IFileCache _imageCache;
		/// <summary>
		/// True for display-only hosts that load display text only; BeginLoadImages(force: true)
		/// clears it.
		/// </summary>
		private bool _skipImageLoad;
		private bool _isUltrasoundPresent;
		private RelayCommand _showConnectionOptionsCommand;
		/// <summary>
		/// Replaced on every BeginLoadImages call; Cleanup cancels it only while ImageTask is still
		/// running.
		/// </summary>
		private CancellationTokenSource _imageTaskCancellationSource;

		public ObservableCollection<ImageViewModel> UltrasoundImages { get; } = new ObservableCollection<ImageViewModel>();

		public ZenbeviaUltrasoundTraitDataViewModel(ITraitDataHost parent, Trait trait, StringTraitData stringTraitData, ICloudCacheManager cacheManager)
			: base(parent, trait, stringTraitData)
		{
			_imageCache = cacheManager.GetCache("UltrasoundImages");
			// A null Id means the record was never saved, so it is the first and only record of
			// its chain.
			if (stringTraitData.Id == null)
			{
				// If the trait data has not been saved it will be first
				stringTraitData.IsFirst = true;
			}
			else if (stringTraitData.IsFirst == false)
			{
				Logger.Warn("Trait data passed to the list view model should be the 1st in the list");
			}

			// Device communication exists only for data-entry hosts. Otherwise _zenbevia stays
			// null, which disables ShowConnectionOptionsCommand and skips event wiring.
			if (Parent.SupportsDataEntry)
			{
				_zenbevia = Parent.Services.Get<IZenbeviaCommunication>();
			}
			else
			{
				// Skip image load if display only
				_skipImageLoad = Parent.LoadDisplayTextOnly;
			}
		}

		public override async Task LoadAsync()
		{
			Task communicationTask = null;
			if (_zenbevia != null)
			{
				// Event wiring and device start-up run on the thread pool in parallel with image
				// loading. The task is awaited last, so LoadAsync does not complete before the
				// setup does.
				communicationTask = Task.Run(InvalidateZenbeviaCommunication);
			}

			// An empty value means no image was ever saved, so there is no chain to read.
			if (!String.IsNullOrEmpty(TraitData.Value))
			{
				await BeginLoadImages();
			}
			await base.LoadAsync();

			if (communicationTask != null)
			{
				// Make sure the ultrasound communication setup is complete
				await communicationTask;
			}
		}

		/// <summary>
		/// When loading, placeholders appear first and ImageTask fetches the bytes without being
		/// awaited, so this method returns before the images are filled in. When skipping, only the
		/// chain length is shown; a chain of three records displays "3".
		/// </summary>
		public async Task BeginLoadImages(bool force = false)
		{
			_imageTaskCancellationSource = new CancellationTokenSource();

			if (!_skipImageLoad || force)
			{
				_skipImageLoad = false;
				// Begin loading images
				var imageTraits = await LoadPlaceholderImages();
				ImageTask = Task.Run(async () =>
				{
					await FetchAndDisplayImages(imageTraits);
				}, _imageTaskCancellationSource.Token);
			}
			else
			{
				// Display the image count only
				var count = (await GetLinkedTraitData<StringTraitData>(TraitData)).Count;
				DisplayValue = count.ToString();
			}
		}

		public Task ImageTask { get; private set; }

		async Task FetchAndDisplayImages(IList<ImageViewModel> imageTraits)
		{
			if (_skipImageLoad)
			{
				return;
			}

			try
			{
				// WhenAll completes only after every load has finished, so a failure is logged and
				// shown once, after the other loads are done.
				await Task.WhenAll(imageTraits.Select(async i =>
				{
					await i.LoadImage(Logger, _imageCache);
				}).ToArray());

				// With no images, DisplayValue keeps the "0" already set by LoadPlaceholderImages.
				if (imageTraits.Count > 0)
				{
					DisplayValue = imageTraits.Count.ToString();
				}

				RaisePropertyChanged("HasImages");
			}
			catch (Exception ex)
			{
				Logger.Error($"Error occurred while loading images.", ex);
				ToastNotification.SendError("Sync Error", "An error occurred while retrieving images from the cloud.");
			}
		}

		/// <summary>
		/// Each linked record becomes an ImageViewModel with empty image bytes and metadata read
		/// from its JSON value. The collection is replaced on the UI thread.
		/// </summary>
		async Task<IList<ImageViewModel>> LoadPlaceholderImages()
		{
			var list = await GetLinkedTraitData<StringTraitData>(TraitData);

			Logger.InfoFormatted($"Loaded image trait linked list: \r\n{$"{string.Join("\r\n", list.Select(t => $"\t{t.Id} -> {t.LinkedDataId ?? "null"}"))}"}");

			DisplayValue = list.Count.ToString();

			List<ImageViewModel> images = list.Select(t =>
				new ImageViewModel(BuildPlaceholderImage(t), t, OnDeleteRequested)
				{
					RelatedImages = UltrasoundImages
				})
				.ToList();

			App.InvokeOnUI(() =>
			{
				UltrasoundImages.Clear();
				UltrasoundImages.AddRange(images);
			});

			var sw = System.Diagnostics.Stopwatch.StartNew();
			// Blocks the calling thread, polling every 10 ms for about 500 ms, until the UI thread
			// has filled the collection. On timeout it logs and still returns the list.
			while (UltrasoundImages.Count != list.Count)
			{
				if (sw.ElapsedMilliseconds > 500)
				{
					Logger.Error("Failed to load placeholder images");
					break;
				}

				// Give UI dispatcher time to load images
				Task.Delay(10).Wait();
			}

			Logger.Debug($"Loaded {list.Count} placeholder images after {sw.ElapsedMilliseconds} ms");

			return images;
		}

		ImageReceivedEventArgs BuildPlaceholderImage(StringTraitData traitData)
		{
			// The record value must be ZenbeviaImageData JSON; a deserialization error propagates
			// out of LoadPlaceholderImages.
			var data = JsonConvert.DeserializeObject<ZenbeviaImageData>(traitData.Value);
			return new ImageReceivedEventArgs(new byte[] { }, data.ImageData, data.ImageMeasurements, data.Timestamp);
		}

		public bool HasImages
		{
			get { return UltrasoundImages.Count > 0; }
		}

		public bool IsUltrasoundPresent
		{
			get { return _isUltrasoundPresent; }
			set
			{
				// Set returns true only when the value changes. CanExecute is then re-evaluated on
				// the UI thread, or, with no App, the view model cleans up and unsubscribes from
				// the device.
				if (Set(ref _isUltrasoundPresent, value))
				{
					if (App == null)
					{
						Cleanup();
						return;
					}

					App.BeginInvokeOnUI(() =>
					{
						_showConnectionOptionsCommand?.RaiseCanExecuteChanged();
					});
				}
			}
		}

		public RelayCommand ShowConnectionOptionsCommand
		{
			get
			{
				// Created once, on first access.
				return _showConnectionOptionsCommand ?? (_showConnectionOptionsCommand = new RelayCommand(
					ShowConnectionOptions,
					CanShowConnectionOptions));
			}
		}

		private bool CanShowConnectionOptions()
		{
			// Connection help is offered only when communication exists but no ultrasound is
			// detected.
			return !IsUltrasoundPresent && _zenbevia != null;
		}

		void ShowConnectionOptions()
		{
			UserNotification.SendWarning($"Failed to detect ultrasound on the network.\n\nMake sure ultrasound is turned on and connected to '{_zenbevia.AccessPointName}'", "Ultrasound Not Detected",
				GetRestartWifiAction(_zenbevia, Logger),
				GetRestartWebServiceAction(_zenbevia, Logger),
				UserNotificationAction.NoOp("Cancel")
			);
		}

		public static UserNotificationAction GetRestartWebServiceAction(IZenbeviaCommunication zenbevia, ILogger logger)
		{
			string action = "Restart Web Service";

			// The label is chosen when the action is built, not when it is clicked, so it reflects
			// the service state at that moment.
			if (!zenbevia.IsStarted)
			{
				action = "Start Image Service";
			}

			return UserNotificationAction.ForAction(() =>
				RestartWebService(zenbevia, logger),
				action);
		}

		public static UserNotificationAction GetRestartWifiAction(IZenbeviaCommunication zenbevia, ILogger logger)
		{
			string action = "Restart WiFi";

			if (!zenbevia.IsWifiStarted)
			{
				action = "Start WiFi";
			}

			return UserNotificationAction.ForAction(() =>
				RestartWifi(zenbevia, logger),
				action);
		}

		/// <summary>
		/// Runs fire-and-forget from a notification action: Stop, a 100 ms pause, then Start on the
		/// thread pool. The catch returns only from the lambda, so the progress message is hidden
		/// after both success and failure.
		/// </summary>
		public static async void RestartWebService(IZenbeviaCommunication zenbevia, ILogger logger)
		{
			var message = ProgressMessage.Show();
			await Task.Run(() =>
			{
				try
				{
					zenbevia.Stop();
					Task.Delay(100).Wait();
					zenbevia.Start();
				}
				catch (Exception ex)
				{
					logger.Error(ex.Message, ex);
					UserNotification.SendError(ex.Message, "Failed to restart web service");
					return;
				}
			});

			message.Hide();
		}

		/// <summary>
		/// Follows the same stop, pause, start pattern as RestartWebService, applied to the hosted
		/// WiFi.
		/// </summary>
		public static async void RestartWifi(IZenbeviaCommunication zenbevia, ILogger logger)
		{
			var message = ProgressMessage.Show();
			await Task.Run(() =>
			{
				try
				{
					zenbevia.StopWifi();
					Task.Delay(100).Wait();
					zenbevia.StartWifi();
				}
				catch (Exception ex)
				{
					logger.Error(ex.Message, ex);
					UserNotification.SendError(ex.Message, "Failed to restart WiFi");
					return;
				}
			});

			message.Hide();
		}

		public override async Task Save()
		{
			Logger.Debug($"Saving {UltrasoundImages.Count} ultrasound images");

			// Save images in reverse order
			// so that we can supply the linked data id
			// for the next image in the list
			ImageViewModel last = null;
			ImageViewModel[] dirty;

			// A snapshot is taken under the lock, so images received during the awaits below stay
			// queued for the next save.
			lock (_dirtyImages)
			{
				// Get a snapshot
				dirty = _dirtyImages.ToArray();
				_dirtyImages.Clear();
			}

			foreach (var item in dirty)
			{
				await SaveImage(item);
			}

			// Records are linked tail first. For images A, B, C: C links to null, B to C, and A to
			// B with IsFirst set. An image with null Image is skipped and leaves last unchanged,
			// so the image before it links past it.
			if (UltrasoundImages.Any())
			{
				UltrasoundImages[0].TraitData.IsFirst = true;
				foreach (var item in UltrasoundImages.Skip(1))
				{
					item.TraitData.IsFirst = false;
				}

				foreach (var item in UltrasoundImages.Reverse())
				{
					// Do not save placeholder images
					if (item.Image == null)
					{
						Logger.Warn("No image data to save");
						continue;
					}

					// Set next data and store next data ID for next iteration
					last = CommitSaveData(item, last);

					//Save the trait data
					await SaveTraitData(item.TraitData);
				}
			}

			//Delete removed images
			var toDelete = new List<ImageViewModel>();
			lock (_deletedImages)
			{
				// Get a snapshot
				toDelete.AddRange(_deletedImages);
				_deletedImages.Clear();
			}

			// For each removed image, the cached file is deleted before its trait record.
			foreach (var item in toDelete)
			{
				//Delete the file first then the trait data
				await _imageCache.DeleteFile(item.TraitData.Id);
				await Storage.Delete(item.TraitData);
			}
		}

		/// <summary>
		/// Rewrites the record value from the image key, storing the record's own Id as ImageId. It
		/// links to the record of linked, which is null for the tail, and returns item so the
		/// caller can pass it as the next link.
		/// </summary>
		ImageViewModel CommitSaveData(ImageViewModel item, ImageViewModel linked)
		{
			item.TraitData.Value = JsonConvert.SerializeObject(new ZenbeviaImageData
			{
				ImageData = item.Key.ImageData,
				ImageMeasurements = item.Key.ImageMeasurements,
				Timestamp = item.Key.Timestamp,
				ImageId = item.TraitData.Id
			});

			item.TraitData.LinkedData = linked?.TraitData;
			item.TraitData.LinkedDataId = item.TraitData.LinkedData?.Id;

			Logger.Info(item.TraitData.IsFirst == true
				? $"Committing data for {UltrasoundImages.Count} images. First: {item.TraitData.Id} next: {item.TraitData.LinkedDataId}"
				: $"Commiting data to image {item.TraitData.Id} next: {item.TraitData.LinkedDataId}");

			return item;
		}

		async Task SaveImage(ImageViewModel item)
		{
			// Save image data
			Logger.Debug("Saving ultrasound image");
			await _imageCache.AddFile(item.TraitData.Id, item.Image);
		}

		/// <summary>
		/// Relinks every image, placeholders included, in memory only without writing to storage,
		/// and always reports success.
		/// </summary>
		protected internal override bool CommitSaveData()
		{
			ImageViewModel last = null;

			foreach (var item in UltrasoundImages.Reverse())
			{
				CommitSaveData(item, last);
				last = item;
			}

			return true;
		}

		/// <summary>
		/// Each handler is removed before it is added, so repeated calls from LoadAsync or the
		/// Retry action leave one subscription. A null presence is treated as absent. WiFi is
		/// started only when neither WiFi nor the server is running; the server is started whenever
		/// it is not running.
		/// </summary>
		void InvalidateZenbeviaCommunication()
		{
			if (_zenbevia == null)
			{
				Logger.Warn($"No zenbevia device found");
				return;
			}

			// Wireup on form load
			Logger.Debug($"Subscribing to ultra sound image events");
			_zenbevia.ImageReceived -= OnImageReceived;
			_zenbevia.ImageReceived += OnImageReceived;

			_zenbevia.IsUltrasoundPresentChanged -= OnUltrasoundPresenceChanged;
			_zenbevia.IsUltrasoundPresentChanged += OnUltrasoundPresenceChanged;

			IsUltrasoundPresent = _zenbevia.IsUltrasoundPresent ?? false;

			if (!_zenbevia.IsWifiStarted && !_zenbevia.IsStarted)
			{
				// Start wifi on form trait load
				Logger.Info($"Starting WiFi because zenbevia form trait is loading");
				_zenbevia.StartWifi();
			}

			if (!_zenbevia.IsStarted)
			{
				// Start web service on form trait load
				Logger.Info($"Starting Zenbevia image server");
				try
				{
					if(!_zenbevia.IsWifiStarted)
					{
						Logger.Warn("The hosted wifi network has not been started");
					}

					if (!_zenbevia.IsStarted)
					{
						_zenbevia.Start();
					}
					else
					{
						Logger.Info("Zenbevia web service server already started");
					}
				}
				catch (Exception ex)
				{
					Logger.Error(ex.Message, ex);
					UserNotification.SendError("Failed to connect to Zenbevia ultra sound", "Wifi Communication Failed",
						UserNotificationAction.ForAction(InvalidateZenbeviaCommunication, "Retry"),
						UserNotificationAction.NoOp("Cancel"));
				}
			}
		}

		void OnUltrasoundPresenceChanged(object sender, EventArgs e)
		{
			IsUltrasoundPresent = _zenbevia.IsUltrasoundPresent ?? false;
		}

		public override void Cleanup()
		{
			base.Cleanup();

			// With no task or a finished one, nothing is cancelled. Cancellation is requested
			// without waiting.
			if(!(ImageTask?.IsCompleted ?? true))
			{
				// Request a cancel without wait.
				_imageTaskCancellationSource.Cancel();
			}

			if (_zenbevia != null)
			{
				// Register and unregister lets us remove the event so that create new functionality works better.
				Logger.Debug($"Cleaning up zenbevia image trait data view model");
				_zenbevia.ImageReceived -= OnImageReceived;
				_zenbevia.IsUltrasoundPresentChanged -= OnUltrasoundPresenceChanged;
			}
		}

		/// <summary>
		/// With an App, the event is marked handled at once and the image is added later on the UI
		/// thread. Without one, it is added directly, and a failure is taken to mean a detached
		/// view model, which then cleans up.
		/// </summary>
		private void OnImageReceived(object sender, ImageReceivedEventArgs e)
		{
			Logger.Info($"Received ultra sound image on new form screen");
			IsUltrasoundPresent = true;

			if(App == null)
			{
				Logger.Warn($"Could not find app parent when ultra sound image was received");

				try
				{
					AddUltrasoundImage(e);
					e.Handled = true;
				}
				catch(Exception ex)
				{
					Logger.Error(ex.Message, ex);
					Logger.Warn("Assuming that this view model is old parent has been garbage collected");
					Cleanup();
				}
			}
			else
			{
				e.Handled = true;
				App.BeginInvokeOnUI(() =>
				{
					AddUltrasoundImage(e);
				});
			}
		}

		internal void AddUltrasoundImage(ImageReceivedEventArgs e)
		{
			// Set the linked data doesn't matter if we deleted the last
			// since the last one is the last one we didn't delete but we saved already
			// if it mattered we would relink the last non deleted image in the list
			var data = UltrasoundImages.Count != 0 ? new StringTraitData()
			{
				LinkedData = UltrasoundImages[UltrasoundImages.Count - 1].TraitData,
				FormData = Parent.FormData,
				Trait = Parent.Trait
			} : TraitData;

			// Unsaved records get an Id here, because the cached file and the delete path are
			// keyed by TraitData.Id.
			if (data.Id == null)
			{
				// Make sure all unsaved images have unique id's
				data.InitializeNew();
			}

			data.IsFirst = UltrasoundImages.Count == 0;

			var vm = new ImageViewModel(e, data, OnDeleteRequested)
			{
				RelatedImages = UltrasoundImages
			};

			// RelatedParent is the selected form data of the first required FormData sibling trait
			// on the same form.
			if (Parent is FormTraitViewModel formTraitParent && formTraitParent.Parent?.FormTraits != null)
			{
				var form = formTraitParent.Parent;
				var siblings = form.FormTraits;
				foreach (var trait in siblings)
				{
					// Do not use zenbevia parent because that is the image trait
					if (trait.Trait.DataType == DataType.FormData && trait.FormTrait.Required && trait.TraitData is FormDataTraitDataViewModel formData && formData.SelectedFormData != null)
					{
						vm.RelatedParent = formData.SelectedFormData;
						break;
					}
				}
			}
			else
			{
				Logger.Debug($"Could not find any form trait siblings when ultrasound image was added");
			}

			UltrasoundImages.Add(vm);

			// Queued so the next Save writes this image's bytes to the cache.
			lock (_dirtyImages)
			{
				_dirtyImages.Add(vm);
			}

			RaisePropertyChanged(() => HasImages);
			DisplayValue = UltrasoundImages.Count.ToString();
		}

		private void OnDeleteRequested(ImageViewModel vm)
		{

			// Ok deletes the image and Cancel does nothing.
			UserNotification.SendWarning("Are you sure you want to delete this image? Once saved, this action is irreversible.", "Confirm Delete", new UserNotificationAction(new StrongRelayCommand(() => DeleteImage(vm)), "Ok"), new UserNotificationAction(new StrongRelayCommand(() => { }), "Cancel"));
		}

		internal void DeleteImage(ImageViewModel vm)
		{
			// InvokeOnUI returns the result of Remove, so an image not in the collection is logged
			// and left alone.
			if (!App.InvokeOnUI(() => UltrasoundImages.Remove(vm)))
			{
				Logger.Warn($"Failed to remove ultrasound image {vm.TraitData.Id}");
				return;
			}

			lock (_dirtyImages)
			{
				if (_dirtyImages.Contains(vm))
				{
					// If the image has not yet been saved just remove it
					_dirtyImages.Remove(vm);
					return;
				}
			}

			lock (_deletedImages)
			{
				// Otherwise add it to the deleted list
				_deletedImages.Add(vm);
			}

			// Only deleting an already saved image marks changes; dropping an unsaved one returns
			// above.
			HasChangesAfterLoad = true;
		}
	}
}
