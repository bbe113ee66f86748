/*
 * Model for the key validation view: the encoded profile, the key, and UpdateKey marking the
 * update flow.
 */
namespace Cyrebex.Feydra.UI.Areas.Feydra.Models.FyLicense
{
    public class ValidateLicense
    {
        public string EncodedProfile { get; set; }
        public string LicenseKey { get; set; }
        public bool UpdateKey { get; set; }
    }
}
