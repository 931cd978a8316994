/*
 * Registers two screen view models with pages on the host shared through the program fixture,
 * shows them in order, then navigates back and checks that the first screen is reshown on its
 * original page. Stack counts are measured against a baseline taken before showing anything,
 * because the host is shared. The test ends by showing a screen with a supplied view model and
 * hiding what it opened.
 */
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using Xunit;

/// <summary>
/// Tests in the same xUnit collection share one fixture instance and do not run in parallel with
/// each other.
/// </summary>
[Collection("Program")]
public class ScreenNavigationTests
{
    public class FirstViewModel : ScreenViewModel<ScreenChangeMessage<FirstViewModel>>
    {
        public override void OnLoad(ScreenChangeMessage<FirstViewModel> message) { }
    }

    public class SecondViewModel : ScreenViewModel<ScreenChangeMessage<SecondViewModel>>
    {
        public override void OnLoad(ScreenChangeMessage<SecondViewModel> message) { }
    }

    public class FirstPage : IView { public object DataContext { get; set; } }

    public class SecondPage : IView { public object DataContext { get; set; } }

    readonly ProgramFixture _program;

    public ScreenNavigationTests(ProgramFixture program) => _program = program;

    [Fact]
    public void ShownScreen_NavigatedBack_RestoresPreviousScreen()
    {
        var presenter = (TestViewPresenter)_program.Ioc.Get<IViewPresenter>();
        var host = _program.Ioc.Get<IViewModelLocator>().ViewHost;
        host.Register<FirstViewModel, FirstPage>();
        host.Register<SecondViewModel, SecondPage>();
        // The shared host may already hold views, so later checks use offsets from this count.
        var below = host.ViewStackCount;

        var first = new ScreenChangeMessage<FirstViewModel>(ViewContext.Application);
        first.Show();
        // The last presented view is kept so the test can later confirm it receives the restored
        // view model.
        var firstPage = Assert.IsType<FirstPage>(presenter.Views[^1]);
        var second = new ScreenChangeMessage<SecondViewModel>(ViewContext.Application);
        var secondHidden = false;
        // The handler is attached before showing, so a hide during back navigation is recorded.
        second.Hidden += (s, e) => secondHidden = true;
        second.Show();
        Assert.Same(second.ViewModel, Assert.IsType<SecondPage>(presenter.Views[^1]).DataContext);
        Assert.Equal(below + 2, host.ViewStackCount);

        // This should hide the second screen and reshow the first, taking the stack from below + 2
        // to below + 1.
        host.NavigateBackCommand.Execute(null);

        Assert.True(secondHidden);
        Assert.Same(first, host.CurrentRequest.Message);
        Assert.True(first.IsReshow);
        Assert.Same(first.ViewModel, firstPage.DataContext);
        Assert.Equal(below + 1, host.ViewStackCount);

        var given = new SecondViewModel();
        var shownWithGiven = ScreenChangeMessage.Show(ViewContext.Application, given);
        Assert.Same(given, shownWithGiven.ViewModel);
        // Both screens still shown are hidden at the end, since the host outlives this test.
        shownWithGiven.Hide();
        first.Hide();
    }
}
