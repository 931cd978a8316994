// Blank placeholders for the missing vector icon art: plain Controls that draw nothing.
using System.Windows.Controls;

namespace ELBELIA.Alta.Views.VectorImages
{
	/// <summary>
	/// Each class derives from Control and adds no members. It gets Control's layout and styling
	/// properties and shows nothing until a style or template for its type is supplied.
	/// </summary>
	public class Actuator : Control { } public class Add : Control { } public class BackArrow : Control { } public class Barcode : Control { } public class BluetoothIcon : Control { } public class CircularProgressWheel : Control { }
	/// <summary>
	/// Inside this namespace the simple name DateTime binds to this class before System.DateTime,
	/// even where System is imported, so code here must write System.DateTime to mean dates.
	/// </summary>
	public class Cloud : Control { } public class Compass : Control { } public class Copy : Control { } public class Custom : Control { } public class Cycle : Control { } public class DateTime : Control { }
	public class Diagnostics : Control { } public class Edit : Control { } public class Export : Control { } public class Eye : Control { } public class Failure : Control { } public class Forest : Control { }
	public class Gear : Control { } public class Graph : Control { } public class GraphInfo : Control { } public class HMLogo : Control { } public class Harvest : Control { } public class Health : Control { }
	public class Home : Control { } public class Import : Control { } public class InfoIcon : Control { } public class Internet : Control { } public class LevelDetect : Control { } public class LineGraph : Control { }
	public class Lock : Control { } public class Magnify : Control { } public class Map : Control { } public class Moisture : Control { } public class New : Control { } public class NextIcon : Control { }
	public class OkIcon : Control { } public class Pedestrian : Control { } public class Phone : Control { } public class Placemark : Control { } public class Plug : Control { } public class Preferences : Control { }
	public class Printer : Control { } public class Quad : Control { } public class QuestionMark : Control { } public class QuickNote : Control { } public class Refresh : Control { } public class Road : Control { }
	public class Satellite : Control { } public class Save : Control { } public class SpreadSheet : Control { } public class Success : Control { } public class Sun : Control { } public class TenKeyIcon : Control { }
	/// <summary>
	/// Timer likewise wins over any imported Timer type for code in this namespace, so those types
	/// need full qualification here.
	/// </summary>
	public class Terminal : Control { } public class TestWeight : Control { } public class Timer : Control { } public class Trait : Control { } public class Trash : Control { } public class Undo : Control { }
	public class Unplugged : Control { } public class Warning : Control { } public class Weight : Control { } public class Wireless : Control { } public class Wrench : Control { } public class ZoomIn : Control { }
	public class ZoomOut : Control { }
}
