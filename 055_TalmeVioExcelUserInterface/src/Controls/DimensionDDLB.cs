using System.Windows.Forms;

namespace TalmeVio.Excel.UserInterface.Controls
{
	/// <summary>
	/// Lists the dimensions on the column axis of a report built from the connection; each item is
	/// the Dimension object itself.
	/// </summary>
	public class DimensionDDLB : ComboBox
	{
		public TalmeVio.Data.ReportDefinition.Report Report
		{
			get;
			private set;
		}

		public DimensionDDLB()
		{
			InitializeComponent();

			// DropDownList allows no free text, so SelectedItem is always null or one of the added
			// Dimension objects.
			this.DropDownStyle = ComboBoxStyle.DropDownList;
		}

		public void InitDimensionDDLB(TalmeVio.Data.Connection oConnection, TalmeVio.Data.DataEngine oDataEngine)
		{
			InitDimensionDDLB(oConnection, oDataEngine, null);
		}

		public void InitDimensionDDLB(TalmeVio.Data.Connection oConnection, TalmeVio.Data.DataEngine oDataEngine, TalmeVio.Data.ReportDefinition.Dimension oDefaultDim)
		{
			//Remove all the old objects
			Items.Clear();

			// A null connection leaves the list empty and keeps Report from the previous call.
			if (oConnection != null)
			{
				//Get a report that will provide us the dimensions
				Report = oDataEngine.BuildReport(oConnection, false);

				// If oDefaultDim is given but matches no unique name, nothing is selected. With
				// duplicate unique names, the first match wins.
				foreach (TalmeVio.Data.ReportDefinition.Dimension oDimension in Report.Axes[TalmeVio.Data.ReportDefinition.Axes.Columns].Dimensions)
				{
					Items.Add(oDimension);

					//Select the default dimension, or the first one if there is no default
					if ((SelectedItem == null) && ((oDefaultDim == null) || (oDimension.UniqueName == oDefaultDim.UniqueName)))
						SelectedItem = oDimension;
				}
			}
		}

		public TalmeVio.Data.ReportDefinition.Dimension SelectedDimension
		{
			get
			{
				// Null when nothing is selected.
				return (TalmeVio.Data.ReportDefinition.Dimension)SelectedItem; 
			}
			set
			{
				SelectedItem = value;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		private System.ComponentModel.IContainer components = null;

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// 
			// SelectDimension
			// 
			this.ResumeLayout(false);

		}
		#endregion
	}
}
