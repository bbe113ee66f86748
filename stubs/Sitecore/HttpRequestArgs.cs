// STAND-IN for Sitecore's kernel: what the httpRequestBegin pipeline hands each processor.
using System.Web;

namespace Sitecore.Pipelines.HttpRequest
{
    public class HttpRequestArgs
    {
        public HttpRequestArgs(HttpContext context)
        {
            Context = context;
        }

        public HttpContext Context { get; private set; }

        /// <summary>
        /// True once a processor has aborted the pipeline; the processors after it do not run.
        /// </summary>
        public bool Aborted { get; private set; }

        public void AbortPipeline()
        {
            Aborted = true;
        }
    }
}
