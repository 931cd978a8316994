/*
 * Builds the home screen's three-entry menu (start, reports, search) and opens the matching screen
 * when an entry is picked. The reports path shows a progress indicator, gets root forms on a
 * worker task, drops excluded ones, adds the user report form when signed in, then shows a type
 * selector on the UI thread. Picking a type generates the report on a further task. An auth status
 * change resets the cached form list, and Cleanup unsubscribes from that event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Logging;
using Mvvm.Core.ViewModel;
using Secretariat.Core.Auth;
using Secretariat.Core.Model;

namespace Secretariat.Core.ViewModel;

public class HomeScreenViewModel :
    ScreenViewModel< HomeScreenMessage >
{
    readonly IAuthenticationController _authController;
    /// <summary>
    /// Set to null whenever the auth status changes, so the next reports run reads storage again.
    /// </summary>
    IEnumerable< Form > _rootForms;

    public HomeScreenViewModel(
        IApplication app, 
        IDataStorage storage,
        ILogger logger,
        IAuthenticationController authController)
    {
        _authController = authController;
        App = app;
        Storage = storage;
        Logger = logger;

        Logger.Debug( "Constructing Home Screen" );

        Menu = new ObservableCollection< MenuItem >();
        InitializeHomeMenu();

        // This handler must be removed in Cleanup, or the controller's event keeps this view model
        // reachable.
        _authController.AuthorizationStatusChanged += OnAuthStatusChanged;
    }

    void OnAuthStatusChanged( object sender, EventArgs e )
    {
        _rootForms = null;
    }

    public IApplication App { get; }
    public IDataStorage Storage { get; }

    public ObservableCollection< MenuItem > Menu { get; }
    public ILogger Logger { get; }

    void InitializeHomeMenu()
    {
        Menu.Clear();
        Menu.Add( new MenuItem( ShowStart, "start", AppIcon.StartIcon ) );
        Menu.Add( new MenuItem( ShowReports, "reports", AppIcon.ReportsIcon ) );
        Menu.Add( new MenuItem( ShowSearch, "search", AppIcon.SearchIcon ) );
    }

    void ShowSearch( MenuItem obj )
    {
        var msg = new SearchScreenMessage();
        msg.Show();
    }    

    /// <summary>
    /// Adapts the Task-returning overload to the menu item's callback signature.
    /// </summary>
    async void ShowReports( MenuItem obj)
    {
        await ShowReports();
    }

    public Task ShowReports()
    {
        var p = ProgressMessage.Show();

        return Task.Run( async () =>
        {
            // Reuses the cached list when present, otherwise reads root forms from storage; the
            // cache is only ever cleared here, never filled. A failed read is logged and hides the
            // progress indicator.
            List< Form > forms;
            try
            {
                // ToList makes a fresh list, so the Add below never changes the cached sequence.
                forms = _rootForms?.ToList() ?? ( await Storage.GetRootForms() ).ToList();
            }
            catch ( Exception e )
            {
                Logger.Error( e.Message, e );
                App.BeginInvokeOnUI( () => p.Hide() );
                return;
            }
            // A form is kept when Current is null (null != true is true) or when its reserved name
            // is not in the excluded set.
            forms = forms.Where( f => (AppDataObjects.Current?.ExcludedReportForms.Contains( f.ReservedName ) != true ) ).ToList();

            if ( _authController.IsAuthenticated )
                forms.Add( ReservedForms.UserReportForm );

            var msg = new FormTypeSelectorMessage( forms ) { TypeName = "Report" };
            // Selected is null when the selector closes with no choice, and then no report is
            // generated.
            msg.Hidden += ( sender, args ) =>
            {                
                if ( msg.Selected != null)
                {
                    var selectedReportType = msg.Selected;
                    var progress = ProgressMessage.Show();
                    Task.Run( async () =>
                    {
                        try
                        {
                            await FormDataMultiSelectViewModel.ShowGenerateReport( selectedReportType, Storage, null );
                        }
                        finally
                        {
                            // Hiding in finally keeps the second indicator from staying on screen
                            // if generation throws.
                            App.BeginInvokeOnUI( () => progress.Hide() );
                        }
                        
                    }).DoNotAwait( Logger );
                }
            };

            // This code runs on a worker task, so UI calls are marshalled, and the progress
            // indicator is hidden before the selector appears.
            App.BeginInvokeOnUI( () =>
            {
                p.Hide();
                msg.Show();
            });
        });
    }

    void ShowStart( MenuItem obj )
    {
        var msg = new StartScreenMessage();
        msg.Show();
    }

    public override void OnLoad( HomeScreenMessage message )
    {
        Logger.Debug( message.IsReshow ? "Reshowing Home Screen" : "Loading Home Screen" );
    }

    public override void Cleanup()
    {
        Logger.Debug( "Cleaning Home Screen" );
        _authController.AuthorizationStatusChanged -= OnAuthStatusChanged;
        base.Cleanup();
    }
}
