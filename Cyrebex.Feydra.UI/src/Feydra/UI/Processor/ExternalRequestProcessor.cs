/*
 * Maps a path to the current user's override virtual path and returns it only when the mapped
 * physical file exists. With no current user or no file, it returns null.
 */
using System.Web;
using Cyrebex.Feydra.Contracts.Resource;

namespace Cyrebex.Feydra.UI.Processor
{
    public static class ExternalRequestProcessor
    {
        public static string ResolveExternalRequestToVirtualPath(HttpRequest request, string path)
        {
            var currentUser = FeydraApplication.RequestManager.GetCurrentUserId(new HttpRequestWrapper(request));
            if (currentUser == null)
                return null;

            var virtualPath = FeydraApplication.ResourceManager.GetUserResourcePath(path, currentUser.Value);

            var mappedPath = FeydraApplication.ApplicationEnvironment.MapPath(virtualPath);
            if (System.IO.File.Exists(mappedPath))
            {
                return virtualPath;
            }
            return null;
        }

    }
}
