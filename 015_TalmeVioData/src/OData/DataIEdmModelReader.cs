/*
 * Turns an entity data model read through Microsoft.Data.Edm into flat string dictionaries and
 * rowset schemas for the data layer. Entity sets and function imports are gathered from every
 * entity container. Each one is described by a dictionary keyed by XL3_ names. ReadColumns looks a
 * query's name up in those lists and builds columns from the entity type's namespace and name,
 * while ReadParameters lists a function import's parameters. Property and parameter types pass
 * through ConvertType to reach the coarse DataTypes set.
 */
using Simple.OData.Client;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Edm;
using Microsoft.Data.Edm.Expressions;
using TalmeVio.Data.Relational;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.OData
{
    class DataIEdmModelReader : IEdmModelReader
    {
        IEdmModel meta;

        public DataIEdmModelReader(IEdmModel meta)
        {
            V3Adapter.Reference();
            this.meta = meta;
        }

        IEnumerable<IEdmEntityContainer> EntityContainers => meta.EntityContainers();

        /// <summary>
        /// Flattens the elements of all containers into one sequence filtered by type, so the
        /// indexes below run across containers instead of restarting in each one.
        /// </summary>
        IEnumerable<T> IterateElements<T>() => EntityContainers.SelectMany(container => container.Elements).OfType<T>();

        IEnumerable<IEdmFunctionImport> Functions => IterateElements<IEdmFunctionImport>();
        IEnumerable<IEdmEntitySet> Tables => IterateElements<IEdmEntitySet>();

        public List<Dictionary<String, String>> ReadTables() { 
            // Index i is the zero-based position across all entity sets, and the set name fills
            // both caption and name; for example, a set Orders of type Sales.Order gives name
            // Orders, entity type Order and namespace Sales.
            return Tables.Select((el, i) => new Dictionary<String, String>()
            {
                { "XL3_TABLE_INDEX", i.ToString() },
                { "XL3_TABLE_CAPTION", el.Name },
                { "XL3_TABLE_NAME", el.Name },
                { "XL3_ENTITY_TYPE", el.ElementType.Name },
                { "XL3_ENTITY_NAMESPACE", el.ElementType.Namespace },
                { "XL3_OBJECT_TYPE", "EntitySet" }
            }).ToList(); }

        /// <summary>
        /// When a function import's EntitySet is not an entity set reference, set is null and both
        /// entity keys hold null; ReadColumns takes that pair of nulls to mean a scalar result
        /// described by XL3_TYPE.
        /// </summary>
        public List<Dictionary<String, String>> ReadFunctions() =>
            Functions.Select(el => new {el, set = el.EntitySet as IEdmEntitySetReferenceExpression})
                .Select((pair, i) => new Dictionary<string, string>
                                            {
                                                {"XL3_TABLE_INDEX", i.ToString()},
                                                {"XL3_TABLE_CAPTION", pair.el.Name},
                                                {"XL3_TABLE_NAME", pair.el.Name},
                                                { "XL3_TYPE", pair.el.ReturnType.FullName()},
                                                { "XL3_ENTITY_TYPE", pair.set?.ReferencedEntitySet.ElementType.Name},
                                                { "XL3_ENTITY_NAMESPACE", pair.set?.ReferencedEntitySet.ElementType.Namespace},
                                                {"XL3_OBJECT_TYPE", "FunctionImport"}
                                            })
                .ToList();

        public bool IsFunction(ODataTable query) { return Functions.Any(f => f.Name == query.Name); }

        public RowsetSchema ReadColumns(ODataTable query)
        {
            // A name found among the function imports is looked up in the function list even if an
            // entity set shares it; First throws when no entry has the name.
            var tblOrFunc = ( IsFunction(query) ? ReadFunctions() : ReadTables()).First(tbl => tbl["XL3_TABLE_NAME"] == query.Name);
            var ns = tblOrFunc["XL3_ENTITY_NAMESPACE"];
            var type = tblOrFunc["XL3_ENTITY_TYPE"];

            IEnumerable<RowsetColumn> res;

            if ((ns == null) && (type == null))
            {
                res = ModelReaderUtils.GetScalarFunctionRowsetSchema(tblOrFunc);
            }
            else
            {
                // Rebuilds the qualified name, so Sales plus Order gives Sales.Order; a type that
                // is not declared, or is not an entity type, yields an empty schema instead of an
                // error.
                var eType = meta.FindDeclaredType(ns + "." + type) as IEdmEntityType;

                if (eType == null) return new RowsetSchema();

                // Columns are numbered from 0 in property order, with the property name passed for
                // both name arguments.
                res = eType.Properties().Select((p, i) => new RowsetColumn(i, p.Name, p.Name, ConvertType(p.Type), 0));
            }

            return RowsetSchema.FromRowsetColumns(res);
        }

        public RowsetSchema ReadParameters(ODataTable query)
        {
            // First throws when no function import has the query's name; parameters keep their
            // declared order as indexes 0, 1, 2 and so on.
            return RowsetSchema.FromRowsetColumns(
                                                  Functions.First(f => f.Name == query.Name)
                                                                     .Parameters
                                                                     .Select((p, i) => new RowsetColumn(i, p.Name, p.Name, ConvertType(p.Type), 0))
                                                 );
        }

        DataTypes ConvertType(IEdmTypeReference type)
        {
            // Only the primitive kinds listed below get a specific type; every other kind, String
            // and Guid among them, ends as Other.
            switch (type.PrimitiveKind())
            {
                case EdmPrimitiveTypeKind.Boolean:
                    return DataTypes.Boolean;
                case EdmPrimitiveTypeKind.Decimal:
                case EdmPrimitiveTypeKind.Double:
                case EdmPrimitiveTypeKind.Single:
                case EdmPrimitiveTypeKind.SByte:
                case EdmPrimitiveTypeKind.Int16:
                case EdmPrimitiveTypeKind.Int32:
                case EdmPrimitiveTypeKind.Int64:
                case EdmPrimitiveTypeKind.Byte:
                    return DataTypes.Numeric;
                // DateTimeOffset maps to Date like DateTime; Time is a time span and is read as text.
                case EdmPrimitiveTypeKind.DateTimeOffset:
                case EdmPrimitiveTypeKind.DateTime:
                    return DataTypes.DateTime;
                case EdmPrimitiveTypeKind.Time:
                default:
                    return DataTypes.Other;
            }
        }
    }
}
