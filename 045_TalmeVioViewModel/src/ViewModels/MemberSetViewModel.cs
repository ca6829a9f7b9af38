/*
 * Wraps a MemberSet for the report editor, building on a generic set-function base that is given
 * the set's SetFunctions. The set is classified as a named set, all members, default member or a
 * plain member list from its MemberSelections. The classification also supplies the caption's
 * resource key. The two CanDropOn overloads decide where a dragged member set or set function
 * lands relative to this one. ShowForm opens the member set editor dialog for a set, dimension and
 * report.
 */
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.ViewModel.ViewModels;
using TalmeVio.View.DataView;
using TalmeVio.Core;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels
{
    public class MemberSetViewModel : SetFunctionViewModelBaseClass<MemberSetViewModel>, ISetFunctionViewModel
    {
        public MemberSetViewModel(ApplicationContext ctx, MemberSet set, IList<MemberSetViewModel> parentCollection, Report rep, Dimension dim, ReportContext? repContext = null)
            : base(ctx, set, set.SetFunctions, parentCollection, rep, dim, repContext)
        {
            MemberSet = set;
            // Caption is the localised text for the SetType key, such as "Members".
            Caption = TextResources.GetString(SetType);
        }

        /// <summary>
        /// Maps the previewed drop edge to the edge actually used, and always accepts the drop. Top
        /// or Bottom becomes Center, a right corner becomes Right, a left corner becomes Left, and
        /// any other edge is kept.
        /// </summary>
        protected override bool CanDropOn(MemberSetViewModel set)
        {
            // Allow draging from inside edges to the center otherwise go to the outside edges
            if (EdgeDropLocationPreview == EdgeDropLocationType.Bottom || EdgeDropLocationPreview == EdgeDropLocationType.Top)
            {
                EdgeDropLocation = EdgeDropLocationType.Center;
            }

            else if (EdgeDropLocationPreview == EdgeDropLocationType.BottomRight || EdgeDropLocationPreview == EdgeDropLocationType.TopRight)
            {
                EdgeDropLocation = EdgeDropLocationType.Right;
            }
            else if (EdgeDropLocationPreview == EdgeDropLocationType.BottomLeft || EdgeDropLocationPreview == EdgeDropLocationType.TopLeft)
            {
                EdgeDropLocation = EdgeDropLocationType.Left;
            }
            else
            {
                EdgeDropLocation = EdgeDropLocationPreview;
            }

            return true;
        }

        protected override bool CanDropOn(SetFunctionViewModel set)
        {
            // A set function dropped on a member set is always placed at its bottom.
            EdgeDropLocation = EdgeDropLocationType.Bottom;
            return true;
        }

        public void Reset()
        {
            MemberSet.MemberSelections.Clear();
            Caption = TextResources.GetString(SetType);
            // A null property name tells listeners that every property may have changed, since the
            // set type and flags all derive from the cleared selections.
            OnPropertyChanged(null);

        }

        /// <summary>
        /// Checks run in this order, and each of the three special cases needs exactly one member
        /// selection. An empty list or several selections give "Members".
        /// </summary>
        public string SetType
        {
            get
            {
                if (IsNamedSet)
                {
                    return "NamedSet";
                }
                if (IsAllMembers)
                {
                    return "setAllMembers";
                }
                if (IsDefaultMember)
                {
                    return "setDefaultMember";
                }
                return "Members";
            }
        }

        public MemberSet MemberSet { get; private set; }

        public bool IsNamedSet
        {
            get
            {
                // With the count fixed at one, All tests whether that single selection's item is a
                // NamedSet.
                return (MemberSet.MemberSelections.Count == 1 && MemberSet.MemberSelections.All(memsel => (memsel.Item as NamedSet) != null));
            }
        }

        internal static bool ShowForm(MemberSetViewModel? memberSet, Dimension dimension, Report report)
        {
            bool? OK = FormExtensions.ShowDialog<IMemberSetEditor>(f =>
            {
                f.MemberSetViewModel = memberSet;
                f.Dimension = dimension;
                f.Report = report;
            });

            // A cancelled or closed dialog returns false or null, and both give false here.
            return OK == true;
        }

        /// <summary>
        /// IsNamedSet already requires exactly one selection, so the count test adds no further
        /// condition.
        /// </summary>
        public bool IsSingleNamedSet => MemberSet.MemberSelections.Count == 1 && IsNamedSet;

        public bool IsAllMembers
        {
            get
            {
                return (MemberSet.MemberSelections.Count == 1 && MemberSet.MemberSelections.Exists(memsel => (memsel.Item as HierarchyMembers) != null));
            }
        }

        public bool IsDefaultMember
        {
            get
            {
                return (MemberSet.MemberSelections.Count == 1 && MemberSet.MemberSelections.Exists(memsel => (memsel.Item as DefaultMember) != null));
            }
        }
    }
}
