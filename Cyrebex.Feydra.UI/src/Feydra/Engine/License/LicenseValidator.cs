/*
 * Passes ILicenseValidator calls straight to the licensing client library's static helpers, so
 * LicenseManager depends only on the interface.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Cyrebex.Feydra.Contracts.License;
using Cyrebex.LicensingV3.Client;
using Cyrebex.LicensingV3.Contracts.Models;
using Cyrebex.LicensingV3.Validator.Support;

namespace Cyrebex.Feydra.Engine.License
{
    [ComVisible(false)]
    public class LicenseValidator : ILicenseValidator
    {
        public WorkstationProfile CreateWorkstationProfile(string application, string licenseKey, string username, string version)
        {
            return WorkstationProfileSupport.CreateWorkstationProfile(application, licenseKey, username, version);
        }

        public byte[] EncryptProfile(WorkstationProfile profile)
        {
            // global:: is needed because this class is also named LicenseValidator and would
            // otherwise hide the library type.
            return global::Cyrebex.LicensingV3.Client.LicenseValidator.EncryptProfile(profile);
        }

        public bool VerifyActivatedLicense(ActivatedMultiLicense activatedLicense, WorkstationProfile workstationProfile, List<string> log)
        {
            // Validation messages are added to the caller's log list, which the caller decides
            // whether to write out.
            return WorkstationProfileSupport.VerifyActivatedLicense(activatedLicense, workstationProfile, log);
        }
    }
}
