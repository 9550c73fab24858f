// Stand-in for ASP.NET's WebPartManager and WebPartDisplayMode (System.Web.UI.WebControls.WebParts), which Mono's
// System.Web lacks, and for WebPart.SetPersonalizationDirty(), which Mono's throws; the web part's references to them
// are retargeted to this assembly after its build (DESIGN.md).
namespace System.Web.UI.WebControls.WebParts
{
    /// <summary>
    /// It has no Name, unlike ASP.NET's abstract class, so the two modes differ only by reference.
    /// </summary>
    public class WebPartDisplayMode
    {
        internal WebPartDisplayMode() { }
    }

    // The page's manager control: it registers itself in Page.Items; the page is in edit mode when the request's
    // query string has DisplayMode=Design.
    public class WebPartManager : Control
    {
        public static readonly WebPartDisplayMode BrowseDisplayMode = new WebPartDisplayMode();
        public static readonly WebPartDisplayMode EditDisplayMode = new WebPartDisplayMode();

        public static WebPartManager GetCurrentWebPartManager(Page page)
        {
            if (page == null) throw new ArgumentNullException("page");
            return page.Items[typeof(WebPartManager)] as WebPartManager;
        }

        protected override void OnInit(EventArgs e)
        {
            base.OnInit(e);
            if (Page != null) Page.Items[typeof(WebPartManager)] = this;
        }

        public WebPartDisplayMode DisplayMode
        {
            get { return Page != null && Page.Request.QueryString["DisplayMode"] == "Design" ? EditDisplayMode : BrowseDisplayMode; }
        }

        // The web part's calls of its own SetPersonalizationDirty() are retargeted here. Nothing to mark: the host's
        // personalization store saves the properties a request changed when the page's state is saved.
        public static void SetPersonalizationDirty(WebPart webPart) { }
    }
}
