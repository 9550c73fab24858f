// Stand-in for the SharePoint page (WebPartPage): base class of the example site's pages (web.config pageBaseType).
// Adds the stand-in WebPartManager, renders each web part inside SharePoint-like chrome (a control adapter, because
// Mono's WebPart cannot render its own begin tag: WebPart.Direction throws), and in edit mode (?DisplayMode=Design)
// shows each part's editor parts under it, as SharePoint's tool pane does.
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.Adapters;
using System.Web.UI.WebControls.WebParts;

namespace StandIn
{
    public class SharePointPage : Page
    {
        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            IDictionary adapters = Request.Browser.Adapters;
            adapters[typeof(WebPart).AssemblyQualifiedName] = typeof(WebPartChrome).AssemblyQualifiedName; // .NET's keys
            adapters[typeof(WebPart)] = typeof(WebPartChrome); // Mono looks adapters up by Type
            // the stand-in manager (in Microsoft.SharePoint) registers itself in Page.Items when initialized
            Type manager = Type.GetType("System.Web.UI.WebControls.WebParts.WebPartManager, Microsoft.SharePoint");
            if (manager != null) Controls.AddAt(0, (Control)Activator.CreateInstance(manager));
        }

        public static bool EditMode { get { return HttpContext.Current.Request.QueryString["DisplayMode"] == "Design"; } }
    }

    /// <summary>The web part chrome SharePoint writes around each part: title bar, then a div with the part's ClientID.</summary>
    public class WebPartChrome : WebControlAdapter
    {
        protected override void RenderBeginTag(HtmlTextWriter w)
        {
            var part = (WebPart)Control;
            w.Write("<div class=\"ms-webpart-chrome\"><div id=\"WebPartTitle" + part.ClientID + "\"><h2>" + HttpUtility.HtmlEncode(part.Title) + "</h2></div>");
            w.Write("<div id=\"" + part.ClientID + "\"" + (string.IsNullOrEmpty(part.CssClass) ? "" : " class=\"" + HttpUtility.HtmlAttributeEncode(part.CssClass) + "\"") + ">");
        }

        protected override void RenderEndTag(HtmlTextWriter w)
        {
            w.Write("</div></div>");
            if (!SharePointPage.EditMode) return;
            // Mono's WebPart has no CreateEditorParts: call the part's own by reflection. Mono's EditorPart throws in
            // PreRender outside an EditorZone, so the tool pane renders them directly instead of adding them to the page.
            var create = Control.GetType().GetMethod("CreateEditorParts", Type.EmptyTypes);
            if (create == null) return;
            foreach (Control editor in (IEnumerable)create.Invoke(Control, null))
            {
                w.Write("<div class=\"ms-ToolPaneOuter\">");
                editor.RenderControl(w);
                w.Write("</div>");
            }
        }
    }
}
