/*
 * Defines the tool-pane settings, web part connections and grid event handlers for a SharePoint
 * list-search web part. Each Personalizable, WebBrowsable property is stored and restored by the
 * web part framework, and its getter and setter pass straight through to a backing field whose
 * initializer here is the default. The class is a consumer of one field connection, whose value
 * goes into ViewState and can trigger an early GetData into session state. It is also a consumer
 * of any number of filter providers, each offered twenty parameters, and a provider of
 * ITransformableFilterValues that returns itself. The sort, page and export handlers record the
 * request in fields and ViewState; the paging handler also sets the grid's page index, and
 * RowCreated inserts a grouped header row built from headerGrp.
 */
using System;
using System.IO;
using System.Data;
using System.Collections;
using System.ComponentModel;
using System.Web;
using System.Web.Caching;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace AEListSearchWebpart
{
    public partial class AEListSearch : System.Web.UI.WebControls.WebParts.WebPart, ITransformableFilterValues
    {
        /// <summary>
        /// A const string is compiled into every assembly that references it, so callers elsewhere
        /// keep the value they were built with until they are recompiled.
        /// </summary>
        public const string version = "2.3.38";
        /// <summary>
        /// Sets how many consumer parameters SetConsumerFilterConnection offers each filter
        /// provider; with 20, the names run from "Filter Value {1}" to "Filter Value {20}".
        /// </summary>
        const int FilterNumber = 20;
        /// <summary>
        /// Combined with a braced index in SetConsumerFilterConnection, so index 3 gives the
        /// parameter name "Filter Value {3}".
        /// </summary>
        const string FilterNamePrefix = "Filter Value ";

        // default values for web part custom properties
        protected bool   _SearchFilterVertical = false;
        /// <summary>
        /// Zero is the default here, and the PageSize tool-pane description defines 0 as showing
        /// all rows.
        /// </summary>
        protected int    _PageSize = 0;
        /// <summary>
        /// Zero here matches the ThumbnailHeight description, which defines 0 as the default image
        /// size.
        /// </summary>
        protected int    _ThumbnailHeight = 0;
        /// <summary>
        /// Default table style from the Styles enum, used until a personalized value is restored.
        /// </summary>
        protected Styles _GridCSS = Styles.Blue;
        protected bool   _CollapseGroups = false;
        protected bool   _ApplySecurity = false;
        protected bool   _LinkTarget = false;
        protected bool   _Office365Links = false;
        protected bool   _AddNewItem = false;
        protected bool   _PrintButton = true;
        protected bool   _ExportEnabled = true;
        protected bool   _EditButton = false;
        /// <summary>
        /// The initializer runs each time the control is constructed, so until personalization
        /// restores a stored value this holds the time of the current request.
        /// </summary>
        protected DateTime _InstallDate = DateTime.Now;

        // Custom Properties
        [System.Web.UI.WebControls.WebParts.WebDescription("Enter the name of the site")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Site Name")]
        public string SiteName
        {
            // A plain pass-through setter: nothing is trimmed or validated, so null, empty or
            // misspelled site names are stored exactly as entered.
            set { _SiteName = value; }
            get { return _SiteName; }
        }

        /// <summary>
        /// Tool-pane attributes may appear in any order; only their presence matters to the web
        /// part framework.
        /// </summary>
        [WebDisplayName("List Name")]
        [WebDescription("Enter the name of the list")]
        [Personalizable]
        [WebBrowsable(true)]
        public string ListName
        {
            set { _ListName = value; }
            get { return _ListName; }
        }

        /// <summary>
        /// The description marks this as optional, and the setter accepts null or empty like the
        /// other string settings.
        /// </summary>
        [WebBrowsable(true)]
        [WebDescription("Enter the name of the List View (optional)")]
        [WebDisplayName("View Name")]
        [Personalizable]
        public string ViewName
        {
            set { _ViewName = value; }
            get { return _ViewName; }
        }

        /// <summary>
        /// Stored as a single string; the semicolon-separated format named in the description is
        /// not checked when the value is set.
        /// </summary>
        [WebDescription("Enter the List columns (separated by semicolons) to be displayed")]
        [WebDisplayName("Field Template")]
        [Personalizable]
        [WebBrowsable(true)]
        public string Template
        {
            set { _Template = value; }
            get { return _Template; }
        }

        [WebBrowsable(true)]
        [WebDisplayName("Group By")]
        [WebDescription("Enter the name of the List column to be used for grouping")]
        [Personalizable]
        public string GroupBy
        {
            set { _GroupBy = value; }
            get { return _GroupBy; }
        }

        [Personalizable]
        [WebDescription("Enter the name of the List column to be used for default sorting")]
        [WebDisplayName("Sort By")]
        [WebBrowsable(true)]
        public string SortBy
        {
            set { _SortBy = value; }
            get { return _SortBy; }
        }

        [WebBrowsable(true)]
        [Personalizable]
        [WebDisplayName("AZ Index Column")]
        [WebDescription("Enter the List column name for AZ filtering")]
        public string AZColumn
        {
            set { _AZColumn = value; }
            get { return _AZColumn; }
        }

        /// <summary>
        /// Per its description this may name more than one column; the setter stores the raw text
        /// without splitting it.
        /// </summary>
        [WebBrowsable(true)]
        [WebDisplayName("Search Box")]
        [Personalizable]
        [WebDescription("Enter the List column name(s) for interactive searching")]
        public string SearchFilter
        {
            set { _SearchFilter = value; }
            get { return _SearchFilter; }
        }

        [Personalizable]
        [WebDisplayName("Align Search Filters vertically")]
        [WebDescription("align Search Filter input boxed vertically or horizontally")]
        [WebBrowsable(true)]
        public bool SearchFilterVertical
        {
            set { _SearchFilterVertical = value; }
            get { return _SearchFilterVertical; }
        }

        /// <summary>
        /// No range check is made, so a negative page size is stored as given.
        /// </summary>
        [WebDisplayName("Rows per page")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDescription("Enter the number of rows per page. Enter '0' to display all the rows")]
        public int PageSize
        {
            set { _PageSize = value; }
            get { return _PageSize; }
        }

        [WebBrowsable(true)]
        [Personalizable]
        [WebDescription("Enter the height of the thumbnail images in pixels (0=default size)")]
        [WebDisplayName("Image Height")]
        public int ThumbnailHeight
        {
            set { _ThumbnailHeight = value; }
            get { return _ThumbnailHeight; }
        }

        [Personalizable]
        [WebDisplayName("Header Text")]
        [WebDescription("Enter the optional header text")]
        [WebBrowsable(true)]
        public string HeaderText
        {
            set { _HeaderText = value; }
            get { return _HeaderText; }
        }

        [WebDescription("Enter the optional Detail View page URL")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Detail View Page")]
        public string DetailView
        {
            set { _DetailView = value; }
            get { return _DetailView; }
        }

        /// <summary>
        /// Per its description, either #RRGGBB or an HTML color name, and empty means the default
        /// color; the setter does not validate the format.
        /// </summary>
        [WebDisplayName("Alternating Row Color")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDescription("Enter the color of alternating rows in the form of #RRGGBB or an HTML color name (leave field empty to use default color)")]
        public string AlternateRowColor
        {
            set { _AlternateRowColor = value; }
            get { return _AlternateRowColor; }
        }

        [WebDescription("Turn column headers (column titles) on or off")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Show Column Headers")]
        public bool ShowHeader
        {
            set { _ShowHeader = value; }
            get { return _ShowHeader; }
        }

        [WebBrowsable(true)]
        [Personalizable]
        [WebDescription("Enter the optional CSS style for the Column Header row")]
        [WebDisplayName("Header Row CSS Style")]
        public string HeaderStyle
        {
            set { _HeaderStyle = value; }
            get { return _HeaderStyle; }
        }

        /// <summary>
        /// Typed as the Styles enum, so the tool pane can only offer that enum's members.
        /// </summary>
        [Personalizable]
        [WebDescription("Choose the optional CSS style for the table")]
        [WebBrowsable(true)]
        [WebDisplayName("Table Style")]
        public Styles GridCSS
        {
            set { _GridCSS = value; }
            get { return _GridCSS; }
        }

        [WebDescription("Show all entries on first page visit")]
        [WebDisplayName("Show all entries")]
        [Personalizable]
        [WebBrowsable(true)]
        public bool ShowAll
        {
            set { _ShowAll = value; }
            get { return _ShowAll; }
        }

        [WebDescription("Show Groups collapsed when opening the page")]
        [Personalizable]
        [WebBrowsable(true)]
        [WebDisplayName("Show Groups collapsed")]
        public bool CollapseGroups
        {
            set { _CollapseGroups = value; }
            get { return _CollapseGroups; }
        }

        [Personalizable]
        [WebDescription("hides the web part if user has no access to the site or the list")]
        [WebBrowsable(true)]
        [WebDisplayName("Enforce Security")]
        public bool ApplySecurity
        {
            set { _ApplySecurity = value; }
            get { return _ApplySecurity; }
        }

        [Personalizable]
        [WebDisplayName("Open Links in new window")]
        [WebDescription("Open attachments and links in new window")]
        [WebBrowsable(true)]
        public bool LinkTarget
        {
            set { _LinkTarget = value; }
            get { return _LinkTarget; }
        }

        [WebDescription("link Word, Excel and Powerpoint documents to your Office365 web viewers")]
        [WebDisplayName("Link Documents to Office365")]
        [Personalizable]
        [WebBrowsable(true)]
        public bool Office365Links
        {
            set { _Office365Links = value; }
            get { return _Office365Links; }
        }

        [WebBrowsable(true)]
        [WebDisplayName("Show 'Add New Item' Button")]
        [Personalizable]
        [WebDescription("display or hide the 'Add new Calendar Item' link")]
        public bool AddNewItem
        {
            set { _AddNewItem = value; }
            get { return _AddNewItem; }
        }

        [WebDisplayName("Show Print Button")]
        [WebDescription("display or hide the 'Print Directory' link")]
        [WebBrowsable(true)]
        [Personalizable]
        public bool PrintButton
        {
            set { _PrintButton = value; }
            get { return _PrintButton; }
        }

        [Personalizable]
        [WebDescription("Show/hide the Excel/CSV Export button")]
        [WebBrowsable(true)]
        [WebDisplayName("Export to CSV")]
        public bool ExportEnabled
        {
            set { _ExportEnabled = value; }
            get { return _ExportEnabled; }
        }

        [Personalizable]
        [WebDisplayName("Show Template Edit Button")]
        [WebDescription("display or hide the Template Edit button for page authors")]
        [WebBrowsable(true)]
        public bool EditButton
        {
            set { _EditButton = value; }
            get { return _EditButton; }
        }

        /// <summary>
        /// Although the description asks for one character, the setter accepts a string of any
        /// length, including an empty one.
        /// </summary>
        [WebDisplayName("CSV Separator")]
        [WebDescription("Enter the desired CSV field separator character for the Export function")]
        [WebBrowsable(true)]
        [Personalizable]
        public string CSVSeparator
        {
            set { _CSVSeparator = value; }
            get { return _CSVSeparator; }
        }

        [WebDescription("Enter the localized UI strings (please see ..)")]
        [WebBrowsable(true)]
        [WebDisplayName("Localization")]
        [Personalizable]
        public string Localization
        {
            set { _Localization = value; }
            get { return _Localization; }
        }

        [WebBrowsable(true)]
        [Personalizable]
        [WebDisplayName("Options")]
        [WebDescription("Enter additional web part options as needed")]
        public string Options
        {
            set { _Options = value; }
            get { return _Options; }
        }

        [WebDisplayName("License Key")]
        [WebDescription("Enter your Product License Key")]
        [WebBrowsable(true)]
        [Personalizable]
        public string LicenseKey
        {
            set { _LicenseKey = value; }
            get { return _LicenseKey; }
        }

        /// <summary>
        /// WebBrowsable(false) hides this from the tool pane, but Personalizable still saves and
        /// restores it with the other settings.
        /// </summary>
        [Personalizable]
        [WebBrowsable(false)]
        [WebDisplayName("Install Date")]
        public DateTime InstallDate
        {
          set { _InstallDate = value; }
          get { return _InstallDate; }
        }

        // web part editor used for site and list setup
        public override EditorPartCollection CreateEditorParts()
        {
            // EditorPartCollection takes an ICollection, so an ArrayList holding the single editor
            // is built first.
            ArrayList editorParts = new ArrayList();
            MyEditor editorPart = new MyEditor();
            // Deriving the ID from this web part's ID keeps it unique per instance on the page;
            // for example, "WebPart3" gives "WebPart3_editorPart".
            editorPart.ID = this.ID + "_editorPart";
            editorParts.Add(editorPart);
            return new EditorPartCollection(editorParts);
        }

        protected MyListSPGridView grid;
        protected SPDataSource spds;
        protected bool gvOK = true;
        /// <summary>
        /// Gates the debugLog entries written by the event handlers below; when false, those
        /// handlers write to debugLog only on errors.
        /// </summary>
        protected bool trace = false;

        /// <summary>
        /// Created when the control is constructed, unlike subheadText, which stays null until
        /// something assigns it.
        /// </summary>
        protected LiteralControl headText = new LiteralControl();
        protected LiteralControl subheadText;
        LiteralControl findText = new LiteralControl();
        protected string[] columns;
        protected string[] headers;
        protected string[] hiddens;
        protected string[] formats;
        protected string[] colType;
        protected string[] colAlign;
        protected string[] persons;
        protected string[] lookups;
        protected string[] cValues;
        protected string[] colName;
        string pageURL;
        protected bool showPlainEmail;
        protected bool suppressEmail;
        protected SPWeb myWeb;
        protected SPList myList;
        protected string[] localeString;
        /// <summary>
        /// Created with the control, so the field is never null, whether or not the button is ever
        /// added to the page.
        /// </summary>
        Button FilterButton = new Button();
        protected bool suppressGV = false;
        protected string azChars;
        protected bool exportClicked = false;
        protected string[] sFilter;
        protected string[] sCompar;
        protected string[] styles;
        protected string[] fstyles;
        protected string detailView = "";
        protected bool isPictureLibrary;
        protected bool isDocumentLibrary;
        protected bool isPagesLibrary;
        protected bool isFormLibrary;
        protected bool isExternalList = false;
        protected bool isTaskList = false;
        protected bool isAssetLibrary = false;
        protected bool isCalendar = false;
        protected bool detailViewPopup = false;
        protected bool isListAuthor = false;
        protected bool serverTimeDelta = false;
        protected bool filterSubmitted = false;
        protected bool exportTop = false;
        protected bool fulltrace = false;
        protected int SPVersion;
        protected int wpInstance;
        protected bool useViewItemLimit = false;
        protected bool useOfficeWebApps = true;
        protected bool isDisabled = false;
        protected bool listIsEmpty = false;
        protected bool suppressIfEmpty = false;
        protected int pawnID;
        protected bool orFilter = false;
        protected bool showPersonPhoto = false;
        protected bool suppressGroupCount = false;
        protected int listType = 0;
        protected bool hasViewCombo;
        /// <summary>
        /// Created with the control, so the drop-down exists whether or not hasViewCombo is set.
        /// </summary>
        protected DropDownList ViewCombo = new DropDownList();
        protected string[] viewNames;
        protected bool viewChanged = false;
        protected bool disableWhenEditing = false;
        protected int columnCount = 0;
        protected decimal columnSum;
        protected decimal totalColumnSum;
        protected bool hasSumColumns = false;
        protected bool filterCheck;
        protected bool showAllAttachments = false;
        protected bool exportLinks = false;
        protected bool azGrouping= false;
        protected int nbrFilterConnections = 0;
        protected bool pageIndexChanged = false;
        protected bool hasComboFilters = false;
        protected bool usesAttachmentColumn = false;
        protected bool forceCollapseGroups = false;
        protected int totalItems;
        protected bool dataPrefetched = false;
        protected bool useSessionState = false;
        protected bool newItemTop = false;
        protected bool exportAllRows = false;
        protected decimal columnAverage;
        protected bool addNewFolder = false;
        protected int pageReload = 0;
        protected bool hasGlobalAvgColumn = false;
        protected bool headerHasSearchbox = false;
        protected bool noFilterSuppress = false;
        protected bool hasColumnFilters = false;
        protected bool openDocsInPopup = false;
        protected bool andFirstFilter = false;
        protected bool andLastFilter = false;
        protected bool groupByTopOnly = false;
        protected bool hideGroups = false;
        protected bool detailViewEdit = false;
        protected bool preRenderEntered = false;
        protected uint rowLimit;
        protected bool logging = false;
        protected bool multiValueFilterContains = false;
        protected bool hasViewTabs = false;
        protected bool personPhotoOnly = false;
        protected bool printButtonTop = false;
        protected bool editTaskStatus = false;
        protected bool chromeBrowser;
        protected bool firefoxBrowser;
        protected bool ie11Browser;
        protected bool showLikes = false;
        protected bool hasOwnerColumn = false;
        protected bool xtrace = false;
        protected bool thumbnailsNotLinked = false;
        protected bool noDuplicates = false;
        protected bool newsletter = false;
        protected bool hasColumnSelector = false;
        /// <summary>
        /// Created with the control, so the field exists before any control tree is built.
        /// </summary>
        protected HiddenField selectedColumns = new HiddenField();
        protected LiteralControl columnSelectButton = new LiteralControl();
        protected bool hasCascadedCombos = false;
        protected bool viewAllNoExpand = false;
        protected bool viewAllClicked = false;
        protected bool interactivePostFilter = false;
        protected bool markRows = false;
        protected bool groupSubtotals = false;
        protected string[] approvalStatus;
        protected string[] approvalStatusEnglish;
        protected int groupCount;
        protected bool groupQuotients = false;
        protected int pageNbr;
        protected bool connPostback;
        protected bool hasAudienceColumn = false;
        protected int collapseCount = 0;
        protected bool useWopiFrame = false;
        protected int SPBuild = 0;
        protected bool relativeDocUrl = true;
        protected bool viewAfterEdit = false;
        protected bool loadAttachments = false;
        protected bool isTile = false;
        protected bool isSPFx = false;
        protected int Licensed = -1;
        protected bool hasTotalCountColumn = false;
        protected int totalColumnCount = 0;
        protected string[] emailColumns;
        protected bool hasEmailColumns = false;
        protected bool hasAccordion = false;
        protected bool cardLayout = false;
        protected bool hasEditColumn = false;
        protected bool checkItemLevelPermissions = false;
        protected bool mailButtonEditorsOnly = false;
        protected bool mailButtonBcc = false;
        protected bool editPDF = false;
        protected int combiMaster = -1;
        protected int pageSize;
        protected bool dateFilterCheck = false;
        protected bool dateFilterChanged = false;
        protected bool autoComplete = false;
        protected int thumbnailHeight;
        protected bool viewRPT = false;
        protected bool hiliteMatch = false;
        protected bool hasSPDSComboFilters = false;
        protected bool hasGlobalSumColumn = false;
        protected bool clearFilter = false;
        protected bool openSPFxTab = false;
        protected bool addNewItem;
        protected bool addNewItemTab = false;
        protected bool sorting = false;
        protected bool SPModern = false;
        protected bool expandAccordion = false;
        protected Styles gridCSS;
        protected bool dynamicSelect = false;
        protected bool printButton;
        protected bool exportEnabled;
        protected bool hasDateFilters = false;
        protected bool noResults = false;
        protected bool folderLayout = false;
        protected bool isLibrary = false;
        protected bool linkTarget;
        protected bool stickyHeaders = false;

        // Connected parameter
        IWebPartField myProvider;
        /// <summary>
        /// Set to true only when ReceiveField gets a non-null value; a null callback value leaves
        /// it unchanged.
        /// </summary>
        bool myConnFieldReceived;
        /// <summary>
        /// When non-null and non-empty, this becomes the ParameterName that connected consumers
        /// see; otherwise ParameterName falls back to a fixed name.
        /// </summary>
        protected string _valueField;

        // information receiving connected webpart parameter value
        private void ReceiveField(object objField)
        {
            // Any exception in this callback, including one from GetData, is appended to debugLog
            // instead of being thrown to the provider.
            try
            {
                // A null value is treated as no data: the connection field, the flag and ViewState
                // keep their previous contents.
                if (objField != null)
                {
                    // The direct cast requires the provider to supply a string; any other type
                    // raises an exception, which the catch below turns into a log entry.
                    myConnField = (string)objField;
                    myConnFieldReceived = true;
                    debugLog += "<li>Data received via field connection=" + myConnField;
                    // A copy is kept in ViewState so that the connected value is available again
                    // on the next postback.
                    this.ViewState["myConnField"] = myConnField;
                    // Prefetching happens only with session state on and a non-empty value:
                    // GetData runs now, the session key AELSrows gets "ID=" followed by itemIDs,
                    // and dataPrefetched is set; an empty string skips all three steps.
                    if (useSessionState)
                    {
                        if (!string.IsNullOrEmpty(myConnField))
                        {
                            GetData();
                            HttpContext.Current.Session["AELSrows"] = "ID=" + itemIDs;
                            dataPrefetched = true;
                        }
                    }
                }
            }
            catch (System.Exception e) { debugLog += "<li>ReceiveField Error:" + e.Message; }
        }

        // setup internal method to receive connected webpart parameter value
        [System.Web.UI.WebControls.WebParts.ConnectionConsumer("Field")]
        public void SetConnectionInterface(IWebPartField provider)
        {
            // The provider is stored first, then asked for its value right away; ReceiveField runs
            // whenever the provider invokes the callback.
            myProvider = provider;
            provider.GetFieldValue(new FieldCallback(ReceiveField));
        }

        // this enables connected web parts to receiving interactive filtering
        [System.Web.UI.WebControls.WebParts.ConnectionConsumer("Filter Values", "AEListSearchFilterValuesProvider", AllowsMultipleConnections = true)]
        public void SetConsumerFilterConnection(IFilterValues filterProvider)
        {
            debugLog += "<li>Set Consumer Filter Connection, Set Consumer Parameters (IFilterValues)";
            // The provider is added before the null check, so a null argument is also recorded in
            // filterProviders, though it receives no parameters.
            filterProviders.Add(filterProvider);
            if (filterProvider != null)
            {
                List<ConsumerParameter> consumerParameters = new List<ConsumerParameter>();
                // Runs from 1 to FilterNumber inclusive, so each provider is offered exactly
                // FilterNumber parameters.
                for (int index = 1; index <= FilterNumber; index++)
                {
                    // Each parameter accepts the all-values token, an empty value and multiple
                    // values, so a provider can clear or widen a filter as well as narrow it.
                    consumerParameters.Add(new ConsumerParameter(FilterNamePrefix + "{" + index + "}", ConsumerParameterCapabilities.SupportsAllValue | ConsumerParameterCapabilities.SupportsEmptyValue | ConsumerParameterCapabilities.SupportsMultipleValues));
                }
                // SetConsumerParameters needs a read-only collection, so the list is wrapped
                // before being passed on.
                filterProvider.SetConsumerParameters(new System.Collections.ObjectModel.ReadOnlyCollection<ConsumerParameter>(consumerParameters));
            }
        }

        // setup connection parameters for the IFilterValues interface to send search filter data to other web parts
        public bool AllowAllValue
        {
            // Tells connected consumers that this provider never sends the special all-values
            // token.
            get { return false; }
        }

        public bool AllowEmptyValue
        {
            // Empty values are allowed; ParameterValues maps "{null}" to an empty string, so an
            // empty value can be sent.
            get { return true; }
        }

        public bool AllowMultipleValues
        {
            // Multiple values are declared allowed, though ParameterValues as written always
            // returns exactly one element.
            get { return true; }
        }

        public string ParameterName
        {
            get
            {
                // Both the null check and the length check must pass; for null or "" the fixed
                // fallback name below is returned.
                if (_valueField != null)
                {
                    if (_valueField.Length > 0)
                    {
                        debugLog += "<li>Filter Get Value=" + _valueField;
                        return _valueField;
                    }
                }
                debugLog += "<li>Filter Get Value";
                return "ALTEVEL ListSearch Filter Value";
            }
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<string> ParameterValues
        {
            get
            {
                debugLog += "<li>Filter Provider Values Entry";
                // Child controls are created first so that they exist before
                // filterConnectionProviderValue is read, because a consumer may request values
                // before CreateChildControls has otherwise run.
                EnsureChildControls();
                myFilterValue = filterConnectionProviderValue;
                // The "{null}" marker is sent as an empty string, so a value of "{null}" yields a
                // collection holding one empty string.
                if (myFilterValue == "{null}")
                {
                    myFilterValue = "";
                }
                // A single-element array, so consumers always receive one value even when it is
                // empty.
                string[] values = { myFilterValue };
                debugLog += "<br>Filter Provider Value=" + myFilterValue;
                return new System.Collections.ObjectModel.ReadOnlyCollection<string>(values);
            }
        }

        // setup provider connection plumbing to receive input
        [System.Web.UI.WebControls.WebParts.ConnectionProvider("ALTEVEL ListSearch Filter", "ITransformableFilterValues", AllowsMultipleConnections = true)]
        public ITransformableFilterValues SetConnectionInterface()
        {
            // Called by the framework when another part connects to this provider; the class
            // implements ITransformableFilterValues, so returning this exposes its own
            // ParameterName and ParameterValues.
            debugLog += "<li>FilterProvider set connection interface";
            isFilterProvider = true;
            // The flag is also kept in ViewState under AELSfilterprovider so that later postbacks
            // can tell this instance acts as a filter provider.
            ViewState["AELSfilterprovider"] = "yes";
            return this;
        }

        /// <summary>
        /// Set only by SetConnectionInterface; it starts false on every request until the framework
        /// wires the provider connection.
        /// </summary>
        protected bool isFilterProvider = false;

        #region "Events"

        // write a message to the log file when logging is enabled
        private void LogEvent(string message)
        {
            // Nothing is written unless logging is true, so calls cost nothing when logging is
            // off.
            if (logging)
            {
                // The write runs with elevated privileges, so the file is opened under the
                // application pool identity rather than the current user's.
                SPSecurity.RunWithElevatedPrivileges(delegate
                {
                    // The true argument opens aelog.txt under layoutsPath for appending, so
                    // entries from all requests and instances gather in one file.
                    StreamWriter logFile = new StreamWriter(layoutsPath + @"\aelog.txt", true);
                    // Each line is long time, a bar, the wpInstance number, a colon and the
                    // message, so instance 2 logging "Loaded" writes "time|2:Loaded".
                    logFile.WriteLine(DateTime.Now.ToLongTimeString() + "|" + wpInstance + ":" + message);
                    logFile.Close();
                });
            }
        }

        // when export to csv button is clicked
        protected void Export_Click(Object sender, System.EventArgs e)
        {
            if (trace) debugLog += "<li><b>Export</b>";
            // Only a flag is set here; the handler does not produce the export itself.
            exportClicked = true;
        }

        // when one of the SortButtons are clicked
        protected void Sortby_Click(Object sender, System.EventArgs e)
        {
            if (trace) debugLog += "<li><b>SortButtonClick</b>";
            // With no stored direction, "asc" is assumed, so the first click on a sort button
            // sorts descending.
            string previousSortDir = "asc";
            if (this.ViewState["SortDirection"] != null)
            {
                previousSortDir = this.ViewState["SortDirection"].ToString();
            }
            // The direction flips on every click, whatever column was sorted before, unlike
            // gv_Sorting, which resets to ascending when the column changes.
            string dir = (previousSortDir == "asc") ? "desc" : "asc";
            this.ViewState["SortDirection"] = dir;
            if (trace) debugLog += "<li>" + dir;
            // The sort column comes from sortButtonColumn, while the direction comes from the
            // ViewState key shared by both sort buttons and the grid header.
            sortByButton = sortButtonColumn;
        }

        // when the second SortButton is clicked
        protected void Sortby2_Click(Object sender, System.EventArgs e)
        {
            if (trace) debugLog += "<li><b>SortButtonClick</b>";
            string previousSortDir = "asc";
            if (this.ViewState["SortDirection"] != null)
            {
                previousSortDir = this.ViewState["SortDirection"].ToString();
            }
            // The same SortDirection key as Sortby_Click is toggled, so switching from the first
            // button to the second continues from the last direction instead of starting over.
            string dir = (previousSortDir == "asc") ? "desc" : "asc";
            this.ViewState["SortDirection"] = dir;
            if (trace) debugLog += "<li>" + dir;
            // Only the column source differs from Sortby_Click: sortButtonColumn2 is used instead
            // of sortButtonColumn.
            sortByButton = sortButtonColumn2;
        }

        // when a new sort order is requested
        protected void gv_Sorting(Object sender, GridViewSortEventArgs e)
        {
            if (trace) debugLog += "<li><b>SORTING</b>:" + e.SortExpression;
            // Set before the try, so the flag stays true even if the ViewState handling below
            // fails.
            sorting = true;
            try
            {
                string previousSortExp = "";
                if (this.ViewState["SortExpression"] != null)
                {
                    previousSortExp = this.ViewState["SortExpression"].ToString();
                }
                string previousSortDir = "asc";
                if (this.ViewState["SortDirection"] != null)
                {
                    previousSortDir = this.ViewState["SortDirection"].ToString();
                }
                string newSortDir = "asc";
                // The direction flips only when the same column is clicked again; for example,
                // after Title asc, clicking Title gives desc, and then clicking Created gives asc.
                if (e.SortExpression == previousSortExp)
                {
                    newSortDir = (previousSortDir == "asc") ? "desc" : "asc";
                }
                if (trace) debugLog += "/" + newSortDir;
                // Both the expression and the direction go into ViewState, so the next header
                // click can be compared with this one after a postback.
                this.ViewState["SortExpression"] = e.SortExpression;
                this.ViewState["SortDirection"] = newSortDir;
                sortExp = e.SortExpression;
                sortDir = newSortDir;
            }
            catch (System.Exception ex)
            {
                // Sort failures are appended to errorMessages instead of being thrown, and the
                // grid keeps its previous sort.
                errorMessages += "<br>Sort Error: " + ex.Message;
            }
        }

        // when a new pagination page is requested
        protected void gv_PageIndexChanging(Object sender, GridViewPageEventArgs e)
        {
            // Recorded before the try, so pageNbr and pageIndexChanged hold the requested page
            // even if setting the grid fails.
            pageNbr = e.NewPageIndex;
            if (trace) debugLog += "<li><b>PageIndexChanging</b>=" + pageNbr;
            pageIndexChanged = true;
            try
            {
                grid.PageIndex = e.NewPageIndex;
                // The grid's page size is reapplied from the pageSize field together with the new
                // index.
                grid.PageSize = pageSize;
            }
            catch (System.Exception ex)
            {
                errorMessages += "<br>Page Index Error:" + ex.Message;
            }
        }

        // create a merged cell of the group header row
        protected void AddMergedCells(GridViewRow objgridviewrow, TableCell objtablecell, int colspan, string celltext, string backcolor)
        {
            // The passed cell is replaced by a new one, so each call adds a separate cell, and the
            // caller's variable still refers to its original cell.
            objtablecell = new TableCell();
            objtablecell.Text = celltext;
            objtablecell.ColumnSpan = colspan;
            // The color text is added to the style unchanged, so any CSS color value works,
            // including a name or #RRGGBB.
            objtablecell.Style.Add("background-color", backcolor);
            objtablecell.HorizontalAlign = System.Web.UI.WebControls.HorizontalAlign.Center;
            objgridviewrow.Cells.Add(objtablecell);
        }

        // add the multi-level column header row above the column headers
        protected void gv_RowCreated(Object sender, GridViewRowEventArgs e)
        {
            // Runs only for the header row and only when headerGrp is non-empty, so data rows and
            // grids without group headings are left as they are.
            if (e.Row.RowType == DataControlRowType.Header && !string.IsNullOrEmpty(headerGrp))
            {
                GridView gridView = (GridView)sender;
                // The new row is typed as a header row, with the AELSgroupheader class for
                // styling.
                GridViewRow groupRow = new GridViewRow(1, 0, DataControlRowType.Header, DataControlRowState.Insert);
                groupRow.CssClass = "AELSgroupheader";
                TableCell groupCell = new TableCell();
                // Each semicolon-separated entry has the form heading:span/color; for example,
                // "Contact:3/lightblue;Address:2" gives "Contact" spanning 3 columns in light blue
                // and "Address" spanning 2 in silver.
                string[] groups = headerGrp.Split(';');
                foreach (string group in groups)
                {
                    string heading = group;
                    string color = "silver";
                    int span = 1;
                    int pos = heading.IndexOf("/");
                    // The color is split off first, at the first slash, so it must come last;
                    // "A/red:2" gives heading "A" and color "red:2" with span 1. A slash at
                    // position 0 is not treated as a separator.
                    if (pos > 0)
                    {
                        color = heading.Substring(pos + 1);
                        heading = heading.Substring(0, pos);
                    }
                    pos = heading.IndexOf(":");
                    if (pos > 0)
                    {
                        // The text after the colon must be an integer, because int.Parse accepts
                        // nothing else.
                        span = int.Parse(heading.Substring(pos + 1));
                        heading = heading.Substring(0, pos);
                    }
                    if (trace) debugLog += "<li>AddGroupHeading:" + span + "|" + heading + "|" + color;
                    AddMergedCells(groupRow, groupCell, span, heading, color);
                }
                // The grid's first child control is its inner table; inserting at index 0 puts the
                // group row above the regular column header row.
                gridView.Controls[0].Controls.AddAt(0, groupRow);
            }
        }

        # endregion
    }
}
