/*
 * Turns a JSON token stream into dictionaries for derived readers, which pass in a shared
 * JsonTextReader and advance it token by token. Each read method consumes tokens up to the closing
 * array or object token it expects and leaves the reader just past it. A reader can then run its
 * next read from that point.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;

using TalmeVio.Collections;

namespace TalmeVio.Data.Lordanor
{
	class QueryReaderBase
	{
		protected JsonTextReader _reader;

		public QueryReaderBase(JsonTextReader reader)
		{
			_reader = reader;
		}
		
		protected void Skip()
		{
			HttpJsonDataAccessorBase.Skip(_reader);
		}

		/// <summary>
		/// Reads an array of small objects, each holding a key property and a value property. A
		/// string under a property named keyName becomes the pending key. A string under any other
		/// property is stored against that pending key. For [{"k":"a","v":"1"}] with keyName "k",
		/// the result is {a: "1"}.
		/// </summary>
		protected Dictionary<string, string> ReadStringDictionaryFromArray(string keyName, string valueName)
		{
			Dictionary<string, string> dict = new Dictionary<string, string>();
			string propName = null;
			string key = null;
			bool readToEnd = false;
			// Stops at the first EndArray token; non-string values are ignored.
			while (!readToEnd && _reader.Read())
			{
				switch (_reader.TokenType){
					case JsonToken.PropertyName:
						propName = (string)_reader.Value;
						break;
					case JsonToken.String:
						string val = (string)_reader.Value;
						if (propName == keyName)
						{
							key = val;
						}
						else
						{
							// The key property has to come before its value in each element,
							// because a null pending key makes Add throw. A repeated key also
							// throws.
							dict.Add(key, val);
						}
						break;
					case JsonToken.EndArray:
						readToEnd = true;
						break;
				}
			}
			return dict;
		}
		
		protected Dictionary<string, object> ReadObjectDictionary(Func<string, string> keyUpdater = null)
		{
			return ReadTypedObjectDictionary<Dictionary<string, object>>(keyUpdater);
		}
		
		protected OrderedDictionary<string, object> ReadOrderedObjectDictionary(Func<string, string> keyUpdater = null)
		{
			return ReadTypedObjectDictionary<OrderedDictionary<string, object>>(keyUpdater);
		}

		/// <summary>
		/// Copies the scalar properties of the current JSON object into a new T, converting each
		/// property name through keyUpdater when one is given.
		/// </summary>
		private T ReadTypedObjectDictionary<T>(Func<string, string> keyUpdater = null) where T : IDictionary<string, object>, new()
		{
			T dict = new T();
			string key = null;
			while (_reader.Read())
			{
				switch (_reader.TokenType)
				{
					// Returning here leaves the reader positioned on the object's EndObject token.
					case JsonToken.EndObject:
						return dict;
					case JsonToken.PropertyName:
						key = (string)_reader.Value;
						if (keyUpdater != null)
						{
							key = keyUpdater(key);
						}
						break;
					case JsonToken.String:
						string sval = (string)_reader.Value;
						dict.Add(key, sval);
						break;
					case JsonToken.Integer:
						// Json.NET reports integers as long; they are narrowed to int before being
						// stored.
						int ival = (int)(long)_reader.Value;
						dict.Add(key, ival);
						break;
					case JsonToken.Float:
						double fval = (double)_reader.Value;
						dict.Add(key, fval);
						break;
					case JsonToken.Boolean:
						bool bval = (bool)_reader.Value;
						dict.Add(key, bval);
						break;
					case JsonToken.Date:
						DateTime dtVal = (DateTime)_reader.Value;
						dict.Add(key, dtVal);
						break;
					case JsonToken.Null:
						dict.Add(key, null);
						break;
				}
			}
			// Reached only when the stream ends before an EndObject token.
			throw new InvalidOperationException("Read to end in ReadObjectDictionary");
		}
	}
}
