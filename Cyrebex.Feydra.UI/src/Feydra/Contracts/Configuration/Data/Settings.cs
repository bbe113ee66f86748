/*
 * Holds the stored settings that SettingRepository loads, fills with defaults when absent, caches
 * and persists.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Cyrebex.Feydra.Contracts.Configuration.Data
{
    [ComVisible(false)]
    public class Settings
    {
        public string CookieName { get; set; }
        public string RootFolder { get; set; }
        /// <summary>
        /// Left false by the repository's defaults, which do not set it.
        /// </summary>
        public bool HasAcknowledgedEULA { get; set; }

        public IEnumerable<CreateAction> CreateActions { get; set; }
    }
}
