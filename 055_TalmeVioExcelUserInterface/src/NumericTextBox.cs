/*
 * The key, validation and value-reading logic all live in NumericTextBoxValidator, and this box
 * only passes itself to it. Setting any of the three typed values writes the value's ToString()
 * into Text, so a null clears the box, because a nullable with no value gives an empty string.
 */
namespace TalmeVio.Excel.UserInterface
{
    using System.ComponentModel;
    using System.Windows.Forms;

    /// <summary>
    /// A text box that lets only numbers through (whole numbers when IntegersOnly is set); the TextBox
    /// counterpart of NumericToolStripTextBox, checked by the same NumericTextBoxValidator.
    /// </summary>
    public class NumericTextBox : TextBox, INumericTextBox
    {
        public NumericTextBox()
        {
            TextAlign = HorizontalAlignment.Right;
        }

        [DefaultValue(false)]
        public bool IntegersOnly { get; set; }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // The validator sees the key before base.OnKeyPress raises KeyPress, so it acts ahead
            // of any KeyPress subscriber.
            NumericTextBoxValidator.OnKeyPress(this, e);
            base.OnKeyPress(e);
        }

        protected override void OnValidating(CancelEventArgs e)
        {
            base.OnValidating(e);
            // The base call raises Validating first, so the validator acts on the same event args
            // after subscribers have run.
            NumericTextBoxValidator.OnValidating(this, e);
        }

        public decimal? ValueDecimal
        {
            get { return NumericTextBoxValidator.GetValueDecimal(this); }
            // ToString uses the current culture, so the text it writes matches the user's number
            // format.
            set { this.Text = value.ToString(); }
        }

        public double? ValueDouble
        {
            get { return NumericTextBoxValidator.GetValueDouble(this); }
            set { this.Text = value.ToString(); }
        }

        public int? ValueInteger
        {
            get { return NumericTextBoxValidator.GetValueInteger(this); }
            set { this.Text = value.ToString(); }
        }
    }
}
