/*
 * ScreenRequestType lists kinds of screen request and AnimationType lists transitions. Neither
 * sets explicit values, so members are numbered from zero in declaration order, and inserting or
 * reordering members changes those numbers.
 */
namespace Mvvm.Core
{
    public enum ScreenRequestType
    {
        Navigation,
        Dialog,
        New,
        Add,
        ChangeDialog,
        CleanSwitch,
        ErrorAlert,
        Modal,
        PerspectiveShared,
        PopupDialog,
        Primary,
        PushModal,
        Shell,
        Show,
        ShowMostFree,
        ShowView,
        StackNavigation
    }

    public enum AnimationType
    {
        None,
        Bottom,
        FlyLeft,
        FromRight,
        Present,
        Right,
        SlideBottomSheetLeft,
        Top
    }
}
