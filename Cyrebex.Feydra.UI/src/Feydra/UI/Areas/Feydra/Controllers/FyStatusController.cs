/*
 * Builds the status page model from the number of users, the total licenses and the recent log
 * lines.
 */
using System.Linq;
using System.Web.Mvc;
using Cyrebex.Feydra.UI.Areas.Feydra.Models.FyStatus;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Controllers
{
    public class FyStatusController : ControllerBase
    {
        public ActionResult Index()
        {
            var users = FeydraApplication.UserRepo.GetUsers();
            var userCount = users.Count();

            var licenses = FeydraApplication.LicenseManager.TotalLicenses;

            // LicenseWarning uses the same test as the view engine's license check: 4 users with 3
            // licenses sets it, while 3 users with 3 licenses do not.
            var model = new ApplicationStatus()
                {
                    ActiveUsers = userCount,
                    CurrentLicenses = licenses,
                    LicenseWarning = licenses < userCount,
                    RecentLogLines = FeydraApplication.Logger.GetRecentLogLines(),

                };
            return View(model);
        }
    }
}
