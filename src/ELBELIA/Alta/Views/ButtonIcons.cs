/*
 * Lists the icons a button can show as a long-backed Flags enum: named icons numbered one after
 * another from OK, then six Custom entries at single-bit values.
 */
using System;

namespace ELBELIA.Alta.Views
{
    /// <summary>
    /// Flags makes ToString and Enum.Parse handle comma-separated names for values that no single
    /// member matches.
    /// </summary>
    [Flags]
    public enum ButtonIcons : long
    {
        None = 0x00L,
        OK = 0x01L,
        /// <summary>
        /// Members without an initializer take the previous value plus one, so Question is 2,
        /// Delete 3 and Plug 4.
        /// </summary>
        Question,
        Delete,
        Plug,
        Import,
        Export,
        Internet,
        Phone,
        Success,
        Failure,
        Warning,
        Wrench,
        Next,
        CompanyLogo,
        Diagnostics,
        Save,
        Undo,
        Copy,
        Edit,
        New,
        Add,
        Harvest3D,
        NoteTaking3D,
        Resume,
        Busy,
        Weight,
        TestWeight,
        Moisture,
        Health,
        LevelDetect,
        Actuator,
        Map,
        Graph,
        SpreadSheet,
        GraphInfo,
        TenKey,
        DateTime,
        Compass,
        Lock,
        Magnify,
        Refresh,
        ZoomIn,
        ZoomOut,
        Timer,
        Home,
        Cycle,
        Back,
        Quad,
        Pencil,
        Satellite3D,
        Diagnostics3D,
        Printer3D,
        Setup3D,
        Satellite,
        Printer,
        Harvest,
        Maps3D,
        Barcode,
        LineGraph,
        Eye,
        Placemark,
        Trait,
        Unplugged,
        Terminal,
        Cloud,
        Forest,
        Settings,
        Gear,
        Bluetooth,
        Info,
        Sun,
        Road,
        Pedestrian,
        /// <summary>
        /// Check ends the run at 74 (0x4A); 54 more members appended here would reach 0x80, the
        /// value of Custom1.
        /// </summary>
        Check,

        /// <summary>
        /// Each Custom value doubles the one before, from 0x80 (128) to 0x1000 (4096).
        /// </summary>
        Custom1 = 0x80L,
        Custom2 = 0x100L,
        Custom3 = 0x200L,
        Custom4 = 0x400L,
        Custom5 = 0x800L,
        Custom6 = 0x1000L
    }
}
