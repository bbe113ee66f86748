/*
 * One row of the license list, copied from installed license data by FyLicenseController.Index,
 * where ActivationKey is not set and LicenseExpired holds the negated ValidateLicense result.
 */
using System;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Models.FyLicense
{
    public class LicenseDetailModel
    {
        public int LicenseCount { get; set; }
        public string LicenseKey { get; set; }
        public string ActivationKey { get; set; }
        public DateTime ExpireDate { get; set; }
        public DateTime ActivationKeyExpireDate { get; set; }
        public string LicenseType { get; set; }

        public bool LicenseExpired { get; set; }
    }
}
