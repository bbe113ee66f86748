// STAND-IN: the licensing library's client-side profile encoding. The authority's encryption key
// is not available and none is made: the profile's fields are returned as plain bytes.
using System.Text;
using Cyrebex.LicensingV3.Contracts.Models;

namespace Cyrebex.LicensingV3.Client
{
    public static class LicenseValidator
    {
        public static byte[] EncryptProfile(WorkstationProfile profile)
        {
            return Encoding.UTF8.GetBytes(string.Join("|", profile.ApplicationName, profile.LicenseKey, profile.Username, profile.Version));
        }
    }
}
