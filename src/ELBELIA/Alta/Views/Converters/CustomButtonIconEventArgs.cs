/*
 * Event data that names a button icon and a parameter; IconView is the only settable property, so
 * a handler can hand back a FrameworkElement through it.
 */
using System;
using System.Windows;

namespace ELBELIA.Alta.Views.Converters
{
	public class CustomButtonIconEventArgs : EventArgs
	{
		public CustomButtonIconEventArgs(ButtonIcons buttonIcon, object parameter)
		{
			ButtonIcon = buttonIcon;
			Parameter = parameter;
		}

		public ButtonIcons ButtonIcon { get; }
		public object Parameter { get; }
		public FrameworkElement IconView { get; set; }
	}
}
