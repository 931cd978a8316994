using System.Collections.Generic;

namespace Secretariat.WPF
{
    /// <summary>
    /// The arguments the program was started with, without the program path.
    /// </summary>
    public class CommandLineArgs
    {
        public CommandLineArgs(List<string> args)
        {
            Args = args;
        }

        public List<string> Args { get; }
    }
}
