using System;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

namespace AEListSearchWebpart
{
    public partial class AEListSearch : WebPart, ITransformableFilterValues
    {
        // placeholder: being written
        protected void GetData()
        {
        }

        protected void gv_RowDataBound(Object sender, GridViewRowEventArgs e)
        {
        }
    }
}
