// Stand-in for the DevExpress report engine and document preview (DevExpress.XtraReports, DevExpress.XtraPrinting,
// DevExpress.Xpf.Printing, DevExpress.Images): a renderer that is not available here. The preview control holds
// its document and ribbon customisations but draws no pages, and nothing can be exported.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DevExpress.Xpf.Bars;

namespace DevExpress.XtraPrinting
{
    public class Page
    {
    }
}

namespace DevExpress.XtraReports.UI
{
    public class XtraReport
    {
        public bool Landscape { get; set; }

        public object DataSource { get; set; }

        /// <summary>
        /// Builds no pages in this stub and ignores its argument; in DevExpress this generates the
        /// report's document, in the background when the argument is true.
        /// </summary>
        public void CreateDocument(bool buildPagesInBackground)
        {
        }
    }
}

namespace DevExpress.Xpf.Printing
{
    public enum CursorModeType
    {
        Default
    }

    public class DocumentCommandProvider
    {
        public ObservableCollection<BarAction> RibbonActions { get; } = new ObservableCollection<BarAction>();
    }

    public class DocumentPreviewControl : Control
    {
        public static readonly DependencyProperty DocumentSourceProperty = DependencyProperty.Register(
            "DocumentSource", typeof(object), typeof(DocumentPreviewControl), new PropertyMetadata(null));

        public static readonly DependencyProperty CursorModeProperty = DependencyProperty.Register(
            "CursorMode", typeof(CursorModeType), typeof(DocumentPreviewControl), new PropertyMetadata(CursorModeType.Default));

        public object DocumentSource
        {
            get => GetValue(DocumentSourceProperty);
            set => SetValue(DocumentSourceProperty, value);
        }

        public CursorModeType CursorMode
        {
            get => (CursorModeType)GetValue(CursorModeProperty);
            set => SetValue(CursorModeProperty, value);
        }

        public DocumentCommandProvider ActualCommandProvider { get; } = new DocumentCommandProvider();

        public ICommand ExportCommand { get; } = new ExportDocumentCommand();

        private class ExportDocumentCommand : ICommand
        {
            public event EventHandler CanExecuteChanged { add { } remove { } }

            public bool CanExecute(object parameter) => false;

            public void Execute(object parameter)
            {
                throw new NotSupportedException("Exporting needs the report renderer.");
            }
        }
    }
}

namespace DevExpress.Xpf.Bars
{
    public abstract class BarAction
    {
    }

    public class RemoveAction : BarAction
    {
        public string ElementName { get; set; }
    }

    public class InsertAction : BarAction
    {
        public string ContainerName { get; set; }
        public object Element { get; set; }
    }

    public class BarButtonItem
    {
        public object Content { get; set; }
        public object Hint { get; set; }
        public ImageSource LargeGlyph { get; set; }
        public ICommand Command { get; set; }
        public object CommandParameter { get; set; }
    }
}

namespace DevExpress.Images
{
    public class ImageResourceCache
    {
        public static ImageResourceCache Default { get; } = new ImageResourceCache();

        public ImageResource GetImage(string path)
        {
            return new ImageResource(path);
        }
    }

    public class ImageResource
    {
        public ImageResource(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public ImageSource GetImageStream()
        {
            return null;
        }
    }
}
