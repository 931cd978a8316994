/*
 * Menu-driven host whose menu items are keyed by FormTrait. It exposes next and previous commands,
 * its trait data hosts, a logger and the final Form.
 */
using System.Collections.Generic;
using System.Windows.Input;
using LorroMex.Logging;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel
{
    public interface IFormDataHost : IMenuItemViewModel<IMenuItem<FormTrait>>
    {
        ICommand NextCommand { get; }

        ICommand PreviousCommand { get; }

        IList<ITraitDataHost> FormTraits { get; }

        ILogger Logger { get; }

        Form FinalForm { get; }
    }
}
