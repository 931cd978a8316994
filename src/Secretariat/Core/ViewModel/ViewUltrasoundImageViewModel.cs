/*
 * Shows one ultrasound image taken from a navigation message, collects other ultrasound images
 * from linked form data so the user can compare against one, and opens the image file in an
 * external process. Setting Message also sets ImageViewModel, and OnLoad then runs the
 * related-image search on a pool thread. The search resolves the form data and trait, queries the
 * forms of each linked id, skips forms already handled through _searchedFormData, and finally
 * publishes RelatedImages. Clicking a related image sets CompareImage, and back navigation closes
 * that comparison before it leaves the screen.
 */
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Data;
using Secretariat.Core.Helpers;
using Secretariat.Core.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Secretariat.Core.ViewModel
{
    public class ViewUltrasoundImageViewModel : ScreenViewModel<ViewUltrasoundImageMessage>
    {
        private readonly ILocations _locations;
        private string _imageTitle;
        private RelayCommand _deleteCommand;
        private RelayCommand _viewCommand;
        /// <summary>
        /// Cache fetched under a fixed name in the constructor; ShowImage resolves file paths
        /// through it.
        /// </summary>
        private readonly IFileCache _imageCache;

        public string ImageTitle { get { return _imageTitle; } set { Set(ref _imageTitle, value); } }

        public RelayCommand DeleteCommand
        {
            // Built lazily on first read; the false argument makes MvvmLight hold only a weak
            // reference to the Delete target.
            get { return _deleteCommand ?? (_deleteCommand = new RelayCommand(Delete, false)); }
        }

        private void Delete()
        {
            // The flag is set before Hide, so it is already on the message when the message is
            // hidden.
            Message.Deleted = true;
            Message.Hide();
        }

        public override bool CanNavigateBack()
        {
            // While a comparison is open, back is always allowed, because OnNavigateBack spends
            // that press on closing the comparison.
            if(CompareImage != null)
            {
                return true;
            }
            return base.CanNavigateBack();
        }

        public override void OnNavigateBack(BackNavigationArgs args)
        {
            if (CompareImage != null)
            {
                // Marking the event handled stops the base from leaving the screen, so the first
                // back press closes the comparison and the second one leaves.
                args.Handled = true;
                CompareImage = null;
                return;
            }
            base.OnNavigateBack(args);
        }

        public IDataStorage Storage { get; }

        public System.IApplication App { get; }

        public ILogger Logger { get; }

        public ViewUltrasoundImageViewModel(IDataStorage storage, ILocations locations, ICloudCacheManager cloudCache, System.IApplication app, ILogger logger)
        {
            Storage = storage;
            App = app;
            Logger = logger;
            _locations = locations;
            _imageCache = cloudCache.GetCache("UltrasoundImages");
        }

        public override async void OnLoad(ViewUltrasoundImageMessage message)
        {
            Message = message;
            // Message must already be set because its setter fills ImageViewModel. A timestamp
            // gives a short date title; a null timestamp gives the fallback text.
            // FindRelatedImages may later replace either.
            ImageTitle = ImageViewModel.Key.Timestamp?.ToString("d") ?? "Ultrasound Image Viewer";
            LoadingRelatedImages = true;

            try
            {
                await FindRelatedImages();
            }
            catch (Exception ex)
            {
                // OnLoad is async void, so any search failure is caught here rather than escaping.
                // The loading flag below is then cleared whether or not the search succeeded.
                Logger.Error(ex.Message, ex);
                ToastNotification.SendError("Failed to find related ultrasound images", "Error");
            }

            LoadingRelatedImages = false;
        }

        private bool _loadingRelatedImages;
        private List<ImageViewModel> _relatedImages;

        public bool LoadingRelatedImages
        {
            get { return _loadingRelatedImages; }
            set
            {
                Set(ref _loadingRelatedImages, value);
            }
        }


        public List<ImageViewModel> RelatedImages
        {
            get { return _relatedImages; }
            set { Set(ref _relatedImages, value); }
        }


        private Task FindRelatedImages()
        {
            // Task.Run keeps the lookups off the calling thread, and RelatedImages is assigned
            // from that worker thread.
            return Task.Run(async () =>
            {
                Logger.Info("Fetching related images");
                // Clearing the set lets a repeated load search every form again.
                _searchedFormData.Clear();

                // Uses form data that is already loaded, and looks it up by id only when it is
                // missing.
                var formData = ImageViewModel.TraitData.FormData ??
                               await
                                   Storage.LookupAsync<FormData>(ImageViewModel.TraitData.FormDataId);

                var croppedImages = new List<ImageViewModel>();

                // Form data with an id sends the search through each linked FormDataTraitData
                // ValueId. Otherwise the search goes through the RelatedParent form data id. If
                // neither is present, only carried images are shown.
                if (formData?.Id != null)

                {
                    var traitData = await Storage.GetTraitData(formData);
                    // The trait has to be loaded before any search, because HasImagesFilter reads
                    // Trait.DataType and fails on a null Trait.
                    if (ImageViewModel.TraitData.Trait == null)
                    {
                        ImageViewModel.TraitData.Trait = await Storage.LookupAsync<Trait>(ImageViewModel.TraitData.TraitId);
                    }
                    foreach (var trait in traitData)
                    {
                        if (trait is FormDataTraitData formDataTrait && formDataTrait.ValueId != null)
                        {
                            await FindRelatedImages(formDataTrait.ValueId, croppedImages);
                        }
                    }

                }
                else if (ImageViewModel.RelatedParent != null)
                {
                    if (ImageViewModel.TraitData.Trait == null)
                    {
                        ImageViewModel.TraitData.Trait = await Storage.LookupAsync<Trait>(ImageViewModel.TraitData.TraitId);
                    }
                    await FindRelatedImages(ImageViewModel.RelatedParent.FormDataId, croppedImages);
                }

                if (ImageViewModel.RelatedImages != null)
                {
                    foreach (var image in ImageViewModel.RelatedImages)
                    {
                        // Contains relies on ImageViewModel equality, so a carried image that was
                        // already found is not added twice.
                        if (!croppedImages.Contains(image))
                        {
                            // Images carried on the opened image go to the front, rebuilt so that
                            // clicking them opens the comparison like the found images do, showing
                            // the picture they were rebuilt from.
                            croppedImages.Insert(0, new ImageViewModel(image.Key, image.TraitData, OnRelatedImageClick) { Image = image.Image });
                        }
                    }
                }
                RelatedImages = croppedImages;
            });
        }

        private readonly List<string> _searchedFormData = new List<string>();

        /// <summary>
        /// Built fresh on each read; it matches forms where the opened image's trait has a
        /// non-empty value.
        /// </summary>
        private TraitFilter HasImagesFilter => new TraitFilter { TraitId = ImageViewModel.TraitData.TraitId, Comparison = Comparison.IsNotNullOrEmpty, TraitDataType = ImageViewModel.TraitData.Trait.DataType };

        private async Task FindRelatedImages(string animalFormDataId, List<ImageViewModel> relatedImages)
        {
            // The lookup runs only once per search. For example, a name of A12 gives "A12
            // Ultrasound images", and later calls see the suffix and skip the lookup.
            if (ImageTitle == null || !ImageTitle.Contains(" Ultrasound images"))
            {
                var animalForm = await Storage.LookupAsync<FormData>(animalFormDataId);
                ImageTitle = animalForm.Name + " Ultrasound images";
            }
            var query = new FormDataQuery { FormDataId = animalFormDataId, SortOption = SortOption.Created, Descending = false, TraitFilters = new[] { HasImagesFilter } };

            var forms = await Storage.SearchFormData(query);

            foreach (var form in forms)
            {
                // Several linked ids can return the same form, and this check keeps its images
                // from being loaded twice.
                if (_searchedFormData.Contains(form.FormDataId))
                {
                    continue;
                }
                _searchedFormData.Add(form.FormDataId);
                var traitData = await form.GetTraitData();
                foreach (var trait in traitData)
                {
                    if (trait.TraitId != ImageViewModel.TraitData.TraitId)
                    {
                        continue;
                    }
                    // A null IsFirst passes, like true. Only an explicit false is skipped.
                    if (Equals(trait.IsFirst, false))
                    {
                        continue;
                    }
                    // Only trait data that Create turns into the ultrasound view model yields
                    // images; any other result is skipped.
                    var ultrasoundTraitData = TraitDataViewModel.Create(ImageViewModel.TraitData.Trait, trait, App, null, form.FormData, false) as ZenbeviaUltrasoundTraitDataViewModel;
                    if (ultrasoundTraitData == null)
                    {
                        continue;
                    }

                    // The pending image task is awaited too, before UltrasoundImages is read.
                    await ultrasoundTraitData.LoadAsync();
                    if (ultrasoundTraitData.ImageTask != null)
                        await ultrasoundTraitData.ImageTask;
                    foreach (var img in ultrasoundTraitData.UltrasoundImages)
                    {
                        // Falls back from the key timestamp to local created, then local updated,
                        // and finally today when all are null.
                        var time = img.Key.Timestamp ?? img.TraitData.LocalCreated ?? img.TraitData.LocalUpdated ?? DateTime.Today;

                        // Found images get the same click callback as carried ones, so selecting
                        // any of them opens the comparison.
                        img.AdditionalAction = OnRelatedImageClick;
                        img.Text = $"{time:d} {time:t}";

                        if (!relatedImages.Contains(img))
                        {
                            relatedImages.Add(img);
                        }
                    }
                    // The cap is checked only after a whole trait's images are added, so the count
                    // can pass 40. For example, 38 images plus a trait with 5 gives 43 before the
                    // break. The outer check then stops the form loop too.
                    if (relatedImages.Count > 40)
                    {
                        break;
                    }
                }
                if (relatedImages.Count > 40)
                {
                    break;
                }
            }


        }

        private void OnRelatedImageClick(ImageViewModel image)
        {
            CompareImage = image;
        }

        private ImageViewModel _imageViewModel;
        private ImageViewModel _compareImage;
        private RelayCommand _clearCompareCommand;

        public ImageViewModel ImageViewModel
        {
            get { return _imageViewModel; }
            set { Set(ref _imageViewModel, value); }
        }

        public ImageViewModel CompareImage
        {
            get { return _compareImage; }
            set
            {
                // HasCompareImage is announced only when the value actually changed.
                if (Set(ref _compareImage, value))
                    RaisePropertyChanged(nameof(HasCompareImage));
            }
        }

        private ViewUltrasoundImageMessage _message;

        public ViewUltrasoundImageMessage Message
        {
            get { return _message; }
            private set
            {
                if (Set(ref _message, value))
                {
                    // Uses the new message's image, so ImageViewModel follows each message change.
                    ImageViewModel = Message.Image;
                }
            }
        }

        public RelayCommand ViewCommand
        {
            get { return _viewCommand ?? (_viewCommand = new RelayCommand(View, false)); }
        }

        public RelayCommand ClearCompareCommand
        {
            get { return _clearCompareCommand ?? (_clearCompareCommand = new RelayCommand(ClearCompareImage, false)); }
        }

        public bool HasCompareImage => CompareImage != null;

        private void ClearCompareImage()
        {
            CompareImage = null;
        }

        private void View()
        {
            // The progress message stays up until ShowImage completes. ShowImage catches its own
            // errors, so Hide is still reached after a failure.
            var msg = ProgressMessage.Show(null, true);
            Task.Run(async () =>
                {
                    await ShowImage(Message.Image);
                    msg.Hide();
                });

        }



        public async Task ShowImage(ImageViewModel vm)
        {
            try
            {
                // Gets a local path for the image through the cache, then hands that path to the
                // locations service to open in a separate process.
                var filepath = await vm.GetFilepath(_imageCache);

                _locations.StartProcess(filepath);
            }
            catch (Exception ex)
            {
                // Failures are logged and shown as a toast with the exception text rather than
                // thrown back to View.
                Logger.Error(ex.Message, ex);
                ToastNotification.SendError(ex.Message, "Failed to View Image");
            }
        }
    }
}
