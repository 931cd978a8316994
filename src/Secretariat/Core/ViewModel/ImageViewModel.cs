/*
 * Wraps one received image as a selectable menu item that holds its bytes, its loading state and
 * error, and the trait data used to fetch it from a file cache. LoadImage fills Image from the
 * cache by trait id, while GetFilepath gives a disk path: first a saved temp path, then the
 * in-memory bytes, then the cache. Selecting the item shows an image message, and a delete there
 * runs the additional action through CustomCommand. Two items count as equal by trait data, or by
 * image data plus timestamp.
 */
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Secretariat.Core.Data;
using Secretariat.Core.Model;
using Secretariat.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Secretariat.Core.ViewModel
{
    public class ImageViewModel : MenuItem<Secretariat.Core.Zenbevia.ImageReceivedEventArgs>, IEquatable<ImageViewModel>
    {
        private Action<ImageViewModel> _additionalAction;
        private ICommand _customCommand;
        private byte[] _image;
        private bool _isLoaded;
        private Exception _loadException;
        /// <summary>
        /// Path returned by the last GetFilepath call, reused while the file still exists.
        /// </summary>
        private string _tempPath;

        public ImageViewModel(Secretariat.Core.Zenbevia.ImageReceivedEventArgs key, StringTraitData traitData, Action<ImageViewModel> additionalAction) : base(null, key, null)
        {
            TraitData = traitData;
            _additionalAction = additionalAction;
            // Empty or missing key bytes leave Image null, so LoadImage or GetFilepath must go to
            // the cache.
            if (key?.Image?.Length > 0)
                _image = key.Image;
        }

        public Action<ImageViewModel> AdditionalAction
        {
            get => _additionalAction;
            set
            {
                _additionalAction = value;
                // Drops the cached command so that CustomCommand builds a new RelayCommand on its
                // next read.
                _customCommand = null;
            }
        }
        public IEnumerable<ImageViewModel> RelatedImages { get; set; }
        public StringTraitData TraitData { get; }

        public bool IsLoaded
        {
            get => _isLoaded;
            set => Set(ref _isLoaded, value);
        }

        public byte[] Image
        {
            get => _image;
            set => Set(ref _image, value);
        }

        public Exception LoadException
        {
            get => _loadException;
            set
            {
                // HasError is raised only when Set reports an actual change.
                if(Set(ref _loadException, value))
                {
                    RaisePropertyChanged("HasError");
                }
            }
        }

        public bool HasError => LoadException != null;
        public ICommand CustomCommand => _customCommand ??
            (_customCommand = new RelayCommand(() => {
                _additionalAction.Invoke(this);
            }));

        public FormDataSearchResult RelatedParent { get; set; }

        public bool Equals(ImageViewModel other) {
            if(ReferenceEquals(other, null)) {
                return false;
            }
            if(ReferenceEquals(this, other)) {
                return true;
            }
            // && binds tighter than ||, so a match needs equal TraitData, or non-null ImageData
            // equal by == together with equal timestamps; two items that both have null TraitData
            // compare equal.
            return Object.Equals(TraitData, other.TraitData) ||
                Key.ImageData != null && Key.ImageData == other.Key.ImageData
                    && Key.Timestamp == other.Key.Timestamp;
        }

        public override bool Equals(object obj) {
            if(ReferenceEquals(obj, null)) {
                return false;
            }
            if(ReferenceEquals(this, obj)) {
                return true;
            }
            // An exact type match is needed, so a subclass instance never equals a base instance.
            if(obj.GetType() != GetType()) {
                return false;
            }
            return Equals((ImageViewModel)obj);
        }

        /// <summary>
        /// Equality can hold through trait data or through image data and timestamp, so all images
        /// share one hash value.
        /// </summary>
        public override int GetHashCode() {
            return 0;
        }

        public static bool operator ==(ImageViewModel left, ImageViewModel right) {
            // Object.Equals handles null on either side before calling the virtual Equals(object).
            return Object.Equals(left, right);
        }

        public static bool operator !=(ImageViewModel left, ImageViewModel right) {
            return !Object.Equals(left, right);
        }

        protected override void Select() {
            var msg = new ViewUltrasoundImageMessage(this);
            // Subscribed before Show, so a delete made in the viewer runs the additional action
            // once the viewer hides.
            msg.Hidden += (sender, args) => {
                if(msg.Deleted) {
                    CustomCommand.Execute(null);
                }
            };
            msg.Show();
        }

        public async Task LoadImage(ILogger logger, IFileCache imageCache) {
            // Without a trait value, IsLoaded stays unchanged.
            if(TraitData?.Value == null) {
                return;
            }
            logger.Debug($"Loading image {TraitData.Id}");
            try {
                Image = await imageCache.GetFile(TraitData.Id);
            } catch(Exception e) {
                // The error is stored for HasError and logged, then rethrown to the caller; the
                // finally block still marks the item loaded.
                LoadException = e;
                logger.Error(e.Message, e);
                throw;
            } finally {
                logger.Debug($"Loaded image {TraitData.Id}");
                IsLoaded = true;
            }
            // A null result from the cache is only logged, not thrown.
            if(Image == null) {
                logger.Warn($"Failed to load image {TraitData.Id}");
            }
        }

        public async Task<string> GetFilepath(IFileCache imageCache) {
            if(_tempPath != null && File.Exists(_tempPath)) {
                return _tempPath;
            }
            if(Image != null) {
                _tempPath = StoreTempFileAndGetPath(this);
                return _tempPath;
            }
            _tempPath = await imageCache.GetFileAsPath(TraitData.Id);
            return _tempPath;
        }

        private static string StoreTempFileAndGetPath(ImageViewModel vm) {
            // The temp name gets a png extension before the bytes are written.
            var newPath = Path.ChangeExtension(Path.GetTempFileName(), "png");
            File.WriteAllBytes(newPath, vm.Image);
            return newPath;
        }
    }
}
