/*
 * Serves the license pages: listing installed licenses, adding a key, refreshing stale activation
 * keys and updating a key, each delegating to FeydraApplication.LicenseManager or LicenseRepo.
 * Adding goes Add, then AddKey, which builds an encoded profile for the normalized key and shows
 * the ValidateLicense view, then a post to ActivateLicense. Refreshing loops: the GET RefreshKeys
 * shows the first stale key, and its POST refreshes that key and redirects back with nextKey=true
 * until none remain. Each view rendered inside these key flows gets SkipLicenseRefresh set in
 * ViewData.
 */
using System.Data.SqlTypes;
using System.Linq;
using Cyrebex.Feydra.UI.Areas.Feydra.Models.FyLicense;
using System.Web.Mvc;
using Cyrebex.Feydra.Contracts.License;
using Cyrebex.Feydra.Contracts.License.Data;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Controllers
{
    public class FyLicenseController : ControllerBase
    {
        public ActionResult Index()
        {
            // Only local requests see license details; remote callers get the LicenseLocalOnly
            // view with just the total count.
            if (!Request.IsLocal)
            {
                var model = new InstalledLicenses()
                                {
                                    InstalledLicenseCount = FeydraApplication.LicenseManager.TotalLicenses
                                };
                return View("LicenseLocalOnly", model);
            }
            var licenses = FeydraApplication.LicenseRepo.GetInstalledLicenses();
            // Licenses are sorted by key and mapped lazily, so ValidateLicense runs when the view
            // enumerates the sequence, once per license on each enumeration; LicenseExpired is its
            // negated result with false as the second argument.
            var activeLicenses = licenses.OrderBy(ld => ld.LicenseKey).Select(ld => new LicenseDetailModel
            {
                ActivationKeyExpireDate = ld.ActivationKeyExpireDate,
                ExpireDate = ld.ExpireDate,
                LicenseCount = ld.LicenseCount,
                LicenseKey = ld.LicenseKey,
                LicenseType = ld.LicenseType,
                LicenseExpired = !FeydraApplication.LicenseManager.ValidateLicense(ld, false)
            });
            var indexModel = new InstalledLicenses()
                                 {
                                     ActiveLicenses = activeLicenses,
                                     InstalledLicenseCount =
                                         FeydraApplication.LicenseManager.
                                             TotalLicenses
                                 };
            return View(indexModel);
        }

        [HttpGet]
        public ActionResult Add()
        {
            var model = new LicenseDetails();
            return View(model);
        }

        /// <summary>
        /// Delete is a GET that takes the license key as id and returns to the list after
        /// RemoveLicense returns.
        /// </summary>
        [HttpGet]
        public ActionResult Delete(string id)
        {
            FeydraApplication.LicenseManager.RemoveLicense(id);
            return RedirectToAction("Index");
        }

        public ActionResult AddKey(LicenseDetails model)
        {
            // Trimming and lowercasing before the profile is built makes " ABC-1 " and "abc-1"
            // produce the same key and profile; a null key throws here, and OnException then shows
            // Error.
            model.LicenseKey = model.LicenseKey.Trim().ToLower();
            var validateModel = new ValidateLicense
                                    {
                                        EncodedProfile =
                                            FeydraApplication.LicenseManager.
                                            CreateLicenseProfileString(
                                                        model.LicenseKey),
                                        LicenseKey = model.LicenseKey,
                                    };
            ViewData["SkipLicenseRefresh"] = true;
            return View("ValidateLicense", validateModel);
        }

        [HttpPost]
        public ActionResult ActivateLicense(LicenseDetails model)
        {
            // On success the browser returns to the list; otherwise the default ActivateLicense
            // view is rendered again, with no model passed.
            if (FeydraApplication.LicenseManager.AddLicense(model))
            {
                return RedirectToAction("Index");
            }
            ViewData["SkipLicenseRefresh"] = true;
            return View();
        }

        [HttpGet]
        public ActionResult RefreshKeys(bool? nextKey = null)
        {
            // Only the first stale key is handled per request; the POST overload redirects back
            // here with nextKey=true, so keys are processed one at a time until none remain.
            var staleKey = FeydraApplication.LicenseManager.GetStaleActivationKeys().FirstOrDefault();
            if (staleKey == null)
            {
                // With no stale keys left, a call from the refresh loop (nextKey=true) gets the
                // view with an empty model, while any other call gets an empty response.
                if (nextKey.HasValue && nextKey.Value)
                {
                    return View(new ValidateLicense());
                }
                return new EmptyResult();
            }
            var validateModel = new ValidateLicense
                                    {
                                        EncodedProfile =
                                            FeydraApplication.LicenseManager.
                                            CreateLicenseProfileString(staleKey.LicenseKey),
                                        LicenseKey = staleKey.LicenseKey
                                    };
            // SetLicensesChecked is reached only when a stale key was found, just before its
            // validation view is returned.
            FeydraApplication.LicenseManager.SetLicensesChecked();
            ViewData["SkipLicenseRefresh"] = true;
            return View(validateModel);
        }

        [HttpPost]
        public ActionResult RefreshKeys(LicenseDetails model)
        {
            // Refreshes the posted key; the redirect re-enters the GET overload to pick up the
            // next stale key.
            FeydraApplication.LicenseManager.RefreshLicense(model);
            ViewData["SkipLicenseRefresh"] = true;
            return RedirectToAction("RefreshKeys", new {nextKey = true});
        }

        [HttpGet]
        public ActionResult UpdateKey(string licenseKey)
        {
            // Same normalization as AddKey; UpdateKey=true lets the shared ValidateLicense view
            // tell an update apart from a new key.
            licenseKey = licenseKey.Trim().ToLower();
            var validateModel = new ValidateLicense
                                    {
                                        EncodedProfile =
                                            FeydraApplication.LicenseManager.
                                            CreateLicenseProfileString(
                                                        licenseKey),
                                        LicenseKey = licenseKey,
                                        UpdateKey = true
                                    };
            ViewData["SkipLicenseRefresh"] = true;
            return View("ValidateLicense", validateModel);
        }

        [HttpPost]
        public ActionResult UpdateLicense(LicenseDetails model)
        {
            // An update reuses RefreshLicense and then returns to the license list.
            FeydraApplication.LicenseManager.RefreshLicense(model);
            ViewData["SkipLicenseRefresh"] = true;
            return RedirectToAction("Index");
        }
    }
}
