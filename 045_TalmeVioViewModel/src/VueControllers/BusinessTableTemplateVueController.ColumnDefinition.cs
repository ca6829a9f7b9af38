/*
 * Copies one column definition, read from dynamic JSON, into a table template column view model,
 * then accepts the edit. Chart and rule choices are set only for MDX expression columns. Caption
 * values, cube slice and expression parts are handed to helpers that receive the same query
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Controller;
using TalmeVio.Data;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Extensions;
using TalmeVio.Model;
using TalmeVio.Model.BusinessRules;
using TalmeVio.Security;
using TalmeVio.View;
using TalmeVio.ViewModel.ViewModels.ReportDefinition;

namespace TalmeVio.ViewModel.VueControllers
{
	/// <summary>
	/// Business Table Template Vue Controller
	/// </summary>
	public partial class BusinessTableTemplateVueController : ReportVueController
	{
		private void SetColumn(BusinessTableTemplateColumnViewModel col, Dictionary<string, string> query, dynamic def)
		{
			col.ColumnName = (string)def.name;

			if (col.IsMdxExpression)
			{
				MicroChartTypes? chartType = default(MicroChartTypes?);

				if (def.chartType != null)
					chartType = ((string)def.chartType).ParseEnum<MicroChartTypes>();

				// An absent chartType leaves null, so an option whose Value is null is selected if
				// one exists; otherwise nothing is selected.
				col.SelectedChartType = col.ChartTypes.FirstOrDefault(t => t.Value == chartType);

				object ruleType = null;

				if (def.ruleType != null)
				{
					// A ruleType object with a "range" property becomes a range variable; anything
					// else is parsed as a rule type name.
					if (def.ruleType != null && HasProperty(def.ruleType, "range"))
					{
						ruleType = GetRangeVariableFromJson<string>(def.ruleType);
					}
					else
					{
						RuleTypes type = ((string)def.ruleType).ParseEnum<RuleTypes>();
						ruleType = col.RuleTypes.FirstOrDefault(t => t.Value == type);
					}
				}

				col.SelectedRuleType = ruleType;
			}

			foreach (dynamic caption in def.captionTemplates)
			{
				// Caption entries whose label matches no template are skipped.
				var template = col.CaptionTemplates.Find(c => c.Caption == (string)caption.label);
				if (template != null)
					template.Value = new StringRangeViewModel(dhl, GetRangeVariableFromJson<IVariable<string>>(caption.value), true);
			}

			if (col.HasColumnSlice)
			{
				// The slice is applied only for Data.Connection connections; other connections
				// leave it unchanged.
				if (ViewModel.Connection.Connection is Data.Connection dataConnection)
					SetCubeSlice(col.ColumnSlice, dataConnection, query, def.slice);
			}

			col.SelectedExpression = col.Expressions?.Find(ex => ex.Name == (string)def.expression);

			if (col.ExpressionParts != null && def.parts != null)
				for (int i = 0; i < Math.Min(col.ExpressionParts.Count, def.parts.Count); i++)
					SetExpressionPart(col.ExpressionParts[i], query, def.parts[i]);

			col.AcceptEdit();
		}
	}
}
