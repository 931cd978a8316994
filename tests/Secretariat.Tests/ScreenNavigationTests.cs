using System;
using System.Collections.Generic;
using GalaSoft.MvvmLight;
using LorroMex.Logging;
using Mvvm.Core;
using Mvvm.Core.ViewModel;
using SimpleInjector;
using Xunit;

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

    class Presenter : IViewPresenter
    {
        public object Shown;
        public object NotificationContent { get; set; }
        public IList<string> ViewAssemblies => null;
        public void ShowView(object nativeView, ScreenRequest request) => Shown = nativeView;
        public void ShowDialog(object nativeView, ScreenRequest request) { }
        public void HideView(ScreenRequest request) => Shown = null;
        public void HideDialog(ScreenRequest request) { }
    }

    class Services : IAppServiceContainer
    {
        public readonly Container Container = new Container();
        public T Get<T>() where T : class => Container.GetInstance<T>();
        public object Get(Type type) => Container.GetInstance(type);
        public void Dispose() => Container.Dispose();
    }

    [Fact]
    public void ShownScreen_NavigatedBack_RestoresPreviousScreen()
    {
        var services = new Services();
        var presenter = new Presenter();
        services.Container.RegisterInstance<IAppServiceContainer>(services);
        services.Container.RegisterInstance<IViewPresenter>(presenter);
        services.Container.RegisterInstance<ILog>(new LogWrapper(new DebugLogger()));
        services.Container.Register<IViewFactory, ViewFactory>(Lifestyle.Singleton);
        services.Container.Register<IViewModelLocator, ViewModelLocator>(Lifestyle.Singleton);
        services.Container.Register<IViewHost, ViewHost>(Lifestyle.Singleton);
        var locator = services.Get<IViewModelLocator>();
        var host = locator.ViewHost;
        host.Register<FirstViewModel, FirstPage>();
        host.Register<SecondViewModel, SecondPage>();

        var first = new ScreenChangeMessage<FirstViewModel>(ViewContext.Application);
        first.Show();
        var firstPage = Assert.IsType<FirstPage>(presenter.Shown);
        var second = new ScreenChangeMessage<SecondViewModel>(ViewContext.Application);
        var secondHidden = false;
        second.Hidden += (s, e) => secondHidden = true;
        second.Show();
        Assert.Same(second.ViewModel, Assert.IsType<SecondPage>(presenter.Shown).DataContext);
        Assert.Equal(2, host.ViewStackCount);

        host.NavigateBackCommand.Execute(null);

        Assert.True(secondHidden);
        Assert.Same(firstPage, presenter.Shown);
        Assert.Same(first, host.CurrentRequest.Message);
        Assert.True(first.IsReshow);
        Assert.Same(first.ViewModel, firstPage.DataContext);
        Assert.Equal(1, host.ViewStackCount);
    }
}
