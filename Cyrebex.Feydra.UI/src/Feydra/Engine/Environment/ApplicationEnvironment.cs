/*
 * Checks and prepares the web application's folders and configuration on disk. CheckEnvironment
 * runs every lambda in environmentChecks in array order and collects each non-empty message.
 * DoInitialization runs the actions in environmentInitialize in order: it creates the App_Data and
 * App_Data/APP_NAME folders and writes the Views web.config from an embedded resource. The checks
 * test code-access permission sets against the current AppDomain's grant rather than attempting
 * writes, and one of them parses the site's web.config. DataFolder and MapPath give other
 * components the physical locations they build paths on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Web.Hosting;
using System.Xml.Linq;
using Cyrebex.Feydra.Contracts.Environment;

namespace Cyrebex.Feydra.Engine.Environment
{
    [ComVisible(false)]
    public class ApplicationEnvironment : IApplicationEnvironment
    {
        #region Private Fields

        /// <summary>
        /// Each check returns null when it passes, or a readable message when it fails.
        /// CheckEnvironment treats both null and an empty string as passing.
        /// </summary>
        private Func<string>[] environmentChecks = new Func<string>[]
        {
            () => {
                string appDataPath = HostingEnvironment.MapPath("~/App_Data");
                if (!Directory.Exists(appDataPath))
                {
                    //Folder doesn't exist which is fine, but see if we can create it
                    PermissionSet permissionSet = new PermissionSet(PermissionState.None);
                    // A missing App_Data is acceptable only if read/write is granted on the web
                    // root, because DoInitialization will create the folder there.
                    FileIOPermission writePermission = new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.Write, HostingEnvironment.MapPath("~/"));
                    permissionSet.AddPermission(writePermission);

                    // Compares the required set with the domain's granted set. In a full-trust
                    // domain the grant is unrestricted, so this passes. The test reflects
                    // code-access policy, not file-system ACLs.
                    if (!permissionSet.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet))
                        return "Feydra does not have enough permission to create /App_Data folder. Please allow write permission to the web root or create the /App_Data folder.";
                }
                else
                {
                    //Folder does exist so check if we can write to it
                    PermissionSet permissionSet = new PermissionSet(PermissionState.None);
                    FileIOPermission writePermission = new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.Write, appDataPath);
                    permissionSet.AddPermission(writePermission);

                    if (!permissionSet.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet))
                        return "Can not write to /App_Data folder";
                }
                return null;
            },

            () => {
                string areasPath = HostingEnvironment.MapPath("~/Areas");
                // Unlike App_Data, a missing Areas folder is a failure, because the Views
                // web.config is written beneath it.
                if (!Directory.Exists(areasPath)) return "Can not find /Areas folder";

                PermissionSet permissionSet = new PermissionSet(PermissionState.None);
                FileIOPermission writePermission = new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.Write, areasPath);
                permissionSet.AddPermission(writePermission);

                if (!permissionSet.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet))
                    return "Can not write to /Areas/" + Constants.APP_NAME + " folder";

                return null;
            },

            () => {
                string appPath = HostingEnvironment.MapPath("~/App_Data/" + Constants.APP_NAME);
                // A missing application data folder passes, because the second initialization
                // action creates it.
                if (!Directory.Exists(appPath)) return null;

                PermissionSet permissionSet = new PermissionSet(PermissionState.None);
                FileIOPermission writePermission = new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.Write, appPath);
                permissionSet.AddPermission(writePermission);

                if (!permissionSet.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet))
                    return "Can not write to /App_Data/" + Constants.APP_NAME + " folder";

                return null;
            },

            () => {
                // XDocument.Load throws if web.config is missing or malformed, and a document
                // without a configuration root makes the chained Element call throw.
                // CheckEnvironment does not catch either exception.
                XDocument doc = XDocument.Load(HostingEnvironment.MapPath("~/web.config"));
                XElement ws = doc.Element("configuration").Element("system.webServer");
                if (ws != null)
                {
                    XElement modules = ws.Element("modules");
                    if (modules != null)
                    {
                        XAttribute allManaged = modules.Attribute("runAllManagedModulesForAllRequests");
                        // ToLower makes the value check case-insensitive, so "True" passes. A
                        // missing system.webServer, modules element or attribute all fall through
                        // to the message below.
                        if (allManaged != null && allManaged.Value.ToLower() == "true")
                            return null;
                    }
                }

                return "Please set runAllManagedModulesForAllRequests to true in the system.webServer/modules declaration in the web.config";
            },

            () => {
                string appPath = HostingEnvironment.MapPath("~/App_Data/" + Constants.APP_NAME);
                if (!Directory.Exists(appPath)) return null;

                // Only top-level files matching *.dat are examined. The first file that fails
                // stops the loop and its message is returned.
                foreach (string fileSystemPath in Directory.GetFiles(appPath, "*.dat"))
                {
                    PermissionSet permissionSet = new PermissionSet(PermissionState.None);
                    FileIOPermission writePermission = new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.Write, appPath);
                    permissionSet.AddPermission(writePermission);

                    if (!permissionSet.IsSubsetOf(AppDomain.CurrentDomain.PermissionSet))
                        return String.Format("Can not write to {0}. All data files must be writable.", fileSystemPath);

                    // Masks the attribute flags, so a file marked both read-only and hidden still
                    // counts as read-only.
                    if ((File.GetAttributes(fileSystemPath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        return String.Format("{0} has the attribute read-only. All data files must be writable.", fileSystemPath);
                }

                return null;
            }
        };

        /// <summary>
        /// Run in array order by DoInitialization. None of them catches exceptions, so an I/O
        /// failure stops the remaining actions.
        /// </summary>
        private Action[] environmentInitialize = new Action[]
        {
            () => {
                string appPath = HostingEnvironment.MapPath("~/App_Data");
                if (!Directory.Exists(appPath)) Directory.CreateDirectory(appPath);
            },
            () => {
                string appPath = HostingEnvironment.MapPath("~/App_Data/" + Constants.APP_NAME);
                if (!Directory.Exists(appPath)) Directory.CreateDirectory(appPath);
            },
            () => {
                //Create web.config in Views folder
                string viewPath = HostingEnvironment.MapPath(String.Format("~/Areas/{0}/Views", Constants.APP_NAME));
                // CreateDirectory also creates any missing Areas and Areas/APP_NAME parents.
                if (!Directory.Exists(viewPath)) Directory.CreateDirectory(viewPath);

                string filePath = Path.Combine(viewPath, "web.config");
                // The read-only flag is cleared first because FileMode.Create on a read-only file
                // throws UnauthorizedAccessException.
                if (File.Exists(filePath))
                {
                    FileAttributes attr = File.GetAttributes(filePath);
                    if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        File.SetAttributes(filePath, attr & ~FileAttributes.ReadOnly);
                }

                // FileMode.Create truncates an existing file, so every initialization rewrites
                // this web.config from the resource.
                using (FileStream outFile = File.Open(filePath, FileMode.Create))
                {
                    // Takes the first loaded assembly whose simple name matches either name. First
                    // throws InvalidOperationException if neither is loaded, and
                    // GetManifestResourceStream returns null for an absent resource name, which
                    // makes CopyTo throw.
                    Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name == "Cyrebex.Feydra.UI" || a.GetName().Name == "Cyrebex.Feydra").First();
                    using (var resource = assembly.GetManifestResourceStream("Cyrebex.Feydra.UI.Areas.Feydra.Views.web.config"))
                        resource.CopyTo(outFile);
                }
            }
        };

        #endregion Private Fields

        public string DataFolder
        {
            // Resolves to <application root>\App_Data\<APP_NAME>, the same folder the checks and
            // initialization reach as ~/App_Data/APP_NAME.
            get { return Path.Combine(HostingEnvironment.ApplicationPhysicalPath, "App_Data", Constants.APP_NAME); }
        }

        public IEnumerable<string> CheckEnvironment()
        {
            // An empty list means every check passed. Order follows environmentChecks.
            List<string> errors = new List<string>();

            foreach (Func<string> check in environmentChecks)
            {
                string error = check();
                if (!String.IsNullOrEmpty(error)) errors.Add(error);
            }

            return errors;
        }

        public void DoInitialization()
        {
            // Runs the actions in array order. The first exception propagates and the later
            // actions do not run.
            foreach (Action action in environmentInitialize) action();
        }

        public string MapPath(string path)
        {
            // Forwards to HostingEnvironment.MapPath, so callers that need virtual-to-physical
            // mapping depend only on IApplicationEnvironment.
            return HostingEnvironment.MapPath(path);
        }
    }
}
