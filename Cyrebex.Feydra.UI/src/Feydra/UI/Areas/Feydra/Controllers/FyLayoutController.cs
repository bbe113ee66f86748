/*
 * Builds the model for the top navigation: the current user's display name when the request
 * carries a user id, the full user list, the parent page's controller name, and whether the
 * license page link may show.
 */
using System;
using Cyrebex.Feydra.UI.Areas.Feydra.Models.FyLayout;
using System.Web.Mvc;
using Cyrebex.Feydra.Contracts.User.Data;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Controllers
{
    public class FyLayoutController : ControllerBase
    {
        public ActionResult TopNav()
        {
            var userId = FeydraApplication.RequestManager.GetCurrentUserId(Request);
            string userName = null;
            if (userId.HasValue)
            {
                try
                {
                    var user = FeydraApplication.UserRepo.GetUser(userId.Value);
                    userName = user.FirstName + " " + user.LastName;
                }
                catch (InvalidOperationException)
                {
                    // An InvalidOperationException from the lookup is treated as an unresolvable
                    // user id, so the current user is cleared on the response and the name stays
                    // null.
                    FeydraApplication.RequestManager.SetCurrentUser(Response, null);
                }
            }
            // ParentActionViewContext requires this action to run as a child action;
            // CanViewLicensePage uses the same local-request check as the license list page.
            var model = new Models.FyLayout.TopNav
                                {
                                    CurrentController = ControllerContext.ParentActionViewContext.RouteData.Values["controller"] as string,
                                    CurrentUsers = FeydraApplication.UserRepo.GetUsers(),
                                    CurrentUserName = userName,
                                    CanViewLicensePage = Request.IsLocal
                                };
            return View(model);
        }
    }
}
