using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using LorroMex.Core.Licensing;
using Secretariat.WPF.Services;

namespace Secretariat.WPF.Licensing
{
    /// <summary>
    /// The registration number is a hash of the product id and this machine's id. Unlock codes are
    /// checked by an algorithm this program does not carry, so no code is accepted.
    /// </summary>
    public class UniqueIdRegistrationProvider : IRegistrationProvider
    {
        private readonly string _productId;

        public UniqueIdRegistrationProvider(string productId)
        {
            _productId = productId;
        }

        public string GetRegistrationNumber()
        {
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(_productId + new MachineIdProvider().GetMachineId()));
                var hex = string.Concat(hash.Take(8).Select(b => b.ToString("X2")));
                return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
            }
        }

        public bool IsUnlockCodeValid(ILicense license)
        {
            return false;
        }
    }
}
