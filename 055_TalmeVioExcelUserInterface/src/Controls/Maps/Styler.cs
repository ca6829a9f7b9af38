/*
 * Edits one map style entry: a visibility choice and a lightness level tied to an element type and
 * a feature type. Init loads a Style into the combo box and track bar, UpdateStyle and CreateStyle
 * write the controls back, and Reset returns to visibility on with both types "all". The lightness
 * track bar is disabled while visibility is off.
 */
using System;
using System.Windows.Forms;
using TalmeVio.Resources;
using static TalmeVio.Model.Map;

namespace TalmeVio.Excel.UserInterface.Controls.Maps
{
	public partial class Styler : UserControl
	{
		/// <summary>
		/// Combo box indexes that match the order in which the constructor adds the on, simplified
		/// and off items.
		/// </summary>
		const int ON = 0;
		const int SIMPLIFIED = 1;
		const int OFF = 2;
		
		
		public Styler()
		{
			InitializeComponent();

			visibility.Items.Clear();
			visibility.Items.Add(TextResources.GetString("on"));
			visibility.Items.Add(TextResources.GetString("simplified"));
			visibility.Items.Add(TextResources.GetString("off"));

			lightness.Value = 0;

			Reset();
		}

		public System.Drawing.Color TrackBarBackColor
		{
			get
			{
				return lightness.BackColor;
			}
			set
			{
				lightness.BackColor = value;
			}
		}

		public void Reset()
		{
			visibility.SelectedIndex = ON;
			ElementType = "all";
			FeatureType = "all";

			// Called directly because choosing an index that is already selected raises no
			// SelectedIndexChanged, which would leave the track bar's enabled state stale.
			UpdateControls();
		}

		[System.ComponentModel.DefaultValue("all")]
		public string ElementType
		{
			get;
			set;
		}

		[System.ComponentModel.DefaultValue("all")]
		public string FeatureType
		{
			get;
			set;
		}

		public void Init(Style style)
		{
			ElementType = style.ElementType;
			FeatureType = style.FeatureType;

			string temp;

			if (style.Stylers.TryGetValue("visibility", out temp))
			{
				switch (temp)
				{
					default:
					case "on":
						visibility.SelectedIndex = ON;
						break;
					case "simplified":
						visibility.SelectedIndex = SIMPLIFIED;
						break;
					case "off":
						visibility.SelectedIndex = OFF;
						break;
				}
			}
			else
			{
				visibility.SelectedIndex = ON;
			}

			if (style.Stylers.TryGetValue("lightness", out temp))
			{
				// Stored lightness is ten times the track bar position (0 to 9), and integer
				// division truncates, so "45" shows as 4 and is written back as "40". A quotient
				// outside 0 to 9 makes the TrackBar throw, and a non-numeric string makes
				// int.Parse throw.
				lightness.Value = int.Parse(temp, System.Globalization.CultureInfo.InvariantCulture) / 10;
			}
			else
			{
				lightness.Value = 0;
			}


			UpdateControls();
		}

		public Style CreateStyle()
		{
			Style style = new Style();

			style.ElementType = ElementType;
			style.FeatureType = FeatureType;


			UpdateStyle(style);

			return style;
		}

		public void UpdateStyle(Style style)
		{
			style.ElementType = ElementType;
			style.FeatureType = FeatureType;

			// A SelectedIndex of -1, or any other index not listed, is written as on.
			switch (visibility.SelectedIndex)
			{
				default:
				case ON:
					style.Stylers["visibility"] = "on";
					break;
				case SIMPLIFIED:
					style.Stylers["visibility"] = "simplified";
					break;
				case OFF:
					style.Stylers["visibility"] = "off";
					break;
			}

			style.Stylers["lightness"] = (lightness.Value * 10).ToString(System.Globalization.CultureInfo.InvariantCulture);
		}


		#region EventHandlers 
		void UpdateControls()
		{
			lightness.Enabled = visibility.SelectedIndex != OFF;
		}

		void visibility_SelectedIndexChanged(object sender, EventArgs e)
		{
			UpdateControls();
		}
		#endregion
	}
}
