/*
 * Declares the shared state of a list-search web part that also acts as a filter value provider to
 * connected web parts, as one part of a partial class. Most state lives in instance fields with
 * initial values, plus per-filter-control arrays that are indexed in parallel. Two nested helpers
 * each open a site and web from a URL, load one list item and read one named field. The first
 * writes the value back into a shared holder object; the second substitutes it into the custom
 * CAML query. Both record failures in the part's `lit` and `dmp` text rather than throwing.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Collections;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.Claims;
using System.Linq;
using System.Collections.Generic;


namespace AEListSearchWebpart
{
    public partial class AEListSearch : System.Web.UI.WebControls.WebParts.WebPart, Microsoft.SharePoint.WebPartPages.ITransformableFilterValues
    {
        #region Declarations
        /// <summary>
        /// Static fields are shared by every instance in the application domain, not per page or
        /// request; the editor part reads `licenseInfo` and `versionInfo` to decide what to show.
        /// </summary>
        public static string licenseInfo = "";
        public static bool versionInfo = true;
        public static string topDump = "";

        /* Web Part properties */
        protected string _SiteName = "";
        protected string _ListName = "";
        protected string _ViewName = "";
        protected string _Template = "";
        protected string _GroupBy = "";
        protected string _SortBy = "";
        protected string _AZColumn = "";
        protected string _SearchFilter = "";
        protected string _HeaderText = "";
        protected string _DetailView = "detailview";
        protected string _AlternateRowColor = "";
        protected bool _ShowHeader = true;
        protected string _HeaderStyle = "";
        protected bool _ShowAll = true;
        protected string _CSVSeparator = ",";
        protected string _Localization = "";
        protected string _Options = "";
		protected string _LicenseKey = "";

        /// <summary>
        /// `lit` collects error text, and the page field helpers append their messages here.
        /// </summary>
        private string lic = "";
        private string lit = "";
        /// <summary>
        /// Fixed capacity: code that indexes textboxes past 98 throws `IndexOutOfRangeException`.
        /// </summary>
        TextBox[] tbox = new TextBox[99];

        string azIndex = ""; string azActive = ""; string azColumn = "";
        string sortExp = "", sortDir = "";
        string userName = "", userFriendlyName = "", userEmail = "", userLoginName = "";
        /// <summary>
        /// -1 is outside every valid column index, so it serves as the starting value before a
        /// matching column is found.
        /// </summary>
        int usernameColumn = -1, presenceColumn = -1;
        /// <summary>
        /// The static counter is shared by all instances in the application domain, while
        /// `Attachments` and the header and search text are per instance.
        /// </summary>
        ArrayList Attachments = new ArrayList(); string headerText = ""; string searchText = ""; static int AEListSearchInstanceCounter = 0;
        public static int ListSearchInstanceCounter = 0;
        string azStyle = ""; LinkButton lbexport = new LinkButton();
        private string idColumn = "ID"; string attachmentColumn = "Attachments";
        /// <summary>
        /// The dropdown array and the flag arrays after it have 30 slots each and share one index,
        /// so slot `i` of each array describes the same dropdown filter control.
        /// </summary>
        DropDownList[] combo = new DropDownList[30];
        bool[] comboIsLookup = new bool[30]; bool[] comboIsUrl = new bool[30]; bool[] comboIsReversed = new bool[30]; bool[] comboNoBlank = new bool[30]; bool[] comboIncludes = new bool[30];
        bool[] comboWildcard = new bool[30]; bool[] comboShortDate = new bool[30]; bool[] comboIsJoin = new bool[30]; 
        bool[] comboIsNumeric = new bool[30]; bool[] comboIsSPDS = new bool[30]; bool[] comboSort = new bool[30];
        string[] comboEmptyValue = new string[30];
        /// <summary>
        /// Per-filter flags with the same 30-slot indexing as the dropdown arrays.
        /// </summary>
        bool[] filterIsNumeric = new bool[30]; bool[] filterIsLookup = new bool[30]; bool[] filterIsNoCaml = new bool[30];

        /// <summary>
        /// Radio lists, date controls, checkboxes, date range combos and their preset, mandatory,
        /// date-time and default arrays all use the same 30-slot index.
        /// </summary>
        RadioButtonList[] radio = new RadioButtonList[30];
        DateTimeControl[] dateControls = new DateTimeControl[30];
        CheckBox[] checkbox = new CheckBox[30];
        DropDownList[] DateRangeCombo = new DropDownList[30];
        string[] dtcPreset = new string[30];
        bool[] filterIsMandatory = new bool[30]; bool[] filterIsDateTime = new bool[30]; string[] filterDefault = new string[30];  
        ArrayList comboValues = new ArrayList(); 
        string detailViewColumn = "Last Name"; string nameField = "Name"; string typeField = "Type"; 
        string newItemURL = ""; string newFolderURL = ""; string docLinkColumn = ""; string target = "" ; bool showFolders = true; 
        string azStyleActive = ""; int newFlagDays = 3; string siteName=""; string listName = ""; string internalListName = "";
        string refreshButton = ""; string detailPopup = ""; int aetrace = 9999; string folderPath = "";
        string csvSep = ""; string iconPath = ""; int focusTextbox = -1; string imagePath = ""; string tableWidth = ""; string pagerStyle = "";
        string pageUrlNoParams = ""; string qsFolderParam = ""; string qsFolder = ""; string breadcrumbStyle = ""; string backgroundStyle = "";
        bool userHasPermission = true; string imageSize = " height="; string cssStyle = ""; string googleApiKey = ""; string dmp = "";
        string openList = ""; string activeHover = ""; string azSeparator = ""; string azClear = ""; string groupBy = ""; string rightToLeft = ""; 
        string rootFolder = ""; int currentLCID = 1033; string mySiteUrl = ""; string newFlag = "";
        string addNewItemCaption = "Add new item"; string addNewItemCaptionCustom = ""; string selViewName = ""; bool showGroupFieldNames = true;
        string listGuid = ""; string footer = "" ; string headerCss = ""; string className = "";
        string customCaml = ""; string countColumn = ""; ArrayList ColSumNames = new ArrayList(); ArrayList ColSumValue = new ArrayList(); ArrayList ColGrpValue = new ArrayList(); 
        ArrayList ColSumFrmts = new ArrayList(); string columnAggregate = "count";
        string sumFormat = "N0"; string avgFormat = "P"; string totalStyle = "font-weight:bold;padding-right:7px"; string totalLabel = "";
        string expandLocale = ""; string exportExclude = "$$@@$$"; string javaScript = ""; string azGroupValue = "$"; string azGroupStyle = "font-weight:bold";
        string azGroupCharacterStyle = "";
        /// <summary>
        /// Only 9 slots exist for connection values and columns, fewer than the 30 filter controls.
        /// </summary>
        int azIndexColumn = -1; string urlParameter = ""; string[] filterConnectionValues = new string[9]; string[] filterConnectionColumn = new string[9]; string printButtonLabel = "";
        string editColumn = "Edit"; string referrer = ""; string filterConnectionProviderValue = ""; string itemIDs = ""; string onClick = "";
        string dateFormat = ""; string decimals = "2"; string encodedAbsoluteUrl = "Encoded Absolute URL"; bool getEachItem = true; string distinctColumn = "", lastDistinctValue = "";
        string useContentTypes = ""; string selectContentType = ""; string exportExtraRows = ""; bool showThumbnails = true; string popupLineBreak = ""; string addNewFolderCaption = "add new folder";
        string newFlagColumn = "Created"; uint lcid = 1033; bool canEditItems = true; string detailViewTemplate = ""; string printContainer = ""; string customNewItemLink = "";
        string fontAwesomeStyle = ""; string footerDateFormat = "T"; string attachURL = ""; string uploadFile = ""; string columnFilters = "";
        string layoutsPath = ""; string http = "https"; int qrCodeSize = 150; string currentFilter = ""; string currentGroup = "";
        string listEditForm = ""; string listViewForm = "";

        ArrayList postFilterColumns = new ArrayList(); ArrayList postFilterValues = new ArrayList(); ArrayList postFilterNegate = new ArrayList();
        string popupWidth = "640", popupHeight = "480"; int pageButtonCount = 10;
        string viewTabs = ""; string tabCss = "font-size:12px;cursor:pointer;padding:5px 15px;color:#444;min-width:100px;border-right:4px solid white;text-align:center;"; string owner = "Created By"; string dateRangeTo = ""; string activeTab = "background:#0078d7 !important;color:white !important"; string activeTabText = "";
        string pageParams = ""; string multiValueSeparator = ", "; ArrayList CustomActions=new ArrayList();
        string recipients = ""; string userAccountName = ""; string layouts = "/_layouts/"; string viewJoin = ""; string footerStyle = "";
        string detailViewTitle = "Details"; string xmitColumn = ""; string xmitValues = ""; string filterBreadcrumbs = ""; string selectColumn = "Select"; string selectedRow = "";
        string headerGrp = ""; bool invariantCulture = true; string columnSelectorPreset = ""; bool loadCombos = true; string disabledSortColumns = "";
        string exportHeader = ""; string exportExtraColumn = ""; string webPartID = ""; bool suppressWhenEditing = true; int pageRefreshDelay = 2;
        string extraButton = ""; string groupValue = "AELSnogroup"; string approvalColumn = "Approval Status";
        string approvalStati = "Approved,Rejected,Pending,Draft"; string subTotalStyle = "border-top:1px dotted silver;color:#07B;white-space:nowrap;font-weight:bold;";
        ArrayList ColGrpFirstValue = new ArrayList(); ArrayList ColGrpSecndValue = new ArrayList();
        string pagerPrefix = ""; string pagerPostfix = ""; string audienceColumn = "Target Audiences";
        string dialogGroup = ""; bool dialogIsGroupMember = true; string wopiFrame = "WopiFrame";
        string lookupDateFormat = ""; string domainUrl = "";
        bool openImage = true; uint pdfPopW = 640, pdfPopH = 800; string defaultViewName = "";
        /// <summary>
        /// Set once when the instance is constructed, from the server's local clock, and not
        /// refreshed afterwards.
        /// </summary>
        DateTime siteNow = System.DateTime.Now; string template = ""; string searchFilter = "";
        bool addListToSource = true; string mailButtonCaption = "Mail.."; string mailSubject = ""; string cards = "";
        string decimalSeparator = ""; bool vAlign = true; string mailTo = "";
        bool isMailMember = true; string ratingID = "AELSRatingControl"; string ratingPage = ""; string wpBGColor = ""; string wpFGColor = "";
        bool addSource = true; string iconColor = "#333"; string thresholdError = "";
        LinkButton sortButton = new LinkButton(); string sortButtonColumn = ""; string sortByButton = ""; 
        LinkButton sortButton2 = new LinkButton(); string sortButtonColumn2 = ""; 
        string editIconType = ""; string autoFilter = ""; string autoFilterSource = "";
        int hiliteFilterID = -1; string hiliteFilter = ""; string attachmentDialogTitle = "Attachment"; string pMailSubject = "";
        bool showAll = true; string headerStyle = ""; bool openWeb = true; string titleUrl = ""; string banner = ""; string background = "";
        string cardHeight = "260"; string folderColor = "#778f9b"; string folderIcon = "folder.gif";
        string localTrue = "True"; string localFalse = "False"; string plumsail = "false";
        string overlap = "Year"; string myConnField = "";
        /// <summary>
        /// Holds the filter value providers connected to this part.
        /// </summary>
        List<IFilterValues> filterProviders=new List<IFilterValues>(); string myFilterValue = "";
        string debugLog = ""; string errorMessages = ""; string licenseMessage = "";
        /// <summary>
        /// Enum ordinals run in declaration order, from `Default` = 0 to `Blue` = 8.
        /// </summary>
        public enum Styles
        {
            Default,
            Simple,
            Horizontal,
            Metro,
            Grid,
            Cards,
            Folders,
            Modern,
            Blue
        }
        #endregion

        /// <summary>
        /// Empty constructor: every field gets its value from the initializers above.
        /// </summary>
        public AEListSearch()
        {
        }

        /// <summary>
        /// A mutable holder that lets the caller read the result after `LoadPageFieldValue` runs;
        /// `fvalue` holds the field name going in and that field's value coming out.
        /// </summary>
        private sealed class PageFieldState
        {
            public string fvalue;
        }

        /// <summary>
        /// Carries the web URL, the page item URL, a shared `PageFieldState` and the owning part;
        /// all of them must be set before `LoadPageFieldValue` is called.
        /// </summary>
        private sealed class PageFieldLookup
        {
            public PageFieldState FieldState;
            public string webUrl;
            public string listItemUrl;
            public AEListSearch WebPart;

            /// <summary>
            /// Opens its own site and web from `webUrl`, so it does not depend on the current
            /// request context; both are disposed by the `using` blocks.
            /// </summary>
            public void LoadPageFieldValue()
            {
                using (SPSite site = new SPSite(webUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true;
                        try
                        {
                            SPListItem item = web.GetListItem(listItemUrl);
                            // If the item is missing or has no such field, `fvalue` keeps the
                            // field name unchanged.
                            if (item != null && item.ParentList.Fields.ContainsField(FieldState.fvalue))
                            {
                                // `Convert.ToString` turns a null field value into an empty
                                // string, so `fvalue` becomes "" rather than null.
                                FieldState.fvalue = Convert.ToString(item[FieldState.fvalue]);
                                // Trace output goes to `dmp` as an HTML list item.
                                if (WebPart.trace)
                                    WebPart.dmp += "<li>Page Field Value=" + FieldState.fvalue;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions are swallowed: the message goes to `lit`, the stack trace
                            // goes to `dmp`, and `fvalue` keeps whatever it held before the
                            // failure.
                            WebPart.lit += "<br>Page Field Error: " + ex.Message;
                            WebPart.dmp += "<li>" + ex.StackTrace;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces a `[PageFieldValue:&lt;fieldName&gt;]` token in the owning part's `customCaml`
        /// with the page item's value for that field.
        /// </summary>
        private sealed class PageFieldCaml
        {
            public string fieldName;
            public string webUrl;
            public string listItemUrl;
            public AEListSearch WebPart;

            /// <summary>
            /// Call this before `customCaml` is used in a query, or the token stays in the CAML
            /// text.
            /// </summary>
            public void ApplyPageFieldToCaml()
            {
                using (SPSite site = new SPSite(webUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true;
                        try
                        {
                            SPListItem item = web.GetListItem(listItemUrl);
                            // When no item is found at `listItemUrl`, the token is left untouched.
                            if (item != null)
                            {
                                // A field that is absent or null removes the token entirely,
                                // leaving an empty value in the query.
                                if (item.ParentList.Fields.ContainsField(fieldName) && item[fieldName] != null)
                                {
                                    string value = item[fieldName].ToString();
                                    // Keeps only the text before the first '|': for example,
                                    // "Sales|North" becomes "Sales".
                                    if (value.Contains('|'))
                                        value = value.Substring(0, value.IndexOf('|'));
                                    if (WebPart.trace)
                                        WebPart.dmp += "<li>Page Field Value=" + value;
                                    // `SecurityElement.Escape` replaces XML special characters, so
                                    // "A&B" is inserted as "A&amp;B" and the value stays text
                                    // inside the CAML XML instead of becoming markup.
                                    WebPart.customCaml = WebPart.customCaml.Replace("[PageFieldValue:" + fieldName + "]", System.Security.SecurityElement.Escape(value));
                                }
                                else
                                    WebPart.customCaml = WebPart.customCaml.Replace("[PageFieldValue:" + fieldName + "]", "");
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures are recorded as in `LoadPageFieldValue`, and `customCaml`
                            // keeps its token.
                            WebPart.lit += "<br>Page Field Error: " + ex.Message;
                            WebPart.dmp += "<li>" + ex.StackTrace;
                        }
                    }
                }
            }
        }
    }
}
