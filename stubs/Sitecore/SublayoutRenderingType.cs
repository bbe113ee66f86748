// STAND-IN for Sitecore's kernel: the rendering type of a sublayout. The control it gives names
// the user control of the Path parameter and is not compiled or rendered.
using System.Collections.Specialized;
using System.Web.UI;

namespace Sitecore.Web.UI
{
    public class SublayoutRenderingType
    {
        public virtual Control GetControl(NameValueCollection parameters, bool assert)
        {
            return new UserControl() { AppRelativeVirtualPath = parameters["Path"] };
        }
    }
}
