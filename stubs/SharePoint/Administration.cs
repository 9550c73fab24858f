// Stand-in for SharePoint's farm (Microsoft.SharePoint.Administration.SPFarm), and for the namespaces
// Microsoft.SharePoint.Administration.Claims and Microsoft.SharePoint.Workflow: src has `using` directives for
// those two but uses nothing in them, so each holds just one small type to make the namespace exist.
using System;

namespace Microsoft.SharePoint.Administration
{
    public sealed class SPFarm
    {
        SPFarm(Version build) { BuildVersion = build; }

        // the data file's build version, 16.0.4000.0 when it names none (or there is no data file)
        public static SPFarm Local
        {
            get
            {
                try { return new SPFarm(SiteData.Current.Build); }
                catch (System.IO.FileNotFoundException) { return new SPFarm(new Version(16, 0, 4000, 0)); }
            }
        }

        public Version BuildVersion { get; private set; }
    }
}

namespace Microsoft.SharePoint.Administration.Claims
{
    // only so that `using Microsoft.SharePoint.Administration.Claims;` compiles
    public static class SPClaimTypes { }
}

namespace Microsoft.SharePoint.Workflow
{
    // only so that `using Microsoft.SharePoint.Workflow;` compiles
    public enum SPWorkflowState { None = 0 }
}
