/*
 * A ContentControl subtype that adds no members of its own.
 */
using System.Windows.Controls;

namespace Secretariat.WPF.Views
{
    public class SlideStepItem : ContentControl
    {
    }
}
