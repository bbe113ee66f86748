using System.Collections.Generic;
using System.Runtime.InteropServices;
using Cyrebex.LicensingV3.Contracts.Models;

namespace Cyrebex.LicensingV3.Client.Contracts
{
    /// <summary>
    /// Holds one activated license on this machine and the details used to check it. The values
    /// below describe the request being checked.
    /// </summary>
    [ComVisible(false)]
    public interface ILicenseInfoStore
    {
        // Store the activated license on this machine.
        void StoreActivation(ActivatedLicense activatedLicense);

        // Load the activated license from storage.
        ActivatedLicense LoadActivation();
        
        // Get the list of strings logged during the last LoadActivation.
        List<string> GetLicenseCheckLog();
        // Username who requested a license
        string Username { get; }

        // The license key being checked
        string LicenseKey { get; }

        // The name of the application.
        string ApplicationName { get; }

        // The version of the application.
        string Version { get; }

        // Returns true if the license is to be rechecked.
        bool RecheckLicense { get; }
    }
}
