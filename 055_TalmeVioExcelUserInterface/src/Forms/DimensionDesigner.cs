/*
 * A dialog that edits a Dimension through an embedded DimensionControl and keeps an XML snapshot
 * of it so the edits can be undone. InitDimension must run first: it snapshots the dimension's
 * Xml, stores the workbook context and hands everything to the control. Cancel, or the user
 * closing the window, writes the snapshot back. OK clears drills and refreshes a linked report's
 * custom selection links. Apply clears drills, runs the caller's action and retakes the snapshot,
 * so a later Cancel only reverts changes made since that Apply. Most public properties pass
 * straight through to the control.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Data;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Controls;

namespace TalmeVio.Excel.UserInterface.Forms
{
	public partial class DimensionDesigner : BaseForm
	{
        private Connection m_oConn = null;
        private Dimension m_oDim = null;
        /// <summary>
        /// Snapshot of m_oDim.Xml, taken in InitDimension and again after each Apply; CancelChanges
        /// assigns it back.
        /// </summary>
        private string m_strSaveDimXML;
        private Report m_oReport;
        private WorkbookSet m_oWorkbookSet;
        private Workbook m_oWorkbook;
        /// <summary>
        /// Optional; only when it is non-null does OK update its custom selection links.
        /// </summary>
        private TalmeVio.Model.ILinkedReport m_oLinkedReport;
        /// <summary>
        /// Caller's apply callback; when it is null the Apply button is hidden.
        /// </summary>
        private Action _applyAction;

        private TalmeVio.Excel.UserInterface.Controls.DimensionControl oDimUI;
        private System.Windows.Forms.Button buCancel;
        private System.Windows.Forms.Button butOK;
        private System.Windows.Forms.Button butApply;
        private System.ComponentModel.IContainer components = null;

        protected override string HelpUrl => "https://help.vendor.example/hierarchy-editor";

        public DimensionDesigner()
		{
			InitializeComponent();
			BaseForm.UpdateForm(this);
		}

        /// <summary>
        /// oDim must not be null, because its Xml is read first. The snapshot is taken before the
        /// control is initialised, so it holds the dimension exactly as passed in. The title gets "
        /// - " plus the dimension caption appended.
        /// </summary>
        public void InitDimension(WorkbookSet oWorkbookSet, Workbook oWorkbook, Connection oConn, Dimension oDim, Report oReport, TalmeVio.Model.ILinkedReport oLinkedReport, Action applyAction)
        { 
            m_strSaveDimXML = oDim.Xml;

            m_oConn = oConn;
            m_oDim = oDim;
            m_oReport = oReport;
            m_oWorkbookSet = oWorkbookSet;
            m_oWorkbook = oWorkbook;
            m_oLinkedReport = oLinkedReport;

            this.Text = this.Text + " - " + oDim.Caption;

            oDimUI.InitDimension(oWorkbookSet,oWorkbook, oConn, oDim, oReport);

            // Apply is shown only when an action exists and stays disabled until the control
            // raises SelectionsChanged.
            butApply.Visible = applyAction != null;
            _applyAction = applyAction;
        }

		public bool HideSlicerSelection
		{
            get { return oDimUI.HideSlicerSelection; }
            set { oDimUI.HideSlicerSelection = value; }

		}

        public bool HideExcelRangeSelection
        {
            get { return oDimUI.HideExcelRangeSelection; }
            set { oDimUI.HideExcelRangeSelection = value; }
        }

        public TalmeVio.Model.DimensionSlicer ExcludedSlicer
        {
            get { return oDimUI.ExcludedSlicer; }
            set { oDimUI.ExcludedSlicer = value; }
        }

		public bool ShowAdvancedTab
		{
            get { return oDimUI.ShowAdvancedTab; }
            set { oDimUI.ShowAdvancedTab = value; }

		}
		public bool ShowDisplayTab
		{
            get { return oDimUI.ShowDisplayTab; }
            set { oDimUI.ShowDisplayTab = value; }

		}
		
		public bool GroupPropertiesByName
		{
            get { return oDimUI.GroupPropertiesByName; }
            set { oDimUI.GroupPropertiesByName = value; }
		}

		public bool AllowMicroCharts
		{
            get { return oDimUI.AllowMicroCharts; }
            set { oDimUI.AllowMicroCharts = value; }

        }

        public bool AllowKpiCharts
        {
            get { return oDimUI.AllowKpiCharts; }
            set { oDimUI.AllowKpiCharts = value; }
        }

		public bool HideTabs
		{
			get { return oDimUI.HideTabs; }
			set { oDimUI.HideTabs = value; }
		}

		public bool ShowMeasureNumberFormatting
		{
            get { return oDimUI.ShowMeasureNumberFormatting; }
            set { oDimUI.ShowMeasureNumberFormatting = value; }
        }
		
		/// <summary>Puts the dimension back as it was at the last snapshot (opening or Apply).</summary>
		private void CancelChanges()
		{
			// Before InitDimension has run, there is nothing to restore.
			if (m_oDim != null && m_strSaveDimXML != null)
			{
				// The XML is assigned inside the using scope of a reader built over the workbook's
				// ReadCustomXml, and that reader is disposed as soon as the assignment ends.
				using (new TalmeVio.Xml.Serialization.UnknownElementReader(m_oWorkbook.ReadCustomXml))
				{
					m_oDim.Xml = m_strSaveDimXML;
				}
			}
		}

		private void buCancel_Click(object sender, EventArgs e)
		{
			CancelChanges();
		}

        private void DimensionDesigner_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Only closes the user starts revert edits; other reasons such as application exit or
            // Windows shutdown keep the dimension as it is.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                CancelChanges();
            }
        }

		private void butOK_Click(object sender, EventArgs e)
		{
			if (m_oDim != null)
			{ 
				// Drills are cleared before the dialog closes, and the other edits stay on the
				// dimension.
				m_oDim.ClearDrills();

                if (m_oLinkedReport != null)
                {
                    TalmeVio.Controller.ReportLinkController c = new TalmeVio.Controller.ReportLinkController(m_oWorkbook);
                    c.UpdateCustomSelectionLinks(m_oLinkedReport);
                }
			}
		}

        private void butApply_Click(object sender, EventArgs e)
        {
            if (_applyAction != null)
            {
                // Drills are cleared before the caller's action runs, the same way OK clears them.
                m_oDim.ClearDrills();

                _applyAction.Invoke();

                // The new snapshot makes this state the point Cancel returns to. Apply stays
                // disabled until the next selection change.
                m_strSaveDimXML = m_oDim.Xml;
                butApply.Enabled = false;
            }
        }

        private void oDimUI_SelectionsChanged(object sender, EventArgs e)
        {
            EnableApply();
        }

        private void EnableApply()
        {
            // With no apply action the button is hidden, so selection changes have no effect here.
            if (butApply.Visible)
            {
                butApply.Enabled = true;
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

        /// <summary>
        /// Cancel and OK set DialogResult, so they close a modal dialog, and Cancel is the form's
        /// CancelButton, so Esc triggers it. Apply starts disabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.buCancel = new System.Windows.Forms.Button();
            this.butOK = new System.Windows.Forms.Button();
            this.oDimUI = new TalmeVio.Excel.UserInterface.Controls.DimensionControl();
            this.butApply = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // butBaseHelp
            // 
            this.butBaseHelp.Location = new System.Drawing.Point(3, 376);
            // 
            // buCancel
            // 
            this.buCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buCancel.Location = new System.Drawing.Point(415, 376);
            this.buCancel.Name = "buCancel";
            this.buCancel.Size = new System.Drawing.Size(75, 23);
            this.buCancel.TabIndex = 2;
            this.buCancel.Text = "Cancel";
            this.buCancel.UseVisualStyleBackColor = true;
            this.buCancel.Click += new System.EventHandler(this.buCancel_Click);
            // 
            // butOK
            // 
            this.butOK.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butOK.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.butOK.Location = new System.Drawing.Point(334, 376);
            this.butOK.Name = "butOK";
            this.butOK.Size = new System.Drawing.Size(75, 23);
            this.butOK.TabIndex = 1;
            this.butOK.Text = "OK";
            this.butOK.UseVisualStyleBackColor = true;
            this.butOK.Click += new System.EventHandler(this.butOK_Click);
            // 
            // oDimUI
            // 
            this.oDimUI.AllowKpiCharts = true;
            this.oDimUI.AllowMicroCharts = true;
            this.oDimUI.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.oDimUI.GroupPropertiesByName = false;
            this.oDimUI.HideExcelRangeSelection = false;
            this.oDimUI.HideSlicerSelection = false;
            this.oDimUI.HideTabs = false;
            this.oDimUI.Location = new System.Drawing.Point(0, 0);
            this.oDimUI.MemberSelectionsOnly = false;
            this.oDimUI.Name = "oDimUI";
            this.oDimUI.SearchToolbarOnly = false;
            this.oDimUI.ShowAdvancedTab = true;
            this.oDimUI.ShowDisplayTab = true;
            this.oDimUI.SingleMembersOnly = false;
            this.oDimUI.Size = new System.Drawing.Size(501, 370);
            this.oDimUI.TabIndex = 0;
            this.oDimUI.SelectionsChanged += new System.EventHandler(this.oDimUI_SelectionsChanged);
            // 
            // butApply
            // 
            this.butApply.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.butApply.Enabled = false;
            this.butApply.Location = new System.Drawing.Point(253, 376);
            this.butApply.Name = "butApply";
            this.butApply.Size = new System.Drawing.Size(75, 23);
            this.butApply.TabIndex = 100000;
            this.butApply.Text = "Apply";
            this.butApply.UseVisualStyleBackColor = true;
            this.butApply.Click += new System.EventHandler(this.butApply_Click);
            // 
            // DimensionDesigner
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buCancel;
            this.ClientSize = new System.Drawing.Size(502, 402);
            this.Controls.Add(this.butApply);
            this.Controls.Add(this.butOK);
            this.Controls.Add(this.buCancel);
            this.Controls.Add(this.oDimUI);
            this.Name = "DimensionDesigner";
            this.Text = "DimensionDesigner";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.DimensionDesigner_FormClosed);
            this.Controls.SetChildIndex(this.oDimUI, 0);
            this.Controls.SetChildIndex(this.buCancel, 0);
            this.Controls.SetChildIndex(this.butOK, 0);
            this.Controls.SetChildIndex(this.butBaseHelp, 0);
            this.Controls.SetChildIndex(this.butApply, 0);
            this.ResumeLayout(false);
        }
	}
}
