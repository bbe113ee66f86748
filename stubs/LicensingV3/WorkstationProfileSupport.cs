// STAND-IN: the licence authority's side of the licensing library, which can't be had here.
// It builds profiles but confirms no activation: VerifyActivatedLicense always refuses, so the
// licence check stays in force.
using System.Collections.Generic;
using Cyrebex.LicensingV3.Contracts.Models;

namespace Cyrebex.LicensingV3.Validator.Support
{
    public static class WorkstationProfileSupport
    {
        public static WorkstationProfile CreateWorkstationProfile(string application, string licenseKey, string username, string version)
        {
            return new WorkstationProfile()
            {
                ApplicationName = application,
                LicenseKey = licenseKey,
                Username = username,
                Version = version
            };
        }

        public static bool VerifyActivatedLicense(ActivatedMultiLicense activatedLicense, WorkstationProfile workstationProfile, List<string> log)
        {
            log.Add(string.Format("No licence authority can confirm the activation of license key {0} here.", workstationProfile.LicenseKey));
            return false;
        }
    }
}
