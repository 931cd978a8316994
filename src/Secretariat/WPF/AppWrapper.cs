/*
 * Adapts App to the IApplication interface, forwarding metadata, admin status, UI-thread
 * invocation and elevated restart to the wrapped App instance. Ioc instead reads App's static
 * container, so it is null until App.Start has initialized it, and CompanyWebsite comes from the
 * resources.
 */
using System;
using Mvvm.Core;

namespace Secretariat.WPF
{
    class AppWrapper : System.IApplication
    {
        private readonly App _app;

        public AppWrapper(App app)
        {
            _app = app;
        }

        public string Product => _app.Product;

        public void InvokeOnUI(Action action)
        {
            _app.InvokeOnUI(action);
        }

        public void BeginInvokeOnUI(Action action)
        {
            _app.BeginInvokeOnUI(action);
        }

        public T InvokeOnUI<T>(Func<T> action)
        {
            return _app.InvokeOnUI(action);
        }

        public bool IsAdmin => _app.IsAdmin;

        public IAppServiceContainer Ioc => App.Ioc;

        public string Version => _app.Version;
        public string CompanyWebsite => Properties.Resources.CompanyWebsite;

        public string Description => _app.Description;

        public string Company => _app.Company;

        public string Title => _app.Title;

        public string Copyright => _app.Copyright;

        public bool RestartElevated(params string[] args)
        {
            return _app.RestartElevated(args);
        }
    }
}
