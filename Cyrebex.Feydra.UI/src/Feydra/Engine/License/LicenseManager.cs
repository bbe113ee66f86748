/*
 * Keeps the installed licenses in the repository entry Constants.LICENSES_FILE and decides which
 * of them count. Every read goes back to _licenseRepo and re-runs ValidateLicense. That method
 * checks the stored activation data against a workstation profile built from the license key and
 * the hosting site name, then rejects licenses whose ExpireDate has passed. AddLicense,
 * RemoveLicense and RefreshLicense each read the whole list, drop entries with the same key
 * regardless of case, and store the rewritten list. GetStaleActivationKeys and SetLicensesChecked
 * share a static timestamp that limits renewal lookups to one per two hours across all instances
 * in the process.
 */
using System;
using System.ComponentModel.Design;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Web.Hosting;
using Cyrebex.Feydra.Contracts.Data;
using Cyrebex.Feydra.Contracts.Diagnostics;
using Cyrebex.Feydra.Contracts.License;
using Cyrebex.Feydra.Contracts.License.Data;
using Cyrebex.LicensingV3.Validator.Support;
using Cyrebex.LicensingV3.Contracts.Models;

namespace Cyrebex.Feydra.Engine.License
{
    [ComVisible(false)]
    public class LicenseManager : ILicenseManager
    {
        /// <summary>
        /// Application identifier placed in every workstation profile this class builds.
        /// </summary>
        public const string FEYDRA_LICENSE_APPLICATION = "FEYDRA";
        private IDataRepository<IEnumerable<LicenseDetails>> _licenseRepo;
        private ILogger _logger;
        private ILicenseValidator _licenseValidator;

        /// <summary>
        /// The profile user is the hosting site name, so activation is tied to the site rather than
        /// to a signed-in person.
        /// </summary>
        public string Username { get { return HostingEnvironment.SiteName; } }

        public string Version
        {
            get
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                return String.Format("{0}.{1}.{2}.{3}", fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart);
            }
        }

        /// <summary>
        /// Re-reads and re-validates the file on each access. For example, valid licenses of 5 and
        /// 10 seats plus an expired one of 20 give 15.
        /// </summary>
        public int TotalLicenses { get { return GetValidLicenses().Sum(l => l.LicenseCount); } }

        public LicenseManager(IDataRepository<IEnumerable<LicenseDetails>> licenseRepo, ILogger logger, ILicenseValidator licenseValidator)
        {
            _licenseRepo = licenseRepo;
            _logger = logger;
            _licenseValidator = licenseValidator;
        }

        #region Private Methods

        // Revalidate the licenses - just in case the user has poked the file to free licenses
        private IEnumerable<LicenseDetails> ValidateLicenses(IEnumerable<LicenseDetails> activeLicenses)
        {
            // Where is deferred, so validation runs when the caller enumerates the result and runs
            // again on every enumeration. Errors are not logged here.
            return activeLicenses.Where(ld => ValidateLicense(ld, false));
        }
        #endregion Private Methods

        #region ILicenseManager Members

        public IEnumerable<LicenseDetails> GetValidLicenses()
        {
            IEnumerable<LicenseDetails> allLicenses = _licenseRepo.Retrieve(Constants.LICENSES_FILE);
            IEnumerable<LicenseDetails> validLicenses = ValidateLicenses(allLicenses);

            return validLicenses;
        }

        /// <summary>
        /// Static, so every LicenseManager in the process shares it. MinValue makes the first call
        /// always proceed.
        /// </summary>
        static DateTime _lastLicenseCheck = DateTime.MinValue;
        public IEnumerable<LicenseDetails> GetStaleActivationKeys()
        {
            // See if we have renewed the activation certificates in the last 2 hours
            if (_lastLicenseCheck.AddHours(2) > DateTime.Now)
                return Enumerable.Empty<LicenseDetails>();

            // Get the licenses to be renewed - those with activation keys expiring soon, and expired trials
            IEnumerable<LicenseDetails> allLicenses = _licenseRepo.Retrieve(Constants.LICENSES_FILE);
            // A license is stale when its activation key expires within 40 days, or when it is a
            // trial (type compared ignoring case, null as empty) whose ExpireDate is before today.
            // For example, a key expiring in 30 days qualifies. The result is deferred and is not
            // validated.
            IEnumerable<LicenseDetails> staleLicenses = allLicenses.Where(ld => ld.ActivationKeyExpireDate < DateTime.Now.AddDays(40) || (ld.LicenseType ?? "").ToLower() == "trial" && ld.ExpireDate < DateTime.Now.Date);
            return staleLicenses;
        }

        public void SetLicensesChecked()
        {
            // Starts the two-hour window. GetStaleActivationKeys never sets it, so the caller must
            // call this after a renewal pass.
            _lastLicenseCheck = DateTime.Now;
        }

        public string CreateLicenseProfileString(string licenseKey)
        {
            WorkstationProfile workstationProfile = CreateWorkstationProfile(licenseKey);
            
            // The encrypted profile bytes are Base64-encoded so they can travel as text.
            return Convert.ToBase64String(_licenseValidator.EncryptProfile(workstationProfile));
        }

        private WorkstationProfile CreateWorkstationProfile(string licenseKey)
        {
            // The version argument is an empty string, and the user is the site name from
            // Username.
            WorkstationProfile workstationProfile = _licenseValidator.CreateWorkstationProfile(FEYDRA_LICENSE_APPLICATION ,licenseKey, Username, "");

            return workstationProfile;
        }

        public bool AddLicense(LicenseDetails licenseDetails)
        {
            // Verify the license is valid (process the validation key)

            // Add the license
            licenseDetails.LicenseKey = licenseDetails.LicenseKey.Trim().ToLower();
            // The key is trimmed and lowercased before validation, so the profile, the log and the
            // duplicate filter all use the normalized key. A null key throws here.
            if (ValidateLicense(licenseDetails, true))
            {
                _logger.Log(LogType.Info, "Installed license key {0} for {1} users.", licenseDetails.LicenseKey, licenseDetails.LicenseCount);

                IEnumerable<LicenseDetails> allLicenses = _licenseRepo.Retrieve(Constants.LICENSES_FILE);
                // Existing entries with the same key are dropped, so re-adding a key replaces its
                // entry instead of duplicating it.
                Func<LicenseDetails, bool> filterLicenses = ld => ld.LicenseKey.ToLower() != licenseDetails.LicenseKey.ToLower();

                List<LicenseDetails> updatedLicenses = new List<LicenseDetails>(allLicenses.Where(filterLicenses));
                updatedLicenses.Add(licenseDetails);

                // The whole list is written back, not just the new entry.
                _licenseRepo.Store(updatedLicenses, Constants.LICENSES_FILE);

                return true;
            }

            return false;
        }

        public bool ValidateLicense(LicenseDetails licenseDetails, bool logErrors)
        {
            // With no activation key there is nothing to verify, so the license fails without
            // calling the validator.
            if (String.IsNullOrEmpty(licenseDetails.ActivationKey))
            {
                if (logErrors) _logger.Log(LogType.Error, "The license server rejected the license {0}.", licenseDetails.LicenseKey);
                return false;
            }

            // Copies the stored activation fields into the validator's model. The license key
            // itself goes into the workstation profile instead.
            ActivatedMultiLicense activatedLicense = new ActivatedMultiLicense()
            {
                ActivationKey = licenseDetails.ActivationKey,
                ActivationKeyExpireDate = licenseDetails.ActivationKeyExpireDate,
                ExpireDate = licenseDetails.ExpireDate,
                LicenseCount = licenseDetails.LicenseCount,
                LicenseType = licenseDetails.LicenseType
            };

            List<string> log = new List<string>();
            // The profile is rebuilt from the key with the same application id, site name and
            // empty version that CreateLicenseProfileString uses. The validator's messages
            // accumulate in log.
            bool success = _licenseValidator.VerifyActivatedLicense(activatedLicense, CreateWorkstationProfile(licenseDetails.LicenseKey), log);
            if (!success)
            {
                // Messages are logged only when logErrors is set. ValidateLicenses passes false,
                // so routine revalidation stays quiet.
                if (logErrors) log.ForEach(m => _logger.Log(LogType.Error, m));
            }

            if (success)
            {
                // Checked only after verification succeeds, against today's date at midnight. A
                // license whose ExpireDate is today still passes, and an expired one fails without
                // any log entry.
                if (licenseDetails.ExpireDate < DateTime.Now.Date) return false;
            }
            return success;
        }

        public void RemoveLicense(string licenseKey)
        {
            // Both sides are lowercased, so keys differing only in case are removed together.
            Func<LicenseDetails, bool> filterLicenses = ld => ld.LicenseKey.ToLower() != licenseKey.ToLower();

            // Remove all licenses from local repository
            List<LicenseDetails> allLicenses = new List<LicenseDetails>(_licenseRepo.Retrieve(Constants.LICENSES_FILE).Where(filterLicenses));

            // Save the revoked license list
            _licenseRepo.Store(allLicenses, Constants.LICENSES_FILE);
        }

        public void RefreshLicense(LicenseDetails licenseDetails)
        {
            Func<LicenseDetails, bool> filterLicenses = ld => ld.LicenseKey.ToLower() != licenseDetails.LicenseKey.ToLower();

            // Remove all licenses from local repository
            List<LicenseDetails> allLicenses = new List<LicenseDetails>(_licenseRepo.Retrieve(Constants.LICENSES_FILE).Where(filterLicenses));
            // Validation affects only the log level. The entry is stored either way, and
            // GetValidLicenses filters it out later if it is invalid.
            if (ValidateLicense(licenseDetails, true))
            {
                _logger.Log(LogType.Info, "Refreshed license key {0}.", licenseDetails.LicenseKey);
            }
            else
            {
                _logger.Log(LogType.Warn, "License key {0} is no longer valid.", licenseDetails.LicenseKey);
            }

            // Unlike AddLicense, the key is not trimmed or lowercased before storing. The filter
            // above still matched old entries regardless of case.
            allLicenses.Add(licenseDetails);

            // Save the refreshed license list
            _licenseRepo.Store(allLicenses, Constants.LICENSES_FILE);
        }
        #endregion
    }
}
