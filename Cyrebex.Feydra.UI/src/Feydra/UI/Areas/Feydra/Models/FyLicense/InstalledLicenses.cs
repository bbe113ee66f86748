/*
 * Model for the license list; the local-only page fills only InstalledLicenseCount and leaves
 * ActiveLicenses null.
 */
using System.Collections.Generic;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Models.FyLicense
{
    public class InstalledLicenses
    {
        public int InstalledLicenseCount { get; set; }

        public IEnumerable<LicenseDetailModel> ActiveLicenses { get; set; }
    }
}
