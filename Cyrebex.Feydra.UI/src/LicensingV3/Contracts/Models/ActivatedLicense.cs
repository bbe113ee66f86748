using System;
using System.Runtime.InteropServices;

namespace Cyrebex.LicensingV3.Contracts.Models
{
    /// <summary>
    /// A license as the license server activated it.
    /// </summary>
    [ComVisible(false)]
    public class ActivatedLicense
    {
        public string ActivationKey { get; set; }
        public DateTime ActivationKeyExpireDate { get; set; }
        public DateTime ExpireDate { get; set; }
        public string LicenseType { get; set; }
    }
}
