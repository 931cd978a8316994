/*
 * Drives the program's screens as a user would, against the shared program fixture: form design,
 * new records, the record screen, the Start workflow, search, exam history and quick reports, plus
 * the licence check at start-up. Screens holds the shared steps: making the empty views below
 * findable, passing the licence, building forms, records and a small herd in storage, polling
 * until a condition holds, and picking forms in the form picker. Two recorders hook the static
 * hubs: ShownScreens records screen messages and Notifications records user notifications while
 * answering them. Every test class derives from ScreenJob, whose constructor registers the views
 * before any screen is shown. Tests create the recorders with using, so their handlers leave the
 * hubs when the test ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Secretariat.Core.Model;
using Secretariat.Core.ViewModel;
using Secretariat.Core.ViewModel.Filtering;
using Xunit;

namespace ScreenJobViews
{
    // Views the WPF program finds by name for each screen (XViewModel -> XView).
    public class HomeScreenView : IView { public object DataContext { get; set; } }
    /// <summary>
    /// Like the views above, each of these is found only by its name and holds nothing but
    /// DataContext.
    /// </summary>
    public class LicenseInfoView : IView { public object DataContext { get; set; } }
    public class UserNotificationView : IView { public object DataContext { get; set; } }
    public class SettingsMenuView : IView { public object DataContext { get; set; } }
    public class LoginScreenView : IView { public object DataContext { get; set; } }
    // Reads the form's name as a binding does: when the view model says Name changed.
    public class EditFormView : IView
    {
        object _context;
        /// <summary>
        /// Stays null until the view model raises PropertyChanged for Name, which lets the form
        /// design test check that the name reached the view through notification and not just by
        /// being read.
        /// </summary>
        public string NameShown { get; private set; }
        public object DataContext
        {
            get => _context;
            // The cast means this view accepts only an EditFormViewModel as its context, and any
            // other value throws InvalidCastException.
            set { _context = value; ((EditFormViewModel)value).PropertyChanged += (s, e) => { if (e.PropertyName == "Name") NameShown = ((EditFormViewModel)s).Name; }; }
        }
    }
    public class NewTraitView : IView { public object DataContext { get; set; } }
    public class EditFormTraitScreenView : IView { public object DataContext { get; set; } }
    public class NewFormView : IView { public object DataContext { get; set; } }
    public class NewFormDataView : IView { public object DataContext { get; set; } }
    public class SearchDialogView : IView { public object DataContext { get; set; } }
    public class FormDataScreenView : IView { public object DataContext { get; set; } }
    public class StartScreenView : IView { public object DataContext { get; set; } }
    public class ExamHistoryView : IView { public object DataContext { get; set; } }
    public class SearchScreenView : IView { public object DataContext { get; set; } }
    public class FilterOptionsView : IView { public object DataContext { get; set; } }
    public class TraitFilterView : IView { public object DataContext { get; set; } }
    public class SaveFilterView : IView { public object DataContext { get; set; } }
    public class GenerateQuickReportView : IView { public object DataContext { get; set; } }
}

// Shared steps for the screen jobs: views by name, the licence gate, waiting and notifications.
static class Screens
{
    /// <summary>
    /// Adds this test assembly's name to the presenter's view assemblies unless it is already
    /// there. Every ScreenJob constructor calls this, so the Contains check keeps the name from
    /// being added once per test.
    /// </summary>
    public static void UseTestViews(this ProgramFixture program)
    {
        var views = program.Ioc.Get<IViewPresenter>().ViewAssemblies;
        var name = typeof(Screens).Assembly.GetName().Name;
        if (!views.Contains(name)) views.Add(name);
        program.Ioc.Get<IViewModelLocator>(); // MainWindow's MainViewModel creates it at start
    }

    /// <summary>
    /// Sets the fixture's licence to accept the given attributes, then validates and asserts the
    /// licence is valid. The screen tests call this first, so the screens they open get past the
    /// licence check.
    /// </summary>
    public static async Task PassLicenceGate(this ProgramFixture program, params string[] attributes)
    {
        program.Licence.Accept(attributes);
        var licence = program.Ioc.Get<ICylefenLicenseManager>();
        await licence.Validate();
        Assert.True(licence.IsValid);
    }

    /// <summary>
    /// Stores a form with a unique name and a fixed colour, then each trait and its field in
    /// argument order, with sort order counting up from 0. The required flag is passed both as
    /// required and as the summary flag, so each required field is also a summary item.
    /// </summary>
    public static async Task<Form> FormWith(this IDataStorage storage, string name, params (Trait Trait, bool Required)[] fields)
    {
        var form = Form.New(Unique(name));
        form.Color = "#3F51B5";
        await storage.Insert(form);
        var order = 0;
        foreach (var (trait, required) in fields)
        {
            await storage.Insert(trait);
            await storage.Insert(FormTrait.New(trait, form, required, required, order++));
        }
        return form;
    }

    // A stored record whose trait values are given in the form's field order.
    public static async Task<FormData> RecordWith(this IDataStorage storage, Form form, params TraitData[] values)
    {
        // The fields are sorted by SortOrder so that values[i] goes to the i-th field. A field
        // whose Trait isn't loaded gets it by TraitId, blocking on Result. There must be no more
        // values than fields.
        var traits = (await storage.GetFormTraits(form)).OrderBy(f => f.SortOrder).Select(f => f.Trait ?? storage.LookupAsync<Trait>(f.TraitId).Result).ToList();
        // The record's name comes from the first value, which must be a StringTraitData because of
        // the cast. Here that is always the Name field at sort order 0.
        var record = FormData.New(form, ((StringTraitData)values[0]).Value);
        await storage.Insert(record);
        for (var i = 0; i < values.Length; i++)
        {
            // Each value is linked to its trait and the stored record before its own insert.
            values[i].Trait = traits[i];
            values[i].FormData = record;
            await storage.Insert(values[i]);
        }
        return record;
    }

    public static async Task<Form> ChildForm(this IDataStorage storage, Form parent, string name)
    {
        // Unlike FormWith, the child keeps the name it is given without a suffix. It is linked to
        // its parent through parentId.
        var child = Form.New(name, parentId: parent.Id);
        await storage.Insert(child);
        foreach (var field in await storage.GetFormTraits(parent))
        {
            // Each parent field is copied, repointed at the child and initialised as new before
            // insert, so the child starts with the same fields in the same order.
            var copy = FormTrait.Copy(field);
            copy.Form = child;
            copy.InitializeNew();
            await storage.Insert(copy);
        }
        return child;
    }

    // Owner <- Horse <- Exam (types Dental, Lameness, or none); Adams owns Comet, whose teeth were floated.
    public static async Task<(Form Owner, Form Horse, Form Exam, Form Dental, Form Lameness, FormData Adams, FormData Comet)> Herd(this IDataStorage storage, bool examTypes = true)
    {
        // Each form's link field names the form one level up, so Horse links to Owner and Exam
        // links to Horse.
        var owner = await storage.FormWith("Owner", (Trait.New("Name", DataType.String), true));
        var horse = await storage.FormWith("Horse", (Trait.New("Name", DataType.String), true),
            (Trait.New("Owner", DataType.FormData, metaData: new MetaData().AddFormId(owner.Id)), false));
        var exam = await storage.FormWith("Exam", (Trait.New("Findings", DataType.String), true),
            (Trait.New("Horse", DataType.FormData, metaData: new MetaData().AddFormId(horse.Id)), false));
        // Without exam types, Dental is Exam itself and Lameness is null, so the floated exam is
        // then stored on Exam directly.
        var dental = examTypes ? await storage.ChildForm(exam, "Dental") : exam;
        var lameness = examTypes ? await storage.ChildForm(exam, "Lameness") : null;
        var adams = await storage.RecordWith(owner, StringTraitData.New("Adams"));
        // The second value fills each form's link field at sort order 1, so Comet links to Adams
        // and the floated exam links to Comet.
        var comet = await storage.RecordWith(horse, StringTraitData.New("Comet"), new FormDataTraitData { Value = adams });
        await storage.RecordWith(dental, StringTraitData.New("Floated"), new FormDataTraitData { Value = comet });
        return (owner, horse, exam, dental, lameness, adams, comet);
    }

    // Taps the form in the newest form picker; a form with sub-types is tapped again to accept it.
    public static async Task Pick(this ShownScreens shown, Form form)
    {
        // The wait keeps assigning the newest open picker and stops once that picker lists the
        // form, so picker holds it afterwards.
        FormTypeSelectorMessage picker = null;
        await Until(() => (picker = shown.Open<FormTypeSelectorMessage>())?.ViewModel?.ChildForms?.Any(i => i.Key.Id == form.Id) == true);
        var hidden = false;
        picker.Hidden += (s, e) => hidden = true;
        // For a form with sub-types the first tap may only show those types and leave the picker
        // open. If it hasn't hidden after 300 ms, the same form is tapped again to accept it.
        picker.ViewModel.ChildForms.First(i => i.Key.Id == form.Id).SelectedCommand.Execute(null);
        await Task.Delay(300);
        if (!hidden) picker.ViewModel.ChildForms.First(i => i.Key.Id == form.Id).SelectedCommand.Execute(null);
        // Pick ends only when the picker reports that it has hidden, so the next picker the
        // program shows is a new message.
        await Until(() => hidden);
    }

    // Opens Start from the menu rail with Owner -> Horse -> Exam as its workflow: designed with the form
    // pickers when the program asks for one, otherwise set on the app data and the screen reopened.
    public static async Task<StartScreenViewModel> StartWithWorkflow(this MainViewModel main, ShownScreens shown,
        (Form Owner, Form Horse, Form Exam, Form Dental, Form Lameness, FormData Adams, FormData Comet) herd)
    {
        // Start is opened from the menu rail, and its message is the newest StartScreenMessage
        // recorded.
        main.Menu.First(m => m.Key == MenuItems.Start).SelectedCommand.Execute(null);
        var start = shown.Last<StartScreenMessage>();
        // The program either asks for a workflow with a form picker, or Start already has one
        // stored from an earlier test.
        await Until(() => shown.Open<FormTypeSelectorMessage>() != null || start.ViewModel.Workflow != null);
        if (start.ViewModel.Workflow == null)
        {
            // The three picks follow the workflow order, top level first.
            await shown.Pick(herd.Owner);
            await shown.Pick(herd.Horse);
            await shown.Pick(herd.Exam);
        }
        else if (start.ViewModel.Workflow.First.Value.Id != herd.Owner.Id)
        {
            // A stored workflow that starts at some other form is replaced on the app data. Start
            // is then hidden and opened again so it reads the new one.
            Secretariat.Core.AppDataObjects.Current.StartScreenWorkflow = new[] { herd.Owner.Id, herd.Horse.Id, herd.Exam.Id };
            start.Hide();
            main.Menu.First(m => m.Key == MenuItems.Start).SelectedCommand.Execute(null);
            start = shown.Last<StartScreenMessage>();
        }
        // Start is ready once Adams, the top-level Owner record, appears in its items.
        await Until(() => start.ViewModel.Items?.Any(i => i.Result.FormDataId == herd.Adams.Id) == true);
        return start.ViewModel;
    }

    /// <summary>
    /// Six hex digits of a fresh Guid make the name unlikely to clash with forms left in the shared
    /// storage by earlier tests.
    /// </summary>
    public static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 6);

    public static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms, up to 200 times, about 10 seconds. The final assertion checks the
        // condition once more, so a timeout fails the test where it waited.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    // The screen reloads behind a progress dialog (e.g. when shown again after a sub-screen hides); a user waits for it to close.
    public static Task Loaded(this ShownScreens shown) => Until(() => shown.Open<Mvvm.Core.ViewModel.ProgressMessage>() == null);

    public static async Task Settled(Func<object> value)
    {
        // Reads the value every 300 ms until two reads in a row return the same object by
        // reference. The first read is compared with null, so a null value returns at once without
        // waiting.
        for (object last = null; !ReferenceEquals(last, value());) { last = value(); await Task.Delay(300); }
    }

    // Records every screen shown while the returned list is alive (dispose to stop). Screens are shown from
    // worker threads too, so the records are read and written under a lock.
    public sealed class ShownScreens : List<ScreenChangeMessage>, IDisposable
    {
        /// <summary>
        /// Holds the messages hidden since they were last shown. Locking on this set also guards
        /// the list itself, since both handlers and both readers take the same lock.
        /// </summary>
        readonly HashSet<ScreenChangeMessage> _hidden = new HashSet<ScreenChangeMessage>();
        public ShownScreens()
        {
            ScreenChangerHub.ShowScreenRequested += OnShow;
            ScreenChangerHub.HideScreenRequested += OnHide;
        }
        /// <summary>
        /// A message shown again leaves the hidden set, so Open finds it once more.
        /// </summary>
        void OnShow(object sender, ScreenRequest e) { lock (_hidden) { Add(e.Message); _hidden.Remove(e.Message); } }
        void OnHide(object sender, ScreenRequest e) { lock (_hidden) _hidden.Add(e.Message); }
        /// <summary>
        /// Last returns the newest recorded T whether or not it has been hidden. Open returns the
        /// newest one that is still shown. Both return null when there is none.
        /// </summary>
        public T Last<T>() { lock (_hidden) return this.OfType<T>().LastOrDefault(); }
        public T Open<T>() where T : ScreenChangeMessage { lock (_hidden) return this.OfType<T>().LastOrDefault(m => !_hidden.Contains(m)); }
        /// <summary>
        /// Unhooking from the static hub ends the recording. Without it, this list would go on
        /// recording screens shown by later tests.
        /// </summary>
        public void Dispose()
        {
            ScreenChangerHub.ShowScreenRequested -= OnShow;
            ScreenChangerHub.HideScreenRequested -= OnHide;
        }
    }

    // Records user notifications; each answer (in order of preference) is given once, to the first notification offering it.
    // Notifications arrive from worker threads, so the record is a concurrent queue that reads as a snapshot.
    public sealed class Notifications : System.Collections.Concurrent.ConcurrentQueue<UserNotification>, IDisposable
    {
        /// <summary>
        /// These are the answers still to be given, in order of preference. Each one is removed
        /// once used, so a repeated answer has to be passed twice.
        /// </summary>
        readonly List<string> _answers;
        public Notifications(params string[] answers)
        {
            _answers = answers.ToList();
            NotificationHub.UserNotificationRequest += OnNotification;
        }
        void OnNotification(object sender, NotificationEventArgs<UserNotification> e)
        {
            // Every notification is recorded, whether it gets an answer or not.
            Enqueue(e.Notification);
            string answer;
            lock (_answers)
            {
                // The answer chosen is the first remaining one that this notification offers as an
                // action. When none is offered, the notification is only recorded.
                answer = _answers.FirstOrDefault(a => e.Notification.Actions.Any(n => n.ActionMessage == a));
                if (answer == null) return;
                _answers.Remove(answer);
            }
            // The chosen action runs on another task after the lock is released, so the handler
            // returns to the notifying code before the answer takes effect.
            Task.Run(() => e.Notification.Actions.First(n => n.ActionMessage == answer).Action.Execute(null));
        }
        public void Dispose() => NotificationHub.UserNotificationRequest -= OnNotification;
    }
}

// A screen job runs on the program with the test views found by name.
public abstract class ScreenJob
{
    /// <summary>
    /// Derived tests share this fixture, and through it the same storage and container.
    /// </summary>
    protected readonly ProgramFixture _program;

    protected ScreenJob(ProgramFixture program)
    {
        _program = program;
        // Registering the views in the base constructor ensures that every derived test has them
        // before its first screen is shown.
        program.UseTestViews();
    }
}

[Collection("Program")]
public class MainViewModelTests : ScreenJob
{
    public MainViewModelTests(ProgramFixture program) : base(program) { }

    [Fact]
    public async Task LoadAsync_LicenceRefused_StopsAtActivationScreen()
    {
        // The licence is refused before LoadAsync, so start-up must end with one licence info
        // screen and no login screen.
        _program.Licence.Refuse();
        using var shown = new Screens.ShownScreens();
        var main = _program.Ioc.Get<MainViewModel>();

        await main.LoadAsync();

        Assert.False(_program.Ioc.Get<ICylefenLicenseManager>().IsValid);
        var activation = Assert.Single(shown.OfType<LicenseInfoScreenMessage>());
        Assert.IsType<LicenseInfoViewModel>(activation.ViewModel);
        Assert.DoesNotContain(shown, m => m is LoginScreenMessage);
        // The activation screen is hidden and the view model cleaned up, so later tests in the
        // collection don't start with them still showing.
        activation.Hide();
        main.Cleanup();
    }
}

[Collection("Program")]
public class FormDesignTests : ScreenJob
{
    public FormDesignTests(ProgramFixture program) : base(program) { }

    [Fact]
    public async Task EditForms_FieldAddedConfiguredMovedDeleted_ChildFormAndRename()
    {
        await _program.PassLicenceGate();
        var storage = _program.Storage;
        var form = Form.New(Screens.Unique("Mare"));
        var name = Trait.New("Name", DataType.String);
        await storage.Insert(form);
        await storage.Insert(name);
        await storage.Insert(FormTrait.New(name, form, required: true, isSummaryItem: true, sortOrder: 0));
        // The form is given a record whose Name holds data, which is used later when the form
        // deletion is refused.
        await storage.RecordWith(form, StringTraitData.New("Bella"));
        using var shown = new Screens.ShownScreens();
        // Two prompts offering Delete can be answered. The second one is needed for deleting the
        // Age field near the end.
        using var answers = new Screens.Notifications("Delete", "Delete");

        var settings = new SettingsMenuMessage();
        settings.Show();
        settings.ViewModel.SettingsMenu.First(m => m.Text == "Edit Forms").SelectedCommand.Execute(null);
        await Screens.Until(() => settings.ViewModel.Menu.OfType<MenuItem<Form>>().Any(i => i.Key.Id == form.Id));
        settings.ViewModel.Menu.OfType<MenuItem<Form>>().First(i => i.Key.Id == form.Id).SelectedCommand.Execute(null);
        // Opening a form for editing may ask for a login first. If the screen appears, the test
        // submits the fixture's password.
        var login = shown.Last<LoginScreenMessage>();
        if (login != null)
        {
            login.ViewModel.Password = "secret";
            login.ViewModel.SubmitCommand.Execute(null);
        }
        // The edit screen is ready once it lists the form's one Name field.
        await Screens.Until(() => shown.Last<EditFormMessage>()?.ViewModel?.FormTraits?.Count == 1);
        var edit = shown.Last<EditFormMessage>().ViewModel;
        // The view received the name through PropertyChanged, not by reading it at binding time.
        Assert.Equal(form.Name, ((ScreenJobViews.EditFormView)shown.Last<EditFormMessage>().View).NameShown);

        edit.AddFieldCommand.Execute(null);
        var add = shown.Last<NewTraitMessage>().ViewModel;
        add.TraitName = "Age";
        // The wizard goes through three steps: the name, then the data type (a plain number), then
        // the metadata, where Min is set to 0 and Max to 30.
        add.NavigateNextCommand.Execute(null);
        add.SelectedTraitDataType = add.TraitDataTypes.First(t => t.DataType == DataType.Number && t.ValueType == (int)NumberValueTypes.Default);
        add.NavigateNextCommand.Execute(null);
        add.EditControls.OfType<NumericMetaDataBase>().Single(c => c.Type == NumericMetaDataBase.MetaType.Min).Value = 0;
        add.EditControls.OfType<NumericMetaDataBase>().Single(c => c.Type == NumericMetaDataBase.MetaType.Max).Value = 30;
        add.SelectOkCommand.Execute(null);
        // After OK the wizard hides, and the edit screen reloads behind a progress dialog before
        // it shows both fields.
        await Screens.Until(() => shown.Open<NewTraitMessage>() == null);
        await shown.Loaded();
        await Screens.Until(() => edit.FormTraits.Count == 2);
        var age = edit.FormTraits.Single(r => r.Trait.Name == "Age");
        // The field's Max of 30 is read back from the new field's own metadata.
        Assert.Equal(30, ReservedMetaData.GetNumericMetaData(age.FormTrait).MaxValue);

        age.MenuItems.First(m => m.Text == "Edit").SelectedCommand.Execute(null);
        var fieldSettings = shown.Last<EditFormTraitMessage>().ViewModel;
        fieldSettings.Name = "Age (years)";
        fieldSettings.EditControls.OfType<NumericMetaDataBase>().Single(c => c.Type == NumericMetaDataBase.MetaType.Max).Value = 40;
        // The old rows list is kept so the wait below can tell that Save made the screen load new
        // rows, not only rename one.
        var rows = edit.FormTraits;
        fieldSettings.SaveCommand.Execute(null);
        await Screens.Until(() => edit.FormTraits != rows && edit.FormTraits.Count == 2 && edit.FormTraits.Any(r => r.Name == "Age (years)"));
        await shown.Loaded(); // the edit screen reloads its rows when it is shown again
        // A reload may replace FormTraits more than once, so the test waits for it to settle
        // before taking the renamed row.
        await Screens.Settled(() => edit.FormTraits);
        age = edit.FormTraits.Single(r => r.Name == "Age (years)");
        // Stored reads the field from storage on every call, so the waits below see what was saved
        // rather than what the screen shows.
        FormTrait Stored() => storage.GetFormTraits(form).Result.Single(f => f.TraitId == age.Trait.Id);
        age.MenuItems.First(m => m.Text == "Make required").SelectedCommand.Execute(null);
        await Screens.Until(() => Stored().Required);
        age.MenuItems.First(m => m.Text == "Move Top").SelectedCommand.Execute(null);
        await Screens.Until(() => edit.FormTraits[0] == age);
        // Moving the field to the top must give sort order 0 and keep both the required flag and
        // the new name. The Max of 40 set in the field settings must also be stored.
        await Screens.Until(() => Stored().Required && Stored().GetTraitName() == "Age (years)" && Stored().SortOrder == 0);
        Assert.Equal(40, ReservedMetaData.GetNumericMetaData(Stored()).MaxValue);

        // The form's Name holds data, so deleting the form is refused and removes no field.
        edit.DeleteFormCommand.Execute(null);
        await Screens.Until(() => answers.Any(n => n.Caption == $"Cannot Delete {edit.Name} Form"));
        // Both fields remain, so a refused deletion removes none of the form's fields.
        Assert.Equal(2, (await storage.GetFormTraits(form)).Count());

        // The second Delete answer confirms this, leaving Name as the only field.
        age.MenuItems.First(m => m.Text == "Delete").SelectedCommand.Execute(null);
        await Screens.Until(() => edit.FormTraits.Count == 1);
        Assert.Single(await storage.GetFormTraits(form));

        // A new child form gets a copy of each field the parent has left, so Maiden holds only
        // Name.
        edit.NewChildFormCommand.Execute(null);
        var child = shown.Last<NewFormMessage>().ViewModel;
        child.FormName = "Maiden";
        child.SelectOkCommand.Execute(null);
        await Screens.Until(() => edit.ChildForms.Any(c => c.Text == "Maiden"));
        var maiden = (await storage.GetChildForms(form)).Single();
        Assert.Equal("Name", (await storage.GetTraits(maiden)).Single().Name);

        // Renaming uses the same new-form dialog, and the stored form must carry the new name.
        edit.EditFormCommand.Execute(null);
        var rename = shown.Last<NewFormMessage>().ViewModel;
        rename.FormName = "Brood mare";
        rename.SelectOkCommand.Execute(null);
        await Screens.Until(() => edit.Name == "Brood mare" && shown.Open<NewFormMessage>() == null);
        Assert.Equal("Brood mare", (await storage.LookupAsync<Form>(form.Id)).Name);
    }
}

[Collection("Program")]
public class NewRecordTests : ScreenJob
{
    public NewRecordTests(ProgramFixture program) : base(program) { }

    /// <summary>
    /// Finds a field by its trait name and casts its editor to T. A field of another type throws
    /// InvalidCastException.
    /// </summary>
    static T Field<T>(NewFormDataViewModel vm, string name) where T : TraitDataViewModel
        => (T)vm.FormTraits.Single(t => t.Trait.Name == name).TraitData;

    [Fact]
    public async Task NewRecord_EachFieldTypeSaved_SaveAndClear_DuplicateWarned()
    {
        await _program.PassLicenceGate();
        var storage = _program.Storage;
        var owner = await storage.FormWith("Owner", (Trait.New("Name", DataType.String), true));
        var ownerRecord = await storage.RecordWith(owner, StringTraitData.New("Smith"));
        var form = await storage.FormWith("Horse",
            (Trait.New("Name", DataType.String), true),
            (Trait.New("Notes", DataType.String, (int)StringValueTypes.MultilineText), false),
            (Trait.New("Age", DataType.Number), false),
            (Trait.New("Weight", DataType.Decimal), false),
            (Trait.New("Gelding", DataType.Bool), false),
            (Trait.New("Foaled", DataType.DateTime), false),
            (Trait.New("Colour", DataType.String, (int)StringValueTypes.PickList).SetSelectableValues(new[] { "Bay", "Grey", "Hnědák" }), false),
            (Trait.New("Temper", DataType.Number, (int)NumberValueTypes.Rating), false),
            (Trait.New("Checks", DataType.String, (int)StringValueTypes.Checkboxes).SetSelectableValues(new[] { "Teeth", "Hooves" }), false),
            (Trait.New("Owner", DataType.FormData, metaData: new MetaData().AddFormId(owner.Id)), false));
        // The ten traits cover each kind of field editor the test fills, including a pick list
        // with a non-ASCII value and a link to Owner.
        using var shown = new Screens.ShownScreens();
        // The single No answer goes to the first notification that offers it, which is expected to
        // be the duplicate warning at the second save.
        using var answers = new Screens.Notifications("No");
        var main = _program.Ioc.Get<MainViewModel>();

        main.Menu.First(m => m.Key == MenuItems.New).SelectedCommand.Execute(null);
        await Screens.Until(() => shown.Last<FormTypeSelectorMessage>()?.ViewModel?.ChildForms?.Any(f => f.Key.Id == form.Id) == true);
        shown.Last<FormTypeSelectorMessage>().ViewModel.ChildForms.First(f => f.Key.Id == form.Id).SelectedCommand.Execute(null);
        // There are ten fields, one for each trait given to FormWith.
        await Screens.Until(() => shown.Last<NewFormDataMessage>()?.ViewModel?.FormTraits?.Count == 10);
        var vm = shown.Last<NewFormDataMessage>().ViewModel;
        Assert.Contains(Field<PickListTraitDataViewModel>(vm, "Colour").Values, v => v.Value == "Hnědák"); // read back from storage
        // Sets one value through each field's editor. The Owner link is chosen through the search
        // dialog by searching for Smith and selecting the owner's record. The test runs this twice
        // so that the second save repeats the first.
        async Task Fill()
        {
            Field<TraitDataViewModel>(vm, "Name").DisplayValue = "Flicka";
            Field<TraitDataViewModel>(vm, "Notes").DisplayValue = "line one";
            Field<NumberTraitDataViewModel>(vm, "Age").Value = 7;
            Field<DecimalTraitDataViewModel>(vm, "Weight").Value = 450.5;
            Field<BoolTraitDataViewModel>(vm, "Gelding").IsTrue = true;
            Field<DateTimeTraitDataViewModel>(vm, "Foaled").Value = new DateTimeOffset(2018, 4, 2, 0, 0, 0, TimeSpan.Zero);
            Field<PickListTraitDataViewModel>(vm, "Colour").Values.First(v => v.Value == "Grey").IsSelected = true;
            // The rating command's parameter 4 is stored as the number 4.
            Field<RatingTraitDataViewModel>(vm, "Temper").RatingCommand.Execute(4);
            Field<MultiSelectTraitDataViewModel>(vm, "Checks").SelectableValues.First(v => v.Value == "Hooves").IsSelected = true;
            var link = Field<FormDataTraitDataViewModel>(vm, "Owner");
            link.ShowSearchDialogCommand.Execute(null);
            var dialog = shown.Last<SearchDialogMessage>().ViewModel;
            dialog.SearchText = "Smith";
            await Screens.Until(() => dialog.Search.SearchResults?.Any(r => r.FormDataId == ownerRecord.Id) == true);
            dialog.Search.Selected = dialog.Search.SearchResults.First(r => r.FormDataId == ownerRecord.Id);
        }
        await Fill();

        vm.SaveAndClearCommand.Execute(null);
        // Save and clear is done when the editor again shows all ten fields with an empty Name.
        await Screens.Until(() => vm.FormTraits?.Count == 10 && string.IsNullOrEmpty(Field<TraitDataViewModel>(vm, "Name").DisplayValue));
        var saved = Assert.Single(await storage.GetFormData(form));
        Assert.Equal("Flicka", saved.Name);
        // Turns each stored value into a plain one: dates keep only their Date part, links become
        // the linked id, and other types are returned as they are.
        object Stored(string name) => storage.GetTraitData(vm.FormTraits.Single(t => t.Trait.Name == name).Trait, saved).Result switch
        {
            StringTraitData d => d.Value, NumberTraitData d => d.Value, DecimalTraitData d => d.Value,
            BoolTraitData d => d.Value, DateTimeTraitData d => d.Value?.Date, FormDataTraitData d => d.ValueId, var d => d
        };
        // Numbers come back as long (7L and 4L) and Weight as the double 450.5.
        Assert.Equal(new object[] { "Flicka", "line one", 7L, 450.5, true, new DateTime(2018, 4, 2), "Grey", 4L, "Hooves", ownerRecord.Id },
            new[] { "Name", "Notes", "Age", "Weight", "Gelding", "Foaled", "Colour", "Temper", "Checks", "Owner" }.Select(Stored));

        await Fill();
        vm.SaveCommand.Execute(null);
        // Saving the same values again raises the duplicate warning. After a short wait there must
        // still be one record, since the warning was answered No.
        await Screens.Until(() => answers.Any(n => n.Caption == "Duplicate Entry Found"));
        await Task.Delay(300);
        Assert.Single(await storage.GetFormData(form));
        vm.CancelCommand.Execute(null);
        shown.Last<FormTypeSelectorMessage>().Hide();
        main.Cleanup();
    }
}

[Collection("Program")]
public class RecordScreenTests : ScreenJob
{
    public RecordScreenTests(ProgramFixture program) : base(program) { }

    [Fact]
    public async Task RecordScreen_EditSaved_DeleteRefusedWhileRelatedDataExists()
    {
        await _program.PassLicenceGate();
        var storage = _program.Storage;
        var owner = await storage.FormWith("Owner", (Trait.New("Name", DataType.String), true));
        var record = await storage.RecordWith(owner, StringTraitData.New("Jones"));
        var other = await storage.RecordWith(owner, StringTraitData.New("Jones Jr"));
        // Jones Jr gets a hash from its name, so renaming Jones to Jones Jr on screen is
        // recognised as a possible duplicate.
        other.Hash = new[] { ((await storage.GetFormTraits(owner)).Single(), (TraitData)StringTraitData.New("Jones Jr")) }.GenerateFormDataHash(storage, owner.Name);
        await storage.Update(other);
        var horse = await storage.FormWith("Horse", (Trait.New("Name", DataType.String), true),
            (Trait.New("Owner", DataType.FormData, metaData: new MetaData().AddFormId(owner.Id)), false));
        // Blaze links to Jones, which is the related data that blocks the deletion below.
        await storage.RecordWith(horse, StringTraitData.New("Blaze"), new FormDataTraitData { Value = record });
        // Ok goes to the first notification offering it, expected to be the duplicate warning.
        // Delete goes to the delete prompt.
        using var answers = new Screens.Notifications("Ok", "Delete");
        using var shown = new Screens.ShownScreens();
        record.Form = owner;

        var screen = new FormDataMessage(record);
        screen.Show();
        var vm = screen.ViewModel;
        vm.ShowEdit = true;
        // The editor is ready once its one field shows the stored name, Jones.
        await Screens.Until(() => vm.EditFormDataViewModel.FormTraits?.Count == 1 && vm.EditFormDataViewModel.FormTraits[0].TraitData.DisplayValue == "Jones");
        vm.EditFormDataViewModel.FormTraits.Single(t => t.Trait.Name == "Name").TraitData.DisplayValue = "Jones Jr";
        vm.SaveCommand.Execute(null);
        await shown.Loaded(); // the save runs behind a progress dialog
        // Read from the table: the lookup cache may still hold this test's own copy of the record.
        await Screens.Until(() => storage.GetFormData(owner).Result.Any(r => r.Id == record.Id && r.Name == "Jones Jr"));
        // Saving returns the screen from edit mode even though a possible duplicate was reported.
        Assert.Contains(answers, n => n.Caption == "Possible Duplicate Found"); // the edit equals the other Jones Jr
        Assert.False(vm.ShowEdit);

        vm.DeleteCommand.Execute(null);
        // The delete is refused with a Cannot Delete notification, the record stays in storage and
        // the screen isn't marked as deleted.
        await Screens.Until(() => answers.Any(n => n.Caption == "Cannot Delete"));
        Assert.NotNull(await storage.LookupAsync<FormData>(record.Id));
        Assert.False(screen.Deleted);
        screen.Hide();
    }
}

[Collection("Program")]
public class StartScreenTests : ScreenJob
{
    public StartScreenTests(ProgramFixture program) : base(program) { }

    [Fact]
    public async Task StartScreen_WorkflowPicked_DrillsDownToExamHistory_NewRecordPrefilled()
    {
        await _program.PassLicenceGate();
        var herd = await _program.Storage.Herd();
        using var shown = new Screens.ShownScreens();
        // The two answers agree to add a form to the workflow and to complete it, if the program
        // asks while the workflow is being designed.
        using var answers = new Screens.Notifications("Add workflow form", "Complete Workflow");
        var main = _program.Ioc.Get<MainViewModel>();

        var start = await main.StartWithWorkflow(shown, herd);
        Assert.Equal(new[] { herd.Owner.Id, herd.Horse.Id, herd.Exam.Id }, start.Workflow.Select(f => f.Id));

        // Selecting Adams moves Start to the Horse level, where the only item is Adams's horse
        // Comet.
        start.SelectItem(start.Items.First(i => i.Result.FormDataId == herd.Adams.Id));
        await Screens.Until(() => start.CurrentScreen?.Value.Id == herd.Horse.Id && start.Items?.Any(i => i.Result.FormDataId == herd.Comet.Id) == true);
        Assert.Single(start.Items);
        // The action button opens a new horse with Owner already set to Adams, the record selected
        // one level up.
        start.ActionButtonCommand.Execute(null);
        var newHorse = shown.Last<NewFormDataMessage>();
        await Screens.Until(() => newHorse.ViewModel?.FormTraits?.Count == 2);
        var owner = (FormDataTraitDataViewModel)newHorse.ViewModel.FormTraits.Single(t => t.Trait.Name == "Owner").TraitData;
        Assert.Equal(herd.Adams.Id, owner.SelectedFormData?.FormDataId);
        newHorse.ViewModel.CancelCommand.Execute(null);

        // After the new horse is cancelled, the Horse level again lists Comet alone. Selecting it
        // at the last level before Exam opens Comet's exam history with its one exam.
        await Screens.Until(() => start.Items?.Count() == 1);
        start.SelectItem(start.Items.Single());
        var history = shown.Last<ExamHistoryMessage>();
        Assert.Equal(herd.Comet.Id, history.SelectedAnimal.FormDataId);
        await Screens.Until(() => history.ViewModel?.ExamItems.Count == 1);
        history.Hide();

        // At a new start the storage initialises again for the clinic, and Start keeps the designed workflow.
        var auth = _program.Ioc.Get<Secretariat.Core.Auth.IAuthenticationController>();
        await auth.LogoutAsync();
        await auth.LoginAsync("Clinic", "vet", "secret");
        await _program.Storage.EnsureInit();
        main.Menu.First(m => m.Key == MenuItems.Start).SelectedCommand.Execute(null);
        // Start must come back with the same workflow after the login.
        await Screens.Until(() => shown.Last<StartScreenMessage>().ViewModel?.Workflow?.Select(f => f.Id).SequenceEqual(start.Workflow.Select(f => f.Id)) == true);
        // No form picker is open, so the workflow was kept rather than asked for again.
        Assert.Null(shown.Open<FormTypeSelectorMessage>());
        shown.Last<StartScreenMessage>().Hide();
        main.Cleanup();
    }
}

[Collection("Program")]
public class SearchTests : ScreenJob
{
    public SearchTests(ProgramFixture program) : base(program) { }

    /// <summary>
    /// Returns an empty array while there are no results yet, so the waits can compare before the
    /// first search ends.
    /// </summary>
    static string[] Names(SearchViewModel search) => search.SearchResults?.Select(r => r.FormDataName).ToArray() ?? new string[0];

    [Fact]
    public async Task Search_FieldFilterSortSavedFilter_MultiSelectDelete()
    {
        await _program.PassLicenceGate();
        var storage = _program.Storage;
        var age = Trait.New("Age", DataType.Number);
        var form = await storage.FormWith("Mare", (Trait.New("Name", DataType.String), true), (age, false));
        var day = 0;
        foreach (var (name, years) in new[] { ("Alpha", 3L), ("Bravo", 9L), ("Charlie", 12L) })
        {
            var record = await storage.RecordWith(form, StringTraitData.New(name), new NumberTraitData { Value = years });
            // The created dates are 9, 8 and 7 days ago for Alpha, Bravo and Charlie, so Charlie
            // is the newest created record.
            record.LocalCreated = DateTimeOffset.Now.AddDays(++day - 10);
            await storage.Update(record);
        }
        using var shown = new Screens.ShownScreens();
        using var answers = new Screens.Notifications("Delete");
        var main = _program.Ioc.Get<MainViewModel>();

        main.Menu.First(m => m.Key == MenuItems.Search).SelectedCommand.Execute(null);
        var search = shown.Last<SearchScreenMessage>().ViewModel.Search;
        search.ShowFilterOptionsCommand.Execute(null);
        var filters = search.FilterOptions;
        await Screens.Until(() => filters.FormFilterOptions?.Any(f => f.Form.Id == form.Id) == true);
        // Filtering on the form lists its three records and nothing from other tests' forms.
        await filters.FormFilterOptions.First(f => f.Form.Id == form.Id).SelectAsync();
        await Screens.Until(() => Names(search).OrderBy(n => n).SequenceEqual(new[] { "Alpha", "Bravo", "Charlie" }));

        // Jumping to "A" lists the names that start with it (Bravo and Charlie only hold an "a"); again clears it.
        MenuItem<char> jump = null;
        await Screens.Until(() => (jump = search.JumpToItems.FirstOrDefault(j => j.Key == 'A')) != null); // the letters follow the results
        jump.SelectedCommand.Execute(null);
        await Screens.Until(() => Names(search).SequenceEqual(new[] { "Alpha" }));
        jump.SelectedCommand.Execute(null);
        await Screens.Until(() => Names(search).Length == 3);

        var fields = filters.FilterOptions.OfType<TraitFilterGroup>().Single(g => g.Form.Id == form.Id);
        fields.SelectedCommand.Execute(null);
        // The field group lists both fields of the form, Name and Age.
        await Screens.Until(() => fields.Children?.Count == 2);
        fields.Children.OfType<TraitFilterOption>().Single(t => t.FormTrait.TraitId == age.Id).SelectedCommand.Execute(null);
        // A minimum of 5 on Age drops Alpha (3) and keeps Bravo (9) and Charlie (12).
        var editor = shown.Last<TraitFilterMessage>().ViewModel;
        ((NumberTraitFilterControl)editor.FilterControl).MinValue = 5;
        editor.ApplyCommand.Execute(null);
        await Screens.Until(() => Names(search).OrderBy(n => n).SequenceEqual(new[] { "Bravo", "Charlie" }));

        // After Created is chosen as the sort option and then tapped in the sort menu, the
        // expected order is newest created first: Charlie, then Bravo.
        search.SelectSortOption(SortOption.Created);
        await Screens.Until(() => !search.Searching);
        search.SortOptions.Single(o => o.Key == SortOption.Created).SelectedCommand.Execute(null);
        await Screens.Until(() => Names(search).SequenceEqual(new[] { "Charlie", "Bravo" }));

        // The saved filter holds the field filter and sort option that are in use at this point.
        filters.SaveFilterCommand.Execute(null);
        var save = shown.Last<SaveFilterMessage>().ViewModel;
        save.FilterName = Screens.Unique("Older mares");
        save.SaveCommand.Execute(null);
        await Screens.Until(() => search.QuickFilters.Any(q => q.Text == save.FilterName));

        var again = new SearchScreenMessage();
        again.Show();
        var reopened = again.ViewModel.Search;
        // A new search screen runs its first search, waited for by blocking. The quick filter
        // saved above must then appear in its list.
        reopened.RunSearchAsync().Wait();
        await Screens.Until(() => reopened.QuickFilters.Any(q => q.Text == save.FilterName));
        reopened.QuickFilters.First(q => q.Text == save.FilterName).SelectedCommand.Execute(null);
        // Choosing the quick filter brings back the same query, with the same two names in the
        // same order.
        await Screens.Until(() => Names(reopened).SequenceEqual(new[] { "Charlie", "Bravo" }));

        // Every result is selected and deleted through the multi-select menu, with the Delete
        // answer confirming. Only Alpha, which the filter left out, remains stored.
        foreach (var result in reopened.SearchResults) result.IsSelected = true;
        reopened.SelectionViewModel.SelectedMenuItems.First(m => m.Key == FormDataMultiSelectViewModel.MenuItems.Delete).SelectedCommand.Execute(null);
        await Screens.Until(() => !Names(reopened).Any());
        Assert.Equal(new[] { "Alpha" }, (await storage.GetFormData(form)).Select(r => r.Name));
        again.Hide();
        main.Cleanup();
    }
}

[Collection("Program")]
public class ExamHistoryTests : ScreenJob
{
    public ExamHistoryTests(ProgramFixture program) : base(program) { }

    [Fact]
    public async Task ExamHistory_TableForExamType_NewExamSaved_ExamOpened()
    {
        await _program.PassLicenceGate();
        var storage = _program.Storage;
        // Without exam types the floated exam sits on Exam itself, so Exam is the only exam type
        // listed.
        var herd = await storage.Herd(examTypes: false);
        // The workflow is set to Owner, Horse, Exam on the app data, but only when that object
        // exists.
        if (Secretariat.Core.AppDataObjects.Current != null)
            Secretariat.Core.AppDataObjects.Current.StartScreenWorkflow = new[] { herd.Owner.Id, herd.Horse.Id, herd.Exam.Id };
        using var shown = new Screens.ShownScreens();

        // The history opens for Comet as a Horse search result.
        var history = new ExamHistoryMessage(FormDataSearchResult.Create(herd.Horse, herd.Comet, storage));
        history.Show();
        var vm = history.ViewModel;
        await Screens.Until(() => vm.ExamItems.Count == 1);
        Assert.Equal(herd.Exam.Id, Assert.Single(vm.ExamTypes).Key.Id);
        Assert.Equal("Comet History", vm.Header);
        Assert.Contains("Floated", vm.ExamItems[0].Row);

        vm.CreateNewExamCommand.Execute(null);
        await Screens.Until(() => shown.Last<NewFormDataMessage>()?.ViewModel?.FormTraits?.Count == 2);
        var exam = shown.Last<NewFormDataMessage>().ViewModel;
        // The new exam's Horse link is already set to Comet, the animal the history is showing.
        Assert.Equal(herd.Comet.Id, ((FormDataTraitDataViewModel)exam.FormTraits.Single(t => t.Trait.Name == "Horse").TraitData).SelectedFormData?.FormDataId);
        exam.FormTraits.Single(t => t.Trait.Name == "Findings").TraitData.DisplayValue = "Sound";
        exam.SaveCommand.Execute(null);
        // The new exam, with findings Sound, is listed first, ahead of the floated one.
        await Screens.Until(() => vm.ExamItems.Count == 2 && vm.ExamItems[0].Result.FormData.Name == "Sound");

        vm.SelectExam(vm.ExamItems[0]);
        // Selecting an exam opens it in the record editor in edit mode, showing its stored
        // findings.
        await Screens.Until(() => shown.Last<NewFormDataMessage>() is { IsEdit: true } edit
            && edit.ViewModel?.FormTraits?.Any(t => t.TraitData.DisplayValue == "Sound") == true);
        shown.Last<NewFormDataMessage>().ViewModel.CancelCommand.Execute(null);
        history.Hide();
    }
}

[Collection("Program")]
public class QuickReportTests : ScreenJob
{
    public QuickReportTests(ProgramFixture program) : base(program) { }

    [Fact]
    public async Task QuickReport_OneRecordTable_AndCombinedTableForSeveral()
    {
        await _program.PassLicenceGate();
        var storage = _program.Storage;
        var herd = await storage.Herd();
        // Blaze is a second horse of Adams with one Lameness exam, so the two horses have exams of
        // different types.
        var blaze = await storage.RecordWith(herd.Horse, StringTraitData.New("Blaze"), new FormDataTraitData { Value = herd.Adams });
        await storage.RecordWith(herd.Lameness, StringTraitData.New("Lame left fore"), new FormDataTraitData { Value = blaze });
        using var shown = new Screens.ShownScreens();
        var main = _program.Ioc.Get<MainViewModel>();

        main.Menu.First(m => m.Key == MenuItems.Reports).SelectedCommand.Execute(null);
        // With exam types, Horse has no sub-types, so Pick accepts it with its first tap.
        await shown.Pick(herd.Horse);
        await Screens.Until(() => shown.Last<GenerateQuickReportMessage>()?.ViewModel?.FormDataSelectorViewModel?.TraitData != null);
        var report = shown.Last<GenerateQuickReportMessage>().ViewModel;
        var all = Assert.Single(await report.GetReportGenerator().FetchData()); // no horse chosen: every horse
        Assert.Equal(new[] { "Blaze", "Comet" }, all.RowData.Select(r => r.Result.FormDataName).OrderBy(n => n));
        ((FormDataTraitDataViewModel)report.FormDataSelectorViewModel.TraitData).SelectedFormData = FormDataSearchResult.Create(herd.Horse, herd.Comet, storage);
        // Once Comet is chosen, the report generator is a ReportDataGenerator with a single Dental
        // table that holds the floated exam.
        var single = report.GetReportGenerator();
        Assert.IsType<ReportDataGenerator>(single);
        var table = Assert.Single(await single.FetchData());
        Assert.Equal(herd.Dental.Id, table.TableType.Id);
        Assert.Contains("Floated", Assert.Single(table.RowData).Row);

        // Several horses together give a CombinedReportDataGenerator with one table per exam type:
        // Dental holding Comet's exam and Lameness holding Blaze's.
        var several = new GenerateQuickReportMessage(new[] { herd.Comet, blaze }.Select(h => FormDataSearchResult.Create(herd.Horse, h, storage)).ToList(),
            ReportGenerationPath.CreateDefaultReport(herd.Horse)) { ReportType = herd.Horse };
        several.Show();
        var combined = several.ViewModel.GetReportGenerator();
        Assert.IsType<CombinedReportDataGenerator>(combined);
        var rows = (await combined.FetchData()).ToDictionary(t => t.TableType.Id, t => t.RowData.Select(r => r.Result.FormDataName).ToArray());
        Assert.Equal(new[] { "Floated" }, rows[herd.Dental.Id]);
        Assert.Equal(new[] { "Lame left fore" }, rows[herd.Lameness.Id]);
        several.Hide();
        // The report screen opened from the menu is hidden too, so no report screens are left open
        // for later tests.
        shown.Last<GenerateQuickReportMessage>().Hide();
        main.Cleanup();
    }
}
