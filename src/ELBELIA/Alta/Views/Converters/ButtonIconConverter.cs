/*
 * Turns a ButtonIcons value into a new WPF element to place in a button. The static Convert
 * switches on the value. Most cases build a drawn vector Control, some return a finished element
 * directly, and the picture cases load a PNG resource through a pack URI into a uniformly
 * stretched Image. Values with no case of their own go to subscribers of the FindCustomIcon event.
 * When the parameter is a Brush, it becomes the Foreground only of icons that reach the end of the
 * method as a Control, and the instance Convert lets XAML bindings use the same mapping.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ELBELIA.Alta.Views.Converters
{
	public class ButtonIconConverter : IValueConverter
	{
		//Used for determining custom icons outside of the ButtonIcons config.
		public static event EventHandler<CustomButtonIconEventArgs> FindCustomIcon;
		/// <summary>
		/// Passes a null sender because the event is static; with no subscriber nothing changes the
		/// args, and the default case goes on with whatever IconView they already hold.
		/// </summary>
		static void RaiseFindCustomIcon(CustomButtonIconEventArgs e) => FindCustomIcon?.Invoke(null, e);

		/// <summary>
		/// Builds a new element on every call, which matters because a WPF element can have only
		/// one visual parent and so cannot be shared between buttons.
		/// </summary>
		public static FrameworkElement Convert(ButtonIcons buttonIcon, object parameter = null)
		{
			// Assigned only by cases that break out of the switch; cases that return early skip
			// the brush step below, so their colors stay fixed.
			Control newIcon;
			switch (buttonIcon)
			{
				// OK returns at once, so a Brush parameter has no effect on it; the same holds for
				// Success, Failure, Warning, Next and the logo.
				case ButtonIcons.OK:
					return new VectorImages.OkIcon();
				case ButtonIcons.Question:
					newIcon = new VectorImages.QuestionMark();
					break;
				case ButtonIcons.Delete:
					newIcon = new VectorImages.Trash();
					break;
				case ButtonIcons.Plug:
					newIcon = new VectorImages.Plug();
					break;
				case ButtonIcons.Import:
					newIcon = new VectorImages.Import();
					break;
				case ButtonIcons.Export:
					newIcon = new VectorImages.Export();
					break;
				case ButtonIcons.Internet:
					newIcon = new VectorImages.Internet();
					break;
				case ButtonIcons.Phone:
					newIcon = new VectorImages.Phone();
					break;
				case ButtonIcons.Success:
					return new VectorImages.Success();
				case ButtonIcons.Failure:
					return new VectorImages.Failure();
				case ButtonIcons.Warning:
					return new VectorImages.Warning();
				case ButtonIcons.Wrench:
					newIcon = new VectorImages.Wrench();
					break;
				case ButtonIcons.Next:
					return new VectorImages.NextIcon();
				case ButtonIcons.CompanyLogo:
					return new VectorImages.HMLogo();
				case ButtonIcons.Diagnostics:
					newIcon = new VectorImages.Diagnostics();
					break;
				case ButtonIcons.Save:
					newIcon = new VectorImages.Save();
					break;
				case ButtonIcons.Undo:
					newIcon = new VectorImages.Undo();
					break;
				case ButtonIcons.Copy:
					newIcon = new VectorImages.Copy();
					break;
				case ButtonIcons.Edit:
					newIcon = new VectorImages.Edit();
					break;
				case ButtonIcons.New:
					newIcon = new VectorImages.New();
					break;
				case ButtonIcons.Add:
					newIcon = new VectorImages.Add();
					break;
				case ButtonIcons.Harvest3D:
					// Picture cases load a PNG from the application's resources via a pack URI,
					// and Stretch.Uniform scales it to fit while keeping its aspect ratio. They
					// return an Image, not a Control, so a Brush cannot tint them.
					return new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Images/Icons/Harvest.png")), Stretch = Stretch.Uniform };
				case ButtonIcons.NoteTaking3D:
					return new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Images/Icons/Note-Taking-m.png")), Stretch = Stretch.Uniform };
				case ButtonIcons.Resume:
					return new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Images/Icons/Resume.png")), Stretch = Stretch.Uniform };
				case ButtonIcons.Satellite3D:
					return new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Images/Icons/Satellite.png")), Stretch = Stretch.Uniform };
				// Diagnostics3D (picture) and Diagnostics (drawn) are separate values. Likewise
				// Satellite3D is the picture and Satellite the drawn icon.
				case ButtonIcons.Diagnostics3D:
					return new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Images/Icons/Diagnostics.png")), Stretch = Stretch.Uniform };
				case ButtonIcons.Printer3D:
					return new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Images/Icons/Label-Printer.png")), Stretch = Stretch.Uniform };
				case ButtonIcons.Setup3D:
					return new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Images/Icons/Setup.png")), Stretch = Stretch.Uniform };
				case ButtonIcons.Maps3D:
					return new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Images/Icons/Maps.png")), Stretch = Stretch.Uniform };
				case ButtonIcons.Busy:
					newIcon = new VectorImages.CircularProgressWheel();
					break;
				case ButtonIcons.Weight:
					newIcon = new VectorImages.Weight();
					break;
				case ButtonIcons.TestWeight:
					newIcon = new VectorImages.TestWeight();
					break;
				case ButtonIcons.Moisture:
					newIcon = new VectorImages.Moisture();
					break;
				case ButtonIcons.Health:
					newIcon = new VectorImages.Health();
					break;
				case ButtonIcons.LevelDetect:
					newIcon = new VectorImages.LevelDetect();
					break;
				case ButtonIcons.Actuator:
					newIcon = new VectorImages.Actuator();
					break;
				case ButtonIcons.Map:
					newIcon = new VectorImages.Map();
					break;
				case ButtonIcons.Graph:
					newIcon = new VectorImages.Graph();
					break;
				case ButtonIcons.SpreadSheet:
					newIcon = new VectorImages.SpreadSheet();
					break;
				case ButtonIcons.GraphInfo:
					newIcon = new VectorImages.GraphInfo();
					break;
				case ButtonIcons.TenKey:
					newIcon = new VectorImages.TenKeyIcon();
					break;
				case ButtonIcons.DateTime:
					newIcon = new VectorImages.DateTime();
					break;
				case ButtonIcons.Compass:
					newIcon = new VectorImages.Compass();
					break;
				case ButtonIcons.Lock:
					newIcon = new VectorImages.Lock();
					break;
				case ButtonIcons.Magnify:
					newIcon = new VectorImages.Magnify();
					break;
				case ButtonIcons.Refresh:
					newIcon = new VectorImages.Refresh();
					break;
				case ButtonIcons.ZoomIn:
					newIcon = new VectorImages.ZoomIn();
					break;
				case ButtonIcons.ZoomOut:
					newIcon = new VectorImages.ZoomOut();
					break;
				case ButtonIcons.Timer:
					newIcon = new VectorImages.Timer();
					break;
				case ButtonIcons.Home:
					newIcon = new VectorImages.Home();
					break;
				case ButtonIcons.Cycle:
					newIcon = new VectorImages.Cycle();
					break;
				case ButtonIcons.Back:
					newIcon = new VectorImages.BackArrow();
					break;
				case ButtonIcons.Quad:
					newIcon = new VectorImages.Quad();
					break;
				case ButtonIcons.Pencil:
					// Pencil maps to the QuickNote drawing, as Settings maps to Custom and Check
					// to Preferences below, so the enum name and the class name differ in these
					// cases.
					newIcon = new VectorImages.QuickNote();
					break;
				case ButtonIcons.Satellite:
					newIcon = new VectorImages.Satellite();
					break;
				case ButtonIcons.Printer:
					newIcon = new VectorImages.Printer();
					break;
				case ButtonIcons.Harvest:
					newIcon = new VectorImages.Harvest();
					break;
				case ButtonIcons.Barcode:
					newIcon = new VectorImages.Barcode();
					break;
				case ButtonIcons.LineGraph:
					newIcon = new VectorImages.LineGraph();
					break;
				case ButtonIcons.Eye:
					newIcon = new VectorImages.Eye();
					break;
				case ButtonIcons.Placemark:
					newIcon = new VectorImages.Placemark();
					break;
				case ButtonIcons.Trait:
					newIcon = new VectorImages.Trait();
					break;
				// None returns null so a binding can leave the button without an icon.
				case ButtonIcons.None:
					return null;
				case ButtonIcons.Unplugged:
					newIcon = new VectorImages.Unplugged();
					break;
				case ButtonIcons.Terminal:
					newIcon = new VectorImages.Terminal();
					break;
				case ButtonIcons.Cloud:
					newIcon = new VectorImages.Cloud();
					break;
				case ButtonIcons.Forest:
					newIcon = new VectorImages.Forest();
					break;
				case ButtonIcons.Settings:
					newIcon = new VectorImages.Custom();
					break;
				case ButtonIcons.Gear:
					newIcon = new VectorImages.Gear();
					break;
				case ButtonIcons.Bluetooth:
					newIcon = new VectorImages.BluetoothIcon();
					break;
				case ButtonIcons.Info:
					newIcon = new VectorImages.InfoIcon();
					break;
				case ButtonIcons.Sun:
					newIcon = new VectorImages.Sun();
					break;
				case ButtonIcons.Road:
					newIcon = new VectorImages.Road();
					break;
				case ButtonIcons.Pedestrian:
					newIcon = new VectorImages.Pedestrian();
					break;
				case ButtonIcons.Check:
					newIcon = new VectorImages.Preferences();
					break;
				// Any value without its own case, including integers cast to ButtonIcons outside
				// its declared members, is offered to FindCustomIcon handlers together with the
				// original parameter, so a handler can read that as well.
				default:
					var newIconArgs = new CustomButtonIconEventArgs(buttonIcon, parameter);
					RaiseFindCustomIcon(newIconArgs);
					// A Control result is kept so the brush step can still tint it; any other
					// IconView, null included, is returned untouched.
					if (newIconArgs.IconView is Control control)
						newIcon = control;
					else
						return newIconArgs.IconView;
					break;
			}

			// A parameter that is not a Brush, such as a string or null, leaves the icon's own
			// Foreground in place.
			if (parameter is Brush brush)
			{
				newIcon.Foreground = brush;
			}

			return newIcon;
		}


		/// <summary>
		/// Binding entry point: a value that is not a ButtonIcons, null included, yields null and
		/// so no icon; the converter parameter is passed on so XAML can supply a Brush.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is ButtonIcons buttonIcon)
				return Convert(buttonIcon, parameter);

			return null;
		}

		/// <summary>
		/// Icons cannot be mapped back to ButtonIcons, so this converter supports one-way bindings
		/// only.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
