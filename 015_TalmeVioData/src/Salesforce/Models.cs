/*
 * Declares the Newtonsoft.Json shapes for Salesforce Wave REST payloads: dataset metadata with its
 * main xmd inline, the list of xmd entries, and a query request with its response. Each
 * JsonProperty maps a camelCase JSON key onto a PascalCase property, so renaming a property is
 * safe but changing the attribute text breaks the mapping. Keys absent from the JSON leave the
 * property at its default: null for strings, arrays and objects, false for bool, 0 for int. Three
 * of the response types share the SalesforceResponse base.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json;

namespace TalmeVio.Data.Salesforce
{
    /// <summary>
    /// The debugger shows only Id; XmdsUrl and XmdMain stay null when the response lacks those
    /// keys.
    /// </summary>
    [DebuggerDisplay("{Id}")]
    class WaveDatasetMetadata : SalesforceResponse
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("xmdsUrl")]
        public string XmdsUrl { get; set; }

        [JsonProperty("xmdMain")]
        public Xmd XmdMain { get; set; }

        /// <summary>
        /// Dates, Dimensions, DerivedDimensions, Measures and DerivedMeasures are arrays that stay
        /// null, not empty, when their keys are missing, so readers must check for null before
        /// looping.
        /// </summary>
        public class Xmd
        {
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("dates")]
            public Date[] Dates { get; set; }

            [DebuggerDisplay("{Alias}")]
            public class Date
            {
                [JsonProperty("alias")]
                public string Alias { get; set; }

                [JsonProperty("compact")]
                public bool Compact { get; set; }

                [JsonProperty("description")]
                public string Description { get; set; }

                /// <summary>
                /// Despite the plural name this maps a single JSON object, not an array, whose
                /// string properties hold one entry per date part.
                /// </summary>
                [JsonProperty("fields")]
                public DateInformation Fields { get; set; }

                /// <summary>
                /// An absent firstDayOfWeek or fiscalMonthOffset deserializes as 0, so a missing
                /// key cannot be told apart from an explicit 0.
                /// </summary>
                [JsonProperty("firstDayOfWeek")]
                public int FirstDayOfWeek { get; set; }

                [JsonProperty("fiscalMonthOffset")]
                public int FiscalMonthOffset { get; set; }

                [JsonProperty("isYearEndFiscalYear")]
                public bool IsYearEndFiscalYear { get; set; }

                [JsonProperty("label")]
                public string Label { get; set; }

                [JsonProperty("showInExplorer")]
                public bool ShowInExplorer { get; set; }
            }

            /// <summary>
            /// Every part is typed as string, including the epoch entries, so no numeric parsing
            /// happens at this level.
            /// </summary>
            public class DateInformation
            {
                [JsonProperty("day")]
                public string Day { get; set; }

                [JsonProperty("epochDay")]
                public string EpochDay { get; set; }

                [JsonProperty("epochSecond")]
                public string EpochSecond { get; set; }

                [JsonProperty("fullField")]
                public string FullField { get; set; }

                [JsonProperty("hour")]
                public string Hour { get; set; }

                [JsonProperty("minute")]
                public string Minute { get; set; }

                [JsonProperty("month")]
                public string Month { get; set; }

                [JsonProperty("quarter")]
                public string Quarter { get; set; }

                [JsonProperty("second")]
                public string Second { get; set; }

                [JsonProperty("week")]
                public string Week { get; set; }

                [JsonProperty("year")]
                public string Year { get; set; }
            }

            [DebuggerDisplay("{Label}")]
            public class Dimension
            {
                [JsonProperty("description")]
                public string Description { get; set; }

                [JsonProperty("field")]
                public string Field { get; set; }

                [JsonProperty("fullyQualifiedName")]
                public string FullyQualifiedName { get; set; }

                [JsonProperty("isMultiValue")]
                public bool IsMultiValue { get; set; }

                [JsonProperty("label")]
                public string Label { get; set; }

                [JsonProperty("linkTemplateEnabled")]
                public bool LinkTemplateEnabled { get; set; }

                [JsonProperty("origin")]
                public string Origin { get; set; }

                [JsonProperty("showInExplorer")]
                public bool ShowInExplorer { get; set; }
            }

            public class NumberFormat
            {
                [JsonProperty("decimalDigits")]
                public int DecimalDigits { get; set; }

                [JsonProperty("negativeParentheses")]
                public bool NegativeParentheses { get; set; }
            }

            [DebuggerDisplay("{Label}")]
            public class Measure
            {
                [JsonProperty("description")]
                public string Description { get; set; }

                [JsonProperty("field")]
                public string Field { get; set; }

                [JsonProperty("fullyQualifiedName")]
                public string FullyQualifiedName { get; set; }

                [JsonProperty("label")]
                public string Label { get; set; }

                [JsonProperty("origin")]
                public string Origin { get; set; }

                [JsonProperty("showInExplorer")]
                public bool ShowInExplorer { get; set; }
            }

            /// <summary>
            /// Plain and derived dimensions share the Dimension type, as plain and derived measures
            /// share Measure, so both arrays of a pair read alike.
            /// </summary>
            [JsonProperty("dimensions")]
            public Dimension[] Dimensions { get; set; }

            [JsonProperty("derivedDimensions")]
            public Dimension[] DerivedDimensions { get; set; }

            [JsonProperty("measures")]
            public Measure[] Measures { get; set; }

            [JsonProperty("derivedMeasures")]
            public Measure[] DerivedMeasures { get; set; }
        }
    }

    /// <summary>
    /// Carries the xmds list as type and url pairs; an entry's Url is kept as text and not followed
    /// here.
    /// </summary>
    class WaveXmdMetadata : SalesforceResponse
    {
        public class XmdInfo
        {
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("url")]
            public string Url { get; set; }
        }

        [JsonProperty("xmds")]
        public XmdInfo[] Xmds { get; set; }
    }

    /// <summary>
    /// Serialized as an object with a single query key holding the query text.
    /// </summary>
    class WaveQueryRequest
    {
        [JsonProperty("query")]
        public string Query { get; set; }
    }

    class WaveQueryResponse : SalesforceResponse
    {
        public class WaveQueryResults
        {
            [JsonProperty("records")]
            public TalmeVio.Collections.OrderedDictionary<string, object>[] Records { get; set; }
        }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("responseId")]
        public string ResponseId { get; set; }

        [JsonProperty("query")]
        public string Query { get; set; }

        [JsonProperty("responseTime")]
        public int ResponseTime { get; set; }

        /// <summary>
        /// Null when the response has no results key, so Results must be checked before Records is
        /// read.
        /// </summary>
        [JsonProperty("results")]
        public WaveQueryResults Results { get; set; }
    }
}
