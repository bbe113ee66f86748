/*
 * Sitecore HTTP request pipeline step that turns off kernel and user output caching, then lets
 * StaticFileReplacementModule handle the request and, when it reports success, ends the pipeline.
 */
namespace Cyrebex.Feydra.SC.Pipelines
{
    using Sitecore.Pipelines.HttpRequest;
    using Cyrebex.Feydra.UI.Modules;

    /// <summary>
    /// Class FeydraRequestProcessor.
    /// </summary>
    public class FeydraRequestProcessor : HttpRequestProcessor
    {
        /// <summary>
        /// Processes the specified args.
        /// </summary>
        /// <param name="args">The args.</param>
        public override void Process(HttpRequestArgs args)
        {
            // Without an HttpApplication there is nothing to hand to the module, so the step
            // returns early and leaves caching untouched.
            if (args == null || args.Context == null || args.Context.ApplicationInstance == null)
            {
                return;
            }

            args.Context.Response.DisableKernelCache();
            args.Context.Response.DisableUserCache();

            if (StaticFileReplacementModule.ProcessFileRequest(args.Context.ApplicationInstance))
            {
                args.Context.Response.DisableUserCache();
                // A true result means the module handled the request, so the remaining processors
                // are skipped.
                args.AbortPipeline();
            }
        }
    }
}
