/*
 * Modal screen request that opens NewTraitViewModel for the given Form. Result holds the trait
 * that the view model produces. After the base show, each show hands this message to the view
 * model's OnLoad.
 */
using System;
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public class NewTraitMessage : ScreenChangeMessage<NewTraitViewModel>
    {
        public NewTraitMessage(Form form) : base(ViewContext.CleanOnMain)
        {
            Form = form;
            Type = ScreenRequestType.Modal;
        }

        public Form Form { get; }
        public FormTrait Result { get; set; }

        protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            ViewModel.OnLoad(this);
        }
    }
}
