/*
 * Context that a trait data view model works within: the logger, application, storage and
 * services, plus the FormTrait, FormData and Trait being edited, its TraitData view model, and
 * next and previous commands. Two flags say whether data entry is supported and whether only
 * display text is loaded.
 */
using LorroMex.Logging;
using Mvvm.Core;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public interface ITraitDataHost
    {
        ILogger Logger { get; }

        System.IApplication App { get; }

        IDataStorage Storage { get; }

        IAppServiceContainer Services { get; }

        FormTrait FormTrait { get; }

        FormData FormData { get; }

        Trait Trait { get; }

        TraitDataViewModel TraitData { get; }

        System.Windows.Input.ICommand NextCommand { get; }

        System.Windows.Input.ICommand PreviousCommand { get; }

        void Invalidate();

        bool SupportsDataEntry { get; }

        bool LoadDisplayTextOnly { get; }
    }
}
