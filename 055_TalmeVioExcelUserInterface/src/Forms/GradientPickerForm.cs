#if !REPORTER
using System;
using System.Drawing;
using System.Windows.Forms;

using TalmeVio.Excel.Model;

using TalmeVio.Model;
using ColorSystem = TalmeVio.Model.ColorSystem;
using TalmeVio.View;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

using CenterPoint = TalmeVio.Model.ColorGradient.CenterPoint;

namespace TalmeVio.Excel.UserInterface.Forms
{
	/// <summary>
	/// Summary description for GradientPickerForm.
	/// </summary>
	public class GradientPickerForm : BaseForm
	{
		protected override string HelpUrl => @"https://help.example/select-color-gradients-options-d985bb6b-a647-4b5e-97c7-6900f9ee9bac";

		WorkbookSet _workbookSet;

		ColorGradient _gradient;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Button cancel;
		private System.Windows.Forms.ComboBox cboColorSystem;
		private System.Windows.Forms.Button ok;
		private System.Windows.Forms.RadioButton rdLow;
		private System.Windows.Forms.RadioButton rdMidLow;
		private System.Windows.Forms.RadioButton rdMiddle;
		private System.Windows.Forms.RadioButton rdMidHigh;
		private System.Windows.Forms.RadioButton rdHigh;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button swap;
		Controls.ColorPickerDDLB startColour;
		Controls.ColorPickerDDLB endColour;
		private System.Windows.Forms.GroupBox grpSmoothControls;
		Controls.ColourPicker.ColorListDropdownWithCustomise segmentColors;
		private System.Windows.Forms.RadioButton rdSmooth;
		private System.Windows.Forms.RadioButton rdSegments;
		private System.Windows.Forms.GroupBox grpSegmentControls;
		bool _inSetup = false;
		private System.Windows.Forms.GroupBox grpBandsControls;
		private System.Windows.Forms.RadioButton rdBands;
		Controls.ColourPicker.ColourBandPicker colourBandPicker1;
		private System.ComponentModel.IContainer components = null;

		public GradientPickerForm()
		{
			InitializeComponent();

			BaseForm.UpdateForm(this);
		}

		public void Initialise(WorkbookSet workbookSet, ColorGradient gradient)
		{
			try
			{
				_inSetup=true;
				_workbookSet = workbookSet;
				startColour.Init(workbookSet);
				endColour.Init(workbookSet);
				colourBandPicker1.Init(workbookSet);
				_gradient = gradient;

				start = _gradient.StartColor;
				end = _gradient.EndColor;
				cboColorSystem.SelectedIndex = (_gradient.ColorSystem == ColorSystem.RGB) ? 1 : 0;
				switch (_gradient.Center)
				{
					case CenterPoint.Middle:
					default:
						rdMiddle.Checked=true;
						break;
					case CenterPoint.Low:
						rdLow.Checked=true;
						break;
					case CenterPoint.High:
						rdHigh.Checked=true;
						break;
					case CenterPoint.MidLow:
						rdMidLow.Checked=true;
						break;
					case CenterPoint.MidHigh:
						rdMidHigh.Checked=true;
						break;
				}

				startColour.Color = start;
				endColour.Color = end;

				// Segment colours
				segmentColors.Populate(workbookSet,_gradient.SegmentColors,ChartBuilder.GradientPalettes);


				switch (_gradient.GradientType)
				{
					case ColorGradient.GradientTypes.Segmented:
						rdSegments.Checked=true;
						break;
					case ColorGradient.GradientTypes.Banded:
						rdBands.Checked=true;
						break;
					default:
						rdSmooth.Checked=true;
						break;
				}

				colourBandPicker1.Setup(_gradient);

				UpdateGroupEnabledness();

			}
			finally
			{
				_inSetup=false;
			}
			DrawGradient();
		}

		void DrawGradient()
		{
			if (_inSetup)
				return;
			ColorGradient gradient = new ColorGradient();
			SetupGradient(gradient);

			if (pictureBox1.Image != null)
			{
				pictureBox1.Image.Dispose();
				pictureBox1.Image=null;
			}



			pictureBox1.Image = ColorGenerator.DrawGradient(gradient, pictureBox1.Size);
		}

		private void SetupGradient(ColorGradient grad)
		{
			grad.SegmentColors.Clear();
			grad.BandValues.Clear();

			// For consistancy, store these settings
			if (rdSegments.Checked)
			{
				grad.GradientType = ColorGradient.GradientTypes.Segmented;
				if (segmentColors.SelectedColors!=null)
					grad.SegmentColors.AddRange(segmentColors.SelectedColors);
			}
			else if (rdBands.Checked)
			{
				grad.GradientType=ColorGradient.GradientTypes.Banded;
				colourBandPicker1.Update(grad);
			}
			else
			{
				grad.GradientType = ColorGradient.GradientTypes.Smooth;
				ColorSystem cs = (cboColorSystem.SelectedIndex == 0) ? ColorSystem.HSV : ColorSystem.RGB;

				grad.StartColor = start;
				grad.EndColor = end;
				grad.ColorSystem = cs;
				grad.Center = GetCenter();
			}
		}

		private CenterPoint GetCenter()
		{
			if (rdLow.Checked)
				return CenterPoint.Low;
			else if (rdMidLow.Checked)
				return CenterPoint.MidLow;
			else if (rdMiddle.Checked)
				return CenterPoint.Middle;
			else if (rdMidHigh.Checked)
				return CenterPoint.MidHigh;
			else if (rdHigh.Checked)
				return CenterPoint.High;
			else return CenterPoint.Middle;
		}

		Color start
		{
			get;set;
		}


		Color end
		{
			get;set;
		}

		private void segmentColors_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			DrawGradient();
		}

		private void cboColorSystem_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			DrawGradient();
		}

	
		private void UpdateGroupEnabledness(object sender, System.EventArgs e)
		{
			UpdateGroupEnabledness();
		}

		private void UpdateGroupEnabledness()
		{
			if (rdSmooth.Checked)
			{
				grpSmoothControls.Enabled=true;
				grpSegmentControls.Enabled=false;
				grpBandsControls.Enabled=false;

			}
			else if (rdSegments.Checked)
			{
				grpSmoothControls.Enabled=false;
				grpSegmentControls.Enabled=true;	
				grpBandsControls.Enabled=false;
			}
			else if (rdBands.Enabled)
			{
				grpSmoothControls.Enabled=false;
				grpSegmentControls.Enabled=false;
				grpBandsControls.Enabled=true;
			}
			DrawGradient();

		}

		private void rdCenter_CheckedChanged(object sender, System.EventArgs e)
		{
			DrawGradient();
		}

		private void swap_Click(object sender, System.EventArgs e)
		{
			Color tmp = start;
			start = end;
			end = tmp;


			startColour.Color=start;
			endColour.Color=end;

			DrawGradient();
		}

		private void ok_Click(object sender, System.EventArgs e)
		{
			SetupGradient(_gradient);
		}

		private void startColour_ColorChanged(object sender, System.EventArgs e)
		{
			start = startColour.Color;
			DrawGradient();
		}

		private void endColour_ColorChanged(object sender, System.EventArgs e)
		{
			end = endColour.Color;
			DrawGradient();	
		}

		protected override Version FormDesignChangeVersion
		{
			get
			{
				return new Version(7,1);
			}
		}		

		private void colourBandPicker1_BandColoursChanged(object sender, EventArgs e)
		{
			DrawGradient();
		}
		#region Windows Form Designer generated code
		
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void InitializeComponent()
		{
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.cancel = new System.Windows.Forms.Button();
			this.cboColorSystem = new System.Windows.Forms.ComboBox();
			this.ok = new System.Windows.Forms.Button();
			this.rdLow = new System.Windows.Forms.RadioButton();
			this.rdMidLow = new System.Windows.Forms.RadioButton();
			this.rdMiddle = new System.Windows.Forms.RadioButton();
			this.rdMidHigh = new System.Windows.Forms.RadioButton();
			this.rdHigh = new System.Windows.Forms.RadioButton();
			this.label1 = new System.Windows.Forms.Label();
			this.swap = new System.Windows.Forms.Button();
			this.startColour = new TalmeVio.Excel.UserInterface.Controls.ColorPickerDDLB();
			this.endColour = new TalmeVio.Excel.UserInterface.Controls.ColorPickerDDLB();
			this.grpSmoothControls = new System.Windows.Forms.GroupBox();
			this.rdSmooth = new System.Windows.Forms.RadioButton();
			this.segmentColors = new TalmeVio.Excel.UserInterface.Controls.ColourPicker.ColorListDropdownWithCustomise();
			this.rdSegments = new System.Windows.Forms.RadioButton();
			this.grpSegmentControls = new System.Windows.Forms.GroupBox();
			this.grpBandsControls = new System.Windows.Forms.GroupBox();
			this.colourBandPicker1 = new TalmeVio.Excel.UserInterface.Controls.ColourPicker.ColourBandPicker();
			this.rdBands = new System.Windows.Forms.RadioButton();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.grpSmoothControls.SuspendLayout();
			this.grpSegmentControls.SuspendLayout();
			this.grpBandsControls.SuspendLayout();
			this.SuspendLayout();
			// 
			// butBaseHelp
			// 
			this.butBaseHelp.Location = new System.Drawing.Point(3, 356);
			// 
			// pictureBox1
			// 
			this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.pictureBox1.Location = new System.Drawing.Point(40, 306);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(424, 30);
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			// 
			// cancel
			// 
			this.cancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.cancel.Location = new System.Drawing.Point(404, 348);
			this.cancel.Name = "cancel";
			this.cancel.Size = new System.Drawing.Size(75, 23);
			this.cancel.TabIndex = 5;
			this.cancel.Text = "Cancel";
			this.cancel.UseVisualStyleBackColor = true;
			// 
			// cboColorSystem
			// 
			this.cboColorSystem.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cboColorSystem.FormattingEnabled = true;
			this.cboColorSystem.Items.AddRange(new object[] {
            "HSV",
            "RGB"});
			this.cboColorSystem.Location = new System.Drawing.Point(28, 19);
			this.cboColorSystem.Name = "cboColorSystem";
			this.cboColorSystem.Size = new System.Drawing.Size(121, 21);
			this.cboColorSystem.TabIndex = 0;
			this.cboColorSystem.SelectedIndexChanged += new System.EventHandler(this.cboColorSystem_SelectedIndexChanged);
			// 
			// ok
			// 
			this.ok.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.ok.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.ok.Location = new System.Drawing.Point(323, 348);
			this.ok.Name = "ok";
			this.ok.Size = new System.Drawing.Size(75, 23);
			this.ok.TabIndex = 4;
			this.ok.Text = "OK";
			this.ok.UseVisualStyleBackColor = true;
			this.ok.Click += new System.EventHandler(this.ok_Click);
			// 
			// rdLow
			// 
			this.rdLow.AutoSize = true;
			this.rdLow.Location = new System.Drawing.Point(180, 54);
			this.rdLow.Name = "rdLow";
			this.rdLow.Size = new System.Drawing.Size(14, 13);
			this.rdLow.TabIndex = 5;
			this.rdLow.TabStop = true;
			this.rdLow.UseVisualStyleBackColor = true;
			this.rdLow.CheckedChanged += new System.EventHandler(this.rdCenter_CheckedChanged);
			// 
			// rdMidLow
			// 
			this.rdMidLow.AutoSize = true;
			this.rdMidLow.Location = new System.Drawing.Point(243, 54);
			this.rdMidLow.Name = "rdMidLow";
			this.rdMidLow.Size = new System.Drawing.Size(14, 13);
			this.rdMidLow.TabIndex = 6;
			this.rdMidLow.TabStop = true;
			this.rdMidLow.UseVisualStyleBackColor = true;
			this.rdMidLow.CheckedChanged += new System.EventHandler(this.rdCenter_CheckedChanged);
			// 
			// rdMiddle
			// 
			this.rdMiddle.AutoSize = true;
			this.rdMiddle.Location = new System.Drawing.Point(306, 54);
			this.rdMiddle.Name = "rdMiddle";
			this.rdMiddle.Size = new System.Drawing.Size(14, 13);
			this.rdMiddle.TabIndex = 7;
			this.rdMiddle.TabStop = true;
			this.rdMiddle.UseVisualStyleBackColor = true;
			this.rdMiddle.CheckedChanged += new System.EventHandler(this.rdCenter_CheckedChanged);
			// 
			// rdMidHigh
			// 
			this.rdMidHigh.AutoSize = true;
			this.rdMidHigh.Location = new System.Drawing.Point(369, 54);
			this.rdMidHigh.Name = "rdMidHigh";
			this.rdMidHigh.Size = new System.Drawing.Size(14, 13);
			this.rdMidHigh.TabIndex = 8;
			this.rdMidHigh.TabStop = true;
			this.rdMidHigh.UseVisualStyleBackColor = true;
			this.rdMidHigh.CheckedChanged += new System.EventHandler(this.rdCenter_CheckedChanged);
			// 
			// rdHigh
			// 
			this.rdHigh.AutoSize = true;
			this.rdHigh.Location = new System.Drawing.Point(432, 51);
			this.rdHigh.Name = "rdHigh";
			this.rdHigh.Size = new System.Drawing.Size(14, 13);
			this.rdHigh.TabIndex = 9;
			this.rdHigh.TabStop = true;
			this.rdHigh.UseVisualStyleBackColor = true;
			this.rdHigh.CheckedChanged += new System.EventHandler(this.rdCenter_CheckedChanged);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(25, 54);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(38, 13);
			this.label1.TabIndex = 4;
			this.label1.Text = "Center";
			// 
			// swap
			// 
			this.swap.Location = new System.Drawing.Point(279, 17);
			this.swap.Name = "swap";
			this.swap.Size = new System.Drawing.Size(68, 23);
			this.swap.TabIndex = 2;
			this.swap.Text = "<----->";
			this.swap.UseVisualStyleBackColor = true;
			this.swap.Click += new System.EventHandler(this.swap_Click);
			// 
			// startColour
			// 
			this.startColour.Color = System.Drawing.Color.Empty;
			this.startColour.DropDownHeight = 159;
			this.startColour.FormattingEnabled = true;
			this.startColour.IntegralHeight = false;
			this.startColour.Location = new System.Drawing.Point(174, 19);
			this.startColour.Name = "startColour";
			this.startColour.Size = new System.Drawing.Size(50, 21);
			this.startColour.TabIndex = 1;
			this.startColour.ColorChanged += new System.EventHandler(this.startColour_ColorChanged);
			// 
			// endColour
			// 
			this.endColour.Color = System.Drawing.Color.Empty;
			this.endColour.DropDownHeight = 159;
			this.endColour.FormattingEnabled = true;
			this.endColour.IntegralHeight = false;
			this.endColour.Location = new System.Drawing.Point(402, 19);
			this.endColour.Name = "endColour";
			this.endColour.Size = new System.Drawing.Size(50, 21);
			this.endColour.TabIndex = 3;
			this.endColour.ColorChanged += new System.EventHandler(this.endColour_ColorChanged);
			// 
			// grpSmoothControls
			// 
			this.grpSmoothControls.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.grpSmoothControls.Controls.Add(this.cboColorSystem);
			this.grpSmoothControls.Controls.Add(this.endColour);
			this.grpSmoothControls.Controls.Add(this.rdMidLow);
			this.grpSmoothControls.Controls.Add(this.rdMiddle);
			this.grpSmoothControls.Controls.Add(this.startColour);
			this.grpSmoothControls.Controls.Add(this.rdLow);
			this.grpSmoothControls.Controls.Add(this.rdMidHigh);
			this.grpSmoothControls.Controls.Add(this.swap);
			this.grpSmoothControls.Controls.Add(this.rdHigh);
			this.grpSmoothControls.Controls.Add(this.label1);
			this.grpSmoothControls.Location = new System.Drawing.Point(12, 12);
			this.grpSmoothControls.Name = "grpSmoothControls";
			this.grpSmoothControls.Size = new System.Drawing.Size(467, 73);
			this.grpSmoothControls.TabIndex = 1;
			this.grpSmoothControls.TabStop = false;
			// 
			// rdSmooth
			// 
			this.rdSmooth.AutoSize = true;
			this.rdSmooth.Checked = true;
			this.rdSmooth.Location = new System.Drawing.Point(23, 11);
			this.rdSmooth.Name = "rdSmooth";
			this.rdSmooth.Size = new System.Drawing.Size(61, 17);
			this.rdSmooth.TabIndex = 0;
			this.rdSmooth.TabStop = true;
			this.rdSmooth.Text = "Smooth";
			this.rdSmooth.UseVisualStyleBackColor = true;
			this.rdSmooth.CheckedChanged += new System.EventHandler(this.UpdateGroupEnabledness);
			// 
			// segmentColors
			// 
			this.segmentColors.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.segmentColors.Location = new System.Drawing.Point(28, 23);
			this.segmentColors.Name = "segmentColors";
			this.segmentColors.Size = new System.Drawing.Size(424, 21);
			this.segmentColors.TabIndex = 0;
			this.segmentColors.SelectedIndexChanged += new System.EventHandler(this.segmentColors_SelectedIndexChanged);
			// 
			// rdSegments
			// 
			this.rdSegments.AutoSize = true;
			this.rdSegments.Location = new System.Drawing.Point(23, 90);
			this.rdSegments.Name = "rdSegments";
			this.rdSegments.Size = new System.Drawing.Size(72, 17);
			this.rdSegments.TabIndex = 2;
			this.rdSegments.Text = "Segments";
			this.rdSegments.UseVisualStyleBackColor = true;
			this.rdSegments.CheckedChanged += new System.EventHandler(this.UpdateGroupEnabledness);
			// 
			// grpSegmentControls
			// 
			this.grpSegmentControls.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.grpSegmentControls.Controls.Add(this.segmentColors);
			this.grpSegmentControls.Location = new System.Drawing.Point(12, 91);
			this.grpSegmentControls.Name = "grpSegmentControls";
			this.grpSegmentControls.Size = new System.Drawing.Size(467, 64);
			this.grpSegmentControls.TabIndex = 3;
			this.grpSegmentControls.TabStop = false;
			// 
			// grpBandsControls
			// 
			this.grpBandsControls.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.grpBandsControls.Controls.Add(this.colourBandPicker1);
			this.grpBandsControls.Location = new System.Drawing.Point(12, 161);
			this.grpBandsControls.Name = "grpBandsControls";
			this.grpBandsControls.Size = new System.Drawing.Size(467, 139);
			this.grpBandsControls.TabIndex = 100000;
			this.grpBandsControls.TabStop = false;
			// 
			// colourBandPicker1
			// 
			this.colourBandPicker1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.colourBandPicker1.Location = new System.Drawing.Point(11, 23);
			this.colourBandPicker1.Name = "colourBandPicker1";
			this.colourBandPicker1.Size = new System.Drawing.Size(450, 109);
			this.colourBandPicker1.TabIndex = 100002;
			this.colourBandPicker1.BandColoursChanged += new System.EventHandler(this.colourBandPicker1_BandColoursChanged);
			// 
			// rdBands
			// 
			this.rdBands.AutoSize = true;
			this.rdBands.Location = new System.Drawing.Point(23, 159);
			this.rdBands.Name = "rdBands";
			this.rdBands.Size = new System.Drawing.Size(55, 17);
			this.rdBands.TabIndex = 100001;
			this.rdBands.TabStop = true;
			this.rdBands.Text = "Bands";
			this.rdBands.UseVisualStyleBackColor = true;
			this.rdBands.CheckedChanged += new System.EventHandler(this.UpdateGroupEnabledness);
			// 
			// GradientPickerForm
			// 
			this.AcceptButton = this.ok;
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.cancel;
			this.ClientSize = new System.Drawing.Size(491, 383);
			this.Controls.Add(this.rdBands);
			this.Controls.Add(this.grpBandsControls);
			this.Controls.Add(this.rdSmooth);
			this.Controls.Add(this.rdSegments);
			this.Controls.Add(this.grpSegmentControls);
			this.Controls.Add(this.ok);
			this.Controls.Add(this.cancel);
			this.Controls.Add(this.grpSmoothControls);
			this.Controls.Add(this.pictureBox1);
			this.Name = "GradientPickerForm";
			this.Text = "GradientPickerForm";
			this.Controls.SetChildIndex(this.pictureBox1, 0);
			this.Controls.SetChildIndex(this.grpSmoothControls, 0);
			this.Controls.SetChildIndex(this.cancel, 0);
			this.Controls.SetChildIndex(this.ok, 0);
			this.Controls.SetChildIndex(this.grpSegmentControls, 0);
			this.Controls.SetChildIndex(this.butBaseHelp, 0);
			this.Controls.SetChildIndex(this.rdSegments, 0);
			this.Controls.SetChildIndex(this.rdSmooth, 0);
			this.Controls.SetChildIndex(this.grpBandsControls, 0);
			this.Controls.SetChildIndex(this.rdBands, 0);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.grpSmoothControls.ResumeLayout(false);
			this.grpSmoothControls.PerformLayout();
			this.grpSegmentControls.ResumeLayout(false);
			this.grpBandsControls.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
#endif
