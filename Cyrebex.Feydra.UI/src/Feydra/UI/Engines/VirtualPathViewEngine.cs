/*
 * Resolves Razor views and partials to per-user override files before falling back to the stock
 * Razor lookup. FindView and FindPartialView take the current user id from the request and pass it
 * through a periodic license check. They then map each stock location format to that user's
 * resource path and search those locations, caching hits per user. A hit records a serviced
 * request and yields a VirtualRazorView. A missing user, a miss or an exception hands the call to
 * the base engine, and an InvalidOperationException also clears the current user.
 */
using Cyrebex.Feydra.Contracts.User.Data;
using Cyrebex.Feydra.UI.Support;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;

namespace Cyrebex.Feydra.UI.Engines
{
    public class VirtualPathViewEngine : RazorViewEngine
    {
        /// <summary>
        /// Both find methods share this cache. Keys include the user id, so users do not read each
        /// other's cached locations.
        /// </summary>
        private IViewLocationCache _viewLocationCache;
        private HttpContextBase _contextProvider;
        /// <summary>
        /// MinValue forces a license check on the first request that has a user.
        /// </summary>
        DateTime _lastLicenseCheck = DateTime.MinValue;

        /// <summary>
        /// Placeholders are controller, area, view name and user id, in that order. A null area
        /// formats as empty text.
        /// </summary>
        const string CacheKey = ":FeydraViewLocation:{0}:{1}:{2}:{3}:";

        public VirtualPathViewEngine()
            : base()
        {
            _viewLocationCache = new DefaultViewLocationCache();
            _contextProvider = new HttpContextWrapper(HttpContext.Current);
        }

        public override ViewEngineResult FindView(ControllerContext controllerContext, string viewName, string masterName, bool useCache)
        {
            try
            {
                var currentUser = FeydraApplication.RequestManager.GetCurrentUserId(controllerContext.HttpContext.Request);
                currentUser = CheckLicenses(currentUser);

                if (currentUser != null)
                {
                    // The view is searched only in the user's locations. If none holds it, master
                    // resolution is skipped and the base engine handles both.
                    var viewPath = FindOveriddenPath(currentUser.Value, controllerContext, viewName, useCache, VirtualViewLocationFormats(currentUser.Value), VirtualAreaViewLocationFormats(currentUser.Value));
                    var masterPath = masterName;
                    if (!String.IsNullOrEmpty(viewPath))
                    {
                        if (!String.IsNullOrEmpty(masterPath))
                        {
                            // Master lookup order: first the user's master locations with the
                            // caller's cache flag, then the stock master locations without the
                            // cache, then the name exactly as passed.
                            masterPath = FindOveriddenPath(currentUser.Value, controllerContext, masterName, useCache, VirtualMasterLocationFormats(currentUser.Value), VirtualAreaMasterLocationFormats(currentUser.Value));
                            if (String.IsNullOrEmpty(masterPath))
                            {
                                masterPath = FindOveriddenPath(currentUser.Value, controllerContext, masterName, false, MasterLocationFormats, AreaMasterLocationFormats);
                                if (String.IsNullOrEmpty(masterPath))
                                {
                                    masterPath = masterName;
                                }
                            }
                        }
                        // Counts a serviced request only when an override view was found.
                        FeydraApplication.UserRepo.ServicedUserRequest(currentUser.Value);
                        return new ViewEngineResult(CreateView(controllerContext, viewPath, masterPath), this);
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                FeydraApplication.Logger.Log(String.Format("FindView exception for {0}", viewName), ex);
                // Clearing the current user on the response means later requests no longer carry
                // that user until one is set again.
                FeydraApplication.RequestManager.SetCurrentUser(controllerContext.RequestContext.HttpContext.Response, null);
            }
            catch (Exception ex)
            {
                FeydraApplication.Logger.Log(String.Format("FindView exception for {0}", viewName), ex);
            }
            // Reached on every miss or handled failure, so the stock Razor lookup is the fallback.
            return base.FindView(controllerContext, viewName, masterName, useCache);
        }

        /// <summary>
        /// Follows the same flow as FindView but uses the partial formats. Partials have no master
        /// to resolve.
        /// </summary>
        public override ViewEngineResult FindPartialView(ControllerContext controllerContext, string partialViewName, bool useCache)
        {
            try
            {
                var currentUser = FeydraApplication.RequestManager.GetCurrentUserId(controllerContext.HttpContext.Request);
                currentUser = CheckLicenses(currentUser);

                if (currentUser != null)
                {
                    var viewPath = FindOveriddenPath(currentUser.Value, controllerContext, partialViewName, useCache, VirtualPartialViewLocationFormats(currentUser.Value), VirtualPartialAreaViewLocationFormats(currentUser.Value));
                    if (!String.IsNullOrEmpty(viewPath))
                    {
                        FeydraApplication.UserRepo.ServicedUserRequest(currentUser.Value);
                        return new ViewEngineResult(CreatePartialView(controllerContext, viewPath), this);
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                FeydraApplication.Logger.Log(String.Format("FindView exception for {0}", partialViewName), ex);
                FeydraApplication.RequestManager.SetCurrentUser(controllerContext.RequestContext.HttpContext.Response, null);
            }
            catch (Exception ex)
            {
                FeydraApplication.Logger.Log(String.Format("FindPartialView exception for {0}", partialViewName), ex);
            }
            return base.FindPartialView(controllerContext, partialViewName, useCache);
        }

        protected override IView CreateView(ControllerContext controllerContext, string viewPath, string masterPath)
        {
            // Runs _ViewStart pages with this engine's file extensions and page activator.
            return new VirtualRazorView(controllerContext, viewPath, masterPath, runViewStartPages: true, viewStartFileExtensions: this.FileExtensions, viewPageActivator: this.ViewPageActivator);
        }

        protected override IView CreatePartialView(ControllerContext controllerContext, string partialPath)
        {
            // Partials get no layout and skip _ViewStart pages.
            return new VirtualRazorView(controllerContext, partialPath, null, false, this.FileExtensions, this.ViewPageActivator);
        }

        /// <summary>
        /// A name starting with / or ~ is mapped straight to the user's path and checked once,
        /// giving null on a miss. Other names are expanded through the location formats and give an
        /// empty string on a miss, so callers test both with IsNullOrEmpty.
        /// </summary>
        private string FindOveriddenPath(Guid currentUser, ControllerContext controllerContext, string viewName, bool useCache, string[] globalViewPaths, string[] areaViewPaths)
        {
            bool isAbsolute = viewName.StartsWith("/") || viewName.StartsWith("~");

            if (isAbsolute)
            {
                var userPath = FeydraApplication.ResourceManager.GetUserResourcePath(viewName, currentUser);
                if (FileExists(controllerContext, userPath))
                    return userPath;
                return null;
            }
            var areaName = GetAreaName(controllerContext.RouteData);
            // With an area, the area formats come first and Union drops duplicates. The area name
            // then fills {2} in every format.
            var viewLocations = !string.IsNullOrEmpty(areaName) ? BuildViewLocations(areaViewPaths.Union(globalViewPaths), controllerContext, viewName, areaName) : BuildViewLocations(globalViewPaths, controllerContext, viewName);

            return FindViewPath(viewLocations, controllerContext, areaName, viewName, useCache, currentUser);
        }

        /// <summary>
        /// While the user count is within the license limit, this checks at most once a minute:
        /// after a passing check at time t, calls before t plus one minute return the id unchanged.
        /// When users outnumber licenses, for example 4 users with 3 licenses, it clears the
        /// current user and resets the timer so the next call checks again. It then returns null,
        /// so the stock views are used.
        /// </summary>
        private Guid? CheckLicenses(Guid? currentUser)
        {
            if (this._lastLicenseCheck.AddMinutes(1) < DateTime.Now && currentUser != null)
            {
                int totalUsers = FeydraApplication.UserRepo.GetUsers().Count();
                int totalLicenses = FeydraApplication.LicenseManager.TotalLicenses;
                if (totalUsers > totalLicenses)
                {
                    FeydraApplication.RequestManager.SetCurrentUser(new HttpResponseWrapper(HttpContext.Current.Response), null);
                    this._lastLicenseCheck = DateTime.MinValue;
                    return null;
                }
                else
                {
                    this._lastLicenseCheck = DateTime.Now;
                }
            }
            return currentUser;
        }

        /// <summary>
        /// Maps each stock format to the user's resource path, and BuildViewLocations later fills
        /// in the placeholders. The five methods below do the same for their own format sets.
        /// </summary>
        private string[] VirtualViewLocationFormats(Guid currentUser)
        {
            return ViewLocationFormats.Select(l => FeydraApplication.ResourceManager.GetUserResourcePath(l, currentUser)).ToArray();
        }

        private string[] VirtualPartialViewLocationFormats(Guid currentUser)
        {
            return PartialViewLocationFormats.Select(l => FeydraApplication.ResourceManager.GetUserResourcePath(l, currentUser)).ToArray();
        }

        private string[] VirtualMasterLocationFormats(Guid currentUser)
        {
            return MasterLocationFormats.Select(l => FeydraApplication.ResourceManager.GetUserResourcePath(l, currentUser)).ToArray();
        }

        private string[] VirtualAreaViewLocationFormats(Guid currentUser)
        {
            return AreaViewLocationFormats.Select(l => FeydraApplication.ResourceManager.GetUserResourcePath(l, currentUser)).ToArray();
        }

        private string[] VirtualPartialAreaViewLocationFormats(Guid currentUser)
        {
            return AreaPartialViewLocationFormats.Select(l => FeydraApplication.ResourceManager.GetUserResourcePath(l, currentUser)).ToArray();
        }

        private string[] VirtualAreaMasterLocationFormats(Guid currentUser)
        {
            return AreaMasterLocationFormats.Select(l => FeydraApplication.ResourceManager.GetUserResourcePath(l, currentUser)).ToArray();
        }



        /// <summary>
        /// TryGetValue sets the out value to null when the route has no area token, so a request
        /// outside an area yields null, which callers treat like an empty name.
        /// </summary>
        private string GetAreaName(System.Web.Routing.RouteData data)
        {
            object areaName = string.Empty;
            data.DataTokens.TryGetValue("area", out areaName);
            return (string)areaName;
        }

        private string GetControllerName(ControllerContext ctx)
        {
            return ctx.RouteData.GetRequiredString("controller");
        }

        /// <summary>
        /// Fills {0} with the view name and {1} with the controller, plus {2} with the area when
        /// one is given. For example, a format ending in {1}/{0}.cshtml with view Index and
        /// controller Home ends in Home/Index.cshtml.
        /// </summary>
        private IEnumerable<string> BuildViewLocations(IEnumerable<string> viewFormatCollection, ControllerContext controllerContext, string viewName, string areaName = "")
        {
            string controller = GetControllerName(controllerContext);

            if (!String.IsNullOrEmpty(areaName))
            {
                return viewFormatCollection.Select(format => string.Format(format, viewName, controller, areaName));
            }
            return viewFormatCollection.Select(format => string.Format(format, viewName, controller));
        }

        private string BuildCacheKey(string controllerName, string areaName, string viewName, Guid userId)
        {
            return string.Format(CacheKey, controllerName, areaName, viewName, userId);
        }

        private string FindViewPath(IEnumerable<string> viewPaths, ControllerContext controllerContext, string areaName, string viewName, bool useCache, Guid currentUser)
        {
            // For view Index of controller Home outside an area, the key starts
            // :FeydraViewLocation:Home::Index: and ends with the user id and a colon.
            var cacheKey = BuildCacheKey(GetControllerName(controllerContext), areaName, viewName, currentUser);

            var virtualProvider = HostingEnvironment.VirtualPathProvider;

            // A cached location is used only if the file still exists. Otherwise the scan below
            // runs and, when it finds a file, replaces the entry.
            if (useCache && _viewLocationCache.GetViewLocation(_contextProvider, cacheKey) != null)
            {
                var viewLocation = _viewLocationCache.GetViewLocation(_contextProvider, cacheKey);
                if (virtualProvider.FileExists(viewLocation))
                    return viewLocation;
            }

            foreach (var viewPath in viewPaths)
            {
                // Existence is checked through the active virtual path provider, so embedded
                // resources count too. The first existing location wins, so the order of viewPaths
                // sets precedence.
                if (virtualProvider.FileExists(viewPath))
                {
                    if (useCache)
                        _viewLocationCache.InsertViewLocation(_contextProvider, cacheKey, viewPath);
                    return viewPath;
                }
            }

            return string.Empty;
        }
    }
}
