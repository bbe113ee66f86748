/*
 * Declares license storage: installing one LicenseDetails and reading back the installed licenses
 * as a sequence.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Cyrebex.Feydra.Contracts.License.Data;

namespace Cyrebex.Feydra.Contracts.License
{
    [ComVisible(false)]
    public interface ILicenseRepository
    {
        void InstallLicense(LicenseDetails licenseInfo);
        IEnumerable<LicenseDetails> GetInstalledLicenses();
    }
}
