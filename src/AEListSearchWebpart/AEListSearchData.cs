/*
 * Builds and runs the web part's SharePoint list query, then turns the results into a grid, cards,
 * totals or a CSV download. GetData opens the web and list and picks the view. It then joins the
 * view's Where, custom CAML, search filters, an azColumn BeginsWith condition and connected web
 * part filters into one CAML query with an ordering. FillTable copies the items into resultTable,
 * dropping rows that fail the post filters, and computes totals. BindGrid builds the columns and
 * binds the table, and gv_RowDataBound formats each cell through FormatValue and LinkedValue and
 * inserts group subtotal rows. SearchFilterConditions must run before FillTable, because it fills
 * postFilterText and mandatoryMissing, which the later steps read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;

[assembly: WebResource("AEListSearchWebpart.reset.js", "text/javascript")]

namespace AEListSearchWebpart
{
    public partial class AEListSearch : WebPart, ITransformableFilterValues
    {
        /// <summary>
        /// Rows to show: one per kept item, with a column for each template, group, xmitColumn,
        /// count, sum, post filter and e-mail column, plus the AELSfolder and AELSurl helper
        /// columns; rebuilt by each FillTable call.
        /// </summary>
        DataTable resultTable;
        /// <summary>
        /// Entered values of the nocaml text filters, in filter order; PassesPostFilters reads them
        /// after the postFilterValues entries, so their index is offset by postFilterValues.Count.
        /// </summary>
        List<string> postFilterText = new List<string>();
        /// <summary>
        /// For each CAML condition SearchFilterConditions returns, the sFilter index it came from;
        /// filters without a value add no condition, so GetData checks this list to know whether
        /// the first or last filter is really present.
        /// </summary>
        List<int> filterOfCondition = new List<int>();
        /// <summary>
        /// Set when a mandatory text filter is empty; GetData then skips the list query and
        /// FillTable gets null, giving an empty table.
        /// </summary>
        bool mandatoryMissing = false;
        /// <summary>
        /// Group value of the previous data row while binding, for AddSubtotalRow; BindGrid sets it
        /// to null so a new bind starts with no pending subtotal.
        /// </summary>
        object lastGroupValue = null;

        // query the list with the view, the filters and the order, and bind the grid
        protected void GetData()
        {
            if (trace) debugLog += "<li><b>GETDATA</b>";
            try
            {
                siteName = _SiteName;
                listName = _ListName;
                // An empty site name uses the current web, a value starting with http opens that
                // site by URL, and any other value opens a web relative to the current site
                // collection; a failure stops GetData with gvOK false.
                if (string.IsNullOrEmpty(siteName))
                    myWeb = SPContext.Current.Web;
                else if (siteName.StartsWith("http"))
                    myWeb = new SPSite(siteName).OpenWeb();
                else
                    myWeb = SPContext.Current.Site.OpenWeb(siteName);
            }
            catch (Exception ex)
            {
                gvOK = false;
                errorMessages += "<br>Site '" + siteName + "' not found: " + ex.Message;
                return;
            }
            // TryGetList gives null for a missing title instead of throwing, which the next check
            // turns into a message.
            myList = myWeb.Lists.TryGetList(listName);
            if (myList == null)
            {
                gvOK = false;
                errorMessages += "<br>List '" + listName + "' not found";
                return;
            }
            try
            {
                // These values are set before the permission check, so they are filled even when
                // the method returns early for lack of view permission.
                listGuid = myList.ID.ToString();
                isDocumentLibrary = myList.BaseType == SPBaseType.DocumentLibrary;
                listIsEmpty = myList.ItemCount == 0;
                isListAuthor = myList.DoesUserHavePermissions(SPBasePermissions.AddListItems);
                canEditItems = myList.DoesUserHavePermissions(SPBasePermissions.EditListItems);
                if (_ApplySecurity)
                    userHasPermission = myList.DoesUserHavePermissions(SPBasePermissions.ViewListItems);
                if (trace) debugLog += "<li>List=" + myList.Title + "|Author=" + isListAuthor + "|Permission=" + userHasPermission;
                // Without permission the method returns before any query, so this call builds no
                // resultTable.
                if (!userHasPermission)
                {
                    errorMessages += "<br>no permission for list '" + listName + "'";
                    return;
                }
                // Source carries the current page URL, so the new item and new folder forms return
                // to this page.
                string source = "Source=" + HttpUtility.UrlEncode(HttpContext.Current.Request.Url.AbsoluteUri);
                // The current folder, e.g. root /Docs and qsFolder A/B give /Docs/A/B; new
                // documents and folders are created there.
                string folderUrl = myList.RootFolder.ServerRelativeUrl + (string.IsNullOrEmpty(qsFolder) ? "" : "/" + qsFolder);
                // Only document libraries get RootFolder on the new item form; customNewItemLink,
                // when set, replaces the whole URL.
                newItemURL = myList.DefaultNewFormUrl + "?" + (isDocumentLibrary ? "RootFolder=" + HttpUtility.UrlEncode(folderUrl) + "&" : "") + source;
                if (!string.IsNullOrEmpty(customNewItemLink)) newItemURL = customNewItemLink;
                newFolderURL = myWeb.Url + layouts + "listform.aspx?ListId={" + listGuid + "}&PageType=8&RootFolder=" + HttpUtility.UrlEncode(folderUrl) + "&" + source;

                // the view: tab posted back, refresh query string, defaultview option or the first name, dropdown
                string postArg = HttpContext.Current.Request["__EVENTARGUMENT"];
                // View choice in priority order: a tab click posting back to this part's ID with
                // 'AELSTab_' plus the view name (the 8 prefix characters are cut); on first load
                // the tabview query string, then defaultViewName or the first tab; then the
                // dropdown unless the view just changed; then the name in ViewState.
                if (Page.IsPostBack && postArg != null && postArg.StartsWith("AELSTab_") && HttpContext.Current.Request["__EVENTTARGET"] == ID)
                    selViewName = postArg.Substring(8);
                else if (!Page.IsPostBack && viewNames != null && !string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["tabview"]))
                    selViewName = HttpContext.Current.Request.QueryString["tabview"];
                else if (!Page.IsPostBack && viewNames != null)
                    selViewName = string.IsNullOrEmpty(defaultViewName) ? viewNames[0] : defaultViewName;
                else if (hasViewCombo && !viewChanged)
                    selViewName = ViewCombo.SelectedValue;
                else if (!viewChanged && ViewState["AELSview"] != null)
                    selViewName = (string)ViewState["AELSview"];
                // The dropdown is only synced when it holds that value, since setting
                // SelectedValue to a value not in the list throws.
                if (hasViewCombo && ViewCombo.Items.FindByValue(selViewName) != null)
                    ViewCombo.SelectedValue = selViewName;
                // Kept so that a later postback without tab or dropdown input stays on this view.
                ViewState["AELSview"] = selViewName;
                string viewName = selViewName;
                // An empty name uses the list's default view; an unknown name throws from Views
                // and ends in the catch below.
                SPView view = string.IsNullOrEmpty(viewName) ? myList.DefaultView : myList.Views[viewName];
                if (trace) debugLog += "<li>View=" + view.Title;

                // the query
                string viewWhere = CamlElement(view.Query, "Where");
                // Only the view's Where and OrderBy are reused; CamlElement returns their inner
                // XML, so the view's condition becomes one operand of the final And.
                string viewOrder = CamlElement(view.Query, "OrderBy");
                List<string> conditions = new List<string>();
                if (!string.IsNullOrEmpty(viewWhere)) conditions.Add(viewWhere);
                if (!string.IsNullOrEmpty(customCaml))
                {
                    // Each [PageFieldValue:name] token goes to a PageFieldCaml that runs with
                    // elevated privileges; the name is the text between the 16-character prefix
                    // and the next ']'. A token still present afterwards is removed, so the loop
                    // moves on to the next one.
                    while (customCaml.Contains("[PageFieldValue:"))
                    {
                        int pfp = customCaml.IndexOf("[PageFieldValue:");
                        PageFieldCaml pageField = new PageFieldCaml();
                        pageField.fieldName = customCaml.Substring(pfp + 16, customCaml.IndexOf("]", pfp) - pfp - 16);
                        pageField.webUrl = SPContext.Current.Web.Url;
                        pageField.listItemUrl = HttpContext.Current.Request.Url.AbsolutePath;
                        pageField.WebPart = this;
                        SPSecurity.RunWithElevatedPrivileges(pageField.ApplyPageFieldToCaml);
                        if (customCaml.Contains("[PageFieldValue:" + pageField.fieldName + "]"))
                            customCaml = customCaml.Replace("[PageFieldValue:" + pageField.fieldName + "]", "");
                    }
                    // Custom CAML may be a fragment with its own Where or a bare condition;
                    // without a Where element the whole text is used.
                    string customWhere = CamlElement(customCaml, "Where");
                    conditions.Add(customWhere == null ? customCaml : customWhere);
                }
                List<string> filters = SearchFilterConditions();
                if (filters.Count > 0)
                {
                    // With Or filters, andFirstFilter makes the first filter required and ORs the
                    // rest: conditions F0, F1, F2 from filters 0, 1, 2 give
                    // <And>F0<Or>F1F2</Or></And>. This applies only when the first condition
                    // really came from filter 0. andLastFilter does the same with the last filter;
                    // otherwise all are joined with Or or And.
                    if (orFilter && andFirstFilter && filters.Count > 1 && filterOfCondition[0] == 0)
                        conditions.Add("<And>" + filters[0] + CamlJoin("Or", filters.GetRange(1, filters.Count - 1)) + "</And>");
                    else if (orFilter && andLastFilter && filters.Count > 1 && filterOfCondition[filters.Count - 1] == sFilter.Length - 1)
                        conditions.Add("<And>" + CamlJoin("Or", filters.GetRange(0, filters.Count - 1)) + filters[filters.Count - 1] + "</And>");
                    else
                        conditions.Add(CamlJoin(orFilter ? "Or" : "And", filters));
                }
                // An explicit azIndex wins, else the value kept in ViewState unless view-all was
                // clicked; the values [ and ] add no condition.
                string az = azIndex;
                if (string.IsNullOrEmpty(az) && ViewState["azIndex"] != null && !viewAllClicked)
                    az = ViewState["azIndex"].ToString();
                if (!string.IsNullOrEmpty(azColumn) && !string.IsNullOrEmpty(az) && az != "[" && az != "]")
                {
                    conditions.Add(CamlCondition("BeginsWith", azColumn, "Text", az));
                    if (string.IsNullOrEmpty(azActive)) azActive = az;
                }
                conditions.AddRange(ConnectionConditions());

                string order = "";
                // The sort column is, in order: the sort button (also stored in ViewState),
                // sortExp, the ViewState value, then _SortBy. For example, _SortBy 'Modified desc'
                // gives column Modified, descending. Any other _SortBy value sorts ascending,
                // overriding sortDir.
                string sortColumn = sortExp;
                string sortDirection = sortDir;
                if (!string.IsNullOrEmpty(sortByButton))
                {
                    ViewState["SortExpression"] = sortByButton;
                    sortColumn = sortByButton;
                }
                if (string.IsNullOrEmpty(sortColumn) && ViewState["SortExpression"] != null)
                    sortColumn = ViewState["SortExpression"].ToString();
                if (string.IsNullOrEmpty(sortDirection) && ViewState["SortDirection"] != null)
                    sortDirection = ViewState["SortDirection"].ToString();
                if (string.IsNullOrEmpty(sortColumn) && !string.IsNullOrEmpty(_SortBy))
                {
                    sortColumn = _SortBy;
                    sortDirection = "asc";
                    if (sortColumn.ToLower().EndsWith(" desc"))
                    {
                        sortColumn = sortColumn.Substring(0, sortColumn.Length - 5);
                        sortDirection = "desc";
                    }
                }
                // The group field is ordered first, so each group's rows come together, which
                // top-row selection and subtotal rows rely on; the view's own OrderBy is used only
                // when no sort column is set.
                if (HasGroupField)
                    order += "<FieldRef Name='" + InternalName(groupBy) + "'/>";
                if (!string.IsNullOrEmpty(sortColumn))
                    order += "<FieldRef Name='" + InternalName(sortColumn) + "'" + (sortDirection == "desc" ? " Ascending='FALSE'" : "") + "/>";
                else if (!string.IsNullOrEmpty(viewOrder))
                    order += viewOrder;

                SPQuery query = new SPQuery();
                // Empty parts leave their element out; e.g. no conditions and sort column Title
                // give only <OrderBy><FieldRef Name='Title'/></OrderBy>.
                query.Query = (conditions.Count > 0 ? "<Where>" + CamlJoin("And", conditions) + "</Where>" : "") +
                              (order != "" ? "<OrderBy>" + order + "</OrderBy>" : "");
                // rowLimit above zero overrides the view's limit; with neither, RowLimit keeps the
                // SPQuery default.
                if (rowLimit > 0) query.RowLimit = rowLimit;
                else if (useViewItemLimit) query.RowLimit = view.RowLimit;
                // A library opened at a subfolder is queried only inside that folder.
                if (isDocumentLibrary && !string.IsNullOrEmpty(qsFolder))
                    query.Folder = myWeb.GetFolder(myList.RootFolder.ServerRelativeUrl + "/" + qsFolder);
                if (trace) debugLog += "<li>CAML=" + HttpUtility.HtmlEncode(query.Query) + "|RowLimit=" + query.RowLimit;

                // A missing mandatory filter skips the query; FillTable(null) still builds the
                // empty table and its totals.
                SPListItemCollection items = mandatoryMissing ? null : myList.GetItems(query);
                FillTable(items);
                if (logging) LogEvent("GetData " + listName + ": " + totalItems + " items");
                // Export writes the CSV response and returns before the grid is bound.
                if (exportClicked)
                {
                    ExportCsv();
                    return;
                }
                BindGrid();
            }
            catch (Exception ex)
            {
                // Any failure after the list is found, such as malformed CAML, a bad filter entry
                // or an unknown view, ends here with gvOK false.
                gvOK = false;
                errorMessages += "<br>GetData Error: " + ex.Message;
                if (trace) debugLog += "<li>" + ex.StackTrace;
            }
        }

        // the rows of the query, with the template columns and the columns that other options read
        private void FillTable(SPListItemCollection items)
        {
            // Names repeated across these lists are added once. Columns are typed object, so cells
            // keep SharePoint's value types, which FormatValue tests with is.
            List<string> names = new List<string>(columns);
            foreach (string extra in new string[] { groupBy, xmitColumn, countColumn })
                if (!string.IsNullOrEmpty(extra)) names.Add(extra);
            foreach (string sumName in ColSumNames) names.Add(sumName);
            foreach (string postFilterColumn in postFilterColumns) names.Add(postFilterColumn);
            if (hasEmailColumns) names.AddRange(emailColumns);
            resultTable = new DataTable();
            foreach (string name in names)
                if (!resultTable.Columns.Contains(name)) resultTable.Columns.Add(name, typeof(object));
            // Whether the item is a folder and its URL, for folder links, file links and cards;
            // ItemRow skips every column starting with AELS when copying fields.
            resultTable.Columns.Add("AELSfolder", typeof(bool));
            resultTable.Columns.Add("AELSurl", typeof(string));
            // A comma list of the kept items' IDs in row order, e.g. 4,7,12.
            itemIDs = "";
            List<string> mails = new List<string>();
            // With groupByTopOnly only the first row of each group value is kept, which is the top
            // row by the sort order within that group, since the query orders by the group field
            // first.
            bool topRowsOnly = groupByTopOnly && HasGroupField;
            List<string> topGroups = new List<string>();
            if (items != null)
            {
                foreach (SPListItem item in items)
                {
                    DataRow row = ItemRow(resultTable, item);
                    // Every item gets a row, but it is added only after passing the post filters,
                    // so RowLimit counts items before post filtering.
                    if (!PassesPostFilters(row)) continue;
                    if (topRowsOnly)
                    {
                        string group = CleanValue(RowValue(row, groupBy));
                        if (topGroups.Contains(group)) continue;
                        topGroups.Add(group);
                    }
                    resultTable.Rows.Add(row);
                    itemIDs += (itemIDs == "" ? "" : ",") + item.ID;
                    if (hasEmailColumns)
                    {
                        foreach (string mailColumn in emailColumns)
                        {
                            // Each distinct value containing @ is collected once in order of first
                            // appearance and later joined with ; into recipients.
                            string mail = row[mailColumn] == DBNull.Value ? "" : CleanValue(row[mailColumn]);
                            if (mail.Contains("@") && !mails.Contains(mail)) mails.Add(mail);
                        }
                    }
                }
            }
            // Counts are of the rows kept after post filtering and top-row selection.
            totalItems = resultTable.Rows.Count;
            noResults = totalItems == 0;
            recipients = string.Join(";", mails.ToArray());
            if (trace) debugLog += "<li>Items=" + totalItems + "|IDs=" + itemIDs;
            ComputeTotals();
        }

        // a row of the table with the item's values of the table's columns
        private DataRow ItemRow(DataTable table, SPListItem item)
        {
            // Only columns that are list fields are read; other columns stay DBNull, and a null
            // field value is stored as DBNull because DataRow cells don't take null.
            DataRow row = table.NewRow();
            foreach (DataColumn col in table.Columns)
                if (!col.ColumnName.StartsWith("AELS") && myList.Fields.ContainsField(col.ColumnName))
                    row[col] = item[col.ColumnName] ?? DBNull.Value;
            row["AELSfolder"] = item.FileSystemObjectType == SPFileSystemObjectType.Folder;
            row["AELSurl"] = item.Url;
            return row;
        }

        // rows removed after the query: option postfilter and search filters marked /nocaml
        private bool PassesPostFilters(DataRow row)
        {
            // Entry i uses postFilterValues[i] for the option entries, then postFilterText; with
            // two option values, entry 2 reads postFilterText[0]. An empty value or a non-field
            // column is skipped. The row must contain the value ignoring case, or must not when
            // negated; match == negate rejects in both cases.
            for (int i = 0; i < postFilterColumns.Count; i++)
            {
                string column = (string)postFilterColumns[i];
                string value = i < postFilterValues.Count ? (string)postFilterValues[i] : postFilterText[i - postFilterValues.Count];
                if (string.IsNullOrEmpty(value) || !myList.Fields.ContainsField(column)) continue;
                bool match = CleanValue(RowValue(row, column)).IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
                bool negate = i < postFilterNegate.Count && (bool)postFilterNegate[i];
                if (match == negate) return false;
            }
            return true;
        }

        /// <summary>
        /// Null when the table lacks the column, DBNull when the item had no value; CleanValue
        /// reads both as empty and NumberValue as 0.
        /// </summary>
        private object RowValue(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) ? row[column] : null;
        }

        // CAML conditions of the search filters, in their order; sets currentFilter
        private List<string> SearchFilterConditions()
        {
            // Resets currentFilter, postFilterText and filterOfCondition on each call. Each filter
            // j gives at most one condition, chosen by the control at index j: text box, dropdown
            // or radio list, checkbox, date picker, date range dropdown, or a $column=[param]
            // entry.
            List<string> conds = new List<string>();
            currentFilter = "";
            postFilterText.Clear();
            filterOfCondition.Clear();
            if (sFilter == null)
                return conds;
            for (int j = 0; j < sFilter.Length; j++)
            {
                string column = sFilter[j];
                // With headerHasSearchbox the first filter gets no operator, so it falls back to
                // the default comparison.
                string op = (headerHasSearchbox && j == 0) ? "" : sCompar[j];
                string value = "";
                string cond = null;
                if (tbox[j] != null)
                {
                    value = tbox[j].Text.Trim();
                    // An empty box uses the filter's default value; only if that is empty too does
                    // the filter drop out, marking mandatoryMissing when required.
                    if (value == "" && !string.IsNullOrEmpty(filterDefault[j]))
                        value = filterDefault[j];
                    // Nocaml filters add their value even when empty, so postFilterText holds one
                    // entry per nocaml text filter in order.
                    if (filterIsNoCaml[j])
                        postFilterText.Add(value);
                    if (value == "")
                    {
                        if (filterIsMandatory[j]) mandatoryMissing = true;
                        continue;
                    }
                    if (!filterIsNoCaml[j])
                        cond = TextCondition(j, column, op, value);
                }
                else if (combo[j] != null || radio[j] != null)
                {
                    // The column's one-character prefix is cut and the choices are loaded before
                    // the selection is read. Multichoice fields or multiValueFilterContains match
                    // with Contains, wildcard combos with BeginsWith, others with Eq.
                    ListControl list = combo[j] != null ? (ListControl)combo[j] : radio[j];
                    column = column.Substring(1);
                    FillChoices(j, list, column);
                    value = list.SelectedValue;
                    if (string.IsNullOrEmpty(value)) continue;
                    SPField field = myList.Fields[column];
                    if (field.Type == SPFieldType.MultiChoice || multiValueFilterContains)
                        cond = CamlCondition("Contains", column, field.TypeAsString, value);
                    else if (comboWildcard[j])
                        cond = CamlCondition("BeginsWith", column, "Text", value);
                    else
                        cond = CamlCondition("Eq", column, ValueType(field, false, false), BooleanValue(field, value));
                }
                else if (checkbox[j] != null)
                {
                    // An unchecked box adds nothing; a checked one requires the Boolean column to
                    // be 1 and shows localTrue in currentFilter.
                    if (!checkbox[j].Checked) continue;
                    column = column.Substring(1);
                    value = localTrue;
                    cond = CamlCondition("Eq", column, "Boolean", "1");
                }
                else if (dateControls[j] != null)
                {
                    column = column.Substring(1);
                    // Skipped when empty, or with dateFilterCheck when its ViewState entry is
                    // 'empty'; with filterIsDateTime the time is compared (IncludeTimeValue) and
                    // shown, otherwise only the short date is shown.
                    if (dateControls[j].IsDateEmpty || (dateFilterCheck && (string)ViewState[dateControls[j].ID] == "empty")) continue;
                    DateTime date = dateControls[j].SelectedDate;
                    value = filterIsDateTime[j] ? date.ToString() : date.ToShortDateString();
                    cond = CamlCondition(CamlOperator(op, "Eq"), column, "DateTime", CamlDate(date), filterIsDateTime[j]);
                }
                else if (DateRangeCombo[j] != null)
                {
                    column = column.Substring(1);
                    value = DateRangeCombo[j].SelectedValue;
                    // Choices hold 'start»end', and a value without » adds nothing. The range
                    // includes the start and excludes the end, and currentFilter shows the item's
                    // text instead of its value.
                    if (!value.Contains("»")) continue;
                    string[] range = value.Split('»');
                    cond = "<And>" + CamlCondition("Geq", column, "DateTime", CamlDate(DateTime.Parse(range[0]))) +
                           CamlCondition("Lt", column, "DateTime", CamlDate(DateTime.Parse(range[1]))) + "</And>";
                    value = DateRangeCombo[j].SelectedItem.Text;
                }
                else if (column.StartsWith("$") && column.Contains("="))
                {
                    // For $Status=[st] the value comes from the st query string parameter and is
                    // matched with Eq on Status; Trim makes the brackets optional.
                    string param = column.Substring(column.IndexOf("=") + 1).Trim('[', ']');
                    column = column.Substring(1, column.IndexOf("=") - 1);
                    value = HttpContext.Current.Request.QueryString[param];
                    if (string.IsNullOrEmpty(value)) continue;
                    SPField field = myList.Fields[column];
                    cond = CamlCondition("Eq", column, ValueType(field, false, false), value);
                }
                // filterOfCondition gets j only when a condition is added, so both lists stay the
                // same length.
                if (cond != null)
                {
                    conds.Add(cond);
                    filterOfCondition.Add(j);
                }
                // currentFilter lists every non-empty value comma separated, including nocaml
                // values that gave no condition.
                if (value != "") currentFilter += (currentFilter == "" ? "" : ", ") + value;
            }
            // A newly submitted search is flagged in ViewState and sends the grid back to page 0.
            if (filterSubmitted)
            {
                ViewState["AELSisactive"] = "1";
                if (grid != null) grid.PageIndex = 0;
            }
            if (trace) debugLog += "<li>Filter=" + currentFilter;
            return conds;
        }

        /// <summary>
        /// Numbers are read in the user's culture and written in invariant form, e.g. '1.234,5' in
        /// a German culture becomes 1234.5; non-numeric text throws into GetData's catch. Numeric
        /// and date filters default to Eq, text to Contains, unless an operator is given.
        /// </summary>
        private string TextCondition(int j, string column, string op, string value)
        {
            SPField field = myList.Fields[column];
            bool numeric = filterIsNumeric[j] || field.Type == SPFieldType.Number || field.Type == SPFieldType.Currency;
            string type = ValueType(field, filterIsNumeric[j], filterIsLookup[j]);
            if (numeric)
                value = Convert.ToDouble(value, CultureInfo.CurrentCulture).ToString(CultureInfo.InvariantCulture);
            if (field.Type == SPFieldType.DateTime)
                value = CamlDate(Convert.ToDateTime(value));
            return CamlCondition(CamlOperator(op, numeric || field.Type == SPFieldType.DateTime ? "Eq" : "Contains"), column, type, BooleanValue(field, value));
        }

        // the CAML element of a compare operator of a search filter
        private static string CamlOperator(string op, string none)
        {
            // Maps a compare symbol to its CAML element, e.g. '>=' gives Geq and '*' BeginsWith;
            // an empty or unknown symbol gives the caller's default.
            switch (op)
            {
                case ">": return "Gt";
                case "<": return "Lt";
                case ">=": return "Geq";
                case "<=": return "Leq";
                case "<>": return "Neq";
                case "==": return "Eq";
                case "*": return "BeginsWith";
                default: return none;
            }
        }

        /// <summary>
        /// The Value Type attribute: Number or Lookup when the filter is flagged so, Text for
        /// computed and file fields, else the field's own type name.
        /// </summary>
        private static string ValueType(SPField field, bool numeric, bool lookup)
        {
            if (numeric) return "Number";
            if (lookup) return "Lookup";
            if (field.Type == SPFieldType.Computed || field.Type == SPFieldType.File) return "Text";
            return field.TypeAsString;
        }

        /// <summary>
        /// Non-boolean fields pass through; for a boolean field, localTrue, 1, true or yes give 1
        /// and anything else 0, e.g. 'No' gives 0.
        /// </summary>
        private string BooleanValue(SPField field, string value)
        {
            if (field.Type != SPFieldType.Boolean) return value;
            return (value == localTrue || value == "1" || value.ToLower() == "true" || value.ToLower() == "yes") ? "1" : "0";
        }

        // the dropdown or radio list of a choice filter: the column's distinct values or its include list
        private void FillChoices(int j, ListControl list, string column)
        {
            // Fills only an empty list and only with loadCombos, so a control is filled once. The
            // selection, or a query string parameter named after the column, is restored if it is
            // among the choices.
            if (list.Items.Count > 0 || !loadCombos) return;
            string selected = list.SelectedValue;
            if (string.IsNullOrEmpty(selected) && HttpContext.Current.Request.QueryString[column] != null)
                selected = HttpContext.Current.Request.QueryString[column];
            // Fixed entries of comboValues[j] come first, and values read from the list that are
            // already among them are not repeated.
            ArrayList values = (ArrayList)comboValues[j];
            List<string> distinct = new List<string>();
            if (!comboIncludes[j])
            {
                SPField field = myList.Fields[column];
                foreach (SPListItem item in myList.GetItems(new SPQuery()))
                {
                    object raw = item[column];
                    if (raw == null) continue;
                    List<string> parts = new List<string>();
                    // Multichoice values split at ;#, dates shown short with comboShortDate,
                    // booleans as localTrue or localFalse, numbers as whole numbers with
                    // comboIsNumeric, others cleaned; empty parts and repeats are skipped.
                    if (field.Type == SPFieldType.MultiChoice)
                        parts.AddRange(raw.ToString().Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries));
                    else if (raw is DateTime)
                        parts.Add(comboShortDate[j] ? ((DateTime)raw).ToShortDateString() : raw.ToString());
                    else if (raw is bool)
                        parts.Add((bool)raw ? localTrue : localFalse);
                    else if (comboIsNumeric[j])
                        parts.Add(Convert.ToInt64(raw).ToString());
                    else
                        parts.Add(CleanValue(raw));
                    foreach (string part in parts)
                        if (part != "" && !distinct.Contains(part) && !values.Contains(part)) distinct.Add(part);
                }
                // Sorting follows the value kind: numeric, date, or text ignoring case in the
                // current culture; comboIsReversed reverses the order, sorted or not.
                if (comboSort[j])
                {
                    if (comboIsNumeric[j])
                        distinct.Sort((a, b) => Convert.ToInt64(a).CompareTo(Convert.ToInt64(b)));
                    else if (comboShortDate[j])
                        distinct.Sort((a, b) => DateTime.Parse(a).CompareTo(DateTime.Parse(b)));
                    else
                        distinct.Sort(StringComparer.CurrentCultureIgnoreCase);
                }
                if (comboIsReversed[j]) distinct.Reverse();
                // The blank entry is added to the comboValues[j] list itself when that list is
                // empty and blanks are allowed.
                if (values.Count == 0 && !comboNoBlank[j]) values.Add(comboEmptyValue[j]);
            }
            // The blank entry gets value '' so choosing it adds no condition; in a radio list an
            // empty blank shows localeString[1].
            foreach (string v in values)
                list.Items.Add(v == comboEmptyValue[j] ? new ListItem(list is RadioButtonList && v == "" ? localeString[1] : v.Trim(), "") : new ListItem(v));
            foreach (string v in distinct)
                list.Items.Add(new ListItem(v));
            if (!string.IsNullOrEmpty(selected) && list.Items.FindByValue(selected) != null)
                list.SelectedValue = selected;
        }

        // CAML conditions of the connected web parts: a field provider and filter value providers
        private List<string> ConnectionConditions()
        {
            List<string> conds = new List<string>();
            // A field provider adds one Eq condition on its schema column when that column is a
            // list field.
            if (myProvider != null && !string.IsNullOrEmpty(myConnField))
            {
                string column = myProvider.Schema.Name;
                if (myList.Fields.ContainsField(column))
                    conds.Add(CamlCondition("Eq", column, ValueType(myList.Fields[column], false, false), BooleanValue(myList.Fields[column], myConnField)));
                if (trace) debugLog += "<li>Field connection " + column + "=" + myConnField;
            }
            int connections = 0;
            foreach (IFilterValues provider in filterProviders)
            {
                if (provider == null || sFilter == null) continue;
                int n;
                string parameter = provider.ParameterName ?? "";
                // Parameter names are FilterNamePrefix plus a 1-based filter number, optionally in
                // braces; the prefix followed by {2} targets sFilter[1]. Other names or numbers
                // out of range are ignored.
                if (!parameter.StartsWith(FilterNamePrefix) || !int.TryParse(parameter.Substring(FilterNamePrefix.Length).Trim('{', '}'), out n) || n < 1 || n > sFilter.Length) continue;
                // Leading marker characters and any =param part are removed to get the column
                // name.
                string column = sFilter[n - 1].TrimStart('@', '#', '*', '&', '%', '$', '^');
                if (column.Contains("=")) column = column.Substring(0, column.IndexOf("="));
                List<string> values = new List<string>();
                if (provider.ParameterValues != null)
                    foreach (string v in provider.ParameterValues)
                        if (!string.IsNullOrEmpty(v)) values.Add(v);
                // The first providers fill the filterConnectionColumn and filterConnectionValues
                // slots, even with no values; providers beyond the array length still add
                // conditions.
                if (connections < filterConnectionColumn.Length)
                {
                    filterConnectionColumn[connections] = column;
                    filterConnectionValues[connections] = string.Join(";", values.ToArray());
                    connections++;
                }
                if (trace) debugLog += "<li>Filter connection " + column + "=" + string.Join(";", values.ToArray());
                if (values.Count == 0) continue;
                SPField field = myList.Fields[column];
                List<string> ors = new List<string>();
                // Several values are ORed, e.g. a and b give <Or><Eq>…a…</Eq><Eq>…b…</Eq></Or>;
                // one value gives its Eq alone.
                foreach (string v in values)
                    ors.Add(CamlCondition("Eq", column, ValueType(field, false, false), BooleanValue(field, v)));
                conds.Add(CamlJoin("Or", ors));
            }
            return conds;
        }

        /// <summary>
        /// True only when groupBy names a list field, so an unknown group column turns off grid
        /// grouping, the group ordering and top-row selection.
        /// </summary>
        private bool HasGroupField
        {
            get { return !string.IsNullOrEmpty(groupBy) && myList.Fields.ContainsField(groupBy); }
        }

        /// <summary>
        /// Accepts display or internal names: a known field gives its internal name, and anything
        /// else passes unchanged.
        /// </summary>
        private string InternalName(string column)
        {
            return myList.Fields.ContainsField(column) ? myList.Fields[column].InternalName : column;
        }

        private string CamlCondition(string op, string column, string type, string value)
        {
            return CamlCondition(op, column, type, value, false);
        }

        /// <summary>
        /// For example, Eq, Status, Text and A&amp;B give &lt;Eq&gt;&lt;FieldRef
        /// Name='Status'/&gt;&lt;Value Type='Text'&gt;A&amp;amp;B&lt;/Value&gt;&lt;/Eq&gt;;
        /// escaping keeps characters such as &amp; and &lt; as text inside the CAML.
        /// </summary>
        private string CamlCondition(string op, string column, string type, string value, bool includeTime)
        {
            return "<" + op + "><FieldRef Name='" + InternalName(column) + "'/><Value Type='" + type + "'" +
                   (includeTime ? " IncludeTimeValue='TRUE'" : "") + ">" + System.Security.SecurityElement.Escape(value) + "</Value></" + op + ">";
        }

        /// <summary>
        /// Writes the value's own clock time with a literal T and Z, with no time zone conversion.
        /// </summary>
        private static string CamlDate(DateTime date)
        {
            return date.ToString("yyyy-MM-ddTHH:mm:ssZ");
        }

        // nests the conditions two by two, as CAML's And and Or take two
        private static string CamlJoin(string op, List<string> conds)
        {
            // Folds left: A, B and C with Or give <Or><Or>AB</Or>C</Or>; one condition comes back
            // unchanged and an empty list gives an empty string.
            string joined = "";
            foreach (string cond in conds)
                joined = joined == "" ? cond : "<" + op + ">" + joined + cond + "</" + op + ">";
            return joined;
        }

        // the inner XML of a top level element of a CAML query (null when missing)
        private static string CamlElement(string caml, string name)
        {
            // The Query wrapper lets a Where followed by an OrderBy load as one XML document;
            // malformed CAML throws from LoadXml. The result excludes the element's own tags.
            if (string.IsNullOrEmpty(caml)) return null;
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            doc.LoadXml("<Query>" + caml + "</Query>");
            System.Xml.XmlNode node = doc.DocumentElement.SelectSingleNode(name);
            return node == null ? null : node.InnerXml;
        }

        // counts, sums and averages of the shown rows (or of all list items with /all)
        private void ComputeTotals()
        {
            // With hasTotalCountColumn or hasGlobalSumColumn the totals cover every list item,
            // read by an empty query into a clone of resultTable's columns, instead of the shown
            // rows.
            if (string.IsNullOrEmpty(countColumn) && ColSumNames.Count == 0) return;
            DataRowCollection rows = resultTable.Rows;
            if (hasTotalCountColumn || hasGlobalSumColumn)
            {
                DataTable all = resultTable.Clone();
                foreach (SPListItem item in myList.GetItems(new SPQuery()))
                    all.Rows.Add(ItemRow(all, item));
                rows = all.Rows;
            }
            columnCount = rows.Count;
            columnSum = string.IsNullOrEmpty(countColumn) ? 0 : ColumnSum(rows, countColumn);
            // For avg, a sum of 30 over 4 rows gives 7.5.
            if (columnAggregate == "avg")
                columnAverage = rows.Count > 0 ? columnSum / rows.Count : 1;
            // ColSumValue is written by index, so it needs one entry per sum column.
            for (int i = 0; i < ColSumNames.Count; i++)
                ColSumValue[i] = ColumnSum(rows, (string)ColSumNames[i]);
        }

        private decimal ColumnSum(DataRowCollection rows, string column)
        {
            decimal sum = 0;
            foreach (DataRow row in rows)
                sum += NumberValue(RowValue(row, column));
            return sum;
        }

        /// <summary>
        /// A value containing ;# keeps the part after the last one, e.g. '3;#12.5' gives 12.5. Text
        /// that doesn't parse in invariant form gives 0.
        /// </summary>
        private static decimal NumberValue(object raw)
        {
            if (raw == null || raw == DBNull.Value || raw.ToString() == "") return 0;
            string text = raw.ToString();
            if (text.Contains(";#")) text = text.Substring(text.LastIndexOf(";#") + 2);
            decimal number;
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? number : 0;
        }

        // grid columns from the template, grouping, and the binding
        private void BindGrid()
        {
            // The cards string is built before the grid check, so it is filled even without a
            // grid.
            if (cardLayout) BuildCards();
            if (grid == null)
            {
                gvOK = false;   // suppressed grid (ShowAll false before a search): RenderContents writes no grid figures
                return;
            }
            // Columns are rebuilt on each bind, so columns, headers and the per-column option
            // arrays must share their length.
            grid.Columns.Clear();
            grid.CssClass = "AELStable AELS" + wpInstance + " AELS" + gridCSS + (string.IsNullOrEmpty(className) ? "" : " " + className);
            // An xmitColumn adds a leading select cell, shifting every template column by one;
            // gv_RowDataBound fills it and uses the same offset.
            if (!string.IsNullOrEmpty(xmitColumn))
            {
                BoundField select = new BoundField();
                select.HeaderText = selectColumn;
                select.HtmlEncode = false;
                grid.Columns.Add(select);
            }
            for (int j = 0; j < columns.Length; j++)
            {
                BoundField bf = new BoundField();
                bf.DataField = columns[j];
                bf.HeaderText = headers[j];
                bf.HtmlEncode = false;
                // Sortable unless disabledSortColumns holds the name between commas, so a name
                // inside a longer one doesn't match.
                if (grid.AllowSorting && !disabledSortColumns.Contains("," + columns[j] + ","))
                    bf.SortExpression = columns[j];
                bf.ItemStyle.HorizontalAlign = colAlign[j] == "right" ? HorizontalAlign.Right : colAlign[j] == "center" ? HorizontalAlign.Center : HorizontalAlign.Left;
                // A hiddens entry starting with ! after any < or > signs hides the column; cards
                // and the CSV export skip the same columns.
                bf.Visible = !hiddens[j].TrimStart('<', '>').StartsWith("!");
                grid.Columns.Add(bf);
            }
            if (HasGroupField)
            {
                grid.AllowGrouping = true;
                grid.GroupField = groupBy;
                grid.GroupFieldDisplayName = myList.Fields[groupBy].Title;
            }
            if (!string.IsNullOrEmpty(_HeaderStyle) || !string.IsNullOrEmpty(headerStyle))
                grid.HeaderStyle.CssClass = "AELSheaderrow";
            // A page index past the results returns to page 0, e.g. index 3 with 10 rows per page
            // and 25 items (30 >= 25).
            if (grid.AllowPaging && pageSize > 0 && grid.PageIndex * pageSize >= totalItems)
                grid.PageIndex = 0;
            pageNbr = grid.PageIndex;
            lastGroupValue = null;
            grid.DataSource = resultTable;
            grid.DataBind();
        }

        // cards (GridCSS Cards and Folders): one card an item with the template's fields
        private void BuildCards()
        {
            // In folder layout a folder row shows only an icon link named by its first template
            // column; other rows show caption and value pairs of the visible columns, with the
            // grid's links.
            StringBuilder sb = new StringBuilder("<div class=AELScards>");
            foreach (DataRow row in resultTable.Rows)
            {
                sb.Append("<div class=AELScard>");
                if (folderLayout && (bool)row["AELSfolder"])
                {
                    string name = CleanValue(RowValue(row, columns[0]));
                    sb.Append("<a href='" + FolderLink(name) + "'><img src='" + imagePath + folderIcon + "' border=0 style='vertical-align:middle;background:" + folderColor + "'> " + HttpUtility.HtmlEncode(name) + "</a>");
                }
                else
                {
                    for (int j = 0; j < columns.Length; j++)
                    {
                        if (hiddens[j].TrimStart('<', '>').StartsWith("!")) continue;
                        sb.Append("<div class=AELScardcaption>" + headers[j] + "</div><div class=AELScardfield>" + LinkedValue(j, row) + "</div>");
                    }
                }
                sb.Append("</div>");
            }
            cards = sb.Append("</div><div style='clear:both'></div>").ToString();
        }

        /// <summary>
        /// The current folder plus the name, e.g. qsFolder A and name B give A/B, followed by
        /// pageParams.
        /// </summary>
        private string FolderLink(string name)
        {
            return HttpUtility.HtmlAttributeEncode(pageUrlNoParams + "?" + qsFolderParam + "=" + HttpUtility.UrlPathEncode((string.IsNullOrEmpty(qsFolder) ? "" : qsFolder + "/") + name) + pageParams);
        }

        // a value without SharePoint's id;# and ;# markup
        private string CleanValue(object raw)
        {
            // Text starting with ;# is a value list, e.g. ';#Red;#Blue;#' gives Red and Blue.
            // Other text with ;# holds id;#value pairs whose odd parts are kept, e.g.
            // '1;#North;#2;#South' gives North and South. Both cases join with
            // multiValueSeparator.
            if (raw == null || raw == DBNull.Value) return "";
            if (raw is bool) return (bool)raw ? localTrue : localFalse;
            string text = raw.ToString();
            if (text.StartsWith(";#"))
                return string.Join(multiValueSeparator, text.Split(new string[] { ";#" }, StringSplitOptions.RemoveEmptyEntries));
            if (text.Contains(";#"))
            {
                string[] parts = text.Split(new string[] { ";#" }, StringSplitOptions.None);
                List<string> names = new List<string>();
                for (int i = 1; i < parts.Length; i += 2) names.Add(parts[i]);
                return string.Join(multiValueSeparator, names.ToArray());
            }
            return text;
        }

        // a cell's HTML as SharePoint shows the value, with the template's format and links
        private string FormatValue(int j, DataRow row)
        {
            object raw = RowValue(row, columns[j]);
            if (raw == null || raw == DBNull.Value || raw.ToString() == "") return "";
            // A format starting with = is used unless it is =form: or =markrow, e.g. '=N2' gives
            // N2.
            string format = formats[j].StartsWith("=") && !formats[j].StartsWith("=form:") && formats[j] != "=markrow" ? formats[j].Substring(1) : "";
            SPField field = myList.Fields.ContainsField(columns[j]) ? myList.Fields[columns[j]] : null;
            string html;
            if (raw is DateTime)
            {
                DateTime date = (DateTime)raw;
                // Without a format, dateFormat applies, else d for a midnight value and g
                // otherwise, so pure dates show no time.
                if (format == "") format = !string.IsNullOrEmpty(dateFormat) ? dateFormat : (date.TimeOfDay.Ticks == 0 ? "d" : "g");
                html = string.Format("{0:" + format + "}", date);
            }
            else if (field != null && field.Type == SPFieldType.ModStat)
            {
                int status = Convert.ToInt32(raw);
                // Status numbers index approvalStatus; numbers beyond its length show as they are.
                html = HttpUtility.HtmlEncode(status < approvalStatus.Length ? approvalStatus[status] : raw.ToString());
            }
            else if (raw is double || raw is int || raw is decimal)
            {
                // Currency defaults to C2, other numbers to #,##0.##, e.g. 1234.5 shows as 1,234.5
                // in an English culture.
                if (format == "") format = field != null && field.Type == SPFieldType.Currency ? "C2" : "#,##0.##";
                html = string.Format("{0:" + format + "}", raw);
            }
            else if (field != null && field.Type == SPFieldType.URL)
            {
                // Values read 'address, description': the part before the first ', ' is the link
                // and the rest its text, or the address is both.
                string url = raw.ToString();
                string text = url;
                int comma = url.IndexOf(", ");
                if (comma > 0)
                {
                    text = url.Substring(comma + 2);
                    url = url.Substring(0, comma);
                }
                return "<a href='" + HttpUtility.HtmlAttributeEncode(url) + "'" + target + ">" + HttpUtility.HtmlEncode(text) + "</a>";
            }
            else
            {
                // Values are cleaned and encoded first, then a format with {0} wraps them. A
                // result that looks like one e-mail address becomes a mailto link unless
                // suppressEmail or showPlainEmail is set.
                html = HttpUtility.HtmlEncode(CleanValue(raw));
                if (format.Contains("{0}")) html = string.Format(format, html);
                if (!suppressEmail && !showPlainEmail && System.Text.RegularExpressions.Regex.IsMatch(html, @"^[^@\s;,]+@[^@\s;,]+\.[a-zA-Z]+$"))
                    return "<a href='mailto:" + html + "'>" + html + "</a>";
            }
            return html;
        }

        // a field's HTML in the grid and the cards: the value with the folder, document and detail links
        private string LinkedValue(int j, DataRow row)
        {
            // At most one link is added, first match wins: a folder's Name opens the folder, a
            // library's Name or docLinkColumn opens the file, and detailViewColumn opens the item
            // form by ID.
            string html = FormatValue(j, row);
            string id = CleanValue(RowValue(row, idColumn));
            if ((bool)row["AELSfolder"] && columns[j] == "Name")
                html = "<a href='" + FolderLink(CleanValue(RowValue(row, columns[j]))) + "'>" + html + "</a>";
            else if ((isDocumentLibrary && columns[j] == "Name") || columns[j] == docLinkColumn)
                html = "<a href='" + HttpUtility.HtmlAttributeEncode(HttpUtility.UrlPathEncode(myWeb.Url + "/" + row["AELSurl"])) + "'" + target + ">" + html + "</a>";
            else if (columns[j] == detailViewColumn && id != "")
            {
                // An empty or 'detailview' value means the list's edit form with detailViewEdit,
                // else its display form; ID is appended with ? or &, e.g. page.aspx?x=1 gives
                // page.aspx?x=1&ID=5.
                string page = detailView;
                if (string.IsNullOrEmpty(page) || page == "detailview")
                    page = detailViewEdit ? myList.DefaultEditFormUrl : myList.DefaultDisplayFormUrl;
                string url = page + (page.Contains("?") ? "&" : "?") + "ID=" + id;
                // Opens the form in a SharePoint modal dialog, with AELSRefreshCallback2 called on
                // close, and returns false to stop the link's navigation.
                if (detailViewPopup)
                    html = "<a href='#' onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + url + "', title:'" + detailViewTitle + "', width:" + popupWidth + ", height:" + popupHeight + ", dialogReturnValueCallback:AELSRefreshCallback2})}tdql1();return false;\">" + html + "</a>";
                else
                    html = "<a href='" + url + "'" + target + ">" + html + "</a>";
            }
            return html;
        }

        // cell rendering: values as SharePoint shows them, links, totals in the footer
        protected void gv_RowDataBound(Object sender, GridViewRowEventArgs e)
        {
            // 1 when the select cell comes first, matching BindGrid's column order.
            int offset = string.IsNullOrEmpty(xmitColumn) ? 0 : 1;
            if (e.Row.RowType == DataControlRowType.Header)
            {
                for (int j = 0; j < columns.Length; j++)
                    if (!string.IsNullOrEmpty(fstyles[j])) e.Row.Cells[j + offset].Attributes["style"] = fstyles[j];
                if (!string.IsNullOrEmpty(headerStyle)) e.Row.Attributes["style"] = headerStyle;
            }
            else if (e.Row.RowType == DataControlRowType.DataRow)
            {
                DataRow row = ((DataRowView)e.Row.DataItem).Row;
                // Handled before the cells, so the previous group's subtotal lands above this row.
                if (groupSubtotals) AddSubtotalRow(e.Row, RowValue(row, groupBy));
                for (int j = 0; j < columns.Length; j++)
                {
                    TableCell cell = e.Row.Cells[j + offset];
                    // With avg, the count column's cells show the plain invariant number with no
                    // style or link; the footer shows the average.
                    if (columnAggregate == "avg" && columns[j] == countColumn)
                    {
                        cell.Text = NumberValue(RowValue(row, columns[j])).ToString(CultureInfo.InvariantCulture);
                        continue;
                    }
                    if (!string.IsNullOrEmpty(styles[j])) cell.Attributes["style"] = styles[j];
                    cell.Text = LinkedValue(j, row);
                }
                if (offset == 1)
                {
                    // The select link posts back AELSSelect_ plus the row's value, with single
                    // quotes escaped for the script string; the row equal to selectedRow is
                    // marked.
                    string value = CleanValue(RowValue(row, xmitColumn));
                    e.Row.Cells[0].Text = "<a href=\"javascript:__doPostBack('" + UniqueID + "','AELSSelect_" + value.Replace("'", "\\'") + "')\">" + selectColumn + "</a>";
                    if (value == selectedRow) e.Row.CssClass = "aelsrowmarked";
                }
            }
            else if (e.Row.RowType == DataControlRowType.Footer)
            {
                // The footer first closes the last group's subtotal, then writes the ComputeTotals
                // figures right aligned in the columns that have one.
                if (groupSubtotals) AddSubtotalRow(e.Row, null);
                e.Row.CssClass = "AELStotalrow";
                for (int j = 0; j < columns.Length; j++)
                {
                    string total = TotalText(j, columnSum, columnCount, ColSumValue);
                    if (total == null) continue;
                    e.Row.Cells[j + offset].Text = total;
                    e.Row.Cells[j + offset].Attributes["style"] = totalStyle;
                    e.Row.Cells[j + offset].HorizontalAlign = HorizontalAlign.Right;
                }
            }
        }

        // the text of a totals cell (null where the column has no total)
        private string TotalText(int j, decimal sum, int count, ArrayList sums)
        {
            // Footer and subtotal rows pass their own sum, count and sums. Sum columns use their
            // own format. The count column shows the count, the average (0 with no rows) or the
            // sum by columnAggregate; sum 30, count 4 and avg give 7.5. Other columns get null.
            string label = string.IsNullOrEmpty(totalLabel) ? "" : totalLabel + " ";
            int s = ColSumNames.IndexOf(columns[j]);
            if (s >= 0)
                return label + string.Format("{0:" + ColSumFrmts[s] + "}", sums[s]);
            if (columns[j] != countColumn)
                return null;
            if (columnAggregate == "count")
                return label + count;
            if (columnAggregate == "avg")
                return label + string.Format("{0:" + sumFormat + "}", count > 0 ? sum / count : 0);
            return label + string.Format("{0:" + sumFormat + "}", sum);
        }

        // grouptotals: a subtotal row after each group, inserted before the next group's first row or the footer
        private void AddSubtotalRow(GridViewRow row, object groupValue)
        {
            // Works on the table holding the grid rows; without a parent no subtotal is added.
            Table table = (Table)row.Parent;
            if (table == null) return;
            // With group values A, A, B: the first A starts a group with nothing to close, and the
            // second A adds to it. B inserts the two-row A subtotal above itself and starts a new
            // group. The footer inserts B's subtotal above itself.
            bool newGroup = row.RowType == DataControlRowType.Footer || lastGroupValue == null || !lastGroupValue.Equals(groupValue);
            if (newGroup && lastGroupValue != null)
            {
                // One cell per grid column, hidden where the column is hidden, so cells line up;
                // only columns with a total get text.
                GridViewRow subtotal = new GridViewRow(-1, -1, DataControlRowType.DataRow, DataControlRowState.Normal);
                subtotal.CssClass = "AELSsubtotalrow";
                int offset = string.IsNullOrEmpty(xmitColumn) ? 0 : 1;
                for (int c = 0; c < grid.Columns.Count; c++)
                {
                    TableCell cell = new TableCell();
                    cell.Visible = grid.Columns[c].Visible;
                    if (c >= offset)
                    {
                        string total = TotalText(c - offset, groupSum, groupRowCount, groupSums);
                        if (total != null)
                        {
                            cell.Text = total;
                            cell.Attributes["style"] = subTotalStyle;
                            cell.HorizontalAlign = HorizontalAlign.Right;
                        }
                    }
                    subtotal.Cells.Add(cell);
                }
                // Inserting at the current row's index places the subtotal directly above that
                // row.
                table.Rows.AddAt(table.Rows.GetRowIndex(row), subtotal);
            }
            if (row.RowType == DataControlRowType.Footer) return;
            if (newGroup)
            {
                groupSum = 0;
                groupRowCount = 0;
                groupSums = new ArrayList();
                foreach (object o in ColSumNames) groupSums.Add(0m);
            }
            // A null group value is kept as DBNull, so the next row doesn't take it for the
            // absence of a previous group.
            lastGroupValue = groupValue ?? DBNull.Value;
            DataRow data = ((DataRowView)row.DataItem).Row;
            groupRowCount++;
            if (!string.IsNullOrEmpty(countColumn)) groupSum += NumberValue(RowValue(data, countColumn));
            for (int i = 0; i < ColSumNames.Count; i++)
                groupSums[i] = (decimal)groupSums[i] + NumberValue(RowValue(data, (string)ColSumNames[i]));
        }

        /// <summary>
        /// Running count and sums of the current group for AddSubtotalRow, reset at each group
        /// start.
        /// </summary>
        decimal groupSum; int groupRowCount; ArrayList groupSums = new ArrayList();

        // export: the rows of the current search as a CSV download
        private void ExportCsv()
        {
            StringBuilder csv = new StringBuilder();
            if (!string.IsNullOrEmpty(exportHeader)) csv.Append(exportHeader + "\r\n");
            List<int> cols = new List<int>();
            List<string> labels = new List<string>();
            // Exported columns are the visible template columns not named in exportExclude, which
            // is split at ; or ,.
            string[] excluded = exportExclude.Split(';', ',');
            for (int j = 0; j < columns.Length; j++)
            {
                if (hiddens[j].TrimStart('<', '>').StartsWith("!") || Array.IndexOf(excluded, columns[j]) >= 0) continue;
                cols.Add(j);
                labels.Add(CsvField(headers[j]));
            }
            // 'Label=Value' adds a column with header Label and Value in every row; without = the
            // cells are empty.
            string[] extra = string.IsNullOrEmpty(exportExtraColumn) ? null : exportExtraColumn.Split('=');
            if (extra != null) labels.Add(CsvField(extra[0]));
            csv.Append(string.Join(csvSep, labels.ToArray()) + "\r\n");
            // Without exportAllRows and with paging, only the current page is exported, e.g. page
            // index 2 with 10 rows over 25 rows gives rows 20 to 24.
            int first = 0, last = resultTable.Rows.Count;
            if (!exportAllRows && grid != null && grid.AllowPaging && pageSize > 0)
            {
                first = Math.Min(grid.PageIndex * pageSize, last);
                last = Math.Min(first + pageSize, last);
            }
            for (int r = first; r < last; r++)
            {
                List<string> values = new List<string>();
                foreach (int j in cols)
                {
                    string html = FormatValue(j, resultTable.Rows[r]);
                    // With exportLinks a link exports its address, the text after the 9 characters
                    // of <a href=' up to the next quote; otherwise tags are stripped and entities
                    // decoded.
                    if (exportLinks && html.StartsWith("<a href='"))
                        html = html.Substring(9, html.IndexOf("'", 9) - 9);
                    values.Add(CsvField(HttpUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(html, "<[^>]*>", ""))));
                }
                if (extra != null) values.Add(CsvField(extra.Length > 1 ? extra[1] : ""));
                csv.Append(string.Join(csvSep, values.ToArray()) + "\r\n");
            }
            // Each ; in exportExtraRows starts a new line at the end.
            if (!string.IsNullOrEmpty(exportExtraRows)) csv.Append(exportExtraRows.Replace(";", "\r\n") + "\r\n");
            HttpResponse response = HttpContext.Current.Response;
            // The page output is replaced by the CSV as a download named after the list, and End
            // stops the rest of the page's processing.
            response.Clear();
            response.ContentType = "text/csv";
            response.ContentEncoding = Encoding.UTF8;
            response.AddHeader("Content-Disposition", "attachment; filename=\"" + myList.Title + ".csv\"");
            response.Write(csv.ToString());
            response.Flush();
            response.SuppressContent = true;
            response.End();
        }

        private string CsvField(string value)
        {
            // Quotes only fields holding the separator, a quote or a line break, doubling inner
            // quotes: He said "hi" becomes "He said ""hi""".
            if (value.Contains(csvSep) || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }
    }
}
