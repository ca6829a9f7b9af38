using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using TalmeVio.Data;
using TalmeVio.Web.Mvc.Controller;
using TalmeVio.Web.Mvc.Model;
using TalmeVio.Web.Mvc.View;

namespace TalmeVio.Web.Site.MvcShim.Controller
{
    /// <summary>
    /// Base implementation of parameters that have been associated with a request
    /// from part of the user interaction.
    /// </summary>
    public abstract class DispatcherParametersBase : IDispatcherParameters, TalmeVio.Collections.IReadOnlyDictionary<string, string>
    {
        /// <summary>
        /// Request-scoped state is captured once at construction. The HttpContext is taken from the
        /// current thread, so the object must be created on the request thread.
        /// </summary>
        private readonly MvcWorkbook m_Report;
        private readonly IRenderer m_Renderer;
        private readonly DataEngine m_DataEngine;
        private readonly string m_ServerEvent;
        private readonly TalmeVio.Web.Security.UserData m_UserData;
        private readonly HttpContext m_Context;

        /// <summary>
        /// Initialise a new instance of the <see cref="DispatcherParametersBase"/> class.
        /// </summary>
        public DispatcherParametersBase(IExtensionContext extensionContext, DisposableObjectDictionary<MvcWorkbook> openWorkbooks, MvcWorkbook Report, IRenderer Renderer, DataEngine DataEngine, string ServerEvent, TalmeVio.Web.Security.UserData UserData)
        {
            this.ExtensionContext = extensionContext;
            this.OpenWorkbooks = openWorkbooks;
            this.m_Report = Report;
            this.m_Renderer = Renderer;
            this.m_DataEngine = DataEngine;
            this.m_ServerEvent = ServerEvent;
            this.m_UserData = UserData;
            // Kept because Context is used later, for example by the session getters, where
            // HttpContext.Current may no longer be set.
            this.m_Context = HttpContext.Current;
        }
        /// <summary>
        /// Helper method to read an integer value from the request.
        /// </summary>
        /// <param name="Name">The name of the key to look for the value.</param>
        /// <returns>The value parsed into a integer.</returns>
        /// <remarks>
        /// This method will throw an exception if the value associated with <paramref name="Name"/> is not there
        /// or is not an integer.
        /// </remarks>
        private int FindInt(string Name)
        {
            string tmp = FindString(Name);
            return Convert.ToInt32(tmp);
        }
        /// <summary>
        /// Helper method to read a double precision value from the request.
        /// </summary>
        /// <param name="Name">The name of the key to look for the value.</param>
        /// <returns>The value parsed into a double value.</returns>
        /// <remarks>
        /// This method will throw an exception if the value associated with <paramref name="Name"/> is not there
        /// or is not a number.
        /// </remarks>
        private double FindDouble(string Name)
        {
            string tmp = FindString(Name);
            return Convert.ToDouble(tmp, System.Globalization.CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Helper method to read a GUID value from the request.
        /// </summary>
        /// <param name="Name">The name of the key to look for the value.</param>
        /// <returns>The value parsed into a GUID value.</returns>
        /// <remarks>
        /// This method will throw an exception if the value associated with <paramref name="Name"/> is not there
        /// or is not a GUID.
        /// </remarks>
        private Guid FindGuid(string Name)
        {
            string tmp = FindString(Name);
            return new Guid(tmp);
        }
        /// <summary>
        /// Helper method that will look up a parameter in a platform specific location, by name.
        /// </summary>
        /// <param name="Name">The name of the parameter value to locate.</param>
        /// <returns>The string value associated with the key</returns>
        protected abstract string FindString(string Name);
        #region IDispatcherParameters Members

        /// <summary>
        /// Gets access to any parameter values scoped to this request that have not already been picked up
        /// as part of the rest after parsing the request.
        /// </summary>
        public string this[string key]
        {
            get
            {
                // The indexer exposes any raw request value by key, including keys that also have
                // typed properties.
                return FindString(key);
            }
        }

        /// <summary>
        /// Gets a collection of all values on the parameters object.
        /// </summary>
        public TalmeVio.Collections.IReadOnlyDictionary<string, string> AllValues
        {
            get { return this; }
        }

        /// <summary>
        /// Gets the server event that has triggered this request to be serviced.
        /// </summary>
        public string ServerEvent
        {
            get { return m_ServerEvent; }
        }

        /// <summary>
        /// Gets a reference to the controller for the request being serviced.
        /// </summary>
        public IWebBookController Controller
        {
            get { return m_Report.Controller; }
        }

        /// <summary>
        /// Gets a reference to the renderer for the request being serviced.
        /// </summary>
        public IRenderer Renderer
        {
            get { return m_Renderer; }
        }

        /// <summary>
        /// Gets a reference to the workbooks that are active in the current session.
        /// </summary>
        public DisposableObjectDictionary<MvcWorkbook> OpenWorkbooks { get; private set; }

        /// <summary>
        /// Gets a reference to common features of the extension while servicing the specific request.
        /// </summary>
        public IExtensionContext ExtensionContext { get; private set; }

        /// <summary>
        /// Gets a reference to the current http context.
        /// </summary>
        public HttpContext Context
        {
            get { return m_Context; }
        }
        /// <summary>
        /// Gets a reference to the DataEngine.
        /// </summary>
        public DataEngine DataEngine
        {
            get { return m_DataEngine; }
        }
        /// <summary>
        /// Gets a reference to a cache of user passwords.
        /// </summary>
        public List<UserPassword> UserPasswords
        {
            // Each of these session getters returns null when the key is absent, and throws if the
            // stored object has another type.
            get { return (List<UserPassword>)Context.Session["Passwords"]; }
        }
        /// <summary>
        /// Gets a reference to a cache of database user passwords.
        /// </summary>
        public List<UserPassword> DBUserPasswords
        {
            get { return (List<UserPassword>)Context.Session["DBPasswords"]; }
        }
        /// <summary>
        /// Gets a reference to a cache of web authentication tokens/grants.
        /// </summary>
        public TalmeVio.Model.WebAuthenticationCache WebAuthTokens
        {
            get { return (TalmeVio.Model.WebAuthenticationCache)Context.Session["WebAuthTokens"]; }
        }
        /// <summary>
        /// Gets a reference to the information about the user calling this operation.
        /// </summary>
        public TalmeVio.Web.Security.UserData UserData
        {
            get { return m_UserData; }
        }

        /// <summary>
        /// Gets the unique ID of the tab in the workbook that contains the object being acted on.
        /// </summary>
        public Guid TabID
        {
            // This is the workbook GUID of the controller and is not read from the request.
            get { return this.Controller.Book.Guid; }
        }

        /// <summary>
        /// Gets the unique ID of the grid being acted on.
        /// </summary>
        public Guid Guid
        {
            get { return FindGuid("_Guid"); }
        }

        /// <summary>
        /// Gets the name of the grid being acted on.
        /// </summary>
        public string Name
        {
            get { return FindString("_Name"); }
        }

        /// <summary>
        /// Gets whether the grid being acted on is considered the 'primary grid'.
        /// </summary>
        public bool IsDefault
        {
            // Only the exact string "1" counts as true.
            get { return FindString("_IsDefault") == "1"; }
        }
        /// <summary>
        /// Gets the viewport sheet name of the grid being acted on, if this has been set.
        /// </summary>
        public string ViewportSheet
        {
            get { return FindString("_VPSheet"); }
        }

        /// <summary>
        /// Gets the list of Actions to perform when processing this request (read from string).
        /// </summary>
        public string Actions
        {
            get { return FindString("_Actions"); }
        }

        /// <summary>
        /// Gets the single Action to be performed when processing this request (read from string).
        /// </summary>
        public string Action
        {
            get { return FindString("_Action"); }
        }

        /// <summary>
        /// Gets whether the request is for the footer grid (missing or any value but 'true' = false).
        /// </summary>
        public bool isFooter
        {
            // The match is exact and case-sensitive: "True" gives false.
            get { return FindString("_isFooter") == "true"; }
        }

        /// <summary>
        /// Gets the horizontal position parameter from the request.
        /// </summary>
        public int X
        {
            get { return FindInt("_X"); }
        }

        /// <summary>
        /// Gets the vertical position parameter from the request.
        /// </summary>
        public int Y
        {
            get { return FindInt("_Y"); }
        }

        /// <summary>
        /// Gets list of horizontal positions parameters from the request.
        /// </summary>
        public int[] XList
        {
            // List values are separated by the character with code 1, not by a comma.
            get { return SplitStringToInts(FindString("_X"), 1); }
        }

        /// <summary>
        /// Gets list of vertical positions parameters from the request.
        /// </summary>
        public int[] YList
        {
            get { return SplitStringToInts(FindString("_Y"), 1); }
        }
        /// <summary>
        /// Gets the axis number from the request.
        /// </summary>
        public int Axis
        {
            get { return FindInt("_Axis"); }
        }

        /// <summary>
        /// Gets the dimension position from the request.
        /// </summary>
        public int Dimension
        {
            get { return FindInt("_Dimension"); }
        }

        /// <summary>
        /// Gets the member position from the request.
        /// </summary>
        public int Member
        {
            get { return FindInt("_Member"); }
        }

        /// <summary>
        /// Gets the selection type in use from the request.
        /// </summary>
        public int SelectionType
        {
            get { return FindInt("_SelType"); }
        }

        /// <summary>
        /// Gets the position offset amount from the request.
        /// </summary>
        public int Offset
        {
            get { return FindInt("_Offset"); }
        }
        /// <summary>
        /// Gets the list of axes in use from the request.
        /// </summary>
        public int[] AxisList
        {
            // This reads the same "_Axis" key as Axis. A single value parses either way, but Axis
            // throws when several values are posted.
            get { return SplitStringToInts(FindString("_Axis"), 1); }
        }

        /// <summary>
        /// Gets a list of dimension positions from the request.
        /// </summary>
        public int[] DimensionList
        {
            get { return SplitStringToInts(FindString("_Dimension"), 1); }
        }

        /// <summary>
        /// Gets a list of member positions from the request.
        /// </summary>
        public int[] MemberList
        {
            get { return SplitStringToInts(FindString("_Member"), 1); }
        }

        /// <summary>
        /// Gets a list of member unique names from the request.
        /// </summary>
        public string[] MemberUniqueNames
        {
            get
            {
                string tmp = FindString("_Member");
                if (string.IsNullOrEmpty(tmp))
                    return new string[0];
                // Unique names are split on character code 1, so they may contain commas.
                return tmp.Split(Convert.ToChar(1));
            }
        }

        /// <summary>
        /// Gets the raw/un-parsed value of the grid's id.
        /// </summary>
        public string GuidString
        {
            get { return FindString("_Guid"); }
        }

        /// <summary>
        /// Gets the raw/un-parsed value of the member unique names.
        /// </summary>
        public string MemberUniqueNamesString
        {
            get { return FindString("_Member"); }
        }

        /// <summary>
        /// Gets the phPosDim value from the request (asset picker attribute)
        /// </summary>
        public string phPosDim
        {
            get { return FindString("_phPosDim"); }
        }
        /// <summary>
        /// Gets the phTitle value from the request (asset picker attribute)
        /// </summary>
        public string phTitle
        {
            get { return FindString("_phTitle"); }
        }
        /// <summary>
        /// Gets the phFormatString value from the request (asset picker attribute)
        /// </summary>
        public string phFormatString
        {
            get { return FindString("_phFormatString"); }
        }
        /// <summary>
        /// Gets the phAddMem value from the request (asset picker attribute)
        /// </summary>
        public string phAddMem
        {
            get { return FindString("_phAddMem"); }
        }
        /// <summary>
        /// Gets the phGridCells value from the request (asset picker attribute)
        /// </summary>
        public string phGridCells
        {
            get { return FindString("_phGridCells"); }
        }
        /// <summary>
        /// Gets the phFormula value from the request (asset picker attribute)
        /// </summary>
        public string phFormula
        {
            get { return FindString("_phFormula"); }
        }
        /// <summary>
        /// Gets the phIndex value from the request (asset picker attribute)
        /// </summary>
        public int phIndex
        {
            get { return FindInt("_phIndex"); }
        }
        /// <summary>
        /// Gets the phBeforeAfter value from the request (asset picker attribute)
        /// </summary>
        public string phBeforeAfter
        {
            get { return FindString("_phBeforeAfter"); }
        }
        /// <summary>
        /// Gets the phPinMem value from the request (asset picker attribute)
        /// </summary>
        public string phPinMem
        {
            get { return FindString("_phPinMem"); }
        }

        /// <summary>
        /// Gets the Items value from the request (asset picker attribute)
        /// </summary>
        public string Items
        {
            get { return FindString("_Items"); }
        }
        /// <summary>
        /// Gets the Comment value from the request (asset picker attribute)
        /// </summary>
        public string Comment
        {
            get { return FindString("_Comment"); }
        }

        /// <summary>
        /// Gets the _Count value value from the request (asset picker attribute)
        /// </summary>
        public int Count
        {
            get { return FindInt("_Count"); }
        }
        /// <summary>
        /// Gets the _Value value from the request (asset picker attribute)
        /// </summary>
        public double Value
        {
            get { return FindDouble("_Value"); }
        }
        
        /// <summary>
        /// Gets a number of _Value values from the request (asset picker attribute) that have been sent as a list.
        /// </summary>
        public double[] Values
        {
            get { return FindString("_Value").Split(new char[] { ',' }).Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); }
        }

        /// <summary>
        /// Gets the _TopBottom value from the request (asset picker attribute)
        /// </summary>
        public string TopBottom
        {
            get { return FindString("_TopBottom"); }
        }
        /// <summary>
        /// Gets the _Dimension value from the request (asset picker attribute)
        /// </summary>
        public string DimensionName
        {
            // This shares the "_Dimension" key with Dimension and DimensionList, but returns it
            // unparsed.
            get { return FindString("_Dimension"); }
        }
        /// <summary>
        /// Gets the _UniqueName value from the request (asset picker attribute)
        /// </summary>
        public string UniqueName
        {
            get { return FindString("_UniqueName"); }
        }
        /// <summary>
        /// Gets the _AxisFrom value from the request (asset picker attribute)
        /// </summary>
        public int AxisFrom
        {
            get { return FindInt("_AxisFrom"); }
        }
        /// <summary>
        /// Gets the _AxisTo value from the request (asset picker attribute)
        /// </summary>
        public int AxisTo
        {
            get { return FindInt("_AxisTo"); }
        }
        /// <summary>
        /// Gets the _IndexFrom value from the request (asset picker attribute)
        /// </summary>
        public int IndexFrom
        {
            get { return FindInt("_IndexFrom"); }
        }
        /// <summary>
        /// Gets the _IndexTo value from the request (asset picker attribute)
        /// </summary>
        public int IndexTo
        {
            get { return FindInt("_IndexTo"); }
        }

        /// <summary>
        /// Gets the DragAction value from the request (asset picker attribute)
        /// </summary>
        public string DragAction
        {
            get { return FindString("_DragAction"); }
        }

        /// <summary>
        /// Gets the FormControls value from the request (asset picker attribute)
        /// </summary>
        public string FormControls
        {
            get { return FindString("_FormControls"); }
        }

        /// <summary>
        /// Gets the EditedCells value from the request (asset picker attribute)
        /// </summary>
        public string EditedCells
        {
            get { return FindString("_EditedCells"); }
        }

        /// <summary>
        /// Gets the GridWrites value from the request (asset picker attribute)
        /// </summary>
        public string GridWrites
        {
            get { return FindString("_GridWrites"); }
        }


        /// <summary>
        /// Gets the GridOptions value from the request (asset picker attribute)
        /// </summary>
        public string GridOptions
        {
            get { return FindString("_GridOptions"); }
        }

        /// <summary>
        /// Gets the HighlightsDefs value from the request (asset picker attribute)
        /// </summary>
        public string HighlightsDefs
        {
            get { return FindString("_HighlightsDefs"); }
        }
        /// <summary>
        /// Gets the ConditionsDefs value from the request (asset picker attribute)
        /// </summary>
        public string ConditionsDefs
        {
            get { return FindString("_ConditionsDefs"); }
        }
        /// <summary>
        /// Gets the CalculationDefs value from the request (asset picker attribute)
        /// </summary>
        public string CalculationDefs
        {
            get { return FindString("_CalculationDefs"); }
        }
        /// <summary>
        /// Gets the DimensionDefs value from the request (asset picker attribute)
        /// </summary>
        public string DimensionDefs
        {
            get { return FindString("_DimensionDefs"); }
        }



        /// <summary>
        /// Gets the SheetIndex value from the request (asset picker attribute)
        /// </summary>
        public int SheetIndex
        {
            get { return FindInt("_SheetIndex"); }
        }

        /// <summary>
        /// Gets the ChartArea value from the request (asset picker attribute)
        /// </summary>
        public string ChartArea
        {
            get { return FindString("_ChartArea"); }
        }

        /// <summary>
        /// Gets the ID value from the request (asset picker attribute)
        /// </summary>
        public int ID
        {
            get { return FindInt("_ID"); }
        }

        /// <summary>
        /// Gets the ChartType value from the request (asset picker attribute)
        /// </summary>
        public string ChartType
        {
            get { return FindString("_ChartType"); }
        }

        /// <summary>
        /// Gets the LegendType value from the request (asset picker attribute)
        /// </summary>
        public string LegendType
        {
            get { return FindString("_LegendType"); }
        }

        /// <summary>
        /// Gets the ChartProps value from the request (asset picker attribute)
        /// </summary>
        public string ChartProps
        {
            get { return FindString("_chartprops"); }
        }

        /// <summary>
        /// Gets the MapProps value from the request (asset picker attribute)
        /// </summary>
        public string MapProps
        {
            get { return FindString("_mapprops"); }
        }


        /// <summary>
        /// Gets the name of a map from the _MapName value from the request (asset picker attribute)
        /// </summary>
        public string MapName
        {
            get { return FindString("_MapName"); }
        }

        /// <summary>
        /// Gets the Mode value from the request (asset picker attribute)
        /// </summary>
        public string Mode
        {
            get { return FindString("_Mode"); }
        }

        /// <summary>
        /// Gets the Formula value from the request (asset picker attribute)
        /// </summary>
        public string Formula
        {
            get { return FindString("_Formula"); }
        }

        /// <summary>
        /// Gets the MemberProps value from the request (asset picker attribute)
        /// </summary>
        public string MemberProps
        {
            get { return FindString("_MemberProps"); }
        }

        /// <summary>
        /// Gets the NamePasswords value from the request (asset picker attribute)
        /// </summary>
        public string NamePasswords
        {
            get { return FindString("_NamePasswords"); }
        }

        /// <summary>
        /// Gets the PubName value from the request (asset picker attribute)
        /// </summary>
        public string PubName
        {
            get { return FindString("_PubName"); }
        }
        /// <summary>
        /// Gets the PubDesc value from the request (asset picker attribute)
        /// </summary>
        public string PubDesc
        {
            get { return FindString("_PubDesc"); }
        }
        /// <summary>
        /// Gets the PubPath value from the request (asset picker attribute)
        /// </summary>
        public string PubPath
        {
            get { return FindString("_PubPath"); }
        }

        /// <summary>
        /// Gets the SaveMode value from the request (asset picker attribute)
        /// </summary>
        public string SaveMode
        {
            get { return FindString("_SaveMode"); }
        }

        /// <summary>
        /// Gets the PrintArea value from the request
        /// </summary>
        public string PrintArea
        {
            get { return FindString("_PrintArea"); }
        }

        /// <summary>
        /// Gets the PrintType value from the request
        /// </summary>
        public string PrintType
        {
            get { return FindString("_PrintType"); }
        }

        /// <summary>
        /// Gets the PrintImgQuality value from the request
        /// </summary>
        public string PrintImgQuality
        {
            get { return FindString("_PrintImgQuality"); }
        }

        /// <summary>
        /// Gets the ConvertFormulasToValues value from the request
        /// </summary>
        public bool ConvertFormulasToValues
        {
            // The comparison is case-insensitive against "true". A missing value gives false.
            get { return FindString("_ConvertFormulasToValues")?.ToLower() == true.ToString().ToLower(); }
        }

        /// <summary>
        /// Gets the MultisheetMembers value from the request
        /// </summary>
        public string MultisheetMembers
        {
            get { return FindString("_MultisheetMembers"); }
        }

        /// <summary>
        /// Gets the OfflinePdf value from the request
        /// </summary>
        public bool OfflinePdf { get { return FindString("_OfflinePdf")?.ToLower() == true.ToString().ToLower(); } }

        /// <summary>
        /// Gets the Recalc value from the request
        /// </summary>
        public bool Recalc { get { return FindString("_Recalc")?.ToLower() == true.ToString().ToLower(); } }

        /// <summary>
        /// Gets the json value from the request.
        /// </summary>
        public string Json
        {
            get { return FindString("_json"); }
        }
        #endregion
        /// <summary>
        /// Returns an empty array for null or empty input. Any non-integer piece throws
        /// FormatException, and an empty piece between delimiters throws too, because
        /// Convert.ToInt32 rejects "".
        /// </summary>
        private static int[] SplitStringToInts(string values, int delimChar)
        {
            if (string.IsNullOrEmpty(values))
                return new int[0];

            Char delimiter = Convert.ToChar(delimChar);
            string[] _s = values.Split(delimiter);
            Int32[] AxisL = new Int32[_s.Length];
            for (int i = 0; i < _s.Length; i++)
                AxisL[i] = Convert.ToInt32(_s[i]);

            return AxisL;
        }

        /// <summary>
        /// Sets the designer specific properties on the request context for use in later 
        /// stages of the task execution e.g. page rendering.
        /// </summary>
        public void SetDesignVariables(bool ForTransfer, Guid TabGuid, Guid GridGuid, string Mode, string DesignMode, string DesignFile)
        {
            // Stored in HttpContext.Items, so the values last only for the current request.
            // ForTransfer is not used here.
            this.Context.Items["TabGuid"] = TabGuid;
            this.Context.Items["GridGuid"] = GridGuid;
            this.Context.Items["Mode"] = Mode;
            this.Context.Items["DesignMode"] = DesignMode;
            this.Context.Items["DesignFile"] = DesignFile;
        }
    }
}
