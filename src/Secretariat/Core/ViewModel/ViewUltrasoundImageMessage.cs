/*
 * Carries one image to the ultrasound image screen, with navigation prevented, and hands itself to
 * that screen's view model after each show.
 */
using Mvvm.Core;

namespace Secretariat.Core.ViewModel
{
    public class ViewUltrasoundImageMessage : ScreenChangeMessage<ViewUltrasoundImageViewModel>
    {
        public ViewUltrasoundImageMessage(ImageViewModel image) : base(ViewContext.CleanOnMain)
        {
            Image = image;
            IsNavigationPrevented = true;
        }

        /// <summary>
        /// Starts false; nothing in this class sets it.
        /// </summary>
        public bool Deleted { get; set; }
        public ImageViewModel Image { get; }

        protected override void OnShow(ViewHost viewHost, GalaSoft.MvvmLight.ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            // This also runs on reshows, because isReshow is not checked here.
            ViewModel.OnLoad(this);
        }
    }
}
