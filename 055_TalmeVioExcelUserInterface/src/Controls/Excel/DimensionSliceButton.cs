using System;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using TalmeVio.Model;
using TalmeVio.View;
using Padding = System.Windows.Forms.Padding;

namespace TalmeVio.Excel.UserInterface.Controls.Excel
{
	/// <summary>
	/// Toggle button for one OlapNode. The label fills the rounded panel and receives all of the
	/// mouse input.
	/// </summary>
	public class DimensionSliceButton : UserControl
	{
		#region Member Variables
		/// <summary>
		/// The node that this button represents
		/// </summary>
		OlapNode m_oNode;

		/// <summary>
		/// Are we currently selected
		/// </summary>
		bool m_blnSelected;

		/// <summary>
		/// Format of this button when not selected.
		/// </summary>
		CellFormat m_standardFormat;

		/// <summary>
		/// Format of this button when selected
		/// </summary>
		CellFormat m_selectedFormat;

		/// <summary>
		/// Format to apply when we hover over the button.
		/// </summary>
		CellFormat m_hoverFormat;

		private RoundedPanel roundedPanel1;
		private DimensionButtonLabel lblValue;

		#endregion

		#region Properties

		/// <summary>
		/// Get/Set whether this button is currently selected or not
		/// </summary>
		public bool Selected
		{
			get
			{
				return m_blnSelected;
			}
			set
			{
				m_blnSelected = value;
				UpdateSelected();
			}
		}
		protected override void OnFontChanged(EventArgs e)
		{
			lblValue.CheckAndSetFont(Font);

			base.OnFontChanged(e);
		}
		protected override void OnForeColorChanged(EventArgs e)
		{
			// While selected, the selected look owns the colours, so ForeColor changes only show
			// on an unselected button.
			if (!Selected)
				lblValue.ForeColor = ForeColor;

			base.OnForeColorChanged(e);
		}
		protected override void OnBackColorChanged(EventArgs e)
		{
			// Same rule as for ForeColor: the selected look is not overwritten.
			if (!Selected)
			{
				roundedPanel1.BackColor = BackColor;
				lblValue.BackColor = BackColor;
			}
			base.OnBackColorChanged(e);
		}

		/// <summary>
		/// Get the unique name of the node represented by this button.
		/// </summary>
		public string UniqueName => m_oNode.UniqueName;

		#endregion

		#region Event Handlers
		protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs e)
		{
			//When printing to Excel 2010 the background is not painted
			if (this.IsExcel2010DrawingForPrinter(e.Graphics))
				return;

			base.OnPaintBackground(e);
		}
		#endregion

		#region Constructors / Destructors
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="oMember">The node we represent</param>
		public DimensionSliceButton(OlapNode oMember, CellFormat standardFormat, CellFormat selectedFormat, CellFormat hoverFormat)
		{
			// InitializeComponent has to run first, because UpdateSelected writes to lblValue and
			// roundedPanel1, which it creates.
			InitializeComponent();

			// The formats are stored before Selected is set because that setter applies them.
			// standardFormat must not be null, since SetFormat reads its colours. selectedFormat
			// and hoverFormat may be null.
			m_standardFormat = standardFormat;
			m_selectedFormat = selectedFormat;
			m_hoverFormat = hoverFormat;

			m_oNode = oMember;
			lblValue.Text = oMember.Caption;

			Selected = false;
			UpdateSelected();
		}

		/// <summary>
		/// Sets the "grayed out" appearance if we aren't enabled
		/// </summary>
		protected override void OnEnabledChanged(EventArgs e)
		{
			UpdateSelected();

			base.OnEnabledChanged(e);
		}

		#endregion

		/// <summary>
		/// Apply the correct colours depending on our current selection state.
		/// </summary>
		void UpdateSelected()
		{
			// A disabled button shows the standard format even when selected. Selected keeps its
			// value, so enabling the button again brings back the selected look.
			if (Selected && Enabled)
			{
				//Apply selected colors
				if (m_selectedFormat == null)
				{
					//No selected format, just use fore/back colours
					SetColors(ForeColor, BackColor);
				}
				else
				{
					//Apply the selected format
					SetFormat(m_selectedFormat);
				}
			}
			else
			{
				//Apply the deselected color
				SetFormat(m_standardFormat);
			}
		}

		/// <summary>
		/// Set the colors of the controls for selection/deselection
		/// </summary>
		/// <param name="oBackCol">Background</param>
		/// <param name="oForeCol">Foreground</param>
		void SetColors(System.Drawing.Color oBackCol, System.Drawing.Color oForeCol)
		{
			lblValue.BackColor = oBackCol;
			lblValue.ForeColor = oForeCol;
			roundedPanel1.BackColor = oBackCol;
		}

		/// <summary>
		/// Set the format of the labels
		/// </summary>
		/// <param name="format">The format to apply</param>
		void SetFormat(CellFormat format)
		{
			SetColors(format.BackColor, format.ForeColor);
			this.CheckAndSetFont(format);
		}

		#region Event Handlers
		/// <summary>
		/// Raised when the selection changes
		/// </summary>
		public event EventHandler SelectionChanged;

		/// <summary>
		/// Raise the SelectionChanged Event
		/// </summary>
		/// <param name="e"></param>
		protected virtual void OnSelectionChanged(EventArgs e)
		{
			SelectionChanged?.Invoke(this, e);
		}

		private void lblValue_MouseEnter(object sender, EventArgs e)
		{
			// With no hover format, the button keeps its current look on hover.
			if (m_hoverFormat != null)
				SetFormat(m_hoverFormat);
		}

		private void lblValue_MouseLeave(object sender, EventArgs e)
		{
			// The hover look lasts only while the mouse is over the label. Leaving restores the
			// format for the current selection and enabled state.
			UpdateSelected();
		}

		private void lblValue_MouseClick(object sender, MouseEventArgs e)
		{
			// The state is flipped before the event is raised, so SelectionChanged handlers read
			// the new value of Selected.
			Selected = !Selected;
			OnSelectionChanged(EventArgs.Empty);
		}

		#endregion

		#region Component Designer generated code
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
					components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new Container();
			roundedPanel1 = new RoundedPanel(components);
			lblValue = new DimensionButtonLabel();
			roundedPanel1.SuspendLayout();
			SuspendLayout();
			// 
			// roundedPanel1
			// 
			roundedPanel1.BackColor = System.Drawing.SystemColors.Window;
			roundedPanel1.BorderColor = System.Drawing.Color.SlateGray;
			roundedPanel1.BorderColorDisabled = System.Drawing.Color.LightGray;
			roundedPanel1.Controls.Add(lblValue);
			roundedPanel1.Dock = DockStyle.Fill;
			roundedPanel1.DrawBorder = true;
			roundedPanel1.Location = new System.Drawing.Point(0, 0);
			roundedPanel1.Name = "roundedPanel1";
			roundedPanel1.Padding = new Padding(3);
			roundedPanel1.Size = new System.Drawing.Size(87, 17);
			roundedPanel1.TabIndex = 0;
			// 
			// lblValue
			// 
			lblValue.BackColor = System.Drawing.SystemColors.Window;
			lblValue.Dock = DockStyle.Fill;
			lblValue.Font = new System.Drawing.Font("Calibri", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			lblValue.Location = new System.Drawing.Point(3, 3);
			lblValue.Name = "lblValue";
			lblValue.Size = new System.Drawing.Size(81, 11);
			lblValue.TabIndex = 0;
			lblValue.Text = "label1";
			lblValue.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			lblValue.UseCompatibleTextRendering = true;
			lblValue.MouseClick += lblValue_MouseClick;
			lblValue.MouseEnter += lblValue_MouseEnter;
			lblValue.MouseLeave += lblValue_MouseLeave;
			// 
			// DimensionSliceButton
			// 
			Controls.Add(roundedPanel1);
			Name = "DimensionSliceButton";
			Size = new System.Drawing.Size(87, 17);
			roundedPanel1.ResumeLayout(false);
			ResumeLayout(false);

		}
		#endregion
	}


}
