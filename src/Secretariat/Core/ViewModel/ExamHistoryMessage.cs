using Mvvm.Core;
using Secretariat.Core.Model;
namespace Secretariat.Core.ViewModel
{
    /// <summary>
    /// A <see cref="ScreenChangeMessage{T}"/> for <see cref="ExamHistoryViewModel"/>
    /// messages
    /// </summary>
    /// <seealso cref="Mvvm.Core.ScreenChangeMessage{T}" />
    public class ExamHistoryMessage : ScreenChangeMessage<ExamHistoryViewModel>
    {
		/// <summary>
		/// Initializes a new instance of the <see cref="ExamHistoryMessage"/> class.
        /// </summary>
        /// <param name="selectedAnimal">The selected animal.</param>
        public ExamHistoryMessage(FormDataSearchResult selectedAnimal) : base(ViewContext.CleanOnMain)
		{
			SelectedAnimal = selectedAnimal;
		}

        /// <summary>
        /// Gets the selected animal.
        /// </summary>
        /// <value>The selected animal.</value>
        public FormDataSearchResult SelectedAnimal { get; }

		/// <summary>
		/// Gets or sets a value indicating whether this is a report view model.
		/// </summary>
		public bool IsReportViewModel { get; set; }

		/// <summary>
		/// Called when [show].
		/// </summary>
		/// <param name="viewHost">The view host.</param>
		/// <param name="viewModel">The view model.</param>
		protected override void OnShow(ViewHost viewHost, GalaSoft.MvvmLight.ViewModelBase viewModel, bool isReshow)
        {
            // The base runs first so the view model is attached before OnLoad reads it; this
            // message carries the selected animal into that call.
            base.OnShow(viewHost,viewModel, isReshow);

            // OnLoad receives the whole message, so SelectedAnimal and IsReportViewModel must be
            // set before the screen is shown.
            this.ViewModel.OnLoad(this);


        }
    }
}
