/*
 * Pre-render step of the web part: it stops early when disabled or when aetrace is below 3, then
 * logs trace details, focuses a textbox, counts the instance and loads data if it was not
 * prefetched.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI.HtmlControls;


namespace AEListSearchWebpart
{
    public partial class AEListSearch : WebPart, ITransformableFilterValues
    {
        protected override void OnPreRender(EventArgs e)
        {
            if (isDisabled)
                return;
            if (aetrace < 3)   //disable
                return;
            preRenderEntered = true;
            if (trace)
                debugLog += "<li><b>PRERENDER</b><li>AZ State:" + this.ViewState["azIndex"];
            if (trace)
                debugLog += "<li>Field Connection value received=" + myConnField + "|" + myConnFieldReceived;
            // A focusTextbox of -1 means no textbox gets focus; any other value is used as an
            // index into tbox.
            if (focusTextbox > -1)
                tbox[focusTextbox].Focus();
            ListSearchInstanceCounter++;
            if (!dataPrefetched)
            {
                // Data loads here unless a filter was submitted while this part acts as a filter
                // provider.
                if (!filterSubmitted || !isFilterProvider) //filter submitted wait for it
                    GetData();
            }
            if (!string.IsNullOrEmpty(titleUrl))
                TitleUrl = titleUrl;
        }
    }
}
