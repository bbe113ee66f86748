// STAND-IN for Sitecore's kernel: the context of the current request, here only its page.
using System.Web;

namespace Sitecore
{
    public static class Context
    {
        /// <summary>
        /// One page context for each request, kept in the request's items.
        /// </summary>
        public static PageContext Page
        {
            get
            {
                var page = HttpContext.Current.Items[typeof(PageContext)] as PageContext;
                if (page == null)
                {
                    page = new PageContext();
                    HttpContext.Current.Items[typeof(PageContext)] = page;
                }
                return page;
            }
        }
    }

    public class PageContext
    {
        /// <summary>
        /// The virtual path of the layout that renders the page.
        /// </summary>
        public string FilePath { get; set; }
    }
}
