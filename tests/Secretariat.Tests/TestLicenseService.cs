using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LorroMex.Core.Licensing;

// Test double of the licence server client: refuses until a test accepts a licence for itself.
public class TestLicenseService : ILicenseService
{
    public const string UnlockCode = "TEST-UNLOCK";
    string[] _attributes;

    public void Refuse() => _attributes = null;

    public void Accept(params string[] attributes) => _attributes = attributes;

    // The unlock code a test-accepted licence carries is the only one the registration double accepts.
    public bool Accepts(ILicense license) => _attributes != null && license?.UnlockCode == UnlockCode;

    public Task<T> Validate<T>(T data) where T : ILicense
    {
        if (_attributes == null)
        {
            data.Errors.Clear(); // a fresh refusal, as the server's reply replaces the licence
            data.Errors.Add("invalid_key", "refused");
            return Task.FromResult(data);
        }
        data.SoftwareKey = "TEST-KEY";
        data.UnlockCode = UnlockCode;
        data.ExpirationDate = DateTime.Today.AddYears(1);
        data.Registered = true;
        data.Errors.Clear();
        data.Attributes = _attributes.ToDictionary(a => a, a => new LicenseAttribute { Name = a, Active = true });
        return Task.FromResult(data);
    }

    public Task<T> Activate<T>(T data, string deactivateRegNum = null) where T : ILicense => Validate(data);

    public Task<T> Deactivate<T>(T data) where T : ILicense => throw new NotSupportedException();

    public Task<T> Register<T>(T data) where T : RegistrationData => throw new NotSupportedException();
}
