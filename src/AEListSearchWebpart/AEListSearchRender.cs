/*
 * Renders the web part's HTML. It first leaves early for disabled, trace-only, unauthorized or
 * suppressed empty-list states. Otherwise it writes a banner and fills the header control with
 * token-substituted text and breadcrumbs. When the grid is usable or suppressed, it also writes
 * the action links, the child controls and a token-expanded footer. Client scripts and style rules
 * are gathered in the shared errorMessages and cssStyle strings and written in one block near the
 * end, while a few scripts go through the page's ClientScript manager instead. In the iframe host
 * (isSPFx), extra scripts size the parent iframe and route item links through it, and the trace
 * log is always written last.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Data.OleDb;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace AEListSearchWebpart
{
  public partial class AEListSearch : System.Web.UI.WebControls.WebParts.WebPart, ITransformableFilterValues
  {
    /// <summary>
    /// The early returns below stop rendering before the collected scripts and styles are written,
    /// so in those states the page gets only what that branch writes itself.
    /// </summary>
    protected override void RenderContents(HtmlTextWriter writer)
    {

      if (isDisabled)
      {
        // In the iframe host, a load handler hides the parent page's wrapper element whose id is
        // 'AEWP_' plus the ifr query value; the value is JavaScript-string encoded because it is
        // placed inside a quoted script literal.
        if (isSPFx)
        {
          string ifr = HttpUtility.JavaScriptStringEncode(System.Web.HttpContext.Current.Request.QueryString["ifr"]);
          writer.Write("<script type='text/javascript'>window.onload=function() {" +
                       "window.parent.document.getElementById('AEWP_" + ifr + "').style.display='none'" +
                       "}</script>");
        }

        // The debug list is shown for a disabled part only when both disableWhenEditing and trace
        // are set.
        if (disableWhenEditing && trace)
        {
          writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + debugLog + "</ul>");
        }
        return;
      }

      // IsDlg=1 on the query string marks a page opened inside a modal dialog; it later picks the
      // smaller template editor and adds the dialog-only CSS and positioning script.
      bool editDialog = (this.Page.Request.QueryString["IsDlg"] == "1");

      // Below 90, only the accumulated debug log list is rendered and the method stops.
      if (aetrace < 90)
      {
        writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + debugLog + "</ul>");
        return;
      }

      if (trace) { debugLog += "<li><b>RENDER</b>"; debugLog += "<br>Page URL:" + pageURL; debugLog += "<br>Host:" + HttpContext.Current.Request.Url.Host; };

      // Without permission the error text is written only in trace mode; otherwise the part
      // renders nothing at all.
      if (!userHasPermission)
      {
        if (trace) writer.Write(errorMessages);
        return;
      }

      // An empty list is always logged, but it stops rendering only when suppressIfEmpty is set;
      // otherwise the header, grid and footer still render.
      if (listIsEmpty)
      {
        debugLog += "<li>List is empty";
        if (suppressIfEmpty)
        {
          if (trace) writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + debugLog + "</ul>");
          return;
        }
      }

      // The banner shows the web part title cut at the first '|', so a title 'Sales|Q1' shows
      // 'Sales'. In the iframe host the text starts empty and a script at the end copies it from
      // the parent page's header element.
      if (!string.IsNullOrEmpty(banner))
      {
        string bannerText = this.Title;
        if (isSPFx) bannerText = "";
        else
        {
          if (this.Title.Contains("|")) bannerText = bannerText.Substring(0, bannerText.IndexOf('|'));
        }
        writer.Write("<div class='AELSbanner AEWPbanner'>" +
                     "<div id=AEbanner class='AELSbannertext AEWPbannertext'>" + bannerText + "</div>" +
                     "</div>");
      }

      // Header tokens: {AZ} becomes the active A–Z letter, except '[' and ']', which give an empty
      // string; {filter} becomes the current filter; {sender} becomes the value saved in
      // ViewState, or empty when none is stored.
      if (!string.IsNullOrEmpty(headerText))
      {
        var azHeader = azActive;
        if (azHeader == "[" || azHeader == "]") azHeader = "";
        headerText = headerText.Replace("{AZ}", azHeader);
        headerText = headerText.Replace("{filter}", currentFilter);
        if (headerText.Contains("{sender}"))
        {
          string senderVal = "";
          if (ViewState["sender"] != null) senderVal = ViewState["sender"].ToString();
          headerText = headerText.Replace("{sender}", senderVal);
        }

        // Each [key] that matches a query-string key becomes that key's HTML-encoded value, so
        // [dept] with ?dept=HR gives HR; brackets naming keys absent from the query string stay as
        // written.
        if (headerText.Contains("["))
        {
          foreach (string qs in HttpContext.Current.Request.QueryString)
          {
            headerText = headerText.Replace("[" + qs + "]", HttpUtility.HtmlEncode(HttpContext.Current.Request.QueryString[qs]));
          }
        }

        // headText is not written here; its text reaches the output only when the control is
        // rendered with the children further down, so it must be complete before that call.
        headText.Text = "<p class=AELSheader style='margin-top:2px; margin-bottom:3px;" + headerCss + "'>" + headerText + "</p>";
      }

      // BREADCRUMB 
      if (!string.IsNullOrEmpty(qsFolder))
      {
        try
        {
          // A folder path 'A/B/C' gives Root » A » B » C, where A links with folder=A, B links
          // with folder=A/B, and the last segment is plain text for the current folder.
          string[] breadPath = qsFolder.Split('/');
          headText.Text += "<p class=AELSbreadcrumb style='font-size:14px;margin-top:2px;margin-bottom:3px;" + breadcrumbStyle + "'>";

          // The root caption comes from localeString[4] when that array has more than four
          // entries, else the literal 'Root'.
          string root = "Root";
          if (localeString.Length > 4) root = localeString[4];
          string rootLink = pageUrlNoParams;
          // On the AEWebpart.aspx host page with a site name set, the root link is prefixed with
          // the current web URL.
          if (pageUrlNoParams.Contains("/AEWebpart.aspx") && !string.IsNullOrEmpty(siteName))
          {
            rootLink = SPContext.Current.Web.Url + pageUrlNoParams;
          }
          // pageParams carries its own leading separator: here its first character is dropped and
          // replaced by '?', while the segment links below append it whole after the folder
          // parameter.
          if (!string.IsNullOrEmpty(pageParams)) rootLink += "?" + pageParams.Substring(1);

          headText.Text += "<a href='" + rootLink + "'>" + root + "</a>";

          string sPath = "";
          for (int i = 0; i < breadPath.Length; i++)
          {
            if (i > 0) sPath += "/";
            sPath += breadPath[i];

            headText.Text += "&nbsp;&raquo;&nbsp;";
            if (i == breadPath.Length - 1)
            {
              headText.Text += "" + breadPath[i] + "";
            }
            else
            {
              headText.Text += "<a href='" + pageUrlNoParams + "?" + qsFolderParam + "=" + sPath + pageParams + "'>" + breadPath[i] + "</a>";
            }
          }
          headText.Text += "</p>";
        }
        catch (Exception ex)
        {
          // A breadcrumb failure is only logged, so the rest of the part still renders.
          debugLog += "<li>Breadcrumb Error: " + ex.Message + "<br>" + ex.StackTrace;
        }
      }

      if (!string.IsNullOrEmpty(filterBreadcrumbs))
      {
        try
        {
          string fullPath = "";
          // filterBreadcrumbs is a ';'-separated list of query-string keys; each present,
          // non-empty value is HTML-encoded and joined with ». With 'region;city' and only
          // region=East on the URL, the trail is just 'East'.
          string[] fBread = filterBreadcrumbs.Split(';');
          for (int i = 0; i < fBread.Length; i++)
          {
            string val = HttpUtility.HtmlEncode(HttpContext.Current.Request.QueryString[fBread[i]]);
            if (string.IsNullOrEmpty(val)) continue;
            if (fullPath != "") fullPath += "&nbsp;&raquo;&nbsp;";
            fullPath += val;
          }

          if (!string.IsNullOrEmpty(fullPath))
          {
            // The trail goes into subheadText when that control exists, with a larger top margin,
            // otherwise it is appended under the header text.
            if (subheadText != null)
            {
              subheadText.Text += "<p class=AELSbreadcrumb style='margin-top:22px;margin-bottom:3px;" +
                                  breadcrumbStyle + "'>" + fullPath + "</p>";
            }
            else
            {
              headText.Text += "<p class=AELSbreadcrumb style='margin-top:2px;margin-bottom:3px;" +
                               breadcrumbStyle + "'>" + fullPath + "</p>";
            }
          }
        }
        catch (Exception ex)
        {
          debugLog += "<li>Breadcrumb Error: " + ex.Message + "<br>" + ex.StackTrace;
        }
      }

      // Links, child controls, footer and most scripts are emitted only when the grid built or is
      // deliberately suppressed; inside, gvOK alone still gates the grid-dependent parts such as
      // the print button and item counts.
      if (gvOK || suppressGV)
      {
        // HEADER ROW NEW ITEM LINK                        
        string newItemLink = "";
        // Records whether a new item or folder link was written, so the later print link knows to
        // prefix a '|' separator.
        bool newItemLinkOK = false;

        // .. new item button
        if (addNewItem && isListAuthor)
        {
          // A custom caption starting with '>' drops that character and wraps the link in a
          // right-aligned paragraph, which is closed again after the link is built.
          if (!string.IsNullOrEmpty(addNewItemCaptionCustom))
          {
            addNewItemCaption = addNewItemCaptionCustom;
            if (addNewItemCaptionCustom.StartsWith(">"))
            {
              addNewItemCaption = addNewItemCaption.Substring(1);
              newItemLink = "<p align=right>";
            }
          }

          // A caption starting with '@' names a resource key in the AELS resource file, resolved
          // for the part's lcid.
          if (addNewItemCaption.StartsWith("@"))
            addNewItemCaption = SPUtility.GetLocalizedString("$Resources:" + addNewItemCaption.Substring(1), "AELS", lcid);

          // The icon fragment closes the anchor, so each branch below only opens the <a> tag and
          // appends this fragment.
          string strLnkIcon = "<img src='/_layouts/images/NEWITEM.GIF' border=0 alt='new item..' title='new item..' style='vertical-align:bottom' /> " + addNewItemCaption + "</a>&nbsp;";

          // With content types to choose from, the link becomes a script that reads the selected
          // id from the AELSnewItemCombo element and appends it to newItemURL as &ContentTypeId=,
          // followed by the selectContentType markup itself.
          if (!string.IsNullOrEmpty(selectContentType))
          {
            newItemLink += "<script type=\"text/javascript\">\n";
            newItemLink += "function AENewItemSelect() {\n";
            newItemLink += "  var val = document.getElementById('AELSnewItemCombo').value;\n";
            newItemLink += "  var options = {\n";
            newItemLink += "    title: 'New Post',\n";
            newItemLink += "    dialogReturnValueCallback:function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)},\n";
            newItemLink += "    url: '" + newItemURL + "&ContentTypeId=' + val };\n";
            newItemLink += "  SP.UI.ModalDialog.showModalDialog(options);\n";
            newItemLink += "}\n";
            newItemLink += "</script>\n";
            newItemLink += selectContentType;
          }
          else if (isSPFx)
          {
            // In the iframe host, openItem3 opens the form in a new tab and openItem2 navigates
            // the iframe; an upload page URL goes through openModal instead. All three functions
            // are written by the iframe script block at the end of this method, and each openF
            // string ends with the attribute's closing quote.
            string openF = "";
            if (addNewItemTab) openF = "openItem3('" + newItemURL + "');\"";
            else
            {
              openF = "openItem2('" + newItemURL + "',true);\"";
            }

            if (newItemURL.Contains("pload.aspx"))
            {
              openF = "openModal('" + newItemURL + "','" + addNewItemCaption + "');\"";
            }
            newItemLink += "<a class='ms-addnew' ID='idHomePageNewLink' href='#' onclick=\"" + openF + ">" + strLnkIcon;
          }
          else if ((SPVersion >= 14 && linkTarget) || newItemURL.Contains("AEFormDialog"))
          {
            // On version 14 and later with linkTarget set, or for an AEFormDialog URL, the form
            // opens in a SharePoint modal dialog that refreshes the page when it closes with a
            // result.
            string openF = "javascript:function tdql1()" +
                           "{SP.UI.ModalDialog.showModalDialog({url:'" + newItemURL +
                           "', title:'" + addNewItemCaption + "', dialogReturnValueCallback: function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\"";
            newItemLink += "<a class='ms-addnew' ID='idHomePageNewLink' href='#' onclick=\"" + openF + ">" + strLnkIcon;

          }
          else
          {
            // Otherwise the classic NewItem call is used, with href still pointing at the form.
            newItemLink += "<a class='ms-addnew' ID='idHomePageNewLink' href='" + newItemURL +
                           "' ONCLICK=\"javascript:NewItem('" + newItemURL + "', true);javascript:return false;\" target='_self'>" + strLnkIcon;
          }

          if (addNewItemCaptionCustom.StartsWith(">")) newItemLink += "</p>";

          // With newItemTop the link is written now; otherwise it is kept in newItemLink and
          // written after the footer.
          if (newItemTop) writer.Write(newItemLink);
          newItemLinkOK = true;
        }

        // .. new folder        
        string newFolderLink = "";
        if (addNewFolder && isListAuthor)
        {
          // The folder link makes the same modal-or-NewItem choice as the item link, but has no
          // iframe or content type branches.
          string strLnkIcon = "<img src='/_layouts/images/folder.gif' border=0 alt='new item..' title='new item..' style='vertical-align:bottom' /> " + addNewFolderCaption + "</a>";
          if (SPVersion >= 14 && linkTarget)
          {
            string openF = "javascript:function tdql1()" +
                           "{SP.UI.ModalDialog.showModalDialog({url:'" + newFolderURL +
                           "', title:'New Folder', dialogReturnValueCallback: function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\"";
            newFolderLink += "<a class='ms-addnew' ID='idHomePageNewLink' href='#' onclick=\"" + openF + ">" + strLnkIcon;

          }
          else
          {
            newFolderLink += "<a class='ms-addnew' ID='idHomePageNewLink' href='" + newFolderURL +
                             "' ONCLICK=\"javascript:NewItem('" + newFolderURL + "', true);javascript:return false;\" target='_self'>" + strLnkIcon;
          }

          if (newItemTop) writer.Write(newFolderLink);
          newItemLinkOK = true;
        }

        // .. print button
        string prtButCap = "Print..";
        if (!string.IsNullOrEmpty(printButtonLabel)) prtButCap = printButtonLabel;
        // The top print link calls printListSearch plus the instance number, a function appended
        // to errorMessages further down, and passes it the id of the container to print.
        if (printButton && gvOK && printButtonTop)
        {
          if (newItemLinkOK && newItemTop) writer.Write(" | ");
          writer.Write("<a class='ms-addnew AELSLinkButton' ID='print' href='javascript:printListSearch" + wpInstance +
                       "(\"" + printContainer + "\");'>" + prtButCap + "</a>&nbsp;&nbsp;");
          if (exportEnabled && exportTop) writer.Write("|&nbsp;");
        }

        // view tabs
        if (hasViewTabs)
        {
          // View tab cells are wrapped in a one-row table, followed by a thin rule.
          if (!string.IsNullOrEmpty(viewTabs))
            writer.Write("<table class=AELSViews style='height:25px;background-color:#eee'><tr>" + viewTabs + "</tr></table><div style='height:1px;width:100%;border-top:1px solid #ccc;margin-top:2px'></div>");
        }
        // ===========================
        // RENDER CHILD CONTROLS..
        // ===========================
        if (cardLayout) grid.Visible = false;
        // Card layout hides the grid control before the children render and writes the prebuilt
        // cards markup after them instead. A render failure is written inline as text rather than
        // ending the page.
        try
        {
          EnsureChildControls();
          RenderChildren(writer);
        }
        catch (Exception ex)
        {
          writer.Write("<br>Filter Render Error: " + ex.Message);
        }
        // ===========================

        if (cardLayout) 
          writer.Write(cards);

        // footerStyle wraps the footer and all action links in one styled div, which is closed
        // after the extra button.
        if (!string.IsNullOrEmpty(footerStyle)) writer.Write("<div class=AELSfooter style='" + footerStyle + "'>");
        // -> begin footer ---------------------
        if (!string.IsNullOrEmpty(footer))
        {
          // {date} uses the short date pattern; {time} formats the current time with
          // footerDateFormat, so 'HH:mm' gives for example 14:05.
          footer = footer.Replace("{date}", String.Format("{0:d}", DateTime.Today));
          footer = footer.Replace("{time}", String.Format("{0:" + footerDateFormat + "}", DateTime.Now));

          // [box:color]
          while (footer.Contains("[box:"))
          {
            // For '[box:red]' the text between 'box:' and ']' is taken as the color, here 'red',
            // and every identical token becomes a 13-pixel colored square; the loop repeats until
            // no box token remains.
            int bi = footer.IndexOf("[box:");
            int bc = footer.IndexOf("]", bi + 4);
            string bColor = footer.Substring(bi + 5, bc - bi - 5);
            footer = footer.Replace("[box:" + bColor + "]", "<div class=AELSbox style='display:inline-block;background:" + bColor + ";width:13px;height:13px;margin-left:4px'></div>");
          }
          if (gvOK)
          {
            // {nbritems} is the grid's row count for the rendered page, {totalitems} the full
            // result count, and {ids} the item id list.
            footer = footer.Replace("{nbritems}", grid.Rows.Count.ToString());
            if (footer.Contains("{totalitems}")) footer = footer.Replace("{totalitems}", totalItems.ToString());
            if (footer.Contains("{ids}")) footer = footer.Replace("{ids}", itemIDs);

            if (footer.Contains("{pagerange}"))
            {
              // The range runs from pageNbr*pageSize+1 to the page end, capped at totalItems: page
              // index 2, size 10 and 25 items gives '21 - 25'. A zero result blanks the whole
              // footer, not just the token.
              int pr = (pageNbr + 1) * pageSize;
              if (pr > totalItems) pr = totalItems;
              if (pr == 0) footer = "";
              else footer = footer.Replace("{pagerange}", (pageNbr * pageSize + 1) + " - " + pr);
            }

            // Each search filter definition yields a {name} footer token. sFilter and the radio,
            // combo, tbox, dateControls and dtcPreset arrays are all read at the same index i, so
            // they must stay parallel.
            if (footer.Contains("{") && !string.IsNullOrEmpty(searchFilter))
            {
              try
              {
                for (int i = 0; i < sFilter.Length; i++)
                {
                  if (trace) debugLog += "<li>Filter:" + sFilter[i];
                  // A '~' in the definition stands for ':'. The first character selects the
                  // control: '#' a date box, '*' a radio list, '@' a drop-down, anything else the
                  // text box. The marker is removed from the token name, so '@Status' fills
                  // {Status}.
                  string filterVal = sFilter[i].Replace("~", ":");
                  bool isDate = filterVal.StartsWith("#");
                  bool isRadio = filterVal.StartsWith("*");

                  string token = "";
                  if (filterVal.StartsWith("@") || isRadio)
                  {
                    filterVal = filterVal.Substring(1);
                    if (isRadio) token = radio[i].SelectedValue;
                    else token = combo[i].SelectedValue;
                  }
                  else if (isDate || !string.IsNullOrEmpty(tbox[i].Text))
                  {
                    if (isDate)
                    {
                      filterVal = filterVal.Substring(1);
                      if (!dateControls[i].IsDateEmpty)
                      {
                        DateTime dt = dateControls[i].SelectedDate;
                        token = dt.ToShortDateString();
                      }
                      else if (!string.IsNullOrEmpty(dtcPreset[i]) && dtcPreset[i] == "{today}" && !this.Page.IsPostBack)
                      {
                        // An empty date control still yields today's date on the first load when
                        // its preset is {today}; after a postback it yields nothing.
                        DateTime dt = DateTime.Today;
                        token = dt.ToShortDateString();
                      }
                    }
                    else token = tbox[i].Text;
                  }
                  if (trace) debugLog += "=" + token;
                  // When no value is found the token is still replaced, with an empty string.
                  footer = footer.Replace("{" + filterVal + "}", token);
                }
              }
              catch (Exception ex)
              {
                // Token errors go into errorMessages, which is written with the scripts block near
                // the end.
                errorMessages += "<br>Search Filter Token Error: " + ex.Message;
                if (trace) debugLog += "<li>" + ex.StackTrace;
              }
            }
          }
          else
          {
            // Without a usable grid, a footer containing {pagerange} is dropped entirely;
            // otherwise the counts read 0.
            if (footer.Contains("{pagerange}")) footer = "";
            else
            {
              footer = footer.Replace("{nbritems}", "0");
              footer = footer.Replace("{totalitems}", "0");
            }
          }
          // .. render footer!
          writer.Write(footer);
        }
        //---------------------- <- end footer

        // NEW ITEM?
        if (addNewItem && isListAuthor && !newItemTop)
        {
          // Bottom links get a line break after a non-empty footer, or a '|' after a bottom export
          // link.
          if (!string.IsNullOrEmpty(footer)) writer.Write("<br>");
          else if (exportEnabled && !exportTop) writer.Write("|&nbsp;");
          writer.Write(newItemLink);
          newItemLinkOK = true;
        }
        // NEW FOLDER?
        if (addNewFolder && isListAuthor && !newItemTop)
        {
          if (exportEnabled && !exportTop) writer.Write("|&nbsp;");
          writer.Write(newFolderLink);
          newItemLinkOK = true;
        }

        // The open list link targets the list's default view: a maximized modal dialog on version
        // 14 and later, a new window otherwise.
        if (!string.IsNullOrEmpty(openList) && isListAuthor)
        {
          if ((exportEnabled && !exportTop) || (addNewItem && isListAuthor)) writer.Write("|&nbsp;");
          string newItemFormURL = myList.DefaultViewUrl;
          string strLnkIcon2 = "<img src='/_layouts/images/EditIcon.GIF' border=0 alt='open List..' title='open List..' style='vertical-align:bottom' /> " + openList + "</a>";
          if (SPVersion >= 14)
          {
            string openF = "javascript:function tdql1()" +
                           "{SP.UI.ModalDialog.showModalDialog({url:'" + newItemFormURL +
                           "', title:'List', showMaximized:true, dialogReturnValueCallback: function(dialogResult){SP.UI.ModalDialog.RefreshPage(dialogResult)}})}tdql1();\"";
            writer.Write("<a class='ms-addnew' ID='idOpenListLink' href='#' onclick=\"" + openF + ">" + strLnkIcon2);
          }
          else
          {
            writer.Write("<a class='ms-addnew' ID='idOpenListLink' href='" + newItemFormURL +
                         "' ONCLICK=\"javascript:NewItem('" + newItemFormURL + "', true);javascript:return false;\" target='_blank'>" + strLnkIcon2);
          }
        }

        // refresh button js
        if (!string.IsNullOrEmpty(refreshButton))
        {
          // refreshAELSpage strips a trailing '#' and appends AErefresh=1 once, using '?' or '&'
          // as the URL needs. With view tabs it also cuts the URL at '&tabview=' and appends the
          // selected view, so 'p.aspx?x=1' becomes 'p.aspx?x=1&AErefresh=1&tabview=Name'.
          errorMessages += "<script type='text/javascript'>";
          errorMessages += "function refreshAELSpage() {\n";
          errorMessages += "  u = location.href;\n";
          errorMessages += "  if (u.endsWith('#')) {\n";
          errorMessages += "    u = u.replace('#','');\n";
          errorMessages += "  }\n";
          errorMessages += "  if (u.indexOf('AErefresh=1') <= 0) {\n";
          errorMessages += "    if (u.indexOf('?') > 0) {\n";
          errorMessages += "      u += '&AErefresh=1';\n";
          errorMessages += "    }\n";
          errorMessages += "    else {\n";
          errorMessages += "      u += '?AErefresh=1';\n";
          errorMessages += "    }\n";
          errorMessages += "  }\n";
          if (hasViewTabs)
          {
            errorMessages += "  i = u.indexOf('&tabview=');\n";
            errorMessages += "  if (i>0) u = u.substring(0, i);\n";
            errorMessages += "  u += '&tabview=" + selViewName + "';\n";
          }
          errorMessages += "  location.href = u;\n";
          errorMessages += "}\n";
          errorMessages += "</script>";
        }

        // print button??
        if (printButton  && gvOK)
        {
          // The bottom print link; in card layout it is forced onto its own line below the floated
          // cards.
          if (!printButtonTop)
          {
            string stl = "";
            if (cardLayout) stl = "style='display:block;clear:both'";
            if (exportEnabled || newItemLinkOK) writer.Write("|&nbsp;");
            writer.Write("<a class='ms-addnew AELSLinkButton' " + stl + " ID='print' href='javascript:printListSearch" + wpInstance +
                       "(\"" + printContainer + "\");'>" + prtButCap + "</a>&nbsp;&nbsp;");
          }

          // The three print scripts share one name template. With markRows, rows lacking the
          // aelsrowmarked class are hidden, the page body is swapped for the web part's HTML,
          // printed, and then restored.
          if (markRows)
          {
            // mark printing OK
            errorMessages += @"<script type='text/javascript'>
                        function printListSearch??(wpid) {
                          var oldPage = document.body.innerHTML;
                          //var wpData = document.getElementById(wpid).innerHTML;
                          var wp = document.getElementById(wpid);
                          var rows = wp.getElementsByTagName('tr');
                          var numRows = rows.length;
                          for (var i = 0; i < numRows; ++i)
                          {
                            if (rows[i].className.indexOf('aelsrowmarked') < 0) rows[i].style.display='none';
                          }
                          document.body.innerHTML = wp.innerHTML;;
                          window.print();
                          document.body.innerHTML = oldPage;
                        }</script>";
          }
          else if (chromeBrowser)
          {
            // For Chrome, a new window receives the page head and a body holding the title and the
            // web part HTML, set through innerHTML rather than document.write.
            errorMessages += @"<script type='text/javascript'>
                        function printListSearch??(wpid) {
                          var printingHead = '';
                          if (document.getElementsByTagName != null) {
                            var HeadData= document.getElementsByTagName('HEAD');
                            if (HeadData.length > 0)
                            printingHead += HeadData[0].innerHTML;
                          }
                          var printingHTML = '<body style=\""background-color:white\"">\n';
                          printingHTML += '<style>.AELStable {font:13px Segoe UI} [cardcss]</style>\n';
                          printingHTML += '<div class=ms-WPBody>';
                          printingHTML += '<div class=AELSprinttitle>[Title]</div>';
                          var wpData = document.getElementById(wpid).innerHTML;
                          printingHTML += wpData;
                          printingHTML += '</div></body>';
                          var printWindow = window.open('','PrintWebPart','toolbar,width=800,height=600,scrollbars,resizable,menubar');
                          printWindow.document.head.innerHTML = printingHead;
                          printWindow.document.body.innerHTML = printingHTML;
                          printWindow.document.close();
                          printWindow.focus();
                          printWindow.print();
                        }</script>";

            // In card layout the [cardcss] placeholder becomes the card rules, so the floated
            // cards keep their size in the print window.
            if (cardLayout)
            {
              errorMessages = errorMessages.Replace("[cardcss]", ".AELScard {float:left;position:relative;width:200px;height:" + cardHeight + "px;overflow:hidden;padding:5px;border:1px solid #ccc;margin:0 12px 12px 0} .AELScardcaption {font-size:11px;color:#666;margin-top:5px} .AELScardfield {color:black}");
            }
          }
          else
          {
            // For other browsers, a complete HTML document including the page head is written into
            // a new window with document.write.
            errorMessages += @"<script type='text/javascript'>
                        function printListSearch??(wpid) {
                          var printingHTML = '<HTML><HEAD>\n';
                          if (document.getElementsByTagName != null) {
                            var HeadData= document.getElementsByTagName('HEAD');
                            if (HeadData.length > 0) printingHTML += HeadData[0].innerHTML;
                            printingHTML += '<style>.AELSprinttitle {font-size:17px;border-bottom:1px solid #444}</style>';
                          }
                          printingHTML += '\n</HEAD><BODY>\n';
                          printingHTML += '<div class=ms-WPBody>';
                          printingHTML += '<div class=AELSprinttitle>[Title]</div>';
                          var wpData = document.getElementById(wpid).innerHTML;
                          printingHTML += wpData;
                          printingHTML += '</div></BODY></HTML>';
                          var printWindow = window.open('','PrintWebPart','toolbar,width=800,height=600,scrollbars,resizable,menubar');
                          printWindow.document.open();
                          printWindow.document.write(printingHTML);
                          printWindow.document.close();
                          printWindow.focus();
                          printWindow.print();
                          //printWindow.close();
                        }</script>";
          }
          string wptitle = "";
          if (!isSPFx) wptitle = this.Title;
          // The '??' placeholder becomes the instance number, so several parts on one page each
          // get their own print function matching their link. [Title] becomes the part title, or
          // stays empty in the iframe host.
          errorMessages = errorMessages.Replace("printListSearch??", "printListSearch" + wpInstance).Replace("[Title]", wptitle);
        }

        // ========================
        // BEGIN MAIL BUTTON
        // ========================
        if (!string.IsNullOrEmpty(recipients) && isMailMember)
        {
          // Mail links are shown unless they are restricted to editors and the user cannot edit
          // items.
          if (!(mailButtonEditorsOnly && !canEditItems))
          {
            if (exportEnabled || printButton) writer.Write("|&nbsp;");

            string toList = recipients;
            // {key} tokens in the subject become URI-escaped query-string values; this rewrites
            // the mailSubject field itself.
            if (!string.IsNullOrEmpty(mailSubject) && mailSubject.Contains("{"))
            {
              foreach (string qs in HttpContext.Current.Request.QueryString)
              {
                mailSubject = mailSubject.Replace("{" + qs + "}", Uri.EscapeDataString(HttpContext.Current.Request.QueryString[qs]));
              }
            }

            // Captions and subjects are ';'-separated and paired by index, so 'Team;All' with
            // 'Hi;Hello' gives Team→Hi and All→Hello. Beyond the last subject, the whole
            // mailSubject string is used.
            string[] mButList = mailButtonCaption.Split(';');
            string[] mSubList = mailSubject.Split(';');
            for (int i = 0; i < mButList.Length; i++)
            {
              string sub = "";
              toList = recipients;
              if (!string.IsNullOrEmpty(mailSubject))
              {
                if (i < mSubList.Length) sub = mSubList[i];
                else sub = mailSubject;
              }

              // In bcc mode the visible recipient is mailTo, or the current user's address, the
              // list goes in bcc, and the subject follows with '&'. Otherwise the list is the To
              // field with '?subject=', or, with no subject, the user goes in cc.
              if (mailButtonBcc)
              {
                if (!string.IsNullOrEmpty(mailTo)) toList = mailTo + "?bcc=" + recipients;
                else toList = userEmail + "?bcc=" + recipients;

                if (!string.IsNullOrEmpty(mailSubject)) toList = toList + "&subject=" + sub;
              }
              else if (!string.IsNullOrEmpty(mailSubject)) toList = toList + "?subject=" + sub;
              else toList = toList + "?cc=" + userEmail;

              // Every mail button after the first is preceded by a '|' separator.
              if (i > 0) writer.Write("|&nbsp;");

              // A caption ending in '/form' becomes a form dialog link instead of mailto.
              // 'Request~orders/form' gives the title Request and the form file orders.txt;
              // without '~', or with it at position 0, the whole caption serves as both.
              if (mButList[i].EndsWith("/form"))
              {
                mButList[i] = mButList[i].Replace("/form", "");
                string ftitle = mButList[i];
                string flist = ftitle;
                int fi = ftitle.IndexOf("~");
                if (fi > 0)
                {
                  flist = ftitle.Substring(fi + 1);
                  ftitle = ftitle.Substring(0, fi);
                }

                if (trace) debugLog += "<li>Recipients=" + recipients.Length;
                // A fixed address suffix in the recipients is shortened to '$' before they go into
                // the form URL; trace logs the lengths before and after.
                string formRecipients = recipients.Replace("@customer.example", "$");
                if (trace) debugLog += "|" + formRecipients.Length;

                string formURL = myWeb.Url + layouts +
                                 "AEFormWebpart/AEForm.aspx?AEFormDialog=" + flist + ".txt";
                if (mailButtonBcc)
                {
                  formURL += "&bcc=" + formRecipients;
                }

                // Every current query-string pair is URL-encoded and passed on to the form.
                foreach (string qs in HttpContext.Current.Request.QueryString)
                {
                  formURL += "&" + HttpUtility.UrlEncode(qs) + "=" + HttpUtility.UrlEncode(HttpContext.Current.Request.QueryString[qs]);
                }

                string openForm = "onclick=\"javascript:function tdql1()" +
                                  "{SP.UI.ModalDialog.showModalDialog({url:'" + formURL +
                                  "', title:'" + ftitle + "'})}tdql1();\" href='#'";

                // The form opens in a modal dialog titled with the caption part before '~'.
                writer.Write("<a " + openForm + "'><img src='" + imagePath + "msg16.gif' style='border:none;vertical-align:bottom'> " + ftitle + "</a>&nbsp;&nbsp;");
              }
              else
              {
                writer.Write("<a href='mailto:" + toList + "' target=_top><img src='" + imagePath + "msg16.gif' style='border:none;vertical-align:bottom'> " + mButList[i] + "</a>&nbsp;&nbsp;");
              }
            }
          }
        }
        // ========================
        // END MAIL BUTTON
        // ========================

        // ========================
        // EXTRA BUTTON
        // ========================
        if (!string.IsNullOrEmpty(extraButton))
        {
          // The extra link navigates the window to the extraButton value.
          if (exportEnabled || printButton || !string.IsNullOrEmpty(recipients)) writer.Write("|&nbsp;");
          writer.Write("<a href='#' onClick='window.location.href=\"" + extraButton + "\"'>Extra..</a>");
        }

        // render end of footer!
        if (!string.IsNullOrEmpty(footerStyle)) writer.Write("</div>");

        // base for group count js
        if (!string.IsNullOrEmpty(groupBy) && !suppressGroupCount)
        {
          // Counts the rows under each 'ms-gb' group header until the next header, pager, total or
          // subtotal row, and appends '(n)' to the header's first cell. nextSibling is the
          // fallback where nextElementSibling is missing.
          string groupJS = @"<script type='text/javascript'>
                    var rows = document.getElementsByTagName('TR');
                    for (var i = 0; i < rows.length; i++) {
                        if (rows[i].className == 'ms-gb')
                        {
                            if (rows[i].nextElementSibling)
                            {
            	                var count = 0;
	                            var el = rows[i].nextElementSibling;
	                            while (el) {
	                                if (el.className != 'ms-gb' && el.className != 'AELSpager' && el.className != 'AELStotalrow' && el.className != 'AELSsubtotalrow')
	                                    count++;
	                                else
	                                    break;
	                                el = el.nextElementSibling;
	                                }
                            }
                            else
                            {
            	                var count = 0;
	                            var el = rows[i].nextSibling;
	                            while (el) {
	                                if (el.className != 'ms-gb' && el.className != 'AELSpager' && el.className != 'AELStotalrow' && el.className != 'AELSsubtotalrow')
	                                    count++;
	                                else
	                                    break;
	                                el = el.nextSibling;
	                                }
                            }
                            rows[i].children[0].innerHTML += ' <span dir=ltr>(' + count + ')</span>';
                        }
                    }
                    </script>";
          // A script with the same type and key is registered only once per page; the script scans
          // every TR in the document, so one pass covers all parts.
          this.Page.ClientScript.RegisterStartupScript(typeof(string), "groupCount", groupJS);
        }

        // group collapse JS-1
        bool cGroups = _CollapseGroups;
        // ?collapse=1 forces group collapsing even when the property is off.
        if (this.Page.Request.QueryString["collapse"] == "1") cGroups = true;

        if (!string.IsNullOrEmpty(groupBy))
        {
          if (cGroups)
          {
            // Collapsing runs on first load, on a page change, when forced, or after View All
            // without expansion; other postbacks skip it.
            if (pageIndexChanged || !this.Page.IsPostBack || forceCollapseGroups || (viewAllClicked && viewAllNoExpand))
            {
              int uiLCID = System.Globalization.CultureInfo.CurrentUICulture.LCID;
              if (trace) debugLog += "<li>Current Locale=" + uiLCID;

              int locid = (int)SPContext.Current.Web.Language;
              if (trace) debugLog += "<li>Default Locale=" + locid;
              // The script matches toggle links by the first 15 characters of their title, so each
              // localized default is cut to 15 characters: 'erweitern/reduz' and 'expand/collapse'
              // are both 15 long. A non-empty expandLocale overrides the choice made by UI LCID.
              string expandT = "expand/collapse";
              if (!string.IsNullOrEmpty(expandLocale)) expandT = expandLocale;
              else
              {
                if (uiLCID == 1031) expandT = "erweitern/reduz"; // german
                if (uiLCID == 1034) expandT = "expandir o cont"; // espanol
                if (uiLCID == 1036) expandT = "développer/rédu"; // française
                if (uiLCID == 1040) expandT = "espandi/comprim"; // italiano
                if (uiLCID == 1043) expandT = "uitvouwen/samen"; // netherlands
                if (uiLCID == 2070) expandT = "expandir/fechar"; // portuguese
              }
              string jsScript = "";
              if (SPVersion >= 14)
              {
                jsScript = @"<script type='text/javascript'>";
                // keepOpen is collapseCount. Expanded group headers are counted in page order, and
                // every header from that count on is clicked closed, so a value of 2 leaves groups
                // 0 and 1 open.
                jsScript += "var keepOpen = " + collapseCount + ";";
                jsScript += @"var rows = document.getElementsByTagName('tr');
                        var numRows = rows.length;
                        var rowCount = 0;
                        for (var i = 0; i < numRows; ++i)
                        {
                            if (rows[i].getAttribute('isexp') != null && rows[i].getAttribute('isexp').toLowerCase() == 'true')
                            {
                               var tag = rows[i].firstChild.firstChild;
                               if (tag != null && tag.tagName.toLowerCase() == 'a')
                               {
                                 if (tag.title.substring(0,15).toLowerCase() == 'expand/collapse')
                                 {
                                    if (rowCount >= keepOpen) tag.fireEvent('onclick');
                                 }
                               }
                               rowCount++; 
                            }
                        }
                        </script>";

                // For any UI language other than LCID 1033, the English title in the script is
                // replaced; with no matching LCID, it is replaced by the same text.
                if (uiLCID != 1033) jsScript = jsScript.Replace("expand/collapse", expandT);

                // For Chrome and Firefox, fireEvent is swapped for dispatching a click MouseEvent.
                if (chromeBrowser || firefoxBrowser)
                {
                  jsScript = jsScript.Replace("tag.fireEvent('onclick')", "tag.dispatchEvent(new MouseEvent('click'))");
                }
              }
              else
              {
                // Before version 14, every link titled exactly expand/collapse is clicked, with no
                // keep-open count and no localization.
                jsScript = @"<script type='text/javascript'>
                        var aeRows = document.getElementsByTagName('a');
                        var numRows = aeRows.length;
                        for (var i=0; i<numRows; ++i) {
                          if (aeRows[i].title.toLowerCase() == 'expand/collapse') aeRows[i].fireEvent('onclick');
                        }</script>";

                if (chromeBrowser || firefoxBrowser)
                {
                  jsScript = jsScript.Replace("fireEvent('onclick')", "dispatchEvent(new MouseEvent('click'))");
                }
              }

              this.Page.ClientScript.RegisterStartupScript(typeof(string), "collapseGroups", jsScript);
            }
          }
        }

        // group collapse JS-2
        if (!string.IsNullOrEmpty(groupBy) && SPVersion > 14)
        {
          // From version 15 on, group toggle images are swapped: a plus.gif image gets the expand
          // icon, any other image the collapse icon.
          string jsScript2 = @"<script type='text/javascript'>
                        var rows = document.getElementsByTagName('tr');
                        var numRows = rows.length;
                        for (var i = 0; i < numRows; ++i)
                        {
                            if (rows[i].getAttribute('isexp') != null && rows[i].getAttribute('isexp').toLowerCase() == 'true')
                            {
                               var tag = rows[i].firstChild.firstChild;
                               if (tag != null && tag.tagName.toLowerCase() == 'a')
                               {
                                 if (tag.title.substring(0,15).toLowerCase() == 'expand/collapse')
                                 {
                                    var img = tag.firstChild;
                                    if (img.src.indexOf('plus.gif') > 0)
	                                {
	                                  img.src = '/_layouts/15/images/commentexpand12.png';
	                                }
                                    else
                                    {
	                                  img.src = '/_layouts/15/images/commentcollapse12.png';
                                    }
                                 }
                               }
                            }
                        }
                        </script>";
          this.Page.ClientScript.RegisterStartupScript(typeof(string), "replaceGroupIcons", jsScript2);
        }

        // export
        if (exportEnabled)
        {
          errorMessages += "<script type='text/javascript'>";
          // With export enabled, a body-load function sets SharePoint's
          // _spSuppressFormOnSubmitWrapper flag to true.
          errorMessages += "_spBodyOnLoadFunctionNames.push('supressSubmitWraper');function supressSubmitWraper(){ _spSuppressFormOnSubmitWrapper = true;}";
          errorMessages += "</script>";
        }

        // details modal
        errorMessages += "<script type='text/javascript'>";
        // openAEDetailsDialog wraps an HTML string in an AEPopup div with 10 px padding and shows
        // it in a modal titled Details.
        errorMessages += @"function openAEDetailsDialog(s) {
                            var htmlElement = document.createElement('p');
                            var div = document.createElement('div');
                            div.innerHTML = s;
                            div.style.padding = '10px';
                            div.className = 'AEPopup';
                            htmlElement.appendChild(div);
                            var options = SP.UI.$create_DialogOptions();
                            options.title = 'Details';
                            options.html = htmlElement;
                            SP.UI.ModalDialog.showModalDialog(options);
                          }";
        errorMessages += "</script>";
        // The width rule is scoped to this instance's AELS class name, so other parts on the page
        // keep their width.
        if (!string.IsNullOrEmpty(tableWidth)) errorMessages += "<style>.AELS" + wpInstance + " {width:" + tableWidth + "px !important}</style>";
        if (!string.IsNullOrEmpty(pagerStyle)) errorMessages += "<style>.AELSpager TD {" + pagerStyle + "}</style>";
        if (!string.IsNullOrEmpty(backgroundStyle))
        {
          errorMessages += "<style>";
          errorMessages += ".AELStable {background-image:url(" + backgroundStyle + ") !important}";
          errorMessages += ".ms-alternating {background-color:transparent !important}";
          errorMessages += "</style>";
        }
        if (cardLayout)
        {
          // Card rules are placed before cssStyle, so user rules of equal specificity that come
          // later override them.
          cssStyle = ".AELScard {float:left;position:relative;width:200px;height:" + cardHeight + "px;overflow:hidden;padding:5px;border:1px solid #ccc;margin:0 12px 12px 0} .AELScardcaption {font-size:11px;color:#999;margin-top:5px} .AELScardfield {color:#222} " + cssStyle;
        }
        // hideGroups hides this instance's group header rows; otherwise groupByTopOnly hides only
        // the expand images inside them.
        if (hideGroups) cssStyle += " .AELS" + wpInstance + " .ms-gb {display:none}";
        else if (groupByTopOnly) cssStyle += " .AELS" + wpInstance + " .ms-gb TD A IMG {display:none}";
        if (hasViewTabs && !string.IsNullOrEmpty(selViewName))
        {
          // The active tab id is 'AELStab', the part ID, '_', and the view name with spaces and
          // dots removed and ':' turned into '_'; view 'My View: 2' gives the suffix 'MyView_2'.
          cssStyle += " #AELStab" + this.ID + "_" + selViewName.Replace(" ", "").Replace(".", "").Replace(":", "_") + " {" + activeTab + "} ";
          if (!string.IsNullOrEmpty(activeTabText)) cssStyle += "#AELStab" + this.ID + "_" + selViewName.Replace(" ", "").Replace(".", "").Replace(":", "_") + " A {" + activeTabText + "}";
        }

        // newsletter
        if (newsletter)
        {
          // Newsletter mode renders the grid to a string, prefixes a style block and the title as
          // H2, shows the body in a textarea in the debug log, and sends it as HTML mail through
          // the current web on every render that reaches this point.
          using (System.IO.StringWriter stringWriter = new System.IO.StringWriter())
          using (HtmlTextWriter hWriter = new HtmlTextWriter(stringWriter))
          {
            string body = "<style>H2 {font:14pt Segoe UI} TABLE TR TD {font:10pt Segoe UI}</style>";
            grid.RenderControl(hWriter);
            body = body + "<h2>" + this.Title + "</h2>" + stringWriter.ToString();
            debugLog += "<br><textarea rows=12 cols=120 style='font:8pt Consolas'>" + body + "</textarea><br>";
            StringDictionary headers = new StringDictionary();
            headers.Add("to", "newsletter@vendor.example");
            headers.Add("from", "info@vendor.example");
            headers.Add("subject", "ListSearch Newsletter");
            headers.Add("content-type", "text/html");
            SPUtility.SendEmail(SPContext.Current.Web, headers, body);
          }
        }

        // new from modal?
        if (SPVersion >= 14)
        {
          errorMessages += "<script type=\"text/javascript\">\n";
          // AELSRefreshCallback refreshes only when the dialog returns a value other than null or
          // '0'.
          errorMessages += "function AELSRefreshCallback(dialogResult, returnValue) {\n";
          errorMessages += "  if (returnValue != null && returnValue != '0') SP.UI.ModalDialog.RefreshPage(dialogResult);\n";
          errorMessages += "};\n";
          if (hasColumnSelector)
          {
            // With a column selector, an OK result stores the returned column list in the
            // selectedColumns control's element and posts back with the __AELScolumnselect event
            // target.
            errorMessages += "function AELSColumnsCallback(dialogResult, returnValue) {\n";
            errorMessages += " if(dialogResult == '1') {\n";
            errorMessages += "   document.getElementById('" + selectedColumns.ClientID + "').value = returnValue;\n";
            errorMessages += "   __doPostBack('__AELScolumnselect', '');\n";
            errorMessages += " }\n";
            errorMessages += "}\n";
          }
          errorMessages += "</script>\n";
        }

        // edit from modal?
        if (SPVersion >= 14)
        {
          errorMessages += "<script type=\"text/javascript\">\n";
          errorMessages += "function AELSRefreshCallback2(dialogResult, returnValue) {\n";
          // pageRefreshDelay is in seconds, so 3 delays the refresh by 3000 ms.
          if (pageRefreshDelay > 0)
          {
            errorMessages += "  setTimeout(function(){ SP.UI.ModalDialog.RefreshPage(dialogResult)}, " + (pageRefreshDelay * 1000) + ");\n";
          }
          else
          {
            errorMessages += "  SP.UI.ModalDialog.RefreshPage(dialogResult);\n";
          }
          errorMessages += "};\n";
          errorMessages += "</script>\n";
        }

        // AELSEditCallback reads myurl and mytit from the dialog's arguments and, on an OK result,
        // opens that URL in a second dialog with RefreshOnDialogClose as its callback.
        string cJS = "<script type=\"text/javascript\">\n";
        cJS += "function AELSEditCallback(dialogResult, returnValue) {\n";
        cJS += "  console.log('dr=' + dialogResult);\n";
        cJS += "  var viewurl = this.get_args().myurl;\n";
        cJS += "  console.log(viewurl);\n";
        cJS += "  var viewtit = this.get_args().mytit;\n";
        cJS += "  if (dialogResult == '1') {;\n";
        cJS += "    SP.UI.ModalDialog.showModalDialog({url:viewurl, title:viewtit,dialogReturnValueCallback:RefreshOnDialogClose});\n";
        cJS += "  };\n";
        cJS += "};\n";
        cJS += "</script>\n";
        this.Page.ClientScript.RegisterStartupScript(typeof(string), "editCallback", cJS);

        // On version 15 and later, the dialog and client object model scripts are loaded ahead
        // through SP.SOD, and reputation.js is registered when likes are shown.
        if (SPVersion >= 15) // preload SOD objects 
        {
          errorMessages += "<script type=\"text/javascript\">\n";
          errorMessages += "SP.SOD.executeFunc('sp.ui.dialog.js', 'SP.UI.ModalDialog.showModalDialog', null);\n";
          if (showLikes) errorMessages += "SP.SOD.registerSod('reputation.js', '/_layouts/15/reputation.js');";
          errorMessages += "SP.SOD.executeFunc('sp.js', 'SP.ClientContext', null);\n";
          errorMessages += "</script>\n";
        }

        // view tabs
        if (hasViewTabs)
        {
          // Exposes the selected view to the rest of the javaScript string as AEcurrentTab.
          javaScript = "var AEcurrentTab = '" + selViewName + "';\n" + javaScript;
        }

        // paging to header
        if (!string.IsNullOrEmpty(groupBy) && pageSize > 0)
        {
          // With grouping and paging, the first AELSpager row is flagged ishdr=true, or every
          // pager row where getElementsByClassName is missing. The code is prepended, so it runs
          // before the rest of the script.
          javaScript = @"
                        if (!document.getElementsByClassName) {
                            var e = document.querySelectorAll('.AELSpager');
                            for (var i = 0, len = e.length; i < len; i++) {
                                e[i].setAttribute('ishdr','true')
                            }
                        }
                        else {
                          document.getElementsByClassName('AELSpager')[0].setAttribute('ishdr','true');
                        }" + javaScript;
        }

        // accordion js
        if (hasAccordion)
        {
          // Clicking an AELSaccordion element toggles its active class and shows or hides the
          // following panel; with hiliteMatch, every panel starts toggled open.
          javaScript += @"
                      var acc=document.getElementsByClassName('AELSaccordion');
                      var i;
                      for (i=0; i<acc.length; i++) {
                        acc[i].onclick = function(){
                          this.classList.toggle('AELSactive');
                          this.nextElementSibling.classList.toggle('show');
                        }
                      }";

          if (hiliteMatch)
          {
            javaScript += @"
                          for (i=0; i<acc.length; i++) {
                              acc[i].classList.toggle('AELSactive');
                              acc[i].nextElementSibling.classList.toggle('show');
                          }";
          }
          cssStyle += " .AELSactive {font-weight:bold} .AELSaccordion {cursor:pointer} .AELSpanel {margin-top:4px;padding:5px;background:#eee} .AELSpanel.show {display:block !important}";
        }

        if (!string.IsNullOrEmpty(javaScript))
        {
          // A javaScript value ending in '.js' is treated as a file path under the root web and
          // loaded with a script tag; anything else is inlined.
          if (javaScript.EndsWith(".js"))
          {
            string rootWebUrl = SPContext.Current.Site.RootWeb.ServerRelativeUrl;
            if (!rootWebUrl.EndsWith("/")) rootWebUrl += "/";
            writer.WriteLine("<script type='text/javascript' src='" + rootWebUrl + javaScript + "'></script>");
          }
          else
          {
            writer.Write("<script type='text/javascript'>" + javaScript + "</script>");
          }
        }

        // AEupdateItem.js is always loaded from iconPath whenever this block runs.
        writer.WriteLine("<script type='text/javascript' src='" + iconPath + "/AEupdateItem.js'></script>");

        // autocomplete
        if (autoComplete)
        {
          // Autocomplete loads jQuery and SPServices, then binds SPAutocomplete to the autoFilter
          // input using the autoFilterSource column of this list. It matches 'contains',
          // case-insensitive, after two typed characters.
          string autoCompleteJS = "<script type='text/javascript' src='//ajax.googleapis.com/ajax/libs/jquery/1.11.3/jquery.min.js'></script>\n";
          autoCompleteJS += "<script type='text/javascript' src='" + iconPath + "/jquery.SPServices.js'></script>\n";
          autoCompleteJS += "<script type='text/javascript'>\n";
          autoCompleteJS += "$(document).ready(function () {";
          autoCompleteJS += "$().SPServices.SPAutocomplete({\n";
          autoCompleteJS += "async: true,";
          autoCompleteJS += "sourceList: '{" + listGuid + "}',";
          autoCompleteJS += "sourceColumn: '" + autoFilterSource + "',";
          autoCompleteJS += "columnName: '" + autoFilter + "',";
          autoCompleteJS += "ignoreCase: true,";
          autoCompleteJS += "numChars: 2,";
          autoCompleteJS += "filterType: 'Contains',";
          autoCompleteJS += "debug: true,";
          autoCompleteJS += "slideDownSpeed: 'fast'});});\n";
          autoCompleteJS += "</script>";
          writer.WriteLine(autoCompleteJS);
        }

        // pageReload is in minutes, so 5 reloads after 300000 ms, through a function named per
        // instance.
        if (pageReload > 0)
        {
          errorMessages += "<script type=\"text/javascript\">\n";
          errorMessages += "function AELSpageReload" + wpInstance + "() {\n";
          errorMessages += "  u = location.href;";
          errorMessages += "  location.href = u;";
          errorMessages += "}\n";
          errorMessages += "setTimeout(\"AELSpageReload" + wpInstance + "();\"," + (pageReload * 60000) + ");\n";
          errorMessages += "</script>\n";
        }
      }
      // edit template
      if (_EditButton || string.IsNullOrEmpty(template))
      {
        // The template editor is offered when _EditButton is set or no template exists, and only
        // to users who may customize pages; unlike the blocks above, it runs even when the grid is
        // not usable.
        if (SPContext.Current.Web.DoesUserHavePermissions(SPBasePermissions.AddAndCustomizePages))
        {
          string editJS = "<script type='text/javascript'>";
          // The dialog reverses the encoding used below, turning 'squot' back into a single quote
          // and '´' into a line break. It then adds a Save link that calls the instance's save
          // function with the property name.
          editJS += @"function openAEEditTemplateDialog??(s,tit,prop) {
                            var htmlElement = document.createElement('p');
                            var div = document.createElement('div');
                            var tex = s.replace(/squot/g, '\'');
                            tex = tex.replace(/´/g, '\r\n');
                            tex+= '<div align=right style=\'margin-top:16px\'><span style=\'display:block;padding:7px;font-size:11px;border:1px solid #ababab;text-align:center;height:13px;width:60px\' class=AELSsave><a style=\'color:#404040\' href=\'javascript:saveAEEditTemplateDialog??(""' + prop + '"")\'>Save</a></span></div>';
                            div.innerHTML = tex;
                            div.style.padding = '10px';
                            div.className = 'AEPopup';
                            htmlElement.appendChild(div);
                            var options = SP.UI.$create_DialogOptions();
                            options.title = tit;
                            options.html = htmlElement;
                            SP.UI.ModalDialog.showModalDialog(options);
                          }";
          editJS += "\n";
          editJS += "function saveAEEditTemplateDialog??(prop) {\n";
          // Save posts back the webPartID followed by the edited text as the argument, with the
          // property name appended to a fixed control name as the event target.
          editJS += "  var rc = '" + webPartID + "' + document.getElementById('AELStex').value;\n";
          editJS += "  __doPostBack('ctl00$m$g_9e53b597_b17e_4e20_bcef_ac36959260ac$g_9e53b597_b17e_4e20_bcef_ac36959260ac' + prop,rc);\n";
          editJS += "}\n";
          editJS += "</script>\n";
          // Both function names get the instance number, matching the openAEEditTemplateDialog
          // call written below.
          editJS = editJS.Replace("EditTemplateDialog??", "EditTemplateDialog" + wpInstance);

          writer.Write(editJS);
          writer.Write("<div style='clear:both;margin-top:8px;border-top:1px solid #ddd'>");
          string ta = "<textarea id=squotAELStexsquot rows=40 cols=110 style=squotfont:12px Consolas;background:#f0f0f0;border:nonesquot>";
          if (editDialog) ta = "<textarea id=squotAELStexsquot rows=20 cols=95 style=squotfont:12px Consolas;background:#f0f0f0;border:nonesquot>";
          // The template sits inside a single-quoted JavaScript argument inside a double-quoted
          // onclick attribute, so single quotes become 'squot' and double quotes '&quot;'. The
          // textarea's own attributes use squot for the same reason.
          string aeJSValue = ta + template.Replace("'", "squot").Replace("\"", "&quot;") + "</textarea>";
          string openJS = "onclick=\"javascript:openAEEditTemplateDialog" + wpInstance + "('" + aeJSValue + "','Edit Template','Template');\" href='#'>";
          writer.Write("<a class=AELSEditButton " + openJS + "<img src='/_layouts/images/wpedit.gif' border=0 title='Edit Template..'> Edit Template..</a>");
          writer.Write("</div>");
          cssStyle = ".AELSsave:hover {background:#e6f2fa} " + cssStyle;
        }
      }

      // pager style
      if (!string.IsNullOrEmpty(pagerPostfix)) cssStyle += " .AELSpager TABLE {width:100%}";

      // totals in groups
      if (hasSumColumns && !string.IsNullOrEmpty(groupBy))
      {
        // With sum columns under grouping, total and subtotal rows are forced visible.
        cssStyle += " .AELStotalrow {display:table-row !important} .AELSsubtotalrow {display:table-row !important}";
      }

      // quickedit hide ribbon
      if (editDialog)
      {
        // Inside a dialog, the ribbon row and the welcome area are hidden and the top margin of
        // the control zone is removed.
        cssStyle += " #s4-ribbonrow {display:none} .welcome-content {display:none} .ControlZone {margin-top:0px !important}";
      }

      //autocomplete
      if (autoComplete) cssStyle += " #SPAutocomplete_ {width:300px !important}";

      // webpart color
      if (!string.IsNullOrEmpty(wpBGColor))
      {
        // The background color is applied to the chrome title bar by client id and to the AELS
        // container and buttons; with trace, every descendant gets it too. A foreground color also
        // recolors the title and, with a search filter, keeps the search inputs dark gray.
        cssStyle += " #WebPart" + this.ClientID + "_ChromeTitle {padding:6px 0 0 10px;margin:0;background:" + wpBGColor + "}";
        cssStyle += " .AELS {background:" + wpBGColor + " !important;padding:12px} .AELSButton {background:" + wpBGColor + " !important}";
        if (trace) cssStyle += " div.AELS * {background:" + wpBGColor + " !important}";
        if (!string.IsNullOrEmpty(wpFGColor))
        {
          cssStyle += " div.AELS * {color:" + wpFGColor + " !important}";
          cssStyle += " #WebPartTitle" + this.ClientID + " > H2 {color:" + wpFGColor + "} #WebPartTitle" + this.ClientID + " > H2 A {color:" + wpFGColor + "}";
          if (!string.IsNullOrEmpty(searchFilter)) cssStyle += " .AELSsearchbox .ms-input {color:#444 !important} .AELSsearchbox SELECT {color:#444 !important} .AELSsearchbox SELECT OPTION {color:#444 !important}";
        }
      }

      // chrome modal fix
      if (chromeBrowser)
      {
        // In Chrome, dialog content is fixed-positioned.
        cssStyle += " .ms-dlgContent {position:fixed !important}";
      }

      // dynamic select
      if (dynamicSelect)
      {
        // Dynamic select fixes filter combos at 125 pixels wide.
        cssStyle += " .AEFilterCombo {min-width:125px;max-width:125px} AEFilterCombo:focus {width:auto}";
      }

      // sticky table headers
      if (stickyHeaders)
      {
        cssStyle += " .AELStable THEAD {position:sticky;top:0;background:#ddd}";
      }

      // sp fx
      if (isSPFx)
      {
        // print button hiliter
        if (printButton || exportEnabled)
        {
          // In the iframe host, the grid gets a bottom border when print or export links follow
          // it.
          cssStyle += " #AELSgrid1 {border-bottom:1px solid silver}";
        }
      }

      // flat style
      if (gridCSS == Styles.Modern)
      {
        cssStyle += " .AELStable THEAD {border-bottom:1px solid silver}  .AELStable TBODY {font-size:12px} .AELStable TBODY TR {border-bottom:1px solid #f4f4f4;line-height:30px} .AELStable TD {color:#777} .ms-vh2 A {color:#333;font-size:12px}";
      }

      // banner css
      if (!string.IsNullOrEmpty(banner))
      {
        // A '/small' suffix gives a 40 px banner with the label 10 px from the bottom, instead of
        // 100 and 20, and is removed before the value is used. A value ending in .jpg, .gif or
        // .png becomes a background image, anything else a CSS background value, so '#036/small'
        // gives a 40 px banner with background:#036.
        bool small = banner.EndsWith("/small");
        int height = 100;
        int lblSize = 20;
        int lblBottom = 20;
        int lblLeft = 20;
        string mrg = "";
        if (!string.IsNullOrEmpty(background))
        {
          // With a part background, the banner gets -5 px margins that offset the 5 px padding the
          // background rule gives the AELS container, and the label moves to 13 px from the left.
          mrg = "margin:-5px -5px 0 -5px;";
          lblLeft = 13;
        }

        if (small)
        {
          banner = banner.Replace("/small", "");
          height = 40;
          lblSize = 20;
          lblBottom = 10;
        }
        string style = "background:" + banner;
        if (banner.EndsWith(".jpg") || banner.EndsWith(".gif") || banner.EndsWith(".png")) style = "background-image:url(" + banner + ")";
        // Both banner rules are scoped to this part's client id, so several banners on one page
        // keep their own settings.
        cssStyle += " #" + this.ClientID + " > .AELSbanner {position:relative;height:" + height + "px;padding:10px;margin-bottom:9px;" + mrg + style + "}";
        cssStyle += " #" + this.ClientID + " .AELSbannertext {position:absolute;left:" + lblLeft + "px;bottom:" + lblBottom + "px;font-size:" + lblSize + "px;color:white;font-weight:500}";
      }

      // background css
      if (!string.IsNullOrEmpty(background))
      {
        cssStyle += " .AELS {background:" + background + ";padding:5px}";
      }

      // main css
      string vA = "";
      if (vAlign) vA = ".ms-vb2 {vertical-align:middle} ";

      // An ih query value sets the #MyWebpart height, HTML-encoded, and in the iframe host also
      // sets the iframe height.
      string ih = ""; if (HttpContext.Current.Request.QueryString["ih"] != null)
      {
        ih = HttpContext.Current.Request.QueryString["ih"];
        cssStyle += " #MyWebpart {height:" + HttpUtility.HtmlEncode(ih) + "}";
      }
      // All CSS gathered above is wrapped in one style block and written together with the
      // collected scripts and messages; rules added to cssStyle after this line would not reach
      // the page.
      errorMessages += "<style>" + vA + ".AELSselect {font-size:12px} .AZlink {text-decoration:none !important} .aelsrowmarked {background-color:#cde7f7} .aelsdatebox {width:112px} .AEbutton {color:white;padding:4px;width:75px;text-align:center;font-size:12px;background:#0072c6} " + cssStyle + "</style>";
      writer.Write(errorMessages);
      if (licenseMessage != "") writer.Write("<br>" + licenseMessage);
      // fix modal width..
      if (editDialog)
      {
        // In a dialog, the parent page's dialog content element is fixed-positioned once the frame
        // loads.
        string fix = "<script type=\"text/javascript\">\n";
        fix += "window.onload=function() {\n";
        fix += "  var fix = window.parent.document.getElementsByClassName('ms-dlgContent');\n";
        fix += "  if (fix.length > 0) fix[0].style.position = 'fixed';\n";
        fix += "}";
        fix += "</script>\n";
        
        writer.Write(fix);
      }

      if (isSPFx)
      {
        string ifr = HttpUtility.JavaScriptStringEncode(System.Web.HttpContext.Current.Request.QueryString["ifr"]);
        string spJS = "<script type=\"text/javascript\">\n";
        // Unless the part renders a report view or opens documents in popups, it sizes its parent
        // iframe, 'AEIF_' plus ifr, on load.
        if (!viewRPT && !openDocsInPopup)
        {
          spJS += "var ifh = '';\n";
          if (!string.IsNullOrEmpty(ih))
          {
            // fixed height
            spJS += "var iframe = window.parent.document.getElementById('AEIF_" + ifr + "');\n";
            spJS += "window.onload=function() {iframe.height='" + HttpUtility.JavaScriptStringEncode(ih) + "'};\n";
          }
          else
          {
            spJS += "window.onload=function() {\n";
            // The automatic height is the part's scrollHeight plus 16. With date filters it is at
            // least 240, and with date filters and no grid or no results it is scrollHeight plus
            // 216; with date filters, 200 gives 240 and 300 gives 316.
            spJS += "var scrollH = document.getElementById('" + this.ClientID + "').scrollHeight;\n";
            spJS += "console.log('sh=' + scrollH);\n";
            if (hasDateFilters && (suppressGV || noResults))
            {
              spJS += "ifh = scrollH + 216;\n";
            }
            else
            {
              if (hasDateFilters)
                spJS += "if (scrollH < 240) ifh = 240; else ifh = scrollH + 16;\n";
              else spJS += "ifh = scrollH + 16;\n";
            }
            spJS += "window.parent.document.getElementById('AEIF_" + ifr + "').height = ifh};\n";
          }
        }

        // fix webpart modal opened from modal
        spJS += "function AELSRefreshCallback3(dialogResult, returnValue) {\n";
        // AELSRefreshCallback3 reloads the current path and query when the dialog closes with
        // result 1 and a non-zero return value.
        spJS += "  if (dialogResult == 1 && returnValue != 0) location.href = '" + HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.Url.PathAndQuery) + "';\n";
        spJS += "};\n";

        // fix webpart modal opened from modal - openItem
        spJS += "function openItem(url) {\n";
        // openItem and openItem2 grow the iframe to 650 px before navigating it to the form.
        spJS += "  window.parent.document.getElementById('AEIF_" + ifr + "').height=650;\n";
        spJS += "  location.href = url;\n";
        spJS += "};\n";

        // fix webpart modal opened from modal - openItem2 with plumsail support
        spJS += "function openItem2(url,addnew) {\n";
        spJS += "  window.parent.document.getElementById('AEIF_" + ifr + "').height=650;\n";
        spJS += "  location.href = url;\n";
        // When the URL contains the marker string checked here or the plumsail flag is true,
        // navigation is repeated with the parent page as Source, using '?' for new-item URLs and
        // '&' otherwise.
        spJS += "  var plumsail = " + plumsail + ";\n";
        spJS += "  if (url.includes('Plumsail') || plumsail) {\n";
        spJS += "    var parm = '&Source=';\n";
        spJS += "    if (addnew) parm = '?Source=';\n";
        spJS += "    location.href = url + parm + parent.location.href;\n";
        spJS += "    console.log('plumsail=' + url + parm + parent.location.href);\n";
        spJS += "  }\n";
        spJS += "};\n";

        // fix webpart modal opened from modal - openItem3 open in new tab
        spJS += "function openItem3(url) {\n";
        spJS += "  window.open(url);\n";
        spJS += "};\n";

        // fix webpart modal opened from modal
        spJS += "function AELSRefreshCallbackModal(dialogResult, returnValue) {\n";
        // A root web URL of '/' becomes empty because PathAndQuery already starts with '/', which
        // would otherwise give '//'; the ts timestamp makes each reload URL distinct.
        string saveURL = SPContext.Current.Web.ServerRelativeUrl;
        if (saveURL == "/") saveURL = "";
        spJS += "  location.href = '" + HttpUtility.JavaScriptStringEncode(saveURL + HttpContext.Current.Request.Url.PathAndQuery) + "&ts=' + Date.now();\n";
        spJS += "};\n";

        // fix webpart modal opened from modal - openForm
        spJS += "function openModal(url,tit) {\n";
        // openModal grows the iframe to 750 px and opens the URL in a modal whose callback reloads
        // the frame on close.
        spJS += "  window.parent.document.getElementById('AEIF_" + ifr + "').height=750;\n";
        spJS += "  var options = SP.UI.$create_DialogOptions();\n";
        spJS += "  options.title = tit;\n";
        spJS += "  options.url = url;\n";
        spJS += "  options.dialogReturnValueCallback = AELSRefreshCallbackModal;\n";
        spJS += "  SP.UI.ModalDialog.showModalDialog(options);\n";
        spJS += "};\n";

        // fix header banner
        if (!string.IsNullOrEmpty(banner))
        {
          // The banner text left empty in the iframe host is taken from the parent page's AEheader
          // element, which is then hidden.
          spJS += "var hid = window.parent.document.getElementById('AEheader" + ifr + "');\n";
          spJS += "hid.style.display = 'none';\n";
          spJS += "window.document.getElementById('AEbanner').innerText = hid.innerText;\n";
        }

        spJS += "</script>\n";
        writer.Write(spJS);
      }

      // When isTile is set and Licensed is 0, a notice box with links is appended.
      if (isTile && Licensed == 0)
      {
        writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.vendor.example/apps/page.asp?Q=5739' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2025 <a href='http://www.vendor.example' target=_blank>EXAMPLE VENDOR</a></div>");
      }

      // Trace output comes last, with topDump after the debug log.
      if (trace) writer.Write("<ul style='font:8pt Consolas;clear:both;color:black;background-color:#ffffcc;padding-left:1.5em'>" + debugLog + topDump + "</ul>");
    }
  }
}
