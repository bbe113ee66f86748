/*
 * Form model for the settings page; CreateActions holds the saved actions, and
 * CreateActionTemplate is the extra row whose filled-in Location adds a new action.
 */
using Cyrebex.Feydra.Contracts.Configuration.Data;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Models.FySettings
{
    public class SettingsModel
    {
        public string CookieName { get; set; }
        public string RootFolder { get; set; }
        public CreateAction[] CreateActions { get; set; }
        public string CreateActionString { get; set; }
        public CreateAction CreateActionTemplate { get; set; }
    }
}
