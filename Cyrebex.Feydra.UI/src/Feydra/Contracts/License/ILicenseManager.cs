/*
 * Declares the contract for managing licenses held as LicenseDetails: listing valid ones and those
 * with stale activation keys, counting them, adding, removing, refreshing and validating them, and
 * building a profile string from a license key.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Cyrebex.Feydra.Contracts.License.Data;

namespace Cyrebex.Feydra.Contracts.License
{
    [ComVisible(false)]
    public interface ILicenseManager
    {
        IEnumerable<LicenseDetails> GetValidLicenses();
        IEnumerable<LicenseDetails> GetStaleActivationKeys();
        int TotalLicenses { get; }
        string CreateLicenseProfileString(string licenseKey);
        bool AddLicense(LicenseDetails licenseDetails);
        void RemoveLicense(string licenseKey);
        void RefreshLicense(LicenseDetails model);
        void SetLicensesChecked();
        bool ValidateLicense(LicenseDetails licenseDetails, bool logErrors);
    }
}
