/*
 * JSON error body read for 400 and 409 tenant-creation responses.
 */
using System.Collections.Generic;

namespace Secretariat.Core.Auth
{
	public class CylefenCloudErrorResponse
	{
		public string Message { get; set; }
		public Dictionary<string, string[]> ModelState { get; set; }
	}
}
