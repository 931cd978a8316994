/*
 * Implements IInputSimulator by forwarding text to the WindowsInput library's static simulator.
 */
using Secretariat.Core.Ioc;
using WindowsInput;

namespace Secretariat.WPF
{
    public class WpfInputSimulator : IInputSimulator
    {
        public void SimulateTextEntry(string text)
        {
            InputSimulator.SimulateTextEntry(text);
        }
    }
}
