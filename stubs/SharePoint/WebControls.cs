// Stand-in for SharePoint's web controls (Microsoft.SharePoint.WebControls): SPGridView, SPGridViewRow, DateTimeControl,
// SPDataSource, CssRegistration.
using System;
using System.Collections;
using System.Globalization;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    // A GridView whose rows are SPGridViewRows. With AllowGrouping and GroupField, the first data row of each group
    // (GroupField value differs from the previous row's) gets HeaderText before RowCreated handlers run, and renders
    // a group header row above itself. The filtering properties are settings only (no filter menus here).
    public class SPGridView : GridView
    {
        string lastGroup;

        public SPGridView() { DisplayGroupFieldName = true; }

        public bool AllowGrouping { get; set; }
        public string GroupField { get; set; }
        public string GroupFieldDisplayName { get; set; }
        public bool DisplayGroupFieldName { get; set; }
        public bool AllowFiltering { get; set; }
        public string FilterDataFields { get; set; }
        public string FilteredDataSourcePropertyName { get; set; }
        public string FilteredDataSourcePropertyFormat { get; set; }

        protected override GridViewRow CreateRow(int rowIndex, int dataSourceIndex, DataControlRowType rowType, DataControlRowState rowState)
        {
            return new SPGridViewRow(rowIndex, dataSourceIndex, rowType, rowState);
        }

        protected override int CreateChildControls(IEnumerable dataSource, bool dataBinding)
        {
            lastGroup = null;
            return base.CreateChildControls(dataSource, dataBinding);
        }

        protected override void OnRowCreated(GridViewRowEventArgs e)
        {
            SPGridViewRow row = e.Row as SPGridViewRow;
            if (AllowGrouping && !string.IsNullOrEmpty(GroupField) && row != null && row.RowType == DataControlRowType.DataRow && row.DataItem != null)
            {
                string value = Convert.ToString(DataBinder.GetPropertyValue(row.DataItem, GroupField), CultureInfo.CurrentCulture);
                // The header holds only the encoded value; DisplayGroupFieldName and
                // GroupFieldDisplayName are never read, whereas SharePoint shows the field's name
                // before the value.
                if (lastGroup == null || value != lastGroup) row.HeaderText = HttpUtility.HtmlEncode(value);
                lastGroup = value;
            }
            base.OnRowCreated(e);
        }
    }

    public class SPGridViewRow : GridViewRow
    {
        const string Toggle = "var r=this.parentNode.parentNode,x=r.getAttribute('isexp')!='false',i=this.firstChild;"
            + "r.setAttribute('isexp',x?'false':'true');i.src=i.src.replace(x?'minus.gif':'plus.gif',x?'plus.gif':'minus.gif');"
            + "for(var n=r.nextSibling;n&&n.className!='ms-gb';n=n.nextSibling)if(n.nodeType==1)n.style.display=x?'none':'';return false;";

        public SPGridViewRow(int rowIndex, int dataItemIndex, DataControlRowType rowType, DataControlRowState rowState)
            : base(rowIndex, dataItemIndex, rowType, rowState) { }

        // HTML shown in the group header row; null when this row does not start a group
        public string HeaderText { get; set; }
        public string HeaderImageUrl { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            if (HeaderText != null && RowType == DataControlRowType.DataRow)
                writer.Write("<tr class=\"ms-gb\" isexp=\"true\"><td colspan=\"" + Math.Max(1, Cells.Count) + "\"><a href=\"javascript:\" onclick=\""
                    + Toggle + "\" title=\"expand/collapse\"><img src=\"" + HttpUtility.HtmlAttributeEncode(string.IsNullOrEmpty(HeaderImageUrl) ? "/_layouts/images/minus.gif" : HeaderImageUrl)
                    + "\" border=\"0\"></a>&nbsp;" + HeaderText + "</td></tr>");
            base.Render(writer);
        }
    }

    // A date box. SelectedDate is DateTime.Now while the box is empty (as in SharePoint); the text is read and
    // written in the culture of LocaleId. DatePickerFrameUrl is kept only (no picker here).
    public class DateTimeControl : CompositeControl
    {
        TextBox box;

        public event EventHandler DateChanged;
        public bool AutoPostBack { get; set; }
        public bool DateOnly { get; set; }
        public int LocaleId { get; set; }
        public string CssClassTextBox { get; set; }
        public string DatePickerFrameUrl { get; set; }

        CultureInfo Culture { get { return LocaleId > 0 ? CultureInfo.GetCultureInfo(LocaleId) : CultureInfo.CurrentCulture; } }

        protected override void CreateChildControls()
        {
            box = new TextBox { ID = ID + "Date" };
            box.TextChanged += delegate { if (DateChanged != null) DateChanged(this, EventArgs.Empty); };
            Controls.Add(box);
        }

        public bool IsDateEmpty { get { EnsureChildControls(); return box.Text.Trim().Length == 0; } }

        public DateTime SelectedDate
        {
            get
            {
                EnsureChildControls();
                DateTime d;
                if (!DateTime.TryParse(box.Text.Trim(), Culture, DateTimeStyles.None, out d)) return DateTime.Now;
                return DateOnly ? d.Date : d;
            }
            set { EnsureChildControls(); box.Text = value.ToString(DateOnly ? "d" : "g", Culture); }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            EnsureChildControls();
            box.CssClass = CssClassTextBox;
            box.AutoPostBack = AutoPostBack;
        }
    }

    // SharePoint's SPDataSource reads its List / SelectCommand; those are not part of this stand-in (src sets only ID),
    // so its single view selects no rows.
    public class SPDataSource : DataSourceControl
    {
        protected override DataSourceView GetView(string viewName) { return new View(this, viewName); }

        sealed class View : DataSourceView
        {
            public View(IDataSource owner, string name) : base(owner, name) { }
            protected override IEnumerable ExecuteSelect(DataSourceSelectArguments arguments) { return new object[0]; }
        }
    }

    public static class CssRegistration
    {
        // a <link rel="stylesheet"> in the current page's header, once per url
        public static void Register(string name)
        {
            Page page = HttpContext.Current == null ? null : HttpContext.Current.Handler as Page;
            if (page == null || page.Header == null || page.Items["CssRegistration:" + name] != null) return;
            page.Items["CssRegistration:" + name] = name;
            HtmlLink link = new HtmlLink { Href = name };
            link.Attributes["rel"] = "stylesheet";
            link.Attributes["type"] = "text/css";
            page.Header.Controls.Add(link);
        }
    }
}
