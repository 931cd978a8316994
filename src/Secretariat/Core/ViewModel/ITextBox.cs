/*
 * View-side text box: appends text with an optional color string or brush object, scrolls, clears,
 * counts lines, and trims with ReduceTo, whose count defaults to 1.
 */
using System.Windows;
using Mvvm.Core;

namespace Secretariat.Core.ViewModel
{
    public interface ITextBox : IView
    {
        void AppendText(string text);
        void AppendText(string text, string color);
        void AppendText(string text, object brush);

        bool IsReadOnly { get; set; }
        bool AcceptsReturn { get; set; }

        void ScrollToEnd();
        void Clear();
        int LineCount { get; }

        void ReduceTo(int count = 1);
    }
}
