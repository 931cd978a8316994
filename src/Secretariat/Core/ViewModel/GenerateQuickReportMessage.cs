/*
 * Opens the quick-report screen with the search results and generation path it was built with, as
 * a shared perspective screen with a bottom-sheet slide. After showing, it passes itself to the
 * view model's OnLoad.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Secretariat.Core.Model;
using System;
using System.Collections.Generic;

namespace Secretariat.Core.ViewModel
{
    public class GenerateQuickReportMessage : ScreenChangeMessage<GenerateQuickReportViewModel>
    {
        public GenerateQuickReportMessage(ICollection<FormDataSearchResult> reportItems, ReportGenerationPath path)
            : base(ViewContext.CleanOnMain)
        {
            Path = path;
            ReportItems = reportItems;
            Type = ScreenRequestType.PerspectiveShared;
            Animation = AnimationType.SlideBottomSheetLeft;
        }

        public ICollection<FormDataSearchResult> ReportItems { get; }
        public ReportGenerationPath Path { get; }
        /// <summary>
        /// Unlike ReportItems and Path, these two can be set after construction.
        /// </summary>
        public (Trait trait, FormDataSearchResult form)[] RelatedData { get; set; }
        public Form ReportType { get; set; }

        protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);
            // This runs after the base show on every call, including reshows, because isReshow is
            // not checked.
            ViewModel.OnLoad(this);
        }
    }
}
