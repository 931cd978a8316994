/*
 * Manages a list of file attachments kept as binary blob trait data, and defines the byte layout
 * each attachment value uses. Adding a file checks its size, builds an optional thumbnail,
 * serializes the name and thumbnail into an AttachmentRecord and appends a child view model to
 * Values. DisplayItems mirrors Values plus a trailing add-button entry and is rebuilt whenever
 * Values changes. A confirmed delete removes the child and records it in a locked list; Save runs
 * the base save, then removes each recorded item from storage and from the attachment cache.
 */
using GalaSoft.MvvmLight.Command;
using LorroMex;
using LorroMex.Core;
using Mvvm.Core;
using Mvvm.Core.Notification;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Secretariat.Core.Data;
using Secretariat.Core.Model;
using Secretariat.Core.Services;
using GalaSoft.MvvmLight;

namespace Secretariat.Core.ViewModel
{
    public class AttachmentListTraitDataViewModel : ListTraitDataViewModel<BlobTraitData>
    {
        /// <summary>
        /// Empty type whose single instance is always the last entry of DisplayItems, so it can be
        /// told apart from attachment items by its type.
        /// </summary>
        public class AddButtonViewModel : ViewModelBase
        {
        }

        /// <summary>
        /// 15 × 1024 × 1024 = 15,728,640 bytes; because the check uses &gt;, a file of exactly this
        /// size is still accepted.
        /// </summary>
        private const long MaxAttachmentSize = 15u * 1024 * 1024;
        private const int ThumbnailHeight = 100;
        private const int ThumbnailWidth = 100;

        private readonly List<AttachmentTraitDataViewModel> _deletedAttachments = new List<AttachmentTraitDataViewModel>();
        private readonly AddButtonViewModel _addButtonViewModel;
        private readonly IFileCache _cache;
        private readonly IThumbnailService _thumbnailService;

        public AttachmentListTraitDataViewModel(ITraitDataHost parent, Trait trait, BlobTraitData traitData, ICloudCacheManager cacheManager, IThumbnailService thumbnailService)
            : base(parent, trait, traitData)
        {
            _thumbnailService = thumbnailService;
            _addButtonViewModel = new AddButtonViewModel();
            _cache = cacheManager.GetCache("Attachments");

            // Any exception inside Add is caught and reported there, so the async lambda does not
            // rethrow it.
            AddCommand = new RelayCommand<string>(async s => await Add(s));
            DisplayItems = new ObservableCollection<object>();
            DisplayValues = new[] { new TraitDataDisplayValue(this) };
            // Fills DisplayItems once here; later updates come from the CollectionChanged handler
            // below.
            SynchronizeDisplayItems();

            Values.CollectionChanged += (sender, args) => SynchronizeDisplayItems();
        }

        private async Task Add(string path)
        {
            try
            {
                // FileInfo.Length throws for a missing file, which lands in the catch block and
                // shows a toast instead of the size error.
                if (new FileInfo(path).Length > MaxAttachmentSize)
                {
                    UserNotification.SendError($"The file \"{path}\" is too large to attach. Attachments must be smaller than 15Mb.", "Attachment too large", () => { }, "Ok");
                    return;
                }

                var newTraitData = DataObject.New<BlobTraitData>();
                // Only an attachment added while Values is empty is marked first.
                newTraitData.IsFirst = !Values.Any();
                var fileName = Path.GetFileName(path);
                // When no thumbnail can be made the thumbnail is null, which Serialize writes as a
                // zero length.
                byte[] record = new AttachmentRecord(fileName, await CreateThumbnailOrNull(path)).Serialize();

                newTraitData.Value = record;

                // New items pass false where loaded items from CreateChild pass true, and keep the
                // source path in FilePath.
                var vm = new AttachmentTraitDataViewModel(Parent, Trait, newTraitData, false, _cache, OnDeleteRequested)
                {
                    FilePath = path
                };
                Values.Add(vm);
            }
            catch (Exception ex)
            {
                Logger.Error($"Failed to add attachment \"{path}\".", ex);
                ToastNotification.SendError($"Failed to add attachment: {ex.Message}", "Error");
            }
        }

        private async Task<byte[]> CreateThumbnailOrNull(string path)
        {
            if (!_thumbnailService.CanCreateThumbnail(Path.GetExtension(path)))
            {
                return null;
            }

            MemoryStream ms = new MemoryStream();
            await _thumbnailService.CreateThumbnail(File.OpenRead(path), ms, ThumbnailWidth, ThumbnailHeight);
            // The stream position is at the end after writing, so the Seek is needed; without it
            // ReadAsync would copy nothing and leave the array zeroed.
            byte[] result = new byte[ms.Length];
            ms.Seek(0, SeekOrigin.Begin);
            await ms.ReadAsync(result, 0, (int)ms.Length);
            return result;
        }

        public ICommand AddCommand { get; }
        public ObservableCollection<object> DisplayItems { get; }
        public override IReadOnlyList<TraitDataDisplayValue> DisplayValues { get; }

        private void SynchronizeDisplayItems()
        {
            // Rebuilds the whole list: two attachments give three display items, the add button
            // last.
            DisplayItems.Clear();

            DisplayItems.AddRange(Values.Cast<object>().Concat(new[] { _addButtonViewModel }));
        }

        private void OnDeleteRequested(AttachmentTraitDataViewModel vm)
        {
            // Only the Ok action calls Delete; Cancel does nothing, so nothing is removed until
            // confirmed.
            UserNotification.SendWarning("Are you sure you want to delete this attachment? Once saved, this action in irreversible.", "Confirm Delete", new[] { new UserNotificationAction(new StrongRelayCommand(() => Delete(vm)), "Ok"), new UserNotificationAction(new StrongRelayCommand(() => { }), "Cancel") });
        }

        internal void Delete(AttachmentTraitDataViewModel vm)
        {
            // If vm is not in Values, the removal fails and nothing is recorded or flagged as
            // changed.
            if (!App.InvokeOnUI(() => Values.Remove(vm)))
            {
                return;
            }

            // The lock matches the one in LoadAsync and the copy taken in Save.
            lock (_deletedAttachments)
            {
                _deletedAttachments.Add(vm);
            }
            HasChangesAfterLoad = true;
        }

        protected override TraitDataListItemViewModel<BlobTraitData> CreateChild(ITraitDataHost parent, Trait trait, BlobTraitData traitData)
        {
            return new AttachmentTraitDataViewModel(parent, trait, traitData, true, _cache, OnDeleteRequested);
        }

        protected override BlobTraitData CreateTraitData()
        {
            return new BlobTraitData();
        }

        public override async Task LoadAsync()
        {
            // Reloading discards pending deletions, since Values is rebuilt from stored data.
            lock (_deletedAttachments)
            {
                _deletedAttachments.Clear();
            }

            Values.Clear();
            // Linked data with a null Id is skipped.
            foreach (var d in (await GetLinkedTraitData<BlobTraitData>(TraitData)).Where(d => d.Id != null))
            {
                Values.Add(CreateChild(d));
            }
            foreach (var item in Values)
            {
                item.SkipLoad();
            }
            InvalidateDisplay();

            IsLoaded = true;
        }

        public override async Task Save()
        {
            await base.Save();

            // Iterates a copy taken under the lock, so a Delete during the awaits below does not
            // change the collection being enumerated.
            foreach (var item in _deletedAttachments.LockShallowCopy(_deletedAttachments))
            {
                await Parent.Storage.Delete(item.TraitData);
                await _cache.DeleteFile(item.TraitData.Id);
            }
        }
    }

    /// <summary>
    /// Binary layout of an attachment's stored value: a little-endian Int32 UTF-8 byte count of Name,
    /// the UTF-8 name bytes, a little-endian Int32 thumbnail length, then the thumbnail bytes.
    /// </summary>
    public class AttachmentRecord
    {
        public AttachmentRecord(string name, byte[] thumbnail = null)
        {
            Name = name;
            Thumbnail = thumbnail;
        }

        public string Name { get; set; }

        public byte[] Thumbnail { get; set; }

        public byte[] Serialize()
        {
            // Example: Name "a.png" with no thumbnail gives 05 00 00 00, the five name bytes, then
            // 00 00 00 00, for 13 bytes in all.
            return EndianAwareBitConverter.GetBytes(System.Text.Encoding.UTF8.GetByteCount(Name), Endianness.Little)
                .Concat(System.Text.Encoding.UTF8.GetBytes(Name))
                .Concat(EndianAwareBitConverter.GetBytes(Thumbnail?.Length ?? 0, Endianness.Little))
                .Concat(Thumbnail ?? new byte[0])
                .ToArray();
        }

        public static AttachmentRecord Deserialize(byte[] data)
        {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(data), System.Text.Encoding.UTF8))
            {
                // BinaryReader reads Int32 as little-endian, matching the layout Serialize writes.
                int nameLength = reader.ReadInt32();
                string name = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(nameLength));
                int thumbnailLength = reader.ReadInt32();
                // A zero length gives null, so both a null and an empty thumbnail come back as
                // null.
                byte[] thumbnail = thumbnailLength == 0 ? null : reader.ReadBytes(thumbnailLength);

                return new AttachmentRecord(name, thumbnail);
            }
        }
    }
}
