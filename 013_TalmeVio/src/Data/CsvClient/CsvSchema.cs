/*
 * Reads a schema file of name=value lines into its format settings and an ordered list of typed
 * column definitions. Call Load before reading the properties. Lines without '=' are skipped, as
 * are keys that are neither a known setting nor "Col" followed by a number. A setting that is
 * missing or can't be parsed keeps its default, so Delimiter stays '\0' unless Format names a
 * known layout.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TalmeVio.Data.CsvClient
{
	internal class CsvSchema
	{
		public List<CsvSchemaColumn> Columns { get; private set; } = new List<CsvSchemaColumn>();
		
		public void Load(string schemaPath)
		{
			using (StreamReader sr = new StreamReader(schemaPath))
			{
				string line = null;
				while ((line = sr.ReadLine()) != null)
				{
					// A limit of 2 keeps later '=' signs in the value, so "DateTimeFormat=a=b"
					// yields "a=b".
					string[] nameAndValue = line.Split(new char[]{ '=' }, 2);
					if (nameAndValue.Length == 2)
					{
						switch (nameAndValue[0])
						{
							case "ColNameHeader":
								bool bVal;
								// An unparsable value leaves ColNameHeader unchanged.
								if (bool.TryParse(nameAndValue[1], out bVal))
									ColNameHeader = bVal;
								break;
							case "Format":
								if (nameAndValue[1] == "TabDelimited")
									Delimiter = '\t';
								else if (nameAndValue[1] == "CSVDelimited")
									Delimiter = ',';
								break;
							case "DecimalSymbol":
								if (nameAndValue[1].Length > 0)
									DecimalSymbol = nameAndValue[1][0];
								break;
							case "DateTimeFormat":
								DateTimeFormat = nameAndValue[1];
								break;
							case "CharacterSet":
								CharacterSet = nameAndValue[1];
								break;
							default:
								int colNo;
								// For example, "Col3" gives colNo 3, so column keys are numbered
								// from 1.
								if (nameAndValue[0].StartsWith("Col") && int.TryParse(nameAndValue[0].Substring(3), out colNo))
								{
									// Ensure there are enough columns
									while (Columns.Count < colNo)
										Columns.Add(new CsvSchemaColumn { Index = Columns.Count });
								
									// Col3 maps to Columns[2]. Padding entries created for skipped
									// numbers keep only their zero-based Index.
									CsvSchemaColumn column = Columns[colNo - 1];

									string colNameAndType = nameAndValue[1].TrimStart();
					
									if (!string.IsNullOrEmpty(colNameAndType))
									{
										// First part is column name
										int start;
										string name;
										if (colNameAndType[0] == '\"')
										{
											// A quoted name may contain spaces. For "\"A B\"
											// Double", close is 4, the name is "A B", and the type
											// starts at index 6.
											int close = colNameAndType.LastIndexOf('\"');
											start = close + 1;
											name = colNameAndType.Substring(1, close - 1);
										}
										else
										{
											// An unquoted name ends at its first space. For "Price
											// Double", start is 5 and the type starts at index 6.
											start = colNameAndType.IndexOf(' ');
											name = colNameAndType.Substring(0, start);
										}
										column.Name = name;

										// Only the first word is used as the type. Any words after
										// it are split off but ignored.
										string[] fieldTypeParts = colNameAndType.Substring(start + 1).Split(' ');
										
										// First is the field type
										column.TypeName = fieldTypeParts[0];

										// And convert to CLR type
										switch (column.TypeName)
										{
											case "Double":
												column.Type = typeof(double);
												break;
											case "Int32":
												column.Type = typeof(Int32);
												break;
											case "DateTime":
												column.Type = typeof(DateTime);
												break;
											case "Bit":
												column.Type = typeof(bool);
												break;
											// Unknown types are stored as "String" so that
											// TypeName agrees with Type. "Bit", by contrast, keeps
											// its name while mapping to bool.
											default:
												column.TypeName = "String";
												column.Type = typeof(string);
												break;
										}
									}
								}
								break;
						}
					}
				}
			}
		}

		public bool ColNameHeader { get; set; }
		public char Delimiter { get; set; }
		public char DecimalSymbol { get; set; }
		public string DateTimeFormat { get; set; }
		public string CharacterSet { get; set; }
	}

	[System.Diagnostics.DebuggerDisplay("{Name} ({TypeName})")]
	internal class CsvSchemaColumn
	{
		public int Index { get; set; }
		public string Name { get; set; }
		public string TypeName { get; set; }
		public Type Type { get; set; }
	}

}
