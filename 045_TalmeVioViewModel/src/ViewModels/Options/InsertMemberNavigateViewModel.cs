/*
 * Edits a member navigation formula: Init rebuilds dialog state from the formula's parsed pieces
 * and Formula turns that state back into text. The hierarchy string goes through SetDimension,
 * which resets Level and Member. It is therefore applied before memOrLevel is resolved against it.
 * The navigation type and offset are then taken as given.
 */
using TalmeVio.Data;
using System;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.View;
using TalmeVio.Model;


namespace TalmeVio.ViewModel.ViewModels.Options
{
    public class InsertMemberNavigateViewModel
        : InsertFormulaViewModel
    {

        public override string HelpUrl
        {
            get
            {
                return @"https://help.docs.example/xl3membernavigate-f33f25fe-ce70-4d9f-b4c4-290796ebf839";
            }
        }

        public InsertMemberNavigateViewModel(ApplicationContext ctx) :
            base(ctx)
        {
        }

        public void Init(TalmeVio.Data.ConnectionCollection connections, Range destination, int connectionId, string hier, string memOrLevel, string navigationType, int? offset)
        {
            base.Init(connections, destination, connectionId);
            // Set first because resolving memOrLevel below reads the chosen hierarchy's unique
            // name.
            if (!string.IsNullOrEmpty(hier))
            {
                SetDimension(hier);
            }
            // The argument is tried in order as a cell range, a level name and a member name; the
            // first that resolves wins, and if none does, Level and Member both stay null.
            if (!string.IsNullOrEmpty(memOrLevel))
            {
                Range r = _ctx.Workbook.ActiveWorksheet.EvaluateRange(memOrLevel);
                if (r != null)
                {
                    Member = new RangeSelectionItem(r);
                }
                else
                {
                    string levelName = _ctx.DataEngine.FixLevelName(Connection, memOrLevel, Hierarchy.Hierarchy.UniqueName);
                    if (!string.IsNullOrEmpty(levelName))
                    {
                        Level = levelName;
                    }
                    else
                    {
                        string memberName = _ctx.DataEngine.FixMemberName(Connection, memOrLevel, Hierarchy.Hierarchy.UniqueName);
                        Member m;
                        if (!string.IsNullOrEmpty(memberName) && _ctx.DataEngine.TryInitMember(Connection, memberName, out m))
                        {
                            Member = m;
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(navigationType))
            {
                // The text must match a MemberNavigationType name for the parse to succeed.
                NavigationType = TalmeVio.Enum.ParseEnum<MemberNavigationType>(navigationType);
            }
            // A missing offset becomes 0.
            Offset = offset ?? 0;
        }

        public TalmeVio.ViewModel.ViewModels.ReportDefinition.HierarchyViewModel Hierarchy
        {
            get;
            set;
        }

        /// <summary>
        /// Choosing a hierarchy clears Level and Member, which belonged to the previous one; an
        /// empty string leaves Hierarchy null.
        /// </summary>
        public void SetDimension(string hier)
        {
            Hierarchy = null;
            Level = null;
            Member = null;
            if (!string.IsNullOrEmpty(hier))
            {
                Dimension dimension = _ctx.DataEngine.InitDimension(Connection, hier);
                Hierarchy = new TalmeVio.ViewModel.ViewModels.ReportDefinition.HierarchyViewModel()
                {
                    Connection = Connection,
                    Hierarchy = dimension
                };
            }
        }

        public MemberNavigationType NavigationType
        {
            get;
            set;
        }

        /// <summary>
        /// These navigation types take a level argument; every other type takes a member.
        /// </summary>
        public bool UseLevels
        {
            get
            {
                return NavigationType == MemberNavigationType.Level
                    || NavigationType == MemberNavigationType.LastMember
                    || NavigationType == MemberNavigationType.Members;
            }
        }

        public string Level
        {
            get;
            set;
        }

        public SelectionItem Member
        {
            get;
            set;
        }

        public int Offset
        {
            get;
            set;
        }

        /// <summary>
        /// Returns null until a hierarchy is chosen. Example: connection 3, hierarchy
        /// [Date].[Calendar], type Level, Level [Date].[Calendar].[Year] and Offset 2 give
        /// =XL3MemberNavigate(3, "[Date].[Calendar]", "[Date].[Calendar].[Year]", "Level", 2). A
        /// member argument is serialised by FormulaSerialiser instead.
        /// </summary>
        public string Formula
        {
            get
            {
                if (Hierarchy == null)
                {
                    return null;
                }
                return "=XL3MemberNavigate(" + Connection.Id.ToString() + ", \"" + Hierarchy.Hierarchy.UniqueName + "\", " +
                    (UseLevels ? "\"" + Level + "\"" : View.FormulaSerialiser.GetValueForFormula(_ctx.DataEngine, Connection, Member, true)) + ", \"" + NavigationType.ToString() + "\", " + Offset.ToString("0") + ")";
            }
        }
    }
}
