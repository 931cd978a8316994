/*
 * Main shell window: it hosts the screen, dialog and notification presenters, carries
 * Wi-Fi/ultrasound status in its title and icon, and routes every exit path. The constructor first
 * registers the presenter and the Zenbevia communication object as container singletons, then
 * binds the main view model. On load it runs the view model's load and checks for updates; Wi-Fi
 * starts only once the license is known. Each presenter change moves the shown control's action
 * bar into the window's bar and recolours the chrome. Shutdown first broadcasts
 * ShuttingDownMessage so unsaved work can veto it, then stops any running Wi-Fi or ultrasound
 * service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AutoUpdaterDotNET;
using DevExpress.Xpf.Core;
using Secretariat.Zenbevia;
using GalaSoft.MvvmLight.Messaging;
using ELBELIA.Alta.Views;
using LorroMex.Core.Licensing;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Mvvm.Core.ViewModel.FormOverlay;
using Secretariat.Core;
using Secretariat.Core.Auth;
using Secretariat.Core.Data;
using Secretariat.Core.Zenbevia;
using Secretariat.Core.Licensing;
using Secretariat.Core.Model;
using Secretariat.Core.Services;
using Secretariat.Core.ViewModel;
using Secretariat.Core.ViewModel.Messaging;
using Secretariat.WPF.Properties;
using Secretariat.WPF.Services;
using Secretariat.WPF.Views;
using SimpleInjector;

namespace Secretariat.WPF
{

	public partial class MainWindow
	{

		/// <summary>
		/// Raised from OnPreviewKeyDown with this window as sender, before base handling, so any
		/// subscriber sees every key pressed anywhere in the window.
		/// </summary>
		public static EventHandler<KeyEventArgs> PreviewWindowKeyDown;
		/// <summary>
		/// Static cache filled on first read of LicenseManager and shared by every MainWindow.
		/// </summary>
		static ICylefenLicenseManager _licenseManager;
		/// <summary>
		/// Set in RegisterFinalIocServices and handed out by the container, so the window and every
		/// resolver share this one instance.
		/// </summary>
		IZenbeviaCommunication _communication;
		readonly IViewHost _host;
		/// <summary>
		/// Its three host objects become the content of the screen, dialog and notification
		/// presenters. Its PropertyChanged drives OnViewPresenterPropertyChanged.
		/// </summary>
		WpfViewPresenter _presenter;
		/// <summary>
		/// Null until the first InvalidateTestClient call creates it; later calls reuse it to send.
		/// </summary>
		ZenbeviaSideTools _zenbeviaClient;
		/// <summary>
		/// Kept so its Click handler can be detached if OnWifiButtonLoaded runs again.
		/// </summary>
		Button _wirelessButton;
		/// <summary>
		/// Set by OnWirelessIconLoad; while null, InvalidateWirelessState does nothing.
		/// </summary>
		Control _wirelessIcon;
		Stopwatch _timer;

		public MainWindow()
		{
			// This must run before the locator resolves MainViewModel and before _presenter is
			// read below. It creates _presenter and registers the presenter and Zenbevia
			// singletons.
			RegisterFinalIocServices();
			InitializeComponent();

			var locator = App.Ioc.Get<IViewModelLocator>();
			_host = App.Ioc.Get<IViewHost>();
			_host.Register<FormOverlayViewModel, Mvvm.Overlay.Views.FormOverlayView>();

			// OnLoad, InvalidateTitle and OnScreenMouseDown all cast DataContext back to
			// MainViewModel.
			DataContext = locator.GetFromKernel<MainViewModel>(ViewContext.Application);
			ScreenPresenter.Content = _presenter.ScreenHost;
			DialogPresenter.Content = _presenter.DialogHost;
			NotificationPresenter.Content = _presenter.NotificationHost;
			// Restore size used when leaving maximized: 90% of the primary screen's full-screen
			// height and 85% of its width. For example, 1040 px of height gives 936.
			Height = SystemParameters.FullPrimaryScreenHeight * 0.9;
			Width = SystemParameters.FullPrimaryScreenWidth * 0.85;
			WindowState = WindowState.Maximized;
			// Preview phase, so an open menu closes before the screen underneath sees the click.
			ScreenGrid.PreviewMouseDown += OnScreenMouseDown;
			Main = this;

			HamburgerButton.SizeChanged += OnHamburgerButtonSizeChanged;
			Loaded += OnLoad;

			Messenger.Default.Register<ShutdownMessage>(this, OnShutDownMessage);
		}
		/// <summary>
		/// Marks the message handled only when no receiver vetoes shutdown. Otherwise
		/// CanShutdownCylefen has already shown its unsaved-changes warning.
		/// </summary>
		private void OnShutDownMessage(ShutdownMessage msg)
		{
			if (!CanShutdownCylefen())
			{
				return;
			}
			Application.Current.BeginInvokeOnUI(() => { Application.Current.Shutdown(); });
			msg.Handled = true;
		}

		/// <summary>
		/// Resolved on first access and cached in the static field for later reads.
		/// </summary>
		public static ICylefenLicenseManager LicenseManager => _licenseManager ?? (_licenseManager = App.Ioc.Get<ICylefenLicenseManager>());

		public static MainWindow Main { get; private set; }

		/// <summary>
		/// The registrations return the fields through closures, so the container hands out exactly
		/// these objects. This must run before anything resolves IViewPresenter or
		/// IZenbeviaCommunication.
		/// </summary>
		void RegisterFinalIocServices()
		{
			_presenter = new WpfViewPresenter();
			_presenter.PropertyChanged += OnViewPresenterPropertyChanged;
			App.MainModule.Container.Register<IViewPresenter>(() => _presenter, Lifestyle.Singleton);

			// The access point name starts from the saved setting, which is written back on close
			// and after a custom-name prompt.
			var com = new ZenbeviaCommunication(App.GetLogger("Zenbevia"))
			{
				AccessPointName = Settings.Default.WifiAccessPointName,
				DefaultImageDirectoryPath =	Locations.CommonAppDataRoot
			};
			com.ShowCustomNamePrompt += OnShowCustomNamePrompt;
			_communication = com;
			App.MainModule.Container.Register<IZenbeviaCommunication>(() => _communication, Lifestyle.Singleton);
			App.MainModule.Container.RegisterSingleton<IMachineIdProvider, MachineIdProvider>();
			App.MainModule.Container.RegisterSingleton<IThumbnailService, ThumbnailService>();
		}

		/// <summary>
		/// Sets Handled so the raiser knows a prompt is being shown. Then it asks for a name of at
		/// most 18 characters, which must pass the regex.
		/// </summary>
		void OnShowCustomNamePrompt(object sender, Secretariat.Core.HandledEventArgs e)
		{
			e.Handled = true;
			var dic = new FormDictionary
			{
				new StringFormItem("name", "Access Point Name", val => new Regex("^[A-z0-9]+$").Match(val).Success)
				{
					ShowHeader = true,
					MaxLength = 18,
					IsRequired = true
				}
			};
			var msg = new FormOverlayMessage(new FormOverlayData(dic));
			// On hide, a blank name while Wi-Fi is already running leaves the access point
			// untouched. Any other case restarts Wi-Fi off the UI thread.
			msg.Hidden += (o, args) =>
			{
				var item = (StringFormItem)msg.Data["name"];
				if (string.IsNullOrWhiteSpace(item.Value) && _communication.IsWifiStarted)
				{
					return;
				}
				Task.Run(() =>
				{
					// A null value keeps the current name.
					_communication.AccessPointName = item.Value ?? _communication.AccessPointName;
					App.Logger.Info($"Starting custom wifi AP: ${_communication.AccessPointName}");
					_communication.StartWifi(true);
					// Saved only after StartWifi returns. If StartWifi throws, the setting is not
					// changed and the exception goes to the logger passed to DoNotAwait.
					Settings.Default.WifiAccessPointName = _communication.AccessPointName;
					Settings.Default.Save();
					// Queued on the UI thread because this block runs on the thread pool.
					Application.Current.BeginInvokeOnUI(InvalidateTitle);
				}).DoNotAwait(App.Logger, true);
			};
			msg.Show();
		}

		/// <summary>
		/// Exceptions from the view model load become an error toast. The progress overlay is
		/// hidden in finally on both paths.
		/// </summary>
		async void OnLoad(object sender, RoutedEventArgs e)
		{
			App.Logger.Debug("Main window loaded");

			_timer = Stopwatch.StartNew();

			ApplicationThemeHelper.ApplicationThemeName = null;
			var msg = ProgressMessage.Show(null, true);
			try
			{
				var vm = (MainViewModel)DataContext;

				var stopWatch = Stopwatch.StartNew();
				await vm.LoadAsync();

				Console.WriteLine(stopWatch.ElapsedMilliseconds);
				// LoadWifi needs the license to skip office licenses, so without a loaded license
				// the start waits for OnLicenseLoaded.
				if (!LicenseManager.IsLoaded)
				{
					App.Logger.Info("License is not loaded.  Wifi load will be delayed");
					LicenseManager.LicenseLoaded += OnLicenseLoaded;
				}
				else
				{
					Task.Run(LoadWifi).DoNotAwait(App.Logger, true);
				}

				// Attached before Start so the check result reaches OnCheckForUpdate.
				AutoUpdater.CheckForUpdateEvent += OnCheckForUpdate;
				AutoUpdater.Start(Secretariat.WPF.Properties.Settings.Default.AutoUpdaterUrl);
			}
			catch (Exception ex)
			{
				App.Logger.Error(ex.Message, ex);
				ToastNotification.SendError(ex.Message, "Load Failed");
			}
			finally
			{
				msg.Hide();
			}
		}

		void OnCheckForUpdate(UpdateInfoEventArgs args)
		{
			// A null argument means the update check failed.
			if (args == null)
			{
				App.Logger.Warn("Failed to check for app update");
				return;
			}
			App.Logger.Debug($"Installed version: {args.InstalledVersion} Server Version: {args.CurrentVersion}");
			if (!args.IsUpdateAvailable) return;

			ShowUpdateMessage(args);
		}

		/// <summary>
		/// Always offers Download; View Changes and Cancel are added only when their conditions
		/// hold.
		/// </summary>
		void ShowUpdateMessage(UpdateInfoEventArgs args, bool showChanges = true)
		{
			var actions = new List<UserNotificationAction>
			{
				UserNotificationAction.ForAction(DownloadUpdate, "Download")
			};
			// Omitted when the message is re-shown from ShowChanges, so the user is not sent to
			// the changelog twice.
			if (args.ChangelogURL != null && showChanges)
			{
				actions.Add(UserNotificationAction.ForAction(() => { ShowChanges(args); }, "View Changes"));
			}
			// Cancel is withheld only when the update is mandatory and the running major version
			// is lower. Example: running 3.x, server 4.0 mandatory gives Download only; running
			// 4.x gives Cancel too.
			if (!args.Mandatory || GetType().Assembly.GetName().Version.Major >= args.CurrentVersion.Major)
			{
				actions.Add(UserNotificationAction.NoOp("Cancel"));
			}
			UserNotification.SendSuccess(
				$"{Secretariat.WPF.Properties.Resources.AppName} {args.CurrentVersion} is now available.\nYou have version {App.Application.Version} installed.  Would you like to download it now?",
				$"New Version of {Secretariat.WPF.Properties.Resources.AppName} is Available", actions.ToArray());
		}

		/// <summary>
		/// Opens the changelog URL on the thread pool, then shows the prompt again without View
		/// Changes so the user can still download.
		/// </summary>
		void ShowChanges(UpdateInfoEventArgs args)
		{
			Task.Run(() =>
			{
				Process.Start(args.ChangelogURL);
				ShowUpdateMessage(args, false);
			});
		}

		void DownloadUpdate()
		{
			App.Logger.Info("Downloading update");
			// On a true result the app shuts down so the downloaded update can take over. On false
			// it keeps running.
			if (AutoUpdater.DownloadUpdate())
			{
				App.Logger.Info("Shutting down after update download");
				Application.Current.Shutdown();
			}
			else
			{
				App.Logger.Warn("Update download was not successful");
			}
		}



		/// <summary>
		/// Unsubscribes only once a valid license is present. A missing or invalid license keeps
		/// the handler attached for a later LicenseLoaded.
		/// </summary>
		void OnLicenseLoaded(object o, EventArgs args)
		{
			if (LicenseManager.License != null && LicenseManager.IsValid)
			{
				App.Logger.Info("Loading wifi after License loaded");
				LicenseManager.LicenseLoaded -= OnLicenseLoaded;
				Task.Run(LoadWifi).DoNotAwait(App.Logger, true);
			}
		}

		/// <summary>
		/// Runs on the thread pool. An office license returns before any handler is attached, so
		/// the wireless icon gets no updates from the communication events.
		/// </summary>
		void LoadWifi()
		{
			if (LicenseManager.IsOfficeLicense)
			{
				App.Logger.Info("Office license. WiFi load will be skipped");
				return;
			}

			App.Logger.Info("Beginning wifi hotspot host");
			try
			{
				// Handlers are attached before StartWifi so changes raised while starting are
				// caught. Three events share OnWifiStartedChanged.
				_communication.AccessPointNameChanged += OnAccessPointNameChanged;
				_communication.WifiStartedChanged += OnWifiStartedChanged;
				_communication.IsStartedChanged += OnWifiStartedChanged;
				_communication.IsUltrasoundPresentChanged += OnWifiStartedChanged;
				_communication.StartWifi(true);
			}
			catch (Exception ex)
			{
				App.Logger.Error(ex.Message, ex);
				UserNotification.SendError($"Failed to start WiFi.{Environment.NewLine}{ex.Message}", "Failed to Start WiFi");
			}
			// Runs whether StartWifi succeeded or threw.
			Application.Current.BeginInvokeOnUI(InvalidateTitle);
		}

		void OnAccessPointNameChanged(object sender, EventArgs e)
		{
			Application.Current.BeginInvokeOnUI(InvalidateTitle);
		}

		void InvalidateTitle()
		{
			if (DataContext is MainViewModel vm)
			{
				if (LicenseManager.IsOfficeLicense)
				{
					vm.OverideTitle = null;
				}
				// The title override is the access point name while Wi-Fi runs, and is cleared
				// otherwise.
				vm.OverideTitle = _communication.IsWifiStarted ? _communication.AccessPointName : null;
			}
		}

		void OnWifiStartedChanged(object sender, EventArgs e)
		{
			InvalidateWirelessState();
		}

		/// <summary>
		/// Sets one of three icon states on the UI thread: connected, hotspot only, or off.
		/// </summary>
		void InvalidateWirelessState()
		{
			if (_wirelessIcon == null)
			{
				return;
			}
			Application.Current.BeginInvokeOnUI(() =>
			{
				// Connected wins if ultrasound is present or an image arrived within 60 s. At 45 s
				// it counts as connected; at 61 s with Wi-Fi up, Tag becomes "True"; with Wi-Fi
				// off it is disabled. A null IsUltrasoundPresent counts as absent.
				if (_communication.IsUltrasoundPresent == true || _communication.ElapsedFromReceivedImage < TimeSpan.FromSeconds(60))
				{
					_wirelessIcon.Tag = null;
					_wirelessIcon.IsEnabled = true;
				}
				else if (_communication.IsWifiStarted)
				{
					_wirelessIcon.Tag = "True";
					_wirelessIcon.IsEnabled = true;
				}
				else
				{
					_wirelessIcon.Tag = null;
					_wirelessIcon.IsEnabled = false;
				}
				InvalidateTitle();
			});
		}

		/// <summary>
		/// Any receiver of ShuttingDownMessage can set PreventShutDown. The user then picks Close
		/// Anyway, which runs DiscardChangesAndClose, or Cancel, and this returns false so the
		/// caller stops.
		/// </summary>
		bool CanShutdownCylefen()
		{
			var msg = Secretariat.Core.ViewModel.Messaging.ShuttingDownMessage.Send();
			if (msg.PreventShutDown)
			{
				App.Logger.Info("Shut down was prevented");

				UserNotification.SendWarning("You have unsaved changes. How would you like to handle these changes?", "Unsaved Changes",
					UserNotificationAction.ForAction(DiscardChangesAndClose, "Close Anyway"),
					UserNotificationAction.NoOp("Cancel"));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Skips the veto check because the user chose to discard. Services stop on the UI thread
		/// before shutdown.
		/// </summary>
		void DiscardChangesAndClose()
		{
			_host.NotifyClosing();
			SaveAccessPointSettings();
			if (_communication.IsStarted || _communication.IsWifiStarted)
			{
				StopUltrasoundServices();
			}
			Application.Current.Shutdown();
		}

		/// <summary>
		/// A direct window close runs the same veto; a vetoed close is cancelled and the window
		/// stays open.
		/// </summary>
		protected override void OnClosing(CancelEventArgs e)
		{
			if (!CanShutdownCylefen())
			{
				e.Cancel = true;
				return;
			}
			SaveAccessPointSettings();
			if (_communication.IsStarted || _communication.IsWifiStarted)
			{
				App.Logger.Warn("Services were not shut down prior to MainWindow closing");
				StopUltrasoundServices();
				Application.Current.Shutdown();
			}
			base.OnClosing(e);
		}

		/// <summary>
		/// Keeps both buttons the same size; UpdateActionBar uses their widths as action bar
		/// padding.
		/// </summary>
		void OnHamburgerButtonSizeChanged(object sender, SizeChangedEventArgs e)
		{
			BackButton.Height = HamburgerButton.ActualHeight;
			BackButton.Width = HamburgerButton.ActualWidth;
		}

		/// <summary>
		/// Clicks on the window itself also close the menu.
		/// </summary>
		protected override void OnMouseDown(MouseButtonEventArgs e)
		{
			base.OnMouseDown(e);
			OnScreenMouseDown(this, e);
		}

		/// <summary>
		/// A dialog takes precedence over screen content. A ProgressView disables the action bar
		/// and spans DialogPresenter over both rows; any other dialog or screen control goes
		/// through UpdateBackground.
		/// </summary>
		void OnViewPresenterPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			ActionBarGrid.IsEnabled = true;
			if (_presenter.DialogContent is Control dialogControl)
			{
				if (dialogControl is ProgressView)
				{
					ActionBarGrid.IsEnabled = false;
					Grid.SetRow(DialogPresenter, 0);
					Grid.SetRowSpan(DialogPresenter, 2);
				}
				else
				{
					UpdateBackground(dialogControl, true);
				}
			}
			else if (_presenter.Content is Control control)
			{
				UpdateBackground(control, false);
			}
		}

		/// <summary>
		/// Puts DialogPresenter back in row 1, moves in the control's action bar if it has one,
		/// then picks the window background and the button colour from it.
		/// </summary>
		void UpdateBackground(Control control, bool isDialog)
		{
			Brush background = null;
			var actionBar = control.GetDescendantByType<ActionBarDecorator>();
			Grid.SetRow(DialogPresenter, 1);
			Grid.SetRowSpan(DialogPresenter, 1);

			if(actionBar != null)
			{
				// A hidden decorator on a control whose Tag already holds a decorator leaves the
				// layout as it is.
				if (actionBar.Visibility != Visibility.Visible && control.Tag is ActionBarDecorator)
				{
					return;
				}
				background = UpdateActionBar(control, actionBar);
			}
			else
			{
				// A dialog without an action bar shown over a screen covers both rows.
				if (isDialog && _presenter.Content != null)
				{
					Grid.SetRow(DialogPresenter, 0);
					Grid.SetRowSpan(DialogPresenter, 2);
				}
				else
				{
					// Drops a bar left over from a control with a different data context, so one
					// screen's bar never shows over another.
					actionBar = (ActionBarDecorator)ActionBarPresenter.Content;
					if (actionBar?.DataContext != control.DataContext)
					{
						ActionBarGrid.Background = Brushes.Transparent;
						ActionBarPresenter.Content = null;
						actionBar = null;
					}
				}

				// Once UpdateActionBar detaches a decorator it is no longer a descendant, so it is
				// found again through Tag.
				if (ActionBarPresenter.Content == null)
				{
					if (control.Tag is ActionBarDecorator decorator)
					{
						background = UpdateActionBar(control, decorator);
					}
				}
			}
			// Looks for a background on the control, then on its content control or Border, then
			// on that Border's child control.
			if (background == null)
			{
				if (control.Background != null)
				{
					background = control.Background;
				}
				else if (control is ContentControl contentControl)
				{
					if (contentControl.Content is Control subControl)
					{
						if (subControl.Background != null)
						{
							background = subControl.Background;
						}
					}
					else if (contentControl.Content is Border subBorder)
					{
						if (subBorder.Background != null)
						{
							background = subBorder.Background;
						}
						else if (subBorder.Child is Control subControl2 && subControl2.Background != null)
						{
							background = subControl2.Background;
						}
					}
				}
			}
			// Falls back to the action bar's background, then to MainBorder's.
			MainGrid.Background = background ?? actionBar?.Background ?? MainBorder.Background;

			double? lum = null;
			// For a gradient the darker end counts, so white buttons are chosen if either end is
			// dark.
			if (MainGrid.Background is SolidColorBrush scb)
			{
				lum = GetLuminance(scb.Color);
			}
			else if (MainGrid.Background is LinearGradientBrush gradBrush)
			{
				var firstStop = gradBrush.GradientStops.FirstOrDefault();
				if (firstStop != null)
				{
					var firstLum = GetLuminance(firstStop.Color);
					var lastLum = GetLuminance(gradBrush.GradientStops.Last().Color);
					lum = Math.Min(firstLum, lastLum);
				}
			}
			if (lum != null)
			{
				// Luminance above 0.498 gives dark slate grey buttons; anything else gives white.
				BackButton.Foreground = HamburgerButton.Foreground = lum.Value > .498 ? Brushes.DarkSlateGray : Brushes.White;
			}
		}

		/// <summary>
		/// Detaches the decorator from its panel or content control so ActionBarPresenter can host
		/// it. It copies the old parent's DataContext because the bar stops inheriting it once
		/// detached.
		/// </summary>
		Brush UpdateActionBar(Control control, ActionBarDecorator actionBar)
		{
			if (ActionBarPresenter.Content != actionBar)
			{
				if (actionBar.Parent is Panel panel)
				{
					panel.Children.Remove(actionBar);
					if (actionBar.DataContext == null)
					{
						actionBar.DataContext = panel.DataContext;
					}
				}
				else if (actionBar.Parent is ContentControl parentControl)
				{
					parentControl.Content = null;
					if (actionBar.DataContext == null)
					{
						actionBar.DataContext = parentControl.DataContext;
					}
				}
			}

			// Lets UpdateBackground reuse the decorator when this control is shown again.
			control.Tag = actionBar;

			// If either side is under 70, both sides get the wider button's width and top and
			// bottom become 0. Example: buttons 48 and 40 give 48 on each side.
			if (actionBar.Padding.Right < 70 || actionBar.Padding.Left < 70)
			{
				var pad = Math.Max(HamburgerButton.ActualWidth, BackButton.ActualWidth);
				actionBar.Padding = new Thickness(pad, 0, pad, 0);
			}

			ActionBarPresenter.Content = actionBar;
			if (actionBar.Background != null)
			{
				ActionBarGrid.Background = actionBar.Background;
			}
			// May be null; UpdateBackground then falls back to other brushes.
			return actionBar.Background;
		}

		public static float GetLuminance(Color c)
		{
			return ColorUtils.GetLuminance(c.R, c.G, c.B);
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			// Copied to a local so an unsubscribe between the null check and the call cannot cause
			// a null invocation.
			var h = PreviewWindowKeyDown;
			if (h != null)
			{
				h(this, e);
			}
			base.OnPreviewKeyDown(e);
		}

		/// <summary>
		/// The first call starts the test client and discovers its endpoint; later calls send a
		/// test image. Failures are only logged.
		/// </summary>
		void InvalidateTestClient()
		{
			try
			{
				if (_zenbeviaClient == null)
				{
					ToastNotification.SendSuccess("Starting zenbevia test client", "Starting Test Client");
					App.Logger.Debug("Initializing zenbevia simulation test client");
					_zenbeviaClient = new ZenbeviaSideTools(App.Logger);
					_zenbeviaClient.DiscoverEndpoint();
					ToastNotification.SendSuccess("Started Zenbevia Test Client", "Test Client Started");
				}
				else
				{
					App.Logger.Debug("Sending test image");
					_zenbeviaClient.SendImage(new byte[] {0, 1, 2}, string.Empty, string.Empty);
					ToastNotification.SendSuccess("Test image sent", "Test Image Sent");
				}
			}
			catch (Exception ex)
			{
				App.Logger.Error(ex.Message, ex);
			}
		}

		/// <summary>
		/// With the menu hidden, the click passes through. Otherwise the menu is closed and the
		/// click is marked handled, so it does not reach the screen.
		/// </summary>
		void OnScreenMouseDown(object sender, MouseButtonEventArgs e)
		{
			if (!Menu.IsVisible)
			{
				return;
			}
			if (DataContext is MainViewModel vm)
			{
				if (!Menu.IsEnabled)
				{
					vm.IsMenuVisible = true;
				}

				vm.IsMenuVisible = false;
			}
			e.Handled = true;
		}

		protected override async void OnPreviewKeyUp(KeyEventArgs e)
		{
			if (e.Handled)
			{
				return;
			}
			// These keys open the app data folder in the shell.
			if (e.Key == Key.F4 || e.Key == Key.Oem5 || e.Key == Key.Oem3)
			{
				App.Logger.InfoFormatted("Opening Local App root {0} after {1} key pressed", Locations.CommonAppDataRoot, e.Key);
				Process.Start(Locations.CommonAppDataRoot);
				return;
			}
			if (e.Key == Key.F8)
			{
				try
				{
					// F8 opens the folder of the per-user settings file. A configuration error is
					// logged and falls through to the F2 check and base handling.
					var dir = Path.GetDirectoryName(ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath);
					if (dir != null && Directory.Exists(dir))
					{
						Process.Start(dir);
					}
					else
					{
						App.Logger.WarnFormatted("Failed to find settings file {0} to open in explorer", dir);
					}
					return;
				}
				catch (ConfigurationErrorsException ex)
				{
					App.Logger.Error(ex.Message, ex);
				}
			}
			// F2 runs a cloud sync on the thread pool under a progress overlay. Errors are logged
			// and rethrown to this awaiting handler.
			if (e.Key == Key.F2)
			{
				var sync = App.Ioc.Get<ISynchronizationController>();
				var msg = ProgressMessage.Show("Manual Cloud Sync...", true);
				await Task.Run(async () =>
				{
					try
					{
						await sync.SynchronizeAsync();
					}
					catch (Exception ex)
					{
						App.Logger.Error(ex.Message, ex);
						throw;
					}
				});
				msg.Hide();
			}
			base.OnPreviewKeyUp(e);
		}

		/// <summary>
		/// The sync warning is shown only to an authenticated user with cloud access; everyone else
		/// gets the plain confirmation. Both route Close to ConfirmClose.
		/// </summary>
		void CloseWindowExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			var dataStorage = App.Ioc.Get<IDataStorage>() as DataStorage;
			var auth = App.Ioc.Get<IAuthenticationController>();
			var syncManager = App.Ioc.Get<ISynchronizationController>();
			if (dataStorage != null && (dataStorage.PendingSyncOperations > 0 || dataStorage.SyncInProgress) ||
			    syncManager.SyncInProgress)
			{
				if (auth.IsAuthenticated && LicenseManager.HasCloudAccess)
				{
					UserNotification.SendWarning(
						"Cloud data has not finished synchronizing. Are you sure you want to exit the application without completing data synchronization?",
						"Cloud Sync In Progress", UserNotificationAction.ForAction(ConfirmClose, "Close"),
						UserNotificationAction.NoOp("Cancel"));
					return;
				}
			}
			UserNotification.SendNormal("Are you sure you want to exit the application?",
				$"Close {Secretariat.WPF.Properties.Resources.AppName}",
				UserNotificationAction.ForAction(ConfirmClose, "Close"),
				UserNotificationAction.NoOp("Cancel"));
		}

		/// <summary>
		/// Checks for unsaved changes again, since they may have changed while the prompt was open.
		/// Services stop on the thread pool under a progress overlay.
		/// </summary>
		async void ConfirmClose()
		{
			if (!CanShutdownCylefen())
			{
				return;
			}
			_host.NotifyClosing();
			if (Application.Current != null)
			{
				if (_communication.IsStarted || _communication.IsWifiStarted)
				{
					var msg = ProgressMessage.Show(null, true);
					await Task.Run(StopUltrasoundServices);
					msg.Hide();
				}
				Application.Current.Shutdown();
			}
			else
			{
				Close();
			}
		}

		/// <summary>
		/// Stops only the services that are running.
		/// </summary>
		void StopUltrasoundServices()
		{
			App.Logger.Info("Stopping ultrasound services");
			if (_communication.IsStarted) _communication.Stop();
			if (_communication.IsWifiStarted) _communication.StopWifi();
		}

		void SaveAccessPointSettings()
		{
			Settings.Default.WifiAccessPointName = _communication.AccessPointName;
			Settings.Default.Save();
		}

		protected override void OnClosed(EventArgs e)
		{
			App.Logger.Info("Exiting application");
			// The container is disposed only after closing.
			App.Ioc.Dispose();
			base.OnClosed(e);
			App.Logger.Info("Exited\n");
		}

		void MaximizeWindowExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			if (WindowState == WindowState.Maximized)
			{
				SystemCommands.RestoreWindow((Window)e.Parameter);
			}
			else
			{
				SystemCommands.MaximizeWindow((Window)e.Parameter);
			}
		}

		void MinimizeWindowExecuted(object sender, ExecutedRoutedEventArgs e)
		{
			SystemCommands.MinimizeWindow((Window)e.Parameter);
		}

		void OnWirelessIconLoad(object sender, RoutedEventArgs e)
		{
			_wirelessIcon = (Control)sender;
		}

		/// <summary>
		/// Detaching the previous Click handler prevents a double subscription if the button loads
		/// again. The button stays hidden and disabled until the license type is known.
		/// </summary>
		void OnWifiButtonLoaded(object sender, RoutedEventArgs e)
		{
			if (_wirelessButton != null)
			{
				_wirelessButton.Click -= OnWirelessClick;
			}
			_wirelessButton = (Button)sender;
			_wirelessButton.IsEnabled = false;
			_wirelessButton.Visibility = Visibility.Hidden;
			_wirelessButton.Click += OnWirelessClick;
			if (LicenseManager.IsLoaded)
			{
				InvalidateWirelessButtonVisibility();
				return;
			}
			LicenseManager.LicenseLoaded += OnLicenseLoadedAfterWifiButton;
		}

		void InvalidateWirelessButtonVisibility()
		{
			if (!LicenseManager.IsOfficeLicense)
			{
				_wirelessButton.IsEnabled = true;
				_wirelessButton.Visibility = Visibility.Visible;
			}
			else
			{
				_wirelessButton.IsEnabled = false;
				_wirelessButton.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// One-shot handler. An unregistered demo license also triggers the register prompt, and
		/// both UI updates are queued on the UI thread.
		/// </summary>
		void OnLicenseLoadedAfterWifiButton(object sender, EventArgs e)
		{
			LicenseManager.LicenseLoaded -= OnLicenseLoadedAfterWifiButton;
			if (LicenseManager.IsDemoLicense && !LicenseManager.IsRegistered)
			{
				var msg = new RegisterMessage();
				Application.Current.BeginInvokeOnUI(() => msg.Show());
			}
			Application.Current.BeginInvokeOnUI(InvalidateWirelessButtonVisibility);
		}

		/// <summary>
		/// GetStatus returns the status text and reports the status type. A detected ultrasound is
		/// shown in success style; both variants offer restarting Wi-Fi or the web service.
		/// </summary>
		void OnWirelessClick(object sender, RoutedEventArgs e)
		{
			ZenbeviaStatusType zenbeviaStatus;
			var status = _communication.GetStatus(out zenbeviaStatus);
			InvalidateWirelessState();
			if (zenbeviaStatus == ZenbeviaStatusType.UltrasoundDetected)
			{
				UserNotification.SendSuccess(status, "WiFi status",
					ZenbeviaUltrasoundTraitDataViewModel.GetRestartWifiAction(_communication, App.Logger),
					ZenbeviaUltrasoundTraitDataViewModel.GetRestartWebServiceAction(_communication, App.Logger),
					UserNotificationAction.NoOp("Cancel"));
			}
			else
			{
				UserNotification.SendNormal(status, "WiFi status",
					ZenbeviaUltrasoundTraitDataViewModel.GetRestartWifiAction(_communication, App.Logger),
					ZenbeviaUltrasoundTraitDataViewModel.GetRestartWebServiceAction(_communication, App.Logger),
					UserNotificationAction.NoOp("Cancel"));
			}
		}
	}
}
