using System;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Excel.UserInterface.Controls.TaskPanes
{
	/// <summary>
	/// A label that holds at most one hierarchy of an axis: a hierarchy dropped on it replaces the
	/// one there (BeforeHierarchiesChange lets the owner tidy the old one) and is moved to the axis.
	/// It shows the caption given to SetContext, or the hierarchy's caption.
	/// </summary>
	public class SingleHierarchyAxisLabel : Label
	{
		public class BeforeChangeEventArgs : EventArgs
		{
			public BeforeChangeEventArgs(Dimension newHierarchy) { NewHierarchy = newHierarchy; }
			public Dimension NewHierarchy { get; private set; }
		}

		public class AfterChangeEventArgs : EventArgs
		{
			public AfterChangeEventArgs(Dimension newHierarchy) { NewHierarchy = newHierarchy; }
			public Dimension NewHierarchy { get; private set; }
		}

		private string _emptyCaption;

		public event EventHandler<BeforeChangeEventArgs> BeforeHierarchiesChange;
		public event EventHandler<AfterChangeEventArgs> AfterHierarchiesChange;

		/// <summary>Whether members, not only hierarchies, may be dropped.</summary>
		public bool AllowDropMembers { get; set; }

		public DataEngine DataEngine { get; private set; }

		public Axis Axis { get; private set; }

		public void SetContext(DataEngine dataEngine, Axis axis, string emptyCaption)
		{
			DataEngine = dataEngine;
			Axis = axis;
			_emptyCaption = emptyCaption;
			UpdateText();
		}

		/// <summary>Shows the axis's hierarchy, or the empty caption when it has none.</summary>
		public void UpdateText()
		{
			Text = Axis != null && Axis.Dimensions.Count > 0 ? Axis.Dimensions[0].Caption : _emptyCaption;
		}

		protected override void OnDragOver(DragEventArgs drgevent)
		{
			drgevent.Effect = Axis != null && drgevent.Data.GetDataPresent(typeof(Dimension)) ? DragDropEffects.Move : DragDropEffects.None;
			base.OnDragOver(drgevent);
		}

		protected override void OnDragDrop(DragEventArgs drgevent)
		{
			if (Axis != null && drgevent.Data.GetData(typeof(Dimension)) is Dimension dimension)
			{
				BeforeHierarchiesChange?.Invoke(this, new BeforeChangeEventArgs(dimension));
				while (Axis.Dimensions.Count > 0)
				{
					Axis.Dimensions[0].Move(Axes.Rows);
				}
				dimension.Move(Axis.ID);
				UpdateText();
				AfterHierarchiesChange?.Invoke(this, new AfterChangeEventArgs(dimension));
			}
			base.OnDragDrop(drgevent);
		}
	}
}
