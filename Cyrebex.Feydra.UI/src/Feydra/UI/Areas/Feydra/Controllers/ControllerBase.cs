/*
 * Gives every derived controller one exception handler: it logs the failing request URL with the
 * exception, marks the exception handled and renders the Error view in its place.
 */
using System;
using System.Web.Mvc;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Controllers
{
    public class ControllerBase : Controller
    {
        protected override void OnException(ExceptionContext filterContext)
        {
            FeydraApplication.Logger.Log(
                string.Format("Exception processing {0}", filterContext.HttpContext.Request.Url),
                filterContext.Exception);
            filterContext.Result = View("Error");
            filterContext.ExceptionHandled = true;
        }
    }
}
