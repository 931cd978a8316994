// TEMPORARY scratch for local builds only (VM helper) - to be deleted.
namespace JS.Mvvm.Core { }
namespace LorroMex.Util { }
namespace LorroMex.Core.Helpers { }
namespace LorroMex.Core.Extensions { }
namespace LorroMex.Core.Utility { }
namespace LorroMex.Core.Log { }
namespace LorroMex.Core.State { }
namespace LorroMex.ViewModel { }
namespace Mvvm.Core.Observable { }
namespace Mvvm.Core.Messaging { }
namespace Mvvm.Core.Extensions { }
namespace Secretariat.Core.ViewModel
{
    public class ImportProgressViewModel : Mvvm.Core.ViewModel.ScreenViewModel<ImportProgressMessage>
    { public override void OnLoad(ImportProgressMessage message) { } }
}
