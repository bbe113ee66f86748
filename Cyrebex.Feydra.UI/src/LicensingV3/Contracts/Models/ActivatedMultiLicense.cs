using System.Runtime.InteropServices;

namespace Cyrebex.LicensingV3.Contracts.Models
{
    /// <summary>
    /// An activated license that covers several users.
    /// </summary>
    [ComVisible(false)]
    public class ActivatedMultiLicense : ActivatedLicense
    {
        public int LicenseCount { get; set; }
    }
}
