/*
 * Hooks Feydra into an ASP.NET MVC application before it starts, through the
 * PreApplicationStartMethod attribute that calls Run. Run registers two HTTP modules: the startup
 * module and the static file module, which serves user override files. The startup module's first
 * Init call builds FeydraApplication, adds the Feydra area routes, registers the embedded-resource
 * path provider and puts the per-user view engine first. This setup runs once per application
 * domain, even though ASP.NET creates several HttpApplication instances.
 */
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;
using Cyrebex.Feydra.UI.Engines;
using Cyrebex.Feydra.UI.Modules;
using Cyrebex.Feydra.UI.Providers;
using Microsoft.Web.Infrastructure.DynamicModuleHelper;

[assembly: PreApplicationStartMethod(typeof(Cyrebex.Feydra.UI.App_Start.FeydraStart), "Run")]

namespace Cyrebex.Feydra.UI.App_Start
{
    public class FeydraStart
    {
        public static void Run()
        {
            InstallHttpStartupModule();
            InstallStaticFileProcessor();
        }

        private static void InstallStaticFileProcessor()
        {
            HttpApplication.RegisterModule(typeof(StaticFileReplacementModule));
        }

        private static void InstallHttpStartupModule()
        {
            DynamicModuleUtility.RegisterModule(typeof(HttpStartupModule));
        }

        public class HttpStartupModule : IHttpModule
        {
            /// <summary>
            /// This lock is shared by every module instance, so the double check with it serializes
            /// their Init calls.
            /// </summary>
            public static object _registerLock = new object();
            /// <summary>
            /// Set only after every step succeeds. If a step throws, the flag stays false and the
            /// next Init call retries the whole setup.
            /// </summary>
            public static bool _registered = false;
            public void Dispose()
            {
            }

            public void Init(HttpApplication context)
            {
                // Once setup is done, this unlocked check lets later Init calls skip the lock.
                if (!_registered)
                {
                    lock (_registerLock)
                    {
                        if (!_registered)
                        {
                            // Builds the shared services that the view engine, the modules and the
                            // controllers read on later requests. If the environment check throws
                            // here, nothing below is registered.
                            FeydraApplication.InitializeFeydraApplication(context);

                            FeydraStart.RegisterRoutes(context);

                            HostingEnvironment.RegisterVirtualPathProvider(new ResourceVirtualPathProvider());
                            // Index 0 puts this engine ahead of the already registered engines, so
                            // user overrides are tried before the stock lookup.
                            ViewEngines.Engines.Insert(0, new VirtualPathViewEngine());
                            _registered = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// MapRoute appends each route to the global table, so each one is removed and reinserted
        /// at the front. The resource route at 0 must precede the default route at 1, which would
        /// otherwise read Feydra/Resource/x as controller Resource and action x.
        /// </summary>
        private static void RegisterRoutes(HttpApplication context)
        {
            var areaContext = new AreaRegistrationContext("Feydra", RouteTable.Routes);

            var route = areaContext.MapRoute("FeydraResources",
                                                  "Feydra/Resource/{*path}",
                                                  new { controller = "FyResource", action = "Render", id = UrlParameter.Optional },
                                                  new[] { "Cyrebex.Feydra.UI.Areas.Feydra.Controllers" });
            RouteTable.Routes.Remove(route);
            RouteTable.Routes.Insert(0, route);

            route = areaContext.MapRoute("FeydraDefaultRoute",
                                                  "Feydra/{controller}/{action}/{id}",
                                                  new { controller = "FyStatus", action = "Index", id = UrlParameter.Optional },
                                                  new[] { "Cyrebex.Feydra.UI.Areas.Feydra.Controllers" });
            RouteTable.Routes.Remove(route);
            RouteTable.Routes.Insert(1, route);
        }
    }
}
