/*
 * Rewrites the group header of each data row in a grouped SPGridView. It reads the row's group
 * field value, strips list-value markers and date or number tails, maps approval codes to words
 * for the approval column, and writes the HTML-encoded result into the row header. SetGroupColumn
 * supplies the icon and approval column that OnRowCreated reads.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using System.Web.UI;

namespace AEListSearchWebpart {
    public class MyListSPGridView : SPGridView {
        /// <summary>
        /// Empty means the row's header image is left as the base class set it.
        /// </summary>
        private string groupIcon = "";
        private string approvalColumn = "";


        /// <summary>
        /// Stores the values OnRowCreated reads, so it must be called before rows are created for
        /// them to apply.
        /// </summary>
        public void SetGroupColumn(string sIcon, string sApproval) {
            groupIcon = sIcon;
            approvalColumn = sApproval;
        }


        /// <summary>
        /// Only data rows change, and only when grouping is on, the group value is non-null and the
        /// row is an SPGridViewRow; every other case returns early.
        /// </summary>
        protected override void OnRowCreated(GridViewRowEventArgs args) {
            base.OnRowCreated(args);

            if (args.Row.RowType == DataControlRowType.DataRow) {
                if (!base.AllowGrouping) return;
                object groupValue = DataBinder.GetPropertyValue(args.Row.DataItem, base.GroupField);
                string sGroup = string.Empty;
                if (groupValue == null) return;
                SPGridViewRow theRow = args.Row as SPGridViewRow;
                if (theRow == null) return;
                if (!string.IsNullOrEmpty(groupIcon))
                    theRow.HeaderImageUrl = groupIcon;
                // The header is rewritten only when the base class has already given it text.
                if (theRow.HeaderText != null) {
                    sGroup = groupValue.ToString();
                    AEListSearch.topDump += "<li>group=" + SPHttpUtility.HtmlEncode(sGroup);
                    // Cuts a prefix ending in ";#", so "3;#Sales" gives "Sales". A marker at index
                    // 0 is not cut here, but the Replace below still removes it.
                    int i = sGroup.IndexOf(";#");
                    if (i > 0) 
                        sGroup = sGroup.Substring(i + 2);
                    sGroup = sGroup.Replace(";#", "");
                    // Keeps only the text before a ",#" found past index 0, then collapses doubled
                    // commas.
                    i = sGroup.IndexOf(",#");
                    if (i > 0) {
                        sGroup = sGroup.Substring(0, i);
                        if (sGroup.Contains(",,"))
                            sGroup = sGroup.Replace(",,", ",");
                    }

                    // MetaData, choice-multi
                    if (sGroup.Contains("|")) {
                        // Keeps the text before '|' in each ';'-separated part whose '|'-to-end
                        // length is exactly 37; if no part matches, sGroup stays unchanged.
                        string[] sData = sGroup.Split(';');
                        string sReturn = "";
                        for (int k = 0; k < (sData.Length); k++) {
                            i = (sData[k].IndexOf("|"));
                            if ((i >= 0) && (sData[k].Length - i == 37)) {
                                if (!string.IsNullOrEmpty(sReturn))
                                    sReturn += ";";
                                sReturn += sData[k].Substring(0, i);
                            }
                        }
                        if (!string.IsNullOrEmpty(sReturn))
                            sGroup = sReturn;
                    } else if (sGroup.Contains("12:00:00")) {
                        // Drops everything from "12:00:00" onward.
                        i = (sGroup.IndexOf("12:00:00"));
                        sGroup = sGroup.Substring(0, i);
                    } else if (sGroup.EndsWith("00000000000")) {
                        // Removes the last twelve characters.
                        sGroup = sGroup.Substring(0, sGroup.Length - 12);
                    } else if (sGroup.Contains("{\"id\":")) {
                        // If "\"text\":" is missing, IndexOf gives -1 and Substring starts at
                        // index 7.
                        i = sGroup.IndexOf("\"text\":");
                        sGroup = sGroup.Substring(i + 8).Replace("\"}", "");
                    }
                    // Codes "0" to "3" become words only for the approval column; other values
                    // pass through.
                    if (base.GroupField == approvalColumn) {
                        if (sGroup == "0")
                            sGroup = "Approved";
                        else if (sGroup == "1")
                            sGroup = "Rejected";
                        else if (sGroup == "2")
                            sGroup = "Pending";
                        else if (sGroup == "3")
                            sGroup = "Draft";
                    }

                    // Produces "Name : value", using the display name when set and otherwise the
                    // field name, with each part HTML-encoded.
                    if (base.DisplayGroupFieldName) {
                        if (!string.IsNullOrEmpty(base.GroupFieldDisplayName)) {
                            theRow.HeaderText = SPHttpUtility.HtmlEncode(base.GroupFieldDisplayName);
                        } else {
                            theRow.HeaderText = SPHttpUtility.HtmlEncode(base.GroupField);
                        }
                        theRow.HeaderText = theRow.HeaderText + " : " + SPHttpUtility.HtmlEncode(sGroup);
                    } else {
                        theRow.HeaderText = SPHttpUtility.HtmlEncode(sGroup);
                    }
                }
            }
        }
    }
}
