/*
 * Wraps a structured server error body in an exception that keeps the parsed response and builds
 * its message from the text plus each model-state message, one per line.
 */
using System;
using System.Text;

namespace Secretariat.Core.Auth
{
	public class CylefenCloudErrorException : Exception
	{
		public CylefenCloudErrorResponse ErrorResponse { get; }

		public CylefenCloudErrorException(CylefenCloudErrorResponse errorResponse) : base(CreateMessageString(errorResponse))
		{
			this.ErrorResponse = errorResponse;
		}

		private static string CreateMessageString(CylefenCloudErrorResponse errorResponse)
		{
			var sb = new StringBuilder();
			// A null response or message still appends a line break.
			sb.AppendLine(errorResponse?.Message);
			if (errorResponse?.ModelState != null)
			{
				foreach (string[] state in errorResponse.ModelState.Values)
				{
					foreach (var s in state)
					{
						sb.AppendLine(s);
					}
				}
			}

			return sb.ToString();
		}

	}
}
