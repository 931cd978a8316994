/*
 * A dialog request for FormOverlayViewModel carrying FormOverlayData and a MessageResult. On show
 * it runs the base handling, then passes itself to the view model's OnLoad.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core.Messages;

namespace Mvvm.Core.ViewModel.FormOverlay
{
    public class FormOverlayMessage : ScreenChangeMessage<FormOverlayViewModel>
    {
        public FormOverlayMessage(FormOverlayData data) : base(ViewContext.CleanOnMain)
        {
            Data = data;
            Type = ScreenRequestType.Dialog;
        }

        public FormOverlayData Data { get; }

        /// <summary>
        /// Starts as MessageResult.None, the enum's zero value, until something sets it.
        /// </summary>
        public MessageResult Result { get; set; }

        protected internal override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            ViewModel.OnLoad(this);
        }
    }
}
