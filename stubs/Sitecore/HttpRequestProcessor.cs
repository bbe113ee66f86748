// STAND-IN for Sitecore's kernel: a processor of the httpRequestBegin pipeline.
namespace Sitecore.Pipelines.HttpRequest
{
    public abstract class HttpRequestProcessor
    {
        public abstract void Process(HttpRequestArgs args);
    }
}
