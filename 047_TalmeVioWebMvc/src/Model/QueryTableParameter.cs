/*
 * Holds one query-table parameter. Name, data type, refresh flag and value can be set freely.
 * Prompt text, source range address and parameter type are read-only to callers and set through
 * internal setters within this assembly.
 */
using System;
using TalmeVio.Model;
using TalmeVio.Xml.Serialization;
using SpreadsheetGear;

namespace TalmeVio.Web.Mvc.Model
{
    public class QueryTableParameter : TalmeVio.Model.QueryTableParameter
    {
        public override string Name
        {
            get;
            set;
        }

        public override QueryTableParameterDataType DataType
        {
            get;
            set;
        }

        public override bool RefreshOnChange
        {
            get;
            set;
        }

        /// <summary>
        /// For Cell parameters, QueryTableParameterCollection.GetReferenceValues overwrites this
        /// whenever the source cell's value differs.
        /// </summary>
        public override object Value
        {
            get;
            set;
        }

        private string _promptString;
        public override string PromptString
        {
            get
            {
                return this._promptString;
            }
        }

        internal void SetPromptString(string value)
        {
            this._promptString = value;
        }


        private string _sourceRangeAddress;
        /// <summary>
        /// This is either "Sheet!A1" or a bare "A1"; GetReferenceValues splits it on '!' to find
        /// the sheet.
        /// </summary>
        public override string SourceRangeAddress
        {
            get
            {
                return this._sourceRangeAddress;
            }
        }

        internal void SetSourceRangeAddress(string value)
        {
            this._sourceRangeAddress = value;
        }

        private QueryTableParameterType _type;
        public override QueryTableParameterType Type
        {
            get
            {
                return this._type;
            }
        }

        internal void SetType(QueryTableParameterType value)
        {
            this._type = value;
        }

    }
}
