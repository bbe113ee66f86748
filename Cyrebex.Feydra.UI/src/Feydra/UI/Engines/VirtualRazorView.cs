/*
 * A RazorView that wraps its rendered output in HTML comments naming the view path when the
 * request has a current user. This shows in the page source where each view starts and ends.
 * Without a user, it renders exactly as RazorView does.
 */
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;

namespace Cyrebex.Feydra.UI.Engines
{
    public class VirtualRazorView : RazorView
    {
        public VirtualRazorView(ControllerContext controllerContext, string viewPath, string layoutPath, bool runViewStartPages, IEnumerable<string> viewStartFileExtensions)
            : base(controllerContext, viewPath, layoutPath, runViewStartPages, viewStartFileExtensions)
        {
        }

        /// <summary>
        /// VirtualPathViewEngine uses this overload and passes its own file extensions and page
        /// activator.
        /// </summary>
        public VirtualRazorView(ControllerContext controllerContext, string viewPath, string layoutPath, bool runViewStartPages, IEnumerable<string> viewStartFileExtensions, IViewPageActivator viewPageActivator)
            : base(controllerContext, viewPath, layoutPath, runViewStartPages, viewStartFileExtensions, viewPageActivator)
        {
        }

        protected override void RenderView(ViewContext viewContext, TextWriter writer, object instance)
        {
            if (FeydraApplication.RequestManager.GetCurrentUserId(viewContext.HttpContext.Request).HasValue)
            {
                writer.WriteLine("<!-- Feydra View Begin {0} -->", ViewPath);
                base.RenderView(viewContext, writer, instance);
                // The leading line break puts the end marker on its own line even when the view's
                // output does not end with one.
                writer.WriteLine("\r\n<!-- Feydra View End {0} -->", ViewPath);
            }
            else
            {
                base.RenderView(viewContext, writer, instance);
            }
        }
    }
}
