/*
 * Declares a form that is set up from either a linked report or a connection, together with a
 * hierarchy and an optional apply callback. SetupSimpleUi is a separate setup call. Results come
 * back as a HierarchyViewModel and a list of MemberSelections.
 */
using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using System;
using TalmeVio.Model;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.Forms
{
	public interface IHierarchyEditor : TalmeVio.ViewModel.Forms.IForm
	{
		HierarchyViewModel HierarchyView { get; }

		void SetContext(ILinkedReport report, Dimension hierarchy, Action applyAction = null);
		void SetContext(Connection connection, Dimension hierarchy, Action applyAction = null);
		void SetupSimpleUi();

		IList<MemberSelection> MemberSelections { get; }
	}
}
