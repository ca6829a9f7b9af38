/*
 * Declares how an OData model is read: tables and functions come back as lists of string-keyed
 * dictionaries, a table can be tested for being a function, and its columns or parameters are read
 * as a RowsetSchema.
 */
using System.Collections.Generic;
using System.Web;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Csdl;
using Microsoft.OData.Edm.Library;
using Microsoft.OData.Edm.Validation;
using Newtonsoft.Json;
using TalmeVio.Data.Access;
using TalmeVio.Data.Cache;
using TalmeVio.Data.Relational;
using TalmeVio.Resources;

namespace TalmeVio.Data.OData
{
    internal interface IEdmModelReader
    {
        List<Dictionary<string, string>> ReadTables();
        List<Dictionary<string, string>> ReadFunctions();
        bool IsFunction( ODataTable table );
        RowsetSchema ReadColumns( ODataTable table );
        RowsetSchema ReadParameters( ODataTable table );
    }
}
