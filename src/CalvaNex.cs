/*
 * Runs a configured SQL query through an ADO.NET provider factory inside a SharePoint web part and
 * renders the resulting rows as a chart. The chart is either a Google Visualization script or an
 * image chart URL. CreateChildControls reads the pipe-separated Options and the search-filter
 * spec, then builds the filter controls. OnPreRender then calls GetData, so those controls must
 * exist before the query runs. GetData binds query placeholders through BindQuery and
 * PlaceholderValues, using values from connected web parts and from "!" text boxes. It fills a
 * table, validates columns, fills drop-downs, keeps the rows that pass RowMatchesFilters, and
 * stores BuildChart's markup in lit. RenderContents writes the controls, header, lit, footer,
 * styles and the dmp trace list. The parallel per-filter arrays sFilter, sPreset, sqlFilter, tbox,
 * combo, dtc and comboValues all share one index per filter spec.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using System.Configuration;
using System.Globalization;
using System.Text.RegularExpressions;

[assembly: WebResource("DortaTec.reset.js", "text/javascript")]

namespace DortaTec
{
    /// <summary>
    /// Web part whose editable settings are the personalizable properties below; each getter and
    /// setter only wraps its protected backing field.
    /// </summary>
    public class CalvaNex : System.Web.UI.WebControls.WebParts.WebPart
    {
        /// <summary>
        /// Prefix of the twelve consumer parameter names offered to filter providers, such as
        /// "Filter Value {3}"; PlaceholderValues matches a provider's ParameterName against the
        /// same text.
        /// </summary>
        const string FilterNamePrefix = "Filter Value ";
        /// <summary>
        /// Both the number of consumer parameters offered to each filter provider and the highest
        /// numbered placeholder, {12}, that BindQuery treats as a filter value.
        /// </summary>
        const int FilterNumber        = 12;

        /// <summary>
        /// Markup that RenderContents writes between header and footer: either the chart from
        /// BuildChart or a red error message from GetData; it stays empty when the web part is
        /// disabled or the Query is empty.
        /// </summary>
        private string lit = "";
        public static string licenseInfo = "";

        /// <summary>
        /// BuildChart maps each member to a Visualization class (PieChart, ColumnChart, TreeMap…)
        /// or to an image chart cht code; Donut and Treemap have no image code of their own and
        /// fall back to a plain pie.
        /// </summary>
        public enum ChartTypes
        {
            Pie,
            Pie3D,
            Line,
            VerticalBar,
            HorizontalBar,
            VerticalStackedBar,
            HorizontalStackedBar,
            CombinedBarLine,
            Donut,
            Area,
            Treemap
        }

        /// <summary>
        /// Read only by the image-chart path: the first six members index the chdlp code array by
        /// their ordinal, while none and labeled suppress the legend.
        /// </summary>
        public enum LegendPositions
        {
            horizontal_top,
            horizontal_bottom,
            vertical_top,
            vertical_bottom,
            vertical_left,
            vertical_right,
            none,
            labeled
        }

        /// <summary>
        /// Read only by the Visualization path, where inside is written as "in" and every other
        /// member as its own name.
        /// </summary>
        public enum LegendPosition
        {
            top,
            bottom,
            left,
            right,
            inside,
            none,
            labeled
        }
        /// <summary>
        /// Static, so it counts across all instances and requests in the application domain;
        /// wpInstance takes it modulo 100, so counter 101 gives "CalvaNex1".
        /// </summary>
        private static int SQLChartInstanceCounter = 0;

        private string lic="";
        /// <summary>
        /// Accumulates HTML list items of trace text during the whole page cycle; RenderContents
        /// writes it only when trace or DumpData is on.
        /// </summary>
        private string dmp = "";
        /// <summary>
        /// Set by a nonzero aetrace query-string value, then overridable in either direction by the
        /// trace option, which is parsed later.
        /// </summary>
        private bool trace;
        private bool atLeast1sqlFilter;

        /// <summary>
        /// These three arrays are replaced in CreateChildControls with arrays sized to the filter
        /// count; at each index only one of them holds a control, chosen by the column prefix, and
        /// the others stay null.
        /// </summary>
        private TextBox[] tbox = new TextBox[10];
        private DropDownList[] combo = new DropDownList[10];
        private DateTimeControl[] dtc = new DateTimeControl[10];
        /// <summary>
        /// One ArrayList per filter index holding the distinct values GetData collects for a
        /// drop-down; non-drop-down filters get an unused empty list so the indexes stay aligned.
        /// </summary>
        private ArrayList comboValues = new ArrayList();

        bool wpEditing;

        /// <summary>
        /// Column names with label and preset removed but with the @, # or ! prefix still in place;
        /// null when no search filter is configured, and every loop over it checks for that.
        /// </summary>
        string[] sFilter;
        /// <summary>
        /// Preset text per filter index after token substitution, or "" when the spec has none.
        /// </summary>
        string[] sPreset;
        /// <summary>
        /// True at index i when that filter's column starts with "!"; such filters are bound into
        /// the SQL as parameters instead of being applied to the fetched rows.
        /// </summary>
        bool[] sqlFilter = new bool[99];
        string yTickStep = "";
        string cssStyle = "";
        string backgroundImage = "";
        string transparency="B0";
        string labelFormat = "";
        /// <summary>
        /// The goo query-string key turns this off, and a version option other than 1 also turns it
        /// off; a later version=1 option turns it back on.
        /// </summary>
        bool useVizCharts = true;
        string trendline = "";
        string trendlineColor="FF0000";
        string header = "";
        string footer = "";
        /// <summary>
        /// Base address for image charts; the AEGC_ChartURL app setting replaces it, and a provider
        /// option replaces that in turn.
        /// </summary>
        string chartURL = "https://chart.googleapis.com";
        int aetrace = 9999;
        string scheme = "https";
        string gridColor = "#ccc";
        string myField;
        bool isDisabled;
        string labelFontSize = "12";
        string axisLabelFontSize = "13";
        string legendFontSize = "12";
        string axisFormat = "";
        string axisExtra = "";
        string wpInstance = "";
        string chartAreaHeight = "";
        string chartAreaWidth = "";
        string baseline = "";
        int SPVersion;
        bool elevated;
        int SPBuild;
        bool isTile;
        bool dataColumnIsCurrency;
        bool centerChart;
        bool annotate;
        bool isSPFx;
        string searchFilter = "";
        int Licensed;
        bool annotateInside=false;
        IWebPartField myProvider = null;

        /// <summary>
        /// Connection string passed to the provider's connection; GetData appends ";Password=" plus
        /// the password when one is set.
        /// </summary>
        protected string _StrConnection = "";
        [WebDescription("Enter the Database Connection String")]
        [Personalizable()]
        [WebBrowsable(true)]
        [WebDisplayName("DB Connection String")]
        public string StrConnection
        {
            get
            {
                return this._StrConnection;
            }
            set
            {
                this._StrConnection = value;
            }
        }

        protected string _Password = "";
        [WebBrowsable(true)]
        [WebDescription("Enter the Connection string password")]
        [Personalizable()]
        [WebDisplayName("Connection Password")]
        public string Password
        {
            get
            {
                return this._Password;
            }
            set
            {
                this._Password = value;
            }
        }

        /// <summary>
        /// When non-empty, GetData uses this hidden value instead of Password.
        /// </summary>
        protected string _InnerPassword;
        [Personalizable()]
        [WebBrowsable(false)]
        [WebDisplayName("Hidden Password")]
        public string InnerPassword
        {
            get
            {
                return this._InnerPassword;
            }
            set
            {
                this._InnerPassword = value;
            }
        }

        /// <summary>
        /// SQL text that may contain {0}, {1} to {12} and {Column} placeholders; BindQuery turns
        /// the recognised ones into positional parameters.
        /// </summary>
        protected string _Query = "";
        [WebBrowsable(true)]
        [WebDescription("Enter the SQL SELECT statement")]
        [Personalizable()]
        [WebDisplayName("SQL Query")]
        public string Query
        {
            get
            {
                return this._Query;
            }
            set
            {
                this._Query = value;
            }
        }

        /// <summary>
        /// Comma-separated list of columns; GetData trims each name, and every name must exist in
        /// the result table.
        /// </summary>
        protected string _DataField = "";
        [WebBrowsable(true)]
        [WebDescription("Enter the name of the column(s) containing the chart data values to be mapped")]
        [Personalizable()]
        [WebDisplayName("Data Series Column Name(s)")]
        public string DataField
        {
            get
            {
                return this._DataField;
            }
            set
            {
                this._DataField = value;
            }
        }

        protected string _LabelField = "";
        [WebBrowsable(true)]
        [WebDescription("Enter the name of the column containing the chart labels")]
        [Personalizable()]
        [WebDisplayName("Label Column Name")]
        public string LabelField
        {
            get
            {
                return this._LabelField;
            }
            set
            {
                this._LabelField = value;
            }
        }

        protected ChartTypes _ChartType = ChartTypes.Pie;
        [WebBrowsable(true)]
        [WebDescription("Select a chart type")]
        [Personalizable()]
        [WebDisplayName("Chart Type")]
        public ChartTypes ChartType
        {
            get
            {
                return this._ChartType;
            }
            set
            {
                this._ChartType = value;
            }
        }

        protected string _ChartTitle = "";
        [WebBrowsable(true)]
        [WebDescription("Enter the title of chart")]
        [Personalizable()]
        [WebDisplayName("Chart Title")]
        public string ChartTitle
        {
            get
            {
                return this._ChartTitle;
            }
            set
            {
                this._ChartTitle = value;
            }
        }

        protected string _ChartCaption = "";
        [WebBrowsable(true)]
        [WebDescription("Enter the optional caption for the chart")]
        [Personalizable()]
        [WebDisplayName("Chart Caption")]
        public string ChartCaption
        {
            get
            {
                return this._ChartCaption;
            }
            set
            {
                this._ChartCaption = value;
            }
        }

        protected int _ChartWidth = 320;
        [WebBrowsable(true)]
        [WebDescription("Enter the Chart width in pixels")]
        [Personalizable()]
        [WebDisplayName("Chart width (px)")]
        public int ChartWidth
        {
            get
            {
                return this._ChartWidth;
            }
            set
            {
                this._ChartWidth = value;
            }
        }

        protected int _ChartHeight = 240;
        [WebBrowsable(true)]
        [WebDescription("Enter the Chart height in pixels")]
        [Personalizable()]
        [WebDisplayName("Chart height (px)")]
        public int ChartHeight
        {
            get
            {
                return this._ChartHeight;
            }
            set
            {
                this._ChartHeight = value;
            }
        }

        protected string _ChartColor = "";
        [WebBrowsable(true)]
        [WebDescription("Chart color (HTML color names or Hex #RRGGBB color values)")]
        [Personalizable()]
        [WebDisplayName("Chart Color")]
        public string ChartColor
        {
            get
            {
                return this._ChartColor;
            }
            set
            {
                this._ChartColor = value;
            }
        }

        protected string _BGColor = "";
        [WebBrowsable(true)]
        [WebDescription("Chart background color (HTML color name or Hex #RRGGBB color value)")]
        [Personalizable()]
        [WebDisplayName("Chart Background Color")]
        public string BGColor
        {
            get
            {
                return this._BGColor;
            }
            set
            {
                this._BGColor = value;
            }
        }

        /// <summary>
        /// Used only by the image-chart path; the Visualization path reads _ChartLegendPosition
        /// instead.
        /// </summary>
        protected LegendPositions _ChartLegend;

        protected LegendPosition _ChartLegendPosition = LegendPosition.none;
        [WebBrowsable(false)]
        [WebDescription("Select the position of the chart legend")]
        [Personalizable()]
        [WebDisplayName("Chart Legend Position")]
        public LegendPositions ChartLegend
        {
            get
            {
                return this._ChartLegend;
            }
            set
            {
                this._ChartLegend = value;
            }
        }


        [WebBrowsable(true)]
        [WebDescription("Select the position of the chart legend")]
        [Personalizable()]
        [WebDisplayName("Chart Legend Position")]
        public LegendPosition ChartLegendPosition
        {
            get
            {
                return this._ChartLegendPosition;
            }
            set
            {
                this._ChartLegendPosition = value;
            }
        }

        /// <summary>
        /// Expected as "X title,Y title"; BuildChart appends a comma before splitting so a missing
        /// Y title becomes "".
        /// </summary>
        protected string _AxisLabels = "";
        [WebBrowsable(true)]
        [WebDescription("optional axis labels for the X and Y axis (bar and line charts only)")]
        [Personalizable()]
        [WebDisplayName("Chart Axis Labels")]
        public string AxisLabels
        {
            get
            {
                return this._AxisLabels;
            }
            set
            {
                this._AxisLabels = value;
            }
        }

        /// <summary>
        /// Appended as-is: after a comma inside the Visualization options object, or directly onto
        /// the image chart URL, so in the latter case it must bring its own leading "&amp;".
        /// </summary>
        protected string _ExtraParameters = "";
        [WebBrowsable(true)]
        [WebDescription("append optional Google Chart parameters")]
        [Personalizable()]
        [WebDisplayName("Extra Chart Parameters")]
        public string ExtraParameters
        {
            get
            {
                return this._ExtraParameters;
            }
            set
            {
                this._ExtraParameters = value;
            }
        }

        /// <summary>
        /// Semicolon-separated specs of the form prefix+Column[=preset][|label], where prefix is @
        /// for a drop-down, # for a date box, ! for an SQL-bound text box, or nothing for a
        /// row-filtering text box; the filter query-string value overrides it.
        /// </summary>
        protected string _SearchFilter = "";
        [WebBrowsable(true)]
        [WebDescription("Enter the column name(s) for interactive searching")]
        [Personalizable()]
        [WebDisplayName("Search Filter(s)")]
        public string SearchFilter
        {
            get
            {
                return this._SearchFilter;
            }
            set
            {
                this._SearchFilter = value;
            }
        }

        /// <summary>
        /// When empty, every text box and drop-down posts back on change instead; a leading "~"
        /// puts the button on its own row or line.
        /// </summary>
        protected string _SearchFilterButton = "";
        [WebBrowsable(true)]
        [WebDescription("Enter the text of the Search Filter button (leave this field empty to suppress the button)")]
        [Personalizable()]
        [WebDisplayName("Search Filter Button")]
        public string SearchFilterButton
        {
            get
            {
                return this._SearchFilterButton;
            }
            set
            {
                this._SearchFilterButton = value;
            }
        }

        protected string _SearchFilterReset = "";
        [WebBrowsable(true)]
        [WebDescription("Enter the text of the Search Filter Reset button (leave this field empty to suppress the button)")]
        [Personalizable()]
        [WebDisplayName("Search Filter Reset Button")]
        public string SearchFilterReset
        {
            get
            {
                return this._SearchFilterReset;
            }
            set
            {
                this._SearchFilterReset = value;
            }
        }


        [WebBrowsable(true)]
        [WebDescription("Dump data and labels returned by the SQL query")]
        [Personalizable()]
        [WebDisplayName("Inspect SQL Query Data")]
        public bool DumpData
        {
            get
            {
                return _DumpData;
            }
            set
            {
                this._DumpData = value;
            }
        }
        protected bool _DumpData = false;



        /// <summary>
        /// BuildChart turns this into a setTimeout of minutes × 60000 ms; for example, 5 gives
        /// 300000.
        /// </summary>
        [WebBrowsable(true)]
        [WebDescription("Enter the page refresh interval in minutes (0 = no page refresh)")]
        [Personalizable()]
        [WebDisplayName("Page Refresh Interval")]
        public int PageReload
        {
            get
            {
                return this._PageReload;
            }
            set
            {
                this._PageReload = value;
            }
        }
        protected int _PageReload = 0;

        /// <summary>
        /// Pipe-separated key=value pairs, with keys matched case-insensitively in
        /// CreateChildControls; unknown keys are ignored.
        /// </summary>
        protected string _Options = "";
        [WebBrowsable(true)]
        [WebDescription("Enter additional web part options as needed")]
        [Personalizable()]
        [WebDisplayName("Options")]
        public string Options
        {
            get
            {
                return this._Options;
            }
            set
            {
                this._Options = value;
            }
        }

        protected string _LicenseKey = "";
        [WebBrowsable(true)]
        [WebDescription("Enter your Product License Key")]
        [Personalizable()]
        [WebDisplayName("License Key")]
        public string LicenseKey
        {
            get
            {
                return this._LicenseKey;
            }
            set
            {
                this._LicenseKey = value;
            }
        }

        protected DateTime _InstallDate;
        [WebBrowsable(false)]
        [Personalizable()]
        [WebDisplayName("Install Date")]
        public DateTime InstallDate
        {
            get
            {
                return _InstallDate;
            }
            set
            {
                this._InstallDate = value;
            }
        }



        /// <summary>
        /// Callback handed to the field provider; it stores the value as myField for the {0}
        /// placeholder, and null or DBNull leaves myField unchanged.
        /// </summary>
        private void ReceiveField(object objField)
        {
            if( trace ) {
                dmp += "<li><b>ReceiveField</b>";
            }
            if (objField != null && !(objField is DBNull))
            {
                // A cast rather than a conversion, so the provider must supply a string.
                myField = (string)objField;
                if (trace)
                {
                    dmp += ":Field Value=" + SPEncode.HtmlEncode(myField);
                }
            }
        }

        [ConnectionConsumer("Field Value")]
        public void SetConsumerFieldConnection(IWebPartField provider)
        {
            // The provider may call ReceiveField at once or later in the page cycle;
            // PlaceholderValues reads myField only in GetData, during PreRender.
            myProvider = provider;

            if (trace) 
            {
                dmp += "<li>SetConsumerFieldConnection";
            }

            provider.GetFieldValue(ReceiveField);
        }

        List<IFilterValues> filterProviders = new List<IFilterValues>();
        [ConnectionConsumer("Filter Values", "IFilterValues", AllowsMultipleConnections = true)]
        public void SetConsumerFilterConnection(IFilterValues filterProvider)
        {
            if( trace ) {
                dmp += "<li><b>SetConsumerFilterConnection</b>";
            }
            filterProviders.Add(filterProvider);

            if (null != filterProvider)
            {
                List<ConsumerParameter> parameters = new List<ConsumerParameter>();

                // Offers parameters "Filter Value {1}" to "Filter Value {12}", each accepting all,
                // single or multiple values; the provider's ParameterName later tells which one it
                // chose.
                for (int i = 1; i <= FilterNumber; i++)
                {
                    parameters.Add(new ConsumerParameter(FilterNamePrefix + "{" + i + "}",
                        ConsumerParameterCapabilities.SupportsAllValue | ConsumerParameterCapabilities.SupportsMultipleValues | ConsumerParameterCapabilities.SupportsSingleValue));
                }
                filterProvider.SetConsumerParameters(new ReadOnlyCollection<ConsumerParameter>(parameters));
            }
        }
        /// <summary>
        /// Supplies a single MyEditor part whose ID is derived from this web part's ID, so the
        /// editor IDs of two instances on one page do not collide.
        /// </summary>
        public override EditorPartCollection CreateEditorParts()
        {
            ArrayList arrayList = new ArrayList();
            MyEditor myEditor = new MyEditor();
            myEditor.ID = this.ID+"_editorPart";
            arrayList.Add(myEditor);
            return new EditorPartCollection(arrayList);
        }


        protected override void CreateChildControls()
        {
            // A disabled part builds no controls, and both OnPreRender and RenderContents return
            // early, so nothing at all is emitted.
            isDisabled = (Page.Request.QueryString["AEdisabled"]=="1" || Title.EndsWith("/disabled"));            

            if( isDisabled ) {
                return;
            }
            dmp += "<li><b>CreateChildControls</b>";
            base.CreateChildControls();
            // wpInstance becomes the id of the chart div, so it must be distinct for each chart
            // placed on the same page.
            SQLChartInstanceCounter++;
            wpInstance = "CalvaNex" + (SQLChartInstanceCounter % 100);

            isTile = HttpContext.Current.Request.QueryString["wp"] != null;
            isSPFx = !string.IsNullOrEmpty(Page.Request.QueryString["ifr"]);

            if ( HttpContext.Current.Request.QueryString["aetrace"]!=null) {
                // TryParse sets aetrace to 0 on a non-numeric value, so aetrace=abc leaves tracing
                // off.
                int.TryParse(HttpContext.Current.Request.QueryString["aetrace"], out aetrace);
                if( aetrace != 0 ) {
                    trace = true;
                }
            }

            if ( HttpContext.Current.Request.QueryString["goo"] != null) {
                useVizCharts = false;
            }

            string newURL = ConfigurationManager.AppSettings["AEGC_ChartURL"];
            if (!string.IsNullOrEmpty(newURL)) {
                chartURL = newURL;
            }


            // Each entry splits at its first "="; an entry without "=" gets the value "", and one
            // that starts with "=" keeps the whole text as its key and so matches no case.
            foreach (string opt in _Options.Split(new char[] { '|' }))
            {
                string o = opt;
                string p = "";
                int x = o.IndexOf("=");
                if (x > 0) {
                  p = o.Substring(x+1);
                  o = o.Substring(0,x);
                }
                switch (o.ToLower())
                {
                    case "ytickstep":
                        yTickStep = p;
                        break;
                    case "backgroundimage":
                        backgroundImage = p;
                        break;
                    case "transparency":
                        transparency = p;
                        break;
                    case "elevated":
                        // Makes OnPreRender run GetData under
                        // SPSecurity.RunWithElevatedPrivileges.
                        elevated = ( p=="1");
                        break;
                    case "labelformat":
                        labelFormat = p;
                        break;
                    case "trace":
                        trace = ( p== "1");
                        break;
                    case "version":
                        useVizCharts = (p == "1");
                        break;
                    case "trendline":
                        trendline = p;
                        break;
                    case "trendlinecolor":
                        trendlineColor = p;
                        break;
                    case "header":
                        header = p;
                        break;
                    case "footer":
                        footer = p;
                        break;
                    case "provider":
                        chartURL = p;
                        break;
                    case "https":
                        if ( p=="1") {
                            scheme = "http";
                        }
                        break;
                    case "gridcolor":
                        gridColor = p;
                        break;
                    case "labelfontsize":
                        labelFontSize = p;
                        break;
                    case "axislabelfontsize":
                        axisLabelFontSize = p;
                        break;
                    case "legendfontsize":
                        legendFontSize = p;
                        break;
                    case "axisformat":
                        axisFormat = p;
                        break;
                    case "axisextra":
                        axisExtra = p;
                        break;
                    case "chartheight":
                        chartAreaHeight = p;
                        break;
                    case "chartwidth":
                        chartAreaWidth = p;
                        break;
                    case "annotate":
                        // Value 1 puts value annotations outside the bars and 2 inside; any other
                        // value leaves annotations off.
                        annotate = (p == "1" || p == "2");
                        if (p == "2")
                        {
                            annotateInside = true;
                        }
                        break;
                    case "baseline":
                        baseline = p;
                        break;

                    case "css":
                        cssStyle = p;
                        break;
                }
                // Logged for every entry whether tracing is on or not; dmp is shown only when
                // trace or DumpData is set.
                dmp += "<li>Option " + o + "=" + p;
            }

            if (trace)
            {
                dmp += "<li>Postback=" + Page.IsPostBack;
            }

            // The farm's major version is checked below for the version-14 date-input padding
            // rule.
            SPVersion = SPFarm.Local.BuildVersion.Major;
            SPBuild = SPFarm.Local.BuildVersion.Build;

            if (trace)
            {
                dmp += "<li>SP Version="+SPVersion+"|Build="+SPBuild;
            }

            CssClass = "AESM";

            searchFilter = _SearchFilter;

            if (HttpContext.Current.Request.QueryString["filter"] != null)
            {
                searchFilter = HttpContext.Current.Request.QueryString["filter"];
            }

            if (!string.IsNullOrEmpty(searchFilter))
            {
                // Split twice on purpose, so that sPreset is an array of the same length that the
                // loop overwrites entry by entry.
                sFilter = searchFilter.Split(new char[] { ';' });
                sPreset = searchFilter.Split(new char[] { ';' });
                tbox = new TextBox[sFilter.Length];
                combo = new DropDownList[sFilter.Length];
                dtc = new DateTimeControl[sFilter.Length];
                sqlFilter = new bool[sFilter.Length];

                bool isTable=false;
                // A single spec starting with # or ~# switches the whole filter bar to table
                // layout.
                for (int i=0;i<sFilter.Length;i++)
                {
                    if (sFilter[i].StartsWith("#") || sFilter[i].StartsWith("~#"))
                    {
                        isTable = true;
                    }
                }

                Controls.Add(new LiteralControl("<div class=AESCFilter style='background-color:#f3f3f3; width:100%; padding-left:2px; margin-top:5px; margin-bottom:4px'>"));

                if (isTable) {
                    Controls.Add(new LiteralControl("<table class=AESCFilter style='background-color:#f3f3f3'><tr>"));
                    // On major version 14 an extra padding rule for date inputs goes in front of
                    // any css option.
                    if (SPVersion == 14) {
                      cssStyle = ".ms-dtinput {padding-right:3px};" + cssStyle;
                    }
                }

                for (int i = 0; i < sFilter.Length; i++)
                {

                    Label l = new Label();
                    l.ID = "AESCtboxlbl" + i;

                    if ( i > 0)
                    {
                        l.Text = "&nbsp;&nbsp;";
                    }


                    string colName = sFilter[i];
                    string label = colName;
                    string preset = "";

                    // The label part is split off first, so a preset must come before "|":
                    // "@Region=West|Area" gives column "@Region", preset "West" and label "Area".
                    if ( colName.Contains("|")) 
                    {
                       int x = colName.IndexOf("|");
                       label = colName.Substring(x+1);
                       colName = colName.Substring(0,x);
                    }

                    if (colName.Contains("="))
                    {
                        int x = colName.IndexOf("=");
                        preset = colName.Substring(x + 1);
                        colName = colName.Substring(0, x);

                        // The date tokens use today's date unpadded, so the month in March becomes
                        // "3"; {monthname} and {mmm} follow the current culture's month names.
                        if (preset.Contains("{year}"))
                        {
                            preset = preset.Replace("{year}", DateTime.Today.Year.ToString());
                        }

                        if (preset.Contains("{month}"))
                        {
                            preset = preset.Replace("{month}", DateTime.Today.Month.ToString());
                        }
                        if (preset.Contains("{monthname}"))
                        {
                            preset = preset.Replace("{monthname}", DateTime.Today.ToString("MMMM", CultureInfo.CurrentCulture));
                        }
                        if (preset.Contains("{mmm}"))
                        {
                            preset = preset.Replace("{mmm}", DateTime.Today.ToString("MMM", CultureInfo.CurrentCulture));
                        }

                        if (preset.Contains("{day}"))
                        {
                            preset = preset.Replace("{day}", DateTime.Today.Day.ToString());
                        }

                        // Without a "|" the label is still the whole spec, so the preset is cut
                        // off here: "@Region=West" gives the label "@Region".
                        if (label.Contains("=")) {
                           x = label.IndexOf("=");
                           label = label.Substring(0,x);
                        }

                    }

                    sFilter[i]  = colName;
                    sPreset[i] = preset;
                    sqlFilter[i] = colName.StartsWith("!");


                    // Removes a single leading @, ! or # so that the prefix is not shown; the
                    // label text is HTML-encoded before display.
                    if (label.StartsWith("@") || label.StartsWith("!") || label.StartsWith("#"))
                    {
                        label = label.Substring(1);
                    }
                    l.Text += SPEncode.HtmlEncode(label) + ":&nbsp;";
                    l.EnableViewState = false;

                    if(isTable) {Controls.Add(new LiteralControl("<td>"));}
                    Controls.Add(l);
                    if (isTable) { Controls.Add(new LiteralControl("</td><td>")); }

                    // Added for every filter, not only drop-downs, so comboValues[i] always lines
                    // up with sFilter[i].
                    comboValues.Add(new ArrayList());

                    if (colName.StartsWith("@"))
                    {
                        // Its items are added only in GetData on the first load, so view state
                        // must stay on for the item list to survive postbacks.
                        combo[i] = new DropDownList();
                        combo[i].ID = "AESCcombo" + ID + i;
                        combo[i].AutoPostBack = ( string.IsNullOrEmpty(_SearchFilterButton));
                        combo[i].EnableViewState = true;
                        // Presets apply only on the first load; on a postback the posted choice
                        // wins.
                        if (preset != "" && !Page.IsPostBack) {
                            combo[i].SelectedValue = preset;
                            if (trace) { dmp += "<br>Filter Preset=" + SPEncode.HtmlEncode(preset); }
                        }

                        Controls.Add(combo[i]);
                    }
                    else if (colName.StartsWith("#"))
                    {
                            dtc[i] = new DateTimeControl();
                            dtc[i].ID = "AESC" + ID + "dtc" + i;
                            // Date boxes always post back on change, even when a search button
                            // exists.
                            dtc[i].AutoPostBack = true;
                            dtc[i].LocaleId = SPContext.Current.Web.Locale.LCID;
                            dtc[i].DateOnly = true;
                            dtc[i].EnableViewState = false;

                            if (preset != "" && !Page.IsPostBack)
                            {
                                // {today} selects today's date; any other preset is parsed with
                                // the current culture, and one that does not parse leaves the box
                                // empty.
                                if (preset == "{today}")
                                {
                                    dtc[i].SelectedDate = DateTime.Today;
                                }
                                else {
                                    if (trace) { dmp += "<li>Date Filter Preset=" + SPEncode.HtmlEncode(preset); }
                                    DateTime outDate;
                                    if (DateTime.TryParse(preset, out outDate))
                                    {
                                        dtc[i].SelectedDate = outDate;
                                    }
                                }
                            }

                            Controls.Add(dtc[i]);
                    }
                    else
                    {
                        // Both plain and "!" filters get a text box; only sqlFilter tells whether
                        // its text filters the rows or becomes a query parameter.
                        tbox[i] = new TextBox();
                        tbox[i].ID = "AESCtbox" + ID + i;
                        tbox[i].AutoPostBack = (string.IsNullOrEmpty(_SearchFilterButton));
                        tbox[i].CssClass = "ms-input";
                        tbox[i].Columns = 16;
                        // View state is off, but a TextBox still takes its text from the posted
                        // form, so the typed value stays across postbacks.
                        tbox[i].EnableViewState = false;
                        if (preset != "" && !Page.IsPostBack) {
                            tbox[i].Text = preset;
                            if (trace) { dmp += "<br>Filter Preset=" + SPEncode.HtmlEncode(preset); }
                        }
                        Controls.Add(tbox[i]);
                    }

                    if (isTable) { Controls.Add(new LiteralControl("</td>")); }
                }

                // search button
                if (!string.IsNullOrEmpty(_SearchFilterButton))
                { 
                    string buttonLabel = _SearchFilterButton;

                    if (buttonLabel.StartsWith("~"))
                    {
                        buttonLabel = buttonLabel.Substring(1);

                        if (isTable) { Controls.Add(new LiteralControl("</tr><tr>")); }
                        else { Controls.Add(new LiteralControl("<br/>")); }
                    }

                    if (isTable) { Controls.Add(new LiteralControl("<td>")); }
                    Controls.Add(new LiteralControl("&nbsp;&nbsp;"));

                    // No click handler is attached; the postback alone makes OnPreRender rerun the
                    // query with the posted filter values.
                    Button myButton = new Button();
                    myButton.ID = "AESCFilterButton";
                    myButton.Text = " "+buttonLabel+" ";
                    myButton.CssClass = "UserButton AESCButton";

                    Controls.Add(myButton);
                    if (isTable) { Controls.Add(new LiteralControl("</td>")); }
                }

                // reset button
                if (!string.IsNullOrEmpty(_SearchFilterReset))
                {
                    if (isTable) { Controls.Add(new LiteralControl("<td>")); }
                    // The click calls the client function resetAESCfilter; the DortaTec.reset.js
                    // web resource declared at the top of the file is registered with the page
                    // below.
                    Controls.Add(new LiteralControl("&nbsp;<input class='UserButton AESCButton' type='button' onclick='resetAESCfilter()' value='" + _SearchFilterReset + "' />"));
                    if (isTable) { Controls.Add(new LiteralControl("</td>")); }
                    this.Page.ClientScript.RegisterClientScriptResource(this.GetType(), "DortaTec.reset.js");
                }


                if (isTable) {
                    Controls.Add(new LiteralControl("</tr></table>"));
                }
                Controls.Add(new LiteralControl("</div>"));

            }

        }


        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Ensures the filter controls exist before GetData reads them, even when nothing else
            // has created them yet in this request.
            EnsureChildControls();

            // With no Query there is no chart, but the filter controls built earlier still render.
            if (isDisabled || string.IsNullOrEmpty(_Query))
            {
                return;
            }

            if (trace)
            {
                dmp += "<li><b>OnPreRender</b>";
            }

            if (elevated)
            {
                SPSecurity.RunWithElevatedPrivileges(GetData);
            }
            else
            {
                GetData();
            }
        }

        private void GetData()
        {
            // The AEGC_DbProvider app setting picks the ADO.NET provider invariant name, with
            // OleDb as the default.
            string providerName = ConfigurationManager.AppSettings["AEGC_DbProvider"];
            if (string.IsNullOrEmpty(providerName))
            {
                providerName = "System.Data.OleDb";
            }

            DataTable table = new DataTable();
            try
            {
                DbProviderFactory factory = DbProviderFactories.GetFactory(providerName);
                using (DbConnection conn = factory.CreateConnection())
                {
                    string password = string.IsNullOrEmpty(_InnerPassword) ? _Password : _InnerPassword;
                    string connection = _StrConnection;
                    if (!string.IsNullOrEmpty(password))
                    {
                        connection += ";Password=" + password;
                    }
                    conn.ConnectionString = connection;

                    DbCommand cmd = conn.CreateCommand();
                    // BindQuery adds the parameters to cmd as it rewrites the text, so it must run
                    // on this same command.
                    cmd.CommandText = BindQuery(cmd);
                    if (trace)
                    {
                        dmp += "<li>Provider=" + SPEncode.HtmlEncode(providerName) + "<li>SQL=" + SPEncode.HtmlEncode(cmd.CommandText);
                    }

                    DbDataAdapter adapter = factory.CreateDataAdapter();
                    adapter.SelectCommand = cmd;
                    // A DbDataAdapter opens a closed connection for Fill and closes it again, so
                    // the connection is never opened explicitly.
                    adapter.Fill(table);
                }
            }
            catch (Exception ex)
            {
                lit = "<div style='color:#c00'>SQL error: " + SPEncode.HtmlEncode(ex.Message) + "</div>";
                return;
            }

            // The label column, every data column and every non-"!" filter column must come back
            // from the query; "!" filters are excluded because they name parameters, not result
            // columns.
            string[] dataFields = _DataField.Split(new char[] { ',' });
            ArrayList columns = new ArrayList();
            columns.Add(_LabelField);
            for (int d = 0; d < dataFields.Length; d++)
            {
                dataFields[d] = dataFields[d].Trim();
                columns.Add(dataFields[d]);
            }
            for (int i = 0; sFilter != null && i < sFilter.Length; i++)
            {
                if (!sqlFilter[i])
                {
                    columns.Add(sFilter[i].TrimStart('@', '#'));
                }
            }
            foreach (string column in columns)
            {
                // Stops at the first missing name and shows only that one.
                if (!table.Columns.Contains(column))
                {
                    lit = "<div style='color:#c00'>Column not found: " + SPEncode.HtmlEncode(column) + "</div>";
                    return;
                }
            }

            // drop-down filters: the distinct values of the query's rows, on the first load
            for (int i = 0; sFilter != null && i < sFilter.Length; i++)
            {
                if (combo[i] != null && !Page.IsPostBack)
                {
                    ArrayList values = (ArrayList)comboValues[i];
                    foreach (DataRow row in table.Rows)
                    {
                        // Drop-down columns always begin with "@", so Substring(1) is the column
                        // name.
                        string value = row[sFilter[i].Substring(1)].ToString();
                        if (!values.Contains(value))
                        {
                            values.Add(value);
                        }
                    }
                    // The leading empty item means "no filter" to RowMatchesFilters.
                    combo[i].Items.Add("");
                    foreach (string value in values)
                    {
                        combo[i].Items.Add(value);
                    }
                    // IndexOf plus one accounts for the empty first item: values [East, West] with
                    // preset West select index 2, and a preset that is absent gives −1+1 = 0, the
                    // empty item.
                    combo[i].SelectedIndex = Math.Max(0, values.IndexOf(sPreset[i]) + 1);
                }
            }

            List<DataRow> rows = new List<DataRow>();
            // Only rows that pass every in-page filter are charted.
            foreach (DataRow row in table.Rows)
            {
                if (RowMatchesFilters(row))
                {
                    rows.Add(row);
                }
            }

            if (trace || _DumpData)
            {
                dmp += "<li>Rows=" + rows.Count;
                foreach (DataRow row in rows)
                {
                    dmp += "<li>" + SPEncode.HtmlEncode(row[_LabelField].ToString());
                    foreach (string field in dataFields)
                    {
                        dmp += " | " + SPEncode.HtmlEncode(row[field].ToString());
                    }
                }
            }

            // Runs only when both the query and the column check succeeded.
            lit = BuildChart(rows, dataFields);
        }

        // The chart of the rows: Google Visualization, or an image chart (useVizCharts false).
        private string BuildChart(List<DataRow> rows, string[] dataFields)
        {
            string s = "";
            double max = 0;
            // isPie decides between slice labels and x-axis labels in the image chart; Treemap
            // counts as a pie there.
            bool isPie = (_ChartType == ChartTypes.Pie || _ChartType == ChartTypes.Pie3D || _ChartType == ChartTypes.Donut || _ChartType == ChartTypes.Treemap);
            bool isTreemap = (_ChartType == ChartTypes.Treemap);

            if (useVizCharts)
            {
                // Builds the arrayToDataTable rows; for a treemap, Region/Sales gives the header
                // ['Region','Parent','Sales'], the root ['Region',null,0], and rows like
                // ['East','Region',120], so every row becomes a child of one root node named after
                // the label column.
                string data = "[" + HttpUtility.JavaScriptStringEncode(_LabelField, true) + (isTreemap ? ",'Parent'" : "");
                string root = "[" + HttpUtility.JavaScriptStringEncode(_LabelField, true) + ",null";
                string columns = "0";
                for (int d = 0; d < dataFields.Length; d++)
                {
                    data += "," + HttpUtility.JavaScriptStringEncode(dataFields[d], true);
                    root += ",0";
                    // The view columns used when annotate is set: each data column followed by a
                    // stringified copy with the annotation role; two data fields give
                    // "0,1,{…1…},2,{…2…}".
                    columns += "," + (d + 1) + ",{calc:'stringify',sourceColumn:" + (d + 1) + ",type:'string',role:'annotation'}";
                }
                data += "]";
                if (isTreemap)
                {
                    data += "," + root + "]";
                }
                foreach (DataRow row in rows)
                {
                    data += ",\n[" + HttpUtility.JavaScriptStringEncode(row[_LabelField].ToString(), true) + (isTreemap ? "," + HttpUtility.JavaScriptStringEncode(_LabelField, true) : "");
                    foreach (string field in dataFields)
                    {
                        // Each data value passes through ChartNumber, which also raises max for
                        // the tick calculation below.
                        data += "," + ChartNumber(row[field], ref max);
                    }
                    data += "]";
                }

                string type = "PieChart";
                string opts = "title:" + HttpUtility.JavaScriptStringEncode(_ChartTitle, true) + ",width:" + _ChartWidth + ",height:" + _ChartHeight;
                switch (_ChartType)
                {
                    case ChartTypes.Pie3D:
                        opts += ",is3D:true";
                        break;
                    case ChartTypes.Donut:
                        opts += ",pieHole:0.4";
                        break;
                    case ChartTypes.Line:
                        type = "LineChart";
                        break;
                    case ChartTypes.VerticalBar:
                        type = "ColumnChart";
                        break;
                    case ChartTypes.HorizontalBar:
                        type = "BarChart";
                        break;
                    case ChartTypes.VerticalStackedBar:
                        type = "ColumnChart";
                        opts += ",isStacked:true";
                        break;
                    case ChartTypes.HorizontalStackedBar:
                        type = "BarChart";
                        opts += ",isStacked:true";
                        break;
                    case ChartTypes.CombinedBarLine:
                        type = "ComboChart";
                        // The last data series is drawn as a line over bars; three data fields
                        // give series {2:{type:'line'}}.
                        opts += ",seriesType:'bars',series:{" + (dataFields.Length - 1) + ":{type:'line'}}";
                        break;
                    case ChartTypes.Area:
                        type = "AreaChart";
                        break;
                    case ChartTypes.Treemap:
                        type = "TreeMap";
                        break;
                }

                if (_ChartColor != "")
                {
                    // "red, #00f" loses its spaces, is JS-encoded, and has its commas replaced by
                    // "','", producing colors:['red','#00f'].
                    opts += ",colors:['" + HttpUtility.JavaScriptStringEncode(_ChartColor.Replace(" ", "")).Replace(",", "','") + "']";
                }
                if (_BGColor != "")
                {
                    opts += ",backgroundColor:" + HttpUtility.JavaScriptStringEncode(_BGColor, true);
                }
                string legend = (_ChartLegendPosition == LegendPosition.inside) ? "in" : _ChartLegendPosition.ToString();
                opts += ",legend:{position:'" + legend + "',textStyle:{fontSize:" + legendFontSize + "}}";
                opts += ",pieSliceTextStyle:{fontSize:" + labelFontSize + "}";

                // The extra comma guarantees a second element: "" gives ["",""] and "Month" gives
                // ["Month",""].
                string[] axisLabels = (_AxisLabels + ",").Split(new char[] { ',' });
                opts += ",hAxis:{title:" + HttpUtility.JavaScriptStringEncode(axisLabels[0].Trim(), true) + ",textStyle:{fontSize:" + axisLabelFontSize + "}}";
                opts += ",vAxis:{title:" + HttpUtility.JavaScriptStringEncode(axisLabels[1].Trim(), true) + ",textStyle:{fontSize:" + axisLabelFontSize + "},gridlines:{color:" + HttpUtility.JavaScriptStringEncode(gridColor, true) + "}";
                // Format, baseline, ticks and axisExtra all go inside vAxis, because its closing
                // brace is added only after them.
                if (axisFormat != "")
                {
                    opts += ",format:" + HttpUtility.JavaScriptStringEncode(axisFormat, true);
                }
                if (baseline != "")
                {
                    opts += ",baseline:" + baseline;
                }
                if (yTickStep != "")
                {
                    // Ticks start at 0 and run up to the first multiple of step that is not below
                    // max: step 50 with max 120 gives 0,50,100,150.
                    double step = double.Parse(yTickStep, CultureInfo.InvariantCulture);
                    string ticks = "0";
                    for (double tick = step; tick < max + step; tick += step)
                    {
                        ticks += "," + tick.ToString(CultureInfo.InvariantCulture);
                    }
                    opts += ",ticks:[" + ticks + "]";
                }
                if (axisExtra != "")
                {
                    opts += "," + axisExtra;
                }
                opts += "}";

                if (chartAreaWidth != "" || chartAreaHeight != "")
                {
                    // Width and height are emitted as quoted strings, so values such as "80%" pass
                    // through unchanged.
                    opts += ",chartArea:{" + (chartAreaWidth != "" ? "width:" + HttpUtility.JavaScriptStringEncode(chartAreaWidth, true) + "," : "") + (chartAreaHeight != "" ? "height:" + HttpUtility.JavaScriptStringEncode(chartAreaHeight, true) : "") + "}";
                }
                if (trendline != "")
                {
                    // The trendline is applied to series 0 only, and the colour gets a "#" in
                    // front.
                    opts += ",trendlines:{0:{type:" + HttpUtility.JavaScriptStringEncode(trendline, true) + ",color:'#" + HttpUtility.JavaScriptStringEncode(trendlineColor) + "'}}";
                }
                if (annotate)
                {
                    opts += ",annotations:{alwaysOutside:" + (annotateInside ? "false" : "true") + ",textStyle:{fontSize:" + labelFontSize + "}}";
                }
                if (_ExtraParameters != "")
                {
                    opts += "," + _ExtraParameters;
                }

                s += "<div id='" + wpInstance + "' style='width:" + _ChartWidth + "px;height:" + _ChartHeight + "px" + (backgroundImage != "" ? ";background:url(" + backgroundImage + ")" : "") + "'></div>\n";
                s += "<script type='text/javascript' src='" + scheme + "://www.gstatic.com/charts/loader.js'></script>\n";
                s += "<script type='text/javascript'>\n";
                // Loads both the corechart and treemap packages, so any chart type can be drawn by
                // the same script.
                s += "google.charts.load('current', {packages:['corechart','treemap']});\n";
                s += "google.charts.setOnLoadCallback(function() {\n";
                s += "var data = google.visualization.arrayToDataTable([" + data + "]);\n";
                if (labelFormat != "")
                {
                    s += "var format = new google.visualization.NumberFormat({pattern:" + HttpUtility.JavaScriptStringEncode(labelFormat, true) + "});\n";
                    // Formats every numeric column, skipping the label column and, for a treemap,
                    // the Parent column too.
                    s += "for (var i = " + (isTreemap ? 2 : 1) + "; i < data.getNumberOfColumns(); i++) { format.format(data, i); }\n";
                }
                s += "var view = new google.visualization.DataView(data);\n";
                // The annotation view columns are applied only when annotate is on; otherwise the
                // view shows the data unchanged.
                if (annotate)
                {
                    s += "view.setColumns([" + columns + "]);\n";
                }
                s += "new google.visualization." + type + "(document.getElementById('" + wpInstance + "')).draw(view, {" + opts + "});\n";
                s += "});\n</script>\n";
            }
            else
            {
                // The image-chart code defaults to a plain pie, which Pie, Donut and Treemap keep;
                // Area shares the line code.
                string cht = "p";
                switch (_ChartType)
                {
                    case ChartTypes.Pie3D:
                        cht = "p3";
                        break;
                    case ChartTypes.Line:
                    case ChartTypes.Area:
                        cht = "lc";
                        break;
                    case ChartTypes.VerticalBar:
                    case ChartTypes.CombinedBarLine:
                        cht = "bvg";
                        break;
                    case ChartTypes.HorizontalBar:
                        cht = "bhg";
                        break;
                    case ChartTypes.VerticalStackedBar:
                        cht = "bvs";
                        break;
                    case ChartTypes.HorizontalStackedBar:
                        cht = "bhs";
                        break;
                }

                List<string> labels = new List<string>();
                foreach (DataRow row in rows)
                {
                    labels.Add(HttpUtility.UrlEncode(row[_LabelField].ToString()));
                }
                List<string> series = new List<string>();
                foreach (string field in dataFields)
                {
                    List<string> values = new List<string>();
                    foreach (DataRow row in rows)
                    {
                        // Nulls become "_", the missing-value marker of text encoding, before
                        // ChartNumber is reached, so its "null" result never occurs here.
                        values.Add(row[field] is DBNull ? "_" : ChartNumber(row[field], ref max));
                    }
                    series.Add(string.Join(",", values.ToArray()));
                }

                bool isCombined = (_ChartType == ChartTypes.CombinedBarLine);
                string url = chartURL + "/chart?cht=" + cht + "&chs=" + _ChartWidth + "x" + _ChartHeight;
                // Combined charts use "t1:", and chds=a lets the service scale the data
                // automatically.
                url += "&chd=t" + (isCombined ? "1" : "") + ":" + string.Join("|", series.ToArray()) + "&chds=a";
                if (isCombined)
                {
                    // Draws the last series as a line marker over the bars.
                    url += "&chm=D,000000," + (dataFields.Length - 1) + ",0,2";
                }
                // Pie-like charts label slices through chl; all others get x and y axes with the
                // row labels on axis 0.
                url += isPie ? "&chl=" + string.Join("|", labels.ToArray()) : "&chxt=x,y&chxl=0:|" + string.Join("|", labels.ToArray());
                if (_ChartTitle != "")
                {
                    url += "&chtt=" + HttpUtility.UrlEncode(_ChartTitle);
                }
                if (_ChartColor != "")
                {
                    url += "&chco=" + HttpUtility.UrlEncode(_ChartColor.Replace("#", "").Replace(" ", ""));
                }
                if (_BGColor != "")
                {
                    // The transparency option is appended to the hex colour, so #FFFFFF with the
                    // default gives FFFFFFB0.
                    url += "&chf=bg,s," + HttpUtility.UrlEncode(_BGColor.Replace("#", "") + transparency);
                }
                if (_ChartLegend != LegendPositions.none && _ChartLegend != LegendPositions.labeled)
                {
                    url += "&chdl=" + (isPie ? string.Join("|", labels.ToArray()) : HttpUtility.UrlEncode(string.Join("|", dataFields)));
                    // Safe to index because none and labeled are excluded above: horizontal_top
                    // (0) gives "t" and vertical_right (5) gives "r".
                    url += "&chdlp=" + new string[] { "t", "b", "tv", "bv", "l", "r" }[(int)_ChartLegend];
                }
                if (yTickStep != "")
                {
                    // Sets the range of axis 1 from 0 to the largest charted value, with yTickStep
                    // as the step.
                    url += "&chxr=1,0," + max.ToString(CultureInfo.InvariantCulture) + "," + HttpUtility.UrlEncode(yTickStep);
                }
                url += _ExtraParameters;

                // The whole URL is HTML-encoded for the attribute, so its "&" separators become
                // "&amp;".
                s += "<img src='" + SPEncode.HtmlEncode(url) + "' width='" + _ChartWidth + "' height='" + _ChartHeight + "' alt='" + SPEncode.HtmlEncode(_ChartTitle) + "' />\n";
            }

            if (_ChartCaption != "")
            {
                s += "<div class=AESCCaption>" + SPEncode.HtmlEncode(_ChartCaption) + "</div>\n";
            }
            if (_PageReload > 0)
            {
                s += "<script type='text/javascript'>setTimeout(function() { window.location.reload(); }, " + (_PageReload * 60000) + ");</script>\n";
            }
            return s;
        }

        // A value as an invariant number for the chart; the largest one is kept in max.
        private string ChartNumber(object value, ref double max)
        {
            // DBNull becomes the JavaScript literal null, which the Visualization table treats as
            // a missing value.
            if (value is DBNull)
            {
                return "null";
            }
            // Strings are parsed with the invariant culture, and a value that does not convert
            // throws; max starts at 0 in BuildChart, so negative values never lower it.
            double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            max = Math.Max(max, number);
            return number.ToString(CultureInfo.InvariantCulture);
        }

        // The in-page filters: text box (contains, ignoring case), drop-down (equal) and date box (same day).
        private bool RowMatchesFilters(DataRow row)
        {
            // A row is rejected by the first filter it fails, and with no filters every row
            // passes.
            for (int i = 0; sFilter != null && i < sFilter.Length; i++)
            {
                string column = sFilter[i].TrimStart('@', '#');
                // Text filters match a case-insensitive substring and are skipped for "!" filters
                // (already applied in SQL) and for empty text.
                if (tbox[i] != null && !sqlFilter[i] && tbox[i].Text != "" && row[column].ToString().IndexOf(tbox[i].Text, StringComparison.CurrentCultureIgnoreCase) < 0)
                {
                    return false;
                }
                // Drop-downs need an exact match of the value's string form; the empty item lets
                // every row pass.
                if (combo[i] != null && combo[i].SelectedValue != "" && row[column].ToString() != combo[i].SelectedValue)
                {
                    return false;
                }
                // An empty date box lets every row pass; otherwise a null cell fails, and the time
                // of day is ignored on both sides.
                if (dtc[i] != null && !dtc[i].IsDateEmpty && (row[column] is DBNull || Convert.ToDateTime(row[column]).Date != dtc[i].SelectedDate.Date))
                {
                    return false;
                }
            }
            return true;
        }

        // The Query with each placeholder replaced by ? parameters, bound in the order they stand.
        private string BindQuery(DbCommand cmd)
        {
            string sql = "";
            int last = 0;
            // Matches {name} with no nested braces; names that PlaceholderValues does not
            // recognise are skipped, and because last is not advanced they stay in the SQL text
            // verbatim.
            foreach (Match m in Regex.Matches(_Query, @"\{([^{}]+)\}"))
            {
                ArrayList values = PlaceholderValues(m.Groups[1].Value);
                if (values == null)
                {
                    continue;
                }
                string marks = "";
                // One String-typed parameter and one "?" per value, in order, so "IN ({1})" with
                // provider values East and West becomes "IN (?, ?)" with two parameters.
                foreach (object value in values)
                {
                    DbParameter parameter = cmd.CreateParameter();
                    parameter.DbType = DbType.String;
                    // A null value, such as an unconnected filter or an empty "!" box, is sent as
                    // DBNull.
                    parameter.Value = (value == null) ? DBNull.Value : value;
                    cmd.Parameters.Add(parameter);
                    marks += (marks == "") ? "?" : ", ?";
                }
                sql += _Query.Substring(last, m.Index - last) + marks;
                last = m.Index + m.Length;
                if (trace)
                {
                    dmp += "<li>" + SPEncode.HtmlEncode(m.Value) + "=" + SPEncode.HtmlEncode(string.Join(", ", values.ToArray()));
                }
            }
            // Appends the text after the last replaced placeholder, or the whole Query when
            // nothing was replaced.
            return sql + _Query.Substring(last);
        }

        // {0}: the connected field; {1} to {12}: the connected filter values; {Column}: the !Column search filter.
        // Null for a placeholder without a value; no list for a name that is not a placeholder.
        private ArrayList PlaceholderValues(string name)
        {
            ArrayList values = new ArrayList();
            int n;
            // A recognised placeholder never yields an empty list, so every one gets at least one
            // "?" marker.
            if (name == "0")
            {
                values.Add(myField);
            }
            else if (int.TryParse(name, out n) && n >= 1 && n <= FilterNumber)
            {
                foreach (IFilterValues filterProvider in filterProviders)
                {
                    if (null != filterProvider && filterProvider.ParameterName == FilterNamePrefix + "{" + n + "}" && null != filterProvider.ParameterValues)
                    {
                        values.AddRange(filterProvider.ParameterValues);
                    }
                }
                // With no provider values the placeholder is bound to a single null.
                if (values.Count == 0)
                {
                    values.Add(null);
                }
            }
            else
            {
                // Looks for a "!Name" filter, whose control is always a text box; the first match
                // wins, and empty text is sent as null.
                for (int i = 0; sFilter != null && i < sFilter.Length; i++)
                {
                    if (sqlFilter[i] && sFilter[i].Substring(1) == name)
                    {
                        values.Add(tbox[i].Text == "" ? null : tbox[i].Text);
                        return values;
                    }
                }
                return null;
            }
            return values;
        }


        protected override void RenderContents(HtmlTextWriter writer)
        {

            // Skips everything, trace output included, when disabled.
            if (isDisabled)
            {
                return;
            }

            if (trace)
            {
                dmp += "<li><b>RenderContents</b>";
            }
            EnsureChildControls();
            // The filter bar is written before header, chart and footer.
            RenderChildren(writer);

            if (trace)
            {

                // Trace only: lists every filter connection with its chosen parameter name and
                // values, marking null and empty strings distinctly.
                foreach (IFilterValues filterProvider in filterProviders)
                {
                    if (null != filterProvider)
                    {
                        if (trace)
                        {
                            dmp += "<li>Found filter provider:";
                        }

                        string filterName = filterProvider.ParameterName;
                        ReadOnlyCollection<string> values = filterProvider.ParameterValues;

                        if (null != filterName && null != values)
                        {
                            if (trace)
                            {
                                dmp += "<br>" + SPEncode.HtmlEncode(filterName) + ":";
                            }

                            foreach (string value in values)
                            {
                                if (null == value)
                                {
                                    dmp += "<br>&nbsp;&nbsp;&quot;(empty)&quot;/null";
                                }
                                else if (0 == value.Length)
                                {
                                    dmp += "<br>&nbsp;&nbsp;empty string";
                                }
                                else
                                {
                                    dmp += "<br>&nbsp;&nbsp;" + SPEncode.HtmlEncode(value);
                                }
                            }
                        }
                        else
                        {
                            dmp += "<br>No filter specified (all).";
                        }
                    }
                    else
                    {
                        dmp += "<br>Not connected.";
                    }
                    dmp += "<hr>";
                }

            }

            if (!string.IsNullOrEmpty(header))
            {
                writer.Write(header + "<br>");
            }

            // lit is either the chart markup or an error message from GetData.
            writer.Write(lit);

            if (!string.IsNullOrEmpty(footer))
            {
                writer.Write("<br>" + footer);
            }

            // Appended on every render, so the style block below is always written.
            cssStyle += " <![CDATA[ text { alignment-baseline: middle; text-anchor:middle; } ]]>";

            if (!string.IsNullOrEmpty(cssStyle))
            {
                writer.Write("<style>" + cssStyle + "</style>");
            }

            // In the iframe case (ifr query string), and unless the ih value fixes the height, a
            // load handler sizes the parent page's AEIF_ element to this web part's scrollHeight.
            if (isSPFx)
            {
                string wpID = HttpContext.Current.Request.QueryString["ifr"];
                string iframeHeight = HttpContext.Current.Request.QueryString["ih"];

                if( trace) {
                  dmp += "<li>ih="+SPEncode.HtmlEncode(iframeHeight);
                }

                if (string.IsNullOrEmpty(iframeHeight)) {
                  string s = "<script type=\"text/javascript\">\n";
                  s += "window.onload=function() {window.parent.document.getElementById('AEIF_"+HttpUtility.JavaScriptStringEncode(wpID)+"').height=document.getElementById('" + ClientID + "').scrollHeight};\n";
                  s += "</script>\n";

                  writer.Write(s);
                }

            }


            if (isTile & Licensed==0)
            {
                writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='http://www.torvatec.example/apps/page.asp?Q=5910' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2022 <a href='http://www.torvatec.example' target=_blank>TORVATEC ENGINEERING AG</a></div>");
            }
            else if ( lic!="") {
                writer.Write("<br>"+lic);
            }

            // Written last, so the dump includes the trace lines collected during this render.
            if( trace || _DumpData) {
                writer.Write("<ul style='font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>" + dmp + "</ul>");
            }

        }

    }
}
