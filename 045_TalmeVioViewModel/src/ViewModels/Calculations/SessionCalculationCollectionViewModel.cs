/*
 * Edits the session calculations of a workbook, grouped per connection, and applies them to the
 * connections. The constructor keeps a snapshot rebuilt from the calculations' XML. Cancel reloads
 * the editing object from that snapshot. Accept checks for duplicates within each connection,
 * drops the snapshot's calculations, runs the current ones, and on failure drops the current
 * calculations and re-runs the snapshot. The Add, import, move and delete methods change the
 * per-connection collection returned by GetCollection, which creates that collection on demand,
 * and keep the SessionCalculations view list in step with it.
 */
using TalmeVio.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.TabularDefinition;
using TalmeVio.Resources;
using TalmeVio.ViewModel.Forms;

namespace TalmeVio.ViewModel.ViewModels.Calculations
{
	public class SessionCalculationCollectionViewModel : SerialisableObjectViewModelBase
	{
		/// <summary>
		/// Calculations as they were when editing began; they are dropped before a run and restored
		/// after a failed run.
		/// </summary>
		private SessionCalculationCollectionByConnection _oldAllScripts;

		public override string HelpUrl => "https://help.example/mdx-calculations";

		public SessionCalculationCollectionViewModel(ConnectionCollection connections, SessionCalculationCollectionByConnection calculations)
		{
			EditingObject = calculations;
			// Rebuilt from the XML so that later edits to the editing object do not reach this
			// snapshot through shared references.
			_oldAllScripts = DataEngine.LoadSessionCalculations(calculations.Xml);
			Connections = connections;
			SetCalculations();
		}

		public ConnectionCollection Connections { get; private set; }

		public ObservableCollection<SessionCalculationViewModel> SessionCalculations { get; private set; }

		private SessionCalculationCollectionByConnection _collections => EditingObject as SessionCalculationCollectionByConnection;

		public void SetCalculations()
		{
			SessionCalculations = new ObservableCollection<SessionCalculationViewModel>();

			foreach (var calcCollection in _collections)
			{
				// Collections whose connection ID is not found in Connections are left out of the
				// view list.
				var connection = Connections[calcCollection.ConnectionID];
				if (connection != null)
				{
					foreach (var calc in calcCollection)
					{
						SessionCalculations.Add(CreateCalcViewModel(connection, calc));
					}
				}
			}
		}

		private SessionCalculationViewModel CreateCalcViewModel(Connection conn, ISessionCalculation calc)
		{
			switch (calc.Type)
			{
				case SessionCalculationType.Set:
					return new SessionSetViewModel(conn, calc as SessionSet);
				case SessionCalculationType.Script:
					return new SessionScriptViewModel(conn, calc as SessionScript);
				case SessionCalculationType.DaxMeasure:
					return new SessionDaxMeasureViewModel(conn, calc as SessionDaxMeasure);
				// Every type not listed above, including Member, gets a member view model.
				default:
					return new SessionMemberViewModel(conn, calc as SessionMember);
			}
		}

		public override void CancelEdit()
		{
			var cancelledCalculations = _oldAllScripts;
			// The editing object is rebuilt from the snapshot's XML and then handed back to the
			// workbook in place of the edited calculations.
			EditingObject = DataEngine.LoadSessionCalculations(cancelledCalculations.Xml);
			Workbook.SessionCalculations = _collections;
		}

		public override void AcceptEdit()
		{
			Workbook.RemoveInvalidCalculations();

			// The edit is committed only when the calculations ran; after duplicates or a failed
			// run, nothing is committed.
			if (TryRunCalculations())
				base.AcceptEdit();
		}

		public bool TryRunCalculations()
		{
			// The duplicate check runs before anything is dropped, so on duplicates the
			// connections keep the old calculations.
			if (DuplicateCalculationsExist(out var duplicateCalculationNames))
			{
				System.Windows.Forms.MessageBox.Show(
					string.Format(TextResources.GetString("sessCalcDuplicateCalculationsFormat"), string.Join("\n", duplicateCalculationNames)),
					TextResources.GetString("sessCalcErrorDialogTitle"),
					System.Windows.Forms.MessageBoxButtons.OK,
					System.Windows.Forms.MessageBoxIcon.Exclamation);
				return false;
			}

			// The previous definitions are removed before the current ones are created.
			DropOldCalculations();

			switch (RunCurrentCalculations(out var failedConnection, out var failedScript, out var errorMessage))
			{
				case DataEngine.CalculationRunResult.Success:
					return true;

				// Counts as success. Any error text is added after a blank line to the notice that
				// a restart is needed.
				case DataEngine.CalculationRunResult.SuccessButScriptFound:
					var requiresRestartMessage = TextResources.GetString("sessCalcScriptFoundRestartRequired");
					if (!string.IsNullOrEmpty(errorMessage))
						requiresRestartMessage += Environment.NewLine + Environment.NewLine + errorMessage;
					System.Windows.Forms.MessageBox.Show(
						requiresRestartMessage,
						TextResources.GetString("TalmeVio"),
						System.Windows.Forms.MessageBoxButtons.OK,
						System.Windows.Forms.MessageBoxIcon.Asterisk);
					return true;

				case DataEngine.CalculationRunResult.Failure:
				default:
					// The failed calculation is reported first, then the current set is dropped
					// and the snapshot is re-run. A second message appears only if that
					// restoration fails too.
					SelectFailedCalculation(failedConnection, failedScript);
					System.Windows.Forms.MessageBox.Show(
						string.Format(TextResources.GetString("sessCalcExecutionErrorFormat"), errorMessage),
						TextResources.GetString("sessCalcErrorDialogTitle"),
						System.Windows.Forms.MessageBoxButtons.OK,
						System.Windows.Forms.MessageBoxIcon.Exclamation);
					DropCurrentCalculations();
					if (!RunOldCalculations(out errorMessage))
						System.Windows.Forms.MessageBox.Show(
							string.Format(TextResources.GetString("sessCalcRestorationErrorFormat"), errorMessage),
							TextResources.GetString("sessCalcErrorDialogTitle"),
							System.Windows.Forms.MessageBoxButtons.OK,
							System.Windows.Forms.MessageBoxIcon.Hand);
					return false;
			}
		}

		private bool DuplicateCalculationsExist(out IEnumerable<string> duplicateCalculationNames)
		{
			var duplicateCalculationsList = new List<string>();
			// Duplicates are only looked for inside one connection's collection; identical
			// calculations on different connections are allowed.
			foreach (var calculationCollection in Workbook.SessionCalculations)
			{
				if (calculationCollection.Count >= 2) // A smaller collection can't contain duplicate calculations.
				{
					for (var ii = 0; ii < calculationCollection.Count; ii++)
					{
						for (var jj = ii + 1; jj < calculationCollection.Count; jj++)
						{
							if (IsDuplicateCalculation(calculationCollection[ii], calculationCollection[jj], out var duplicateName))
							{
								duplicateCalculationsList.Add(duplicateName);
								// The break stops the scan for ii only, so with captions A, A, A
								// the pairs (0,1) and (1,2) both report A.
								break; // We don't need to check any more of this calculation once we found the first duplicate.
							}
						}
					}
				}
			}

			// Distinct turns the A, A from the example above into a single A for the message.
			duplicateCalculationNames = duplicateCalculationsList.Distinct();
			return duplicateCalculationNames.Any();
		}

		/// <summary>
		///   Tests if the two supplied calculations are duplicates, i.e. they are functionally the same.
		/// </summary>
		/// <param name="calc1">First of the calculations to be tested.</param>
		/// <param name="calc2">Second of the calculations to be tested.</param>
		/// <param name="duplicateCalculationName">
		///   If <paramref name="calc1"/> and <paramref name="calc2"/> are duplicates, this will
		///   contain the caption for <paramref name="calc1"/>. Else it will be <see langword="null"/>.
		/// </param>
		/// <returns>
		///   <see langword="true"/> if the two supplied calculations will result in the same
		///   calculation being created. <see langword="false"/> if they will result in different
		///   calculations being created.
		/// </returns>
		private bool IsDuplicateCalculation(ISessionCalculation calc1, ISessionCalculation calc2, out string duplicateCalculationName)
		{
			if (calc1.Type != calc2.Type)
			{
				duplicateCalculationName = null;
				return false;
			}

			switch (calc1.Type)
			{
				case SessionCalculationType.Member:
					var smember1 = (SessionMember)calc1;
					var smember2 = (SessionMember)calc2;
					// Members match when hierarchy, parent and caption are equal. A null parent
					// and an empty parent count as the same, and the string comparisons are
					// case-sensitive.
					if (smember1.HierarchyUniqueName == smember2.HierarchyUniqueName &&
						(smember1.ParentUniqueName == smember2.ParentUniqueName || (string.IsNullOrEmpty(smember1.ParentUniqueName) && string.IsNullOrEmpty(smember2.ParentUniqueName))) &&
						smember1.Caption == smember2.Caption)
					{
						duplicateCalculationName = SessionCalculationViewModel.GetCaptionForCalculation(smember1);
						return true;
					}
					break;

				case SessionCalculationType.Set:
					var set1 = (SessionSet)calc1;
					var set2 = (SessionSet)calc2;
					// Sets and DAX measures are compared by caption alone.
					if (set1.Caption == set2.Caption)
					{
						duplicateCalculationName = SessionCalculationViewModel.GetCaptionForCalculation(set1);
						return true;
					}
					break;

				case SessionCalculationType.DaxMeasure:
					var daxMeasure1 = (SessionDaxMeasure)calc1;
					var daxMeasure2 = (SessionDaxMeasure)calc2;
					if (daxMeasure1.Caption == daxMeasure2.Caption)
					{
						duplicateCalculationName = SessionCalculationViewModel.GetCaptionForCalculation(daxMeasure1);
						return true;
					}
					break;

				case SessionCalculationType.Script:
					// Scripts are never expected to be duplicates.
					break;

				default:
					// Reached only for a type value outside the cases above.
					throw new InvalidEnumArgumentException("selectedScript.Type", (int)calc1.Type, typeof(SessionCalculationType));
			}
			duplicateCalculationName = null;
			return false;
		}

		/// <summary>
		/// The arguments carry the failed connection, the failed calculation and the Guid of its
		/// view model, which is null when no view model holds that calculation.
		/// </summary>
		public event EventHandler<CalculationFailedEventArgs> CalculationFailed;

		private void SelectFailedCalculation(Connection failedConnection, ISessionCalculation failedScript)
		{
			// The calculation is matched by reference against each view model's Calculation.
			var failedScriptViewModel = SessionCalculations.FirstOrDefault(calcVm => calcVm.Calculation == failedScript);
			CalculationFailed?.Invoke(this, new CalculationFailedEventArgs(failedConnection, failedScript, failedScriptViewModel?.Guid));
		}

		private void DropOldCalculations()
		{
			// Without a snapshot there is nothing to drop.
			if (_oldAllScripts == null)
				return;

			DataEngine.DropCalculations(Workbook.Connections, _oldAllScripts);
		}

		private DataEngine.CalculationRunResult RunCurrentCalculations(out Connection failedConnection, out ISessionCalculation failedScript, out string errorMessage)
		{
			return DataEngine.RunCalculations(Workbook.Connections, Workbook.SessionCalculations,
				out failedConnection, out failedScript, out errorMessage);
		}

		private void DropCurrentCalculations()
		{
			DataEngine.DropCalculations(Workbook.Connections, Workbook.SessionCalculations);
		}

		private bool RunOldCalculations(out string errorMessage)
		{
			// Without a snapshot there is nothing to restore, so the restoration counts as
			// successful.
			if (_oldAllScripts == null)
			{
				errorMessage = null;
				return true;
			}

			var resultCode = DataEngine.RunCalculations(Workbook.Connections, _oldAllScripts,
				out var failedConnection, out var failedScript, out errorMessage);

			// SuccessButScriptFound also counts as a successful restoration.
			return resultCode != DataEngine.CalculationRunResult.Failure;
		}

		private SessionCalculationCollection GetCollection(int connId)
		{
			var conn = Connections[connId];
			var collection = _collections[conn];
			// When the connection has no collection yet, an empty one is created and registered,
			// so callers always get a collection they can add to.
			if (collection == null)
			{
				collection = new SessionCalculationCollection(conn);
				_collections.Add(collection);
			}
			return collection;
		}

		public void AddCalculatedMember(int connId)
		{
			AddCalculatedMember(connId, null, null, null, null);
		}

		public void AddCalculatedMember(int connId, string hier, string mdx, string caption, string format)
		{
			var collection = GetCollection(connId);
			var mem = collection.CreateSessionMember();

			//Below lines set defaults
			mem.Caption = caption ?? GetNextUntitledCaption(connId);
			mem.Expression = mdx;
			mem.FormatString = format;
			mem.Visible = true;
			if (hier == null) hier = DataEngine.GetCubeProp(Connections[connId], "XL3_MEASURES_HIERARCHY_UNIQUE_NAME");
			mem.HierarchyUniqueName = hier;
			collection.Add(mem);

			SessionCalculations.Add(CreateCalcViewModel(Connections[connId], mem));
		}

		public void AddNewSet(int connId)
		{
			var collection = GetCollection(connId);
			var set = collection.CreateSessionSet();

			//Below lines set defaults
			set.Caption = GetNextUntitledCaption(connId);
			set.Visible = true;

			collection.Add(set);

			SessionCalculations.Add(CreateCalcViewModel(Connections[connId], set));
		}

		public void AddNewScript(int connId)
		{
			var collection = GetCollection(connId);
			var script = collection.CreateSessionScript();

			collection.Add(script);
			SessionCalculations.Add(CreateCalcViewModel(Connections[connId], script));
		}

		public void AddNewDaxMeasure(int connId)
		{
			var collection = GetCollection(connId);
			var daxMeasure = collection.CreateSessionDaxMeasure();

			// Default values
			daxMeasure.Caption = GetNextUntitledCaption(connId);
			// New DAX measures start with the formula "=".
			daxMeasure.Formula = "=";

			collection.Add(daxMeasure);
			SessionCalculations.Add(CreateCalcViewModel(Connections[connId], daxMeasure));
		}

		/// <summary>
		/// Numbers the untitled captions within one connection. With captions P1, P3 and Pfoo under
		/// prefix P, the numbers found are 1 and 3, so P4 is returned. With no match the result is
		/// P1.
		/// </summary>
		private string GetNextUntitledCaption(int connId)
		{
			var prefix = TextResources.GetString("sessCalcUntitledPrefix");
			var collection = GetCollection(connId);
			var numEnds = new List<int>();

			foreach (var calculation in collection)
			{
				string caption;
				switch (calculation.Type)
				{
					case SessionCalculationType.Member:
						caption = ((SessionMember)calculation).Caption;
						break;
					case SessionCalculationType.Set:
						caption = ((SessionSet)calculation).Caption;
						break;
					case SessionCalculationType.DaxMeasure:
						caption = ((SessionDaxMeasure)calculation).Caption;
						break;
					default:
						// Scripts have no caption and are ignored.
						continue;
				}

				// The prefix is matched case-insensitively, and the rest of the caption must parse
				// as an integer.
				if (caption.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
					&& int.TryParse(caption.Remove(0, prefix.Length), out int num))
				{
					numEnds.Add(num);
				}
			}

			// No numbers, so just append "1".
			if (numEnds.Count == 0)
			{
				return prefix + "1";
			}

			// Otherwise use the highest number plus 1.
			return prefix + (numEnds.Max() + 1).ToString("0");
		}

		public void DeleteCalculation(int connId, Guid calcId)
		{
			var collection = GetCollection(connId);
			// The view model is found by Guid, and its calculation is removed from the model
			// collection before the view model is removed from the list.
			var session = SessionCalculations.FirstOrDefault(c => c.Guid == calcId);
			collection.Remove(session.Calculation);
			SessionCalculations.Remove(session);
		}

		public void ImportCalculations(int connId)
		{
			string xmlFile = "";
			// A null dialog result counts as cancelled.
			if (FormExtensions.ShowDialog<IFilePicker>(f =>
			{
				f.FileExtensions = new string[] { "Xml File (*.xml)|*.xml" };
			}, f => { xmlFile = f.Filename; }).GetValueOrDefault())
			{
				var calcs = new SessionCalculationCollection();
				try
				{
					calcs.LoadXml(xmlFile);
				}
				catch (Exception ex)
				{
					// A load error is shown, and the append below still runs with whatever calcs
					// holds.
					FormExtensions.MessageBox(ex);
				}

				GetCollection(connId).AddRange(calcs);
				SessionCalculations.AddRange(calcs.Select(calc => CreateCalcViewModel(Connections[connId], calc)));
			}
		}

		public void ExportCalculations(SessionCalculationCollection calcsToSave)
		{
			string xmlFile = "";
			if (FormExtensions.ShowDialog<IFilePicker>(f =>
			{
				f.ForWriting = true;
				f.FileExtensions = new string[] { "Xml File (*.xml)|*.xml" };
			}, f => { xmlFile = f.Filename; }).GetValueOrDefault())
			{
				// Writes the given collection's XML, replacing any existing file.
				System.IO.File.WriteAllText(xmlFile, calcsToSave.Xml);
			}
		}

		public void InitSettings(int connId)
		{
			// Make sure there is a settings object to store these settings in.
			var collection = GetCollection(connId);
			// An empty settings object is attached so the view model below has somewhere to write.
			if (collection.Settings == null)
				collection.Settings = new SessionCalculationSettings();

			// The view model is used only to fill in defaults and is not kept.
			var vm = new SessionCalculationSettingsViewModel(Connections[connId], collection.Settings);

			// If no settings then populate defaults.
			if (vm.CalcSettings.IsEmpty)
				vm.AutoDetectSettings();
		}

		public void EditSettings(int connId)
		{
			var collection = GetCollection(connId);
			var connection = Connections[connId];
			FormExtensions.ShowDialog<ISessionCalculationSettingsEditor>(f =>
					{
						// The editor gets the collection's Settings object as it stands, which is
						// null if nothing has created it.
						f.SetContext(connection, collection.Settings);
					});
		}

		public void MoveCalculation(int connId, int from, int to)
		{
			var collection = GetCollection(connId);
			var tmp = collection[from];
			collection.RemoveAt(from);
			// As in the grid version, a target at or past the end of the shortened list appends
			// the item.
			if (to >= collection.Count)
			{
				collection.Add(tmp);
			}
			else
			{
				collection.Insert(to, tmp);
			}
			// The whole view list is rebuilt, not just the moved entry, so every view model is
			// recreated.
			SetCalculations();
		}
	}
}
