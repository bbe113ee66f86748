/*
 * Declares the workstation licensing steps: build a WorkstationProfile from application, key,
 * username and version, verify an activated multi-license against it with a caller-supplied log
 * list, and encrypt the profile to bytes.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Cyrebex.LicensingV3.Contracts.Models;

namespace Cyrebex.Feydra.Contracts.License
{
    [ComVisible(false)]
    public interface ILicenseValidator
    {
        WorkstationProfile CreateWorkstationProfile(string application, string licenseKey, string username, string version);
        bool VerifyActivatedLicense(ActivatedMultiLicense activatedLicense, WorkstationProfile workstationProfile, List<string> log);
        byte[] EncryptProfile(WorkstationProfile profile);
    }
}
