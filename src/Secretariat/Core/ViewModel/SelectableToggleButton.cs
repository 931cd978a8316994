using System;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Menu item that supports toggling based on selection
    /// </summary>
    /// <typeparam name="T">The item key type</typeparam>
    public class SelectableToggleButton<T> : MenuItem<T>
    {
        #region Private Variables

        /// <summary>
        /// Private backing variable to the IsToggled property.
        /// </summary>
        private bool _isToggled;

        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="SelectableToggleButton{T}" /> class.
        /// </summary>
        /// <param name="action">Function to execute when this item is selected.</param>
        /// <param name="text">Display the given text.</param>
        /// <param name="key">Store the given value as an item key.</param>
        public SelectableToggleButton(Action<MenuItem<T>> action, string text, T key) : base(action, key, text)
        {
        }
        
        #endregion

        #region Public Properties

        /// <summary>
        /// Gets of sets whether this button is toggled
        /// </summary>
        public bool IsToggled
        {
            get { return _isToggled; }
            // The false argument means this change is not broadcast through the messenger; only
            // property-changed listeners see it.
            set { Set(ref _isToggled, value, false, nameof(IsToggled)); }
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Choosing the button again while it is already selected flips IsToggled, so repeated
        /// picks alternate it on and off.
        /// </summary>
        protected override void Select()
        {
            // IsSelected is read before base.Select runs, so the first pick only selects the item
            // and leaves IsToggled unchanged.
            if (IsSelected)
            {
                IsToggled = !IsToggled;
            }
            base.Select();
        }

        #endregion
    }
}
