/*
 * Drives the ultrasound image field through the real program container, with a fake device link
 * whose Send raises ImageReceived. The test builds Horse and Exam forms, receives two images into
 * an exam in data entry, saves them, and checks that the cache holds their bytes. It then rebuilds
 * the field from storage, compares images, deletes one through the confirm notification, and links
 * the exam to a horse to check that a later exam of that horse offers the earlier scan.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Secretariat.Core;
using Secretariat.Core.Data;
using Secretariat.Core.Model;
using Secretariat.Core.ViewModel;
using Secretariat.Core.Zenbevia;
using Xunit;

namespace ZenbeviaJobViews
{
    public class ViewUltrasoundImageView : IView { public object DataContext { get; set; } }
}

[Collection("Program")]
public class ZenbeviaUltrasoundTests : ScreenJob
{
    public ZenbeviaUltrasoundTests(ProgramFixture program) : base(program) { }

    /// <summary>
    /// The fake always reports a started link with an ultrasound present. Only ImageReceived is
    /// ever raised, and Send raises it synchronously, so Handled is already set when Send returns.
    /// </summary>
    class Zenbevia : IZenbeviaCommunication
    {
        public bool IsStarted => true;
        public bool IsWifiStarted => true;
        public bool? IsUltrasoundPresent => true;
        public string AccessPointName { get; set; }
        public TimeSpan ElapsedFromReceivedImage => TimeSpan.Zero;
        public event EventHandler<ImageReceivedEventArgs> ImageReceived;
        public event EventHandler IsUltrasoundPresentChanged, AccessPointNameChanged, WifiStartedChanged, IsStartedChanged;
        public event EventHandler<HandledEventArgs> ShowCustomNamePrompt;
        public void Start() { }
        public void Stop() { }
        public void StartWifi() { }
        public bool StartWifi(bool softStart) => true;
        public void StopWifi() { }
        public string GetStatus(out ZenbeviaStatusType type) { type = ZenbeviaStatusType.UltrasoundDetected; return ""; }
        public void Send(ImageReceivedEventArgs image) => ImageReceived?.Invoke(this, image);
    }

    // The program's services plus the ultrasound link that MainWindow registers
    class Services : IAppServiceContainer
    {
        readonly IAppServiceContainer _program;
        readonly IZenbeviaCommunication _zenbevia;
        public Services(IAppServiceContainer program, IZenbeviaCommunication zenbevia) => (_program, _zenbevia) = (program, zenbevia);
        public T Get<T>() where T : class => (T)Get(typeof(T));
        public object Get(Type type) => type == typeof(IZenbeviaCommunication) ? _zenbevia : _program.Get(type);
        public void Dispose() { }
    }

    class EntryHost : TraitDataHost
    {
        public EntryHost(FormTrait formTrait, FormData formData, System.IApplication app) : base(formTrait, formData, app, false) { }
        /// <summary>
        /// The host reports that it supports data entry; the exam view model built through it is
        /// the one that takes the received images.
        /// </summary>
        public override bool SupportsDataEntry => true;
    }

    [Fact]
    public async Task ReceivedImages_AreCachedShownComparedAndDeleted()
    {
        var zenbevia = new Zenbevia();
        var app = new TestApplication(new Services(_program.Ioc, zenbevia));
        var storage = _program.Storage;
        var trait = Trait.New("Images", DataType.String, (int)StringValueTypes.ImageAssetList, metaData: new MetaData().AddDataSource(TraitDatasource.ZenbeviaUltrasound));
        var horse = await storage.FormWith("Horse", (Trait.New("Name", DataType.String), true));
        var comet = await storage.RecordWith(horse, StringTraitData.New("Comet"));
        var link = Trait.New("Horse", DataType.FormData, metaData: new MetaData().AddFormId(horse.Id));
        var form = await storage.FormWith("Exam", (Trait.New("Findings", DataType.String), true), (link, false), (trait, false));
        var formTrait = FormTrait.New(trait, form);
        // This exam record is linked to no horse until later in the test.
        var formData = await storage.RecordWith(form, StringTraitData.New("Mare"));
        var exam = Assert.IsType<ZenbeviaUltrasoundTraitDataViewModel>(TraitDataViewModel.Create(new EntryHost(formTrait, formData, app), trait));
        await exam.LoadAsync();

        var first = new ImageReceivedEventArgs(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1 }, "<settings depth='60'/>", "10.2 mm", new DateTime(2024, 5, 1, 8, 0, 0));
        var second = new ImageReceivedEventArgs(new byte[] { 0x89, 0x50, 0x4E, 0x47, 2 }, "<settings depth='80'/>", "12.4 mm", new DateTime(2024, 5, 1, 8, 1, 0));
        zenbevia.Send(first);
        zenbevia.Send(second);
        Assert.True(first.Handled && second.Handled);
        // DisplayValue counts the received images, giving "2" after two Sends.
        Assert.Equal("2", exam.DisplayValue);
        await exam.Save();

        var cache = _program.Ioc.Get<ICloudCacheManager>().GetCache(ReservedCaches.UltrasoundImages);
        // The ids follow the order the images were received, so ids[0] belongs to first and ids[1]
        // to second.
        var ids = exam.UltrasoundImages.Select(i => i.TraitData.Id).ToArray();
        Assert.Equal(first.Image, await cache.GetFile(ids[0]));
        Assert.Equal(second.Image, await cache.GetFile(ids[1]));

        async Task<ZenbeviaUltrasoundTraitDataViewModel> Show()
        {
            // This rebuilds the field from stored trait data alone, and awaiting ImageTask makes
            // the pictures available before comparing.
            var head = (StringTraitData)await _program.Storage.GetTraitData(trait, formData);
            var shown = (ZenbeviaUltrasoundTraitDataViewModel)TraitDataViewModel.Create(trait, head, app, formTrait, formData, false);
            await shown.LoadAsync();
            await shown.ImageTask;
            return shown;
        }
        var display = await Show();
        Assert.Equal(exam.UltrasoundImages, display.UltrasoundImages);
        Assert.Equal(new[] { first.Image, second.Image }, display.UltrasoundImages.Select(i => i.Image));
        Assert.Equal(new[] { first.ImageMeasurements, second.ImageMeasurements }, display.UltrasoundImages.Select(i => i.Key.ImageMeasurements));
        // Compare on an exam linked to no horse offers the exam's own images, with their pictures.
        Assert.Equal(new[] { second.Image, first.Image }, (await View(display.UltrasoundImages[0])).RelatedImages.Select(i => i.Image));

        EventHandler<NotificationEventArgs<UserNotification>> confirm = (s, e) =>
        {
            // The handler presses "Ok" only on the "Confirm Delete" prompt, and it runs inline
            // with the command, so the delete is done before Execute returns.
            if (e.Notification.Caption == "Confirm Delete")
                e.Notification.Actions.Single(a => a.ActionMessage == "Ok").Action.Execute(null);
        };
        NotificationHub.UserNotificationRequest += confirm;
        try { exam.UltrasoundImages[1].CustomCommand.Execute(null); }
        finally { NotificationHub.UserNotificationRequest -= confirm; }
        await exam.Save();
        // After saving, the cache push is what removes the deleted image's file from the cache.
        await _program.Ioc.Get<ICloudCacheManager>().Push();

        Assert.False(await cache.HasCache(ids[1]));
        Assert.Equal(new[] { ids[0] }, (await _program.Storage.FetchAll<StringTraitData>()).Where(t => t.FormDataId == formData.Id && t.TraitId == trait.Id).Select(t => t.Id));
        Assert.Equal(new[] { first.Image }, (await Show()).UltrasoundImages.Select(i => i.Image));

        // With the exam linked to a horse, compare on a later exam of that horse offers this exam's scan.
        await storage.Insert(new FormDataTraitData { Value = comet, Trait = link, FormData = formData });
        // The first exam is cleaned up before the third image is sent, so only the later exam is
        // under test for it.
        exam.Cleanup();
        var laterExam = await storage.RecordWith(form, StringTraitData.New("Later"), new FormDataTraitData { Value = comet });
        var later = (ZenbeviaUltrasoundTraitDataViewModel)TraitDataViewModel.Create(new EntryHost(formTrait, laterExam, app), trait);
        await later.LoadAsync();
        zenbevia.Send(new ImageReceivedEventArgs(new byte[] { 0x89, 0x50, 0x4E, 0x47, 3 }, "<settings depth='60'/>", "9.8 mm", new DateTime(2024, 6, 1, 8, 0, 0)));
        Assert.Contains(first.Image, (await View(later.UltrasoundImages[0])).RelatedImages.Select(i => i.Image));
    }

    // Opens the image as a tap does and waits for the viewer's related images.
    static async Task<ViewUltrasoundImageViewModel> View(ImageViewModel image)
    {
        // The viewer is opened as a tap does. The method waits until its related images are set,
        // then hides it and returns its view model.
        using var shown = new Screens.ShownScreens();
        image.SelectedCommand.Execute(null);
        var viewer = shown.Last<ViewUltrasoundImageMessage>();
        await Screens.Until(() => viewer.ViewModel?.RelatedImages != null);
        viewer.Hide();
        return viewer.ViewModel;
    }
}
