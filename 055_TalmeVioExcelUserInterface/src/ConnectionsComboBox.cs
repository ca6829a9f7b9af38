/*
 * Lists connections in a drop-down, keeping only those on which at least one required capability
 * is enabled. Setting Connections, RequiredCapability or RequiredCapabilities rebuilds the list at
 * once. DataEngine is read during that filtering, but setting it does not rebuild the list, so it
 * has to be assigned before the other properties.
 */
namespace TalmeVio.Excel.UserInterface
{
	using System.ComponentModel;
	using System.Linq;

	using TalmeVio.Data;
	using static TalmeVio.Model.DatabaseCapabilities;
	using TalmeVio.View.DataView;

	public class ConnectionsComboBox : CustomItemComboBox<Connection>
	{
		/// <summary>
		/// Null or empty means no filter. Both capability properties share this array, and
		/// RequiredCapability stores a one-element array.
		/// </summary>
		private Capabilities[] _requiredCapabilities = null;
		private ConnectionCollection _connections;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public Capabilities? RequiredCapability
		{
			get
			{
				// When several capabilities were set through RequiredCapabilities, only the first
				// one is returned here.
				return _requiredCapabilities?.FirstOrDefault();
			}
			set
			{
				_requiredCapabilities = value.HasValue 
					? new Capabilities[] { value.Value }
					: null;
				UpdateComboBox();
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public Capabilities[] RequiredCapabilities
		{
			get
			{
				return _requiredCapabilities;
			}
			set
			{
				_requiredCapabilities = value;
				UpdateComboBox();
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public ConnectionCollection Connections
		{
			get
			{
				return _connections;
			}
			set
			{
				_connections = value;
				UpdateComboBox();
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public DataEngine DataEngine { get; set; }

		private void UpdateComboBox()
		{
			// With no collection the combo keeps whatever items it already had; it is not cleared.
			if (Connections == null)
			{
				return;
			}

			// The filter is an OR: with required {A, B}, a connection that supports only B is
			// kept. Null or empty requirements pass every connection through unfiltered.
			var filteredConnections = RequiredCapabilities?.Length > 0
				? Connections.Where(c => RequiredCapabilities.Any(rc => TalmeVio.Model.DatabaseCapabilities.Enabled(DataEngine, c, rc)))
				: Connections
			;

			UpdateComboBox(filteredConnections);
		}

		/// <summary>
		/// Create an instance of <see cref="ComboItem"/> that can be added to the drop-down list
		/// </summary>
		/// <param name="item">The <b>item</b> that the new <see cref="ComboItem"/> will contain</param>
		/// <returns>A new instance of ComboItem that can be added to the drop-down list</returns>
		protected override ComboItem CreateComboItem(Connection item)
		{
			return new ConnectionComboItem(item);
		}

		private class ConnectionComboItem : ComboItem
		{
			public ConnectionComboItem(Connection connection)
				: base(connection)
			{

			}

			public override bool RefersTo(Connection item)
			{
				// Items match by Id rather than by reference, so a different Connection instance
				// with the same Id finds the same entry.
				return ContainedItem.Id == item.Id;
			}

			protected override string Caption
			{
				get
				{
					return ObjectDescriptionHelper.GetConnectionCaption(ContainedItem, true, true);
				}
			}
		}
	}
}
