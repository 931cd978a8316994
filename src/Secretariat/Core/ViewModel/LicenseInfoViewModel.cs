/*
 * Drives the license activation screen. OnLoad fills the labels and help texts and preloads any
 * stored software key. The key setter normalizes input and re-checks whether Submit may run, and
 * Submit picks one of three activation routes from state that earlier failures leave behind. A
 * device_offline error reveals the unlock code and offline text, so the next submit activates
 * offline. An activation-count error stores another device's registration number, so the next
 * submit replaces that device's activation. Close asks before exiting, with wording that depends
 * on whether the license manager already reports a valid license.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class LicenseInfoViewModel : ScreenViewModel<LicenseInfoScreenMessage>
    {
        private string _softwareKey;
        private string _unlockCode;
        private string _softwareKeyLabel;
        private string _unlockCodeLabel;

        private string _offlineText;
        private string _offlineRegistrationText;

        /// <summary>
        /// Whether the offline contact text is shown; set together with the unlock code flag when
        /// the service is unreachable.
        /// </summary>
        private bool _offlineTextVisbility;
        private bool _unlockCodeVisibility;

        private readonly ILogger _logger;
        private readonly ICylefenLicenseManager _licenseManager;

        private RelayCommand _submitCommand;
        private RelayCommand _closeCommand;

        public LicenseInfoScreenMessage Message { get; set; }
        public string SoftwareKeyLabel
        {
            get { return _softwareKeyLabel; }
            set { Set(ref _softwareKeyLabel, value); }
        }
        public string UnlockCodeLabel
        {
            get { return _unlockCodeLabel; }
            set { Set(ref _unlockCodeLabel, value); }
        }
        public string SoftwareKey
        {
            get { return _softwareKey; }
            set
            {
                // Set returns true only when the stored value changes, and input is trimmed and
                // upper-cased first, so " abcd " after "ABCD" raises nothing. ValidateFields then
                // refreshes SubmitCommand, because CanSubmit reads this key.
                if (Set(ref _softwareKey, value?.Trim().ToUpper()))
                {
                    RaisePropertyChanged("SoftwareKey");
                    ValidateFields();
                }
            }
        }
        public string UnlockCode
        {
            get { return _unlockCode; }
            // The unlock code is normalized the same way but does not refresh SubmitCommand, since
            // CanSubmit never reads it.
            set { Set(ref _unlockCode, value?.Trim().ToUpper()); }
        }

        public LicenseInfoViewModel(ICylefenLicenseManager licenseManager, ILogger logger)
        {
            _licenseManager = licenseManager;
            _logger = logger;

            // Only the designer gets the sample key; at runtime the key comes from OnLoad.
            if (IsInDesignMode)
                LoadDesignTimeData();
        }

        public RelayCommand SubmitCommand
        {
            // Created once on first access; the command queries CanSubmit whenever
            // RaiseCanExecuteChanged is called.
            get { return _submitCommand ?? (_submitCommand = new RelayCommand(Submit, CanSubmit)); }
        }

        public RelayCommand CloseCommand
        {
            get { return _closeCommand ?? (_closeCommand = new RelayCommand(Close)); }
        }
       
        public override void OnLoad(LicenseInfoScreenMessage message)
        {
            Message = message;

            SoftwareKeyLabel = "Software Key";
            UnlockCodeLabel = "Unlock Code";

            OfflineInfoText = "Contact support for an offline activation code at 555-0100.";
            OfflineRegistrationText = string.Format("Your Registration Number is: {0}",_licenseManager.GetRegistrationNumber);

            // Both offline elements start hidden, so a first submit goes online unless
            // DeactivateRegNum is already set.
            UnlockCodeVisibility = false;
            OfflineInfoTextVisibility = false;

            // Goes through the property setter, so a stored key is normalized and the submit
            // button state is refreshed.
            if (_licenseManager.License?.SoftwareKey != null)
                SoftwareKey = _licenseManager.License.SoftwareKey;
        }
        /// <summary>
        /// Inserts insertChar before every atCharInterval-th character except the first, so
        /// "ABCDEFGH" with '-' and 4 gives "ABCD-EFGH". An interval of zero makes the modulo throw
        /// DivideByZeroException.
        /// </summary>
        private string FormatForDisplay(string registrationNumber, char insertChar, int atCharInterval)
        {
            var sb = new StringBuilder();
            var charArray = registrationNumber.ToCharArray();

            for (var charCount = 0; charCount < charArray.Length; charCount++)
            {
                if (charCount % atCharInterval == 0 && charCount != 0)
                    sb.Append(insertChar);

                sb.Append(charArray[charCount]);
            }

            return sb.ToString();
        }

        private void Close()
        {
            // Both warnings offer the same choices, exit through ShutdownMessage or cancel with no
            // action; only the text differs by license validity.
            if (_licenseManager.IsValid)
            {
                UserNotification.SendWarning("Your License key has not been changed.",
                             "Update License",
                             UserNotificationAction.ForAction(()=>ShutdownMessage.Send(), "Exit Application"),
                             UserNotificationAction.NoOp("Cancel"));
                return;
            }

            UserNotification.SendWarning("Activation is required in order to use Cylefen. Are you sure you want to exit the application?",
                             "License Activation",
                             UserNotificationAction.ForAction(() => ShutdownMessage.Send(), "Exit Application"),
                             UserNotificationAction.NoOp("Cancel"));
        }

        [Localizable(false)]
        private void LoadDesignTimeData()
        {
            SoftwareKey = "1234-5678-9012-3456";
        }

        public void ValidateFields()
        {
            SubmitCommand.RaiseCanExecuteChanged();
        }
        /// <summary>
        /// A null key counts as not invalid, so CanSubmit allows Submit before any key is entered.
        /// An empty or whitespace key, or one under 4 characters, is invalid. So is a key with any
        /// character from Path.GetInvalidFileNameChars; "AB/CD" fails on '/'.
        /// </summary>
        public bool InvalidSerialKey
        {
            get
            {
                if (SoftwareKey == null)
                    return false;

                if (string.IsNullOrWhiteSpace(SoftwareKey) || (SoftwareKey.Length < 4 ))
                    return true;

                char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
                if (SoftwareKey.Any(c => invalidChars.Contains(c)))
                    return true;

                if (char.IsWhiteSpace(SoftwareKey.Last()) || char.IsWhiteSpace(SoftwareKey.First()))
                    return true;

                return false;
            }
        }
        /// <summary>
        /// Same checks as InvalidSerialKey except the edge-whitespace test; nothing shown here
        /// reads this property.
        /// </summary>
        public bool InvalidUnlockKey
        {
            get
            {
                if (UnlockCode == null)
                    return false;

                if (string.IsNullOrWhiteSpace(UnlockCode) || (UnlockCode.Length < 4))
                    return true;

                char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
                return UnlockCode.Any(c => invalidChars.Contains(c));
            }
        }
        public bool UnlockCodeVisibility
        {
            get { return _unlockCodeVisibility; }
            set { Set(ref _unlockCodeVisibility, value); }
        }
        /// <summary>
        /// Filled by the activation-count failure branch of Submit; a non-empty value sends the
        /// next Submit down the replacing route.
        /// </summary>
        public string DeactivateRegNum { get; set; }

        public bool OfflineInfoTextVisibility
        {
            get { return _offlineTextVisbility; }
            set { Set(ref _offlineTextVisbility, value); }
        }
        public string OfflineInfoText
        {
            get { return _offlineText; }
            set { Set(ref _offlineText, value); }
        }
        public string OfflineRegistrationText
        {
            get { return _offlineRegistrationText; }
            set { Set(ref _offlineRegistrationText, value); }
        }

        private bool CanSubmit()
        {
            return !InvalidSerialKey;
        }
        /// <summary>
        /// The branch order matters: a visible unlock code wins over a stored registration number,
        /// which wins over plain activation. Each handled outcome hides the progress message
        /// itself.
        /// </summary>
        private async void Submit()
        {
            var progress = ProgressMessage.Show("Activating...");

            try
            {
                // 1. Offline Activation
                if (UnlockCodeVisibility)
                {
                    // activate offline
                    _licenseManager.ActivateOffline(SoftwareKey, UnlockCode);
                }
                // 2. Activate a license to replace an already-activated license, Deactivate license #2 on this device, using the registraiton number of license #2
                else if (!string.IsNullOrEmpty(DeactivateRegNum))
                {
                    // activate existing license
                    await _licenseManager.Activate(SoftwareKey,DeactivateRegNum);
                }
                // 3. License Activation
                else
                {
                    // activate new license
                    await Task.Run(() => _licenseManager.Activate(SoftwareKey));
                }
                
                // activation result
                if (_licenseManager.IsValid)
                {
                    _logger.Info("Activated license key successfully");

                    // Success closes the license screen and then the progress indicator.
                    Message.Hide();
                    progress.Hide();
                }
                // activation failure response
                else
                {
                    // Case #1 - offline activation failed
                    if (UnlockCodeVisibility)
                    {
                        // Shows the first error's text, falling back to a generic message when
                        // that value is null.
                        var errorMessage = _licenseManager.Errors.First().Value ?? "An unknown error occurred.";

                        UserNotification.SendWarning("Offline Activation Failed: " + errorMessage + "\r\nPlease contact Ridgeline Instruments for support.",
                            "Offline Activation", UserNotificationAction.ForAction(()=>ShutdownMessage.Send(), "Exit Application"),UserNotificationAction.NoOp("Retry"));

                        progress.Hide();
                    }
                    // case #2 - device offline
                    else if (_licenseManager.Errors.ContainsKey("device_offline"))
                    {
                        UserNotification.SendWarning("Activation Failed: The service is currently unavailable.", "Activation Failed", UserNotificationAction.NoOp("Activate Offline"));

                        // Revealing the unlock code changes the next Submit into an offline
                        // activation with the typed unlock code.
                        UnlockCodeVisibility = true;
                        OfflineInfoTextVisibility = true;

                        progress.Hide();
                    }
                    // Case #3 Software Key Already Activated
                    else if (_licenseManager.Errors.ContainsKey("softwarekey_activation_count"))
                    {
                        // "Yes" calls Submit again, which takes the deactivation route when the
                        // registration number stored just below is non-empty.
                        UserNotification.SendWarning("The Software Key has already been activated on another device. Would you like to\r\ndeactivate the other device and activate this device instead?", 
                            "Deactivate Device", UserNotificationAction.ForAction(Submit, "Yes"), UserNotificationAction.ForAction(() => ShutdownMessage.Send(), "Exit Application"));

                        // Uses the first listed device; with no devices the value is null and the
                        // next Submit falls back to a new activation.
                        DeactivateRegNum = _licenseManager.License.Devices.FirstOrDefault()?.RegistrationNumber;

                        progress.Hide();
                    }
                    // Default Case 
                    else
                    {
                        var errorMessage = _licenseManager.Errors.First().Value ?? "An unknown error occurred.";

                        UserNotification.SendWarning("Activation Failed: " + errorMessage + "\r\nPlease try again later, or contact Ridgeline Instruments for support.",
                            "Update License", UserNotificationAction.NoOp("Retry"), UserNotificationAction.ForAction(() => { Message.Hide(); }, "Cancel"));

                        progress.Hide();
                    }
                }
            }
            // failed by exception
            catch (Exception ex)
            {
                // The exception is logged with its message and then rethrown with its original
                // stack trace.
                _logger.Error(ex.Message, ex);
                throw;
            }
        }

    }
}
