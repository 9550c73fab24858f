/*
 * Builds every child control of the list search web part for the current request and fills the
 * instance fields that binding, rendering and event handling read later. Settings come from web
 * part properties, many of which a query-string parameter can override, from web.config app
 * settings, and from a '|'-separated options string parsed into many fields. The column template
 * is then split into parallel per-column arrays. The header text box, A–Z buttons, view combo or
 * tabs, search filters and, unless suppressed, the data source and grid are added to Controls in
 * display order. On postback, the event target and argument decide whether the grid is suppressed,
 * a template edit is saved or a row selection kept, and data may be prefetched at the end.
 */
namespace AEListSearchWebpart
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using Microsoft.SharePoint.WebControls;
    using System;
    using System.Collections;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Web;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.WebControls.WebParts;

    public partial class AEListSearch : WebPart, Microsoft.SharePoint.WebPartPages.ITransformableFilterValues
    {
        /// <summary>
        /// Runs the whole setup inside one try block. An exception at any step abandons the
        /// remaining steps but not the page: its message goes to errorMessages and its stack trace
        /// to debugLog. The stylesheet registrations after the try still run in that case. Every
        /// early return inside the try skips them, and disabled, hidden and audience-excluded
        /// instances all leave through such returns before adding any control.
        /// </summary>
        protected override void CreateChildControls()
        {
            try
            {
                // An instance is switched off either for the whole page with AEdisabled=1 in the
                // query string or individually by a title ending in "/disabled". The check runs
                // before base.CreateChildControls and before the instance counter moves, so a
                // disabled instance adds no controls and takes no instance number.
                isDisabled = (this.Page.Request.QueryString["AEdisabled"] == "1") || this.Title.EndsWith("/disabled");
                if (isDisabled)
                {
                    return;
                }
                // debugLog collects HTML list-item fragments for the trace output. Many entries
                // below are appended only when trace is on, but this one, the page parameters, the
                // version and locale lines and every parsed option are appended whatever the trace
                // setting.
                debugLog = debugLog + "<li><b>CREATECHILDCONTROLS</b><li>" + DateTime.Now;
                base.CreateChildControls();
                // The counter moves once per enabled instance, and the modulo keeps the instance
                // number below 1000. For example, a counter of 1234 gives instance 234 and the
                // print container id AELSgrid234, while counters 1 and 1001 both give instance 1.
                AEListSearchInstanceCounter++;
                wpInstance = AEListSearchInstanceCounter % 1000;
                printContainer = "AELSgrid" + wpInstance;
                // Appends the instance number to whatever ratingID already holds rather than
                // replacing it, so the rating id differs between instances on the page.
                ratingID = ratingID + AEListSearchInstanceCounter % 1000;
                // webPartID prefixes the server control ID. It is the stem for child IDs such as
                // the filter text boxes and combos, and it is the prefix a postback argument must
                // carry to be handled as a template update for this instance.
                webPartID = "AELS" + this.ID;
                // A wp parameter in the query string marks tile mode, which later forces links to
                // open with target=_blank just as the link target setting does.
                isTile = HttpContext.Current.Request.QueryString["wp"] != null;
                // A non-empty ifr parameter sets isSPFx. In that mode trace level 1 is promoted
                // below, and the view parameter may replace the configured view list.
                isSPFx = !string.IsNullOrEmpty(this.Page.Request.QueryString["ifr"]);
                linkTarget = _LinkTarget;
                // The query string can only switch the new-window link target on; when the
                // parameter is absent or has any other value, the property value stays.
                if (HttpContext.Current.Request.QueryString["linktarget"] == "1")
                {
                    linkTarget = true;
                }
                // aetrace both enables tracing and sets a level. Convert.ToInt32 throws on
                // non-numeric text, which lands in the outer catch and stops all control creation.
                // In isSPFx mode level 1 becomes 9999. Any level below 2, such as 0 or a plain 1
                // outside that mode, returns at once, leaving only the trace flag set and building
                // no controls.
                if (HttpContext.Current.Request.QueryString["aetrace"] != null)
                {
                    aetrace = Convert.ToInt32(HttpContext.Current.Request.QueryString["aetrace"]);
                    trace = true;
                    if ((isSPFx) && (aetrace == 1))
                    {
                        aetrace = 9999;
                    }
                    if (aetrace < 2)
                    {
                        return;
                    }
                }
                // pageURL keeps path and query, and pageUrlNoParams starts as the same string
                // before it is cut at the first '?' below, so /site/page.aspx?x=1 becomes
                // /site/page.aspx.
                pageURL = HttpContext.Current.Request.Url.PathAndQuery;
                pageUrlNoParams = pageURL;
                // The folder parameter name includes the control ID, so several instances on one
                // page each read their own folder from the URL; a part with ID g_1 reads
                // AELSfolderg_1.
                qsFolderParam = "AELSfolder" + this.ID;
                qsFolder = HttpContext.Current.Request.QueryString[qsFolderParam];
                if (pageURL.Contains("?"))
                {
                    // A failure while splitting the query is logged, and pageUrlNoParams and
                    // pageParams keep whatever values they had reached.
                    try
                    {
                        int qsp = (pageURL.IndexOf("?"));
                        pageUrlNoParams = pageUrlNoParams.Remove(qsp);
                        if (string.IsNullOrEmpty(qsFolder))
                        {
                            // preserve all querystring params if no folder provided in URL
                            pageParams = "&" + pageURL.Substring(qsp + 1);
                        } else
                        {
                            // With a folder in the URL, pageParams keeps everything from the first
                            // '&' onwards and so drops whichever parameter comes first. For
                            // example, ?AELSfolderX=Docs&view=2 gives "&view=2". When the query
                            // has no '&' at all, pageParams keeps its previous value.
                            qsp = pageURL.IndexOf("&");
                            if (qsp > 0)
                            {
                                pageParams = pageURL.Substring(qsp);
                            }
                        }
                        debugLog = debugLog + "<li>PageParams=" + pageParams;
                    }
                    catch (Exception e)
                    {
                        debugLog = debugLog + "<li>PageURL Error: " + e.Message + "<br>" + e.StackTrace;
                    }
                }
                // Reads the farm build version. SPModern is set only for major version 16 or
                // higher combined with a build number above 10000, while the other checks in this
                // method compare the major version alone against several thresholds.
                SPVersion = SPFarm.Local.BuildVersion.Major;
                SPBuild = SPFarm.Local.BuildVersion.Build;
                SPModern = (SPVersion >= 16) && (SPBuild > 10000);
                debugLog = debugLog + "<li>Version=" + version;
                // The UI culture LCID selects localized resource strings through lcid and, on
                // older versions, the culture folder of the new-item image. Number formatting
                // follows CurrentCulture instead, whose currency decimal separator is kept in
                // decimalSeparator.
                currentLCID = CultureInfo.CurrentUICulture.LCID;
                debugLog = debugLog + "<li>Postback=" + this.Page.IsPostBack;
                debugLog = debugLog + "<li>Current Locale=" + currentLCID + "|" + CultureInfo.CurrentUICulture.Name;
                decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator;
                debugLog = debugLog + "<li>DecimalSeparator=" + decimalSeparator;
                // lcid is unsigned because SPUtility.GetLocalizedString takes its language
                // argument as a uint.
                lcid = Convert.ToUInt32(currentLCID);
                // Versions above 15 get a sprite-based new-document marker, older ones an image
                // from the culture folder under layouts; for LCID 1033 that is
                // /_layouts/1033/images/new.gif. The newflag option, parsed later, replaces either
                // choice.
                if (SPVersion > 15)
                {
                    newFlag = "<span class='ms-newdocument-iconouter'><img class='ms-newdocument-icon' src='/_layouts/15/images/spcommon.png?rev=40' alt='new' title='new'></span>";
                } else
                {
                    newFlag = "<img src='/_layouts/" + currentLCID + "/images/new.gif' alt='New' title='New' class='ms-newgif' />";
                }
                // Physical path of the layouts folder. Its parent directory is used later to find
                // the Features folder that holds the combo include files.
                layoutsPath = HttpContext.Current.Server.MapPath("~\\_layouts");
                if (trace)
                {
                    debugLog = debugLog + "<li>Layouts=" + layoutsPath;
                }
                // Runs before the options string is parsed, so it reflects the logging value in
                // effect before any log option is applied.
                if (logging)
                {
                    LogEvent("START LOGGING..");
                }
                // From major version 15 on, images and layouts resolve under /_layouts/15/. For
                // older versions only imagePath changes, and layouts keeps its initial value,
                // which the stylesheet path at the end also uses.
                if (SPVersion >= 15)
                {
                    imagePath = "/_layouts/15/images/";
                    layouts = "/_layouts/15/";
                }
                else
                {
                    imagePath = "/_layouts/images/";
                }
                // addnewitem=1 turns the add-new-item link on, addnewitem=tab turns it on and also
                // sets addNewItemTab, and any other value leaves the property value.
                addNewItem = _AddNewItem;
                if (Page.Request.QueryString["addnewitem"] == "1")
                {
                    addNewItem = true;
                }
                else if (Page.Request.QueryString["addnewitem"] == "tab")
                {
                    addNewItem = true;
                    addNewItemTab = true;
                }
                // These locals hold defaults for settings used only in this method. The options
                // switch below overwrites them, and the filter layout and grid setup read them
                // afterwards.
                bool disableSubmitBehavior = false;
                bool postbackCombo = true;
                bool tboxAutopostback = true;
                int repeatColumns = 9;
                bool allowSorting = true;
                string emptyDataText = "";
                string footerDateFormat = "";
                string azSplitCharacter = "";
                string rootView = "";
                string groupIcon = "";
                bool localize = false;
                string pagerMode = "";
                string pagerAlign = "";
                // The pager button texts come from the AELS_PageButtons app setting or default to
                // four ';'-separated texts for first, previous, next and last page; the pager
                // setup indexes all four parts.
                string pagerButtons = System.Configuration.ConfigurationSettings.AppSettings["AELS_PageButtons"];
                if (string.IsNullOrEmpty(pagerButtons))
                {
                    pagerButtons = "<<;<;>;>>";
                }
                bool labelCompare = true;
                string wpClass = "";
                bool useJQuery = false;
                // iconPath is the folder for the part's own images, scripts and styles. The
                // iconpath option can redirect it, and AELikes.js, fabric-icons.css, the sort and
                // pager images and the final stylesheet all resolve against it.
                iconPath = imagePath + "AEListSearchWebpart";
                bool prefetchDS = false;
                string resetButtonClass = "UserButton AELSButton";
                string filterButtonClass = "UserButton AELSButton";
                string refreshButtonClass = "UserButton AELSButton";
                bool boxFilters = false;
                bool noPaging = false;
                string placeHolderFilterText = "";
                bool orLast = false;
                string selectLanguage = "";
                string sortButtonOption = "";
                string sortButton2Option = "";
                string audiences = "";
                bool fetchHeaderText = true;
                // Each of these starts from its property value. showall=0 can only turn showing
                // all items off, while print=1 and export=1 can only turn their features on.
                gridCSS = _GridCSS;
                showAll = _ShowAll;
                if (this.Page.Request.QueryString["showall"] == "0")
                {
                    showAll = false;
                }
                printButton = _PrintButton;
                if (this.Page.Request.QueryString["print"] == "1")
                {
                    printButton = true;
                }
                exportEnabled = _ExportEnabled;
                if (this.Page.Request.QueryString["export"] == "1")
                {
                    exportEnabled = true;
                }
                // A css parameter replaces cssStyle outright, and a css entry in the options
                // string, parsed afterwards, wins over it.
                if (HttpContext.Current.Request.QueryString["css"] != null)
                {
                    cssStyle = HttpContext.Current.Request.QueryString["css"];
                }
                // dyna=1 switches dynamic combos on, and any other value or absence turns them
                // off; a later dynamiccombo option can still set them.
                dynamicSelect =  HttpContext.Current.Request.QueryString["dyna"] == "1";
                headerStyle = _HeaderStyle;
                if (HttpContext.Current.Request.QueryString["headercss"] != null)
                {
                    headerStyle = HttpContext.Current.Request.QueryString["headercss"];
                }
                if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["banner"]))
                {
                    banner = HttpContext.Current.Request.QueryString["banner"];
                }
                // A '|' in the title turns the rest of the title into the banner and wins over the
                // banner parameter: the title "Documents|Latest files" sets the banner "Latest
                // files". The title itself is left unchanged.
                if (this.Title.Contains("|"))
                {
                    int tc = this.Title.IndexOf('|');
                    banner = this.Title.Substring(tc + 1);
                }
                if (!string.IsNullOrEmpty(HttpContext.Current.Request.QueryString["background"]))
                {
                    background = HttpContext.Current.Request.QueryString["background"];
                }
                // AESD_ID replaces idColumn only when it is set. The other app settings are
                // assigned directly and may be null, except that attachmentColumn falls back to
                // "Attachments".
                string idColumnSetting = System.Configuration.ConfigurationSettings.AppSettings["AESD_ID"];
                if (!string.IsNullOrEmpty(idColumnSetting))
                {
                    idColumn = idColumnSetting;
                }
                azSeparator = System.Configuration.ConfigurationSettings.AppSettings["AELS_Separator"];
                string azStyleHover = System.Configuration.ConfigurationSettings.AppSettings["AELS_AZstyleHover"];
                string pagerPosition = System.Configuration.ConfigurationSettings.AppSettings["AELS_PagerPosition"];
                dateFormat = System.Configuration.ConfigurationSettings.AppSettings["AELS_DateFormat"];
                string resetButton = System.Configuration.ConfigurationSettings.AppSettings["AELS_ResetButton"];
                refreshButton = System.Configuration.ConfigurationSettings.AppSettings["AELS_RefreshButton"];
                attachmentColumn = System.Configuration.ConfigurationSettings.AppSettings["AESD_Attachments"];
                if (string.IsNullOrEmpty(attachmentColumn))
                {
                    attachmentColumn = "Attachments";
                }
                // The Folders style gets a default card height of 100 before options are read, so
                // a cardheight option still overrides it.
                if (gridCSS == Styles.Folders)
                {
                    cardHeight = "100";
                }
                // The options string from the property is replaced wholesale by an options query
                // parameter, not merged with it. Because '#' cannot be passed inside a URL query,
                // "[]" stands for '#' there, so "background=[]eee" arrives as "background=#eee".
                string options = _Options;
                if (HttpContext.Current.Request.QueryString["options"] != null)
                {
                    options = HttpContext.Current.Request.QueryString["options"];
                    options = options.Replace("[]", "#");
                }
                // Each '|'-separated entry is "name=value", split at the first '='. Names match
                // case-insensitively, while values keep their case and may themselves contain '='.
                // An entry without '=' gets an empty value, and one starting with '=' matches no
                // case. Unknown names are ignored. When a name repeats, the last entry wins,
                // except tabcss, which appends, and sumcolumns, which adds more columns.
                string[] pair = options.Split('|');
                string option;
                string setting;
                int equalPos;
                for (int o = 0; o < pair.Length; o++)
                {
                    option = pair[o];
                    setting = "";
                    equalPos = option.IndexOf("=");
                    if (equalPos > 0)
                    {
                        setting = option.Substring(equalPos + 1);
                        option = option.Substring(0, equalPos);
                    }
                    switch (option.ToLower())
                    {
                        case "width":
                        {
                            tableWidth = setting;
                            break;
                        }
                        case "pager":
                        {
                            pagerMode = setting;
                            break;
                        }
                        case "pagerbuttons":
                        {
                            pagerButtons = setting;
                            break;
                        }
                        case "pagerstyle":
                        {
                            pagerStyle = setting;
                            break;
                        }
                        case "pagebuttoncount":
                        {
                            // Convert.ToInt32 throws on non-numeric text. Like the other numeric
                            // options (radiocolumns, pagereload, qrcodesize, rowlimit,
                            // refreshdelay, collapse, popwidth, popheight, combimaster), the
                            // exception reaches the outer catch and ends control creation for this
                            // instance.
                            pageButtonCount = Convert.ToInt32(setting);
                            break;
                        }
                        case "pageralign":
                        {
                            pagerAlign = setting;
                            break;
                        }
                        case "breadcrumbstyle":
                        {
                            breadcrumbStyle = setting;
                            break;
                        }
                        case "background":
                        {
                            backgroundStyle = setting;
                            break;
                        }
                        case "useviewitemlimit":
                        {
                            // Only the exact value "1" turns useViewItemLimit on; any other value,
                            // including an empty one, turns it off.
                            useViewItemLimit = setting == "1";
                            break;
                        }
                        case "useofficewebapps":
                        {
                            // "0" turns useOfficeWebApps off, and "2" turns it on and also sets
                            // useWopiFrame. Any other value, including an empty one, turns it on
                            // without useWopiFrame.
                            useOfficeWebApps = setting != "0";
                            useWopiFrame = setting == "2";
                            break;
                        }
                        case "wopiframe":
                        {
                            wopiFrame = setting;
                            break;
                        }
                        case "useimagewidth":
                        {
                            // Only "1" sets imageSize to the " width=" attribute fragment; other
                            // values leave its initial value untouched.
                            if (setting == "1")
                            {
                                imageSize = " width=";
                            }
                            break;
                        }
                        case "css":
                        {
                            cssStyle = setting;
                            break;
                        }
                        case "googlekey":
                        {
                            googleApiKey = setting;
                            break;
                        }
                        case "suppressifempty":
                        {
                            suppressIfEmpty = setting == "1";
                            break;
                        }
                        case "idcolumn":
                        {
                            idColumn = setting;
                            break;
                        }
                        case "openlist":
                        {
                            openList = setting;
                            break;
                        }
                        case "hoverstyle":
                        {
                            azStyleHover = setting;
                            break;
                        }
                        case "azseparator":
                        {
                            azSeparator = setting;
                            break;
                        }
                        case "personphoto":
                        {
                            // "0" turns showPersonPhoto off, "2" turns it on together with
                            // personPhotoOnly, and any other value turns it on without
                            // personPhotoOnly.
                            showPersonPhoto = setting != "0";
                            personPhotoOnly = setting == "2";
                            break;
                        }
                        case "submitbehavior":
                        {
                            disableSubmitBehavior = setting == "1";
                            break;
                        }
                        case "rtl":
                        {
                            rightToLeft = setting;
                            break;
                        }
                        case "folder":
                        {
                            // rootFolder is kept, and it becomes the current folder only when the
                            // URL supplied none. pageParams was already derived from the URL
                            // alone, so a folder set here does not change how the query string was
                            // split.
                            rootFolder = setting;
                            if (string.IsNullOrEmpty(qsFolder))
                            {
                                qsFolder = rootFolder;
                            }
                            break;
                        }
                        case "mysite":
                        {
                            mySiteUrl = setting;
                            break;
                        }
                        case "addnewitem":
                        {
                            addNewItemCaptionCustom = setting;
                            break;
                        }
                        case "grouplabels":
                        {
                            showGroupFieldNames = setting != "0";
                            break;
                        }
                        case "headercss":
                        {
                            headerCss = setting;
                            break;
                        }
                        case "footer":
                        {
                            footer = setting;
                            break;
                        }
                        case "classname":
                        {
                            className = setting;
                            break;
                        }
                        case "caml":
                        {
                            customCaml = setting;
                            break;
                        }
                        case "disable":
                        {
                            disableWhenEditing = setting == "1";
                            break;
                        }
                        case "countcolumn":
                        {    // countcolumn
                            countColumn = setting;
                            // A trailing "/all" asks for a total count as well. Replace strips
                            // every "/all" from the name, so "Status/all" leaves countColumn
                            // "Status" with hasTotalCountColumn set.
                            if (countColumn.EndsWith("/all"))
                            {
                                countColumn = countColumn.Replace("/all", "");
                                hasTotalCountColumn = true;
                            }
                            break;
                        }
                        case "sumcolumn":
                        {    // sumcolumn
                            // sumcolumn and avgcolumn share countColumn with countcolumn, so
                            // whichever of the three comes last names the column. "Amount/all"
                            // gives countColumn "Amount" with aggregate "totalsum" and
                            // hasGlobalSumColumn, while a plain "Amount" gives "sum".
                            countColumn = setting;
                            hasSumColumns = true;
                            if (countColumn.EndsWith("/all"))
                            {
                                countColumn = countColumn.Replace("/all", "");
                                hasGlobalSumColumn = true;
                                columnAggregate = "totalsum";
                            }
                            else
                            {
                                columnAggregate = "sum";
                            }
                            break;
                        }
                        case "avgcolumn":
                        {    // avgcolumn
                            // Averaging sets columnAggregate to "avg", the one case that attaches
                            // a DataBound handler to the grid. hasSumColumns also lets group
                            // subtotals stay enabled.
                            countColumn = setting;
                            columnAggregate = "avg";
                            hasSumColumns = true;
                            break;
                        }
                        case "sumformat":
                        {
                            sumFormat = setting;
                            break;
                        }
                        case "avgformat":
                        {
                            avgFormat = setting;
                            break;
                        }
                        case "totalstyle":
                        {
                            totalStyle = setting;
                            break;
                        }
                        case "totallabel":
                        {
                            totalLabel = setting;
                            break;
                        }
                        case "filtercheck":
                        {
                            filterCheck = setting == "1";
                            break;
                        }
                        case "combopostback":
                        {
                            postbackCombo = (setting == "1");
                            break;
                        }
                        case "tboxautopostback":
                        {
                            tboxAutopostback = (setting == "1");
                            break;
                        }
                        case "expand":
                        {
                            expandLocale = setting;
                            break;
                        }
                        case "exportexclude":
                        {
                            exportExclude = setting;
                            break;
                        }
                        case "javascript":
                        {
                            javaScript = setting;
                            break;
                        }
                        case "fontawesome":
                        {
                            if (setting == "1")
                            {
                                // Only value 1 registers the icon font stylesheet. The bootstrap
                                // option further down registers its stylesheet whatever its value.
                                CssRegistration.Register("//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css");
                            }
                            break;
                        }
                        case "showallattachments":
                        {
                            showAllAttachments = setting == "1";
                            break;
                        }
                        case "radiocolumns":
                        {
                            repeatColumns = Convert.ToInt32(setting);
                            break;
                        }
                        case "orfilter":
                        {
                            // "1" sets orFilter, "2" sets orLast instead, and any other value
                            // clears both. orLast later stops a '$' filter containing '[' from
                            // forcing orFilter on.
                            orFilter = setting == "1";
                            orLast = setting == "2";
                            break;
                        }
                        case "exportlinks":
                        {
                            exportLinks = setting == "1";
                            break;
                        }
                        case "emptytext":
                        {
                            emptyDataText = setting;
                            break;
                        }
                        case "azgrouping":
                        {
                            azGrouping = setting == "1";
                            break;
                        }
                        case "azgroupstyle":
                        {
                            azGroupStyle = setting;
                            break;
                        }
                        case "azgroupcharacterstyle":
                        {
                            azGroupCharacterStyle = setting;
                            break;
                        }
                        case "azsplit":
                        {
                            azSplitCharacter = setting;
                            break;
                        }
                        case "urlparameter":
                        {
                            urlParameter = setting;
                            break;
                        }
                        case "allowsorting":
                        {
                            allowSorting = setting != "0";
                            break;
                        }
                        case "printbutton":
                        {
                            printButtonLabel = setting;
                            break;
                        }
                        case "pagerposition":
                        {
                            pagerPosition = setting;
                            break;
                        }
                        case "sumcolumns":
                        {
                            // Each ';'-separated entry is "Column" or "Column=format", and the
                            // format defaults to N0, a .NET numeric format with group separators
                            // and no decimals. The six lists gain one element per entry in the
                            // same order, so an index in ColSumNames also addresses that column's
                            // totals and format. "Price=C2;Qty" adds Price with C2 and Qty with
                            // N0. Repeating the option adds further columns.
                            string[] colAttribs = setting.Split(';');
                            foreach (string colAttrib in colAttribs)
                            {
                                string colNameAttribs = colAttrib;
                                string colNameFormat = "N0";
                                int equalPos2 = colAttrib.IndexOf("=");
                                if (equalPos2 > 0)
                                {
                                    colNameFormat = colAttrib.Substring(equalPos2 + 1);
                                    colNameAttribs = colAttrib.Substring(0, equalPos2);
                                }
                                ColSumNames.Add(colNameAttribs);
                                ColSumValue.Add(0);
                                ColGrpValue.Add(0);
                                ColGrpFirstValue.Add(0);
                                ColGrpSecndValue.Add(0);
                                ColSumFrmts.Add(colNameFormat);
                            }
                            hasSumColumns = true;
                            break;
                        }
                        case "rootview":
                        {
                            rootView = setting;
                            break;
                        }
                        case "forcecollapse":
                        {
                            forceCollapseGroups = setting == "1";
                            break;
                        }
                        case "edit":
                        {
                            editColumn = setting;
                            break;
                        }
                        case "sessionstate":
                        {
                            useSessionState = setting == "1";
                            break;
                        }
                        case "onclick":
                        {
                            onClick = setting;
                            break;
                        }
                        case "decimals":
                        {
                            decimals = setting;
                            break;
                        }
                        case "encodedabsoluteurl":
                        {
                            encodedAbsoluteUrl = setting;
                            break;
                        }
                        case "skipitemcheck":
                        {
                            getEachItem = setting == "1";
                            break;
                        }
                        case "distinctcolumn":
                        {
                            distinctColumn = setting;
                            break;
                        }
                        case "contenttypes":
                        {
                            useContentTypes = setting;
                            break;
                        }
                        case "newitemposition":
                        {
                            newItemTop = setting == "1";
                            break;
                        }
                        case "exportallrows":
                        {
                            exportAllRows = setting == "1";
                            break;
                        }
                        case "exportextrarows":
                        {
                            exportExtraRows = setting;
                            break;
                        }
                        case "thumbnails":
                        {
                            // "1" shows linked thumbnails, "2" shows thumbnails without links, and
                            // anything else turns both flags off.
                            showThumbnails = setting == "1" || setting == "2";
                            thumbnailsNotLinked = setting == "2";
                            break;
                        }
                        case "popuplinebreak":
                        {
                            popupLineBreak = setting;
                            break;
                        }
                        case "newfolder":
                        {
                            // Giving a caption is enough to enable the new-folder link.
                            addNewFolderCaption = setting;
                            addNewFolder = true;
                            break;
                        }
                        case "pagereload":
                        {
                            pageReload = Convert.ToInt32(setting);
                            break;
                        }
                        case "newflag":
                        {
                            // The value is an image URL. It is attribute-encoded before it goes
                            // into the img tag, and it replaces the version-dependent marker
                            // chosen earlier.
                            newFlag = "<img src='" + HttpUtility.HtmlAttributeEncode(setting) + "' alt='New' title='New' class='ms-newgif' />";
                            break;
                        }
                        case "newflagcolumn":
                        {
                            newFlagColumn = setting;
                            break;
                        }
                        case "groupicon":
                        {
                            groupIcon = setting;
                            break;
                        }
                        case "localize":
                        {
                            localize = setting == "1";
                            break;
                        }
                        case "resetbutton":
                        {
                            resetButton = setting;
                            break;
                        }
                        case "refreshbutton":
                        {
                            refreshButton = setting;
                            break;
                        }
                        case "nofiltersuppress":
                        {
                            noFilterSuppress = setting == "1";
                            break;
                        }
                        case "labelcompare":
                        {
                            labelCompare = setting == "1";
                            break;
                        }
                        case "detailviewtemplate":
                        {
                            detailViewTemplate = setting;
                            break;
                        }
                        case "wpclass":
                        {
                            wpClass = setting;
                            break;
                        }
                        case "jquery":
                        {
                            useJQuery = setting == "1";
                            break;
                        }
                        case "attachments":
                        {
                            attachmentColumn = setting;
                            break;
                        }
                        case "newitemlink":
                        {
                            customNewItemLink = setting;
                            break;
                        }
                        case "fontawesomestyle":
                        {
                            fontAwesomeStyle = setting;
                            break;
                        }
                        case "iconpath":
                        {
                            iconPath = setting;
                            break;
                        }
                        case "footerdateformat":
                        {
                            footerDateFormat = setting;
                            break;
                        }
                        case "upload":
                        {
                            uploadFile = setting;
                            break;
                        }
                        case "doctarget":
                        {
                            // "1" or "popup" opens documents in a popup; anything else turns that
                            // off.
                            openDocsInPopup = setting == "1" || setting == "popup";
                            break;
                        }
                        case "columnfilters":
                        {
                            // Semicolons become commas, the separator the grid's FilterDataFields
                            // takes. The special value "all" is expanded later from the template
                            // columns.
                            columnFilters = setting.Replace(";",",");
                            hasColumnFilters = true;
                            break;
                        }
                        case "http":
                        {
                            http = setting;
                            break;
                        }
                        case "qrcodesize":
                        {
                            qrCodeSize = Int32.Parse(setting);
                            break;
                        }
                        case "versioninfo":
                        {
                            versionInfo = setting == "1";
                            break;
                        }
                        case "prefetch":
                        {
                            prefetchDS = setting == "1";
                            break;
                        }
                        case "andfirstfilter":
                        {
                            andFirstFilter = setting == "1";
                            break;
                        }
                        case "andlastfilter":
                        {
                            andLastFilter = setting == "1";
                            break;
                        }
                        case "bootstrap":
                        {
                            // Registers the stylesheet whatever the value, so even "bootstrap=0"
                            // loads it.
                            CssRegistration.Register("http://maxcdn.bootstrapcdn.com/bootstrap/3.3.7/css/bootstrap.min.css");
                            break;
                        }
                        case "filterbuttonclass":
                        {
                            filterButtonClass = setting;
                            break;
                        }
                        case "resetbuttonclass":
                        {
                            resetButtonClass = setting;
                            break;
                        }
                        case "refreshbuttonclass":
                        {
                            refreshButtonClass = setting;
                            break;
                        }
                        case "groupbytoponly":
                        {
                            groupByTopOnly = setting == "1";
                            break;
                        }
                        case "hidegroups":
                        {
                            hideGroups = setting == "1";
                            break;
                        }
                        case "noduplicates":
                        {
                            noDuplicates = setting == "1";
                            // noduplicates sets groupByTopOnly and hideGroups only as plain
                            // assignments at this point. A groupbytoponly or hidegroups entry
                            // later in the string still overwrites them, so
                            // "noduplicates=1|hidegroups=0" leaves hideGroups off.
                            if (noDuplicates)
                            {
                                groupByTopOnly = true;
                                hideGroups = true;
                            }
                            break;
                        }
                        case "postfilter":
                        {
                            // Each ';'-separated entry is "Column=Value"; entries without '=' or
                            // starting with '=' are skipped. A value in square brackets names a
                            // query parameter to read instead, and a leading '!' negates. With
                            // ?st=!Closed, "Status=[st]" adds Status, Closed and true to the three
                            // lists. If the parameter is missing, the value is null and negate
                            // stays false, but the entry is still added to all three lists.
                            string[] postFilters = (setting).Split(';');
                            bool postFilterNegateValue;
                            foreach (string eachfilter in postFilters)
                            {
                                postFilterNegateValue = false;
                                string postFilterColumn = eachfilter;
                                int eqPos = postFilterColumn.IndexOf("=");
                                if (eqPos > 0)
                                {
                                    try
                                    {
                                        string postFilterValue = postFilterColumn.Substring(eqPos + 1);
                                        postFilterColumn = postFilterColumn.Substring(0, eqPos);
                                        if (trace)
                                        {
                                            debugLog = debugLog + "<li>Postfilter:" + postFilterColumn + "=" + postFilterValue;
                                        }
                                        if (postFilterValue.StartsWith("["))
                                        {
                                            postFilterValue = HttpContext.Current.Request.QueryString[postFilterValue.Substring(1, postFilterValue.Length - 2)];
                                            if (trace)
                                            {
                                                debugLog = debugLog + "|" + postFilterValue;
                                            }
                                        }
                                        if (!string.IsNullOrEmpty(postFilterValue))
                                        {
                                            postFilterNegateValue = postFilterValue.StartsWith("!");
                                            if (postFilterNegateValue)
                                            {
                                                postFilterValue = postFilterValue.Substring(1);
                                            }
                                        }
                                        postFilterColumns.Add(postFilterColumn);
                                        postFilterValues.Add(postFilterValue);
                                        postFilterNegate.Add(postFilterNegateValue);
                                    }
                                    catch (Exception filterexception)
                                    {
                                        // A failing entry is reported and skipped, and the
                                        // remaining entries are still processed.
                                        errorMessages = errorMessages + "<br>PostFilter Error: " + filterexception.Message;
                                        debugLog = debugLog + "<br>PostFilter Error: " + filterexception.Message + "<br>" + filterexception.StackTrace;
                                    }
                                }
                            }
                            break;
                        }
                        case "rowlimit":
                        {
                            // rowlimit is parsed as unsigned, so a negative number throws just
                            // like text and ends control creation.
                            rowLimit = uint.Parse(setting);
                            break;
                        }
                        case "popupwidth":
                        {
                            popupWidth = setting;
                            break;
                        }
                        case "popupheight":
                        {
                            popupHeight = setting;
                            break;
                        }
                        case "multivaluefilter":
                        {
                            multiValueFilterContains = setting == "1";
                            break;
                        }
                        case "tabcss":
                        {
                            // tabcss accumulates: several tabcss entries are concatenated into the
                            // style attribute of every view tab.
                            tabCss += setting;
                            break;
                        }
                        case "printposition":
                        {
                            printButtonTop = setting == "1";
                            break;
                        }
                        case "editstatus":
                        {
                            editTaskStatus = setting == "1";
                            break;
                        }
                        case "boxfilters":
                        {
                            boxFilters = setting == "1";
                            break;
                        }
                        case "showlikes":
                        {
                            showLikes = setting == "1";
                            break;
                        }
                        case "trace":
                        {
                            // "1" turns trace on, while "2" adds fulltrace and "3" adds xtrace,
                            // both of which also imply trace. Any other value switches trace off,
                            // even when aetrace turned it on.
                            trace = setting == "1";
                            fulltrace = setting == "2";
                            xtrace = setting == "3";
                            if (fulltrace || xtrace)
                            {
                                trace = true;
                            }
                            break;
                        }
                        case "owner":
                        {
                            owner = setting;
                            break;
                        }
                        case "activetab":
                        {
                            activeTab = setting;
                            break;
                        }
                        case "activetabtext":
                        {
                            activeTabText = setting;
                            break;
                        }
                        case "multivalueseparator":
                        {
                            multiValueSeparator = setting;
                            break;
                        }
                        case "log":
                        {
                            logging = (setting == "1");
                            break;
                        }
                        case "hide":
                        {
                            // hide=3 disables the part on the first request only. It returns
                            // immediately, leaving the remaining options unparsed and no controls
                            // built, while on postbacks the option has no effect.
                            if (setting == "3")
                            {
                                if (!this.Page.IsPostBack)
                                {
                                    isDisabled = true;
                                    return;
                                }
                            }
                            break;
                        }
                        case "paging":
                        {
                            // paging=0 turns paging off while a page size is still applied to the
                            // grid.
                            noPaging = setting == "0";
                            break;
                        }
                        case "mail":  // mail
                        {
                            // The "/bcc" suffix is checked before "/editors", so both work
                            // together only in the order "/editors/bcc": "Email;Owner/editors/bcc"
                            // gives Bcc, editors only, and the columns Email and Owner.
                            mailButtonBcc = setting.EndsWith("/bcc");
                            if (mailButtonBcc)
                            {
                                setting = setting.Replace("/bcc", "");
                            }
                            mailButtonEditorsOnly = setting.EndsWith("/editors");
                            if ( mailButtonEditorsOnly)
                            {
                                setting = setting.Replace("/editors", "");
                            }
                            emailColumns = (setting).Split(';');
                            hasEmailColumns = true;
                            break;
                        }
                        case "placeholder":
                        {
                            placeHolderFilterText = setting;
                            break;
                        }
                        case "viewjoin":
                        {
                            viewJoin = setting;
                            break;
                        }
                        case "footerstyle":
                        {
                            footerStyle = setting;
                            break;
                        }
                        case "detailviewtitle":
                        {
                            detailViewTitle = setting;
                            break;
                        }
                        case "xmitcolumn":
                        {
                            xmitColumn = setting;
                            break;
                        }
                        case "select":
                        {
                            selectColumn = setting;
                            break;
                        }
                        case "breadcrumbs":
                        {
                            filterBreadcrumbs = setting;
                            break;
                        }
                        case "groupheading":
                        {
                            headerGrp = setting;
                            break;
                        }
                        case "newsletter":
                        {
                            newsletter = setting == "1";
                            // newsletter=1 turns sorting off, but an allowsorting entry placed
                            // after it can switch sorting back on.
                            if (newsletter)
                            {
                                allowSorting = false;
                            }
                            break;
                        }
                        case "culture":
                        {
                            invariantCulture = setting == "1";
                            break;
                        }
                        case "instance":
                        {
                            selectLanguage = setting;
                            break;
                        }
                        case "columnselector":
                        {
                            hasColumnSelector = setting == "1";
                            break;
                        }
                        case "columnpreset":
                        {
                            columnSelectorPreset = setting;
                            break;
                        }
                        case "loadcombos":
                        {
                            loadCombos = setting == "1";
                            break;
                        }
                        case "viewallnoexpand":
                        {
                            viewAllNoExpand = setting == "1";
                            break;
                        }
                        case "nosort":
                        {
                            // The list is wrapped in commas so that each name sits between two
                            // commas: "Title,Created" becomes ",Title,Created,".
                            disabledSortColumns = "," + setting + ",";
                            break;
                        }
                        case "exportheader":
                        {
                            exportHeader = setting;
                            break;
                        }
                        case "exportextracolumn":
                        {
                            exportExtraColumn = setting;
                            break;
                        }
                        case "suppressonedit":
                        {
                            suppressWhenEditing = setting == "1";
                            break;
                        }
                        case "refreshdelay":
                        {
                            pageRefreshDelay = Int32.Parse(setting);
                            break;
                        }
                        case "extrabutton":
                        {
                            extraButton = setting;
                            break;
                        }
                        case "grouptotals":
                        {
                            groupSubtotals = setting == "1";
                            // "1" enables group subtotals, and "2" enables quotients together with
                            // subtotals. Both are cleared again further down when there are no sum
                            // columns or no grouping.
                            groupQuotients = setting == "2";
                            if (groupQuotients)
                            {
                                groupSubtotals = true;
                            }
                            break;
                        }
                        case "approvalstatus":
                        {
                            approvalStati = setting;
                            break;
                        }
                        case "pagerprefix":
                        {
                            pagerPrefix = setting;
                            break;
                        }
                        case "pagerpostfix":
                        {
                            pagerPostfix = setting;
                            break;
                        }
                        case "audiencecolumn":
                        {
                            audienceColumn = setting;
                            break;
                        }
                        case "dialoggroup":
                        {
                            dialogGroup = setting;
                            break;
                        }
                        case "collapse":
                        {
                            collapseCount = Int32.Parse(setting);
                            break;
                        }
                        case "lookupdate":
                        {
                            lookupDateFormat = setting;
                            break;
                        }
                        case "relativeurl":
                        {
                            relativeDocUrl = setting == "1";
                            break;
                        }
                        case "openimage":
                        {
                            openImage = setting == "1";
                            break;
                        }
                        case "popwidth":
                        {
                            // popwidth and popheight are parsed as unsigned numbers. They are
                            // separate from popupwidth and popupheight, which keep their text as
                            // given.
                            pdfPopW = UInt32.Parse(setting);
                            break;
                        }
                        case "popheight":
                        {
                            pdfPopH = UInt32.Parse(setting);
                            break;
                        }
                        case "viewafteredit":
                        {
                            viewAfterEdit = setting == "1";
                            break;
                        }
                        case "loadattachments":
                        {
                            loadAttachments = (setting == "1");
                            break;
                        }
                        case "defaultview":
                        {
                            defaultViewName = setting;
                            break;
                        }
                        case "viewform":
                        {
                            listViewForm = setting;
                            break;
                        }
                        case "editform":
                        {
                            listEditForm = setting;
                            break;
                        }
                        case "addlisttosource":
                        {
                            addListToSource = setting == "1";
                            break;
                        }
                        case "mailbutton":
                        {
                            mailButtonCaption = setting;
                            break;
                        }
                        case "rowalign":
                        {
                            vAlign = setting == "1";
                            break;
                        }
                        case "checkpermission":
                        {
                            checkItemLevelPermissions = setting == "1";
                            break;
                        }
                        case "mailsubject":
                        {
                            mailSubject = setting;
                            break;
                        }
                        case "mailto":
                        {
                            mailTo = setting;
                            break;
                        }
                        case "mailgroup":
                        {
                            // The group is looked up by name without a local catch, so an unknown
                            // group name throws into the outer catch and ends control creation.
                            // The audience and dialog group checks below catch their own errors
                            // instead.
                            SPGroup mGroup = SPContext.Current.Web.SiteGroups[setting];
                            isMailMember = SPContext.Current.Web.IsCurrentUserMemberOfGroup(mGroup.ID);
                            if (trace)
                            {
                                debugLog = debugLog + "<li>IsMember=" + isMailMember;
                            }
                            break;
                        }
                        case "editpdf":
                        {
                            editPDF = (setting == "1");
                            break;
                        }
                        case "combimaster":
                        {
                            combiMaster = Int32.Parse(setting);
                            break;
                        }
                        case "webpartcolor":
                        {
                            // The value "background,foreground" splits at commas; "#eef,#003" sets
                            // both colors. The background also colors the filter box.
                            string[] colors = setting.Split(',');
                            wpBGColor = colors[0];
                            if (colors.Length > 1)
                            {
                                wpFGColor = colors[1];
                            }
                            break;
                        }
                        case "source":
                        {
                            addSource = setting == "1";
                            break;
                        }
                        case "iconcolor":
                        {
                            iconColor = setting;
                            break;
                        }
                        case "thresholderror":
                        {
                            thresholdError = setting;
                            break;
                        }
                        case "sortbutton":
                        {
                            sortButtonOption = setting;
                            break;
                        }
                        case "sortbutton2":
                        {
                            sortButton2Option = setting;
                            break;
                        }
                        case "editicon":
                        {
                            editIconType = setting;
                            break;
                        }
                        case "datefiltercheck":
                        {
                            dateFilterCheck = setting == "1";
                            break;
                        }
                        case "viewrpt":
                        {
                            viewRPT = setting == "1";
                            break;
                        }
                        case "clearfilter":
                        {
                            clearFilter = setting == "1";
                            break;
                        }
                        case "autofilter":
                        {
                            autoFilterSource = setting;
                            break;
                        }
                        case "attachmenttitle":
                        {
                            attachmentDialogTitle = setting;
                            break;
                        }
                        case "replysubject":
                        {
                            pMailSubject = setting;
                            break;
                        }
                        case "openweb":
                        {
                            openWeb = setting == "1";
                            break;
                        }
                        case "titleurl":
                        {
                            titleUrl = setting;
                            break;
                        }
                        case "banner":
                        {
                            // Overrides both the banner parameter and a banner taken from the
                            // title.
                            banner = setting;
                            break;
                        }
                        case "dynamiccombo":
                        {
                            // Overrides the dyna query parameter read earlier.
                            dynamicSelect = setting == "1";
                            break;
                        }
                        case "audience":
                        {
                            audiences = setting;
                            break;
                        }
                        case "cardheight":
                        {
                            cardHeight = setting;
                            break;
                        }
                        case "foldercolor":
                        {
                            folderColor = setting;
                            break;
                        }
                        case "foldericon":
                        {
                            folderIcon = setting;
                            break;
                        }
                        case "yes":
                        {
                            localTrue = setting;
                            break;
                        }
                        case "no":
                        {
                            localFalse = setting;
                            break;
                        }
                        case "stickyheaders":
                        {
                            stickyHeaders = setting == "1";
                            break;
                        }
                        case "plumsail":
                        {
                            plumsail = setting;
                            break;
                        }
                        case "overlap":
                        {
                            overlap = setting;
                            break;
                        }
                    }
                    // Every option is logged, recognized or not, even when trace is off.
                    debugLog = debugLog + "<li>Option " + option + "=" + setting;   
                }
                // These trace lines record values that exist only after option parsing, such as
                // the instance number and the resolved folder.
                if (trace)
                {
                    debugLog = debugLog + "<li>SP Version=" + SPVersion + "|Build=" + SPBuild;
                    debugLog = debugLog + "<li>Instance=" + wpInstance;
                    debugLog = debugLog + "<li>Webpart ID=" + ID;
                    debugLog = debugLog + "<li>Webpart Client ID=" + ClientID;
                    debugLog = debugLog + "<li>Page URL=" + pageURL;
                    debugLog = debugLog + "<li>Folder=" + qsFolder;
                    debugLog = debugLog + "<li>ViewState=" + ViewState["AELSfilterprovider"];
                }
                // With an audience group set, a user outside it gets a disabled part: the method
                // returns before building anything. If the group lookup fails, the error is shown
                // and the part stays visible to every user.
                if (!String.IsNullOrEmpty(audiences))
                {
                    try
                    {
                        SPGroup mGroup = SPContext.Current.Web.SiteGroups[audiences];
                        bool audienceIsGroupMember = SPContext.Current.Web.IsCurrentUserMemberOfGroup(mGroup.ID);
                        if (trace)
                        {
                            debugLog = debugLog + "<li>Audience=" + audienceIsGroupMember;
                        }
                        if (!audienceIsGroupMember)
                        {
                            isDisabled = true;
                            return;
                        }
                    }
                    catch (Exception audienceError)
                    {
                        errorMessages = errorMessages + "<br><font color=red>SP Group '<b>" + audiences + "</b>' Error:" + audienceError.Message + "</font>";
                    }
                }
                // Membership in the dialog group only sets dialogIsGroupMember. A failed lookup
                // leaves that flag at its previous value and adds an error message.
                if (!String.IsNullOrEmpty(dialogGroup))
                {
                    try
                    {
                        SPGroup dGroup = SPContext.Current.Web.SiteGroups[dialogGroup];
                        dialogIsGroupMember = SPContext.Current.Web.IsCurrentUserMemberOfGroup(dGroup.ID);
                        if (trace)
                        {
                            debugLog = debugLog + "<li>IsDialogEditor=" + dialogIsGroupMember;
                        }
                    }
                    catch (Exception groupError)
                    {
                        errorMessages = errorMessages + "<br><font color=red>SP Group '<b>" + dialogGroup + "</b>' Error:" + groupError.Message + "</font>";
                    }
                }
                // Browser detection reads the lowercased user agent unless a useragent query
                // parameter supplies a replacement, which is used as given without lowercasing.
                string strBrowser = HttpContext.Current.Request.UserAgent.ToLower();
                string useragent = HttpContext.Current.Request.QueryString["useragent"];
                if (!string.IsNullOrEmpty(useragent))
                {
                    strBrowser = useragent;
                }
                chromeBrowser = strBrowser.Contains("chrome/");
                firefoxBrowser = strBrowser.Contains("firefox/");
                ie11Browser = strBrowser.Contains("trident/");
                if (trace)
                {
                    debugLog = debugLog + "<li>UserAgent=" + strBrowser + "|Chrome=" + chromeBrowser + "|IE11=" + ie11Browser;
                }
                // The http option supplies the URL scheme. The script is registered only when
                // jquery=1 and it is not registered yet; because the URL is the registration key,
                // several instances on a page add it once.
                string scriptURL = http + "://ajax.googleapis.com/ajax/libs/jquery/1.8.2/jquery.min.js";
                if (!Page.ClientScript.IsClientScriptBlockRegistered(scriptURL))
                {
                    if (useJQuery)
                    {
                        string scriptHTML = string.Format("<script language='javascript' src='{0}'></script>",
                        scriptURL);
                        Page.ClientScript.RegisterClientScriptBlock(this.GetType(),
                                                                    scriptURL, scriptHTML);
                    }
                }
                // The likes script needs major version 15 or later and the showlikes option. Like
                // the script above, it is keyed by its path, so it is added once per page.
                if (SPVersion >= 15)
                {
                    if (showLikes)
                    {
                        string myJsPath = iconPath + "/AELikes.js";
                        if (!Page.ClientScript.IsClientScriptBlockRegistered(myJsPath))
                        {
                            string scriptHTML = string.Format("<script language='javascript' src='{0}'></script>",
                            myJsPath);
                            Page.ClientScript.RegisterClientScriptBlock(this.GetType(),
                                                                        myJsPath, scriptHTML);
                        }
                    }
                }
                // Above major version 14 the part's fabric-icons.css is registered, and a template
                // containing "ms-" also pulls in the fabric core stylesheet from the fixed URL
                // below.
                if (SPVersion > 14)
                {
                    CssRegistration.Register(iconPath + "/fabric-icons.css");
                    if (_Template.Contains("ms-"))
                    {
                        CssRegistration.Register("https://static2.sharepointonline.com/files/fabric/office-ui-fabric-core/11.0.0/css/fabric.min.css");
                    }
                }
                // Whether this part acts as a filter provider comes from ViewState, so it is "yes"
                // only if an earlier request for this page stored that value.
                isFilterProvider = (string)ViewState["AELSfilterprovider"] == "yes";

                // groupby in the query string replaces the property. "/nocount" anywhere in the
                // value suppresses group counts and is removed, so "Category/nocount" groups by
                // Category without counts.
                groupBy = _GroupBy;
                if (HttpContext.Current.Request.QueryString["groupby"] != null)
                {
                    groupBy = HttpContext.Current.Request.QueryString["groupby"];
                }
                suppressGroupCount = groupBy.Contains("/nocount");
                if (suppressGroupCount)
                {
                    groupBy = groupBy.Replace("/nocount", "");
                }
                // Subtotals need both summed columns and a grouping; when either is missing, the
                // grouptotals option is cancelled here.
                if (!hasSumColumns || string.IsNullOrEmpty(groupBy))
                {
                    groupSubtotals = false;
                }

                // pagesize and imagesize override the property values, and either throws into the
                // outer catch when its value is not numeric.
                pageSize = _PageSize;
                if (HttpContext.Current.Request.QueryString["pagesize"] != null)
                {
                    pageSize = Convert.ToInt32(HttpContext.Current.Request.QueryString["pagesize"]);
                }
                thumbnailHeight = _ThumbnailHeight;
                if (HttpContext.Current.Request.QueryString["imagesize"] != null)
                {
                    thumbnailHeight = Convert.ToInt32(HttpContext.Current.Request.QueryString["imagesize"]);
                }

                // approvalStatusEnglish is split before the culture check, so it keeps the
                // configured names. For UI cultures starting with "de-", the select column,
                // approval column and status list are replaced with German names, overriding any
                // select or approvalstatus option. approvalStatus then holds the possibly
                // localized list.
                approvalStatusEnglish = approvalStati.Split(',');
                if (System.Globalization.CultureInfo.CurrentUICulture.Name.StartsWith("de-"))
                {
                    selectColumn = "Auswählen";
                    approvalColumn = "Genehmigungsstatus";
                    approvalStati = "Genehmigt,Abgelehnt,Ausstehend,Entwurf";
                }
                if (trace)
                {
                    debugLog = debugLog + "<li>ApprovalStatus=" + approvalColumn;
                }
                approvalStatus = approvalStati.Split(',');
                // When the Localization property is empty, five ';'-separated texts are built from
                // the AELS resources with English fallbacks: search button, view-all label, visit
                // link, group label and root folder. localeString[0] becomes the search button
                // caption and localeString[1] the A–Z view-all label. The group label falls back
                // to the groupBy value itself when no resource matches, including when the lookup
                // returns the unresolved "$Resources" token.
                string localeStr = _Localization;
                if (string.IsNullOrEmpty(localeStr))
                {
                    string localeStrForm = SPUtility.GetLocalizedString("$Resources:SearchButton", "AELS", lcid);
                    if (string.IsNullOrEmpty(localeStrForm))
                    {
                        localeStrForm = "Search";
                    }
                    localeStr = localeStrForm;
                    localeStrForm = SPUtility.GetLocalizedString("$Resources:ViewAllTab", "AELS", lcid);
                    if (string.IsNullOrEmpty(localeStrForm))
                    {
                        localeStrForm = "View All";
                    }
                    localeStr = localeStr + ";" + localeStrForm;
                    localeStrForm = SPUtility.GetLocalizedString("$Resources:VisitLink", "AELS", lcid);
                    if (string.IsNullOrEmpty(localeStrForm))
                    {
                        localeStrForm = "Visit";
                    }
                    localeStr = localeStr + ";" + localeStrForm;
                    localeStrForm = SPUtility.GetLocalizedString("$Resources:" + groupBy, "AELS", lcid);
                    if (string.IsNullOrEmpty(localeStrForm) || localeStrForm.StartsWith("$Resources"))
                    {
                        localeStrForm = groupBy;
                    }
                    localeStr = localeStr + ";" + localeStrForm;
                    localeStrForm = SPUtility.GetLocalizedString("$Resources:RootFolder", "AELS", lcid);
                    if (string.IsNullOrEmpty(localeStrForm))
                    {
                        localeStrForm = "Root";
                    }
                    localeStr = localeStr + ";" + localeStrForm;
                }
                localeString = localeStr.Split(';');
                // New items are flagged for 3 days unless the AE_NewFlag app setting gives another
                // number; a non-numeric setting throws into the outer catch.
                newFlagDays = 3;
                string newFlagDaysSetting = System.Configuration.ConfigurationSettings.AppSettings["AE_NewFlag"];
                if (!string.IsNullOrEmpty(newFlagDaysSetting))
                {
                    newFlagDays = Convert.ToInt32(newFlagDaysSetting);
                }
                // The wpclass option replaces the default CSS classes entirely rather than adding
                // to them.
                if (!string.IsNullOrEmpty(wpClass))
                {
                    this.CssClass = wpClass;
                } else
                {
                    this.CssClass = "AELS AEWebpart";
                }
                // User details are read for the filter placeholders such as {usermail} and {uid}.
                // Any failure is caught: userName is cleared, while fields already assigned before
                // the failure keep their values.
                try
                {
                    if (HttpContext.Current.User != null)
                    {
                        userName = HttpContext.Current.User.Identity.Name.ToString();
                        if (trace)
                        {
                            debugLog = debugLog + "<li>UserName=" + userName;
                        }
                        SPUser currentUser = SPContext.Current.Web.CurrentUser;
                        if (trace)
                        {
                            debugLog = debugLog + "<li>CurrentUser=" + currentUser.Name;
                        }
                        userFriendlyName = currentUser.Name;
                        userEmail = currentUser.Email;
                        if (trace)
                        {
                            debugLog = debugLog + "<li>User Email=" + userEmail;
                        }
                        userLoginName = currentUser.LoginName;
                        if (trace)
                        {
                            debugLog = debugLog + "<li>User Login Name=" + userLoginName;
                        }
                        userAccountName = userLoginName;
                        int pipePos = userAccountName.IndexOf("|");
                        if (pipePos > 0)
                        {
                            userAccountName = userAccountName.Substring(pipePos + 1);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (trace)
                    {
                        debugLog = debugLog + "<li>CurrentUser Error:" + ex.Message;
                    }
                    userName = "";
                }
                // The detailview parameter becomes "detailview=<value>" so that it parses like the
                // property. The text after '=' names the column. A "/doc" suffix instead makes it
                // the document link column and clears the detail view, and "/tab" sets
                // openSPFxTab. For example, ?detailview=Title/tab gives detailView "detailview",
                // column "Title" and openSPFxTab.
                detailView = _DetailView;
                if (HttpContext.Current.Request.QueryString["detailview"] != null)
                {
                    detailView = "detailview=" + HttpContext.Current.Request.QueryString["detailview"];
                }
                if (detailView.Contains("="))
                {
                    int dvpos = detailView.IndexOf("=");
                    detailViewColumn = detailView.Substring(dvpos + 1);
                    detailView = detailView.Substring(0, dvpos);
                    if (detailViewColumn.EndsWith("/doc"))
                    {
                        docLinkColumn = detailViewColumn.Replace("/doc", "");
                        if (trace)
                        {
                            debugLog = debugLog + "<li>DocLink Column=" + docLinkColumn;
                        }
                        detailViewColumn = "";
                        detailView = "";
                    }
                    else if (detailViewColumn.EndsWith("/tab"))
                    {
                        detailViewColumn = detailViewColumn.Replace("/tab", "");
                        openSPFxTab = true;
                    }
                    else if (trace)
                    {
                        debugLog = debugLog + "<li>DetailView Column=" + detailViewColumn;
                    }
                }
                // "/popup" and "/edit" are read from the part before '=' and checked in that
                // order, so "detailview/edit/popup=Title" sets both flags and leaves "detailview".
                if (detailView.EndsWith("/popup"))
                {
                    detailViewPopup = true;
                    detailView = detailView.Replace("/popup", "");
                }
                if (detailView.EndsWith("/edit"))
                {
                    detailViewEdit = true;
                    detailView = detailView.Replace("/edit", "");
                }
                // Links open in a new window when the link target setting or tile mode asks for
                // it. target holds the ready-made attribute text, with a leading space.
                target = "";
                if (linkTarget || isTile)
                {
                    target = " target=_blank";
                }
                // A template query parameter replaces the property, again with "[]" standing for
                // '#'. Every "´" is removed next, because a template saved through the postback
                // handler at the end stores line breaks as "´".
                template = _Template;
                if (HttpContext.Current.Request.QueryString["template"] != null)
                {
                    template = HttpContext.Current.Request.QueryString["template"].Replace("[]", "#");
                }
                string templateS = template.Replace("´", "");
                // Outside any folder, rootview replaces the whole column template.
                if (!string.IsNullOrEmpty(rootView) && string.IsNullOrEmpty(qsFolder))
                {
                    templateS = rootView;
                }
                // TrimEnd removes all trailing semicolons, so no empty column appears at the end.
                if (templateS.EndsWith(";"))
                {
                    templateS = templateS.TrimEnd(';');
                }
                // "/plain" and "/nomail" may appear anywhere in the template. They set their flags
                // and are removed before the columns are parsed.
                showPlainEmail = templateS.Contains("/plain");
                if (showPlainEmail)
                {
                    templateS = templateS.Replace("/plain", "");
                }
                suppressEmail = templateS.Contains("/nomail");
                if (suppressEmail)
                {
                    templateS = templateS.Replace("/nomail", "");
                }
                if (trace)
                {
                    debugLog = debugLog + "<li>Attachment Column=" + attachmentColumn;
                }
                // Unless idColumn is "none", the ID column is appended as a final '!'-prefixed
                // entry, which gives the template one more column than configured.
                if (idColumn != "none")
                { 
                    templateS = templateS + ";!" + idColumn;
                }
                // Default alignment follows the web's locale. The rtl option forces right-to-left
                // with "1" or left-to-right with "0".
                bool isRightToLeft = SPContext.Current.Web.Locale.TextInfo.IsRightToLeft;
                if (trace)
                {
                    debugLog = debugLog + "<li>RightToLeft=" + isRightToLeft;
                }
                if (rightToLeft == "1")
                {
                    isRightToLeft = true;
                }
                else if (rightToLeft == "0")
                {
                    isRightToLeft = false;
                }
                // Alignment comes from each entry's prefix before the prefixes are stripped: "<>"
                // centers, "<" left-aligns, ">" right-aligns, and no prefix follows the text
                // direction. "<>Title;>Amount;Name" gives center, right and left on a
                // left-to-right web. Entries shorter than two characters are tested as "$$" so
                // that Substring cannot fail, which gives them the default alignment.
                colAlign = templateS.Split(';');
                for (int i = 0; i < colAlign.Length; i++)
                {
                    string alig = colAlign[i];
                    if (alig.Length < 2)
                    {
                        alig = "$$";
                    }
                    if (alig.Substring(0, 2) == "<>")
                    {
                        colAlign[i] = "center";
                    }
                    else if (alig.Substring(0, 1) == "<")
                    {
                        colAlign[i] = "left";
                    }
                    else if (alig.Substring(0, 1) == ">")
                    {
                        colAlign[i] = "right";
                    }
                    else if (isRightToLeft)
                    {
                        colAlign[i] = "right";
                    }
                    else
                    {
                        colAlign[i] = "left";
                    }
                }
                // The markers are removed only where they follow a ';' and at the very start,
                // after alignment has been read. TrimStart drops any run of '<' and '>' at the
                // start.
                templateS = templateS.Replace(";<>", ";");
                templateS = templateS.Replace(";>", ";");
                templateS = templateS.Replace(";<", ";");
                templateS = templateS.TrimStart('<', '>');
                if (trace)
                {
                    debugLog = debugLog + "<li>Field Template=" + HttpUtility.HtmlEncode(templateS);
                }
                // The eleven arrays come from the same split, so they have equal length, and index
                // j addresses the same template entry in each. The loop below then reduces each
                // element to its own part: name, header, format, style and so on.
                columns = templateS.Split(';');
                headers = templateS.Split(';');
                hiddens = templateS.Split(';');
                formats = templateS.Split(';');
                styles = templateS.Split(';');
                fstyles = templateS.Split(';');
                colType = templateS.Split(';');
                persons = templateS.Split(';');
                lookups = templateS.Split(';');
                cValues = templateS.Split(';');
                colName = templateS.Split(';');
                // fstylesProvided is set by the first entry that uses "::" and is not reset per
                // entry, so from then on '=' entries keep their styles.
                bool fstylesProvided = false;

                for (int j = 0; j < columns.Length; j++)
                {
                    // "Col::a,b" is a full style: styles and fstyles get "a;b", and name, header
                    // and format are cut before "::". A single ':' gives a style for styles only,
                    // unless it belongs to ":\\" or "://", so paths and URLs are not taken for
                    // styles. "Title:color:red,font-weight:bold" gives column Title and the style
                    // "color:red;font-weight:bold"; commas stand for ';' because ';' separates
                    // entries.
                    if (styles[j].Contains("::"))
                    {
                        int stylePos = styles[j].IndexOf("::");
                        styles[j] = styles[j].Substring(stylePos + 2);
                        styles[j] = styles[j].Replace(",", ";");
                        fstyles[j] = styles[j];
                        columns[j] = columns[j].Substring(0, stylePos);
                        headers[j] = headers[j].Substring(0, stylePos);
                        formats[j] = formats[j].Substring(0, stylePos);
                        fstylesProvided = true;
                    }
                    else if (styles[j].Contains(":") && !styles[j].Contains(":\\\\") && !styles[j].Contains("://"))
                    {
                        int stylePos = styles[j].IndexOf(":");
                        styles[j] = styles[j].Substring(stylePos + 1);
                        styles[j] = styles[j].Replace(",", ";");
                        fstyles[j] = "";
                        columns[j] = columns[j].Substring(0, stylePos);
                        headers[j] = headers[j].Substring(0, stylePos);
                    }
                    else
                    {
                        styles[j] = "";
                        fstyles[j] = "";
                    }
                    if (trace)
                    {
                        if (!string.IsNullOrEmpty(styles[j])) {
                            debugLog = debugLog + "<br>-Style for " + HttpUtility.HtmlEncode(columns[j]) + "=" + HttpUtility.HtmlEncode(styles[j]);
                        }
                    }
                    // A '~' in the name stands for ':', since a plain ':' would start a style. In
                    // the header only the text after the first '~' is kept, so "Time~Start" yields
                    // column "Time:Start" and header "Start".
                    columns[j] = columns[j].Trim();
                    columns[j] = columns[j].Replace("~", ":");
                    if (headers[j].Contains("~"))
                    {
                        int tildePos = headers[j].IndexOf("~");
                        headers[j] = headers[j].Substring(tildePos + 1);
                    }
                    // Leading '!' and '@' markers are stripped from the field name, while the
                    // header loses only '@'. TrimStart also removes repeated markers.
                    if (columns[j].StartsWith("!"))
                    {
                        columns[j] = columns[j].TrimStart('!');
                    }
                    if (columns[j].StartsWith("@"))
                    {
                        columns[j] = columns[j].TrimStart('@');
                    }
                    if (headers[j].StartsWith("@"))
                    {
                        headers[j] = headers[j].TrimStart('@');
                    }
                    // The presence marker empties the header and records the column index; with
                    // several such columns the last one is kept.
                    if (columns[j].Contains("/presence"))
                    {
                        columns[j] = columns[j].Replace("/presence", "");
                        headers[j] = "";
                        presenceColumn = j;
                    }
                    // persons holds "" for plain columns, "1" for "/person" and "2" for "/mysite".
                    // The suffix itself moves into formats, and the header becomes the bare column
                    // name.
                    persons[j] = "";
                    if (columns[j].ToLower().EndsWith("/person"))
                    {
                        int suffixPos = columns[j].IndexOf("/person");
                        formats[j] = columns[j].Substring(suffixPos);
                        columns[j] = columns[j].Substring(0, suffixPos);
                        headers[j] = columns[j].Substring(0, suffixPos);
                        persons[j] = "1";
                    }
                    if (columns[j].ToLower().EndsWith("/mysite"))
                    {
                        int suffixPos = columns[j].IndexOf("/mysite");
                        formats[j] = columns[j].Substring(suffixPos);
                        columns[j] = columns[j].Substring(0, suffixPos);
                        headers[j] = columns[j].Substring(0, suffixPos);
                        persons[j] = "2";
                    }
                    // For "/icon=" and "/linefeed", the suffix text, including any value after
                    // "/icon=", becomes the format and the name is cut before it. The '=' handling
                    // below therefore no longer sees that '='.
                    if (columns[j].Contains("/icon="))
                    {
                        int suffixPos = columns[j].IndexOf("/icon=");
                        formats[j] = columns[j].Substring(suffixPos);
                        columns[j] = columns[j].Substring(0, suffixPos);
                        headers[j] = columns[j].Substring(0, suffixPos);
                    }
                    if (columns[j].EndsWith("/linefeed"))
                    {
                        int suffixPos = columns[j].IndexOf("/linefeed");
                        formats[j] = columns[j].Substring(suffixPos);
                        columns[j] = columns[j].Substring(0, suffixPos);
                        headers[j] = columns[j].Substring(0, suffixPos);
                    }
                    // "/editors" and "/members" are removed, and the bare name becomes both format
                    // and header.
                    if (columns[j].EndsWith("/editors"))
                    {
                        columns[j] = columns[j].Replace("/editors", "");
                        formats[j] = columns[j];
                        headers[j] = columns[j];
                    }
                    else if (columns[j].EndsWith("/members"))
                    {
                        columns[j] = columns[j].Replace("/members", "");
                        formats[j] = columns[j];
                        headers[j] = columns[j];
                    }
                    // An '=' in the name makes the text from the first '=' of formats[j], '='
                    // included, the format: "Price=N2" gives column and header "Price" and format
                    // "=N2". Except in "=form:" formats, '¦' becomes ';', which lets a format
                    // carry semicolons that would otherwise split the template. A ':' left before
                    // the '=' keeps only the header text after it. "=markrow" sets markRows.
                    if (columns[j].Contains("="))
                    {
                        equalPos = formats[j].IndexOf("=");
                        formats[j] = formats[j].Substring(equalPos);
                        if (formats[j] == "=markrow")
                        {
                            markRows = true;
                        }
                        if (!formats[j].ToLower().StartsWith("=form:"))
                        {
                            formats[j] = formats[j].Replace("¦", ";");
                        }
                        equalPos = columns[j].IndexOf("=");
                        headers[j] = columns[j].Substring(0, equalPos);
                        if (headers[j].Contains(":"))
                        {
                            int colonPos = headers[j].IndexOf(":");
                            headers[j] = headers[j].Substring(colonPos + 1);
                        }
                        columns[j] = columns[j].Substring(0, equalPos);
                        // Unless some entry so far used "::", an '=' entry drops its single-colon
                        // style.
                        if (!fstylesProvided)
                        {
                            styles[j] = "";
                        }
                    }
                    // "Col|Header" sets the header to the text after the first '|' and cuts the
                    // name before it.
                    if (columns[j].Contains("|"))
                    {
                        int pipePos = columns[j].IndexOf("|");
                        headers[j] = columns[j].Substring(pipePos + 1);
                        columns[j] = columns[j].Substring(0, pipePos);
                    }
                    // With localize, each header is replaced by the AELS resource of that name for
                    // the current language.
                    if (localize)
                    {
                        if (trace)
                        {
                            debugLog = debugLog + "<li>Column Label=" + headers[j];
                        }
                        headers[j] = SPUtility.GetLocalizedString("$Resources:" + headers[j], "AELS", lcid);
                        if (trace)
                        {
                            debugLog = debugLog + "|" + headers[j];
                        }
                    }
                    // usesAttachmentColumn records whether the template shows the attachment
                    // column named by the app setting or the attachments option.
                    if (columns[j] == attachmentColumn)
                    {
                        usesAttachmentColumn = true;
                    }
                }

                // Unless showall is on, the grid is suppressed on the first request and appears
                // only after a filter action. Query-string values that pre-fill a filter below
                // clear this flag, so the grid then shows at once.
                suppressGV = !showAll && !this.Page.IsPostBack;
                // headText is added to Controls either at the top, when the header text starts
                // with '^', or after the filter area further down.
                headText = new LiteralControl();
                bool textFilter = false;
                bool searchButtonNeeded = false;
                // In the header text, "{textfilter}" marks where a text box goes, text after '|'
                // becomes searchText, and "{searchbutton}" adds a filter button. For "Find
                // {textfilter} now|Type a name", headText gets "Find ", " now" follows the box,
                // and "Type a name" shows while the grid is suppressed.
                if (!string.IsNullOrEmpty(_HeaderText))
                {
                    headerText = _HeaderText;
                    headerHasSearchbox = headerText.Contains("{textfilter}");
                    fetchHeaderText = !headerText.StartsWith("^");
                    if (!fetchHeaderText)
                    {
                        this.Controls.Add(headText);
                        headerText = headerText.Substring(1);
                    }
                    int pipePos = headerText.IndexOf('|');
                    if (pipePos >= 0)
                    {
                        searchText = headerText.Substring(pipePos + 1);
                        headerText = headerText.Remove(pipePos);
                    }
                    if (headerHasSearchbox)
                    {
                        // The header box takes filter slot 0, both tbox[0] and focusTextbox 0,
                        // which is why the search filter loop later starts at index 1 when the
                        // header has a box.
                        textFilter = true;
                        tbox[0] = new TextBox();
                        focusTextbox = 0;
                        tbox[0].ID = webPartID + "tbox0";
                        tbox[0].AutoPostBack = tboxAutopostback;
                        tbox[0].CssClass = "ms-input";
                        tbox[0].Columns = 25;
                        tbox[0].Width = 180;
                        if (!string.IsNullOrEmpty(placeHolderFilterText))
                        {
                            tbox[0].Attributes.Add("placeholder", placeHolderFilterText);
                        }
                        // An s parameter pre-fills the header box, makes it post back, and shows
                        // the grid right away.
                        string textCol = HttpContext.Current.Request.QueryString["s"];
                        if (!string.IsNullOrEmpty(textCol))
                        {
                            tbox[0].Text = textCol;
                            tbox[0].AutoPostBack = true;
                            suppressGV = false;
                        }
                        this.Controls.Add(tbox[0]);
                        if (headerText.Contains("{searchbutton}"))
                        {
                            searchButtonNeeded = true;
                            headerText = headerText.Replace("{searchbutton}", "");
                            this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
                            // The header's filter button and reset input use the fixed "UserButton
                            // AELSButton" class, while the filter area buttons further down take
                            // their classes from the button class options.
                            FilterButton = new Button();
                            FilterButton.ID = "FilterButton";
                            FilterButton.Text = " " + localeString[0] + " ";
                            FilterButton.CssClass = "UserButton AELSButton";
                            FilterButton.Click += new EventHandler(FilterButton_Click);
                            if (disableSubmitBehavior)
                            {
                                FilterButton.UseSubmitBehavior = false;
                            }
                            this.Controls.Add(FilterButton);
                            if (!string.IsNullOrEmpty(resetButton))
                            {
                                // A caption starting with '@' asks for the localized reset caption
                                // from the AELS resources instead of the literal text; the refresh
                                // caption below follows the same rule.
                                if (resetButton.StartsWith("@"))
                                {
                                    resetButton = SPUtility.GetLocalizedString("$Resources:ResetButton", "AELS", lcid);
                                }
                                this.Controls.Add(new LiteralControl("&nbsp;<input class='UserButton AELSButton' type='button' onclick='resetAELSfilter(\"" + this.ID + "\")' value='" + HttpUtility.HtmlAttributeEncode(resetButton) + "' />"));
                                // reset.js is an embedded resource registered by type and name, so
                                // registration by several instances adds it once.
                                Page.ClientScript.RegisterClientScriptResource(this.GetType(), "AEListSearchWebpart.reset.js");
                            }
                            if (!string.IsNullOrEmpty(refreshButton))
                            {
                                if (refreshButton.StartsWith("@"))
                                {
                                    refreshButton = SPUtility.GetLocalizedString("$Resources:RefreshButton", "AELS", lcid);
                                }
                                this.Controls.Add(new LiteralControl("&nbsp;<input class=\"UserButton AELSButton\" type=\"button\" onclick='refreshAELSpage()' value='" + HttpUtility.HtmlAttributeEncode(refreshButton) + "' />"));
                            }
                        }
                        // The placeholder is located after "{searchbutton}" was removed, so the
                        // positions refer to the final text. Everything after the 12-character
                        // "{textfilter}" is added after the buttons, so the order is text, box,
                        // buttons, rest.
                        int tbp = headerText.IndexOf("{textfilter}");
                        headText.Text = headerText.Substring(0, tbp);
                        this.Controls.Add(new LiteralControl(headerText.Substring(tbp + 12)));
                        headerText = "";
                    }
                }


                // findText is always added, but carries the search hint only while the grid is
                // suppressed.
                findText = new LiteralControl();
                if (suppressGV && !string.IsNullOrEmpty(searchText))
                {
                    findText.Text = "<p style='margin-top:3px; margin-bottom:4px'>" + searchText + "</p>";
                }
                this.Controls.Add(findText);

                // azcolumn in the query string replaces the A–Z column property.
                azColumn = _AZColumn;
                if (HttpContext.Current.Request.QueryString["azcolumn"] != null)
                {
                    azColumn = HttpContext.Current.Request.QueryString["azcolumn"];
                }

                // The A–Z value is "Column" with optional suffixes, each cut from its first
                // occurrence to the end, in this order: "/chars=", "/hoverstyle=", "/style="
                // (which may hold "/activestyle="), "/clear=", then a trailing "/viewall=0" and a
                // trailing '!'. They must therefore be written in reverse order:
                // "Title!/viewall=0/clear=All/style=S/chars=ABC" gives column Title, characters
                // ABC, style S and clear text All.
                if (!string.IsNullOrEmpty(azColumn))
                {
                    try
                    {
                        azColumn = azColumn.Trim();
                        // Button style and characters come from app settings when present, else
                        // from the built-in style and the letters A to Z.
                        azStyle = System.Configuration.ConfigurationSettings.AppSettings["AELS_AZstyle"];
                        if (string.IsNullOrEmpty(azStyle))
                        {
                            azStyle = "background-color:#0072C6;color:white;margin-right:3px;padding:3px;padding-bottom:2px";
                        }
                        azStyleActive = System.Configuration.ConfigurationSettings.AppSettings["AELS_AZstyleActive"] ?? "";
                        azChars = System.Configuration.ConfigurationSettings.AppSettings["AESD_AZ"];
                        if (string.IsNullOrEmpty(azChars))
                        {
                            azChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
                        }
                        if (azColumn.Contains("/chars="))
                        {
                            int posAZC = azColumn.IndexOf("/chars=");
                            azChars = azColumn.Substring(posAZC + 7);
                            azColumn = azColumn.Substring(0, posAZC);
                        }
                        if (azColumn.Contains("/hoverstyle=")) {
                            int posCSH = azColumn.IndexOf("/hoverstyle=");
                            azStyleHover = azColumn.Substring(posCSH + 12);
                            azColumn = azColumn.Substring(0, posCSH);
                        }
                        if (azColumn.Contains("/style=")) {
                            int posCS = azColumn.IndexOf("/style=");
                            azStyle = azColumn.Substring(posCS + 7);
                            azColumn = azColumn.Substring(0, posCS);
                            // A custom style also clears the separator shown between characters.
                            azSeparator = "";
                            if (azStyle.Contains("/activestyle=")) {
                                int posCSA = azStyle.IndexOf("/activestyle=");
                                azStyleActive = azStyle.Substring(posCSA + 13);
                                azStyle = azStyle.Substring(0, posCSA);
                            }
                            if (trace) {
                                debugLog = debugLog + "<li>AZ Style=" + azStyle + "/active=" + azStyleActive;                            
                            }
                        }
                        if (azColumn.Contains("/clear="))
                        {
                            int posAZC = azColumn.IndexOf("/clear=");
                            // Text from "/clear=" is HTML-encoded here, while the AELS_AZclear
                            // fallback is taken as it stands.
                            azClear = HttpUtility.HtmlEncode(azColumn.Substring(posAZC + 7));
                            azColumn = azColumn.Substring(0, posAZC);
                        }
                        if (string.IsNullOrEmpty(azClear))
                        {
                            azClear = System.Configuration.ConfigurationSettings.AppSettings["AELS_AZclear"];
                        }
                        // viewAll is true when "/viewall=0" is present, and that is the case which
                        // leaves out the view-all entry below.
                        bool viewAll = azColumn.EndsWith("/viewall=0");
                        if (viewAll)
                        {
                            azColumn = azColumn.Replace("/viewall=0", "");
                        }
                        // A trailing '!' preselects "A" the first time, while ViewState holds no
                        // index yet; Replace removes every '!' from the name.
                        if (azColumn.EndsWith("!"))
                        {
                            azColumn = azColumn.Replace("!", "");
                            if (ViewState["azIndex"] == null)
                            {
                                azIndex = "A";
                                azActive = "A";
                                this.ViewState["azIndex"] = azIndex;
                            }
                        }
                        // azindex in the query string sets the initial letter, but only while
                        // ViewState holds none, so a letter picked on postback is not overwritten.
                        if ((HttpContext.Current.Request.QueryString["azindex"] != null) && (ViewState["azIndex"] == null))
                        {
                            String azI = HttpContext.Current.Request.QueryString["azindex"];
                            azIndex = azI;
                            azActive = azI;
                            this.ViewState["azIndex"] = azIndex;
                        }
                        this.Controls.Add(new LiteralControl("<p class=AELSazindex style='text-align:left; margin-top:5px; margin-bottom:1px'>"));
                        string onmouseoverStyle = "";
                        // With a hover style, the mouse-out color is cut from azStyle between
                        // "background-color:" and the next ';', 17 being the length of
                        // "background-color:". "background-color:#123;color:white" yields "#123";
                        // without such a pair the default stays. Both colors are JavaScript- and
                        // attribute-encoded for the inline handlers.
                        if (!string.IsNullOrEmpty(azStyleHover))
                        {
                            string mouseoutColor = "#0072C6";
                            int bgc = azStyle.IndexOf("background-color:");
                            if (bgc >= 0)
                            {
                                int bgc2 = azStyle.IndexOf(";", bgc + 17);
                                if (bgc2 >= 0)
                                {
                                    mouseoutColor = azStyle.Substring(bgc + 17, bgc2 - bgc - 17);
                                }
                            }
                            if (trace)
                            {
                                debugLog = debugLog + "<li>Mouseout Color=" + mouseoutColor;
                            }
                            onmouseoverStyle = " onmouseover=\"this.style.background='" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(azStyleHover)) +
                                               "';\" onmouseout=\"this.style.background='" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(mouseoutColor)) + "'\"";
                            // The active letter's mouse-out color comes from an azStyleActive
                            // entry that starts exactly with "background-color:"; a leading space
                            // keeps the default. activeHover stores the finished handler text for
                            // the active letter.
                            string activeColor = "#FF8A00";
                            string[] activeStyles = azStyleActive.Split(';');
                            for (int i = 0; i < activeStyles.Length; i++)
                            {
                                if (activeStyles[i].StartsWith("background-color:"))
                                {
                                    activeColor = activeStyles[i].Substring(17);
                                }
                            }
                            activeHover = " onmouseover=\"this.style.background='" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(azStyleHover)) +
                                               "';\" onmouseout=\"this.style.background='" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(activeColor)) + "'\"";
                        }
                    // '[' and ']' are appended as sentinel characters. '[' becomes the view-all
                    // link unless "/viewall=0" was given, and ']' becomes the clear link when
                    // clear text exists, so the characters ABC plus both give five buttons.
                    if (!viewAll)
                    {
                        azChars = azChars + "[";
                    }
                        if (!string.IsNullOrEmpty(azClear))
                    {
                        azChars = azChars + "]";
                    }

                    // Each character becomes a LinkButton whose ID is the character itself, all
                    // sharing azSubmit_Click. Its label is the encoded character, the view-all
                    // text with non-breaking spaces for '[', or the clear text for ']', whose
                    // client click also resets the filter.
                    for (int kz = 0; kz < azChars.Length; kz++)
                    {
                        LinkButton btnAZ = new LinkButton();
                        btnAZ.ID = azChars[kz].ToString();
                        string btnTextChar = HttpUtility.HtmlEncode(azChars[kz].ToString());
                        if (btnAZ.ID == "[")
                        {
                            btnTextChar = localeString[1].Replace(" ", "&nbsp;");
                        }
                        if (btnAZ.ID == "]")
                        {
                            btnTextChar = azClear;
                        }
                        btnAZ.Text = "<span class=AESDazcharacter style='" + HttpUtility.HtmlAttributeEncode(azStyle) + "'"+ onmouseoverStyle + ">&nbsp;" + btnTextChar + "&nbsp;</span><span style='color:#d0d0d0'>" + azSeparator + "</span>";
                        if (btnAZ.ID == "]")
                        {
                            btnAZ.OnClientClick = "resetAELSfilter()";
                            Page.ClientScript.RegisterClientScriptResource(this.GetType(), "AEListSearchWebpart.reset.js");
                        }
                        btnAZ.CssClass = "AZlink";
                        btnAZ.Click += new EventHandler(azSubmit_Click);
                        btnAZ.EnableViewState = true;
                        this.Controls.Add(btnAZ);
                        // A line break follows the button whose encoded label equals the azsplit
                        // character, so "M" splits A–M from N–Z.
                        if (!string.IsNullOrEmpty(azSplitCharacter))
                        {
                            if (azSplitCharacter == btnTextChar)
                            {
                                this.Controls.Add(new LiteralControl("<br/>"));
                            }
                        }
                    }            
                        this.Controls.Add(new LiteralControl("</p>"));
            }
                    catch (Exception ex)
                    {
                        // Errors in the A–Z area are reported, and the remaining controls are
                        // still built.
                        errorMessages = errorMessages + "<br>AZ Filter Create Error: " + ex.Message;
                    }
                }
                // View Combo

                string viewComboLabel = "View";
                // view in the query string replaces the view list only in isSPFx mode.
                string viewName = _ViewName;
                if (isSPFx && (HttpContext.Current.Request.QueryString["view"] != null))
                {
                    viewName = HttpContext.Current.Request.QueryString["view"];
                }
                // The view list is "View1;View2|Label", and the label is taken after the last '|',
                // so per-view '|' parts stay in the names. More than one view gives a combo, while
                // the label "tabs" builds tabs instead: "Open|<b>O</b>;Closed|tabs" makes two
                // tabs, the first showing the given markup and the second its encoded name.
                if (!string.IsNullOrEmpty(viewName))
                {
                    if (viewName.Contains("|"))
                    {
                        int pipePos = viewName.LastIndexOf("|");
                        viewComboLabel = viewName.Substring(pipePos + 1);
                        viewName = viewName.Substring(0, pipePos);
                    }
                    viewNames = viewName.Split(';');
                    hasViewCombo = viewNames.Length > 1;
                    if (hasViewCombo)
                    {
                        hasViewTabs = viewComboLabel == "tabs";
                        if (hasViewTabs)
                        {
                            hasViewCombo = false;
                            for (int t = 0; t <= viewNames.Length - 1; t++)
                            {
                                string vIcon = viewNames[t];
                                int vfp = viewNames[t].IndexOf('|');
                                if (vfp > 0)
                                {
                                    viewNames[t] = vIcon.Substring(0, vfp);
                                    vIcon = vIcon.Substring(vfp + 1);
                                }
                                else vIcon = HttpUtility.HtmlEncode(vIcon);
                                // Each tab posts back with this part's ID as target and "AELSTab_"
                                // plus the view name as argument, then returns false so the click
                                // goes no further. The cell id drops spaces and dots and turns ':'
                                // into '_', so "My View 2.1" becomes "MyView21".
                                string btnView = " ONCLICK=\"javascript:__doPostBack('" + this.ID + "', 'AELSTab_" + HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(viewNames[t])) + "');javascript:return false;\"";
                                viewTabs = viewTabs + "<td id='AELStab" + this.ID + "_" + HttpUtility.HtmlAttributeEncode(viewNames[t].Replace(" ", "").Replace(".", "").Replace(":", "_")) + "' title='select View..' class=AELSTab style='" + tabCss + "'" + btnView + ">" + vIcon + "</td>";
                            }
                        }
                    }
                }

                //////////// SEARCH FILTER 

                searchFilter = _SearchFilter;
                // searchbox in the query string replaces the filter definition, with "[]" standing
                // for '#'.
                if (HttpContext.Current.Request.QueryString["searchbox"] != null)
                {
                    searchFilter = HttpContext.Current.Request.QueryString["searchbox"].Replace("[]", "#");
                }
                // The filter area is built when there are filters or a view combo; view tabs alone
                // do not open it.
                if (!string.IsNullOrEmpty(searchFilter) || hasViewCombo)
                {
                    // This local flag from "/vertical" only adds line breaks and spacing around
                    // labels; the table layout follows the _SearchFilterVertical property instead.
                    bool searchFilterVertical = false;
                    // Flags are removed from the end by fixed length, 9 for "/vertical" and
                    // "/nobutton" and 6 for "/focus", in this order, so they must be written
                    // "/focus/nobutton/vertical". "/columns=" and "/style=" are cut from their
                    // position to the end afterwards, so style must precede columns:
                    // "A;B/style=S/columns=3/focus/nobutton/vertical".
                    if (searchFilter.EndsWith("/vertical"))
                    {
                        searchFilterVertical = true;
                        searchFilter = searchFilter.Substring(0, searchFilter.Length - 9);
                    }
                    bool showFilterButton = true;
                    if (searchFilter.EndsWith("/nobutton"))
                    {
                        showFilterButton = false;
                        searchFilter = searchFilter.Substring(0, searchFilter.Length - 9);
                    }
                    // In web part edit mode, or when the wiki edit field posts "edit", the filter
                    // button is hidden, which also makes the filter controls post back on change.
                    WebPartManager wpManager = WebPartManager.GetCurrentWebPartManager(this.Page);
                    if (wpManager != null && wpManager.DisplayMode == WebPartManager.EditDisplayMode)
                    {
                        showFilterButton = false;
                    } else if (this.Page.Request.Form["ctl00$PlaceHolderMain$btnWikiEdit"] == "edit")
                    {
                        showFilterButton = false;
                    }
                    bool initialFocus = false;
                    if (searchFilter.EndsWith("/focus"))
                    {
                        initialFocus = true;
                        searchFilter = searchFilter.Substring(0, searchFilter.Length - 6);
                    }
                    // "/columns=N" lays the filters out as a table of N label and control pairs
                    // per row; a non-numeric N is reported and leaves the count at 0.
                    int filterColumnCount = 0;
                    int spos = searchFilter.IndexOf("/columns=");
                    if (spos > 0)
                    {
                        string colsFilter = searchFilter.Substring(spos + 9);
                        searchFilter = searchFilter.Substring(0, spos);
                        if (Int32.TryParse(colsFilter, out filterColumnCount) == false)
                        {
                            errorMessages = errorMessages + "<br>Filter Column Error: " + colsFilter;
                        }
                    }
                    string boxBackgroundColor = "#ececec";
                    if (!string.IsNullOrEmpty(wpBGColor))
                    {
                        boxBackgroundColor = wpBGColor;
                    }
                    // The box background is the webpartcolor background or a default color.
                    // Vertical and multi-column layouts use padding only, and "/style=" replaces
                    // the style altogether.
                    string boxStyle = "background-color:" + boxBackgroundColor + ";width:100%;margin-top:5px;margin-bottom:4px;box-sizing:border-box";
                    if (_SearchFilterVertical || (filterColumnCount > 0))
                    {
                        boxStyle = "padding:3px; margin-top:5px";
                    }
                    if (_SearchFilterVertical)
                    {
                        cssStyle = ".AELSsearchbox TR TD {padding-bottom:3px} " + cssStyle;
                    }
                    spos = searchFilter.IndexOf("/style=");
                    if (spos > 0)
                    {
                        boxStyle = searchFilter.Substring(spos + 7);
                        searchFilter = searchFilter.Substring(0, spos);
                    }
                    bool filterHasAutoComplete = false;
                    // A leading '!' on the whole definition marks auto-complete use, which later
                    // makes the filter button the form's default button.
                    if (searchFilter.StartsWith("!"))
                    {
                        filterHasAutoComplete = true;
                        searchFilter = searchFilter.Substring(1);
                    }
                    // Date ('#') and radio ('*') filters, at the start or after ';' or "¬", switch
                    // the area to a table; otherwise text boxes and combos sit in a paragraph.
                    bool combosExist = (searchFilter.StartsWith("#") || searchFilter.Contains(";#") || searchFilter.StartsWith("*") || searchFilter.Contains(";*") || searchFilter.Contains(";¬*"));
                    if (_SearchFilterVertical || (filterColumnCount > 0))
                        this.Controls.Add(new LiteralControl("<table class=AELSsearchbox border=0 style='" + boxStyle + "'>"));
                    else if (combosExist)
                        this.Controls.Add(new LiteralControl("<table class=AELSsearchbox border=0 style='" + boxStyle + "'>"));
                    else
                        this.Controls.Add(new LiteralControl("<p class=AELSsearchbox style='padding:2px 0 2px 5px;" + boxStyle + "'>"));

                    // The column selector gets its own cell in table layout; its literal is added
                    // empty here.
                    if (hasColumnSelector)
                    {
                        if (combosExist) this.Controls.Add(new LiteralControl("<tr><td>"));
                        columnSelectButton = new LiteralControl();
                        this.Controls.Add(columnSelectButton);
                        if (combosExist) this.Controls.Add(new LiteralControl("</td>"));
                    }
                    // The combo label "newline" shows as "View" and puts a line break after the
                    // combo.
                    if (hasViewCombo)
                    {
                        Label viewNameLabel = new Label();
                        bool viewOnNew = (viewComboLabel == "newline");
                        if (viewOnNew)
                        {
                            viewComboLabel = "View";
                        }
                        viewNameLabel.Text += viewComboLabel + ":&nbsp;";
                        this.Controls.Add(viewNameLabel);
                        ViewCombo = new DropDownList();
                        ViewCombo.ID = "AELSviewcombo";
                        for (int t = 0; t <= viewNames.Length - 1; t++)
                        {
                            ViewCombo.Items.Add(new ListItem(viewNames[t], viewNames[t]));
                        }
                        // The view combo posts back on every change and is handled by
                        // ViewCombo_SelectedIndexChanged.
                        ViewCombo.AutoPostBack = true;
                        ViewCombo.SelectedIndexChanged += new EventHandler(ViewCombo_SelectedIndexChanged);
                        this.Controls.Add(ViewCombo);
                        if (viewOnNew)
                        {
                            this.Controls.Add(new LiteralControl("<br/>"));
                        }
                    }
                    // "/refreshbutton=" is cut first and "/resetbutton=" second, so the reset
                    // suffix must come before the refresh suffix. An AErefresh parameter then
                    // marks a refresh, which stops query-string values from pre-filling filters.
                    if (!string.IsNullOrEmpty(searchFilter))
                    {
                        bool isRefresh = false;
                        spos = searchFilter.IndexOf("/refreshbutton=");
                        if (spos > 0)
                        {
                            refreshButton = searchFilter.Substring(spos + 15);
                            searchFilter = searchFilter.Substring(0, spos);
                            isRefresh = this.Page.Request.QueryString["AErefresh"] != null;
                        }
                        spos = searchFilter.IndexOf("/resetbutton=");
                        if (spos > 0)
                        {
                            resetButton = searchFilter.Substring(spos + 13);
                            searchFilter = searchFilter.Substring(0, spos);
                        }
                        searchFilter = searchFilter.Trim(' ');
                        searchFilter = searchFilter.TrimEnd(';');
                        // Cascading needs a '^' entry after the first one and no "=joinfield:"
                        // format in the template. sFilter and sCompar start as copies of the same
                        // split, and each loop pass rewrites slot j of both.
                        hasCascadedCombos = searchFilter.Contains(";^") && !template.Contains("=joinfield:");
                        sFilter = searchFilter.Split(';');
                        sCompar = searchFilter.Split(';');
                        // sfLabelCol is the colspan of the vertical button row, raised to 4 by a
                        // '>'-prefixed date filter.
                        int sfLabelCol = 2;
                        int sfOffs = 0;
                        // With a header text box, slot 0 belongs to that box: the first entry of
                        // the definition gets no control, and an empty value list is added so that
                        // comboValues[j] still lines up with filter j.
                        if (headerHasSearchbox)
                        {
                            sfOffs = 1;
                            comboValues.Add(new ArrayList());
                        }
                        for (int j = sfOffs; j < sFilter.Length; j++)
                        {
                            try
                            {
                                string eachFilter = sFilter[j];
                                if (trace)
                                {
                                    debugLog = debugLog + "<li>Filter=" + eachFilter;
                                }
                                // A '>' prefix continues the previous vertical row instead of
                                // starting a new one, and hasTwoColumns looks one entry ahead so
                                // that the current row is left open for it.
                                bool searchSkipColumn = eachFilter.StartsWith(">");
                                if (searchSkipColumn)
                                {
                                    eachFilter = eachFilter.Substring(1);
                                }
                                bool hasTwoColumns = false;
                                if (j < sFilter.Length - 1)
                                {
                                    hasTwoColumns = sFilter[j+1].StartsWith(">");
                                }
                                if (_SearchFilterVertical && !searchSkipColumn)
                                    this.Controls.Add(new LiteralControl("<tr><td>"));
                                else if (filterColumnCount > 0)
                                {
                                    // For N columns a row opens at j = 0, N, 2N and so on and
                                    // closes after j = N-1, 2N-1; with 3 columns rows open at 0
                                    // and 3 and close after 2 and 5.
                                    if ((j % filterColumnCount) == 0)
                                    {
                                        this.Controls.Add(new LiteralControl("<tr>"));
                                    }
                                    this.Controls.Add(new LiteralControl("<td>"));
                                }
                                else if (combosExist)
                                {
                                    // In combo table layout a '¬' prefix starts a new table row,
                                    // and the first entry opens the row unless the column selector
                                    // already did.
                                    if (eachFilter.StartsWith("¬"))
                                    {
                                        this.Controls.Add(new LiteralControl("</tr><tr>"));
                                    }
                                    if (j == 0 && !hasColumnSelector)
                                    {
                                        this.Controls.Add(new LiteralControl("<tr>"));
                                    }
                                    this.Controls.Add(new LiteralControl("<td class=AELSFilterLabel style='width:10px;white-space:nowrap'>"));
                                }
                                else if (boxFilters)
                                {
                                    this.Controls.Add(new LiteralControl("<div class=AELSFilterBox style='float:left;padding:5px;margin-right:8px'>"));
                                }

                                Label searchLabel = new Label();
                                bool setFocus = false;
                                bool comboDescending = false;
                                bool isRequired = false;
                                // Each per-slot flag starts from its default here, and the
                                // suffixes parsed below set it.
                                comboNoBlank[j] = false;
                                comboShortDate[j] = false;
                                comboIsJoin[j] = false;
                                comboIsNumeric[j] = false;
                                comboIsSPDS[j] = false;
                                comboSort[j] = true;
                                comboEmptyValue[j] = "";
                                filterIsMandatory[j] = false;
                                filterIsNumeric[j] = false;
                                filterIsLookup[j] = false;
                                filterIsNoCaml[j] = false;
                                filterIsDateTime[j] = false;
                                filterDefault[j] = "";
                                string tooltip = "";
                                // '¬' breaks the line before this filter. A date filter gets no
                                // <br>, and non-vertical layouts add a space.
                                if (eachFilter.StartsWith("¬"))
                                {
                                    eachFilter = eachFilter.Substring(1);
                                    if (!eachFilter.StartsWith("#"))  // save space for '#' date-time
                                    {
                                        searchLabel.Text = "<br>";
                                    }
                                    if (!searchFilterVertical)
                                    {
                                        searchLabel.Text += "&nbsp;";
                                    }
                                }
                                else if (j > 0 || hasViewCombo)
                                {
                                    // Later filters, or the first one after a view combo, are
                                    // separated by two spaces in paragraph layout.
                                    if (!_SearchFilterVertical && filterColumnCount == 0 && !searchFilterVertical)
                                    {
                                        searchLabel.Text = "&nbsp;&nbsp;";
                                    }
                                }
                                // Suffixes are tested at the end one after another in a fixed
                                // order, so they must be written in reverse:
                                // "@Status/noblank/desc" works, but in "@Status/desc/noblank" the
                                // desc suffix is not at the end when it is tested and stays in the
                                // name. "/tooltip=", "/default=" and "/empty=" cut everything
                                // after them, so "/tooltip=" must be the very last. A leading '!'
                                // requests focus.
                                if (eachFilter.StartsWith("!"))
                                {
                                    setFocus = true;
                                    eachFilter = eachFilter.Substring(1);
                                }
                                if (eachFilter.Contains("/tooltip="))
                                {
                                    int tpos = eachFilter.IndexOf("/tooltip=");
                                    tooltip = eachFilter.Substring(tpos + 9);
                                    eachFilter = eachFilter.Substring(0, tpos);
                                }
                                if (eachFilter.EndsWith("/hilite"))
                                {
                                    eachFilter = eachFilter.Replace("/hilite", "");
                                    hiliteFilter = eachFilter;
                                    hiliteFilterID = j;
                                }
                                // Only one of /number, /lookup and /nocaml is honoured per filter.
                                // /nocaml also adds the column name to postFilterColumns and sets
                                // interactivePostFilter.
                                if (eachFilter.EndsWith("/number"))
                                {
                                    filterIsNumeric[j] = true;
                                    eachFilter = eachFilter.Replace("/number", "");
                                }
                                else if (eachFilter.EndsWith("/lookup"))
                                {
                                    filterIsLookup[j] = true;
                                    eachFilter = eachFilter.Replace("/lookup", "");
                                }
                                else if (eachFilter.EndsWith("/nocaml"))
                                {
                                    filterIsNoCaml[j] = true;
                                    eachFilter = eachFilter.Replace("/nocaml", "");
                                    postFilterColumns.Add(eachFilter);
                                    interactivePostFilter = true;
                                }
                                if (eachFilter.EndsWith("/desc"))
                                {
                                    comboDescending = true;
                                    eachFilter = eachFilter.Replace("/desc", "");
                                }
                                if (eachFilter.EndsWith("/noblank"))
                                {
                                    comboNoBlank[j] = true;
                                    eachFilter = eachFilter.Replace("/noblank", "");
                                }
                                // /integer treats combo values as numbers and also leaves out the
                                // blank entry.
                                if (eachFilter.EndsWith("/integer"))
                                {
                                    comboIsNumeric[j] = true;
                                    comboNoBlank[j] = true;
                                    eachFilter = eachFilter.Replace("/integer", "");
                                }
                                if (eachFilter.EndsWith("/mandatory"))
                                {
                                    filterIsMandatory[j] = true;
                                    eachFilter = eachFilter.Replace("/mandatory", "");
                                }
                                if (eachFilter.EndsWith("/required"))
                                {
                                    isRequired = true;
                                    eachFilter = eachFilter.Replace("/required", "");
                                }
                                if (eachFilter.EndsWith("/nosort"))
                                {
                                    comboSort[j] = false;
                                    eachFilter = eachFilter.Replace("/nosort", "");
                                }
                                if (eachFilter.EndsWith("/datetime"))
                                {
                                    filterIsDateTime[j] = true;
                                    eachFilter = eachFilter.Replace("/datetime", "");
                                }
                                if (eachFilter.EndsWith("/autocomplete"))
                                {
                                    autoComplete = true;
                                    eachFilter = eachFilter.Replace("/autocomplete", "");
                                }
                                if (eachFilter.Contains("/default="))
                                {
                                    int defaultPos = eachFilter.IndexOf("/default=");
                                    filterDefault[j] = eachFilter.Substring(defaultPos + 9);
                                    eachFilter = eachFilter.Substring(0, defaultPos);
                                }
                                // "/date" is matched anywhere in the remaining text, so it is
                                // tested only after "/datetime" has been removed from the end.
                                if (eachFilter.Contains("/date"))
                                {
                                    comboShortDate[j] = true;
                                    eachFilter = eachFilter.Replace("/date", "");
                                }
                                // The "/empty=" text gets a leading space and becomes the blank
                                // entry of a preset item list.
                                if (eachFilter.Contains("/empty="))
                                {
                                    int emptyPos = eachFilter.IndexOf("/empty=");
                                    comboEmptyValue[j] =  " "+ eachFilter.Substring(emptyPos+7);
                                    eachFilter = eachFilter.Substring(0, emptyPos);
                                }
                                string filterWidth = "";
                                // A ':' gives the control width in pixels, so "Title:120" sets
                                // 120. Page field references and '^' joins keep their colons. A
                                // non-numeric width throws when the control is built, and this
                                // filter is skipped.
                                if (eachFilter.Contains(":") && !eachFilter.Contains("[PageFieldValue:") && !eachFilter.StartsWith("^"))
                                {
                                    int columnwidthPos = eachFilter.IndexOf(":");
                                    filterWidth = eachFilter.Substring(columnwidthPos + 1);
                                    eachFilter = eachFilter.Substring(0, columnwidthPos);
                                }
                                // The comparison suffix is tested with "<>" before '>' and '<',
                                // and the label shows the operator when labelcompare is on:
                                // "Amount>=" gives operator ">=" and the label "Amount >=". A
                                // trailing '*' sets "*" without changing the label.
                                sCompar[j] = "";
                                string sepLabel = ":";
                                if (eachFilter.EndsWith("<>"))
                                {
                                    sCompar[j] = "<>";
                                    eachFilter = eachFilter.Substring(0, eachFilter.Length - 2);
                                    if (labelCompare)
                                    {
                                        sepLabel = " <>";
                                    }
                                }
                                else if (eachFilter.EndsWith(">"))
                                {
                                    sCompar[j] = ">";
                                    eachFilter = eachFilter.Substring(0, eachFilter.Length - 1);
                                    if (labelCompare)
                                    {
                                        sepLabel = " >";
                                    }
                                }
                                else if (eachFilter.EndsWith("<"))
                                {
                                    sCompar[j] = "<";
                                    eachFilter = eachFilter.Substring(0, eachFilter.Length - 1);
                                    if (labelCompare)
                                    {
                                        sepLabel = " <";
                                    }
                                }
                                else if (eachFilter.EndsWith(">="))
                                {
                                    sCompar[j] = ">=";
                                    eachFilter = eachFilter.Substring(0, eachFilter.Length - 2);
                                    if (labelCompare)
                                    {
                                        sepLabel = " >=";
                                    }
                                }
                                else if (eachFilter.EndsWith("<="))
                                {
                                    sCompar[j] = "<=";
                                    eachFilter = eachFilter.Substring(0, eachFilter.Length - 2);
                                    if (labelCompare)
                                    {
                                        sepLabel = " <=";
                                    }
                                }
                                else if (eachFilter.EndsWith("=="))
                                {
                                    sCompar[j] = "==";
                                    eachFilter = eachFilter.Substring(0, eachFilter.Length - 2);
                                    if (labelCompare)
                                    {
                                        sepLabel = " =";
                                    }
                                }
                                else if (eachFilter.EndsWith("*"))
                                {
                                        sCompar[j] = "*";
                                        eachFilter = eachFilter.Substring(0, eachFilter.Length - 1);
                                }
                                // A combo named with '@' and ending in '%' is a wildcard combo,
                                // and the '%' is removed from the name.
                                comboWildcard[j] = eachFilter.EndsWith("%") && eachFilter.StartsWith("@");
                                if (comboWildcard[j])
                                {
                                    eachFilter = eachFilter.Remove(eachFilter.Length - 1, 1);
                                    if (trace)
                                    {
                                        debugLog = debugLog + "<br>Combo Wildcard=" + eachFilter;
                                    }
                                }
                                string parameter = "";
                                bool hasIncludeParam = false;
                                bool hasPresetIncludes = false;
                                // Text after the first '=' is the preset value, except for '$'
                                // filters, whose '=' is handled further down. "=+a,b" on a combo
                                // is a fixed item list rather than a selection, and "Nein" becomes
                                // "No" outside "de-" cultures.
                                if (eachFilter.Contains("=") && !eachFilter.StartsWith("$"))
                                {
                                    hasIncludeParam = true;
                                    int cpos = eachFilter.IndexOf("=");
                                    parameter = eachFilter.Substring(cpos + 1);
                                    hasPresetIncludes = eachFilter.StartsWith("@") && parameter.StartsWith("+");
                                    if (hasPresetIncludes)
                                    {
                                        parameter = parameter.Substring(1);
                                        if (!CultureInfo.CurrentUICulture.Name.StartsWith("de-") && (parameter == "Nein"))
                                        {
                                            parameter = "No";
                                        }
                                    }
                                    eachFilter = eachFilter.Substring(0, cpos);
                                    // The placeholders take the current user's e-mail, display
                                    // name and login name, the current year, and the week number
                                    // counted with weeks starting on Monday and the first week
                                    // needing at least four days.
                                    parameter = parameter.Replace("{usermail}", userEmail);
                                    parameter = parameter.Replace("{username}", userFriendlyName);
                                    parameter = parameter.Replace("{uid}", userLoginName);
                                    if (parameter.Contains("{year}"))
                                    {
                                        parameter = parameter.Replace("{year}", DateTime.Today.Year.ToString());
                                    }
                                    if (parameter.Contains("{week}"))
                                    {
                                        var cal = CultureInfo.CurrentCulture.Calendar;
                                        int wn = cal.GetWeekOfYear(DateTime.Today, 
                                            System.Globalization.CalendarWeekRule.FirstFourDayWeek, 
                                            System.DayOfWeek.Monday);
                                        parameter = parameter.Replace("{week}", wn.ToString());
                                    }
                                    // {urlN} takes the Nth '/'-separated part of the URL after the
                                    // scheme. For a path host/sites/team/page.aspx, {url0} is
                                    // host, {url1} sites and {url3} page.aspx, with any query
                                    // included in the last part.
                                    if (parameter.Contains("{url"))
                                    {
                                        string url = HttpContext.Current.Request.Url.AbsoluteUri;
                                        int pos = url.IndexOf("://");
                                        if (pos > 0)
                                        {
                                            url = url.Substring(pos + 3);
                                        }
                                        string[] sUrl = url.Split('/');
                                        for (int xz = 0; xz < sUrl.Length; xz++)
                                        {
                                            parameter = parameter.Replace("{url" + xz + "}", sUrl[xz]);
                                        }
                                    }
                                }
                                else
                                {
                                    // A '@' combo without '=' loads its list from the
                                    // AELS_<name>Include app setting, where ';' becomes ',' unless
                                    // the list uses '|'. Without that setting it reads
                                    // <name>_Include.txt, or <name>_<instance>_Include.txt with
                                    // the instance option, from Features\AEListSearchWebpart
                                    // beside layouts, joining the lines with '|'; a file with
                                    // lines Open and Closed gives "Open|Closed".
                                    string comboSelects = eachFilter;
                                    if (comboSelects.StartsWith("@"))
                                    {
                                        comboSelects = comboSelects.Substring(1);
                                        parameter = System.Configuration.ConfigurationSettings.AppSettings["AELS_" + comboSelects + "Include"];
                                        if (!string.IsNullOrEmpty(parameter))
                                        {
                                            if (!parameter.Contains("|"))
                                                parameter = parameter.Replace(";", ",");
                                        }
                                        else
                                        {
                                            // Only the file name drops a '|' label part; the app
                                            // setting key uses the full name.
                                            if (comboSelects.Contains("|")) {
                                                int pipePos = comboSelects.IndexOf("|");
                                                comboSelects = comboSelects.Substring(0, pipePos);
                                            }
                                            if (!string.IsNullOrEmpty(selectLanguage))
                                            {
                                                comboSelects = comboSelects + "_" + selectLanguage;
                                            }
                                            int ipos = layoutsPath.LastIndexOf("\\");
                                            string fname = layoutsPath.Substring(0, ipos) + "\\Features\\AEListSearchWebpart\\" + comboSelects + "_Include.txt";
                                            if (trace)
                                            {
                                                debugLog = debugLog + "<br>Combo Include=" + fname;
                                            }
                                            if (File.Exists(fname))
                                            {
                                                StreamReader reader = new StreamReader(fname);
                                                while (reader.Peek() >= 0)
                                                {
                                                    string readRow = reader.ReadLine();
                                                    if (trace)
                                                    {
                                                        debugLog = debugLog + "<br>- " + readRow;
                                                    }
                                                    if (!string.IsNullOrEmpty(parameter))
                                                    {
                                                        parameter = parameter + "|";
                                                    }
                                                    parameter = parameter + readRow;
                                                }
                                                reader.Close();
                                            }
                                        }
                                    }
                                }
                                if (trace)
                                {
                                    debugLog = debugLog + "<br>" + eachFilter + "|" + sCompar[j] + "|" + parameter;
                                }
                                // "Column|Label" sets a label shown with ':' in place of the
                                // operator. sFilter[j] keeps the name, still carrying its type
                                // marker such as '@'.
                                string hLabel = eachFilter;
                                bool eqSign = false;
                                if (hLabel.Contains("|"))
                                {
                                    int pipePos = hLabel.IndexOf("|");
                                    eachFilter = hLabel.Substring(0, pipePos);
                                    hLabel = hLabel.Substring(pipePos + 1);
                                    eqSign = true;
                                }
                                sFilter[j] = eachFilter;
                                if (hLabel.EndsWith("%"))
                                {
                                    hLabel = hLabel.Replace("%", "");
                                }
                                if (hLabel.ToLower() == "firstname")
                                {
                                    hLabel = "First Name";
                                }
                                if (hLabel.ToLower() == "lastname")
                                {
                                    hLabel = "Last Name";
                                }
                                // One leading type marker is removed from the label, so "@Status"
                                // reads "Status"; after a '~' only the rest of the label is shown.
                                if (hLabel.StartsWith("@") || hLabel.StartsWith("#") ||
                                    hLabel.StartsWith("*") || hLabel.StartsWith("%") ||
                                    hLabel.StartsWith("&") || hLabel.StartsWith("^") || hLabel.StartsWith("-"))
                                {
                                    hLabel = hLabel.Substring(1);
                                }
                                if (hLabel.Contains("~"))
                                {
                                    int flabelpos = hLabel.IndexOf("~");
                                    hLabel = hLabel.Substring(flabelpos + 1);
                                }
                                if (localize)
                                {
                                    if (trace)
                                    {
                                        debugLog = debugLog + "<br>Searchbox Label=" + hLabel;
                                    }
                                    if (!string.IsNullOrEmpty(hLabel))
                                    {
                                        hLabel = SPUtility.GetLocalizedString("$Resources:" + hLabel, "AELS", lcid);
                                    }
                                    if (trace)
                                    {
                                        debugLog = debugLog + "|" + hLabel;
                                    }
                                }
                                // A label starting with "fa-" is shown as an icon instead of text.
                                if (!string.IsNullOrEmpty(hLabel))
                                {
                                    if (hLabel.StartsWith("fa-"))
                                    {
                                        searchLabel.Text += "<i style='" + fontAwesomeStyle + "' class='fa " + hLabel + "' aria-hidden='true'></i>&nbsp;";
                                    }
                                    else if (eqSign)
                                    {
                                        searchLabel.Text += hLabel + ":&nbsp;";
                                    }
                                    else {
                                        searchLabel.Text += hLabel + sepLabel + "&nbsp;";
                                    }
                                    if (searchFilterVertical)
                                    {
                                        searchLabel.Text += "<br>";
                                    }
                                }
                                searchLabel.CssClass = "AELSsearchboxlabel";
                                searchLabel.ToolTip = tooltip;
                                if (filterColumnCount > 0)
                                {
                                    searchLabel.Attributes.Add("style", "margin-left:9px");
                                }
                                // Hidden '$' and '+' filters get no label.
                                if (!eachFilter.StartsWith("$") && !eachFilter.StartsWith("+"))
                                {
                                    this.Controls.Add(searchLabel);
                                }
                                string idField = "";
                                // With auto-complete the control cell gets the id AELSauto.
                                if (autoComplete)
                                {
                                    idField = " id='AELSauto'";
                                }
                                if (_SearchFilterVertical || (filterColumnCount > 0) || combosExist)
                                {
                                    this.Controls.Add(new LiteralControl("</td><td"+ idField + ">"));
                                }
                                // One value list per filter is added here, before the control type
                                // is known, so comboValues[j] exists for this filter whatever
                                // control it gets.
                                comboValues.Add(new ArrayList());
                                // '@' makes a list combo and '^' a join combo. AutoPostBack is on
                                // for a single filter with combopostback, without a filter button,
                                // or with cascading, and cascaded join combos get a "cascaded" ID.
                                // A query parameter named after the column, without its marker,
                                // preselects the value, turns on postback and shows the grid
                                // unless this is a refresh; otherwise a preset value is selected.
                                if ((eachFilter.StartsWith("@")) || (eachFilter.StartsWith("^")))
                                {
                                    textFilter = true;
                                    hasComboFilters = true;
                                    combo[j] = new DropDownList();
                                    combo[j].ID = webPartID + "combo" + j;
                                    combo[j].AutoPostBack = ((sFilter.Length == 1) && (postbackCombo)) || !showFilterButton || hasCascadedCombos;
                                    comboIsJoin[j] = eachFilter.StartsWith("^");
                                    if ((!comboIsJoin[j]) && (filterWidth != ""))
                                    {
                                        combo[j].Width = Int32.Parse(filterWidth);
                                    }
                                    if (comboIsJoin[j] && hasCascadedCombos)
                                    {
                                        combo[j].ID = webPartID + "cascaded" + j;
                                    }
                                    combo[j].EnableViewState = true;
                                    combo[j].ToolTip = tooltip;
                                    combo[j].CssClass = "AEFilterCombo";
                                    eachFilter = eachFilter.Substring(1);
                                    if ((!isRefresh) && (System.Web.HttpContext.Current.Request.QueryString[eachFilter] != null))
                                    {
                                        combo[j].SelectedValue = System.Web.HttpContext.Current.Request.QueryString[eachFilter];
                                        combo[j].AutoPostBack = true;
                                        suppressGV = false;
                                    }
                                    else if (!string.IsNullOrEmpty(parameter))
                                    {
                                        combo[j].SelectedValue = parameter;
                                    }
                                    this.Controls.Add(combo[j]);
                                    comboIsLookup[j] = false;
                                    comboIncludes[j] = false;
                                    comboIsReversed[j] = comboDescending;
                                    // The item list is built only on the first request. Lists from
                                    // settings or files start with an empty item; "=+..." lists
                                    // add the "/empty=" entry unless /noblank; plain "=" values
                                    // set comboIncludes. "@Status=+Open,Closed" gives the blank
                                    // entry, Open and Closed, while "@Status=Open|Done" gives Open
                                    // and Done with comboIncludes. '|' separates items when
                                    // present, else ','.
                                    if (!string.IsNullOrEmpty(parameter) && !this.Page.IsPostBack)
                                    {
                                            if (!hasIncludeParam)
                                            {
                                                ((ArrayList)comboValues[j]).Add("");
                                            }
                                            if (!hasPresetIncludes)
                                            {
                                                comboIncludes[j] = true;
                                            }
                                            char sepChar = ',';
                                            if (parameter.Contains("|"))
                                            {
                                                sepChar = '|';
                                            }
                                            string[] includeNames = parameter.Split(sepChar);
                                            if (hasPresetIncludes && !comboNoBlank[j])
                                            {
                                                ((ArrayList)comboValues[j]).Add(comboEmptyValue[j]);
                                            }
                                            for (int l = 0; l < includeNames.Length; l++)
                                            {
                                                ((ArrayList)comboValues[j]).Add(includeNames[l]);
                                            }
                                    }
                                }
                                else if (eachFilter.StartsWith("~"))
                                {
                                    // '~' makes a combo bound by column name to data from the data
                                    // source. Its AutoPostBack follows combopostback alone,
                                    // whatever the number of filters.
                                    textFilter = true;
                                    hasSPDSComboFilters = true;
                                    combo[j] = new DropDownList();
                                    combo[j].ID = webPartID + "SPDScombo" + j;
                                    combo[j].AutoPostBack = postbackCombo || !showFilterButton || hasCascadedCombos;
                                    combo[j].EnableViewState = true;
                                    combo[j].ToolTip = tooltip;
                                    eachFilter = eachFilter.Substring(1);
                                    combo[j].DataTextField = eachFilter;
                                    combo[j].DataValueField = eachFilter;
                                    this.Controls.Add(combo[j]);
                                    comboIsLookup[j] = false;
                                    comboIncludes[j] = false;
                                    comboIsReversed[j] = false;
                                    comboIsSPDS[j] = true;
                                }
                                else if (eachFilter.StartsWith("*"))
                                {
                                    // '*' makes a radio list laid out in radiocolumns columns, 9
                                    // by default. It posts back on its own only as the single
                                    // filter or when a query parameter preselects it.
                                    textFilter = true;
                                    hasComboFilters = true;
                                    radio[j] = new RadioButtonList();
                                    radio[j].ID = webPartID + "radioo" + j;
                                    radio[j].AutoPostBack = (sFilter.Length == 1) && (postbackCombo);
                                    radio[j].EnableViewState = true;
                                    eachFilter = eachFilter.Substring(1);
                                    if (System.Web.HttpContext.Current.Request.QueryString[eachFilter] != null)
                                    {
                                        radio[j].SelectedValue = System.Web.HttpContext.Current.Request.QueryString[eachFilter];
                                        radio[j].AutoPostBack = true;
                                        suppressGV = false;
                                    }
                                    else if (!string.IsNullOrEmpty(parameter))
                                    {
                                        radio[j].SelectedValue = parameter;
                                    }
                                    radio[j].RepeatColumns = repeatColumns;
                                    this.Controls.Add(radio[j]);
                                    comboIsLookup[j] = false;
                                    comboIsUrl[j] = false;
                                    comboIsReversed[j] = comboDescending;
                                }
                                else if (eachFilter.StartsWith("&"))
                                {
                                    // '&' makes a check box that starts checked when a preset
                                    // value is given.
                                    textFilter = true;
                                    checkbox[j] = new CheckBox();
                                    checkbox[j].ID = webPartID +"checkbox" + j;
                                    checkbox[j].AutoPostBack = (sFilter.Length == 1) && (postbackCombo);
                                    checkbox[j].EnableViewState = true;
                            eachFilter = eachFilter.Substring(1);
                            if (!string.IsNullOrEmpty(parameter))
                            {
                                checkbox[j].Checked = true;
                            }
                            this.Controls.Add(checkbox[j]);
                                }
                                else if (eachFilter.StartsWith("$"))
                                {
                                    // '$' is a hidden "Name=value" filter with no control. A '['
                                    // in it turns on orFilter unless orfilter=2 was set. The name
                                    // before '=' is checked as a query parameter, and its presence
                                    // shows the grid.
                                    if (eachFilter.Contains("["))
                                    {
                                        if (!orLast)
                                        {
                                            orFilter = true;
                                        }
                                        if (trace)
                                        {
                                            debugLog = debugLog + "|multifilter";
                                        }
                                    }
                                    eachFilter = eachFilter.Substring(1);
                                    int eqsPos = eachFilter.IndexOf("=");
                                    eachFilter = eachFilter.Substring(0, eqsPos);
                                    if ((!isRefresh) && (System.Web.HttpContext.Current.Request.QueryString[eachFilter] != null))
                                    {
                                        suppressGV = false;
                                    }
                                }
                                else if (!eachFilter.StartsWith("+"))
                                {
                                    // '+' entries create no control at all; entries with no
                                    // recognized marker become text boxes in the last branch.
                                    if (eachFilter.StartsWith("#"))
                                    {
                                        // '#' makes a date picker in the web's locale, date-only
                                        // unless /datetime, which also keeps its view state. On
                                        // the first request "{today}", "{today-N}" and "{today+N}"
                                        // preselect a date and store it in ViewState under the
                                        // control ID; Substring(7) skips "{today-" or "{today+",
                                        // so "{today-7}" gives today minus 7 days. A non-numeric N
                                        // makes this filter fail.
                                        textFilter = true;
                                        hasDateFilters = true;
                                        dateControls[j] = new Microsoft.SharePoint.WebControls.DateTimeControl();
                                        dateControls[j].ID = webPartID + "dtc" + j;
                                        dateControls[j].LocaleId = SPContext.Current.Web.Locale.LCID;
                                        dateControls[j].DateOnly = !filterIsDateTime[j];
                                        dateControls[j].EnableViewState = filterIsDateTime[j];
                                        dateControls[j].ToolTip = tooltip;
                                        dateControls[j].CssClassTextBox = "ms-input aelsdatebox";
                                        dateControls[j].DatePickerFrameUrl = SPContext.Current.Site.Url + "/_layouts/iframe.aspx";
                                        dtcPreset[j] = parameter;
                                        DateTime presetDate = DateTime.MinValue;
                                        if (parameter.StartsWith("{today") && !Page.IsPostBack)
                                        {
                                            if (parameter == "{today}")
                                            {
                                                presetDate = DateTime.Today;
                                            }
                                            else if (parameter.StartsWith("{today-"))
                                            {
                                                string days = parameter.Substring(7).Replace("}", "");
                                                presetDate = DateTime.Today.AddDays((-1) * Int32.Parse(days));
                                            }
                                            else if (parameter.StartsWith("{today+"))
                                            {
                                                string days = parameter.Substring(7).Replace("}", "");
                                                presetDate = DateTime.Today.AddDays(Int32.Parse(days));
                                            }
                                            if (trace)
                                            {
                                                debugLog = debugLog + "<br>PresetDate=" + presetDate;
                                            }
                                            dateControls[j].SelectedDate = presetDate;
                                            ViewState[dateControls[j].ID] = presetDate.ToShortDateString();
                                        }
                                        if (dateFilterCheck)
                                        {
                                            dateControls[j].DateChanged += new EventHandler(DateFilter_DateChanged);
                                        }
                                        // A date picker posts back on change when it is the only
                                        // filter or when there is no filter button.
                                        dateControls[j].AutoPostBack = (sFilter.Length == 1) || !showFilterButton;
                                        this.Controls.Add(dateControls[j]);
                                        if (searchSkipColumn)
                                        {
                                            sfLabelCol = 4;
                                        }
                                    }
                                    else if (eachFilter.StartsWith("%"))
                                    {
                                        // '%' makes a date range combo from '|'-separated entries.
                                        // Ranges become "start»end" in short date format:
                                        // {currentday} runs from today to tomorrow, {currentmonth}
                                        // from the first of this month to the first of next, and
                                        // {currentweek} from the last Sunday to seven days later.
                                        // {custom} adds a picker icon, and any other text becomes
                                        // an item with an empty value.
                                        if (trace)
                                        {
                                            debugLog = debugLog + "<br>DateRangeFilter=" + parameter;
                                        }
                                        textFilter = true;
                                        DateRangeCombo[j] = new DropDownList();
                                        DateRangeCombo[j].ID = webPartID + "daterangecombo" + j;
                                        DateRangeCombo[j].EnableViewState = true;
                                        eachFilter = eachFilter.Substring(1);
                                        bool customDatePicker = false;
                                        if (!string.IsNullOrEmpty(parameter))
                                        {
                                            char[] charPar = { '|' };
                                            string[] dateRanges = parameter.Split(charPar);
                                            for (int d = 0; d < dateRanges.Length; d++)
                                            {
                                                string rangevalue = "";
                                                string rangetext = "";
                                                if (dateRanges[d] == "{currentday}")
                                                {
                                                    rangevalue = DateTime.Today.ToShortDateString() + "»" + DateTime.Today.AddDays(1).ToShortDateString();
                                                    rangetext = "Today";
                                                }
                                                else if (dateRanges[d] == "{currentmonth}")
                                                {
                                                    DateTime firstDay = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                                                    DateTime lastDay = firstDay.AddMonths(1);
                                                    rangevalue = firstDay.ToShortDateString() + "»" + lastDay.ToShortDateString();
                                                    rangetext = "Current Month";
                                                }
                                                else if (dateRanges[d] == "{currentweek}")
                                                {
                                                    DateTime firstDay = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek);
                                                    DateTime lastDay = firstDay.AddDays(7);
                                                    rangevalue = firstDay.ToShortDateString() + "»" + lastDay.ToShortDateString();
                                                    rangetext = "Current Week";
                                                }
                                                else if (dateRanges[d] == "{custom}")
                                                {
                                                    rangevalue = "custom";
                                                    rangetext = "Custom";
                                                    customDatePicker = true;
                                                }
                                                else
                                                {
                                                    rangevalue = "";
                                                    rangetext = dateRanges[d];
                                                }
                                                DateRangeCombo[j].Items.Add(new ListItem(rangetext, rangevalue));
                                            }
                                        }
                                        DateRangeCombo[j].AutoPostBack = false;
                                        this.Controls.Add(DateRangeCombo[j]);
                                        // The custom range opens a modal dialog page that receives
                                        // this filter's index, and AELSRefreshCallback runs when
                                        // it returns.
                                        if (customDatePicker) {
                                            string dialogUrl = SPContext.Current.Web.Url + "/_layouts/AEListSearchWebpart/AEFilter.aspx?drinstance=" + j;
                                            string openDialog = "onclick=\"javascript:function tdql1(){SP.UI.ModalDialog.showModalDialog({url:'" + dialogUrl +
                                                "', width:250, height:300, title:'Custom Date Range', dialogReturnValueCallback:AELSRefreshCallback})}tdql1();\" href='#'";
                                            this.Controls.Add(new LiteralControl("&nbsp;<img src='/_layouts/images/calendar.gif' " + openDialog + " title='Custom Date Range' style='cursor:pointer;vertical-align:sub' />"));
                                            if (isRefresh && !Page.IsPostBack)  // SP Filter Page Reload
                                            {
                                                // On the first request of a refresh, the cached
                                                // range is removed; its key joins the filter index
                                                // and user ID, so filter 2 for user 15 uses
                                                // AEFIdaterange_2_15.
                                                string sessionID = "AEFIdaterange_" + j + "_" + SPContext.Current.Web.CurrentUser.ID;
                                                HttpContext.Current.Cache.Remove(sessionID);
                                                if (trace)
                                                {
                                                    debugLog = debugLog + "<br>DateRangeFilter cache flushed";
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Otherwise the filter is a text box. Its ID is fixed only
                                        // when a reset button or the required validator needs it,
                                        // and other text boxes keep generated IDs. The first box
                                        // marked '!' receives focus.
                                        textFilter = true;
                                        tbox[j] = new TextBox();
                                        if (focusTextbox == -1)
                                        {
                                            if (setFocus)
                                            {
                                                focusTextbox = j;
                                            }
                                        }
                                        string tboxID = webPartID +"tbox" + j;
                                        if (!string.IsNullOrEmpty(resetButton) || isRequired)
                                        {
                                            tbox[j].ID = tboxID;
                                        }
                                        tbox[j].AutoPostBack = ((sFilter.Length == 1) && (tboxAutopostback)) || !showFilterButton;
                                        // Auto-complete boxes do not post back themselves and get
                                        // the aeauto class. The column "Name" is looked up through
                                        // FileLeafRef, the internal name of the file name field,
                                        // and other columns through the autofilter option or
                                        // themselves.
                                        if (autoComplete) {
                                            tbox[j].Attributes.Add("autocomplete", "off");
                                            tbox[j].AutoPostBack = false;
                                            tbox[j].CssClass = "ms-input aeauto";
                                            autoFilter = eachFilter;
                                            if (eachFilter == "Name") {
                                                autoFilterSource = "FileLeafRef";
                                            }
                                            else if (string.IsNullOrEmpty(autoFilterSource)) {
                                                autoFilterSource = eachFilter;
                                            }
                                        }
                                        else {
                                            tbox[j].CssClass = "ms-input";
                                        }
                                        tbox[j].Columns = 16;
                                        tbox[j].ToolTip = tooltip;
                                        if (filterWidth != "")
                                        {
                                            tbox[j].Width = Int32.Parse(filterWidth);
                                        }
                                        // A preset starting with '~' is a placeholder rather than
                                        // a value. A query parameter named after the column then
                                        // overrides the text unless this is a refresh.
                                        if (!string.IsNullOrEmpty(parameter))
                                        {
                                            if (parameter.StartsWith("~"))
                                            {
                                                tbox[j].Attributes.Add("placeholder", parameter.Substring(1));
                                            } else {
                                            tbox[j].Text = parameter;
                                            }
                                        }

                                        if (!isRefresh && System.Web.HttpContext.Current.Request.QueryString[eachFilter] != null)
                                        {
                                            tbox[j].Text = System.Web.HttpContext.Current.Request.QueryString[eachFilter];
                                        }
                                        // The required validator uses the part's ID as validation
                                        // group, like the filter buttons below, so only this
                                        // part's button triggers it; its message shows in red and
                                        // takes space only when shown.
                                        if (isRequired)
                                        {
                                            if (trace)
                                            {
                                                debugLog += "<br>isRequired";
                                            }
                                            RequiredFieldValidator RequiredValidator = new RequiredFieldValidator();
                                            RequiredValidator.ErrorMessage = "please enter a value<br/>";
                                            RequiredValidator.ControlToValidate = tboxID;
                                            RequiredValidator.Display = ValidatorDisplay.Dynamic;
                                            RequiredValidator.EnableClientScript = true;
                                            RequiredValidator.EnableViewState = false;
                                            RequiredValidator.ForeColor = ColorTranslator.FromHtml("red");
                                            RequiredValidator.ValidationGroup = this.ID.ToString();
                                            this.Controls.Add(RequiredValidator);
                                        }
                                        this.Controls.Add(tbox[j]);
                                        // Initial focus from "/focus" applies only to slot 0, that
                                        // is, only when the header has no text box.
                                        if (j == 0)
                                        {
                                            if (initialFocus)
                                            {
                                                tbox[j].Focus();
                                            }
                                        }
                                    }
                                }

                                // The closing markup mirrors the opening choice; in vertical
                                // layout a row stays open when the next entry is '>'-prefixed.
                                if (_SearchFilterVertical && !hasTwoColumns)
                                    this.Controls.Add(new LiteralControl("</td></tr>"));
                                else if (filterColumnCount > 0)
                                {
                                    this.Controls.Add(new LiteralControl("</td>"));
                                    if (((j + 1) % filterColumnCount) == 0)
                                    {
                                        this.Controls.Add(new LiteralControl("</tr>"));
                                    }
                                }
                                else if (combosExist) this.Controls.Add(new LiteralControl("</td>"));
                                else if (boxFilters) this.Controls.Add(new LiteralControl("</div>"));
                            }
                            catch (Exception ex)
                            {
                                // A failing filter is reported, and the loop goes on with the next
                                // one.
                                errorMessages = errorMessages + "<br>Search Filter Create Error: " + ex.Message;
                                if (trace)
                                {
                                    debugLog = debugLog + "<li>" + ex.StackTrace;
                                }
                            }
                        }
                        try {
                            // sFilter.Length includes the header slot. Two empty cells per missing
                            // slot fill the last row: 5 filters in 3 columns leave 5 % 3 = 2, so
                            // one pair is added for slot 2 before the row closes.
                            if ((filterColumnCount > 0) && (sFilter.Length % filterColumnCount != 0))
                            {    // Fill cells of non empty rows
                                for (int cell = sFilter.Length % filterColumnCount; cell < filterColumnCount; cell++)
                                {
                                    this.Controls.Add(new LiteralControl("<td>&nbsp;</td><td>&nbsp;</td>"));
                                }
                                this.Controls.Add(new LiteralControl("</tr>"));
                            }
                            // Buttons appear only when at least one filter control was created and
                            // there is a filter, reset or refresh button to show. When the header
                            // already has a search button, none is added here.
                            if (textFilter)
                            {
                                if (showFilterButton || !string.IsNullOrEmpty(resetButton) || !string.IsNullOrEmpty(refreshButton))
                                {
                                    if (!searchButtonNeeded)
                                    {
                                        if (_SearchFilterVertical)
                                        {
                                            this.Controls.Add(new LiteralControl("<tr><td class=AELSsearchbuttons colspan=" + sfLabelCol + " align=right style='padding:7px 0 10px 0'>"));
                                        }
                                        else if (filterColumnCount > 0)
                                        {
                                            this.Controls.Add(new LiteralControl("<tr><td class=AELSsearchbuttons colspan=" + (filterColumnCount * 2) + " align=right>"));
                                        }
                                        else if (boxFilters)
                                        {
                                            this.Controls.Add(new LiteralControl("<div class=AELSFilterBox style='float:left;padding:5px;margin-right:8px'>"));
                                        }
                                        else if (combosExist)
                                        {
                                            this.Controls.Add(new LiteralControl("<td width=80% style='white-space:nowrap'>"));
                                        }
                                        if (showFilterButton)
                                        {

                                            this.Controls.Add(new LiteralControl("&nbsp;&nbsp;"));
                                            // An image file name or "{fa-...}" as search caption
                                            // turns the button into a LinkButton; "{fa-x}Go"
                                            // becomes a filter icon followed by "Go".
                                            bool searchButtonIsImage = localeString[0].EndsWith(".jpg") || localeString[0].EndsWith(".gif") || localeString[0].EndsWith(".png") || localeString[0].Contains("{fa-");
                                            bool appPageMode = (SPContext.Current.FormContext.FormMode == SPControlMode.Edit);
                                            if (searchButtonIsImage)
                                            {
                                                LinkButton btnFilterButton = new LinkButton();
                                                btnFilterButton.ID = "FilterButton";
                                                string locStr = localeString[0];
                                                if (locStr.StartsWith("{fa-"))
                                                {
                                                    int bracePos = locStr.IndexOf("}");
                                                    if (bracePos > 0)
                                                    {
                                                        locStr = "<i style='" + fontAwesomeStyle + "' class='fa fa-filter' aria-hidden='true'></i>" + locStr.Substring(bracePos + 1);
                                                    }
                                                }
                                                btnFilterButton.Text = " " + locStr + " ";
                                                btnFilterButton.CssClass = filterButtonClass;
                                                btnFilterButton.Click += new EventHandler(FilterButton_Click);
                                                btnFilterButton.ValidationGroup = this.ID.ToString();
                                                this.Controls.Add(btnFilterButton);
                                                // && binds tighter than ||, so the button becomes
                                                // the form's default with auto-complete, or for
                                                // Chrome and Firefox outside edit form mode;
                                                // pressing Enter then submits this part's filter.
                                                if (filterHasAutoComplete || (chromeBrowser || firefoxBrowser) && !appPageMode)
                                                {
                                                    this.Page.Form.DefaultButton = btnFilterButton.UniqueID;
                                                }

                                            }
                                            else
                                            {
                                                FilterButton = new Button();
                                                FilterButton.ID = "FilterButton";
                                                FilterButton.Text = " " + localeString[0] + " ";
                                                FilterButton.CssClass = filterButtonClass;
                                                FilterButton.Click += new EventHandler(FilterButton_Click);
                                                if (disableSubmitBehavior)
                                                {
                                                    FilterButton.UseSubmitBehavior = false;
                                                }
                                                FilterButton.ValidationGroup = this.ID.ToString();
                                                this.Controls.Add(FilterButton);
                                                if (filterHasAutoComplete || (chromeBrowser || firefoxBrowser) && !appPageMode)
                                                {
                                                    this.Page.Form.DefaultButton = FilterButton.UniqueID;
                                                }
                                            }
                                        }
                                        // Reset and refresh are client-side inputs calling
                                        // resetAELSfilter with this part's ID and refreshAELSpage
                                        // respectively.
                                        if (!string.IsNullOrEmpty(resetButton))
                                        {
                                            if (resetButton.StartsWith("@"))
                                            {
                                                resetButton = SPUtility.GetLocalizedString("$Resources:ResetButton", "AELS", lcid);
                                            }
                                            this.Controls.Add(new LiteralControl("&nbsp;<input class='" + HttpUtility.HtmlAttributeEncode(resetButtonClass) + "' type='button' onclick='resetAELSfilter(\"" + this.ID + "\")' value='" + HttpUtility.HtmlAttributeEncode(resetButton) + "' />"));
                                            Page.ClientScript.RegisterClientScriptResource(this.GetType(), "AEListSearchWebpart.reset.js");
                                        }
                                        if (!string.IsNullOrEmpty(refreshButton))
                                        {
                                            if (refreshButton.StartsWith("@"))
                                            {
                                                refreshButton = SPUtility.GetLocalizedString("$Resources:RefreshButton", "AELS", lcid);
                                            }
                                            this.Controls.Add(new LiteralControl("&nbsp;<input class='" + HttpUtility.HtmlAttributeEncode(refreshButtonClass) + "' type='button' onclick='refreshAELSpage()' value='" + HttpUtility.HtmlAttributeEncode(refreshButton) + "' />"));

                                        }
                                        if (_SearchFilterVertical || (filterColumnCount > 0))
                                        {
                                            this.Controls.Add(new LiteralControl("</td></tr>"));
                                        }
                                    }
                                }
                            }
                            // Closes the container opened before the filters, using the same
                            // layout choice.
                            if (_SearchFilterVertical || (filterColumnCount > 0))
                                this.Controls.Add(new LiteralControl("</table>"));
                            else if (combosExist)
                                this.Controls.Add(new LiteralControl("</tr></table>"));
                            else if (boxFilters) this.Controls.Add(new LiteralControl("</div>"));
                            else this.Controls.Add(new LiteralControl("</p>"));
                        }
                        catch (Exception ex)
                        {
                            errorMessages = errorMessages + "<br>Search Filter Buttons Create Error: " + ex.Message;
                        }
                        // The hidden field holds the selected columns, starting from columnpreset,
                        // and its view state is off.
                        if (hasColumnSelector)
                        {
                            if (trace)
                            {
                                debugLog = debugLog + "<li>adding column selector field";
                            }
                            selectedColumns = new HiddenField();
                            selectedColumns.EnableViewState = false;
                            selectedColumns.ID = "AELSselectedColumns";
                            if (!string.IsNullOrEmpty(columnSelectorPreset))
                            {
                                selectedColumns.Value = columnSelectorPreset;
                            }
                            this.Controls.Add(selectedColumns);
                        }
                    }
                }
                // Without '^', headText goes here, below the filter area. With '^' it was added at
                // the top, and a breadcrumb literal takes this place when breadcrumbs are
                // configured.
                if (fetchHeaderText)
                {
                    this.Controls.Add(headText);
                }
                if (!fetchHeaderText)
                {
                    if (!string.IsNullOrEmpty(filterBreadcrumbs))
                    {
                        subheadText = new LiteralControl();
                        this.Controls.Add(subheadText);
                    }
                }
                // A "/top" suffix on the CSV separator moves the export link above the grid.
                csvSep = _CSVSeparator;
                if (csvSep.EndsWith("/top"))
                {
                    exportTop = true;
                    csvSep = csvSep.Replace("/top", "");
                }
                // The sort button option is "Caption;Column". Both parts are required, and a
                // missing column part throws into the outer catch.
                if (!string.IsNullOrEmpty(sortButtonOption))
                {
                    string[] sortButtonParts = sortButtonOption.Split(';');
                    sortButtonColumn = sortButtonParts[1];
                    sortButton.ID = this.ID + "SortButton";
                    sortButton.Text = "<img src='" + iconPath + "/Sort.gif' border=0 alt='sort..' title='sort..' style='vertical-align:bottom' /> " + sortButtonParts[0];
                    sortButton.Click += new EventHandler(Sortby_Click);
                    this.Controls.Add(sortButton);
                }
                if (!string.IsNullOrEmpty(sortButton2Option))
                {
                    string[] sortButtonParts = sortButton2Option.Split(';');
                    sortButtonColumn2 = sortButtonParts[1];
                    sortButton2.ID = this.ID + "SortButton2";
                    sortButton2.Text = "<img src='" + iconPath + "/SortAZ.gif' border=0 alt='sort..' title='sort..' style='margin-left:8px;vertical-align:bottom' /> " + sortButtonParts[0];
                    sortButton2.Click += new EventHandler(Sortby2_Click);
                    this.Controls.Add(sortButton2);
                }
                // style in the query string accepts a number cast to Styles or a member name;
                // Enum.Parse is case-sensitive and throws on an unknown name.
                if (HttpContext.Current.Request.QueryString["style"] != null)
                {
                    string gridStyle = HttpContext.Current.Request.QueryString["style"];
                    int num;
                    if (int.TryParse(gridStyle, out num))
                        gridCSS = (Styles)num;
                    else
                        gridCSS = (Styles)Enum.Parse(typeof(Styles), gridStyle);
                }
                // Folders is a card layout with folder handling on top.
                if (gridCSS == Styles.Cards)
                {
                    cardLayout = true;
                }
                else if (gridCSS == Styles.Folders)
                {
                    cardLayout = true;
                    folderLayout = true;
                }
                if (trace)
                {
                    debugLog = debugLog + "<li>Style=" + gridCSS;
                }

                // The data source and grid are built only when not suppressed. An error here is
                // reported rather than stopping the method.
                if (!suppressGV)
                {
                    try
                    {
                        if (exportEnabled && exportTop)
                        {
                            // The export link above the grid uses the same ID and handler as the
                            // one placed below it; "/top" decides which of the two is added.
                            lbexport.ID = this.ID + "ExportButton";
                            lbexport.Text = "<img src='/_layouts/images/EXPTITEM.GIF' border=0 alt='export..' title='export..' style='vertical-align:bottom' /> " + "Export..&nbsp;&nbsp;";
                            lbexport.Click += new EventHandler(Export_Click);
                            this.Controls.Add(lbexport);
                        }
                        if (trace)
                        {
                            debugLog = debugLog + "<li>Adding GridView..";
                        }
                        // The data source keeps the fixed ID myDataSource, which the column filter
                        // setup below refers to.
                        spds = new SPDataSource();
                        spds.ID = "myDataSource";
                        this.Controls.Add(spds);
                        grid = new MyListSPGridView();
                        grid.ID = this.ID + "GridView";
                        // The grid's view state is off, so its rows are not restored from view
                        // state on postback.
                        grid.EnableViewState = false;
                        grid.AutoGenerateColumns = false;
                        grid.AllowSorting = allowSorting;
                        // A group icon, or a plain grouping, configures the group column together
                        // with the approval column.
                        if (!string.IsNullOrEmpty(groupIcon))
                        {
                            grid.SetGroupColumn(groupIcon, approvalColumn);
                        }
                        else if (!string.IsNullOrEmpty(groupBy))
                        {
                            grid.SetGroupColumn("", approvalColumn);
                        }

                        // A footer is shown whenever a count, sum or average column or sum columns
                        // are configured.
                        if (!string.IsNullOrEmpty(countColumn) || ColSumNames.Count > 0)
                        {
                            grid.ShowFooter = true;
                        }
                        // {date} in the empty text is the current time formatted with
                        // footerdateformat: "dd.MM.yyyy" makes the format "{0:dd.MM.yyyy}", and an
                        // empty setting gives the default date text.
                        if (!string.IsNullOrEmpty(emptyDataText))
                        {
                            grid.EmptyDataText = emptyDataText.Replace("{date}", string.Format("{0:" + footerDateFormat + "}", DateTime.Now));
                        }
                        grid.Sorting += new GridViewSortEventHandler(gv_Sorting);
                        grid.RowDataBound += new GridViewRowEventHandler(gv_RowDataBound);
                        grid.RowCreated += new GridViewRowEventHandler(gv_RowCreated);
                        // Paging settings apply only for a positive page size; paging=0 keeps the
                        // page size but turns paging off.
                        if (pageSize > 0)
                        {
                            grid.PageSize = pageSize;
                            grid.AllowPaging = !noPaging;
                            // pagerposition 1 puts the pager at the top, 2 at top and bottom, and
                            // anything else leaves the grid default.
                            if (pagerPosition == "1")
                            {
                                grid.PagerSettings.Position = PagerPosition.Top;
                            }
                            else if (pagerPosition == "2")
                            {
                                grid.PagerSettings.Position = PagerPosition.TopAndBottom;
                            }
                            grid.PagerStyle.CssClass = "AELSpager";
                            if (pagerAlign == "center")
                            {
                                grid.PagerStyle.HorizontalAlign = HorizontalAlign.Center;
                            }
                            else if (pagerAlign == "right")
                            {
                                grid.PagerStyle.HorizontalAlign = HorizontalAlign.Right;
                            }

                            // Pager modes 1, 2 and 3 select next/previous, next/previous with
                            // first/last, or numbers with first/last, and other values use plain
                            // numbers. Page button count and texts are applied only with a pager
                            // option. The texts need four parts, and a ".gif" part becomes an
                            // image from iconPath.
                            if (!string.IsNullOrEmpty(pagerMode))
                            {
                                switch (pagerMode)
                                {
                                    case "1":
                                        {
                                            grid.PagerSettings.Mode = PagerButtons.NextPrevious;
                                            break;
                                        }
                                    case "2":
                                        {
                                            grid.PagerSettings.Mode = PagerButtons.NextPreviousFirstLast;
                                            break;
                                        }
                                    case "3":
                                        {
                                            grid.PagerSettings.Mode = PagerButtons.NumericFirstLast;
                                            break;
                                        }
                                    default:
                                        {
                                            grid.PagerSettings.Mode = PagerButtons.Numeric;
                                            break;
                                        }
                                }
                                grid.PagerSettings.PageButtonCount = pageButtonCount;
                                string[] pagerButtonTexts = pagerButtons.Split(';');
                                if (pagerButtonTexts[0].EndsWith(".gif"))
                                {
                                    grid.PagerSettings.FirstPageText = "<img src='" + iconPath + "/" + pagerButtonTexts[0] + "' border=0>";
                                }
                                else
                                {
                                    grid.PagerSettings.FirstPageText = pagerButtonTexts[0];
                                }
                                if (pagerButtonTexts[1].EndsWith(".gif"))
                                {
                                    grid.PagerSettings.PreviousPageText = "<img src='" + iconPath + "/" + pagerButtonTexts[1] + "' border=0>";
                                }
                                else
                                {
                                    grid.PagerSettings.PreviousPageText = pagerButtonTexts[1];
                                }
                                if (pagerButtonTexts[2].EndsWith(".gif"))
                                {
                                    grid.PagerSettings.NextPageText = "<img src='" + iconPath + "/" + pagerButtonTexts[2] + "' border=0>";
                                }
                                else
                                {
                                    grid.PagerSettings.NextPageText = pagerButtonTexts[2];
                                }
                                if (pagerButtonTexts[3].EndsWith(".gif"))
                                {
                                    grid.PagerSettings.LastPageText = "<img src='" + iconPath + "/" + pagerButtonTexts[3] + "' border=0>";
                                }
                                else
                                {
                                    grid.PagerSettings.LastPageText = pagerButtonTexts[3];
                                }
                            }
                            grid.PageIndexChanging += new GridViewPageEventHandler(gv_PageIndexChanging);
                            // AELSpage in the query string opens a given zero-based page; a
                            // non-numeric value throws.
                            if (HttpContext.Current.Request.QueryString["AELSpage"] != null)
                            {
                                grid.PageIndex = Convert.ToInt32(HttpContext.Current.Request.QueryString["AELSpage"]);
                            }
                        }
                        // Only average aggregation attaches the DataBound handler.
                        if (columnAggregate == "avg")
                        {
                            grid.DataBound += new EventHandler(gv_DataBound);
                        }
                        // The value is "alternate;normal", with "[]" for '#' in the query string:
                        // "[]f0f0f0;[]ffffff" colors alternating rows #f0f0f0 and the other rows
                        // #ffffff.
                        string alternateRowColor = _AlternateRowColor;
                        if (HttpContext.Current.Request.QueryString["alternaterowcolor"] != null)
                        {
                            alternateRowColor = HttpContext.Current.Request.QueryString["alternaterowcolor"].Replace("[]", "#");
                        }
                        if (!string.IsNullOrEmpty(alternateRowColor))
                        {
                            string[] cols = alternateRowColor.Split(';');
                            grid.AlternatingRowStyle.BackColor = ColorTranslator.FromHtml(cols[0]);
                            if (cols.Length > 1)
                            {
                                grid.RowStyle.BackColor = ColorTranslator.FromHtml(cols[1]);
                            }
                        }
                        if (!_ShowHeader)
                        {
                            grid.ShowHeader = false;
                        }
                        // Group field names are hidden by grouplabels=0 or when groupBy is
                        // "[view]".
                        if (!showGroupFieldNames || groupBy == "[view]")
                        {
                            grid.DisplayGroupFieldName = false;
                        }
                        if (hasColumnFilters)
                        {
                            // "all" lists every template column except the last, which is the
                            // appended ID column unless idColumn is "none", so "Title;Status" plus
                            // the ID gives "Title,Status".
                            if (columnFilters == "all")
                            {
                                columnFilters = "";
                                for (int c = 0; c < columns.Length - 1; c++)
                                {
                                    if (c > 0)
                                    {
                                        columnFilters += ",";
                                    }
                                    columnFilters += columns[c];
                                }
                            }

                            if (trace)
                            {
                                debugLog = debugLog + "<br>Column Filters=" + columnFilters;
                            }
                            // Column filtering replaces the data source's SelectCommand with a
                            // CAML query testing field {1} for equality with the text value {0},
                            // and ties the grid to myDataSource by ID.
                            grid.AllowFiltering = true;
                            grid.FilterDataFields = columnFilters;
                            grid.FilteredDataSourcePropertyName = "SelectCommand";
                            grid.FilteredDataSourcePropertyFormat = "<View><Query><Where><Eq><FieldRef Name='{1}'/><Value Type='Text'>{0}</Value></Eq></Where></Query></View>";
                            grid.DataSourceID = "myDataSource";
                        }
                        // Outside card layouts the print container div wraps the grid; its id
                        // carries the instance number.
                        if (printButton && !cardLayout)
                        {
                            this.Controls.Add(new LiteralControl("<div id='" + printContainer + "'>"));
                        }
                        this.Controls.Add(grid);
                        if (printButton && !cardLayout)
                        {
                            this.Controls.Add(new LiteralControl("</div>"));
                        }
                        if (pageSize > 0)
                        {
                            // PagerTemplate is cleared after the grid joins Controls, so the pager
                            // is built from PagerSettings.
                            grid.PagerTemplate = null;
                        }
                        // Without "/top" the export link follows the grid.
                        if (exportEnabled && !exportTop)
                        {
                            lbexport.ID = this.ID + "ExportButton";
                            lbexport.Text = "<img src='/_layouts/images/EXPTITEM.GIF' border=0 alt='export..' title='export..' style='vertical-align:bottom' /> " + "Export..&nbsp;&nbsp;";
                            lbexport.Click += new EventHandler(Export_Click);
                            this.Controls.Add(lbexport);
                        }
                    }
                    catch (Exception e)
                    {
                        errorMessages = errorMessages + "<br>GridView Create Error: " + e.Message;
                    }
                }
                if (trace)
                {
                    debugLog = debugLog + "<li>cursel=" + ViewState["AELScursel"];
                }
                // On postback the standard __EVENTTARGET and __EVENTARGUMENT fields tell which
                // control raised the event.
                if (Page.IsPostBack)
                {
                    string postTarget = HttpContext.Current.Request["__EVENTTARGET"];
                    string postArgument = HttpContext.Current.Request["__EVENTARGUMENT"];
                    if (trace)
                    {
                        debugLog = debugLog + "<li>EventTar=" + postTarget + "|" + postArgument + "|" + ViewState["AELScursel"];  
                    }
                    // A target containing this part's ID is its own postback. Another control's
                    // postback, with show all off, hides the grid when the part was not active
                    // before and no connection value arrived, and connPostback records the case.
                    if (!string.IsNullOrEmpty(postTarget) && (postTarget.Contains(this.ID)))
                    {
                        if (trace)
                        {
                            debugLog = debugLog + "<br>local postback";
                        }
                    }
                    else if( (!showAll) && (!string.IsNullOrEmpty(postTarget)))
                    {
                        if (trace)
                        {
                            debugLog = debugLog + "<br>non-local postback|" + ViewState["AELSisactive"] + "|ConnnectionValue=" + myConnField;
                        }
                        if ((ViewState["AELSisactive"] == null) && !myConnFieldReceived)
                        {
                            suppressGV = true;
                        }
                        connPostback = true;   
                    }
                    // An argument starting with webPartID carries a template edit. The element
                    // name is the target text after a fixed 85-character offset, and the value is
                    // the argument after the prefix, with line breaks stored as "´". Only
                    // "Template" is applied, but personalization is marked dirty in any case so
                    // that it is saved.
                    if (!string.IsNullOrEmpty(postArgument) && (postArgument.StartsWith(webPartID)))
                    {
                        string element = postTarget.Substring(85);
                        if (trace)
                        {
                            debugLog = debugLog + "<br>..updating:" + element;  
                        }
                        string valueToBeSaved = postArgument.Substring(webPartID.Length);
                        valueToBeSaved = valueToBeSaved.Replace("\r\n", "´").Replace("\n", "´");
                        if (element == "Template")
                        {
                            Template = valueToBeSaved;
                        }
                        SetPersonalizationDirty();
                        if (trace)
                        {
                            debugLog = debugLog + "<li>Page URL=" + this.Page.Request.Url.ToString();
                        }
                    }
                    else if (!String.IsNullOrEmpty(HttpContext.Current.Request["__EVENTARGUMENT"]) && postArgument.StartsWith("AELSSelect_"))
                    {
                        // "AELSSelect_" (11 characters) prefixes a selected row id, which is kept
                        // in ViewState so later postbacks keep the selection. With xmitcolumn set,
                        // it is also the value this filter provider passes on.
                        selectedRow = postArgument.Substring(11);
                        ViewState["AELScursel"] = selectedRow;
                        if (!string.IsNullOrEmpty(xmitColumn))
                        {
                            filterConnectionProviderValue = selectedRow;
                            if (trace)
                            {
                                debugLog = debugLog + "<li>Selected Row=" + selectedRow;
                            }
                        }
                    } 
                    else if (ViewState["AELScursel"] != null)
                    {
                        if (trace)
                        {
                            debugLog = debugLog + "Current Selection=" + ViewState["AELScursel"];
                        }
                        // Otherwise the selection stored by an earlier postback is restored and
                        // passed on in the same way.
                        selectedRow = ViewState["AELScursel"].ToString();
                        if (!string.IsNullOrEmpty(xmitColumn))
                        {
                            filterConnectionProviderValue = selectedRow;
                            if (trace)
                            {
                                debugLog = debugLog + "<li>Selected Row=" + selectedRow;
                            }
                        }
                    }
                }
                // With sessionstate, a missing connection value clears the stored rows, and a
                // received one fetches data once and stores the item IDs as "ID=<ids>". Otherwise
                // data is fetched early with prefetch=1 or during a callback, and dataPrefetched
                // records that it happened.
                if (useSessionState)
                {
                    if (!myConnFieldReceived)
                    {
                        HttpContext.Current.Session["AELSrows"] = "";
                    }
                    else if (!dataPrefetched && !string.IsNullOrEmpty(myConnField))
                    {
                        GetData();
                        HttpContext.Current.Session["AELSrows"] = "ID=" + itemIDs;
                        dataPrefetched = true;
                    }
                }
                else if (prefetchDS || this.Page.IsCallback)
                {
                    GetData();
                    dataPrefetched = true;
                }
            }
            catch (Exception createError)
            {
                // Any exception from the steps above ends here; controls added before it stay on
                // the page.
                errorMessages = errorMessages + "<br>CreateChildControls Error: " + createError.Message;
                debugLog = debugLog + "<br>CreateChildControls Error: " + createError.Message+"<br>"+createError.StackTrace;
            }
            // These stylesheets are registered even after an exception, but not after the early
            // returns. The second path joins the web URL, the layouts prefix chosen earlier and
            // STYLES/AEWebpart.css.
            CssRegistration.Register(iconPath + "/AEListStyle.css");
            CssRegistration.Register(SPContext.Current.Web.Url + layouts + "STYLES/AEWebpart.css");
        }
    }

}
