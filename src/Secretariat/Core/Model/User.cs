/*
 * User record whose Current property resolves the active user through the app's service locator on
 * every read.
 */
using System;
using Microsoft.WindowsAzure.MobileServices;
using Newtonsoft.Json.Linq;
using Secretariat.Core.Auth;

namespace Secretariat.Core.Model
{
	public sealed class User : DataObject, ITenantObject
	{
		public static User Current
        {
            get
            {
                return System.Mvvm.Current.Ioc.Get<IAuthenticationController>().ActiveUser;
            }
        }

		public string Username { get; set; }
		public String TenantId { get; set; }

		public override void InitializeNew()
		{
			base.InitializeNew();
			// Uses the first ten characters of Id, so Id must already be set by base.InitializeNew
			// and be at least ten characters long.
			Username = this.Id.Substring(0, 10);
		}
	}
}
