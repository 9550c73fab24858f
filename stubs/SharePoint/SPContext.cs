// Stand-in for SharePoint's request context (SPContext, SPFormContext), SPSecurity and SPException.
using System;
using System.Web;

namespace Microsoft.SharePoint
{
    public sealed class SPContext
    {
        const string Key = "Microsoft.SharePoint.SPContext";

        // One context per request, kept in HttpContext.Current.Items; null outside a request (as in SharePoint).
        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                SPContext c = http.Items[Key] as SPContext;
                if (c == null) http.Items[Key] = c = new SPContext(http.Request);
                return c;
            }
        }

        SPContext(HttpRequest request)
        {
            Site = new SPSite(request.Url.AbsoluteUri);
            Web = Site.OpenWeb();
            // a page in edit mode (?DisplayMode=Design) edits its form context too
            FormContext = new SPFormContext(request.QueryString["DisplayMode"] == "Design" ? SPControlMode.Edit : SPControlMode.Display);
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
        public SPFormContext FormContext { get; private set; }
    }

    public sealed class SPFormContext
    {
        internal SPFormContext(SPControlMode mode) { FormMode = mode; }
        public SPControlMode FormMode { get; private set; }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        // No accounts to switch here: the code runs as the current process.
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) { secureCode(); }
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }
}
