/*
 * Named context value compared by name rather than by reference. Two instances built with the same
 * name are equal and hash alike, and ToString returns the name. Three shared instances are
 * predefined, and CleanOnMain carries the name "CleanMain".
 */
namespace Mvvm.Core
{
    public class ViewContext
    {
        #region Static Fields

        public static readonly ViewContext Any = new ViewContext("Any");

        public static readonly ViewContext Application = new ViewContext("Application");

        public static readonly ViewContext CleanOnMain = new ViewContext("CleanMain");

        #endregion

        #region Fields

        private readonly string _name;

        #endregion

        #region Constructors and Destructors

        public ViewContext(string name)
        {
            _name = name;
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Dereferences other without a check, so the public Equals filters out null before calling
        /// it.
        /// </summary>
        protected bool Equals(ViewContext other)
        {
            return string.Equals(_name, other._name);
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
            // An exact type match is required, so a subclass instance with the same name is not
            // equal.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((ViewContext)obj);
        }

        public override int GetHashCode()
        {
            if (_name == null)
            {
                return 0;
            }
            return _name.GetHashCode();
        }

        public static bool operator ==(ViewContext left, ViewContext right)
        {
            return Equals(left, right);
        }

        public static bool operator !=(ViewContext left, ViewContext right)
        {
            return !Equals(left, right);
        }

        public override string ToString()
        {
            // A null name formats to an empty string.
            return string.Format("{0}", _name);
        }

        #endregion
    }
}
