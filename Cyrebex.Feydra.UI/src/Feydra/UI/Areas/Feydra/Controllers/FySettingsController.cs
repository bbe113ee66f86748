/*
 * Shows and saves the application settings. The GET builds a SettingsModel from the stored
 * settings with an empty template row; the POST filters the posted actions, appends the template
 * when its Location is filled in, saves, and re-renders with the saved list.
 */
using System.Collections.Generic;
using System.Linq;
using Cyrebex.Feydra.Contracts.Configuration.Data;
using Cyrebex.Feydra.UI.Areas.Feydra.Models.FySettings;
using System.Web.Mvc;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Controllers
{
    public class FySettingsController : ControllerBase
    {
        [HttpGet]
        public ActionResult Index()
        {
            var settings = FeydraApplication.SettingsRepo.GetSettings();
            var model = new SettingsModel
            {
                CookieName = settings.CookieName,
                CreateActions = settings.CreateActions.ToArray(),
                RootFolder = settings.RootFolder,
                CreateActionString = "",
                CreateActionTemplate = null                                
            };
            return View(model);
        }

        [HttpPost]
        public ActionResult Index(SettingsModel model)
        {
            // A null array counts as empty and rows with an empty Location are dropped, so
            // clearing a row's location removes it; three posted rows with one blank location save
            // as two.
            var saveActions = new List<CreateAction>((model.CreateActions ?? new CreateAction[0]).Where(ca => !string.IsNullOrEmpty(ca.Location)));
            if (model.CreateActionTemplate != null && !string.IsNullOrEmpty(model.CreateActionTemplate.Location))
                saveActions.Add(model.CreateActionTemplate);
            FeydraApplication.SettingsRepo.UpdateSettings(
                new Settings
                    {
                        CookieName = model.CookieName,
                        CreateActions = saveActions,
                        RootFolder = model.RootFolder,
                        HasAcknowledgedEULA = FeydraApplication.SettingsRepo.GetSettings().HasAcknowledgedEULA
                    });
            // Resetting the model makes the page show the filtered list with a blank template
            // ready for the next addition.
            model.CreateActions = saveActions.ToArray();
            model.CreateActionString = "";
            model.CreateActionTemplate = null;
            return View(model);
        }
    }
}
