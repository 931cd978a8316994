/*
 * Backs the About popup: AboutMessage opens AboutViewModel as a popup dialog and, once shown,
 * hands itself to the view model's OnLoad so Cancel can later hide it. The view model's text
 * properties are rebuilt from the application and license manager on each read, and its commands
 * each show another screen message.
 */
using System;
using GalaSoft.MvvmLight.Command;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class AboutMessage : ScreenChangeMessage<AboutViewModel>
    {
        public AboutMessage() : base(ViewContext.CleanOnMain)
        {
            Type = ScreenRequestType.PopupDialog;
        }

        protected override void OnShow(ViewHost viewHost, GalaSoft.MvvmLight.ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            ViewModel.OnLoad(this);
        }
    }

    public class AboutViewModel : ScreenViewModel<AboutMessage>
    {
        public AboutViewModel(IApplication application, ICylefenLicenseManager licenseManager)
        {
            LicenseManager = licenseManager;
            Application = application;
        }

        private enum LicenseTypeEnum
        {
            Full,
            Demo,
            Office
        }

        #region Commands
        private RelayCommand _cancelCommand;

        #region Public Properties

        /// <summary>
        /// Each command is created on first read, and the same instance is returned afterwards.
        /// </summary>
        public RelayCommand CancelCommand =>
            _cancelCommand ?? (_cancelCommand = new RelayCommand(Cancel));

        private RelayCommand _changeLicenseKeyCommand;

        public RelayCommand ChangeLicenseKeyCommand =>
            _changeLicenseKeyCommand ?? (_changeLicenseKeyCommand = new RelayCommand(ChangeLicenseKey));

        private RelayCommand _registerLicenseCommand;

        public RelayCommand RegisterLicenseCommand =>
            _registerLicenseCommand ?? (_registerLicenseCommand = new RelayCommand(RegisterLicense));

        private RelayCommand _viewEulaCommand;

        public RelayCommand ViewEulaCommand =>
            _viewEulaCommand ?? (_viewEulaCommand = new RelayCommand(ViewEula));
        #endregion Public Properties

        #endregion Commands

        private AboutMessage Message { get; set; }

        private ICylefenLicenseManager LicenseManager { get; set; }
        private IApplication Application { get; set; }

        public string VersionNumber => $"Version: {Application.Version}";

        /// <summary>
        /// Shows MISSING when the license manager has no license.
        /// </summary>
        public string LicenseKey => $"License Key: {LicenseManager.License?.SoftwareKey ?? "MISSING"}";

        public string CompanyWebsite => Application.CompanyWebsite;

        /// <summary>
        /// Taken from the application's Description rather than a separate phone field.
        /// </summary>
        public string SupportPhone => Application.Description;

        public string CopyrightInfo => Application.Copyright;

        public string CompanyName => Application.Company;

        /// <summary>
        /// Registration is offered only while the license is not registered.
        /// </summary>
        public bool RegisterLicenseVisibility => !LicenseManager.IsRegistered;

        public string LicenseType
        {
            get
            {
                switch(WhichLicenseType()) { 
                    case LicenseTypeEnum.Demo:
                        return "License Type: Demo";
                    case LicenseTypeEnum.Full:
                        // Full licenses that were activated offline get a suffix saying so.
                        return "License Type: Full" + (LicenseManager.IsOfflineActivation?" (Activated Offline)":"");
                    case LicenseTypeEnum.Office:
                        return "License Type: Office";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
        /// <summary>
        /// Formats the cloud expiration as year, abbreviated month and day, and reports No when
        /// there is no cloud attribute or no date.
        /// </summary>
        public string CloudAccessExpires => LicenseManager.CloudAttribute != null && LicenseManager.CloudAttribute?.ExpirationDate != null? 
                "Cloud Access:  Expires " + LicenseManager.CloudAttribute?.ExpirationDate?.ToString("yyyy-MMM-dd") 
                : "Cloud Access: No";


        /// <summary>
        /// Demo is checked first, so a demo that is also an office license reports Demo; anything
        /// neither demo nor office counts as Full.
        /// </summary>
        private LicenseTypeEnum WhichLicenseType()
        {
            if(LicenseManager.IsDemoLicense)
                return LicenseTypeEnum.Demo;
            if (!LicenseManager.IsOfficeLicense)
                return LicenseTypeEnum.Full;
            return LicenseTypeEnum.Office;
        }

        private void ChangeLicenseKey()
        {
            var message = new LicenseInfoScreenMessage();
            message.Show();
        }

        private void RegisterLicense()
        {
            var message = new RegisterMessage();
            message.Show();
        }

        private void ViewEula()
        {
            var message = new EULAMessage();
            message.Show();
        }

        /// <summary>
        /// Does nothing before OnLoad has stored the message.
        /// </summary>
        private void Cancel()
        {
            Message?.Hide();
        }

        public override void OnLoad(AboutMessage message)
        {
            Message = message;
        }
    }
}
