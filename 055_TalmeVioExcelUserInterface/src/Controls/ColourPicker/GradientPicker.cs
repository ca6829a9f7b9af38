/*
 * Shows a gradient as an image in a picture box beside a "..." button that opens
 * GradientPickerForm for editing. Assigning Gradient, resizing and enabling or disabling all
 * repaint the preview; a null gradient or a disabled control shows a plain light box instead.
 * After the form returns OK the preview is repainted and AfterSelect then DataChanged are raised.
 * Init should be called first so the form receives the workbook set.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using TalmeVio.Excel.Model;
using TalmeVio.Excel.UserInterface.Forms;
using TalmeVio.Model;
using TalmeVio.View;
using TalmeVio.ViewModel.HostedControls;
using WorkbookSet = TalmeVio.Excel.Model.WorkbookSet;

namespace TalmeVio.Excel.UserInterface.Controls.ColourPicker
{
    public partial class GradientPicker : UserControl, IGradientPicker, IHostedControl
    {
        private WorkbookSet _workbookSet;
        private ColorGradient _gradient;

        public GradientPicker()
        {
            InitializeComponent();
        }

        public void Init(TalmeVio.Model.WorkbookSet wbs)
        {
            // Cast through object, so the argument must actually be the Excel WorkbookSet type or
            // the cast throws InvalidCastException.
            _workbookSet = (WorkbookSet)(object)wbs;
        }

        public ColorGradient Gradient
        {
            get { return _gradient; }
            set
            {
                _gradient = value;

                DrawGradient();
            }
        }

        public bool IsHosted { get; set; }

        private void DrawGradient()
        { 
            if (picGradient.Image != null)
            {
                // The previous bitmap is disposed before a new one is assigned, so repeated
                // redraws on resize do not pile up images.
                picGradient.Image.Dispose();
                picGradient.Image = null;
            }

            // A zero width or height skips drawing, since a bitmap needs positive dimensions; the
            // box is then left without an image.
            if (picGradient.Size.Width > 0 && picGradient.Size.Height > 0)
            {
                if (Gradient != null && Enabled)
                {
                    picGradient.Image = ColorGenerator.DrawGradient(Gradient, picGradient.Size);
                }
                else
                {
                    // Just fill out with a box for unset or disabled.
                    Rectangle rect = new Rectangle(new Point(0, 0), picGradient.Size);
                    Bitmap fillBitmap = new Bitmap(rect.Width, rect.Height);
                    using (Graphics graphics = Graphics.FromImage(fillBitmap))
                    {
                        using (SolidBrush brush = new SolidBrush(SystemColors.ControlLight))
                        {
                            graphics.FillRectangle(brush, rect);
                        }
                    }
                    picGradient.Image = fillBitmap;
                }
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            DrawGradient();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            // Redrawn before the base call so EnabledChanged handlers already see the updated
            // preview.
            DrawGradient();
            base.OnEnabledChanged(e);
        }

        private void btnGradient_Click(object sender, EventArgs e)
        {
            using (GradientPickerForm g = new GradientPickerForm())
            {
                g.Initialise(_workbookSet, Gradient);
                if (g.ShowDialog(this.ParentForm) == DialogResult.OK)
                {
                    // The form was given the same Gradient reference and the property is not
                    // reassigned, so the repaint reflects that object's current state.
                    DrawGradient();
                    OnAfterSelect();
                    OnDataChanged();
                }
            }
        }

        private void OnDataChanged()
        {
            // Carries a null payload rather than the changed values.
            DataChanged?.Invoke(this, new EventArgs<object[]>(null));
        }


        public event EventHandler AfterSelect;
        public event EventHandler<EventArgs<object[]>> DataChanged;

        protected void OnAfterSelect()
        {
            EventHandler handler = AfterSelect;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
       
    }
}
