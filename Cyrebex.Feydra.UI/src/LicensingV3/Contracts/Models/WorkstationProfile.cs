using System.Runtime.InteropServices;

namespace Cyrebex.LicensingV3.Contracts.Models
{
    /// <summary>
    /// The identity that an activated license is checked against: the application, its license
    /// key, the user who asked for it and the application's version.
    /// </summary>
    [ComVisible(false)]
    public class WorkstationProfile
    {
        public string ApplicationName { get; set; }
        public string LicenseKey { get; set; }
        public string Username { get; set; }
        public string Version { get; set; }
    }
}
