/*
 * Provides helpers for subclasses that read from a JsonTextReader kept in a protected field. Each
 * helper starts at the reader's current position and advances the reader past what it consumes.
 * One helper builds a string map from an array of key/value pairs. The others build a map of
 * scalar values from a JSON object, either plain or ordered, and can optionally rewrite each key.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using TalmeVio.Collections;

namespace TalmeVio.Data.Lordanor {
  class QueryReaderBase {
    protected JsonTextReader _reader;

    public QueryReaderBase (JsonTextReader reader) {
      _reader = reader;
    }

    protected void Skip() {
      HttpJsonDataAccessorBase.Skip(_reader);
    }

    /// <summary>
    /// Within each object, the string under keyName becomes the entry key and any other string
    /// property becomes its value, so the key must come first. For example, {"id":"a","v":"b"} with
    /// keyName "id" adds a→b. Reading stops at the first EndArray.
    /// </summary>
    protected Dictionary<string, string> ReadStringDictionaryFromArray (string keyName, string valueName) {
      Dictionary<string, string> dict = new();
      string key = null;
      string name = null;

      bool done = false;
      while (!done && _reader.Read()) {
        switch (_reader.TokenType) {
          case JsonToken.PropertyName:
            key = (string)_reader.Value;
            break;

          case JsonToken.String:
            string val = (string)_reader.Value;

            if (key == keyName) {
              name = val;
            }
            else {
              // Dictionary.Add throws on a repeated name or on a null one, so a value that appears
              // before any keyName string fails.
              dict.Add(name, val);
            }

            break;

          case JsonToken.EndArray:
            done = true;
            break;
        }
      }
      
      return dict;
    }


    /// <summary>
    /// Reads a dictionary from a json object where the properties map to the dictionary keys
    /// and the values can be any scalar json type
    /// </summary>
    protected Dictionary<string, object> ReadObjectDictionary(Func<string, string> keyUpdater = null) {
      return ReadTypedObjectDictionary<Dictionary<string, object>>(keyUpdater);
    }


    /// <summary>
    /// Reads a dictionary from a json object where the properties map to the dictionary keys
    /// and the values can be any scalar json type
    /// </summary>
    protected OrderedDictionary<string, object> ReadOrderedObjectDictionary (Func<string, string> keyUpdater = null) {
      return ReadTypedObjectDictionary<OrderedDictionary<string, object>>(keyUpdater);
    }

    /// <summary>
    /// Both public wrappers call this method; the type parameter only picks the dictionary kind.
    /// Each scalar is stored under the last property name seen, after keyUpdater has rewritten that
    /// name.
    /// </summary>
    T ReadTypedObjectDictionary<T>(Func<string, string> keyUpdater = null) where T : IDictionary<string, object> ,new() {
      T dict = new();
      string key = null;

      while (_reader.Read()) {
        switch (_reader.TokenType) {
          // Returns at the first EndObject and leaves the reader positioned on it.
          case JsonToken.EndObject:
            return dict;

          case JsonToken.PropertyName: {
              key = (string)_reader.Value;
              if (keyUpdater != null) key = keyUpdater(key);
              break;
            }


          case JsonToken.String: {
              string val = (string)_reader.Value;
              dict.Add(key, val);
              break;
            }


          case JsonToken.Integer: {
              // Json.NET supplies integers as boxed long values, so the value is unboxed as long
              // before it is narrowed to int.
              int val = (int)(long)_reader.Value;
              dict.Add(key, val);
              break;
            }


          case JsonToken.Float: {
              double val = (double)_reader.Value;
              dict.Add(key, val);
              break;
            }

          case JsonToken.Boolean: {
              bool val = (bool)_reader.Value;
              dict.Add(key, val);
              break;
            }

          case JsonToken.Date: {
              DateTime val = (DateTime)_reader.Value;
              dict.Add(key, val);
              break;
            }

          case JsonToken.Null: {
              dict.Add(key, null);
              break;
            }
        }
      }
      // This is reached only when the input ends before the object closes.
      throw new InvalidOperationException("Read to end in ReadObjectDictionary");
    }
  }
}
