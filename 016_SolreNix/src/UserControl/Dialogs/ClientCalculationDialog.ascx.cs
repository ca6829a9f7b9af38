/*
 * Fills a calculated-member dialog before rendering, for either a grid calculation (Calculation)
 * or a table calculation (TableCalculation). When neither is set, it prepares a blank form: on a
 * grid it offers the members at Position on the chosen axis as attachments, and on a table it
 * hides the number format and attachment areas. When one is set, it copies the title and insert
 * side into the inputs. It then flattens the formula into the hidden formula field as parts joined
 * by character 1, each part being a type letter, character 2 and the part's content. Grid, Axis,
 * Position and the calculation properties must be set before PreRender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TalmeVio.Controller;
using TalmeVio.Core;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.View.Grids.ExternalMemberResolution;
using TalmeVio.View.Tabular;
using TalmeVio.Web.Site;

namespace SolreNix.UserControl.Dialogs
{
	public class ClientCalculationDialog : TalmeVio.Web.Site.WebControls.Dialog
	{
		protected HtmlInputText title;
		protected HtmlGenericControl formulacontainer;
		protected NumberFormatPicker numfmt;
		protected HtmlInputRadioButton before;
		protected HtmlInputRadioButton after;
		protected HtmlGenericControl attachments;
		protected HtmlInputHidden formula;

		public Grid Grid { get; set; }
		public ClientCalculatedMember Calculation { get; set; }
		public CellFormat DataFormat { get; set; }
		public Axes Axis { get; set; }
		public int Position { get; set; }
		public Table Table { get; set; }
		public Table.ClientCalculation TableCalculation { get; set; }

		protected void Page_PreRender(object sender, EventArgs e) {
			if (Calculation == null && TableCalculation == null) {
				if (Grid != null) {
					List<MemberInfoList> axisSets = Axis == Axes.Columns ? Grid.MembersOnColumns : Grid.MembersOnRows;
					List<string> attachMembers = new List<string>();
					// Each member set on the axis contributes its member at the same Position, and
					// only entries of type Member are offered as attachments.
					for (int setPos = 0; setPos < axisSets.Count; setPos++) {
						MemberInfo mem = axisSets[setPos][Position];
						if (mem.MemberType == MemberInfo.MemberTypes.Member) {
							attachMembers.Add(mem.UniqueName);
						}
					}

					PopulateAttachment(attachMembers, false);
				} else if (Table != null) {
					numfmt.Visible = false;
					attachments.Visible = false;
				}
				// A new calculation defaults to inserting after, with an empty formula and number
				// format.
				after.Checked = true;
				formula.Value = "";
				numfmt.Value = "";
				return;
			}

			// Grid must also be set here, since captions are read through Grid.Report.Connection;
			// attachments of an existing calculation are shown checked but disabled.
			if (Calculation != null) {
				title.Value = Calculation.Caption;
				PopulateAttachment(Calculation.LinkedMembers, true);
				if (Calculation.InsertBefore) before.Checked = true;
				else after.Checked = true;
				numfmt.Value = DataFormat != null ? DataFormat.NumberFormat : "";
				ClientCalculatedMemberResolver resolver = ClientCalculatedMemberResolver.Create(Calculation, LangID);
				StringBuilder sb = new StringBuilder();
				string formulaPartDelim = "";
				char partDelimByte = Convert.ToChar(2);
				// Example: a member part then a text part gives M, char 2, {uniqueName}, char 2, "
				// { caption } ", then char 1, T, char 2 and the text; no separator comes before
				// the first part.
				foreach (var part in resolver.FormulaParts) {
					if (part.PartType == ClientCalculatedMemberResolver.ClientCalculatedMemberFormulaPart.PartTypes.Text) {
						sb.Append(formulaPartDelim + "T" + partDelimByte + part.Text);
					} else {
						// memlist is the display form, captions joined by ", " inside braces,
						// while sb keeps the unique names joined by ",".
						string memlist = " { ";
						string memlistDelim = "";
						string memlistSep = "";
						sb.Append(formulaPartDelim + "M" + partDelimByte + "{");

						foreach (string m in part.Members) {
							sb.Append(memlistDelim + m);
							if (!part.IsUdsReference) { //Leave caption for udsref
								memlist = memlist + memlistSep + DataEngine.GetMemberProp(Grid.Report.Connection, m, "MEMBER_CAPTION");
							}
							memlistDelim = ",";
							memlistSep = ", ";
						}

						memlist += " } ";

						// For a reference to another client calculation, the display shows that
						// calculation's caption, looked up by the first member name, or
						// "<Calculation>" when it is not found.
						if (part.IsUdsReference) {
							var udscalc = Grid.Report.ClientCalculatedMembers[part.Members.FirstOrDefault()];
							memlist = " { " + (udscalc?.Caption ?? "<Calculation>") + " } ";
						}

						sb.Append("}" + partDelimByte + memlist);
					}
					formulaPartDelim = Convert.ToChar(1).ToString();
				}

				formula.Value = sb.ToString();
			} else if (TableCalculation != null) {
				title.Value = TableCalculation.Title;
				if (TableCalculation.InsertBefore) before.Checked = true;
				else after.Checked = true;
				StringBuilder sb = new StringBuilder();
				string formulaPartDelim = "";
				char partDelimByte = Convert.ToChar(2);
				// Table member parts use their raw value both inside the braces and as display
				// text, because no caption lookup is done.
				foreach (TableSerialiser.FormulaPart part in TableSerialiser.ParseCalculation(TableCalculation.Formula)) {
					if (part.PartType == TableSerialiser.FormulaPart.PartTypes.Text) {
						sb.Append(formulaPartDelim + "T" + partDelimByte + part.Value);
					} else {
						sb.Append(formulaPartDelim + "M" + partDelimByte + "{" + part.Value + "}" + partDelimByte + part.Value);
					}
					formulaPartDelim = Convert.ToChar(1).ToString();
				}

				formula.Value = sb.ToString();
				numfmt.Visible = false;
				attachments.Visible = false;
			}
		}

		/// <summary>
		/// Adds one li per member with the unique name in the "un" attribute, a checked box and the
		/// caption; Disabled locks the box.
		/// </summary>
		private void PopulateAttachment(IEnumerable<string> mems, bool Disabled) {
			foreach (string mem in mems) {
				HtmlGenericControl li = new HtmlGenericControl("li");
				HtmlInputCheckBox cb = new HtmlInputCheckBox();
				HtmlGenericControl cbtext = new HtmlGenericControl("span");

				li.Attributes["un"] = mem;

				cb.Checked = true;
				cb.Disabled = Disabled;
				cbtext.InnerText = DataEngine.GetMemberProp(Grid.Report.Connection, mem, "MEMBER_CAPTION");

				li.Controls.Add(cb);
				li.Controls.Add(cbtext);
				attachments.Controls.Add(li);
			}
		}
	}
}
