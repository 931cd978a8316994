/*
 * Typed screen-change message that fixes the view model type to T, so GetViewModelType reports T
 * and GetViewModel returns the stored instance. OnShow replaces that instance with the one the
 * host passes in.
 */
namespace Mvvm.Core
{
    using System;

using GalaSoft.MvvmLight;

    public partial class ScreenChangeMessage<T> : ScreenChangeMessage
        where T : ViewModelBase, IScreenViewModel
    {
        #region Constructors and Destructors

        public ScreenChangeMessage(T viewmodel, ViewContext context)
        {
            ViewModel = viewmodel;
            ViewContext = context;
        }

        /// <summary>
        /// ViewModel stays null until OnShow supplies one.
        /// </summary>
        public ScreenChangeMessage(ViewContext context)
        {
            ViewContext = context;
        }

        public T ViewModel { get; internal set; }

        protected internal override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);

            // The cast throws InvalidCastException if the host passes a non-null view model that
            // is not a T.
            ViewModel = (T)viewModel;
        }

        public override Type GetViewModelType()
        {
            return typeof(T);
        }

        public override ViewModelBase GetViewModel()
        {
            return ViewModel;
        }

        #endregion
    }
}
