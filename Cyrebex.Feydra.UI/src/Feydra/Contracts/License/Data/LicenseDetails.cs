/*
 * Holds one license record: seat count, license and activation keys with their own expiry dates,
 * and the license type as text.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyrebex.Feydra.Contracts.License.Data
{
    [ComVisible(false)]
    public class LicenseDetails
    {
        public int LicenseCount { get; set; }
        public string LicenseKey { get; set; }
        public string ActivationKey { get; set; }
        public DateTime ExpireDate { get; set; }
        public DateTime ActivationKeyExpireDate { get; set; }
        public string LicenseType { get; set; }
    }
}
