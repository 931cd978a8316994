/*
 * Holds two WpfViewHost instances, one for screens and one for dialogs, plus a plain
 * ContentControl for notifications, and republishes their current views as bindable properties.
 * Each Show or Hide call goes to the matching host and is followed at once by a change
 * notification for Content or DialogContent. A hidden view stays reported until its slide-out
 * ends, so the hosts' ViewChanged events raise the same notification again once it does.
 */
using GalaSoft.MvvmLight;
using Mvvm.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
namespace Secretariat.WPF
{
    public class WpfViewPresenter : ObservableObject, IViewPresenter
    {
        public WpfViewHost ScreenHost { get; }

        public ContentControl NotificationHost { get; }

        public WpfViewHost DialogHost { get; }

        public object Content => this.ScreenHost.View;

        public object DialogContent => this.DialogHost.View;

        public object NotificationContent
        {
            get
            {
                return this.NotificationHost.Content;
            }
            set
            {
                this.NotificationHost.Content = value;
                this.RaisePropertyChanged("NotificationContent");
            }
        }

        /// <summary>
        /// A new list is built on each read, holding only the full name of the assembly defining
        /// this presenter's runtime type.
        /// </summary>
        public IList<string> ViewAssemblies
        {
            get
            {
                return new List<string>
                {
                    base.GetType().Assembly.FullName
                };
            }
        }

        public WpfViewPresenter()
        {
            this.ScreenHost = new WpfViewHost();
            this.ScreenHost.ViewChanged += this.OnScreenHostViewChanged;
            this.DialogHost = new WpfViewHost();
            this.DialogHost.ViewChanged += this.OnDialogHostViewChanged;
            this.NotificationHost = new ContentControl();
        }

        public void ShowView(object nativeView, ScreenRequest request)
        {
            this.ScreenHost.Show(nativeView, request);
            this.RaisePropertyChanged("Content");
        }

        public void ShowDialog(object nativeView, ScreenRequest request)
        {
            this.DialogHost.Show(nativeView, request);
            this.RaisePropertyChanged("DialogContent");
        }

        /// <summary>
        /// Right after a slide-out starts, Content still returns the outgoing view;
        /// OnScreenHostViewChanged reports the changed stack once it ends.
        /// </summary>
        public void HideView(ScreenRequest request)
        {
            this.ScreenHost.Hide(request);
            this.RaisePropertyChanged("Content");
        }

        public void HideDialog(ScreenRequest request)
        {
            this.DialogHost.Hide(request);
            this.RaisePropertyChanged("DialogContent");
        }

        private void OnDialogHostViewChanged(object sender, EventArgs e)
        {
            this.RaisePropertyChanged("DialogContent");
        }

        private void OnScreenHostViewChanged(object sender, EventArgs e)
        {
            this.RaisePropertyChanged("Content");
        }
    }
}
