/*
 * Shows a report preview inside a window sized from the primary screen. The window trims the
 * ribbon, adds a page-setup lightbox and lets the user switch the page between landscape and
 * portrait. The constructor sets the size and hands the lightbox to the preview control, which
 * starts hidden. It also applies a theme, checks the landscape radio and then edits the ribbon.
 * The orientation handlers flip the report's Landscape flag and rebuild the document. The window
 * command handlers expect the command parameter to be the Window.
 */
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Printing;
using DevExpress.XtraReports.UI;
using GalaSoft.MvvmLight.Command;
using Secretariat.WPF.Views;
using System;
using System.Windows;
using System.Windows.Input;
using Secretariat.WPF.Properties;
using Page = DevExpress.XtraPrinting.Page;

namespace Secretariat.WPF
{
    /// <summary>
    /// Interaction logic for ReportPreviewWindow.xaml
    /// </summary>
    public partial class ReportPreviewWindow : Window
    {
        public ReportPreviewWindow()
        {
            InitializeComponent();
            // Uses 85% of the screen height, so a 1080-pixel screen gives 918. The width is 90%
            // capped at 900: 1920 gives 900, while 800 gives 720.
            Height = SystemParameters.FullPrimaryScreenHeight * 0.85;
            Width = Math.Min(SystemParameters.FullPrimaryScreenWidth * 0.9, 900);
            Loaded += OnLoad;
            // The preview control gets the lightbox so it can show page setup itself; it stays
            // hidden until then.
            ReportPreviewControl.PageSetupLightbox = PageSetupLightbox;
            PageSetupLightbox.Visibility = Visibility.Hidden;
            ThemeManager.SetTheme(PageSetupLightbox, Theme.Office2016White);
            // Only the radio is set here; the report's own Landscape value is left unchanged.
            LandscapeRadio.IsChecked = true;
            ReportPreviewControl.CursorMode = CursorModeType.Default;

            CustomizeRibbon();
        }

        private async void OnLoad(object sender, RoutedEventArgs e)
        {
            // This is a gross hack forcing a rerendering of the ReportPreviewControl
            // technically there may be an issue with the width of the document viewer after timing out
            // on the first run. A restart works, as does either shrinking out or maximizing
            // then restoring the window, but I was having trouble getting any of those
            // to work programmatically.
            if (WindowState != WindowState.Maximized)
            {
                await System.Threading.Tasks.Task.Delay(500);
                // The window widens to 95% of the screen, capped at 920, so a 1920-pixel screen
                // gives 920. A maximized window skips this step.
                Width = Math.Min(SystemParameters.FullPrimaryScreenWidth * 0.95, 920);
            }
        }

        public ReportPreviewControl PreviewControl => ReportPreviewControl;

        /// <summary>
        /// Each RemoveAction hides a built-in ribbon element by its name. The InsertAction adds a
        /// "Save PDF" button to exportGroup, which runs the control's ExportCommand with the
        /// parameter "Pdf".
        /// </summary>
        private void CustomizeRibbon()
        {
            PreviewControl.ActualCommandProvider.RibbonActions.Add(new DevExpress.Xpf.Bars.RemoveAction()
            {
                ElementName = "fileGroup"
            });
            PreviewControl.ActualCommandProvider.RibbonActions.Add(new DevExpress.Xpf.Bars.RemoveAction()
            {
                ElementName = "bExportCsv"
            });
            PreviewControl.ActualCommandProvider.RibbonActions.Add(new DevExpress.Xpf.Bars.RemoveAction()
            {
                ElementName = "bDocumentMap"
            });
            PreviewControl.ActualCommandProvider.RibbonActions.Add(new DevExpress.Xpf.Bars.RemoveAction()
            {
                ElementName = "bParameters"
            });
            PreviewControl.ActualCommandProvider.RibbonActions.Add(new DevExpress.Xpf.Bars.RemoveAction()
            {
                ElementName = "bEditingFields"
            });
            PreviewControl.ActualCommandProvider.RibbonActions.Add(new DevExpress.Xpf.Bars.RemoveAction()
            {
                ElementName = "bPrintDirect"
            });
            PreviewControl.ActualCommandProvider.RibbonActions.Add(new DevExpress.Xpf.Bars.RemoveAction()
            {
                ElementName = "bWatermark"
            });
            PreviewControl.ActualCommandProvider.RibbonActions.Add(new DevExpress.Xpf.Bars.InsertAction()
            {
                ContainerName = "exportGroup",
                Element = new DevExpress.Xpf.Bars.BarButtonItem()
                {
                    Content = "Save PDF",
                    Hint = "Export PDF",
                    LargeGlyph = DevExpress.Images.ImageResourceCache.Default.GetImage("images/export/exporttopdf_32x32.png").GetImageStream(),
                    CommandParameter = "Pdf",
                    Command = PreviewControl.ExportCommand,
                }
            });
        }

        private RelayCommand _closePageSetupCommand;
        /// <summary>
        /// Made on the first read and reused after that, so every binding gets the same command.
        /// </summary>
        public RelayCommand ClosePageSetupCommand => _closePageSetupCommand ?? 
                                                     (_closePageSetupCommand = new RelayCommand(ClosePageSetup));
        private void ClosePageSetup()
        {
            PageSetupLightbox.Visibility = Visibility.Hidden;
        }

        private void CloseWindowExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
        }

        private void MinimizeWindowExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // The command parameter must be a Window; anything else fails the cast.
            SystemCommands.MinimizeWindow((Window)e.Parameter);
        }

        private void MaximizeWindowExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            // Whether to restore or maximize depends on this window's state, but the action goes
            // to the window passed as the parameter.
            if (WindowState == WindowState.Maximized)
            {
                SystemCommands.RestoreWindow((Window)e.Parameter);
            }
            else
            {
                SystemCommands.MaximizeWindow((Window)e.Parameter);
            }
        }

        private void OnLandscapeClick(object sender, RoutedEventArgs e)
        {
            // Does nothing unless the source is an XtraReport that is not yet landscape. This
            // avoids rebuilding the document when the user clicks the radio that is already
            // checked.
            if (ReportPreviewControl.DocumentSource is XtraReport report && !report.Landscape)
            {
                report.Landscape = true;
                // Rebuilds the pages with the new orientation; passing true asks for the pages to
                // be built in the background.
                report.CreateDocument(true);
            }
        }

        private void OnPortraitClick(object sender, RoutedEventArgs e)
        {
            // Mirrors OnLandscapeClick: it only rebuilds when the report is currently landscape.
            if (ReportPreviewControl.DocumentSource is XtraReport report && report.Landscape)
            {
                report.Landscape = false;
                report.CreateDocument(true);
            }
        }
    }
}
