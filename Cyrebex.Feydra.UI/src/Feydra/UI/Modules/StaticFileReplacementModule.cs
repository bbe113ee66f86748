/*
 * Serves per-user replacement files for requests at the start of the ASP.NET pipeline. For a
 * request with a current user, the request path is mapped to that user's resource path. When a
 * matching physical file exists, it is streamed with its MIME type and the request is completed,
 * so the original resource is not served. Otherwise the request continues unchanged.
 */
using System.IO;
using System.Web;
using System;

namespace Cyrebex.Feydra.UI.Modules
{
    public class StaticFileReplacementModule : IHttpModule
    {
        public void Dispose()
        {
        }

        public void Init(HttpApplication context)
        {
            context.BeginRequest += StaticFile_BeginRequest;
        }

        void StaticFile_BeginRequest(object sender, EventArgs e)
        {
            ProcessFileRequest(sender);
        }



        /// <summary>
        /// Returns true only when a replacement was written. Every other outcome, including a
        /// caught exception, returns false and lets the pipeline continue.
        /// </summary>
        public static bool ProcessFileRequest(object sender)
        {
            var app = sender as HttpApplication;
            try
            {
                if (app == null)
                    return false;

                var currentUser = FeydraApplication.RequestManager.GetCurrentUserId(new HttpRequestWrapper(app.Request));
                if (!currentUser.HasValue)
                    return false;

                var filePath = app.Request.Path ?? "";
                var resourcePath = FeydraApplication.ResourceManager.GetUserResourcePath(filePath, currentUser.Value);
                var mappedPath = app.Server.MapPath(resourcePath);
                if (File.Exists(mappedPath))
                {
                    string contentType = MimeMapping.GetMimeMapping(mappedPath);
                    if (!string.IsNullOrEmpty(contentType))
                    {
                        HttpContext.Current.Response.ContentType = contentType;
                    }

                    // Copies in 64 KB chunks: a 150 KB file takes reads of 64, 64 and 22 KB, then
                    // a zero-length read ends the loop.
                    byte[] buffer = new byte[1024 * 64];
                    int read = 0;
                    using (var stream = File.OpenRead(mappedPath))
                    {
                        while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
                        {
                            HttpContext.Current.Response.OutputStream.Write(buffer, 0, read);
                        }
                    }
                    FeydraApplication.UserRepo.ServicedUserRequest(currentUser.Value);
                    HttpContext.Current.Response.Flush();
                    // After the flush, these calls stop further output and skip the remaining
                    // pipeline steps, so no handler appends the original file.
                    HttpContext.Current.Response.SuppressContent = true;
                    HttpContext.Current.ApplicationInstance.CompleteRequest();
                    return true;
                }
            }
            catch (InvalidOperationException ex)
            {
                FeydraApplication.Logger.Log("Error calculating static file replacement.", ex);
                // As in the view engine, an InvalidOperationException also clears the current user
                // on the response.
                FeydraApplication.RequestManager.SetCurrentUser(new HttpResponseWrapper(app.Response), null);
            }
            catch (Exception ex)
            {
                FeydraApplication.Logger.Log("Error calculating static file replacement.", ex);
            }
            return false;
        }
    }
}
