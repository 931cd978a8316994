/*
 * Wraps a ScreenChangeMessage for the hub's events. It reads Token and Type from the message on
 * each access and carries its own view model and reshow flag. Two requests are equal when their
 * messages are equal, and the hash comes from the message, so the extra fields play no part in
 * equality.
 */
namespace Mvvm.Core
{
    using System;

    using GalaSoft.MvvmLight;

    public class ScreenRequest : IEquatable<ScreenRequest>
    {
        #region Constructors and Destructors

        public ScreenRequest(ScreenChangeMessage message)
        {
            Message = message;
        }

        #endregion

        #region Public Properties

        public ScreenChangeMessage Message { get; }

        /// <summary>
        /// This throws NullReferenceException if the request was built with a null message.
        /// </summary>
        public string Token => Message.Token;

        public ScreenRequestType Type => Message.Type;

        public ViewModelBase ViewModel { get; internal set; }

        public bool IsReshow { get; set; }

        #endregion

        #region Public Methods and Operators

        public bool Equals(ScreenRequest other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return Equals(Message, other.Message);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            // An exact type match is required, so a derived request never equals a base one.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((ScreenRequest)obj);
        }

        public override int GetHashCode()
        {
            // A null message hashes to 0, which agrees with Equals, since two null messages
            // compare equal.
            if (Message == null)
            {
                return 0;
            }
            return Message.GetHashCode();
        }

        public static bool operator ==(ScreenRequest left, ScreenRequest right)
        {
            // object.Equals handles nulls and then calls the overridden Equals, so the operator
            // does not recurse into itself.
            return Equals(left, right);
        }

        public static bool operator !=(ScreenRequest left, ScreenRequest right)
        {
            return !Equals(left, right);
        }

        #endregion
    }
}
