/*
 * Reads version, settings and connection-group JSON stored as workbook properties, builds a
 * ConnectedWorkbook_V1_0 from them, and can delete those properties. TryDeserialize fetches each
 * value through TryGetWorkbookPropertyValue, which uses TryGetWorkbookProperty to find either one
 * property or a value split into numbered parts with a ".Count" entry, then joins the parts back
 * in index order. Subclasses supply the property collection through GetWorkbookProperties.
 * Exceptions raised inside the property lookup and delete loops are logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using TalmeVio.Data;
using Microsoft.Office.Interop.Excel;
using Serilog;
using System.Linq;
using Newtonsoft.Json;

namespace TalmeVio.Model.Dorrilia.Excel44Addin.Serialization
{
	public abstract class ConnectedWorkbookDeserializer_V1_0 : IConnectedWorkbookDeserializer_V1_0
	{
		internal static string WorkbookVersionPropertyName_V1_0 = "WorkbookVersion";
		internal static string WorkbookSettingsPropertyName_V1_0 = "DorriliaSettings";
		internal static string GroupConnectionsPropertyName_V1_0 = "DorriliaConnectionGroups";

		protected ITalmeVioLogger _logger;

		public ConnectedWorkbookDeserializer_V1_0(ITalmeVioLogger logger = null)
		{
			_logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
		}

		public bool TryDeserialize(Workbook book, out ConnectedWorkbook_V1_0 dorriliaBook)
		{
			TryGetWorkbookPropertyValue(book, WorkbookVersionPropertyName_V1_0, out string versionJson);
			TryGetWorkbookPropertyValue(book, WorkbookSettingsPropertyName_V1_0, out string settingsJson);
			TryGetWorkbookPropertyValue(book, GroupConnectionsPropertyName_V1_0, out string groupsJson);
			
			// The book counts as connected if any one of the three properties exists, and any
			// missing one stays null in the result.
			if (versionJson != null || settingsJson != null || groupsJson != null)
			{
				dorriliaBook = new ConnectedWorkbook_V1_0 {
					Version = versionJson == null? null : JsonConvert.DeserializeObject<Version>(versionJson),
					WorkbookSettings = settingsJson == null? null : JsonConvert.DeserializeObject<WorkbookSettings_V1_0>(settingsJson),
					GroupedConnections = groupsJson == null? null: JsonConvert.DeserializeObject<List<MultiSheetGrouping_V1_0>>(groupsJson)
				};
				return true;
			}
			else
			{
				dorriliaBook = null;
				return false;
			}

		}

		private bool TryGetWorkbookPropertyValue(Workbook workbook, string propertyName, out string propertyValue)
		{
			
			if (TryGetWorkbookProperty(workbook, propertyName, out dynamic value))
			{
				// Split values come back as a SortedList keyed by part index, so the join keeps
				// their order: parts "ab" and "cd" give "abcd".
				if (value is SortedList<int, object> list)
				{
					propertyValue = string.Join("", list.Select(p => p.Value));
				}
				else
				{
					propertyValue = value.Value.ToString();
				}
				return true;
			}
			else
			{
				propertyValue = null;
				return false;
			}
		}

		private bool TryGetWorkbookProperty(Workbook workbook, string propertyName, out object property)
		{
			if (propertyName == null) throw new ArgumentNullException(nameof(propertyName));
			property = null;
			try
			{
				var properties = GetWorkbookProperties(workbook);
				// Starts as an empty string, so int.TryParse fails when no ".Count" property is
				// found and the method returns false.
				dynamic next = string.Empty;
				foreach (var p in properties)
				{
					// An exact name match returns at once, ahead of any split parts.
					if (p.Name == propertyName)
					{
						property = p;
						return true;
					}
					else if (p.Name == propertyName + ".Count")
					{
						next = p.Value;
					}
				}

				if (int.TryParse(next.ToString(), out int count))
				{
					var list = new SortedList<int, object>();
					for (int i = 0; i < count; i++)
					{
						// With a count of 3, this reads the parts Name.0, Name.1 and Name.2.
						list.Add(i, properties[propertyName + "." + i.ToString()].Value);
					}

					property = list;
					return true;
				}
				return false;
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "WorkbookPropertyRepository TryGetWorkbookProperty: failed to get workbook property with name {propertyName}", propertyName);
			}
			return false;
		}

		public void Clear(Workbook workbook)
		{
			DeleteProperty(workbook, WorkbookVersionPropertyName_V1_0);
			DeleteProperty(workbook, WorkbookSettingsPropertyName_V1_0);
			DeleteProperty(workbook, GroupConnectionsPropertyName_V1_0);
		}

		private void DeleteProperty(Workbook workbook, string propertyName)
		{
			try
			{
				var properties = GetWorkbookProperties(workbook);
				// Names are collected first and deleted after the loop, so the collection is not
				// changed while it is being enumerated.
				var toBeDeleted = new List<string>();
				//First find the property details
				foreach (var p in properties)
				{
					// Matches the plain property, and also the split parts and the ".Count" entry,
					// since those names start with the property name and a dot.
					if (p.Name == propertyName)
					{
						toBeDeleted.Add (p.Name);
					}
					else if (p.Name.StartsWith(propertyName + "."))
					{
						toBeDeleted.Add(p.Name);
					}
				}

				foreach (var p in toBeDeleted)
				{
					properties[p].Delete();
				}

			}
			catch (Exception ex)
			{
				_logger.Error(ex, "WorkbookPropertyRepository DeleteProperty: failed to get workbook property with name {propertyName}", propertyName);
			}
		}

		/// <summary>
		/// The returned collection must be enumerable with Name and Value on each item, indexable
		/// by name, and its items must support Delete.
		/// </summary>
		protected abstract dynamic GetWorkbookProperties(Workbook workbook);
	}
}
