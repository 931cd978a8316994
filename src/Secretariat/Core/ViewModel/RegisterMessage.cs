/*
 * Shows and runs a software registration form. RegisterMessage requests the screen and, once it is
 * shown, passes itself to RegisterViewModel.OnLoad so the view model can later hide that screen.
 * The view model holds nine FormItem fields, each validating itself when its value changes and
 * refreshing SubmitCommand, which is enabled only when every item is valid. Submit sends the form
 * to the license manager on a background task behind a progress message and closes the screen on
 * success. Cancel either refuses for a demo license or asks before skipping.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Core.Licensing;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;
using GalaSoft.MvvmLight.Command;

namespace Secretariat.Core.ViewModel
{
    public class RegisterMessage : ScreenChangeMessage<RegisterViewModel>
    {
        public RegisterMessage() : base(ViewContext.CleanOnMain)
        {
            Type = ScreenRequestType.Show;
        }

        protected override void OnShow(ViewHost viewHost, GalaSoft.MvvmLight.ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            // Runs after the base show logic, handing this message to the view model so its Hide
            // can close the screen.
            ViewModel.OnLoad(this);
        }
    }

    public class RegisterViewModel : ScreenViewModel<RegisterMessage>
    {
        private RelayCommand _cancelCommand;
        private RelayCommand _submitCommand;

        public ICylefenLicenseManager LicenseManager { get; }
        public ILogger Logger { get; }

        public RegisterViewModel(ICylefenLicenseManager licenseManager, ILogger logger)
        {
            this.LicenseManager = licenseManager;
            this.Logger = logger;
            // First name, last name and email are the only required fields; every item starts with
            // IsValid false.
            FirstName = new FormItem() { DisplayName="First name", MaxLength =30, ValidateFunc= ValidateText, Required=true };
            LastName = new FormItem() { DisplayName = "Last name", MaxLength = 50, ValidateFunc = ValidateText, Required=true };
            CompanyName = new FormItem() { DisplayName = "Company", MaxLength = 50, ValidateFunc = ValidateText};
            Address = new FormItem() { DisplayName = "Address", MaxLength = 100, ValidateFunc = ValidateText };
            City = new FormItem() { DisplayName = "City", MaxLength = 100, ValidateFunc = ValidateText };
            State = new FormItem() { DisplayName = "State", MaxLength = 50, ValidateFunc = ValidateText };
            Zip = new FormItem() { DisplayName = "Zip", MaxLength = 20, ValidateFunc = ValidateText };
            // Object initializers run in written order, so ValidateFunc is set before DisplayValue
            // and the default country is validated at once, leaving this item valid.
            Country = new FormItem() { DisplayName = "Country", MaxLength = 50, ValidateFunc = ValidateText, DisplayValue= "United States" };
            Email = new FormItem() { DisplayName = "Email", MaxLength = 128, ValidateFunc = ValidateEmail, Required=true};
            // CanSubmit checks this list, so an item left out of it would not block submission.
            FormItems = new List<FormItem>
            {
                FirstName, LastName, Email, CompanyName, Address, City, State, Zip, Country
            };
        }

        public FormItem FirstName { get; }
        public FormItem LastName { get; }
        public FormItem CompanyName { get; }
        public FormItem Address { get; }
        public FormItem City { get; }
        public FormItem State { get; }
        public FormItem Zip { get; }
        public FormItem Country { get; }
        public FormItem Email { get; }

        public RegisterMessage Message { get; private set; }
        public IList<FormItem> FormItems { get; }

        public RelayCommand CancelCommand
        {
            get
            {
                return this._cancelCommand ?? (this._cancelCommand = new RelayCommand(this.Cancel, false));
            }
        }

        public RelayCommand SubmitCommand
        {
            get
            {
                return this._submitCommand ?? (this._submitCommand = new RelayCommand(this.Submit, this.CanSubmit, false));
            }
        }

        private bool ValidateEmail(string arg1, FormItem arg2)
        {
            if (!ValidateText(arg1, arg2)) return false;
            // Blank input passes ValidateText when an item is not required, so it is rejected
            // separately here.
            if (string.IsNullOrWhiteSpace(arg1))
                return false;
            if (!arg1.Contains("@") || !arg1.Contains(".") || arg1.Length < 6 || arg1.EndsWith(".", System.StringComparison.Ordinal) || arg1.LastIndexOf(".", System.StringComparison.Ordinal) < arg1.IndexOf("@", System.StringComparison.Ordinal))
            {
                arg2.Error = "Invalid Email";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sets the item's Error text and returns the result that the DisplayValue setter stores in
        /// IsValid. Blank input fails only when the item is required.
        /// </summary>
        private bool ValidateText(string value, FormItem item)
        {
            try
            {
                if (string.IsNullOrWhiteSpace((value)))
                {
                    if (item.Required)
                    {
                        item.Error = $"Please enter your {item.DisplayName}";
                        return false;
                    }
                    item.Error = null;
                    return true;
                }

                // Length is measured on the untrimmed value; a 31-character first name exceeds its
                // limit of 30.
                if (value.Length > item.MaxLength)
                {
                    item.Error = $"{item.DisplayName} must be no greater than {item.MaxLength} characters";
                    return false;
                }

                item.Error = null;
                return true;
            }
            finally
            {
                // In finally, so SubmitCommand is asked to refresh on every return path.
                SubmitCommand.RaiseCanExecuteChanged();
            }
        }

        public override void OnLoad(RegisterMessage message)
        {
            Message = message;
            // An already registered license only produces a log warning; the form is still shown.
            if (LicenseManager.License?.Registered == true)
            {
                Logger.Warn("License appears to have already been registered previously.");
            }
        }

        // validate the form before enabling the submit button
        private bool CanSubmit()
        {
            if (FormItems.Any(i => !i.IsValid))
            {
                return false;
            }
            return true;
        }

        private async void Submit()
        {
            var progress = ProgressMessage.Show("Registering", true);
            // RegisterSoftware reports its own failures and returns false, so the progress message
            // is hidden either way and the screen closes only on success.
            var success = await Task.Run(async () => await RegisterSoftware());
            progress.Hide();
            if (success)
            {
                Message?.Hide();
            }
        }

        private async Task<bool> RegisterSoftware()
        {
            Logger.Info("Registering software");
            try
            {
                // Without a software key, registration stops with an error notification before
                // Register is called.
                if (LicenseManager.License?.SoftwareKey == null)
                {
                    Logger.Error("Failed to find a software key to register");
                    UserNotification.SendError("Software key is required before registration can occur", "Missing Software Key");
                    return false;
                }

                // Required fields are sent as entered and optional ones through GetValue; the
                // email is also sent as its own confirmation.
                await LicenseManager.Register(new RegistrationData
                {
                    Address = GetValue(Address.DisplayValue),
                    City = GetValue(City.DisplayValue),
                    Company = GetValue(CompanyName.DisplayValue),
                    Country = GetValue(Country.DisplayValue),
                    Email = Email.DisplayValue,
                    EmailConfirm = Email.DisplayValue,
                    State = GetValue(State.DisplayValue),
                    FirstName = FirstName.DisplayValue,
                    LastName = LastName.DisplayValue,
                    PostalCode = GetValue(Zip.DisplayValue),
                    SoftwareKey = LicenseManager.License?.SoftwareKey
                });

                // Reached only when Register completed without throwing.
                LicenseManager.License.Registered = true;
                
            }
            catch (System.Exception e)
            {
                Logger.Error(e.Message, e);
                UserNotification.SendError(e.Message, "Software Registration Failed");
                return false;
            }

            return true;
        }

        private string GetValue(string nonRequiredDisplayValue)
        {
            // Blank or whitespace-only input becomes "n/a", so "  " is sent as "n/a".
            return string.IsNullOrWhiteSpace(nonRequiredDisplayValue) ? "n/a" : nonRequiredDisplayValue;
        }

        private void Cancel()
        {
            // With a demo license the screen cannot be skipped; only a warning is shown.
            if (LicenseManager.IsDemoLicense)
            {
                UserNotification.SendWarning("Demo license requires registration", "Registration Required");
                
            }
            else
            {
                // Choosing Skip hides the screen; Cancel leaves it open.
                UserNotification.SendWarning("Skip software registration and register later?", "Skip Software Registration?", UserNotificationAction.ForAction(() =>
                {
                    Message?.Hide();
                }, "Skip"), UserNotificationAction.NoOp("Cancel"));
            }
        }
    }

    /// <summary>
    /// Holds one field's label, value, length limit, validation result and error text. Validation
    /// runs only from the DisplayValue setter when the value actually changes, so IsValid keeps its
    /// default of false until then.
    /// </summary>
    public class FormItem : GalaSoft.MvvmLight.ViewModelBase
    {
        public string DisplayName
        {
            get { return _displayName; }
            set { Set(ref _displayName, value); }
        }

        public string DisplayValue
        {
            get { return _displayValue; }
            set
            {
                if (Set(ref _displayValue, value))
                {
                    if (ValidateFunc != null)
                    {
                        IsValid =ValidateFunc(value, this);
                    }
                }
            }
        }

        public bool IsValid
        {
            get { return _isValid; }
            set { Set(ref _isValid, value); }
        }

        /// <summary>
        /// Used when an item sets no limit of its own.
        /// </summary>
        public int MaxLength { get; set; } = 30;

        public System.Func<string,FormItem, bool> ValidateFunc { get; set; }
        public bool Required {get;set;}
        public string Error
        {
            get { return _error; }
            set { Set(ref _error, value); }
        }

        private string _displayName;
        private string _displayValue;
        private string _error;
        private bool _isValid;
    }
}
