/*
 * Drives the settings screen, whose Menu switches between the fixed top-level SettingsMenu and a
 * generated list of root forms. Choosing Edit Forms loads the root forms once into _rootForms on a
 * background task, then shows them as the menu. Choosing a form opens the form editor. A sign-in
 * is required first unless there is no active tenant or the active tenant matches the static
 * tenant recorded by an earlier successful sign-in. The editor hides this screen and shows it
 * again when it closes, copying any colour change back to the menu item and the cached form.
 * OnLoad must run first, because Close and the editor's return use the stored Message.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Auth;
using Secretariat.Core.Data;
using Secretariat.Core.Model;
using Secretariat.Shared.Model;

namespace Secretariat.Core.ViewModel
{
    public class SettingsMenuViewModel : ScreenViewModel<SettingsMenuMessage>
    {
        private readonly IAuthenticationController _authController;
        private readonly ICylefenLicenseManager LicenseManager;
        private readonly ISynchronizationController _synchronizationController;

        /// <summary>
        /// This field is static, so an edit-forms sign-in stays recorded across every instance of
        /// this view model. It holds the tenant that last passed that check.
        /// </summary>
        private static Tenant _authenticatedEditForms;
        private RelayCommand _closeCommand;
        private string _headerText;

        private IReadOnlyList<MenuItem> _menu;
        /// <summary>
        /// This caches the root forms across Edit Forms visits; null forces a reload from storage.
        /// </summary>
        private IEnumerable<Form> _rootForms;

        public SettingsMenuViewModel(IAuthenticationController authController, ISynchronizationController synchronizationController,
            IApplication app, IDataStorage storage, ILogger logger, ICylefenLicenseManager licenseManager, IAppSettings settings)
        {
            App = app;
            Storage = storage;
            Logger = logger;
            LicenseManager = licenseManager;
            Settings = settings;
            _authController = authController;
            _synchronizationController = synchronizationController;

            // Menu is compared to this list by reference to tell the top level from the forms
            // submenu.
            SettingsMenu = new List<MenuItem>
            {
                new MenuItem(ShowEditForms, "Edit Forms", AppIcon.Customize)
                {
                    Color = "#00BCD4",
                },
                new MenuItem(ShowImportScreen, "Import", AppIcon.Import) {Color = "#FB8C00"},
                new MenuItem(ShowAboutScreen, "About", AppIcon.About)
                {
                    Color = "#673AB7",
                    Description = App.Version
                },
                new MenuItem(ShowCloudSetup, "Cloud", AppIcon.CloudSettings) {Color = "#03A9F4"}
            };


            Menu = SettingsMenu;
        }

        public IApplication App { get; }
        public IDataStorage Storage { get; }
        public ILogger Logger { get; }
        public IAppSettings Settings { get; }

        public IReadOnlyList<MenuItem> Menu
        {
            get => _menu;
            set
            {
                // Set returns true only when the value actually changes. The header goes back to
                // "Settings" only on a change that returns to the top-level list.
                if (Set(ref _menu, value) && Equals(value, SettingsMenu))
                    HeaderText = "Settings";
            }
        }

        public RelayCommand CloseCommand => _closeCommand ?? (_closeCommand = new RelayCommand(Close));
        public List<MenuItem> SettingsMenu { get; }

        public SettingsMenuMessage Message { get; private set; }

        public string HeaderText
        {
            get => _headerText;
            set => Set(ref _headerText, value);
        }

        private void Close()
        {
            // From the forms submenu, Close returns to the top-level list; only at the top level
            // does it hide the screen.
            if (!Equals(Menu, SettingsMenu))
            {
                Menu = SettingsMenu;
                return;
            }

            Message?.Hide();
        }

        private void Logout()
        {
            Logger.Info("Logging out of cloud");
            // The logout task is not awaited, so the toast and the settings save happen right
            // away.
            _authController.LogoutAsync();
            ToastNotification.SendSuccess("Logged out. We recommend restarting the Cylefen application.", "Logged out");
            Settings.SkipLogin = false;
            Settings.Save();
        }

        private void ShowAboutScreen(MenuItem obj)
        {
            var about = new AboutMessage();
            about.Show();
        }


        private async void ShowEditForms(MenuItem obj)
        {
            var working = WorkingMessage.Send("ShowEditForms");
            var menu = new List<MenuItem>();

            // puts these in the stack in the order they should appear
            try
            {
                // The list is filled on a background thread and assigned to Menu only after the
                // await. The screen therefore switches only when loading succeeded.
                await Task.Run(async () =>
                {
                    if (_rootForms == null)
                        _rootForms = await Storage.GetRootForms();
                    
                    foreach(var form in _rootForms)
                    {
                        var menuItem = new MenuItem<Form>(ShowEditForm, form, form.Name, ReservedForms.GetIcon(form)) { Description = form.Description };
                        if (form.Color != null)
                            menuItem.Color = form.Color;
                        // Inserting at index 0 reverses the stored order, e.g. forms A, B, C
                        // appear as C, B, A.
                        menu.Insert(0,menuItem);
                    }
                });
            }
            catch (Exception e)
            {
                // A failed read is logged and the menu stays as it was.
                Logger.Error(e.Message, e);
                // The finally block still hides the working indicator on this early return.
                return;
            }
            finally
            {
                working.Hide();
            }
            HeaderText = "Edit Forms";
            Menu = menu;
        }

        private void ShowEditForm(MenuItem<Form> selected)
        {
            // With no active tenant there is nothing to re-authenticate against, so the editor
            // opens directly.
            if (_authController.ActiveTenant == null)
            {
                ShowEditFormAfterAuthentication(selected);
                return;

            }
            // This is a reference comparison, so only the very tenant object recorded by the last
            // sign-in skips the prompt.
            if (_authenticatedEditForms == _authController.ActiveTenant)
            {
                Logger.Info($"Edit form '{selected.Text}' allowed as user previously authenticated");
                // we have multiple clinics, and the tenant is the same as the user we already authenticated like
                ShowEditFormAfterAuthentication(selected);
                return;
            }

            Logger.Info("Requiring user to re-sign in to edit forms");
            // The tenant is captured before sign-in so the Hidden handler can detect that the user
            // signed in as a different tenant.
            var tenant = _authController.ActiveTenant;
            var login = new LoginScreenMessage { LoginOnly = true, Username = _authController.ActiveTenant?.Name };
            login.Hidden += (s, a) =>
            {
                if (login.Result != true)
                {
                    Logger.Warn("Login failed.  Edit forms will not be shown");
                    return;
                }

                _authenticatedEditForms = _authController.ActiveTenant;
                // After a tenant change, the selected form comes from the previous tenant's list.
                // The forms list is rebuilt instead of opening that form.
                if (tenant != _authController.ActiveTenant)
                {
                    _rootForms = null; // cause a refresh of forms under the new tenant
                    ShowEditForms(null);
                }
                else
                    ShowEditFormAfterAuthentication(selected);
            };

            login.Show();
        }

        private void ShowEditFormAfterAuthentication(MenuItem<Form> selected)
        {
            Message?.Hide();

            // selected.Key is the Form that the editor works on.
            var form = new EditFormMessage(selected.Key);
            form.Hidden += (sender, args) =>
            {
                // Closing the editor shows the settings screen again, which relies on OnLoad
                // having stored Message.
                Message.Show();

                // The colour is copied back to the menu item and to the cached form with the same
                // Id, so a later rebuild of the forms list shows the edited colour.
                if (selected.Color != selected.Key.Color)
                {
                    selected.Color = selected.Key.Color;

                    if (_rootForms != null)
                    {
                        foreach (var rootForm in _rootForms)
                        {
                            if (rootForm.Id == selected.Key.Id)
                            {
                                rootForm.Color = selected.Key.Color;
                                break;
                            }
                        }
                    }
                }
            };
            form.Show();
        }

        private void ShowImportScreen(MenuItem obj)
        {
            var import = new ImportMessage();
            import.Show();
        }


        private void ShowCloudSetup(MenuItem obj)
        {
            if (_authController.IsAuthenticated)
            {
                // A signed-in user gets a notification with Sync, Log out and Cancel actions in
                // place of the login screen.
                UserNotification.SendNormal($"Currently logged in as   \n  Clinic Name: {_authController.ActiveTenant?.Name}\n  Vet user: {_authController.ActiveUser?.Username}",
                    "Cloud Setup",
                    UserNotificationAction.ForAction(ForceSync, "Sync"),
                    UserNotificationAction.ForAction(Logout, "Log out"),
                    UserNotificationAction.NoOp("Cancel"));
                return;
            }

            // Either the cloud-access flag or a "cloud" attribute on the licence lets the user go
            // on to the login screen.
            if (!LicenseManager.HasCloudAccess && !LicenseManager.HasAttribute("cloud"))
            {
                UserNotification.SendWarning(
                    $"Cylefen Cloud is not currently included in your subscription.{Environment.NewLine}For details, please contact Customer Support at (555) 010-0199.",
                    "Cloud Services Disabled");
                return;
            }

            new LoginScreenMessage {ShowLoginScreen = true}.Show();
        }

        private async void ForceSync()
        {
            // Synchronisation runs only with cloud access; failures are logged, and the progress
            // message is hidden either way.
            if (LicenseManager.HasCloudAccess)
            {
                var message = ProgressMessage.Show("Synchronizing Data", true);
                try
                {
                    await Task.Run(async () =>
                    {
                        await _synchronizationController.SynchronizeAsync();
                    });
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message, e);
                }
                finally
                {
                    message.Hide();
                }
                message = null;
            }
        }

        /// <summary>
        /// The message is stored so Close and the editor's return can hide and show this screen.
        /// </summary>
        public override void OnLoad(SettingsMenuMessage message)
        {
            Message = message;
        }
    }
}
