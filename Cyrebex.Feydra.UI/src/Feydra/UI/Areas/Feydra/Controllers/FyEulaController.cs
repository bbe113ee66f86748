/*
 * Acknowledge copies the posted flag into stored settings and sends the user to the FyStatus
 * index. AcknowledgedEula runs as a child action inside another view and redirects to the EULA
 * page until settings show the EULA was acknowledged.
 */
using Cyrebex.Feydra.UI.Areas.Feydra.Models.FyEula;
using System;
using System.Web.Mvc;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Controllers
{
	public class FyEulaController : ControllerBase
	{
		public ActionResult Index()
		{
			return View();
		}

		public ActionResult Acknowledge(AcknowledgeEulaModel model)
		{
			Contracts.Configuration.Data.Settings settings = FeydraApplication.SettingsRepo.GetSettings();

			settings.HasAcknowledgedEULA = model.EulaAcknowledged;

			FeydraApplication.SettingsRepo.UpdateSettings(settings);

			return RedirectToAction("Index", "FyStatus", new { area = "Feydra" });
		}

		/// <summary>
		/// Static, so it is shared by all requests; once true it is never reset here, and later
		/// settings changes are not re-read.
		/// </summary>
		private static bool _acknowledgedEula = false;
		public ActionResult AcknowledgedEula()
		{
			if (this.ControllerContext.ParentActionViewContext.RouteData.Values["controller"].ToString() == "FyEula")
			{
				// don't redirect if we're going to the EULA page.
				return new EmptyResult();
			}

			if (_acknowledgedEula || FeydraApplication.SettingsRepo.GetSettings().HasAcknowledgedEULA)
			{
				_acknowledgedEula = true;
				return new EmptyResult();
			}
			else
			{
				UrlHelper urlHelper = new UrlHelper(this.ControllerContext.RequestContext);
				// Passing true ends the response immediately.
				this.Response.Redirect(urlHelper.Action(actionName: "Index", controllerName: "FyEula"), true);
				return null;
			}
		}
	}
}
