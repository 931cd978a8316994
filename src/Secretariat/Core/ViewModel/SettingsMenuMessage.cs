using System;
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Mvvm.Core.Notification;

namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// Message to load the settings view.
    /// </summary>
    public class SettingsMenuMessage : ScreenChangeMessage<SettingsMenuViewModel>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingsMenuMessage"/> class.
        /// </summary>
        public SettingsMenuMessage() : base(ViewContext.CleanOnMain)
        {
            // CleanSwitch together with CleanOnMain opens settings on a fresh page in the main
            // context instead of stacking on the current screen.
            Type = ScreenRequestType.CleanSwitch;
        }

        /// <summary>
        /// Called when view is shown.
        /// </summary>
        /// <param name="viewHost">Host where view is displayed.</param>
        /// <param name="viewModel">View model for the view.</param>
        /// <param name="isReshow">If true, the view is being reshown and not displayed for the first time.</param>
        protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            // The base call runs first so the view is hosted before the view model loads. OnLoad
            // then runs on every show, including reshows.
            base.OnShow(viewHost, viewModel, isReshow);
            //viewModel is the SettingsMenuViewModel
            ViewModel.OnLoad(this);
        }
    }
}
