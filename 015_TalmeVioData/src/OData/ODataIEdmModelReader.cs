/*
 * Does the same job as DataIEdmModelReader for models read through Microsoft.OData.Edm. It lists
 * entity sets and function imports as string dictionaries with XL3_ keys and builds rowset schemas
 * for columns and parameters. This model exposes a single EntityContainer. Entity types are
 * reached through EntityType(), and function signatures through the import's Function. ReadColumns
 * relies on ReadTables and ReadFunctions using the same keys, and ConvertType maps property and
 * parameter types into DataTypes.
 */
using Simple.OData.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Expressions;
using TalmeVio.Data.Relational;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.OData
{
    class ODataIEdmModelReader : IEdmModelReader
    {
        IEdmModel meta;

        public ODataIEdmModelReader(IEdmModel meta)
        {
            Simple.OData.Client.V4Adapter.Reference();
            this.meta = meta;
        }

        /// <summary>
        /// Wraps the one container in a sequence so IterateElements can flatten it the same way as
        /// a list of containers.
        /// </summary>
        IEnumerable<IEdmEntityContainer> EntityContainers
        {
            get
            {
                yield return meta.EntityContainer;
            }
        }

        IEnumerable<T> IterateElements<T>() => EntityContainers.SelectMany(container => container.Elements).OfType<T>();

        IEnumerable<IEdmFunctionImport> Functions => IterateElements<IEdmFunctionImport>();
        IEnumerable<IEdmEntitySet> Tables => IterateElements<IEdmEntitySet>();

        public List<Dictionary<String, String>> ReadTables()
        {
            // Indexes start at 0 in element order; the cast to IEdmNavigationSource gives access
            // to the EntityType() extension for the set's entity type.
            return Tables.Select((el, i) => new Dictionary<String, String>()
            {
                { "XL3_TABLE_INDEX", i.ToString() },
                { "XL3_TABLE_CAPTION", el.Name },
                { "XL3_TABLE_NAME", el.Name },
                { "XL3_ENTITY_TYPE", ((IEdmNavigationSource)el).EntityType().Name },
                { "XL3_ENTITY_NAMESPACE", ((IEdmNavigationSource)el).EntityType().Namespace },
                { "XL3_OBJECT_TYPE", "EntitySet" }
            }).ToList();
        }

        /// <summary>
        /// The return type and parameters live on the imported function; a null set leaves both
        /// entity entries null, which ReadColumns treats as a scalar result.
        /// </summary>
        public List<Dictionary<String, String>> ReadFunctions() =>
            Functions.Select(el => new {el, set = el.EntitySet as IEdmEntitySetReferenceExpression})
                .Select((pair, i) => new Dictionary<string, string>
                    {
                        {"XL3_TABLE_INDEX", i.ToString()},
                        {"XL3_TABLE_CAPTION", pair.el.Name},
                        {"XL3_TABLE_NAME", pair.el.Name},
                        {"XL3_TYPE", pair.el.Function.ReturnType.FullName()},
                        {"XL3_ENTITY_TYPE", pair.set?.ReferencedEntitySet.EntityType().Name},
                        {"XL3_ENTITY_NAMESPACE", pair.set?.ReferencedEntitySet.EntityType().Namespace},
                        {"XL3_OBJECT_TYPE", "FunctionImport"}
                    })
                .ToList();

        public bool IsFunction(ODataTable query) { return Functions.Any(f => f.Name == query.Name); }

        public RowsetSchema ReadColumns(ODataTable query)
        {
            // Function imports win over entity sets of the same name, and First throws if nothing
            // matches.
            var tblOrFunc = (IsFunction(query) ? ReadFunctions() : ReadTables()).First(tbl => tbl["XL3_TABLE_NAME"] == query.Name);
            var ns = tblOrFunc["XL3_ENTITY_NAMESPACE"];
            var type = tblOrFunc["XL3_ENTITY_TYPE"];

            IEnumerable<RowsetColumn> res;

            if ((ns == null) && (type == null))
            {
                res = ModelReaderUtils.GetScalarFunctionRowsetSchema(tblOrFunc);
            }
            else
            { 
                // Undeclared names and non-entity types both give an empty schema.
                var eType = meta.FindDeclaredType(ns + "." + type) as IEdmEntityType;

                if (eType == null) return new RowsetSchema();

                // Properties become columns 0, 1, 2 and so on in declared order, with the name
                // passed for both name arguments.
                res = eType.Properties().Select((p, i) => new RowsetColumn(i, p.Name, p.Name, ConvertType(p.Type), 0));
            }

            return RowsetSchema.FromRowsetColumns(res);
        }

        public RowsetSchema ReadParameters(ODataTable query)
        {
            // First throws if the name matches no function import; parameter order sets the
            // indexes.
            return RowsetSchema.FromRowsetColumns(
                                                  Functions.First(f => f.Name == query.Name)
                                                                     .Function
                                                                     .Parameters
                                                                     .Select((p, i) => new RowsetColumn(i, p.Name, p.Name, ConvertType(p.Type), 0))
                                                 );
        }

        DataTypes ConvertType(IEdmTypeReference type)
        {
            // Kinds not listed here, such as String or Guid, fall to Other.
            switch (type.PrimitiveKind())
            {
                case EdmPrimitiveTypeKind.Boolean:
                    return DataTypes.Boolean;
                case EdmPrimitiveTypeKind.Double:
                case EdmPrimitiveTypeKind.Single:
                case EdmPrimitiveTypeKind.SByte:
                case EdmPrimitiveTypeKind.Int16:
                case EdmPrimitiveTypeKind.Int32:
                case EdmPrimitiveTypeKind.Int64:
                case EdmPrimitiveTypeKind.Byte:
                case EdmPrimitiveTypeKind.Decimal:
                    return DataTypes.Numeric;
                // The version 4 Date and DateTimeOffset kinds map to Date.
                case EdmPrimitiveTypeKind.DateTimeOffset:
                case EdmPrimitiveTypeKind.Date:
                    return DataTypes.DateTime;
                default:
                    return DataTypes.Other;
            }
        }
    }
}
