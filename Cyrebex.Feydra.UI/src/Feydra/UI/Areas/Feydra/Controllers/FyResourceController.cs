/*
 * Serves files embedded in the assembly as manifest resources: Render maps a URL path to a
 * resource name, reads the bytes once into a static cache, and returns them with a MIME type taken
 * from the name's extension. A name with no matching resource is logged as a warning and answered
 * with an empty result.
 */
using System;
using System.Collections.Generic;
using Cyrebex.Feydra.Contracts.Diagnostics;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Mvc;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Controllers
{
    public class FyResourceController : ControllerBase
    {
        private static readonly object _cacheLock = new object();
        /// <summary>
        /// Shared by all requests and created lazily; every read and write happens inside
        /// _cacheLock. Missing resources are not stored, so each miss checks the manifest again.
        /// </summary>
        private static Dictionary<string, byte[]> _cachedResources;

        public ActionResult Render(string path)
        {
            var fullPath = BuildResourcePath(path);
            var data = GetCachedResource(fullPath);
            if (data != null)
            {
                string mimeType = MimeMapping.GetMimeMapping(fullPath);
                return File(data, mimeType);
            }
            FeydraApplication.Logger.Log(LogType.Warn, "Could not find resource {0}", path);
            return new EmptyResult();
        }

        private byte[] GetCachedResource(string resourcePath)
        {
            lock(_cacheLock)
            {
                if (_cachedResources == null)
                {
                    _cachedResources = new Dictionary<string, byte[]>();
                }
                if (_cachedResources.ContainsKey(resourcePath))
                {
                    return _cachedResources[resourcePath];
                }
                Assembly currAssembly = Assembly.GetExecutingAssembly();
                // Checking GetManifestResourceInfo first lets an unknown name return null instead
                // of opening a stream.
                if (currAssembly.GetManifestResourceInfo(resourcePath) == null)
                {
                    return null;
                }
                using (var ms = currAssembly.GetManifestResourceStream(resourcePath))
                {
                    byte[] data = new byte[ms.Length];
                    ms.Read(data, 0, data.Length);
                    _cachedResources[resourcePath] = data;
                    return data;
                }
            }
        }

        private string BuildResourcePath(string path)
        {
            int qStringIndex = path.IndexOf('?');
            if (qStringIndex != -1)
            {
                path = path.Substring(0, qStringIndex);
            }
            // Drops any query string, then turns slashes into dots under the assembly prefix:
            // "Content/site.css?v=2" becomes "Cyrebex.Feydra.UI.Content.site.css".
            return "Cyrebex.Feydra.UI." + path.Replace("/", ".");
        }
    }
}
