// input simulator uyses 'vk_packet' to send rgular ascii and unicode characters:
// http://msdn.microsoft.com/en-us/library/windows/desktop/ms646306(v=vs.85).aspx

namespace Secretariat.Core.Ioc
{
    /// <summary>
    /// Scope: global
    /// </summary>
    public interface IInputSimulator
    {
        /// <summary>
        /// Sends the text as typed input to the focused target.
        /// </summary>
        void SimulateTextEntry(string text);
    }
}
