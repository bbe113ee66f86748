/*
 * Lets ASP.NET read the Feydra area's views from resources embedded in this assembly. A virtual
 * path under ~/Areas/Feydra/Views/ whose derived manifest resource name exists is reported as
 * present and opened from the assembly. Every other path goes to the base provider. Embedded files
 * get a null cache dependency instead of a file dependency.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;

namespace Cyrebex.Feydra.UI.Providers
{
    public class ResourceVirtualPathProvider : VirtualPathProvider
    {
        private bool IsEmbededResource(string virtualPath)
        {
            // Converting to app-relative form lets full paths that include the application root
            // match the prefix. The prefix comparison is case-sensitive.
            string checkPath = VirtualPathUtility.ToAppRelative(virtualPath);
            if (checkPath.StartsWith(@"~/Areas/Feydra/Views/"))

            {
                var resourceName = ResourceVirtualFile.GetResourceName(checkPath);

                if (Assembly.GetExecutingAssembly().GetManifestResourceInfo(resourceName) != null)
                {
                    return true;
                }
            }
            return false;
        }

        public override bool FileExists(string virtualPath)
        {
            if (IsEmbededResource(virtualPath))
            {
                return true;
            }
            return base.FileExists(virtualPath);
        }

        public override VirtualFile GetFile(string virtualPath)
        {
            if (IsEmbededResource(virtualPath))
            {
                return new ResourceVirtualFile(virtualPath);
            }
            return base.GetFile(virtualPath);
        }

        private List<CacheDependency> _cacheDependencies = new List<CacheDependency>();
        public override CacheDependency GetCacheDependency(string virtualPath, IEnumerable virtualPathDependencies, DateTime utcStart)
        {
            if (IsEmbededResource(virtualPath))
            {
                return null;
            }

            CacheDependency cacheDependency = base.GetCacheDependency(virtualPath,
                                                virtualPathDependencies, utcStart);

            // The list is shared by every request through this provider, so Add is done under a
            // lock.
            lock (_cacheDependencies)
                _cacheDependencies.Add(cacheDependency);
            return cacheDependency;
        }

        public override string GetCacheKey(string virtualPath)
        {
            return base.GetCacheKey(virtualPath);
        }

        public class ResourceVirtualFile : VirtualFile
        {
            string _path;
            public ResourceVirtualFile(string virtualPath)
                : base(virtualPath)
            {
                _path = VirtualPathUtility.ToAppRelative(virtualPath);
            }

            /// <summary>
            /// Opens a fresh stream from the assembly on each call. GetManifestResourceStream
            /// returns null for an unknown name, which IsEmbededResource rules out before the
            /// provider creates this file.
            /// </summary>
            public override Stream Open()
            {
                string resourceName = GetResourceName(_path);

                Assembly assembly = Assembly.GetExecutingAssembly();
                return assembly.GetManifestResourceStream(resourceName);
            }

            /// <summary>
            /// Example: "~/Areas/Feydra/Views/FyStatus/Index.cshtml" gives
            /// "Cyrebex.Feydra.UI.Areas.Feydra.Views.FyStatus.Index.cshtml".
            /// </summary>
            internal static string GetResourceName(string path)
            {
                return path.Replace('/', '.')
                            .Replace("~", "Cyrebex.Feydra.UI");
            }
        }
    }
}
