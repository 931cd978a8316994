/*
 * Contracts for an MVVM navigation layer on MvvmLight. View models (ICleanup or ViewModelBase) are
 * mapped to views, a view host shows and hides screens from ScreenRequest objects, and a presenter
 * puts native views and dialogs on screen. Screen view models are loaded with a typed
 * ScreenChangeMessage, while service lookup, command requery and logging get small interfaces of
 * their own.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using GalaSoft.MvvmLight;

namespace Mvvm.Core
{
    public interface IView
    {
        object DataContext { get; set; }
    }

    /// <summary>
    /// Works on native view objects rather than IView, each call taking the ScreenRequest that
    /// asked for the show or hide.
    /// </summary>
    public interface IViewPresenter
    {
        object NotificationContent { get; set; }

        IList<string> ViewAssemblies { get; }

        void ShowView(object nativeView, ScreenRequest request);

        void ShowDialog(object nativeView, ScreenRequest request);

        void HideView(ScreenRequest request);

        void HideDialog(ScreenRequest request);
    }

    /// <summary>
    /// Register pairs a view model type with a view type. The GetView overloads resolve a view from
    /// a view type, a view model instance or a view model type.
    /// </summary>
    public interface IViewFactory
    {
        IView GetView<TOut>() where TOut : IView;

        IView GetView(Type viewType);

        IView GetView(ICleanup viewModel);

        IView GetViewForViewModel<TViewModel>() where TViewModel : ICleanup;

        void Register<TViewModel, TView>() where TViewModel : ICleanup where TView : IView;

        Type GetViewType(ICleanup viewModel);

        Type GetViewType(ViewModelBase viewModel);
    }

    /// <summary>
    /// Exposes the stack of shown screens through ViewStackCount and HomeIsOnStack, and raises
    /// ScreenChanged, Closing and InvalidateTitle.
    /// </summary>
    public interface IViewHost
    {
        bool HomeIsOnStack { get; set; }

        string Title { get; }

        ICommand NavigateBackCommand { get; }

        ICommand NavigateNextCommand { get; }

        ICommand SelectOkCommand { get; }

        bool HasView { get; }

        bool HasDialog { get; }

        ScreenRequest CurrentRequest { get; }

        int ViewStackCount { get; }

        bool IsNotificationVisible { get; }

        event EventHandler InvalidateTitle;

        event EventHandler Closing;

        event EventHandler ScreenChanged;

        void ShowView(ScreenRequest request, ViewModelBase viewModel);

        void HideView(ScreenRequest screenRequest);

        bool TryGetViewTitle(out string title);

        void NotifyClosing();

        void Register<TViewModel, TView>() where TViewModel : ViewModelBase where TView : IView;

        bool NavigateHome();

        void RaiseInvalidateTitle();
    }

    public interface IViewModelLocator
    {
        IViewHost ViewHost { get; }

        void Bind<T, T1>() where T : ICleanup where T1 : class, ICleanup, T;

        /// <summary>
        /// newInstance chooses a fresh view model or a reused one. onCreateAction, when given, maps
        /// the created model to a ViewContext.
        /// </summary>
        T GetFromKernel<T>(ViewContext context = null, bool newInstance = true, Func<T, ViewContext> onCreateAction = null) where T : ICleanup;

        ICleanup GetFromKernel(Type viewModelType, ViewContext context, bool newInstance = true, Func<ICleanup, ViewContext> onCreateAction = null);

        ViewContext GetViewContext(ICleanup viewModel);

        void Cleanup();
    }

    public interface IAppServiceProvider
    {
        T Get<T>() where T : class;

        object Get(Type type);
    }

    /// <summary>
    /// A provider that is also IDisposable, so its owner is expected to dispose it.
    /// </summary>
    public interface IAppServiceContainer : IAppServiceProvider, IDisposable
    {
    }

    public interface IScreenViewModel
    {
        ICommand NavigateNextCommand { get; }

        ICommand SelectOkCommand { get; }

        bool CanNavigateBack();

        void OnNavigateBack(BackNavigationArgs args);
    }

    /// <summary>
    /// T is contravariant, so a view model loading a base ScreenChangeMessage type can stand where
    /// one for a derived message is expected.
    /// </summary>
    public interface IScreenViewModel<in T> : IScreenViewModel where T : ScreenChangeMessage
    {
        void OnLoad(T message);
    }

    public interface ITitledScreenViewModel
    {
        string Title { get; }
    }

    public interface ICommandManager
    {
        event EventHandler InvalidateRequery;

        void InvalidateRequerySuggested();
    }

    /// <summary>
    /// The same calls as LorroMex's ILogger minus IsDebugEnabled, Fatal and Error(Exception);
    /// LogWrapper bridges the two.
    /// </summary>
    public interface ILog
    {
        void Debug(string message, Exception exception = null);

        void Info(string message, Exception exception = null);

        void Warn(string message, Exception exception = null);

        void Error(string message, Exception exception = null);

        void DebugFormatted(string format, params object[] args);

        void InfoFormatted(string format, params object[] args);

        void WarnFormatted(string format, params object[] args);

        void ErrorFormatted(string format, params object[] args);
    }
}
