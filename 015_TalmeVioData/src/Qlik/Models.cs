/*
 * Holds the per-app state kept for a Qlik connection and the JSON shapes of the REST list
 * responses. AppInfo owns an IApp and a string-keyed set of FieldInfo entries. Its Dispose
 * releases each field before the app, logging and swallowing failures so one bad handle does not
 * stop the rest. BaseObject and its subclasses map listed items whose text timestamps are parsed
 * into DateTime each time they are read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Qlik.Engine;
using Qlik.Sense.Client;
using Qlik.Sense.Client.Visualizations;
using Newtonsoft.Json;
using System.Diagnostics;

namespace TalmeVio.Data.Qlik
{
    class AppInfo : IDisposable
    {
        // Has the Workbook info as an IApp in pieces
        internal AppInfo(IApp app)
        {
            App = app;
            Fields = new Dictionary<string, FieldInfo>();
        }

        // Clean up
        public void Dispose()
        {
            // Each field gets its own try, so a throwing Dispose on one still lets the others and
            // the app be released; entries whose Field was never set are skipped by the
            // null-conditional call.
            foreach (FieldInfo fieldInfo in Fields.Values)
            {
                try
                {
                    fieldInfo.Field?.Dispose();
                }
                catch (Exception exc)
                {
                    DataAccessor.StaticLogger.Information(exc, "Exception in AppInfo Field Dispose");
                }
            }

            // The app is disposed after the fields whatever happened to them; an exception here is
            // logged at information level and not rethrown.
            try
            {
                App.Dispose();
            }
            catch (Exception exc)
            {
                DataAccessor.StaticLogger.Information(exc, "Exception in AppInfo App Dispose");
            }
        }

        internal IApp App { get; private set; }
        internal Dictionary<string, FieldInfo> Fields { get; private set; }
    }

    class FieldInfo
    {
        internal FieldInfo(string name)
        {
            Name = name;
            // Starts at -1, a value no real count can take, so an unset count can be told apart
            // from a real zero.
            Count = -1;
            Field = null;
            ElemNumbers = new Dictionary<object, int>();
            // An empty array rather than null, so readers can take Length or loop without a null
            // check before any selection is stored.
            Selections = new int[0];
        }
        internal string Name { get; private set; }
        internal int Count { get; set; }
        internal global::Qlik.Engine.Field Field { get; set; }
        internal Dictionary<object, int> ElemNumbers { get; private set; }
        internal int[] Selections { get; set; }
    }

    class GenericResponse<T>
    {
        /// <summary>
        /// One page of items; links holds the href values of the neighbouring and current pages
        /// when the response includes them.
        /// </summary>
        public T[] data;
        public Links links;
    }

    [DebuggerDisplay("{name} - {id}")]
    class BaseObject
    {
        public string id;
        public string name;
        public string description;
        public string createdAt;
        public string updatedAt;

        /// <summary>
        /// Parsed again on every read, not cached; an unparseable or missing createdAt reads as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime CreatedAt => GetDateTime(createdAt);
        public DateTime UpdatedAt => GetDateTime(updatedAt);

        private static DateTime GetDateTime(string dateString)
        {
            // Some strings use the the .000Z
            if (DateTime.TryParseExact(dateString, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dateTimeStamp)
                || DateTime.TryParseExact(dateString, "yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTimeStamp))
                return dateTimeStamp;

            // Null, empty or any other layout yields MinValue instead of an exception, so callers
            // must treat MinValue as no date.
            return DateTime.MinValue;
        }
    }

    class Links
    {
        public Link collection;
        public Link next;
        public Link prev;
        public Link self;
    }

    class Link
    {
        public string href;
    }

    class Space : BaseObject
    {
        public string type;
    }

    class Item : BaseObject
    {
        public string spaceId;
        public string resourceId;
    }

    // Extended for selections by adding property
    class HyperCubeDimensionDefWithSelections : HyperCubeDimensionDef
    {
        /// <summary>
        /// NullValueHandling.Ignore drops the selections key when the array is null, so the
        /// serialized definition then looks like a plain HyperCubeDimensionDef.
        /// </summary>
        [JsonProperty(PropertyName = "selections", NullValueHandling = NullValueHandling.Ignore)]
        public string[] Selections { get; set; }
    }
}
