using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace AEListSearchWebpart
{
	public partial class AEListSearch : System.Web.UI.WebControls.WebParts.WebPart,Microsoft.SharePoint.WebPartPages.ITransformableFilterValues
	{
		/// <summary>
		/// Rewrites the second-to-last column of every bound row as its value divided by
		/// columnAverage, formatted with avgFormat. Cell text is parsed with the invariant culture,
		/// so it must use a period as the decimal separator. Example: cell "30", columnAverage 20,
		/// avgFormat "0.00" gives "1.50".
		/// </summary>
		protected void gv_DataBound(Object sender, EventArgs e)
		{
		  if (trace==true)
		  {
			debugLog += "<li><b>DataBound</b>";
		  }
		  int rCount=grid.Rows.Count;
		  if (trace==true)
		  {
			debugLog += "<br>GV row count=" + rCount;
		  }
		  int cCount=grid.Columns.Count;
		  if (trace==true)
		  {
			debugLog += "<br>GV column count=" + cCount;
		  }
		  for (int ind=0;ind<rCount;ind++)
		  {
			string cellText=grid.Rows[ind].Cells[cCount-2].Text;
			decimal  cellValue=Convert.ToDecimal(cellText,System.Globalization.CultureInfo.InvariantCulture);
			grid.Rows[ind].Cells[cCount-2].Text=String.Format("{0:" + avgFormat + "}",cellValue/columnAverage);
		  }
		}

		private void azSubmit_Click(object sender, System.EventArgs e)
		{
		  LinkButton lk=(LinkButton)sender;
		  azIndex=lk.ID;
		  String buttonText=HttpUtility.HtmlEncode(azIndex);
		  // buttonText is derived before azIndex is cleared below, so "[" still gets the localized
		  // view-all label.
		  if (buttonText=="[")
		  {
			buttonText=(localeString[1]).Replace(" ","&nbsp;");
		  }
		  if (buttonText=="]")
		  {
			buttonText=azClear;
		  }
		  azActive=azIndex;
		  if (trace==true)
		  {
			debugLog+="<li>AZ changing="+azIndex;
		  }
		  // "[" means view all and is stored as an empty index.
		  if (azIndex=="[")
		  {
			viewAllClicked=true;
			azIndex="";
		  }
		  this.ViewState["azIndex"]=azIndex;
		  if (pageSize>0)
		  {
			grid.PageIndex=0;
		  }
		  if (trace==true)
		  {
			debugLog+="<li><b>AZClicked</b>:"+azIndex;
		  }

		  lk.Text="<span class=AESDazcharacter style='"+HttpUtility.HtmlAttributeEncode(azStyle)+"'"+activeHover+">&nbsp;"+buttonText+"&nbsp;</span><span style='color:#d0d0d0'>"+azSeparator+"</span>";
		}

		private void ViewCombo_SelectedIndexChanged(Object sender, EventArgs e)
		{
		  selViewName=ViewCombo.SelectedValue;
		  if (selViewName=="all")
		  {
			selViewName="";
		  }
		  viewChanged=true;
		}

		private void DateFilter_DateChanged(Object sender, EventArgs e)
		{
		  debugLog+="<li><b>DateFilterChanged</b>:";
		  DateTimeControl dtc=(DateTimeControl)sender;
		  bool dtChanged=false;
		  // Dates are compared as short date strings, so a change in the time part alone does not
		  // count as a change. The ViewState entry keyed by the control ID holds the last value
		  // seen.
		  if (dtc.SelectedDate.ToShortDateString()!=(String)this.ViewState[dtc.ID])
		  {
			dtChanged=true;
			this.ViewState[dtc.ID]=dtc.SelectedDate.ToShortDateString();
		  }
		  if (trace==true)
		  {
			debugLog+=dtc.SelectedDate+"|"+this.ViewState[dtc.ID]+"|"+dtChanged;
		  }
		  if (dtChanged==true)
		  {
			dateFilterChanged=true;
		  }
		}

		protected void FilterButton_Click(object sender, System.EventArgs e)
		{
		  debugLog+="<li><b>FilterButtonClicked</b>";
		  filterSubmitted=true;
		  if (dateFilterCheck==true)
		  {
			if (trace==true)
			{
			  debugLog+="<li>DateFilterChanged="+dateFilterChanged;
			}
			bool zeroDatesOnly=false;
			// A "#"-prefixed filter whose date has a nonzero hour, and is not already marked
			// "empty", is marked "empty" and flags a date change.
			for (int n=0;n<sFilter.Length;n++)
			{
			  String thisFilter=sFilter[n];
			  if (thisFilter.StartsWith("#")==true)
			  {
				zeroDatesOnly=(((dateControls[n].SelectedDate.Hour!=0)) && ((String)this.ViewState[dateControls[n].ID]!="empty"));
				if (trace==true)
				{
				  debugLog+="<li>"+dateControls[n].SelectedDate+"|"+this.ViewState[dateControls[n].ID]+"|"+zeroDatesOnly;
				}
				if (zeroDatesOnly==true)
				{
				  this.ViewState[dateControls[n].ID]="empty";
				  dateFilterChanged=true;
				}
			  }
			}
			// zeroDatesOnly holds only the result for the last "#" filter in sFilter.
			if (zeroDatesOnly==true)
			{
			  dateFilterChanged=true;
			}
		  }
		  // A filter provider fetches here, because OnPreRender skips GetData when a filter was
		  // submitted on a provider.
		  if ((isFilterProvider==true) && (dataPrefetched==false))
		  {
			GetData();
		  }
		}
	}
}
