// Stand-in for the InputSimulator package (a keyboard device driven through the OS input queue): there is no
// device here, so simulated keys and text are not sent anywhere.
namespace WindowsInput
{
    public enum VirtualKeyCode
    {
        BACK = 0x08,
        RETURN = 0x0D,
        NONCONVERT = 0x1D,
        PRIOR = 0x21,
        NEXT = 0x22,
        DELETE = 0x2E,
        VK_N = 0x4E,
        VK_Y = 0x59,
        NUMPAD0 = 0x60,
        NUMPAD1 = 0x61,
        NUMPAD2 = 0x62,
        NUMPAD3 = 0x63,
        NUMPAD4 = 0x64,
        NUMPAD5 = 0x65,
        NUMPAD6 = 0x66,
        NUMPAD7 = 0x67,
        NUMPAD8 = 0x68,
        NUMPAD9 = 0x69,
        ADD = 0x6B,
        SUBTRACT = 0x6D,
        DECIMAL = 0x6E
    }

    public static class InputSimulator
    {
        public static void SimulateKeyPress(VirtualKeyCode keyCode)
        {
        }

        public static void SimulateTextEntry(string text)
        {
        }
    }
}
