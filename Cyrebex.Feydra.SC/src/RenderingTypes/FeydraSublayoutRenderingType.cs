namespace Cyrebex.Feydra.SC.RenderingTypes
{
    using System.Linq;
    using System.Web;
    using System.Web.UI;
    using Sitecore.Web.UI;
    using Cyrebex.Feydra.UI.Processor;

    /// <summary>
    /// Class FeydraSublayoutRenderingType.
    /// </summary>
    public class FeydraSublayoutRenderingType : SublayoutRenderingType
    {
        #region Overrides of SublayoutRenderingType

        /// <summary>
        /// Sets the Path parameter to the external path, if a external path can be resolved
        /// </summary>
        /// <returns>
        /// The control.
        /// </returns>
        public override Control GetControl(System.Collections.Specialized.NameValueCollection parameters, bool assert)
        {
            // Only sub-layouts that carry a Path parameter can be redirected; others pass through
            // unchanged.
            if (parameters.AllKeys.Contains("Path"))
            {
                string path = parameters["Path"];
                // The current HTTP request is used, so this only works while a request is being
                // handled.
                string replacementPath = ExternalRequestProcessor.ResolveExternalRequestToVirtualPath(HttpContext.Current.Request, path);
                if (replacementPath != null)
                {
                    // The replacement is written into the shared parameters before the base class
                    // builds the control from them.
                    parameters["Path"] = replacementPath;
                }
            }
            return base.GetControl(parameters, assert);
        }

        #endregion
    }
}
