/*
 * Adapts a WPF Run to the model's Run by translating each text and formatting property to its WPF
 * counterpart on the wrapped inline, so changes appear in the live document at once. Font size
 * goes through the DUIToPoints and PointsToDUI extensions, and colours go through
 * Document.GetColor.
 */
using System;
using System.Linq;

namespace TalmeVio.Excel.UserInterface.Wpf.Forms.AnnotatedViewports.Document
{
    public class Run : TalmeVio.Model.Document.Run
    {
        private System.Windows.Documents.Run _run;

        public Run(System.Windows.Documents.Run run)
        {
            _run = run;
        }


        public override string Text
        { 
            get
            {
                return _run.Text;
            }
            set
            {
                _run.Text = value;
            }
        }

        public override string FontName
        {
            get
            {
                return _run.FontFamily.ToString();
            }
            set
            {
                _run.FontFamily = new System.Windows.Media.FontFamily(value);
            }
        }

        public override double FontSize
        {
            get
            {
                // WPF stores FontSize in device-independent pixels (1/96 inch). The extension
                // converts it for the model, and the setter converts back.
                return _run.FontSize.DUIToPoints();
            }
            set
            {
                _run.FontSize = value.PointsToDUI();
            }
        }

        public override bool Bold
        {
            get
            {
                // Only the exact Bold weight reads as true, so SemiBold or Black read false.
                // Setting false writes Normal, which also replaces those other weights.
                return _run.FontWeight == System.Windows.FontWeights.Bold;
            }
            set
            {
                _run.FontWeight = value ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
            }
        }

        public override bool Italic
        {
            get
            {
                // Only Italic counts, so Oblique reads false. Setting false writes Normal.
                return System.Windows.FontStyles.Italic.Equals(_run.FontStyle);
            }
            set
            {
                _run.FontStyle = value ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
            }
        }

        public override System.Drawing.Color ForeColor
        {
            get
            {
                // A null or non-solid foreground, such as a gradient, reads as Color.Empty. The
                // setter always installs a new solid brush.
                var b = _run.Foreground as System.Windows.Media.SolidColorBrush;
                if (b != null)
                {
                    return Document.GetColor(b.Color);
                }
                return System.Drawing.Color.Empty;
            }
            set
            {
                _run.Foreground = new System.Windows.Media.SolidColorBrush(Document.GetColor(value));
            }
        }

        public override bool Underlined
        {
            get
            {
                // True when any decoration on the run matches one in WPF's standard Underline
                // collection.
                return _run.TextDecorations.Any(td => System.Windows.TextDecorations.Underline.Contains(td));
            }
            set
            {
                if (value)
                {
                    // Replaces the whole decoration collection, so a run that is struck through
                    // loses its strikethrough when Underlined is set true.
                    _run.TextDecorations = System.Windows.TextDecorations.Underline;
                }
                else if (this.Underlined)
                {
                    System.Windows.TextDecorationCollection decs;
                    // TryRemove returns a new collection without the underline entries. That
                    // collection is assigned back, which keeps any other decorations.
                    if (_run.TextDecorations.TryRemove(System.Windows.TextDecorations.Underline, out decs))
                    {
                        _run.TextDecorations = decs;
                    }
                }
            }
        }

        public override bool Strikethrough
        {
            get
            {
                return _run.TextDecorations.Any(td => System.Windows.TextDecorations.Strikethrough.Contains(td));
            }
            set
            {
                if (value)
                {
                    // Replaces all decorations, so setting this true removes an existing
                    // underline.
                    _run.TextDecorations = System.Windows.TextDecorations.Strikethrough;
                }
                else if (this.Strikethrough)
                {
                    System.Windows.TextDecorationCollection decs;
                    // Removes only the strikethrough entries and keeps the rest, such as an
                    // underline.
                    if (_run.TextDecorations.TryRemove(System.Windows.TextDecorations.Strikethrough, out decs))
                    {
                        _run.TextDecorations = decs;
                    }
                }
            }
        }

        public override bool Superscript
        {
            get
            {
                return _run.Typography.Variants == System.Windows.FontVariants.Superscript;
            }
            set
            {
                // Setting false writes Normal, which also clears any other variant such as
                // Subscript. The getter is true only for exactly Superscript.
                _run.Typography.Variants = value ? System.Windows.FontVariants.Superscript : System.Windows.FontVariants.Normal;
            }
        }
    }
}
