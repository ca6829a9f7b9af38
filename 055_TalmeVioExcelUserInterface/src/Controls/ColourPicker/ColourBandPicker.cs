/*
 * Edits a banded colour gradient: a count spinner sets how many colours there are, and one colour
 * picker per colour is laid out in a row, with a number box between each neighbouring pair for the
 * boundary value. Setup loads a gradient's colours and band values as defaults and lays out the
 * controls; changing the count rebuilds the row from the values currently shown; Update writes the
 * shown values back into a gradient. Init must come before Setup, because each colour picker is
 * initialised with the stored workbook set. The inSetup flag stops the spinner handler from acting
 * while values are set in code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TalmeVio.Excel.Model;
using TalmeVio.Extensions;
using TalmeVio.Model;
using System.Linq;
using TalmeVio.Resources;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.ColourPicker
{
    public partial class ColourBandPicker : UserControl
    {
        private WorkbookSet _wbs;

        /// <summary>
        /// Values used to seed newly created pickers; entries beyond the current picker count are
        /// kept so that shrinking and then growing the count restores them.
        /// </summary>
        private List<Color> defaultColours;
        private List<double> defaultBands;

        /// <summary>
        /// Controls created by the last LayoutControls, in left-to-right order; NumberPickers holds
        /// one fewer entry than ColourPickers.
        /// </summary>
        private List<ColorPickerDDLB> ColourPickers;
        private List<NumericUpDown> NumberPickers;

        /// <summary>
        /// Is currently being setup - don't trigger events
        /// </summary>
        private bool inSetup = false;

        public ColourBandPicker()
        {
            InitializeComponent();
        }

        public void Init(WorkbookSet wbs)
        {
            _wbs = wbs;
        }

        /// <summary>
        /// Looks at a colour gradient and layout colour pickers to correspond
        /// </summary>
        public void Setup(ColorGradient gradient)
        {
            try
            {
                inSetup = true;

                // Setting the spinner raises ValueChanged, whose handler returns early because
                // inSetup is true; the count is kept at or above the spinner's minimum of 2 even
                // for a gradient with fewer colours.
                numericUpDown1.Value = Math.Max(numericUpDown1.Minimum, gradient.SegmentColors.Count);
                defaultColours = new List<Color>();
                defaultBands = new List<double>();
                defaultColours.AddRange(gradient.SegmentColors);
                // Band values are stored as plain doubles taken from each entry's Value.
                defaultBands.AddRange(gradient.BandValues.Select(d => d.Value));
                LayoutControls();
            }
            finally
            {
                inSetup = false;
            }
        }

        private void numericUpDown1_ValueChanged(object sender, EventArgs e)
        {
            if (inSetup)
                return;

            try
            {
                inSetup = true;

                // Store current defaults
                List<Color> colours = defaultColours;
                List<double> bands = defaultBands;

                // Example: defaults hold five colours and the count drops to 3, so the five shown
                // values are stored; raising it to 4 later reads three pickers and pads with the
                // stored fourth and fifth, so the fourth picker gets its earlier colour back.
                defaultColours = new List<Color>();
                defaultBands = new List<double>();
                // Read from the old pickers before LayoutControls replaces them.
                defaultColours.AddRange(ColourPickers.Select(c => c.Color));
                defaultBands.AddRange(NumberPickers.Select(n => (double)n.Value));

                // Give replacements if shrank.
                if (defaultColours.Count < colours.Count)
                    defaultColours.AddRange(colours.Skip(defaultColours.Count));

                if (defaultBands.Count < bands.Count)
                    defaultBands.AddRange(bands.Skip(defaultBands.Count));

                LayoutControls();

                // Raised after the new controls exist, so a handler calling Update sees the new
                // count.
                OnBandColoursChanged();
            }
            finally
            {
                inSetup = false;
            }
        }

        /// <summary>
        /// Re-display the pickers in the current state
        /// </summary>
        private void LayoutControls()
        {
            try
            {
                panel1.SuspendLayout();

                panel1.Controls.Clear();
                ColourPickers = new List<ColorPickerDDLB>();
                NumberPickers = new List<NumericUpDown>();

                // Assume values for drawing out pickers
                int margin = 6;
                Size colorPickerSize = new Size(120, 20);
                Size numberPickerSize = new Size(80, 20);

                // Locations for a column along the left side of the display
                Point nextColorPickerPoint = new Point();
                // Number boxes sit 25 pixels lower and centre on the 6-pixel gap between
                // neighbouring colour pickers: with a column step of 126, colour pickers start at
                // x = 0, 126, 252 and number boxes at x = 86 and 212.
                Point nextNumberPickerPoint = new Point(colorPickerSize.Width + margin - numberPickerSize.Width / 2, 25);
                int ColourAndNumberOffset = colorPickerSize.Width + margin;

                for (int i = 0; i < numericUpDown1.Value; i++)
                {
                    // Create controls
                    ColorPickerDDLB colourCombo = CreateColourPicker(i < defaultColours.Count ? defaultColours[i] : (Color?)null);
                    // The last colour gets no number box, so n colours give n − 1 band values.
                    NumericUpDown numberPicker = i >= numericUpDown1.Value - 1 ? null : CreateNumberPicker(i < defaultBands.Count ? defaultBands[i] : (double?)null);

                    // Setup location and size for colour combo
                    colourCombo.Size = colorPickerSize;
                    colourCombo.Location = nextColorPickerPoint;
                    // Each colour change is forwarded as BandColoursChanged; number box changes
                    // are not subscribed here.
                    colourCombo.ColorChanged += cp_ColorChanged;
                    panel1.Controls.Add(colourCombo);
                    ColourPickers.Add(colourCombo);

                    // Setup location and size for number picker
                    if (numberPicker != null)
                    {
                        numberPicker.Size = numberPickerSize;
                        numberPicker.Location = nextNumberPickerPoint;
                        panel1.Controls.Add(numberPicker);
                        NumberPickers.Add(numberPicker);
                    }

                    // Update locations
                    nextColorPickerPoint.Offset(ColourAndNumberOffset, 0);
                    nextNumberPickerPoint.Offset(ColourAndNumberOffset, 0);
                }

                // Add the labels
                Label labelLow = new Label();
                labelLow.AutoSize = false;
                labelLow.Text = TextResources.GetString("Low");
                labelLow.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                labelLow.Size = new Size(50, 20);
                // Both labels share the number-box row; NumberPickers[0] exists because the
                // spinner's minimum of 2 gives at least one box.
                labelLow.Location = new Point(ColourPickers[0].Left, NumberPickers[0].Top);

                Label labelHigh = new Label();
                labelHigh.AutoSize = false;
                labelHigh.Text = TextResources.GetString("High");
                labelHigh.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
                labelHigh.Size = new Size(50, 20);
                // Right-aligned to the last colour picker: with three colours the label starts at
                // 252 + 120 − 50 = 322.
                labelHigh.Location = new Point(ColourPickers[ColourPickers.Count - 1].Right - labelHigh.Width, NumberPickers[0].Top);

                panel1.Controls.Add(labelLow);
                panel1.Controls.Add(labelHigh);
            }
            finally
            {
                // Runs even if layout throws, so the panel is not left with layout suspended.
                panel1.ResumeLayout();
            }
        }

        private void cp_ColorChanged(object sender, EventArgs e)
        {
            OnBandColoursChanged();
        }

        public void Update(ColorGradient gradient)
        {
            // Both queries are deferred but read the picker controls, not the gradient, so
            // clearing the gradient's lists first does not change what they yield.
            var colours = ColourPickers.Select(c => c.Color);
            var bands = NumberPickers.Select(n => new DoubleVariable((double)n.Value));

            gradient.SegmentColors.Clear();
            gradient.BandValues.Clear();

            gradient.SegmentColors.AddRange(colours);
            gradient.BandValues.AddRange(bands);
        }

        private NumericUpDown CreateNumberPicker(double? initialVal)
        {
            NumericUpDown n = new NumericUpDown();
            n.Minimum = -10000000000;
            n.Maximum = 10000000000;
            n.DecimalPlaces = 2;
            // A missing band value starts at 0; the box accepts ±10,000,000,000 with two decimal
            // places.
            n.Value = initialVal == null ? 0 : (decimal)initialVal;
            return n;
        }

        private ColorPickerDDLB CreateColourPicker(Color? initialColour)
        {
            var cp = new ColorPickerDDLB();
            cp.Init(_wbs);
            // A missing colour starts as white.
            cp.Color = initialColour == null ? System.Drawing.Color.White : (Color)initialColour;
            return cp;
        }

        public bool ValidateBands()
        {
            // Returns false when any band after the first is smaller than the first band; equal
            // values pass.
            decimal LowestBand = NumberPickers[0].Value;
            foreach (var numF in NumberPickers.Skip(1))
            {
                if (numF.Value < LowestBand)
                    return false;
            }
            return true;
        }

        #region Events                
        public event EventHandler BandColoursChanged;
        protected void OnBandColoursChanged()
        {
            // The delegate is copied to a local before the null check, so the check and the call
            // use the same handler list.
            EventHandler handler = BandColoursChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }            
        }
        #endregion
    }
}
