/*
 * Lists relational connections in a drop-down built on CustomItemComboBox, which gets one wrapper
 * per connection from CreateComboItem; each wrapper shows the connection's Name and is matched by
 * Id.
 */
namespace TalmeVio.Excel.UserInterface
{
	using System.ComponentModel;
	using TalmeVio.Data;
	using TalmeVio.Model;

	/// <summary>
	/// Drop-down of a workbook's relational (SQL, ODBC…) connections, listed by name.
	/// </summary>
	public class RelationalConnectionsComboBox : CustomItemComboBox<RelationalConnection>
	{
		private RelationalConnectionCollection _connections;

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public RelationalConnectionCollection Connections
		{
			get
			{
				return _connections;
			}
			set
			{
				_connections = value;
				// A null collection is still stored, but UpdateComboBox is not called, so the
				// entries already listed stay as they were.
				if (value != null)
				{
					UpdateComboBox(value);
				}
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Browsable(false)]
		public DataEngine DataEngine { get; set; }

		protected override ComboItem CreateComboItem(RelationalConnection item)
		{
			return new RelationalConnectionComboItem(item);
		}

		private class RelationalConnectionComboItem : ComboItem
		{
			public RelationalConnectionComboItem(RelationalConnection connection)
				: base(connection)
			{
			}

			/// <summary>Matched by Id, as the connections combo does.</summary>
			public override bool RefersTo(RelationalConnection item)
			{
				// Two different connection objects with the same Id count as one entry, even when
				// their names differ.
				return ContainedItem.Id == item.Id;
			}

			protected override string Caption => ContainedItem.Name;
		}
	}
}
