// Stand-in for Xceed.Wpf.Toolkit's RichTextBox (a WPF RichTextBox whose Text is read and written through a text
// formatter), its RtfFormatter and PlainTextFormatter, and the PropertyGrid's ITypeEditor and PropertyItem.
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.PropertyGrid")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit.PropertyGrid.Editors")]

namespace Xceed.Wpf.Toolkit
{
	/// <summary>
	/// The stub's RtfFormatter decodes the saved RTF bytes as UTF-8, whereas the Xceed toolkit's
	/// RtfFormatter decodes them with the system default encoding.
	/// </summary>
	public interface ITextFormatter
	{
		string GetText(FlowDocument document);
		void SetText(FlowDocument document, string text);
	}

	/// <summary>Reads and writes the document's content in a WPF data format (RTF, plain text…).</summary>
	public abstract class DataFormatTextFormatter : ITextFormatter
	{
		readonly string _format;
		protected DataFormatTextFormatter(string format) { _format = format; }

		public string GetText(FlowDocument document)
		{
			var range = new TextRange(document.ContentStart, document.ContentEnd);
			using (var ms = new MemoryStream())
			{
				range.Save(ms, _format);
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}

		public void SetText(FlowDocument document, string text)
		{
			var range = new TextRange(document.ContentStart, document.ContentEnd);
			if (string.IsNullOrEmpty(text)) { range.Text = ""; return; }
			using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(text)))
				range.Load(ms, _format);
		}
	}

	public class RtfFormatter : DataFormatTextFormatter { public RtfFormatter() : base(DataFormats.Rtf) { } }

	public class PlainTextFormatter : DataFormatTextFormatter { public PlainTextFormatter() : base(DataFormats.Text) { } }

	public class RichTextBox : System.Windows.Controls.RichTextBox
	{
		bool _updating;

		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(RichTextBox),
			new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTextPropertyChanged));

		public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }

		public ITextFormatter TextFormatter { get; set; } = new RtfFormatter();

		static void OnTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var box = (RichTextBox)d;
			if (box._updating)
				return;
			box._updating = true;
			try { box.TextFormatter.SetText(box.Document, (string)e.NewValue); }
			finally { box._updating = false; }
		}

		protected override void OnTextChanged(System.Windows.Controls.TextChangedEventArgs e)
		{
			base.OnTextChanged(e);
			if (_updating)
				return;
			_updating = true;
			try { SetCurrentValue(TextProperty, TextFormatter.GetText(Document)); }
			finally { _updating = false; }
		}

		public void Clear()
		{
			Document.Blocks.Clear();
		}
	}
}

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
	/// <summary>One property shown in the grid: the object and property edited, and its value.</summary>
	public class PropertyItem : System.Windows.Controls.Control
	{
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(object), typeof(PropertyItem),
			new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public object Value { get { return GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
		/// <summary>
		/// IsReadOnly is a plain CLR property in this stub, whereas the toolkit's PropertyItem
		/// declares it as a dependency property, so XAML cannot bind or style it here.
		/// </summary>
		public bool IsReadOnly { get; set; }
	}
}

namespace Xceed.Wpf.Toolkit.PropertyGrid.Editors
{
	public interface ITypeEditor
	{
		FrameworkElement ResolveEditor(PropertyItem propertyItem);
	}
}
