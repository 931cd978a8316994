using GalaSoft.MvvmLight;
using Mvvm.Core;

namespace Secretariat.Core.ViewModel;

/// <summary>
/// Message that shows the home screen in the application context and tells its view model to load
/// on each show.
/// </summary>
public class HomeScreenMessage : ScreenChangeMessage<HomeScreenViewModel>
{
    public HomeScreenMessage() : 
	    base(ViewContext.Application)
    {}

    protected override void OnShow( ViewHost viewHost, ViewModelBase viewModel, bool isReshow )
    {
		// NOTE: we want to notify the viewmodel to prepare for show
		base.OnShow( viewHost, viewModel, isReshow );
		base.ViewModel.OnLoad( this );
    }
}
