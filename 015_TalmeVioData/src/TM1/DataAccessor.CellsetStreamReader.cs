/*
 * Streams JSON responses from the cube server's REST interface through one Newtonsoft
 * JsonTextReader and turns them into cellset, axis, hierarchy, member and cell objects or handler
 * callbacks; a separate helper lists visible hierarchies as metadata dictionaries.
 * CellsetStreamReader holds a single forward-only reader that all its Read methods share, so the
 * methods must be called in the nesting order of the JSON. Each method consumes tokens up to its
 * own closing token and returns there, and the caller's loop then resumes on the next sibling
 * token. Built with a QueryReaderHandler, the reader parses cellsets and reports begin, axes,
 * cells and end to that handler in stream order. Built with a MemberListReader, it parses member
 * lists and passes each hierarchy and member to that reader.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using Newtonsoft.Json;
using TalmeVio.Collections;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.TM1
{
	public partial class DataAccessor : HttpJsonDataAccessorBase, ICubeDefinitionChangeDataAccessor
	{
		/// <summary>
		/// Retrieve all the hierarchies defined for a given discover operation
		/// </summary>
		/// <param name="conn">Database connection information</param>
		List<Dictionary<string, string>> RetrieveAllHierarchiesForDatabase(Connection conn)
		{
			// Builds one dictionary per visible hierarchy. A hidden dimension drops all of its
			// hierarchies, and a server with no dimensions yields an empty list.
			var retval = new List<Dictionary<string, string>>();
			// The OData query returns only the Hierarchies of each dimension, expanded to their
			// unique name, name and caption attribute, which keeps the response small.
			var request = "Dimensions?$select=Hierarchies&$expand=Hierarchies($select=UniqueName,Name,Attributes/Caption)";
			var response = JsonRequest<DimensionsResponse>(conn, request);

			foreach (Dimension dim in response.Dimensions)
			{
				// Visibility is checked at dimension level first, so hierarchies under a hidden
				// dimension are never inspected.
				if (Hidden(conn, dim)) continue;
				foreach (Hierarchy hier in dim.Hierarchies)
				{
					if (Hidden(conn, hier)) continue;

					// Turn this into a metadata dictionary
					var restrictionDict = CreateMetadataDictionary();
					restrictionDict["HIERARCHY_UNIQUE_NAME"] = hier.UniqueName;
					restrictionDict["HIERARCHY_CAPTION"] = hier.Caption;

					retval.Add(restrictionDict);
				}
			}

			return retval;
		}

		/// <summary>
		/// Immutable after construction except Alias, which is the only property with a public
		/// setter.
		/// </summary>
		class HierarchyPropertyInfo
		{
			public HierarchyPropertyInfo(string un, MemberProperty[] memprops, string[] propUns, string[] propOutputUns)
			{
				UniqueName = un;
				MemberProperties = memprops;
				PropertyUniqueNames = propUns;
				PropertyOutputUniqueNames = propOutputUns;
			}

			public string UniqueName { get; private set; }
			public MemberProperty[] MemberProperties { get; private set; }
			public string[] PropertyUniqueNames { get; private set; }
			public string[] PropertyOutputUniqueNames { get; private set; }
			public string Alias { get; set; }
		}

		class CellsetPropertyInfo
		{
			internal CellsetPropertyInfo(HierarchyPropertyInfo[][] hierarchies, string[] cellProps)
			{
				Hierarchies = hierarchies;
				CellProperties = cellProps;
			}
			internal HierarchyPropertyInfo[][] Hierarchies { get; private set; }
			internal string[] CellProperties { get; private set; }
		}

		partial class CellsetStreamReader : CellsetReader
		{
			/// <summary>
			/// Forward-only reader shared by every Read method; no method rewinds it, so a token
			/// consumed by one method is gone for all the others.
			/// </summary>
			private JsonTextReader _reader;
			
            /// <summary>
            /// Cellset constructor: Handler receives the callbacks, and _memberHandler stays null,
            /// so the member-list methods must not be used with an instance built this way.
            /// </summary>
            internal CellsetStreamReader(DataAccessor accessor, Connection conn, CellsetPropertyInfo props, JsonTextReader reader, QueryReaderHandler handler)
				: base(accessor, conn, props)
			{
				_reader = reader;
				Handler = handler;
			}

            /// <summary>
            /// Member-list constructor: the base gets no cellset property info and Handler is left
            /// unset, which ReadCellsetResponse tolerates through its null-conditional calls.
            /// </summary>
            internal CellsetStreamReader(DataAccessor accessor, Connection conn, JsonTextReader reader, MemberListReader handler)
                : base(accessor, conn, null)
            {
                _reader = reader;
                _memberHandler = handler;
            }

			/// <summary>
			/// Fills an ErrorResponse from the error object's tokens. propName remembers the last
			/// property name seen, and the value token that follows is assigned by that name.
			/// </summary>
			private void ReadError(ErrorResponse error)
			{
				string propName = null;
				while (_reader.Read())
				{
					switch (_reader.TokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.String:
							{
								switch (propName)
								{
									case "code": error.Code = (string)_reader.Value; break;
									case "message": error.Message = (string)_reader.Value; break;
								}
							}
							break;
						case JsonToken.StartObject:
							{
								switch (propName)
								{
									// Nested errors recurse with a fresh ErrorResponse, so a chain
									// of innererror objects becomes a linked chain of
									// ErrorResponse instances.
									case "innererror":
										{
											error.InnerError = new ErrorResponse();
											ReadError(error.InnerError);
										}
										break;
									case "details":
										{
											error.Details = new ErrorDetails();
											ReadErrorDetails(error.Details);
										}
										break;
									// Unknown nested objects are skipped so that their inner
									// property names cannot be mistaken for code or message.
									default:
										Skip();
										break;
								}
							}
							break;
						case JsonToken.StartArray:
						case JsonToken.StartConstructor:
							Skip();
							break;
					}
				}
			}

			/// <summary>
			/// Of the details object, only the ProcessError string is kept; every nested container
			/// is skipped.
			/// </summary>
			private void ReadErrorDetails(ErrorDetails details)
			{
				string propName = null;
				while (_reader.Read())
				{
					switch (_reader.TokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.String:
							{
								switch (propName)
								{
									case "ProcessError": details.ProcessError = (string)_reader.Value; break;
								}
							}
							break;
						case JsonToken.StartObject:
						case JsonToken.StartArray:
						case JsonToken.StartConstructor:
							Skip();
							break;
					}
				}
			}

			/// <summary>
			/// Callback order is OnBegin, then whatever ReadCellset raises, then OnEnd. The first
			/// Read moves onto the root StartObject so that ReadCellset's loop begins inside the
			/// root object.
			/// </summary>
			internal CellsetResponse ReadCellsetResponse()
			{
				Handler?.OnBegin();
				_reader.Read();
				// Cellset is assigned before parsing, so code reached during ReadCellset can
				// already see the object being filled.
				Cellset = new CellsetResponse();
				ReadCellset(Cellset);
				Handler?.OnEnd();
				return Cellset;
			}

			/// <summary>
			/// Parses the root cellset object. The loop stops at the first EndObject it sees
			/// itself, which is the root's closing brace, because nested objects are consumed by
			/// ReadError or Skip before the loop continues.
			/// </summary>
			private void ReadCellset(CellsetResponse cellset)
			{
				string propName = null;
				bool doRead = true;

				while (doRead && _reader.Read())
				{
					switch (_reader.TokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.EndObject: doRead = false; break;
						case JsonToken.String:
							{
								switch (propName)
								{
									case "ID": cellset.ID = (string)_reader.Value; break;
								}
							}
							break;
						case JsonToken.StartObject:
							{
								switch (propName)
								{
									case "error":
										{
											cellset.Error = new ErrorResponse();
											ReadError(cellset.Error);
										}
										break;
									default:
                                        Skip();
										break;
								}
							}
							break;
						case JsonToken.StartArray:
							{
								switch (propName)
								{
									case "Axes":
										{
											// Axes are parsed only when the handler asked for
											// tuples or for axis info. Otherwise the whole array
											// is skipped and no axis callbacks happen.
											if (Handler != null && (Handler.ReadAxes || Handler.ReadAxesInfo))
											{
												// The parsed axes are stored on the cellset before
												// the two follow-up calls, so those calls run with
												// the axes already in place.
												cellset.Axes = ReadAxes(_reader);
												ReadAxesInfo();
												ReadAxes();
											}
											else Skip();
											break;
										}
									case "Cells":
										{
											if (Handler != null && Handler.ReadCellData)
											{
												// A cellset judged empty still raises the
												// OnBeforeCells and OnAfterCells pair, so handlers
												// always see a bracketed cell phase even with no
												// cells.
												if (IsEmptyCellset(cellset))
												{
													Handler.OnBeforeCells();
													Handler.OnAfterCells();
													break;
												}
												ReadCells();
											}
											else Skip();
											break;
										}
									default:
										Skip();
										break;
								}
							}
							break;
						case JsonToken.StartConstructor:
							Skip();
							break;
						case JsonToken.Comment: break;
						case JsonToken.Raw: break;
						case JsonToken.Integer: break;
						case JsonToken.Float: break;
					}
				}
                // The returned object keeps only ID and Error; axis and cell data have already
                // been delivered through the handler.
                cellset.Axes = null;
                cellset.Cells = null;
			}

			/// <summary>
			/// Every start token that a Read method does not model is routed through this wrapper,
			/// which hands the shared reader to the base class's static helper.
			/// </summary>
			private void Skip()
			{
				HttpJsonDataAccessorBase.Skip(_reader);
			}

			/// <summary>
			/// Each StartObject in the Axes array starts a new CellsetAxis, and later integers and
			/// arrays apply to the most recent one. The loop ends at the EndArray of Axes, because
			/// inner arrays are consumed by ReadHierarchies, ReadTuples or Skip.
			/// </summary>
			private CellsetAxis[] ReadAxes(JsonTextReader reader)
			{
				List<CellsetAxis> axes = new List<CellsetAxis>();
				CellsetAxis axis = null;
				string propName = null;
				bool doRead = true;

				while (doRead && _reader.Read())
				{
					var tokenType = _reader.TokenType;
					switch (tokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.StartObject:
							{
								axis = new CellsetAxis();
								axes.Add(axis);
							}
							break;
						case JsonToken.Integer:
							{
								// JsonTextReader returns integer tokens as boxed Int64, so the
								// value is unboxed as long before narrowing to int; a direct (int)
								// unbox would throw.
								int val = (int)(long)_reader.Value;
								switch (propName)
								{
									case "Ordinal": axis.Ordinal = val; break;
									case "Cardinality": axis.Cardinality = val; break;
								}
							}
							break;
						case JsonToken.StartArray:
							{
								switch (propName)
								{
									case "Hierarchies":
										axis.Hierarchies = ReadHierarchies();
										break;
									case "Tuples":
										// With only ReadAxesInfo requested, the tuples are skipped
										// and the axis keeps its ordinal, cardinality and
										// hierarchies without any tuple data.
										if (Handler.ReadAxes)
											axis.Tuples = ReadTuples();
										else Skip();
										break;
									default:
										Skip();
										break;
								}
							}
							break;
						case JsonToken.EndArray: doRead = false; break;
						case JsonToken.StartConstructor:
							Skip();
							break;
						case JsonToken.Comment: break;
						case JsonToken.Raw: break;
					}
				}

				return axes.ToArray();
			}

			/// <summary>
			/// Each object in the array becomes a Hierarchy, and only its UniqueName string is
			/// kept. Parsing stops at the array's EndArray.
			/// </summary>
			private Hierarchy[] ReadHierarchies()
			{
				List<Hierarchy> hierarchies = new List<Hierarchy>();
				Hierarchy hier = null;
				string propName = null;
				bool doRead = true;

				while (doRead && _reader.Read())
				{
					var tokenType = _reader.TokenType;
					switch (tokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.StartObject:
							{
								hier = new Hierarchy();
								hierarchies.Add(hier);
							}
							break;
						case JsonToken.String:
							{
								string val = (string)_reader.Value;
								switch (propName)
								{
									case "UniqueName": hier.UniqueName = val; break;
								}
							}
							break;
						case JsonToken.EndArray: doRead = false; break;
						case JsonToken.StartArray:
						case JsonToken.StartConstructor:
							Skip();
							break;
						case JsonToken.Comment: break;
						case JsonToken.Raw: break;
						case JsonToken.Integer: break;
						case JsonToken.Float: break;
					}
				}

				return hierarchies.ToArray();
			}

			/// <summary>
			/// Builds one CellsetAxisTuple per object, keeping its Ordinal and the members parsed
			/// from its Members array.
			/// </summary>
			private CellsetAxisTuple[] ReadTuples()
			{
				List<CellsetAxisTuple> tuples = new List<CellsetAxisTuple>();
				CellsetAxisTuple tuple = null;
				string propName = null;
				bool doRead = true;

				while (doRead && _reader.Read())
				{
					var tokenType = _reader.TokenType;
					switch (tokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.StartObject:
							{
								tuple = new CellsetAxisTuple();
								tuples.Add(tuple);
							}
							break;
						case JsonToken.Integer:
							{
								int val = (int)(long)_reader.Value;
								switch (propName)
								{
									case "Ordinal": tuple.Ordinal = val; break;
								}
							}
							break;
						case JsonToken.StartArray:
							{
								switch (propName)
								{
									case "Members": tuple.Members = ReadMembers(); break;
									default: Skip(); break;
								}
							}
							break;
						case JsonToken.EndArray: doRead = false; break;
						case JsonToken.StartConstructor:
							Skip();
							break;
						case JsonToken.Comment: break;
						case JsonToken.Raw: break;
					}
				}
				return tuples.ToArray();
			}

			/// <summary>
			/// Every object in the Members array is read in full by ReadMember, which consumes its
			/// EndObject, so the only EndArray this loop sees is the one that closes Members.
			/// </summary>
			private TupleMember[] ReadMembers()
			{
				List<TupleMember> members = new List<TupleMember>();
				string propName = null;
				bool doRead = true;

				while (doRead && _reader.Read())
				{
					var tokenType = _reader.TokenType;
					switch (tokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.StartObject:
							{
								var member = ReadMember<TupleMember>();
								members.Add(member);
							}
							break;
						case JsonToken.EndArray: doRead = false; break;
                        case JsonToken.StartArray:
                        case JsonToken.StartConstructor:
                            Skip();
                            break;
					}
				}
				return members.ToArray();
			}

			/// <summary>
			/// Reads one member object up to its EndObject. The generic type lets tuple members and
			/// plain members share the parser, and a Parent object is read recursively as a plain
			/// Member.
			/// </summary>
			private T ReadMember<T>() where T : Member, new()
			{
				T member = new T();
				string propName = null;
				bool doRead = true;

				while (doRead && _reader.Read())
				{
					var tokenType = _reader.TokenType;
					switch (tokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.EndObject: doRead = false; break;
						case JsonToken.StartObject:
							{
								switch (propName)
								{
									case "Attributes": member.Attributes = ReadAttributes(); break;
									case "Element": member.Element = ReadElement(); break;
									case "Level": member.Level = ReadLevel(); break;
									// Parent chains recurse one level per nesting, so a member
									// three levels deep produces Parent.Parent objects.
									case "Parent": member.Parent = ReadMember<Member>(); break;
									default: Skip(); break;
								}
							}
							break;
						case JsonToken.Integer:
							{
								int val = (int)(long)_reader.Value;
								switch (propName)
								{
									case "Ordinal": member.Ordinal = val; break;
									// Weight arrives as an Integer token for whole numbers such as
									// 1 and as a Float for values such as 0.5, so both token types
									// set it.
									case "Weight": member.Weight = val; break;
                                    case "DisplayInfo": (member as TupleMember).DisplayInfo = val; break;
                                    case "DisplayInfoAbove": (member as TupleMember).DisplayInfoAbove = val; break;
                                    // The OData count annotation gives the child count without
                                    // expanding the children themselves.
                                    case "Children@odata.count": member.ChildCardinality = val; break;
                                }
							}
							break;
						case JsonToken.Float:
							{
								double val = (double)_reader.Value;
								switch (propName)
								{
									case "Weight": member.Weight = val; break;
								}
							}
							break;
						case JsonToken.String:
							{
								string val = (string)_reader.Value;
								switch (propName)
								{
									case "Name": member.Name = val; break;
									case "UniqueName": member.UniqueName = val; break;
									case "Type": member.Type = val; break;
								}
							}
							break;
						case JsonToken.Boolean:
							{
								bool val = (bool)_reader.Value;
								switch (propName)
								{
									case "IsPlaceholder": member.IsPlaceholder = val; break;
								}
							}
							break;
						case JsonToken.StartArray:
						case JsonToken.StartConstructor:
                            Skip();
							break;
					}
				}

				return member;
			}

			/// <summary>
			/// Keeps a level's Number, Name and UniqueName; any nested containers are skipped.
			/// </summary>
			private Level ReadLevel()
			{
				Level level = new Level();
				string propName = null;
				bool doRead = true;

				while (doRead && _reader.Read())
				{
					var tokenType = _reader.TokenType;
					switch (tokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.EndObject: doRead = false; break;
						case JsonToken.Integer:
							{
								int val = (int)(long)_reader.Value;
								switch (propName)
								{
									case "Number": level.Number = val; break;
								}
							}
							break;
						case JsonToken.String:
							{
								string val = (string)_reader.Value;
								switch (propName)
								{
									case "Name": level.Name = val; break;
									case "UniqueName": level.UniqueName = val; break;
								}
							}
							break;
						case JsonToken.StartObject:
						case JsonToken.StartArray:
						case JsonToken.StartConstructor:
							Skip();
							break;
					}
				}
				return level;
			}

			/// <summary>
			/// Keeps an element's Name, UniqueName and Type strings; numeric tokens and nested
			/// containers are ignored.
			/// </summary>
			private Element ReadElement()
			{
				Element elem = new Element();
				string propName = null;
				bool doRead = true;

				while (doRead && _reader.Read())
				{
					var tokenType = _reader.TokenType;
					switch (tokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.EndObject: doRead = false; break;
						case JsonToken.String:
							{
								string val = (string)_reader.Value;
								switch (propName)
								{
									case "Name": elem.Name = val; break;
									case "UniqueName": elem.UniqueName = val; break;
									case "Type": elem.Type = val; break;
								}
							}
							break;
						case JsonToken.StartObject:
						case JsonToken.StartArray:
						case JsonToken.StartConstructor:
                            Skip();
							break;
						case JsonToken.Comment: break;
						case JsonToken.Raw: break;
						case JsonToken.Integer: break;
						case JsonToken.Float: break;
					}
				}
				return elem;
			}

			/// <summary>
			/// Stores each scalar attribute under its property name with the reader's raw typed
			/// value, for example a long for 5 and null for a JSON null. Nested containers are
			/// skipped.
			/// </summary>
			private Attributes ReadAttributes()
			{
				Attributes attribs = new Attributes();
				string propName = null;
				bool doRead = true;

				while (doRead && _reader.Read())
				{
					switch (_reader.TokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.EndObject: doRead = false; break;
						case JsonToken.Integer:
						case JsonToken.Float:
						case JsonToken.String:
						case JsonToken.Boolean:
						case JsonToken.Null:
						case JsonToken.Date:
							attribs[propName] = _reader.Value;
							break;
						case JsonToken.StartObject:
						case JsonToken.StartArray:
						case JsonToken.StartConstructor:
                            Skip();
							break;
					}
				}

				return attribs;
			}

            /// <summary>
            /// Unlike ReadAttributes, this flattens every value to a string. The ordered dictionary
            /// keeps the response's property order.
            /// </summary>
            private OrderedDictionary<string, string> ReadProperties()
            {
                OrderedDictionary<string, string> props = new OrderedDictionary<string, string>();
                string propName = null;
                bool doRead = true;

                while (doRead && _reader.Read())
                {
                    switch (_reader.TokenType)
                    {
                        case JsonToken.PropertyName: propName = (string)_reader.Value; break;
                        case JsonToken.EndObject: doRead = false; break;
                        case JsonToken.Integer: props[propName] = ((long)_reader.Value).ToString(CultureInfo.InvariantCulture); break;
                        // Invariant culture keeps the decimal point stable: 1.5 becomes "1.5" even
                        // where the current culture would write "1,5".
                        case JsonToken.Float: props[propName] = ((double)_reader.Value).ToString(CultureInfo.InvariantCulture); break;
                        case JsonToken.String:
                        case JsonToken.Boolean:
                        case JsonToken.Null:
                        case JsonToken.Date:
                            // A JSON null stores a null string through the null-conditional call
                            // instead of throwing.
                            props[propName] = _reader.Value?.ToString();
                            break;
                        case JsonToken.StartObject:
                        case JsonToken.StartArray:
                        case JsonToken.StartConstructor:
                            Skip();
                            break;
                    }
                }
                return props;
            }

			/// <summary>
			/// Streams the Cells array and raises one OnCell per cell object. Per-cell state is
			/// accumulated in locals, reset at each cell's StartObject and flushed at its
			/// EndObject.
			/// </summary>
			private void ReadCells()
			{
				Handler.OnBeforeCells();

				// Starts at -1 so the first cell's increment yields 0. Cells without an Ordinal
				// are numbered 0, 1, 2 in order, and an Ordinal of 7 on the second cell makes the
				// third cell 8.
				int cellIndex = -1;
				double? valNum = null;
				string valStr = null;
				string fmt = null;
				int? upd = null;
				bool? pickliated = null;
				bool? ddown = null;
				bool? annotated = null;
				OrderedDictionary<string, string> props = null;

				string propName = null;
				bool doRead = true;

				while (doRead && _reader.Read())
				{
					var tokenType = _reader.TokenType;
					switch (tokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.StartObject:
							{
								if (propName == "Properties")
								{
									// ReadProperties consumes the Properties object including its
									// EndObject. propName is cleared so that, if no other property
									// follows, the next cell's StartObject is not taken for
									// another Properties object.
									props = ReadProperties();
									propName = null;
								}
								else
								{
									// Any other object starts a new cell, so all values from the
									// previous cell are cleared before the new one's properties
									// arrive.
									cellIndex++;
									valNum = null;
									valStr = null;
									fmt = null;
									upd = null;
									pickliated = null;
									ddown = null;
									annotated = null;
									props = null;
								}
							}
							break;
						// Only cell objects reach this EndObject, because the Properties object's
						// EndObject is consumed inside ReadProperties.
						case JsonToken.EndObject:
							{
								if (CellsetReader.ShouldAddCellProps(upd, pickliated, ddown, annotated))
								{
									// The dictionary is created lazily, so cells without flags or
									// properties pass a null props to the handler.
									if (props == null)
									{
										props = new OrderedDictionary<string, string>();
									}

									CellsetReader.AddCellProps(props, upd, pickliated, ddown, annotated);
								}

								// A string Value wins: any cell whose Value was a string goes to
								// the string overload, and all other cells go to the numeric
								// overload with their format string.
								if (valStr != null)
									Handler.OnCell(cellIndex, valStr, props);
								else Handler.OnCell(cellIndex, valNum, fmt, props);
							}
							break;
						case JsonToken.Integer:
							{
								int val = (int)(long)_reader.Value;
								switch (propName)
								{
									case "Value":
										// The numeric value takes the full 64-bit integer rather
										// than the int narrowed above, which applies only to
										// Ordinal and Updateable.
										valNum = (long)_reader.Value;
										break;
									case "Ordinal":
										cellIndex = val;
										break;
									case "Updateable":
										{
											upd = val;
										}
										break;
								}
							}
							break;
						case JsonToken.Float:
							{
								double val = (double)_reader.Value;
								switch (propName)
								{
									case "Value":
										valNum = val;
										break;
								}
							}
							break;
						case JsonToken.String:
							{
								string val = (string)_reader.Value;
								switch (propName)
								{
									case "Value":
										valStr = val;
										break;
									case "FormatString":
										fmt = val;
										break;
								}
							}
							break;
						case JsonToken.Boolean:
							{
								bool val = (bool)_reader.Value;
								switch (propName)
								{
									case "Value":
										// Boolean values are reported numerically: true as 1.0 and
										// false as 0.0.
										valNum = val ? 1.0 : 0.0;
										break;
									case "HasPicklist":
										pickliated = val;
										break;
									case "HasDrillthrough":
										ddown = val;
										break;
									case "Annotated":
										annotated = val;
										break;
								}
							}
							break;
						case JsonToken.Date:
							{
								DateTime val = (DateTime)_reader.Value;
								switch (propName)
								{
									case "Value":
										// Dates are reported as OLE Automation dates; for example,
										// 1900-01-01 becomes 2.0, since day 0 is 1899-12-30.
										valNum = val.ToOADate();
										break;
								}
							}
							break;
						case JsonToken.EndArray: doRead = false; break;
						case JsonToken.StartArray:
						case JsonToken.StartConstructor:
                            Skip();
							break;
					}
				}
				Handler.OnAfterCells();
			}

			/// <summary>
			/// Parses a cellset response for member lists. It reads ID and error like ReadCellset
			/// but sends the Axes array to ReadMembersCellsetAxisResponse, whose returned value is
			/// not kept here.
			/// </summary>
			internal CellsetResponse ReadMembersCellsetResponse()
			{
				_reader.Read();
				CellsetResponse response = new CellsetResponse();
				string propName = null;
				bool doRead = true;

				while (doRead && _reader.Read())
				{
					switch (_reader.TokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.EndObject: doRead = false; break;
						case JsonToken.String:
							{
								switch (propName)
								{
									case "ID": response.ID = (string)_reader.Value; break;
								}
							}
							break;
						case JsonToken.StartObject:
							{
								switch (propName)
								{
									case "error":
										{
											response.Error = new ErrorResponse();
											ReadError(response.Error);
										}
										break;
									default:
										Skip();
										break;
								}
							}
							break;
						case JsonToken.StartArray:
							{
								switch (propName)
								{
									case "Axes":
										ReadMembersCellsetAxisResponse();
										break;
									default:
										Skip();
										break;
								}
							}
							break;
						case JsonToken.StartConstructor:
                            Skip();
							break;
						case JsonToken.Comment: break;
						case JsonToken.Raw: break;
						case JsonToken.Integer: break;
						case JsonToken.Float: break;
					}
				}
				return response;
			}

			/// <summary>
			/// Walks axes, tuples and members with only propName as position state, passing each
			/// member and a single-hierarchy axis to _memberHandler. The first Read steps from the
			/// Axes StartArray onto the first axis object.
			/// </summary>
			internal CellsetAxisResponse ReadMembersCellsetAxisResponse()
			{
				_reader.Read();
				CellsetAxisResponse response = new CellsetAxisResponse();
				string propName = null;
                // True while inside a tuple, so a tuple's Ordinal does not overwrite the axis
                // Ordinal held in the response.
                bool origLevelMemberFixup = false;

				while (_reader.Read())
				{
					switch (_reader.TokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.StartObject:
							{
								switch (propName)
								{
									case "error":
										{
											response.Error = new ErrorResponse();
											ReadError(response.Error);
										}
										break;
									case "Tuples":
                                        origLevelMemberFixup = true;
										break;
									case "Members":
										{
											// ReadMember consumes the member's EndObject. The next
											// token is therefore a sibling member, still under
											// propName "Members", or the end of the Members array.
											var mem = ReadMember<TupleMember>();
											_memberHandler.OnMember(mem);
										}
										break;
                                    default:
                                        Skip();
                                        break;
								}
							}
							break;
                        // EndObject steps propName back one level. A tuple's close turns "Members"
                        // into "Tuples", so the next tuple object is recognised; an axis close
                        // turns "Tuples" into "Axes" and ends tuple mode.
                        case JsonToken.EndObject:
                            {
                                switch (propName)
                                {
                                    case "Members":
                                        propName = "Tuples"; 
                                        break; 
                                    case "Tuples":
                                        propName = "Axes";
                                        origLevelMemberFixup = false;
                                        break;
                                    default:
                                        break;
                                }
                            }
                            break;
						case JsonToken.StartArray:
							{
								switch (propName)
								{
									// Tuple and member arrays are entered, not skipped, so that
									// their objects reach the StartObject cases above.
									case "Tuples":
										break;
									case "Members":
										break;
									case "Hierarchies":
										{
											var hier = ReadHierarchies();
											// The hierarchy is reported only when the axis has
											// exactly one; with zero or several, no hierarchy
											// callback is raised.
											if (hier.Length == 1) _memberHandler.OnHierarchy(hier[0]);
										}
										break;
									default:
                                        Skip();
										break;
								}
							}
							break;
						case JsonToken.Integer:
							{
								switch (propName)
								{
									case "Ordinal":
                                        if (!origLevelMemberFixup)
										    response.Ordinal = (int)(long)_reader.Value;
										break;
									case "Cardinality":
										response.Cardinality = (int)(long)_reader.Value;
										break;
								}
							}
							break;
						case JsonToken.StartConstructor:
							Skip();
							break;
						case JsonToken.Comment: break;
						case JsonToken.Raw: break;
					}
				}
				return response;
			}

			/// <summary>
			/// Announces the hierarchy by unique name before any member, then reads each object in
			/// the OData "value" array as a plain Member and hands it to _memberHandler in stream
			/// order.
			/// </summary>
			internal void ReadMembersResponse(string Hierarchy)
			{
				_memberHandler.OnHierarchy(new Hierarchy() { UniqueName = Hierarchy });
				_reader.Read();
				string propName = null;

				while (_reader.Read())
				{
					switch (_reader.TokenType)
					{
						case JsonToken.PropertyName: propName = (string)_reader.Value; break;
						case JsonToken.StartObject:
							{
								switch (propName)
								{
									case "error":
										{
											MembersResponse response = new MembersResponse();
											response.Error = new ErrorResponse();
											ReadError(response.Error);
										}
										break;
									case "value":
										{
											var mem = ReadMember<Member>();
											_memberHandler.OnMember(mem);
										}
										break;
                                    default:
                                        Skip();
                                        break;
								}
							}
							break;
						case JsonToken.StartConstructor:
							Skip();
							break;
					}
				}
			}

			internal partial class MemberListReader
			{
				/// <summary>
				/// The constructor creates members empty, so the list is not null once construction
				/// finishes.
				/// </summary>
				public MemberListReader(DataAccessor accessor, Connection conn)
				{
					_accessor = accessor;
					_conn = conn;
					members = new List<Dictionary<string, string>>();
				}
				public List<Dictionary<string, string>> members;
				private DataAccessor _accessor;
				private Connection _conn;
				private string hierUN;
				private string dimUN;
				private int hierLevelCount;
			}

			/// <summary>
			/// Set only by the member-list constructor and used as the target of every OnMember and
			/// OnHierarchy call in this class.
			/// </summary>
			private MemberListReader _memberHandler;
		}
	}

}
