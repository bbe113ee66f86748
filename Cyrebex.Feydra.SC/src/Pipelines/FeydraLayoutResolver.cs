/*
 * Sitecore HTTP request pipeline step that asks ExternalRequestProcessor for a replacement virtual
 * path, from the request and the page's current file path, and uses it as the page's layout file
 * path.
 */
namespace Cyrebex.Feydra.SC.Pipelines
{
    using Sitecore.Pipelines.HttpRequest;
    using Cyrebex.Feydra.UI.Processor;
    using Sitecore;

    /// <summary>
    /// Class FeydraLayoutResolver.
    /// </summary>
    public class FeydraLayoutResolver : HttpRequestProcessor
    {
        #region Overrides of HttpRequestProcessor

        /// <summary>
        /// Resolves the external request
        /// </summary>
        /// <param name="args">The arguments.</param>
        public override void Process(HttpRequestArgs args)
        {
            string filePath = ExternalRequestProcessor.ResolveExternalRequestToVirtualPath(args.Context.Request, Sitecore.Context.Page.FilePath);
            // A null result leaves the file path Sitecore already resolved in place, so the page
            // keeps its normal layout.
            if (filePath != null)
            {
                Context.Page.FilePath = filePath;
            }
        }

        #endregion
    }
}
