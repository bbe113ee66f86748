/*
 * Contract for reading the current Settings and for replacing them with a whole new Settings
 * object.
 */
using System.Runtime.InteropServices;
using Cyrebex.Feydra.Contracts.Configuration.Data;

namespace Cyrebex.Feydra.Contracts.Configuration
{
    [ComVisible(false)]
    public interface ISettingRepository
    {
        Settings GetSettings();
        void UpdateSettings(Settings settings);
    }
}
