/*
 * Carries license and active-user counts, a license warning flag and recent log lines for a status
 * view.
 */
using System.Collections.Generic;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Models.FyStatus
{
    public class ApplicationStatus
    {
        public int CurrentLicenses { get; set; }
        public int ActiveUsers { get; set; }
        public bool LicenseWarning { get; set; }
        public IEnumerable<string> RecentLogLines { get; set; }
    }
}
