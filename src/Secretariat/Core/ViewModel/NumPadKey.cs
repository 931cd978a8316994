/*
 * Keys of an on-screen number pad: Num0 to Num9 map to values 0 to 9, followed by navigation,
 * editing, yes/no and two custom keys.
 */
using System;
namespace Secretariat.Core.ViewModel
{
    public enum NumPadKey
    {
        Num0,
        Num1,
        Num2,
        Num3,
        Num4,
        Num5,
        Num6,
        Num7,
        Num8,
        Num9,
        Prev,
        Skip,
        Add,
        Remove,
        Enter,
        Delete,
        Yes,
        No,
        Next,
        BackSpace,
        Decimal,
        Custom1,
        Custom2
    }
}
