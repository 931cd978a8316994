/*
 * Runs the application shell. It builds the side menu, opens screens by showing message objects,
 * and keeps the Title, back command and menu command in step with the view host. It also runs the
 * startup chain: license check, activation, EULA, registration, cloud login and database load. The
 * constructor subscribes to view host events and messenger messages, and these handlers refresh
 * bindings through InvalidateBack and RaisePropertyChanged. LoadAsync starts the startup chain,
 * and each later step runs from the Hidden event of the screen message shown before it. Background
 * work goes through Task.Run, and UI updates are posted with BeginInvokeOnUI.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Microsoft.WindowsAzure.MobileServices;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Auth;
using Secretariat.Core.Data;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Shell view model that owns the menu and the navigation state around whichever screen the
    /// view host currently displays.
    /// </summary>
    public class MainViewModel : GalaSoft.MvvmLight.ViewModelBase
    {
        private readonly IApplication _application;
        private readonly ICommandManager _commandManager;
        private readonly IAuthenticationController _authController;
        private readonly ISynchronizationController _syncController;
        private readonly ILogger _logger;
        private readonly IViewHost _viewHost;
        public IDataStorage Storage { get; }
        public IAppSettings Settings { get; }
        public ICylefenLicenseManager LicenseManager { get; }

        private HomeScreenMessage _homeScreenMessage;
        /// <summary>
        /// Items are only pushed and peeked in this class. A selection equal to the item on top of
        /// the stack is not pushed again.
        /// </summary>
        private readonly Stack<IMenuItem> _selectedMenuItems = new Stack<IMenuItem>();
        private bool _isMenuVisible;
        private bool _isMoreOptionsVisible;
        private bool _isWorking;
        /// <summary>
        /// Created lazily by NavigatBackCommand. InvalidateBack checks it for null to know whether
        /// any binding has asked for the command yet.
        /// </summary>
        private GalaSoft.MvvmLight.Command.RelayCommand _navigateBackCommand;
        private IMenuItem _selectedMenuItem;
        private GalaSoft.MvvmLight.Command.RelayCommand _showMainMenuCommand;
        /// <summary>
        /// Used by Title only when the view host supplies no title of its own that differs from the
        /// application title.
        /// </summary>
        private string _overideTitle;


        public ObservableCollection<IMenuItem<MenuItems>> Menu { get; } =
            new ObservableCollection<IMenuItem<MenuItems>>();


        /// <summary>
        /// ToastViewModel is resolved from the locator's kernel rather than injected. The three
        /// view host subscriptions made here are removed in Cleanup. The messenger registrations
        /// are removed by the base Cleanup of ViewModelBase.
        /// </summary>
        public MainViewModel(IViewHost viewHost, IApplication application,
            IViewModelLocator locator,
            ICommandManager commandManager, IAuthenticationController authController,
            ISynchronizationController syncController,
            IDataStorage storage, IAppSettings settings, ILogger logger,
            ICylefenLicenseManager licenseManager)
        {
            Storage = storage;
            Settings = settings;
            LicenseManager = licenseManager;
            ToastViewModel = locator.GetFromKernel<ToastPanelViewModel>();
            _viewHost = viewHost;
            _application = application;
            _commandManager = commandManager;
            _authController = authController;
            _syncController = syncController;
            _logger = logger;

            _viewHost.ScreenChanged += WhenScreenChanges;
            _viewHost.InvalidateTitle += OnInvalidateTitle;
            _viewHost.NavigateBackCommand.CanExecuteChanged += OnNavigateBackCanExecuteChanged;

            MessengerInstance.Register<WorkingMessage>(this, WhenIsWorkingMessageReceived);
            MessengerInstance.Register<BackNavigationArgs>(this, OnScreenViewModelInvalidated);

            // SetupMenu ends by selecting Home, so building this view model already shows the home
            // screen.
            SetupMenu();
        }

        public IMenuItem SelectedMenuItem
        {
            get { return _selectedMenuItem; }
            set
            {
                var oldValue = _selectedMenuItem;
                // Set returns false when the value is unchanged, so selecting the current item
                // again does nothing and does not raise Title.
                if (Set(ref _selectedMenuItem, value))
                {
                    // Setting null clears the field but leaves the stack and the old item's
                    // IsSelected flag as they were.
                    if (value != null)
                    {
                        if (oldValue != null)
                            oldValue.IsSelected = false;

                        // Example: select A, set null, then select A again. Set succeeds, but Peek
                        // already returns A, so nothing is pushed and Title is not raised.
                        if (_selectedMenuItems.Count > 0)
                            if (_selectedMenuItems.Peek() == value)
                                return;

                        _selectedMenuItems.Push(value);
                        RaisePropertyChanged(() => Title);
                    }
                }
            }
        }

        public ICommand NavigatBackCommand
        {
            get
            {
                // Wraps the view host's back command. CanNavigateBack decides availability, and
                // NavigateBack also cleans the view context.
                return _navigateBackCommand ??
                       (_navigateBackCommand = new RelayCommand(NavigateBack, CanNavigateBack));
            }
        }

        /// <summary>
        /// Passes through to the view host. WhenScreenChanges raises PropertyChanged for this
        /// property so bindings read the new screen's command.
        /// </summary>
        public ICommand NavigateNextCommand
        {
            get { return _viewHost.NavigateNextCommand; }
        }

        public ICommand SelectOkCommand
        {
            get
            {
                return _viewHost.SelectOkCommand;
            }
        }

        public bool IsWorking
        {
            get { return _isWorking; }
            set
            {
                Set(ref _isWorking, value);
            }
        }

        public bool IsMoreOptionsVisible
        {
            get { return _isMoreOptionsVisible; }
            set
            {
                Set(ref _isMoreOptionsVisible, value);
            }
        }

        public string Title
        {
            get
            {
                // Precedence is the view's own title if it differs from the application title,
                // then the override, then the application title. Example: the view reports the
                // application title and the override is "Edit", so the result is "Edit".
                if (_viewHost.TryGetViewTitle(out string title))
                    if (title != _application.Title)
                        return title;

                if (!string.IsNullOrEmpty(_overideTitle))
                    return _overideTitle;

                return _application.Title;
            }
        }

        public string OverideTitle
        {
            get { return _overideTitle; }
            set
            {
                // Title depends on the override, so a change is announced for both properties.
                if (Set(ref _overideTitle, value))
                    RaisePropertyChanged(() => Title);
            }
        }

        public ICommand ShowMainMenuCommand
        {
            get
            {
                return _showMainMenuCommand ??
                       (_showMainMenuCommand = new RelayCommand(ShowMainMenu, CanShowMainMenu));
            }
        }

        public bool IsMenuVisible
        {
            get { return _isMenuVisible; }
            set
            {
                // CanNavigateBack returns false while the menu is open, so visibility changes
                // re-query the back command.
                if (Set(ref _isMenuVisible, value))
                {
                    InvalidateBack();
                }
            }
        }

        public ToastPanelViewModel ToastViewModel { get; }

        private void OnScreenViewModelInvalidated(BackNavigationArgs obj)
        {
            InvalidateBack();
        }

        private void InvalidateBack()
        {
            // Posted to the UI thread because callers include messenger and view host events. If
            // the back command has not been created yet, a global requery through the command
            // manager is used instead.
            _application.BeginInvokeOnUI(() =>
            {
                if (_navigateBackCommand != null)
                {
                    _navigateBackCommand.RaiseCanExecuteChanged();
                }
                else
                {
                    _commandManager.InvalidateRequerySuggested();
                }

                _showMainMenuCommand?.RaiseCanExecuteChanged();
            });

        }

        /// <summary>
        /// Forwards the view host command's changes, because this view model's back command
        /// delegates to it when the stack is deeper than one.
        /// </summary>
        private void OnNavigateBackCanExecuteChanged(object sender, EventArgs e)
        {
            InvalidateBack();
        }

        private void OnInvalidateTitle(object sender, EventArgs e)
        {
            RaisePropertyChanged(() => Title);
        }


        /// <summary>
        /// Adds six entries with their colours. MenuItems.About has no entry here, though
        /// SelectMenuItem can still open it by key.
        /// </summary>
        private void SetupMenu()
        {
            Menu.Add(new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Home, "Home", AppIcon.Home));
            Menu.Add(new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Start, "Start", AppIcon.Start));
            Menu.Add(new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.New, "New", AppIcon.NewMenuIcon));
            Menu.Add(new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Reports, "Reports", AppIcon.Reports));
            Menu.Add(new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Setup, "Settings", AppIcon.Setup));
            Menu.Add(new MenuItem<MenuItems>(OnMenuItemSelected, MenuItems.Search, "Search", AppIcon.Search));

            // Colours are set through the concrete MenuItem type. An entry of another IMenuItem
            // type would be skipped by OfType and keep its default colours.
            foreach (var item in Menu.OfType<MenuItem<MenuItems>>())
            {
                switch (item.Key)
                {
                    case MenuItems.Home:
                        item.Color = "#2BB673";
                        item.RollOverColor = "#1AE281";
                        item.PressedColor = "#1AE281";
                        break;
                    case MenuItems.Setup:
                        item.Color = "#FF8AF4";
                        item.RollOverColor = "#FFABFB";
                        item.PressedColor = "#FFABFB";
                        break;
                    case MenuItems.Search:
                        item.Color = "#B7D433";
                        item.RollOverColor = "#C6ED17";
                        item.PressedColor = "#C6ED17";
                        break;
                    case MenuItems.New:
                        item.Color = "#FF8500";
                        item.RollOverColor = "#FFA300";
                        item.PressedColor = "#FFA300";
                        break;
                    case MenuItems.Start:
                        item.Color = "#47C8F5";
                        item.RollOverColor = "#89E1FF";
                        item.PressedColor = "#89E1FF";
                        break;
                    case MenuItems.Reports:
                        item.Color = "#FFC520";
                        item.RollOverColor = "#FFE139";
                        item.PressedColor = "#FFE139";
                        break;
                }

            }
            // The initial selection also opens the home screen through SelectMenuItem.
            SelectMenuItem(MenuItems.Home);
        }

        /// <summary>
        /// Passed as the selection callback to every entry created in SetupMenu.
        /// </summary>
        private void OnMenuItemSelected(IMenuItem<MenuItems> item)
        {
            var key = item.Key;
            SelectMenuItem(key);
        }

        /// <summary>
        /// Marks only entries with a matching key as selected and assigns SelectedMenuItem. It
        /// closes the menu before dispatching to the screen for that key. A key with no case throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private void SelectMenuItem(MenuItems key)
        {
            foreach (var item in Menu)
            {
                if (item.Key != key)
                {
                    item.IsSelected = false;
                    continue;
                }
                item.IsSelected = true;
                SelectedMenuItem = item;
            }

            IsMenuVisible = false;
            switch (key)
            {
                case MenuItems.Home:
                    ShowHomeScreen();
                    break;
                case MenuItems.Setup:
                    ShowSettingsScreen();
                    break;
                case MenuItems.About:
                    ShowAboutScreen();
                    break;
                case MenuItems.Search:
                    ShowSearchScreen();
                    break;
                case MenuItems.New:
                    ShowNewScreen();
                    break;
                case MenuItems.Start:
                    ShowStartScreen();
                    break;
                case MenuItems.Reports:
                    // Reports has no screen of its own. It asks the home screen's view model to
                    // show reports, starts that task without awaiting it, and does nothing if the
                    // home screen message or its view model is still null.
                    _homeScreenMessage?.ViewModel?.ShowReports().DoNotAwait(_logger);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private void ShowStartScreen()
        {
            var msg = new StartScreenMessage();
            msg.Show();
        }

        /// <summary>
        /// Declared async void because it is also re-entered from a Hidden handler. After a new
        /// form's data screen closes, the method runs again, reloads root forms and reopens the
        /// type selector. The user therefore returns to the selector until they close it without
        /// choosing.
        /// </summary>
        private async void ShowNewScreen()
        {
            var loading = ProgressMessage.Show();
            // Root forms are loaded off the UI thread while the progress message is shown. If
            // loading throws, the error is logged and the progress message is hidden.
            IEnumerable<Form> forms;
            try
            {
                forms = await Task.Run(async () => await Storage.GetRootForms());
            }
            catch (Exception e)
            {
                _logger.Error(e.Message, e);
                // The finally block still hides the progress message on this early return.
                return;
            }
            finally
            {
                loading.Hide();
            }
            // The forms are materialised once before being handed to the selector message.
            var msg = new FormTypeSelectorMessage(forms.ToList());
            msg.Hidden += (sender, args) =>
            {
                if (msg.Selected != null)
                {
                    var fdMsg = new NewFormDataMessage(msg.Selected);
                    fdMsg.Hidden += (o, eventArgs) =>
                    {
                        ShowNewScreen();
                    };
                    fdMsg.Show();
                }
                else
                {
                    // Closing the selector without a choice clears SelectedMenuItem only while the
                    // New entry is the current selection.
                    if (SelectedMenuItem?.Icon == AppIcon.NewMenuIcon)
                    {
                        SelectedMenuItem = null;
                    }
                }
            };
            msg.Show();
        }

        private void ShowSearchScreen()
        {
            var msg = new SearchScreenMessage();
            msg.Show();
        }

        private void ShowAboutScreen()
        {
            var msg = new AboutMessage();
            msg.Show();
        }

        private void ShowSettingsScreen()
        {
            var msg = new SettingsMenuMessage();
            msg.Show();
        }


        /// <summary>
        /// The first call creates the home message and shows it. Later calls first ask the view
        /// host to navigate home and stop if it refuses. The message is shown only when it is not
        /// already the current request, so it is not shown twice.
        /// </summary>
        private void ShowHomeScreen()
        {
            if (_homeScreenMessage == null)
            {
                _homeScreenMessage = new HomeScreenMessage
                {
                    NewInstance = false,
                    Type = ScreenRequestType.New,
                };
            }
            else if (!_viewHost.NavigateHome())
            {
                return;
            }

            if (_viewHost.CurrentRequest?.Message != _homeScreenMessage)
                _homeScreenMessage.Show();

            CleanMainViewContext();
        }


        /// <summary>
        /// Checks run in order: an open menu blocks back navigation, and home at a stack depth of
        /// two or less blocks it. Deeper stacks defer to the view host command. Example: depth 3
        /// returns the host command's CanExecute. At depth 1 the current screen decides if its view
        /// model is an IScreenViewModel; otherwise the answer is false.
        /// </summary>
        private bool CanNavigateBack()
        {
            if (IsMenuVisible)
                return false;

            if (_viewHost.ViewStackCount <= 2 && _viewHost.CurrentRequest?.Message is HomeScreenMessage)
            {
                return false;
            }

            if (_viewHost.ViewStackCount > 1)
                return _viewHost.NavigateBackCommand.CanExecute(null);

            return ((_viewHost.CurrentRequest?.ViewModel as IScreenViewModel)?.CanNavigateBack()) ?? false;
        }

        private void NavigateBack()
        {
            _viewHost.NavigateBackCommand.Execute(null);
            // Runs after the host has popped, so the depth check in CleanMainViewContext sees the
            // new stack.
            CleanMainViewContext();
        }

        /// <summary>
        /// Cleans the CleanOnMain view context only at the root. That means a depth of one, or a
        /// depth of two or less with the home message current, which is the same home test
        /// CanNavigateBack uses.
        /// </summary>
        private void CleanMainViewContext()
        {
            if (_viewHost.ViewStackCount <= 1
                || (_viewHost.ViewStackCount <= 2 && _viewHost.CurrentRequest?.Message is HomeScreenMessage))
                ViewContextHub.CleanViewContext(this, ViewContext.CleanOnMain);
        }


        private void ShowMainMenu()
        {
            IsMenuVisible = !IsMenuVisible;
        }

        /// <summary>
        /// The menu button is disabled while the current request's message prevents navigation, or
        /// while a notification is visible.
        /// </summary>
        private bool CanShowMainMenu()
        {
            if (_viewHost.HasView)
            {
                var request = _viewHost.CurrentRequest;
                if (request != null && request.Message.IsNavigationPrevented)
                {
                    return false;
                }
            }

            if (_viewHost.IsNotificationVisible)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The flag is read from the static WorkingMessage.IsWorking; the received message serves
        /// only as the trigger.
        /// </summary>
        private void WhenIsWorkingMessageReceived(WorkingMessage msg)
        {
            IsWorking = WorkingMessage.IsWorking;
        }

        /// <summary>
        /// Posted to the UI thread. It refreshes the passthrough commands, Title and back
        /// availability, then adjusts the menu highlight for the new stack depth.
        /// </summary>
        private void WhenScreenChanges(object sender, System.EventArgs e)
        {
            _application.BeginInvokeOnUI(() =>
            {
                RaisePropertyChanged(() => NavigateNextCommand);
                RaisePropertyChanged(() => SelectOkCommand);
                RaisePropertyChanged(() => Title);

                InvalidateBack();

                //deselect rail menu icons when page is pushed
                if (_viewHost.ViewStackCount > 1 && _viewHost.CurrentRequest?.Message != _homeScreenMessage)
                {
                    foreach (var menu in Menu)
                    {
                        // Only the current selection stays highlighted, unless that selection is
                        // Home, because a pushed page now covers the home screen.
                        if (menu != SelectedMenuItem || menu.Key == MenuItems.Home)
                            menu.IsSelected = false;
                    }
                    return;
                }

                // At the root with the home message current, only Home is highlighted. At depth
                // two with home current, neither branch changes any highlight.
                if (_viewHost.ViewStackCount <= 1)
                {
                    if (_viewHost.CurrentRequest?.Message == _homeScreenMessage)
                    {
                        foreach (var menu in Menu)
                        {
                            menu.IsSelected = menu.Key == MenuItems.Home;
                        }
                    }
                    return;
                }
            });
        }

        public override void Cleanup()
        {
            // The base call unregisters messenger handlers; the view host subscriptions from the
            // constructor are removed next.
            base.Cleanup();
            _logger.Debug("Cleaning up main view model");

            _viewHost.ScreenChanged -= WhenScreenChanges;
            _viewHost.InvalidateTitle -= OnInvalidateTitle;
            _viewHost.NavigateBackCommand.CanExecuteChanged -= OnNavigateBackCanExecuteChanged;

        }

        /// <summary>
        /// Validates the license first. On failure, the deauthorized key is checked before the
        /// expiry key, so it wins when both are present. Each of these two cases offers Activate
        /// and Shutdown actions, and any other failure opens activation directly on the UI thread.
        /// An unregistered but valid license only logs a warning before cloud authentication.
        /// </summary>
        public async Task LoadAsync()
        {
            await LicenseManager.Validate();
            if (!LicenseManager.IsValid)
            {
                if (LicenseManager.Errors.ContainsKey("device_deauthorized"))
                {
                    UserNotification.SendError(
                        "This device has been deauthorized. Please Customer Support at (555) 010-0100.",
                        "License Deactivated", UserNotificationAction.ForAction(ShowActivation, "Activate"),
                        UserNotificationAction.ForAction(() => { ShutdownMessage.Send(); }, "Shutdown"));
                }
                else if (LicenseManager.Errors.ContainsKey("license_expired"))
                {
                    UserNotification.SendError(
                        @"The software license has expired. Please contact Customer Support at (555) 010-0100." +
                        Environment.NewLine + _application.Description,
                        "License Expired", UserNotificationAction.ForAction(ShowActivation, "Activate"),
                        UserNotificationAction.ForAction(() => { ShutdownMessage.Send(); }, "Shutdown"));
                }
                else
                {
                    _application.BeginInvokeOnUI(ShowActivation);
                }
                return;
            }

            _logger.Debug("License validation completed successfully");
            if (!LicenseManager.License.Registered)
            {
               _logger.Warn("License validated but is not registered");
            }

            await AuthenticateWithCloud();
        }

        /// <summary>
        /// Reopens itself on close until the license is valid, and then continues to the EULA. In
        /// test mode it skips that chain and starts storage initialisation on a background task
        /// without awaiting it.
        /// </summary>
        private void ShowActivation()
        {
            var msg = new LicenseInfoScreenMessage();
            msg.Hidden += (sender, args) =>
            {
                if (!msg.TestMode)
                {
                    if (LicenseManager.IsValid)
                        ShowEula();
                    else
                        ShowActivation();
                }
                else
                {
                    Task.Run(() =>
                    {
                        Storage.EnsureInit().DoNotAwait(_logger);
                    });
                }
            };
            msg.Show();
        }

        /// <summary>
        /// Registration follows only for an unregistered license. When the license is already
        /// registered, nothing further runs after the EULA closes.
        /// </summary>
        private void ShowEula()
        {
            var msg = new EULAMessage();
            msg.Hidden += (sender, args) =>
            {
                if (!LicenseManager.IsRegistered)
                {
                    ShowRegistration();
                }
            };
            msg.Show();
        }

        /// <summary>
        /// SkipLogin is cleared before authenticating, so a missing saved login leads to the login
        /// screen rather than the skip warning.
        /// </summary>
        private void ShowRegistration()
        {
            var msg = new RegisterMessage();
            msg.Hidden += async (sender, args) =>
            {
                Settings.SkipLogin = false;
                await AuthenticateWithCloud();
            };
            msg.Show();
        }

        /// <summary>
        /// Follows three paths. With a saved login, the database load starts in the background
        /// without being awaited, and SkipLogin is cleared and saved. Without one and without
        /// skipping, the user gets either a local-only start or the login screen. Otherwise only a
        /// warning is logged.
        /// </summary>
        private async Task AuthenticateWithCloud()
        {
            _logger.Debug("Logging into cloud");
            if (_authController.LoadSavedAuth())
            {
                _logger.Info("Using existing login for: " + _authController.ActiveTenant?.Name);
                Task.Run(async () =>
                {
                    await LoadDatabase();
                }).DoNotAwait(_logger);

                Settings.SkipLogin = false;
                Settings.Save();
            }
            else if (!Settings.SkipLogin)
            {
                // When the license is not yet loaded, this test fails and the login screen is
                // shown.
                if (LicenseManager.IsLoaded && !LicenseManager.HasCloudAccess)
                {
                    _logger.Warn("Skipping login because license does not have cloud access");
                    // Local storage is initialised before SkipLogin is saved, so a failing
                    // EnsureInit leaves the setting unchanged and shows no toast.
                    await Task.Run(async () =>
                    {
                        await Storage.EnsureInit();
                        Settings.SkipLogin = true;
                        Settings.Save();
                        ToastNotification.SendWarning("Skipping cloud login since license does not include cloud access",
                            "Skipped Cloud Login");
                    });
                }
                else
                {
                    ShowLoginScreen();
                }
            }
            else
            {
                _logger.Warn("Auto login prompt has been explicitly disabled");
            }
        }

        private void ShowLoginScreen()
        {
            // The message is built and shown on the UI thread. It is limited to login only when
            // the license lacks cloud access, and it is prefilled with the active tenant's name
            // when there is one.
            _application.BeginInvokeOnUI(() =>
            {
                var msg = new LoginScreenMessage();
                if (!LicenseManager.HasCloudAccess)
                {
                    msg.LoginOnly = true;
                }
                if (_authController.ActiveTenant?.Name != null)
                {
                    msg.Username = _authController.ActiveTenant.Name;
                    msg.ShowLoginScreen = true;
                }

                msg.Hidden += OnLoginScreenHidden;
                msg.Show();
            });
        }

        /// <summary>
        /// Async void event handler for every login screen message created here. The only case it
        /// acts on is a cancel with no active tenant, which offers offline mode. Choosing Login
        /// opens a new login message with this same handler, so cancelling again repeats the
        /// warning.
        /// </summary>
        private async void OnLoginScreenHidden(object sender, EventArgs args)
        {
            var loading = ProgressMessage.Show();

            await Task.Run(() =>
            {
                var msg = (LoginScreenMessage) sender;
                if (msg.Cancelled && _authController.ActiveTenant == null)
                {
                    UserNotification.SendWarning(
                        "You are entering Offline-only mode. Data entered in Offline-only mode will never be "
                        + "synchronized or backed up to the cloud. Data will be stored locally and only available on this device. "
                        + "Are you sure you want to skip Cloud login and proceed in Offline-only mode?",
                        "Skip Cloud Login?",
                        UserNotificationAction.ForAction(async () =>
                        {
                            var loadingDatabase = ProgressMessage.Show("Loading Database");
                            // LoadLocalDatabase blocks on EnsureInit, so it runs on a pool thread
                            // under its own progress message.
                            await Task.Run(LoadLocalDatabase);
                            loadingDatabase.Hide();
                        }, "Skip Login"),
                        UserNotificationAction.ForAction(() =>
                        {
                            var msg2 = new LoginScreenMessage();
                            msg2.ShowLoginScreen = true;
                            msg2.Hidden += OnLoginScreenHidden;
                            msg2.Show();
                        }, "Login"));
                    return;
                }
            });

            loading.Hide();
        }

        /// <summary>
        /// Runs on a pool thread and marks the app as working for the length of the sync. Sync
        /// errors are logged and swallowed, so Hide still runs and the returned task completes
        /// without fault.
        /// </summary>
        private Task SyncCloud()
        {
            return Task.Run(async () =>
            {
                var msg = WorkingMessage.Send(nameof(SyncCloud));
                {
                    _logger.Debug("Initializing startup cloud sync");
                    try
                    {
                        await _syncController.SynchronizeAsync();
                    }
                    catch (Exception e)
                    {
                        _logger.Error(e.Message, e);
                    }
                }
                msg.Hide();
            });
        }

        /// <summary>
        /// Waits for local storage by counting local forms; the count itself is not used, only its
        /// completion. It then syncs when the last sync is old. Failures are logged, and a user
        /// error is shown unless activation is offline.
        /// </summary>
        private async Task LoadDatabase()
        {
            Mvvm.Core.ViewModel.ProgressMessage msg = null;
            try
            {
                var checkTask = Storage.GetLocalCount<Form>();

                // Waits for up to one second. If the count is slower, it is taken as an unseeded
                // database and a progress message is shown while the wait goes on.
                if (await Task.WhenAny(checkTask, Task.Delay(1000)) != checkTask)
                {
                    msg = new ProgressMessage("Synchronizing Data", true);
                    _logger.Debug("Initialization is taking longer than expected, DB is probably not seeded.");
                    // The progress message is created here but shown on the UI thread.
                    _application.BeginInvokeOnUI(() => { ((ScreenChangeMessage)msg).Show(); });
                }
                await checkTask;

                var age = Storage.LastSync;
                // LastSync is an age. Example: 8 seconds skips the startup sync, and 15 seconds
                // runs SyncCloud.
                if (age.TotalSeconds > 10)
                {
                    _logger.Debug($"Last sync was {Storage.LastSync.TotalSeconds} seconds ago, syncing on startup");
                    await SyncCloud();
                }
                else
                {
                    _logger.Debug($"Last sync was {Storage.LastSync.TotalSeconds} seconds ago`");
                }
            }
            catch (MobileServiceInvalidOperationException e)
            {
                _logger.Error(e.Message, e);
                // An Unauthorized response sends the user back to login and hides any progress
                // message shown earlier.
                if (e.Response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    msg?.Hide();
                    ShowLoginScreen();
                    return;
                }

                // With offline activation the failure is only logged, with no notification.
                if (!LicenseManager.IsOfflineActivation)
                {
                    UserNotification.SendError(
                        $"Failed to initialize database and sync with cloud ({e.Response.StatusCode})",
                        "Database Sync Failed");
                }
            }
            catch (Exception e)
            {
                _logger.Error(e.Message, e);
                if (!LicenseManager.IsOfflineActivation)
                {
                    UserNotification.SendError("Failed to initialize database and sync with cloud",
                        "Database Sync Failed");
                }
            }

            // Hides the progress message after success and after every failure except
            // Unauthorized, which has already hidden it and returned.
            msg?.Hide();
        }

        private void LoadLocalDatabase()
        {
            _logger.Debug("Loading local Database");
            // SkipLogin is saved only after local initialisation has finished successfully.
            try
            {
                // Blocks the calling thread until initialisation finishes; callers run this method
                // through Task.Run.
                Storage.EnsureInit().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                _logger.Error(e.Message, e);
                // On failure SkipLogin stays as it was, so AuthenticateWithCloud still shows the
                // login prompt when it runs with SkipLogin false.
                return;
            }
            Settings.SkipLogin = true;
            Settings.Save();
        }

    }
}
