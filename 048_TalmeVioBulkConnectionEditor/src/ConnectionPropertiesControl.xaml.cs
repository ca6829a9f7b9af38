/*
 * Serves as a property-grid editor for a string-to-string connection properties collection: the
 * grid calls ResolveEditor, which binds this control's ConnectionProperties to the edited item's
 * Value and hands the control back as the editor.
 */
using System.Windows;
using System.Windows.Data;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using TalmeVio.ViewModel.BaseClasses;

namespace TalmeVio.BulkConnectionEditor
{
	public partial class ConnectionPropertiesControl : ITypeEditor
	{
		public static readonly DependencyProperty ConnectionPropertiesProperty = DependencyProperty.Register("ConnectionProperties", typeof(SyncedDictionaryCollection<string, string>), typeof(ConnectionPropertiesControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public ConnectionPropertiesControl()
		{
			InitializeComponent();
		}

		public SyncedDictionaryCollection<string, string>? ConnectionProperties
		{
			get => (SyncedDictionaryCollection<string, string>)GetValue(ConnectionPropertiesProperty);
			set => SetValue(ConnectionPropertiesProperty, value);
		}

		public FrameworkElement ResolveEditor(Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem)
		{
			var binding = new Binding("ConnectionProperties");
			binding.Source = propertyItem;
			binding.Path = new PropertyPath("Value");
			// Read-only items get a one-way binding so edits in the control are not written back
			// to the item.
			binding.Mode = propertyItem.IsReadOnly ? BindingMode.OneWay : BindingMode.TwoWay;
			BindingOperations.SetBinding(this, ConnectionPropertiesProperty, binding);
			return this;
		}
	}
}
