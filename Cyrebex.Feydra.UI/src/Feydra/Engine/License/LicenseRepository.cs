/*
 * Reads and appends license records in the same LICENSES_FILE entry of the data repository.
 * InstallLicense reads the whole list, adds the new record, logs its seat count and stores the
 * full list back. It neither validates the record nor removes an existing entry with the same key,
 * so repeated calls can store duplicates.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Cyrebex.Feydra.Contracts.Data;
using Cyrebex.Feydra.Contracts.Diagnostics;
using Cyrebex.Feydra.Contracts.License;
using Cyrebex.Feydra.Contracts.License.Data;

namespace Cyrebex.Feydra.Engine.License
{
    [ComVisible(false)]
    public class LicenseRepository : ILicenseRepository
    {
        private IDataRepository<IEnumerable<LicenseDetails>> _dataRepo;
        private ILogger _logger;


        public LicenseRepository(IDataRepository<IEnumerable<LicenseDetails>> dataRepo, ILogger logger)
        {
            _dataRepo = dataRepo;
            _logger = logger;
        }

        #region ILicenseRepository Members

        public IEnumerable<LicenseDetails> GetInstalledLicenses()
        {
            return _dataRepo.Retrieve(Constants.LICENSES_FILE);
        }

        public void InstallLicense(LicenseDetails licenseInfo)
        {
            // Retrieve yields an IEnumerable, so it is copied into a List to allow adding. The
            // local holds license records despite its name.
            List<LicenseDetails> AppSettings = new List<LicenseDetails>(_dataRepo.Retrieve(Constants.LICENSES_FILE));

            AppSettings.Add(licenseInfo);

            _logger.Log(LogType.Info, "Added {0} licenses", licenseInfo.LicenseCount);

            // Replaces the stored list with the original entries plus the new one.
            _dataRepo.Store(AppSettings, Constants.LICENSES_FILE);

        }
        #endregion
    }
}
