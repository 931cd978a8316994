/*
 * Drives a three-step password reset: request a token for a username, verify the token the user
 * types, then set a new password. ResetPasswordMessage passes itself to OnLoad, which stores it
 * and starts the flow at SendEmail. NextCommand then runs GoNext on a worker thread behind a
 * progress indicator, and a successful token request or verification moves State forward one step.
 * The header, the button text and which input is visible are all computed from State, so changing
 * it raises notifications for each of them. After a successful reset the screen hides itself and
 * opens the login screen for the same username.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.Notification;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Auth;

namespace Secretariat.Core.ViewModel
{
    public class ResetPasswordViewModel : ScreenViewModel<ResetPasswordMessage>
    {
        private readonly IAuthenticationController _authenticationController;
        private readonly IApplication _app;
        private readonly ILogger _logger;
        private bool _isTokenValidated;
        private string _token;
        private ViewState _state;
        private ICommand _closeCommand;
        private ICommand _nextCommand;
        private string _username;
        private string _password;
        private string _confirmPassword;
        private bool _invalidPassword;
        /// <summary>
        /// Stored only when the token-generation hint contains an "@", then appended on its own
        /// line under the ValidateToken header; a hint without one appears only in the toast.
        /// </summary>
        private string _emailHint;

        public ResetPasswordViewModel(IAuthenticationController authenticationController, IApplication app, ILogger logger)
        {
            _authenticationController = authenticationController;
            _app = app;
            _logger = logger;
        }

        public bool IsTokenValidated
        {
            get => _isTokenValidated;
            set => Set(ref _isTokenValidated, value);
        }

        /// <summary>
        /// For each of the three states exactly one of these flags is true, so the view shows one
        /// input group at a time.
        /// </summary>
        public bool ShowEmailInput => State == ViewState.SendEmail;
        public bool ShowTokenInput => State == ViewState.ValidateToken;
        public bool ShowPasswordInput => State == ViewState.ResetPassword;

        public ViewState State
        {
            get => _state;
            private set
            {
                // Set returns false when the value is unchanged, so the derived properties are
                // re-announced only on an actual transition.
                if (Set(ref _state, value))
                {
                    RaisePropertyChanged(nameof(ShowEmailInput));
                    RaisePropertyChanged(nameof(ShowTokenInput));
                    RaisePropertyChanged(nameof(ShowPasswordInput));
                    RaisePropertyChanged(nameof(HeaderMessage));
                    RaisePropertyChanged(nameof(NextButtonText));
                }
            }
        }

        public string Token
        {
            get => _token;
            set => Set(ref _token, value);
        }

        /// <summary>
        /// Hides through the message stored by OnLoad, so the command relies on OnLoad having run
        /// first.
        /// </summary>
        public ICommand CloseCommand => _closeCommand ?? (_closeCommand = new RelayCommand(() => Message.Hide()));

        public ResetPasswordMessage Message { get; private set; }

        public string HeaderMessage
        {
            get
            {
                switch (State)
                {
                    case ViewState.SendEmail:
                        return "Enter your clinic name and you will receive an email shortly with a password reset token.";
                    case ViewState.ValidateToken:
                        // With a stored hint the header is the instruction sentence, a newline,
                        // then the hint; with no hint it is the sentence alone.
                        string hint = string.Empty;
                        if (_emailHint != null)
                        {
                            hint = Environment.NewLine + _emailHint;
                        }
                        return "Enter the token you received via email." + hint;
                    case ViewState.ResetPassword:
                        return "Enter your new password.";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public string NextButtonText
        {
            get
            {
                switch (State)
                {
                    case ViewState.SendEmail:
                    case ViewState.ValidateToken:
                        return "continue";
                    case ViewState.ResetPassword:
                        return "reset password";
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        public ICommand NextCommand => _nextCommand ?? (_nextCommand = new RelayCommand(Next));

        public string Username
        {
            get => _username;
            set => Set(ref _username, value);
        }

        public string Password
        {
            get => _password;
            set => Set(ref _password, value);
        }

        public string ConfirmPassword
        {
            get => _confirmPassword;
            set
            {
                if (Set(ref _confirmPassword, value))
                {
                    InvalidatePassword();
                }
            }
        }

        /// <summary>
        /// Returns true when the passwords differ or the password is blank or shorter than 8
        /// characters; for example, "secret1" matching itself still returns true because of its
        /// length. Only the mismatch part is written to InvalidPassword, which is recomputed here
        /// when ConfirmPassword changes and on each reset attempt.
        /// </summary>
        private bool InvalidatePassword()
        {
            InvalidPassword = Password != ConfirmPassword;
            if (InvalidPassword)
                return true;

            if (string.IsNullOrWhiteSpace(Password) || Password.Length < 8)
                return true;

            return false;
        }

        public bool InvalidPassword
        {
            get => _invalidPassword;
            set => Set(ref _invalidPassword, value);
        }

        /// <summary>
        /// Runs as the RelayCommand handler: the progress indicator stays up while GoNext runs on a
        /// thread-pool task and is hidden when that task completes.
        /// </summary>
        private async void Next()
        {
            var message = ProgressMessage.Show();
            await Task.Run(async () => await GoNext());
            message.Hide();
        }

        private async Task GoNext()
        {
            // Each case makes one server call for the current State and changes State only on
            // success; a failure leaves State as it was, so pressing next again retries the same
            // step.
            switch (State)
            {
                case ViewState.SendEmail:
                    try
                    {
                        (bool Success, string Hint) result = await _authenticationController.GeneratePasswordResetToken(Username);
                        if (result.Success)
                        {
                            State = ViewState.ValidateToken;
                            if (!string.IsNullOrEmpty(result.Hint))
                            {
                                ToastNotification.SendSuccess($"Verification code sent to email: {result.Hint}", "Email Sent");
                                if (result.Hint.Contains("@"))
                                    _emailHint = result.Hint;
                            }
                        }
                        else
                        {
                            // On failure the returned hint goes to the log, while the user sees
                            // only a generic message about the tenant name.
                            _logger.Warn($"Token generation failed: {result.Hint}");
                            ToastNotification.SendError($"Failed to generate a password reset token. Ensure the tenant name is correct.", "Error");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("An error occurred while requesting a password reset token.", ex);
                        ToastNotification.SendError($"An error occurred while attempting to generate a password reset token: {ex.Message}", "Error");
                    }
                    break;
                case ViewState.ValidateToken:
                    try
                    {
                        // The token is trimmed here and again in the reset call, so the same value
                        // is verified and later used to reset.
                        if (await _authenticationController.VerifyPasswordResetToken(Username, Token.Trim()))
                        {
                            State = ViewState.ResetPassword;
                        }
                        else
                        {
                            ToastNotification.SendError($"The token is invalid. Ensure that the token is entered correctly and has not expired.", "Error");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("An error occurred while validating a password reset token.", ex);
                        ToastNotification.SendError($"An error occurred while attempting to verify the password reset token: {ex.Message}", "Error");
                    }

                    break;
                case ViewState.ResetPassword:
                    try
                    {
                        // Only a mismatch is reported here as a mismatch. A blank or short
                        // matching password is reported by the length check below.
                        if (InvalidatePassword() && InvalidPassword)
                        {
                            ToastNotification.SendError("Passwords do not match", "Invalid Password");
                            // break leaves the switch case from inside the try, so the server is
                            // not called.
                            break;
                        }

                        // Length is counted in string characters: "abcdefgh" passes at 8, and
                        // "abcdefg" fails.
                        if (String.IsNullOrWhiteSpace(Password) || Password.Length < 8)
                        {
                            ToastNotification.SendError("Must be at least 8 characters", "Invalid Password");
                            break;
                        }

                        if (await _authenticationController.ResetPassword(Username, Token.Trim(), Password))
                        {
                            State = ViewState.ResetPassword;
                            ToastNotification.SendSuccess("Password was reset successfully.", "Reset");
                            // GoNext runs on a worker thread, so the login screen's Show is queued
                            // to the UI thread; LoginOnly and the username carry this user over to
                            // it.
                            Message.Hide();
                            var message = new LoginScreenMessage { Username = Username, LoginOnly = true };
                            _app.BeginInvokeOnUI(() => message.Show());
                        }
                        else
                        {
                            ToastNotification.SendError($"Failed to reset password. Ensure that the token has not expired.", "Error");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("An error occurred while resetting password.", ex);
                        ToastNotification.SendError($"An error occurred while attempting to reset your password: {ex.Message}", "Error");
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }

        }

        public override void OnLoad(ResetPasswordMessage message)
        {
            // Called on every show, including reshows. It resets the flow to its first step and
            // clears the token by writing the backing fields directly, so no change notification
            // is raised for Token or IsTokenValidated.
            Message = message;
            _isTokenValidated = false;
            _token = "";
            State = ViewState.SendEmail;
            // A blank username in the message keeps whatever Username the view model already held.
            if (!String.IsNullOrWhiteSpace(message.Username))
            {
                Username = Message.Username;
            }
        }

        public enum ViewState
        {
            SendEmail,
            ValidateToken,
            ResetPassword
        }
    }
}
