/*
 * Code-behind for a view whose image buttons open a context menu on an ordinary click. The menu is
 * built from the ImageViewModel in the button's DataContext the first time that button is clicked,
 * then stored on the button so later clicks reuse it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Secretariat.Core;
using Secretariat.Core.ViewModel;

namespace Secretariat.WPF.Views
{
    /// <summary>
    /// Interaction logic for ZenbeviaUltrasoundImageTraitDataView.xaml
    /// </summary>
    public partial class ZenbeviaUltrasoundImageTraitDataView
    {
        public ZenbeviaUltrasoundImageTraitDataView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The menu holds a title item, disabled so it cannot be clicked, followed by View and
        /// Delete items wired to the image's SelectedCommand and CustomCommand. If the DataContext
        /// is not an ImageViewModel, the menu stays empty but is still opened.
        /// </summary>
        private void OnImageButtonClicked(object sender, RoutedEventArgs e)
        {
            var button = (FrameworkElement)sender;

            if (button.ContextMenu == null)
            {
                var contextMenu = new ContextMenu();
                button.ContextMenu = contextMenu;
                if (button.DataContext is ImageViewModel image)
                {
                    var textBlock = new TextBlock()
                    {
                        FontSize = 20,
                        FontWeight = FontWeights.Bold,
                        Margin = new Thickness(2),
                        Foreground = Brushes.Black
                    };
                    textBlock.DataContext = image;
                    // The title follows the image's Text through a binding rather than a copied
                    // string.
                    textBlock.SetBinding(TextBlock.TextProperty, new Binding("Text"));
                    contextMenu.Items.Add(new System.Windows.Controls.MenuItem
                    {
                        IsEnabled = false,
                        Header = textBlock
                    });

                    contextMenu.Items.Add(new Separator());
                    contextMenu.Items.Add(ResourceKeys.CreateMenuItem(this, "View", AppIcon.Preview, image.SelectedCommand));
                    contextMenu.Items.Add(ResourceKeys.CreateMenuItem(this, "Delete", AppIcon.RemoveNumpad, image.CustomCommand));
                }
            }
            // True on every click, whether the menu was just built or came from an earlier click.
            if (button.ContextMenu != null)
            {
                button.ContextMenu.IsOpen = true;
            }
        }
    }
}
