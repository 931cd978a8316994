/*
 * Code-behind for the form overlay view; it exposes the WPF DataContext through the IView
 * interface.
 */
using Mvvm.Core;

namespace Mvvm.Overlay.Views
{
    public partial class FormOverlayView : IView
    {
        public FormOverlayView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// An explicit implementation that forwards to the framework DataContext.
        /// </summary>
        object IView.DataContext { get { return DataContext; } set { DataContext = value; } }
    }
}
