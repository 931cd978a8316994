/*
 * Adds two authentication guards: one throws when no session is active, and the other checks a
 * candidate password against length and character-class rules and reports the first rule that
 * fails as a message.
 */
using System.Text.RegularExpressions;

namespace Secretariat.Core.Auth
{
	public static class AuthenticationControllerExtensions
	{
		public static void AssertAuthenticated(this IAuthenticationController authController)
		{
			if (!authController.IsAuthenticated)
			{
				throw new System.InvalidOperationException("This action requires the user to be authenticated.");
			}
		}

		/// <summary>
		/// Checks run in the order empty, length, letter, digit, special character, and only the
		/// first failure is reported. For example, "abcdefgh" passes the length and letter checks,
		/// then fails on digits.
		/// </summary>
		public static bool ValidatePassword(this string password, out string errorMessage)
		{
			var input = password;
			errorMessage = null;

			if (string.IsNullOrWhiteSpace(input))
			{
				errorMessage = "Password should not be empty";
				return false;
			}
			if (input.Length < 8)
			{
				errorMessage = "Password must be at least 8 characters";
				return false;
			}

			Regex hasNumber = new Regex(@"[0-9]+");
			Regex hasLetters = new Regex(@"[A-Za-z]+");
			Regex hasSpecialChar = new Regex(@"[!@#$%^&*()_+=\[{\]};:<>|./?,-]");

			if (!hasLetters.IsMatch(input))
			{
				errorMessage = "Password should contain at least one character";
				return false;
			}
			else if (!hasNumber.IsMatch(input))
			{
				errorMessage = "Password should contain at least one numeric value";
				return false;
			}
			else if (!hasSpecialChar.IsMatch(input))
			{
				errorMessage = "Password should contain at least one special case characters";
				return false;
			}
			return true;
		}
	}
}
