using LorroMex.Core.Licensing;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Secretariat.Core.Licensing
{
    ///<summary>Secretariat License Service</summary>
    public class CylefenLicenseServiceMock : ILicenseService
    {
        /// <summary>
        /// Changes and returns the same instance the caller passed, so the caller's reference shows
        /// the new values; deactivateRegNum is never read.
        /// </summary>
        public async Task<T> Activate<T>(T data,
            string deactivateRegNum = null)
            where T : ILicense
        {
            var jsonObj = @"{
            'activated':1, 
            'softwarekey':'" + data.SoftwareKey +
            @"',
            'expirationdate':null, 
            'unlockcode':'3C2A71C0', 
            'registered':0, 
            'attributes':{ 
               100:{
                  'name':'cloud',
                  'description':'Cloud Access',
                  'expdate':'2019-01-01',
                  'active':1
               },
               101:{ 
                  'name':'mobilemode',
                  'description':'Mobile Mode', 
                  'expdate':'2019-01-01', 
                  'active':1 
               }  
            }
         }";
            data.ActivationCount = 1;
            data.UnlockCode = "123456";

            return await Task.FromResult(data);
        }
        public async Task<T> Validate<T>(T data)
            where T : ILicense
        {
            // A blank or whitespace key is swapped for a fixed default, so the template never gets
            // an empty key.
            if (string.IsNullOrWhiteSpace(data.SoftwareKey)) data.SoftwareKey = "68BC93E6A077";
            // The single-quoted strings and unquoted numeric keys rely on Json.NET's lenient
            // reader; the key is joined into the text by concatenation.
            string JsonObj = @"{
            'activated':1, 
            'softwarekey':'" + data.SoftwareKey +
                        @"',
            'expirationdate':null, 
            'unlockcode':'3C2A71C0', 
            'registered':0, 
            'attributes':{ 
               100:{
                  'name':'cloud',
                  'description':'Cloud Access',
                  'expdate':'2019-01-01',
                  'active':1
               },
               101:{ 
                  'name':'mobilemode',
                  'description':'Mobile Mode', 
                  'expdate':'2019-01-01', 
                  'active':1 
               }  
            }
         }";
            // Unlike Activate, this returns a new T built from the JSON, not the caller's object,
            // which keeps its other values and only gains the default key if it was set above.
            data = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(JsonObj);
            return await Task.FromResult(data);
        }

        public Task<T> Deactivate<T>(T data) where T : ILicense
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Sets IsRegistered on the passed object and returns that same instance without checking
        /// anything.
        /// </summary>
        public async Task<T> Register<T>(T data)
            where T : RegistrationData
        {
            data.IsRegistered = true;

            return await Task.FromResult(data);
        }

    }
}
