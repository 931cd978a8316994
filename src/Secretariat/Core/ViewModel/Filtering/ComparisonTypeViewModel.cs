/*
 * Pairs a fixed Comparison value with a bindable label. The label starts as
 * comparison.ToDisplayName() and raises change notifications through Set when it is reassigned.
 */
using GalaSoft.MvvmLight;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel.Filtering
{
    public class ComparisonTypeViewModel : ViewModelBase
    {
        public Comparison Comparison { get; }

        private string _displayName;
        public string DisplayName
        {
            get => _displayName;
            set => Set(ref _displayName, value);
        }

        public ComparisonTypeViewModel(Comparison comparison)
        {
            this.Comparison = comparison;
            this.DisplayName = comparison.ToDisplayName();
        }
    }
}
