/*
 * Base for records owned by a user and a tenant. Only the id strings are serialized, and the
 * object setters keep those ids in step.
 */
using Newtonsoft.Json;
using Secretariat.Shared.Model;

namespace Secretariat.Core.Model
{
	public abstract class TenantObject : DataObject, ITenantObject
	{
		private Tenant _tenant;
		private User _user;

		public string TenantId { get; set; }
		public string UserId { get; set; }

		[JsonIgnore]
		public User User { get { return _user; } set { _user = value; UserId = value?.Id; } }

		[JsonIgnore]
		public Tenant Tenant { get { return _tenant; } set { _tenant = value; TenantId = value?.Id; } }

		public static User CurrentUser
		{
			get { return User.Current; }
		}

		public override void InitializeNew()
		{
			// Stamps new objects with the active user's ids before the base initialization runs;
			// with no active user, both ids stay null.
			this.UserId = CurrentUser?.Id;
			this.TenantId = CurrentUser?.TenantId;
			base.InitializeNew();
		}
	}
}
