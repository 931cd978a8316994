/*
 * Builds menu entries from MenuItems values by looking up a display name and an icon for each
 * value. The entry's Key is the enum value itself. Both lookups list the same seven values, and
 * any other value throws ArgumentOutOfRangeException, so a new enum member needs a case in both
 * switches. For example, MenuItems.Setup gives an entry titled "Settings" with
 * AppIcon.Diagnostics.
 */
using System;

namespace Secretariat.Core.ViewModel
{
    public static class MenuItemExtensions
    {
        public static MenuItem<MenuItems> ToMenuItem(this MenuItems item, Action<MenuItem<MenuItems>> command)
        {
            // The display name and the icon are looked up before the entry is built, so an unknown
            // value throws here instead of yielding a half-built item.
            return new MenuItem<MenuItems>(command, item, GetDisplayName(item), GetAppIcon(item));
        }

        private static AppIcon GetAppIcon(MenuItems key)
        {
            switch (key)
            {
                case MenuItems.Home:
                    return AppIcon.Home;
                case MenuItems.Setup:
                    return AppIcon.Diagnostics;
                case MenuItems.About:
                    return AppIcon.Info;
                case MenuItems.Search:
                    return AppIcon.Search;
                case MenuItems.New:
                    return AppIcon.New;
                case MenuItems.Start:
                    return AppIcon.Start;
                case MenuItems.Reports:
                    return AppIcon.Reports;
                default:
                    throw new ArgumentOutOfRangeException(nameof(key), key, null);
            }
        }

        private static string GetDisplayName(MenuItems key)
        {
            switch (key)
            {
                case MenuItems.Home:
                    return "Home";
                case MenuItems.Setup:
                    return "Settings";
                case MenuItems.About:
                    return "About";
                case MenuItems.Search:
                    return "Search";
                case MenuItems.New:
                    return "New";
                case MenuItems.Start:
                    return "Start";
                case MenuItems.Reports:
                    return "Reports";
                default:
                    throw new ArgumentOutOfRangeException(nameof(key), key, null);
            }
        }
    }
}
