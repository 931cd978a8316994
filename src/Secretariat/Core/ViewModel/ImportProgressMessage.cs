/*
 * Carries an import request to the progress screen, holding the file path, form and trait
 * mappings, and precomputes the header index of each trait's selected columns. When shown, it
 * passes itself to the view model's OnLoad.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core;
using Mvvm.Core.Observable;
using Newtonsoft.Json;
using Secretariat.Core.Controller;
using Secretariat.Core.Model;
using Secretariat.Core.Service;
using System;
using System.Linq;
namespace Secretariat.Core.ViewModel
{
    public class ImportProgressMessage : ScreenChangeMessage<ImportProgressViewModel>
    {
        public TraitMappingViewModel[] TraitMappings { get; }
        public string FilePath { get; }
        public Form Form { get; }
        public (FormTrait trait, int[] columns)[] ColumnMapping { get; }

        public ImportProgressMessage(string filePath, Form form, string[] header, TraitMappingViewModel[] columnMapping) : base(ViewContext.CleanOnMain)
        {
            FilePath = filePath;
            Form = form;
            TraitMappings = columnMapping;
            // For example, header ["Name","Age"] with selections "Age" and "Missing" gives columns
            // [1]. Unmatched selections return -1 and are dropped, so a trait can end with an
            // empty array.
            ColumnMapping = columnMapping
                .Select(vm => (vm.FormTrait, vm.ColumnMappings
                    .Select(c => Array.IndexOf(header, c.SelectedColumn))
                    .Where(c => c != -1).ToArray()))
                .ToArray();
            Type = ScreenRequestType.ShowView;
        }

        protected override void OnShow(ViewHost viewHost, ViewModelBase viewModel, bool isReshow)
        {
            base.OnShow(viewHost, viewModel, isReshow);

            // Runs after base.OnShow, so loading begins once the base display step is done.
            ViewModel.OnLoad(this);
        }
    }
}
