/*
 * Drives a screen that either creates a clinic account or logs in to one, set up from a
 * LoginScreenMessage. The username, password and email setters, and the mode switch, call
 * Invalidate whenever the value actually changes. Invalidate recomputes the email visibility and
 * password error, raises notifications for the derived validity properties and makes the submit
 * command re-query CanSubmit. Submit optionally creates the tenant, then logs in and synchronizes,
 * writes the outcome back onto the message and hides it on success. Close and ForgotPassword also
 * hide the message, and ForgotPassword opens a reset screen seeded with the current username.
 */
using GalaSoft.MvvmLight.Command;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Auth;
using Secretariat.Core.Data;
using Secretariat.Core.Model;
using Secretariat.Core.Services;
using System;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Input;
using LorroMex.Logging;
using Mvvm.Core.Notification;

namespace Secretariat.Core.ViewModel
{
    public class LoginScreenViewModel : ScreenViewModel<LoginScreenMessage>
    {
	   private readonly IAuthenticationController _authController;
	   private readonly ISynchronizationController _syncController;
	   private readonly IDataStorage _storage;
	   private readonly IMachineIdProvider _idProvider;
	   private readonly IAppSettings _settings;
	   private readonly ILogger _logger;
	   private readonly CloudController _cloudController;
	   private string _usernameLabel;
	   private bool _showEmail;
	   private string _username;
	   private string _password;
	   private string _email;
	   private RelayCommand _submitCommand;
	   private RelayCommand _closeCommand;
	   private string _passwordError;
	   private bool _loginOnly;

	   public LoginScreenViewModel( IAuthenticationController authController, ISynchronizationController syncController,
		  IDataStorage storage, IMachineIdProvider idProvider, IAppSettings settings, ILogger logger, CloudController cloudController )
	   {
		  _authController = authController;
		  _syncController = syncController;
		  _storage = storage;
		  _idProvider = idProvider;
		  _settings = settings;
		  _logger = logger;
		  _cloudController = cloudController;
	   }

	   /// <summary>
	   /// Takes the message and applies its mode and login-only flag. When a username is supplied,
	   /// the Username setter runs Invalidate if the value differs, so the explicit call at the end
	   /// is skipped.
	   /// </summary>
	   public override void OnLoad( LoginScreenMessage message )
	   {
		  Message = message;
		  // _isCreateAccount starts as true, so without ShowLoginScreen the screen stays in
		  // create-account mode.
		  if (Message.ShowLoginScreen)
			 IsLogin = true;
		  LoginOnly = Message.LoginOnly;

		  if (Message.Username != null)
		  {
			 Username = Message.Username;
			 return;
		  }

		Invalidate();
	   }

	   public bool LoginOnly
        {
            get { return _loginOnly; }
            set { Set(ref _loginOnly, value); }
        }

	   public LoginScreenMessage Message { get; private set; }

	   public bool IsCreateAccount
	   {
		  get { return _isCreateAccount; }
		  set
		  {
			 if (Set(ref _isCreateAccount, value))
				Invalidate();
		  }
	   }

	   /// <summary>
	   /// Derived properties such as PasswordLabel, InvalidPassword, InvalidEmail and
	   /// InvalidUsername have no setters, so the bindings refresh only through the notifications
	   /// raised here. The label is "Clinic Name" in both modes.
	   /// </summary>
	   private void Invalidate()
	   {
		  UsernameLabel = "Clinic Name";
		  ShowEmail = IsCreateAccount;

		  // The password rules apply only when creating an account, and switching to login clears
		  // any earlier error.
		  if (IsCreateAccount)
			 ValidatePassword();
		  else
			 PasswordError = null;

		  RaisePropertyChanged( nameof( PasswordLabel ) );
		  RaisePropertyChanged( nameof( InvalidPassword ) );
		  RaisePropertyChanged( nameof( InvalidEmail ) );
		  RaisePropertyChanged( nameof( InvalidUsername ) );

		  SubmitCommand.RaiseCanExecuteChanged();
	   }

	   public bool IsLogin
	   {
		  get { return !IsCreateAccount; }
		  set { IsCreateAccount = !value; }
	   }

	   public string UsernameLabel
	   {
		  get { return _usernameLabel; }
		  set { Set( ref _usernameLabel, value ); }
	   }

	   public bool ShowEmail
	   {
		  get { return _showEmail; }
		  set { Set( ref _showEmail, value ); }
	   }

	   public string Username
	   {
		  get { return _username; }
		  set
		  {
			 if (Set( ref _username, value ))
				Invalidate();
		  }
	   }

	   public string Password
	   {
		  get { return _password; }
		  set
		  {
			 if (Set( ref _password, value ))
				Invalidate();
		  }
	   }

	   public string PasswordError
	   {
		  get { return _passwordError; }
		  set { Set( ref _passwordError, value ); }
	   }

	   private void ValidatePassword()
	   {
		  // The out message from the ValidatePassword extension becomes the error text that
		  // PasswordLabel can show.
		  PasswordError = Password.ValidatePassword( out var error ) ? null : error;
	   }

	   public string Email
	   {
		  get { return _email; }
		  set
		  {
			 if (Set( ref _email, value ))
				Invalidate();
		  }
	   }

	   public RelayCommand SubmitCommand
	   {
		  // Created on first use, with CanSubmit deciding whether it is enabled.
		  get { return _submitCommand ?? ( _submitCommand = new RelayCommand( Submit, CanSubmit ) ); }
	   }

	   /// <summary>
	   /// Runs the network work inside Task.Run and updates the progress message's status at each
	   /// stage. Exceptions are caught inside the task, so the method itself always reaches
	   /// msg.Hide.
	   /// </summary>
	   private async void Submit()
	   {
		  var msg = ProgressMessage.Show("Logging in...", true);
		  var success = false;

		  await Task.Run(async () =>
		  {
			 try
			 {
				if (IsCreateAccount)
				{
				    _logger.Info("Creating new clinic account: " + Username);

					msg.Status = "Creating Account";
				    await _authController.CreateTenantAsync(Username, Password, Email);
				}

			    msg.Status = "Logging in";

				// A user name stored in settings takes precedence over the one from the machine id
				// provider. LoginAsync gets the clinic name, this user name and the password.
				var userName = !string.IsNullOrEmpty(_settings.UserName) ? _settings.UserName : _idProvider.GetUserName();
                await _authController.LoginAsync(Username, userName, Password);
                // Set right after login, so an exception during synchronization is still shown to
                // the user but Message.Result stays true.
                success = true;

                msg.Status = "Synchronizing Data";
			    await _syncController.SynchronizeAsync();

                // SkipLogin is cleared and saved only once synchronization has finished without
                // throwing.
                _settings.SkipLogin = false;
                _settings.Save();
			 }
			 catch (CylefenCloudErrorException cex)
			 {
				_logger.Warn(cex.Message);
				// Cloud errors carry a readable message, so it is shown as a warning titled
				// "Failed to create account" in either mode.
				UserNotification.SendWarning(cex.Message, "Failed to create account");
			 }
			 catch (HttpRequestException hex)
			 {
				_logger.Error(hex.Message, hex);
				// For network failures a fixed hint is shown instead of the exception text.
				UserNotification.SendError("Your network connection may be preventing you from logging in.  Ensure you are connected to the internet and try again. ", "Cloud Login Failed");
			 }
		     catch (Exception ex)
		     {
                _logger.Error(ex.Message, ex);
                UserNotification.SendError(ex.Message, "Cloud Login Failed");
             }
		  });

		msg.Hide();
		// The result is written whether or not the attempt worked, but the screen closes only on
		// success so the user can retry.
		Message.Result = success;
		if (success)
			Message?.Hide();
	   }

	   public RelayCommand CloseCommand
	   {
		  get { return _closeCommand ?? ( _closeCommand = new RelayCommand( Close ) ); }
	   }

	   public string PasswordLabel
	   {
		  get
		  {
			 // In create mode, once a username and a password exist, the label itself turns into
			 // the validation error.
			 if (IsCreateAccount && !string.IsNullOrEmpty(Username) && Password != null)
				return PasswordError ?? "Password";

			 return "Password";
		  }
	   }

	   /// <summary>
	   /// A null password means the field was never filled in, so no error is flagged yet.
	   /// </summary>
	   public bool InvalidPassword { get { return PasswordError != null && Password != null; } }

	   /// <summary>
	   /// Setting Cancelled lets the caller tell a dismissed screen apart from a failed submit,
	   /// which only leaves Result false.
	   /// </summary>
	   private void Close()
	   {
		  if (Message != null)
		  {
			 Message.Cancelled = true;
			 Message.Hide();
		  }
	   }

	   /// <summary>
	   /// A null username only disables submitting without flagging the field. A four-character
	   /// password such as "abcd" fails the length check of at least five.
	   /// </summary>
	   private bool CanSubmit()
	   {
		  if (Username == null || InvalidUsername)
			 return false;

		  if ( string.IsNullOrWhiteSpace( Password ) || Password.Length < 5 )
			 return false;

		  if (IsCreateAccount && !string.IsNullOrEmpty(PasswordError))
			 return false;

		  if ( !ValidateEmail() )
			 return false;

            return true;
	   }

	   /// <summary>
	   /// Null counts as not yet entered rather than invalid. Anything shorter than four
	   /// characters, whitespace only, or containing a character from Path.GetInvalidFileNameChars
	   /// is rejected; for example, "Ab/c" fails on '/'.
	   /// </summary>
	   public bool InvalidUsername
	   {
		  get
		  {
			 if ( Username == null )
				return false;

			 if ( string.IsNullOrWhiteSpace( Username ) || Username.Length < 4 )
				return true;

			 char[] invalidChars = Path.GetInvalidFileNameChars();
			 if ( Username.Any( ( c ) => invalidChars.Contains( c ) ) )
				return true;

			 // no leading or trailing spaces in the username
			 if (Char.IsWhiteSpace( Username.Last() ) || Char.IsWhiteSpace( Username.First() ) )
				return true;
			 return false;
		  }
	   }

	   public bool InvalidEmail
	   {
		  // An email error is flagged only after both the email and the username have been
		  // entered.
		  get { return !ValidateEmail() && Email != null && Username != null; }
	   }

	   private bool _showPassword;
	   /// <summary>
	   /// Default mode is account creation; see OnLoad.
	   /// </summary>
	   private bool _isCreateAccount = true;

	   public bool ShowPassword
	   {
		  get { return _showPassword; }
		  set { Set(ref _showPassword, value); }
	   }

	   private bool ValidateEmail()
	   {
		  if (!ShowEmail)
			 return true;

		  if (string.IsNullOrWhiteSpace(Email))
			 return false;

		  return System.Text.RegularExpressions.Regex.Match(Email, @"^[A-z0-9._%+-]+@[A-z0-9.-]+\.[A-z]{2,}$").Success;
	   }

	   private ICommand _forgotPasswordCommand;

	   public ICommand ForgotPasswordCommand
	   {
		  get { return _forgotPasswordCommand ?? (_forgotPasswordCommand = new RelayCommand( ForgotPassword )); }
	   }

	   /// <summary>
	   /// Hides the login screen before showing the reset screen, without setting Result or
	   /// Cancelled on the message.
	   /// </summary>
	   private void ForgotPassword()
	   {
		  Message.Hide();
		  new ResetPasswordMessage()
		  {
			  Username = Username
		  }.Show();
	   }
    }
}
