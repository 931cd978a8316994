/*
 * A screen-change message that shows TraitFilterViewModel for one FormTrait. It carries the
 * filters chosen there back to the sender through AppliedFilters.
 */
using Mvvm.Core;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class TraitFilterMessage
        : ScreenChangeMessage<TraitFilterViewModel>
    {
        public TraitFilterMessage( FormTrait formTrait )
            : base( ViewContext.CleanOnMain )
        {
            FormTrait = formTrait;
            Type = ScreenRequestType.Show;
        }

        public FormTrait FormTrait { get; }

        /// <summary>
        /// Filled by TraitFilterViewModel.Apply. It stays unset when the screen is closed without
        /// applying or when building the filters throws.
        /// </summary>
        public System.Collections.Generic.ICollection<TraitFilter> AppliedFilters { get; set; }

        protected override void OnShow(ViewHost viewHost, GalaSoft.MvvmLight.ViewModelBase viewModel, bool isReshow )
        {
	        base.OnShow(viewHost, viewModel, isReshow);
            // Runs after the base show logic, so the view model gets this message, and with it the
            // FormTrait, each time the screen is shown, reshows included.
            ViewModel.OnLoad( this );
        }
    }
}
