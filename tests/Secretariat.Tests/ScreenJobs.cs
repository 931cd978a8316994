using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Secretariat.Core.Model;
using Secretariat.Core.ViewModel;
using Xunit;

namespace ScreenJobViews
{
    // Views the WPF program finds by name for each screen (XViewModel -> XView).
    public class HomeScreenView : IView { public object DataContext { get; set; } }
    public class LicenseInfoView : IView { public object DataContext { get; set; } }
    public class UserNotificationView : IView { public object DataContext { get; set; } }
    public class SettingsMenuView : IView { public object DataContext { get; set; } }
    public class LoginScreenView : IView { public object DataContext { get; set; } }
    public class EditFormView : IView { public object DataContext { get; set; } }
    public class NewTraitView : IView { public object DataContext { get; set; } }
    public class EditFormTraitScreenView : IView { public object DataContext { get; set; } }
    public class NewFormView : IView { public object DataContext { get; set; } }
}

// Shared steps for the screen jobs: views by name, the licence gate, waiting and notifications.
static class Screens
{
    public static void UseTestViews(this ProgramFixture program)
    {
        var views = program.Ioc.Get<IViewPresenter>().ViewAssemblies;
        var name = typeof(Screens).Assembly.GetName().Name;
        if (!views.Contains(name)) views.Add(name);
        program.Ioc.Get<IViewModelLocator>(); // MainWindow's MainViewModel creates it at start
    }

    public static async Task PassLicenceGate(this ProgramFixture program, params string[] attributes)
    {
        program.Licence.Accept(attributes);
        var licence = program.Ioc.Get<ICylefenLicenseManager>();
        await licence.Validate();
        Assert.True(licence.IsValid);
    }

    public static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N").Substring(0, 6);

    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    // Records every screen shown while the returned list is alive (dispose to stop).
    public sealed class ShownScreens : List<ScreenChangeMessage>, IDisposable
    {
        public ShownScreens() => ScreenChangerHub.ShowScreenRequested += OnShow;
        void OnShow(object sender, ScreenRequest e) => Add(e.Message);
        public T Last<T>() => this.OfType<T>().LastOrDefault();
        public void Dispose() => ScreenChangerHub.ShowScreenRequested -= OnShow;
    }

    // Records user notifications and answers each with the first action whose text is in `answers`.
    public sealed class Notifications : List<UserNotification>, IDisposable
    {
        readonly string[] _answers;
        public Notifications(params string[] answers)
        {
            _answers = answers;
            NotificationHub.UserNotificationRequest += OnNotification;
        }
        void OnNotification(object sender, NotificationEventArgs<UserNotification> e)
        {
            Add(e.Notification);
            var action = e.Notification.Actions.FirstOrDefault(a => _answers.Contains(a.ActionMessage));
            if (action != null) Task.Run(() => action.Action.Execute(null));
        }
        public void Dispose() => NotificationHub.UserNotificationRequest -= OnNotification;
    }
}

[Collection("Program")]
public class MainViewModelTests
{
    readonly ProgramFixture _program;

    public MainViewModelTests(ProgramFixture program)
    {
        _program = program;
        program.UseTestViews();
    }

    [Fact]
    public async Task LoadAsync_LicenceRefused_StopsAtActivationScreen()
    {
        _program.Licence.Refuse();
        using var shown = new Screens.ShownScreens();
        var main = _program.Ioc.Get<MainViewModel>();

        await main.LoadAsync();

        Assert.False(_program.Ioc.Get<ICylefenLicenseManager>().IsValid);
        Assert.IsType<LicenseInfoScreenMessage>(shown.Last());
        Assert.IsType<LicenseInfoViewModel>(_program.Ioc.Get<IViewHost>().CurrentRequest.ViewModel);
        Assert.DoesNotContain(shown, m => m is LoginScreenMessage);
        shown.Last().Hide();
        main.Cleanup();
    }
}

[Collection("Program")]
public class FormDesignTests
{
    readonly ProgramFixture _program;

    public FormDesignTests(ProgramFixture program)
    {
        _program = program;
        program.UseTestViews();
    }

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
        using var shown = new Screens.ShownScreens();
        using var answers = new Screens.Notifications("Delete");

        var settings = new SettingsMenuMessage();
        settings.Show();
        settings.ViewModel.SettingsMenu.First(m => m.Text == "Edit Forms").SelectedCommand.Execute(null);
        await Screens.Until(() => settings.ViewModel.Menu.OfType<MenuItem<Form>>().Any(i => i.Key.Id == form.Id));
        settings.ViewModel.Menu.OfType<MenuItem<Form>>().First(i => i.Key.Id == form.Id).SelectedCommand.Execute(null);
        var login = shown.Last<LoginScreenMessage>();
        if (login != null)
        {
            login.ViewModel.Password = "secret";
            login.ViewModel.SubmitCommand.Execute(null);
        }
        await Screens.Until(() => shown.Last<EditFormMessage>()?.ViewModel?.FormTraits?.Count == 1);
        var edit = shown.Last<EditFormMessage>().ViewModel;

        edit.AddFieldCommand.Execute(null);
        var add = shown.Last<NewTraitMessage>().ViewModel;
        add.TraitName = "Age";
        add.NavigateNextCommand.Execute(null);
        add.SelectedTraitDataType = add.TraitDataTypes.First(t => t.DataType == DataType.Number && t.ValueType == (int)NumberValueTypes.Default);
        add.NavigateNextCommand.Execute(null);
        add.EditControls.OfType<NumericMetaDataBase>().Single(c => c.Type == NumericMetaDataBase.MetaType.Min).Value = 0;
        add.EditControls.OfType<NumericMetaDataBase>().Single(c => c.Type == NumericMetaDataBase.MetaType.Max).Value = 30;
        add.SelectOkCommand.Execute(null);
        await Screens.Until(() => edit.FormTraits.Count == 2);
        var age = edit.FormTraits.Single(r => r.Trait.Name == "Age");
        Assert.Equal(30, ReservedMetaData.GetNumericMetaData(age.FormTrait).MaxValue);

        age.MenuItems.First(m => m.Text == "Edit").SelectedCommand.Execute(null);
        var fieldSettings = shown.Last<EditFormTraitMessage>().ViewModel;
        fieldSettings.Name = "Age (years)";
        fieldSettings.EditControls.OfType<NumericMetaDataBase>().Single(c => c.Type == NumericMetaDataBase.MetaType.Max).Value = 40;
        fieldSettings.SaveCommand.Execute(null);
        age.MenuItems.First(m => m.Text == "Make required").SelectedCommand.Execute(null);
        age.MenuItems.First(m => m.Text == "Move Top").SelectedCommand.Execute(null);
        await Task.Delay(2000);
        Console.WriteLine("DBG " + string.Join(",", edit.FormTraits.Select(r => r.Name + ":" + r.FormTrait.SortOrder + ":" + r.FormTrait.FormId + ":" + r.FormTrait.Required)));
        try { await edit.SortFormTraits(); } catch (Exception e) { Console.WriteLine("DBG " + e); }
        await Screens.Until(() => edit.FormTraits[0] == age);
        FormTrait Stored() => storage.GetFormTraits(form).Result.Single(f => f.TraitId == age.Trait.Id);
        await Screens.Until(() => Stored().Required && Stored().GetTraitName() == "Age (years)" && Stored().SortOrder == 0);
        Assert.Equal(40, ReservedMetaData.GetNumericMetaData(Stored()).MaxValue);

        age.MenuItems.First(m => m.Text == "Delete").SelectedCommand.Execute(null);
        await Screens.Until(() => edit.FormTraits.Count == 1);
        Assert.Single(await storage.GetFormTraits(form));

        edit.NewChildFormCommand.Execute(null);
        var child = shown.Last<NewFormMessage>().ViewModel;
        child.FormName = "Maiden";
        child.SelectOkCommand.Execute(null);
        await Screens.Until(() => edit.ChildForms.Any(c => c.Text == "Maiden"));
        var maiden = (await storage.GetChildForms(form)).Single();
        Assert.Equal("Name", (await storage.GetTraits(maiden)).Single().Name);

        edit.EditFormCommand.Execute(null);
        var rename = shown.Last<NewFormMessage>().ViewModel;
        rename.FormName = "Brood mare";
        rename.SelectOkCommand.Execute(null);
        await Screens.Until(() => edit.Name == "Brood mare");
        Assert.Equal("Brood mare", (await storage.LookupAsync<Form>(form.Id)).Name);
    }
}
