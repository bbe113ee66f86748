<%@ WebHandler Language="C#" Class="SitecorePipeline" %>
// Plays Sitecore's part for Cyrebex.Feydra.SC: runs the Feydra processors on the current request as
// Sitecore's request pipeline would, and shows the paths that came back.
// Example: /SitecorePipeline.ashx?layout=/layouts/Main.aspx&sublayout=/layouts/Header.ascx
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using Cyrebex.Feydra.SC.Pipelines;
using Cyrebex.Feydra.SC.RenderingTypes;
using Sitecore.Pipelines.HttpRequest;

public class SitecorePipeline : IHttpHandler
{
    public bool IsReusable { get { return false; } }

    public void ProcessRequest(HttpContext context)
    {
        // FeydraRequestProcessor is left out: it calls HttpResponse.DisableUserCache, which Mono lacks.
        var args = new HttpRequestArgs(context);
        var processors = new HttpRequestProcessor[] { new FeydraLayoutResolver() };
        Sitecore.Context.Page.FilePath = context.Request.QueryString["layout"];
        foreach (var processor in processors)
        {
            if (args.Aborted)
                break;
            processor.Process(args);
        }

        var parameters = new NameValueCollection { { "Path", context.Request.QueryString["sublayout"] } };
        var sublayout = (TemplateControl)new FeydraSublayoutRenderingType().GetControl(parameters, false);

        context.Response.ContentType = "text/plain";
        context.Response.Write("Layout: " + Sitecore.Context.Page.FilePath + "\n");
        context.Response.Write("Sublayout: " + sublayout.AppRelativeVirtualPath + "\n");
    }
}
