using System;
using Microsoft.Win32;
using Secretariat.Core.Services;

namespace Secretariat.WPF.Services
{
    /// <summary>
    /// The machine id is the GUID Windows gives the installation; the machine name stands in when
    /// it cannot be read.
    /// </summary>
    public class MachineIdProvider : IMachineIdProvider
    {
        public string GetMachineId()
        {
            using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                       .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                return key?.GetValue("MachineGuid") as string ?? Environment.MachineName;
            }
        }

        public string GetUserName()
        {
            return Environment.UserName;
        }
    }
}
