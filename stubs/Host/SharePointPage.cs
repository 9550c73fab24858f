// Stand-in for the SharePoint page (WebPartPage): base class of the example site's pages (web.config pageBaseType).
// Adds the stand-in WebPartManager, renders each web part inside SharePoint-like chrome (a control adapter, because
// Mono's WebPart cannot render its own begin tag: WebPart.Direction throws), and in edit mode (?DisplayMode=Design)
// shows each part's editor parts under it, as SharePoint's tool pane does. It activates the page's web part connections
// (SPWebPartConnection controls) at LoadComplete and keeps the parts' personalized properties (PersonalizationStore).
// It writes SharePoint's page scripts (the stand-in PageScripts.js) into every page, as SharePoint's master page includes them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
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
            // the markup's properties are set when the page builds its controls, before PreInit: the saved ones go over them
            foreach (WebPart part in Descendants<WebPart>(this)) PersonalizationStore.Apply(part);
        }

        readonly Dictionary<WebPart, Dictionary<string, string>> initial = new Dictionary<WebPart, Dictionary<string, string>>();

        protected override void OnInitComplete(EventArgs e)
        {
            base.OnInitComplete(e);
            foreach (WebPart part in Descendants<WebPart>(this)) initial[part] = PersonalizationStore.Snapshot(part);
        }

        // as WebPartManager: connections are activated after the postback events, before PreRender
        protected override void OnLoadComplete(EventArgs e)
        {
            foreach (SPWebPartConnection connection in Descendants<SPWebPartConnection>(this)) connection.Activate();
            base.OnLoadComplete(e);
        }

        static readonly string PageScripts = new StreamReader(typeof(SharePointPage).Assembly.GetManifestResourceStream("StandIn.PageScripts.js")).ReadToEnd();

        // SharePoint's page scripts come before the web parts' scripts, which call them
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            ClientScript.RegisterClientScriptBlock(typeof(SharePointPage), "PageScripts", PageScripts, true);
        }

        // saves what the request changed in the parts' personalizable properties
        protected override void OnSaveStateComplete(EventArgs e)
        {
            base.OnSaveStateComplete(e);
            foreach (var part in initial) PersonalizationStore.Save(part.Key, part.Value);
        }

        /// <summary>The controls of type T in the page's tree, without looking inside web parts.</summary>
        static IEnumerable<T> Descendants<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T) yield return (T)c;
                if (!(c is WebPart)) foreach (T d in Descendants<T>(c)) yield return d;
            }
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
