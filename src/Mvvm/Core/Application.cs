/*
 * Declares what a host application must supply (product details, admin state, a service container,
 * UI-thread invoking and elevated restart) and a Mvvm object wrapping one. Its constructor stores
 * itself in the static Current, so Current returns the most recently constructed instance. Its
 * other members forward to the application.
 */
using Mvvm.Core;

namespace System
{
    public interface IApplication
    {
        string Product { get; }

        string Version { get; }

        string CompanyWebsite { get; }

        string Description { get; }

        string Company { get; }

        string Title { get; }

        string Copyright { get; }

        bool IsAdmin { get; }

        IAppServiceContainer Ioc { get; }

        void InvokeOnUI(Action action);

        void BeginInvokeOnUI(Action action);

        T InvokeOnUI<T>(Func<T> action);

        bool RestartElevated(params string[] args);
    }

    public class Mvvm
    {
        public Mvvm(IApplication application)
        {
            // A null application throws here, before Current is replaced.
            Application = application ?? throw new ArgumentNullException(nameof(application));
            Current = this;
        }

        public static Mvvm Current { get; private set; }

        public IApplication Application { get; }

        public IAppServiceContainer Ioc => Application.Ioc;

        public bool IsAdmin => Application.IsAdmin;

        public void InvokeOnUI(Action action) => Application.InvokeOnUI(action);

        public void BeginInvokeOnUI(Action action) => Application.BeginInvokeOnUI(action);
    }
}
