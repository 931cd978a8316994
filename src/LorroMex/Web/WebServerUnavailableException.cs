/*
 * Exception type with the standard constructors, which forward any message and inner exception to
 * the base Exception.
 */
using System;

namespace LorroMex.Web
{
   public class WebServerUnavailableException : Exception
   {
      public WebServerUnavailableException()
      {
      }

      public WebServerUnavailableException(string message) : base(message)
      {
      }

      public WebServerUnavailableException(string message, Exception innerException) : base(message, innerException)
      {
      }
   }
}
