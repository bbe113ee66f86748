/*
 * Holds the process-wide services that views, modules and controllers reach through static
 * properties. InitializeFeydraApplication is called from the startup module and first checks the
 * environment. It then builds the services in dependency order: the logger first, then the
 * settings, license, user, resource and request services, each taking objects built before it. The
 * properties have private setters, so they stay null until that call and only this class assigns
 * them.
 */
using System;
using System.Linq;
using System.Web;
using Cyrebex.Feydra.Contracts.Configuration;
using Cyrebex.Feydra.Contracts.Diagnostics;
using Cyrebex.Feydra.Contracts.Environment;
using Cyrebex.Feydra.Contracts.License;
using Cyrebex.Feydra.Contracts.Request;
using Cyrebex.Feydra.Contracts.Resource;
using Cyrebex.Feydra.Contracts.User;
using Cyrebex.Feydra.Engine.Configuration;
using Cyrebex.Feydra.Engine.Data;
using Cyrebex.Feydra.Engine.Diagnostics;
using Cyrebex.Feydra.Engine.Environment;
using Cyrebex.Feydra.Engine.License;
using Cyrebex.Feydra.Engine.Request;
using Cyrebex.Feydra.Engine.Resource;
using Cyrebex.Feydra.Engine.Users;

namespace Cyrebex.Feydra.UI
{
    public static class FeydraApplication
    {
        public static IApplicationEnvironment ApplicationEnvironment { get; private set; }

        public static ILogger Logger { get; private set; }

        public static ISettingRepository SettingsRepo { get; private set; }

        public static ILicenseRepository LicenseRepo { get; private set; }

        public static IUserRepository UserRepo { get; private set; }

        public static IRequestManager RequestManager { get; private set; }

        public static IResourceManager ResourceManager { get; private set; }

        public static ILicenseManager LicenseManager { get; private set; }

        public static ILicenseValidator LicenseValidator { get; private set; }


        public static void InitializeFeydraApplication(HttpApplication app)
        {
            ApplicationEnvironment = new ApplicationEnvironment();
            SetupEnvironment(ApplicationEnvironment);

            Logger = new BackgroundBatchLogger(ApplicationEnvironment);
            SettingsRepo = new SettingRepository(new SettingsData(ApplicationEnvironment, Logger), Logger);
            // The license repository and the license manager share one LicenseData instance.
            var licenseData = new LicenseData(ApplicationEnvironment, Logger);
            LicenseRepo = new LicenseRepository(licenseData, Logger);
            LicenseValidator = new LicenseValidator();
            LicenseManager = new LicenseManager(licenseData, Logger, LicenseValidator);

            // UserRepo needs LicenseManager, and ResourceManager needs UserRepo, so these lines
            // must stay after the license setup.
            UserRepo = new UserRepository(new UserData(ApplicationEnvironment, Logger), LicenseManager, Logger);
            ResourceManager = new Engine.Resource.ResourceManager(ApplicationEnvironment, SettingsRepo, UserRepo, Logger);
            RequestManager = new RequestManager(SettingsRepo);

            Logger.Log(LogType.Info, "Application started");
        }

        /// <summary>
        /// If the environment reports any errors, this throws an ApplicationException listing each
        /// one on its own line after a header, and the environment's initialization never runs.
        /// </summary>
        private static void SetupEnvironment(IApplicationEnvironment applicationEnvironment)
        {
            var errors = applicationEnvironment.CheckEnvironment();
            if (errors.Any())
            {
                var builder = new System.Text.StringBuilder("Feydra environment can't be configured:\n");
                foreach (var error in errors)
                {
                    builder.AppendLine(error);
                }
                throw new ApplicationException(builder.ToString());
            }
            applicationEnvironment.DoInitialization();
        }
    }
}
