/*
 * Manages users: listing them against the license count, adding with a duplicate-name check,
 * deleting, editing, and activating or deactivating the user bound to the current response. Adding
 * and deleting pair a UserRepo change with a ResourceManager user location; on failure they log,
 * add the message to ModelState and render the Index view with a fresh model instead of
 * redirecting. Activate first routes the browser through any stale license key before it binds a
 * user.
 */
using System;
using System.Linq;
using Cyrebex.Feydra.Contracts.Diagnostics;
using Cyrebex.Feydra.Contracts.License;
using Cyrebex.Feydra.Contracts.License.Data;
using Cyrebex.Feydra.Contracts.User;
using Cyrebex.Feydra.Contracts.User.Data;
using Cyrebex.Feydra.UI.Areas.Feydra.Models.FyLicense;
using Cyrebex.Feydra.UI.Areas.Feydra.Models.FyUser;
using System.Web.Mvc;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Controllers
{
    public class FyUserController : ControllerBase
    {
        public ActionResult Index()
        {
            var model = GetUserIndexModel();
            return View(model);
        }

        /// <summary>
        /// Counts all users and flags a warning when they exceed the licenses: 6 users with 5
        /// licenses sets LicenseWarning, while 5 and 5 do not.
        /// </summary>
        private static UserIndex GetUserIndexModel()
        {
            var users = FeydraApplication.UserRepo.GetUsers();
            int userCount = users.Count();
            int totalLicenses = FeydraApplication.LicenseManager.TotalLicenses;
            var model = new UserIndex
                            {
                                ActiveUserCount = userCount,
                                CurrentLicenseCount = totalLicenses,
                                LicenseWarning = userCount > totalLicenses,
                                UserList = users
                            };
            return model;
        }

        [HttpGet]
        public ActionResult Add()
        {
            var model = new UserDetails();
            return View(model);
        }

        [HttpPost]
        public ActionResult Add(UserDetails model)
        {
            try
            {
                // Both names are lowercased, so "Admin" and "admin" clash; a null posted Username
                // throws and lands in the catch below.
                if (
                    (from u in FeydraApplication.UserRepo.GetUsers()
                     where u.Username.ToLower() == model.Username.ToLower()
                     select u).Any())
                {
                    ModelState.AddModelError("DupUsername", "This username already exists");
                    FeydraApplication.Logger.Log(LogType.Warn, "Attempt to add a duplicate user {0}", model.Username);
                    return View(model);
                }
                // The user record is added before its resource location, so if creating the
                // location throws, the catch reports the error while the added user remains.
                var userId = FeydraApplication.UserRepo.AddUser(model);
                FeydraApplication.ResourceManager.CreateUserResourceLocation(userId);
            }
            catch(Exception e)
            {
                FeydraApplication.Logger.Log("Error Adding user", e);
                ModelState.AddModelError("AddException", e.Message);
                return View("Index", GetUserIndexModel());
            }
            return RedirectToAction("Index");
        }

        public ActionResult Delete(Guid id)
        {
            try
            {
                // Deletion runs in reverse order: the resource location goes first, so if that
                // throws, RemoveUser is not reached.
                FeydraApplication.ResourceManager.DeleteUserResourceLocation(id);
                FeydraApplication.UserRepo.RemoveUser(id);
            }
            catch (Exception e)
            {
                FeydraApplication.Logger.Log("Error deleting user", e);
                ModelState.AddModelError("DeleteException", e.Message);
                return View("Index", GetUserIndexModel());
            }
            return RedirectToAction("Index");
        }

        [HttpGet]
        public ActionResult Edit(Guid id)
        {
            var user = FeydraApplication.UserRepo.GetUser(id);
            return View(user);
        }

        [HttpPost]
        public ActionResult Edit(UserDetails model)
        {
            FeydraApplication.UserRepo.UpdateUser(model);
            return RedirectToAction("Index");
        }

        public ActionResult Activate(string id)
        {
            try
            {
                // While any stale activation key exists, the ValidateLicense view for the first
                // one is shown and no user is activated.
                var staleKey = 
                    FeydraApplication.LicenseManager.GetStaleActivationKeys().FirstOrDefault();
                if(staleKey != null)
                {
                    var validateModel = new ValidateLicense
                                            {
                                                EncodedProfile =
                                                    FeydraApplication.LicenseManager.
                                                    CreateLicenseProfileString(staleKey.LicenseKey),
                                                LicenseKey = staleKey.LicenseKey
                                            };
                    return View(validateModel);
                }
                var user = FeydraApplication.UserRepo.GetUser(id);
                
                // A false result from ActivateUser is reported with the not-enough-licenses
                // message rather than an exception.
                if(!FeydraApplication.UserRepo.ActivateUser(user.UserId))
                {
                    return View("ActivateError", 
                                new ActivateError
                                    {
                                        Message = "There are not enough licenses for the registered users"
                                    });
                }
                // On success the user id is stored through the response and the browser goes to
                // the application root; Deactivate clears it the same way by passing null.
                FeydraApplication.RequestManager.SetCurrentUser(Response, user.UserId);
                return Redirect("~/");
            }
            catch (Exception e)
            {
                // Any exception, including one from looking up the user, becomes the ActivateError
                // view showing its message.
                FeydraApplication.Logger.Log("Error activating the user " + id, e);
                return View("ActivateError", new ActivateError {Message = e.Message});
            }
        }

        public ActionResult Deactivate()
        {
            FeydraApplication.RequestManager.SetCurrentUser(Response, null);
            return Redirect("~/");
        }
    }
}
