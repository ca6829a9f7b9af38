/*
 * Specialises the ADOMD accessor for Analysis Services. Opening a connection fails when the
 * settings require an effective user and none is given. Dimension metadata can be rewritten so
 * that a parent-child hierarchy becomes the default, and "Measures" is filtered out of known
 * dimension and hierarchy names. Writeback is retried, with equal allocation replacing weighted
 * allocation for one instruction at a time, when the server rejects a weighted write with a
 * specific error. For error codes, the tabular SSAS mapping is tried before the inherited lookup.
 */
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.AnalysisServices.Settings;
using TalmeVio.Data.AnalysisServices.Xmla;
using static TalmeVio.Data.AnalysisServices.QueryReader;

namespace TalmeVio.Data.XmlaDataAccessors
{
    public class AnalysisServicesDataAccessor : AdomdDataAccessor
    {
        public AnalysisServicesDataAccessor(System.Globalization.CultureInfo currentCulture, IXmlaProviderFactory factory) : base(currentCulture, factory)
        {
        }

        /// <summary>
        /// Null when Settings is another type; every use reads null as the feature being off
        /// through "?? false".
        /// </summary>
        private AnalysisServicesSettings ASSettings => Settings as AnalysisServicesSettings;

        /// <summary>
        /// Activity ids are sent only when IsAnalysisServices accepts the connection type.
        /// </summary>
        protected override bool SendActivityId(Connection conn)
        {
            // Analysis Services only
            return DataExtensions.IsAnalysisServices(conn.Type);
        }

        protected override void Open(Connection conn, IXmlaConnection xmlaConn)
        {
            if (ASSettings?.RequiresEffectiveUser ?? false)
            {
                // A missing key or an IsNullOrEmpty value stops the open before base.Open is
                // called.
                if (!conn.Properties.TryGetValue("EffectiveUserName", out var user) || user.IsNullOrEmpty())
                {
                    throw new Exception("RequiresEffectiveUser: User context is missing");
                }
            }

            base.Open(conn, xmlaConn);
        }


        protected override void ConfigureCommand(Connection conn, IXmlaCommand cmd, QueryTypes queryType, MdxCommandPropertyCollection commandProperties = null)
        {
            // The Analysis Services setup runs before the base configuration is applied to the
            // same command.
            ConfigureAnalysisServicesCommand(cmd);
            base.ConfigureCommand(conn, cmd, queryType, commandProperties);
        }

        protected override void FixMetadata(Connection Conn, Guid Schema, List<Dictionary<string, string>> Rowset)
        {
            base.FixMetadata(Conn, Schema, Rowset);

            if (Schema == Schemas.Dimensions && (ASSettings?.UseParentChildHierarchyAsDefaultHiererchy ?? false))
            {
                // One hierarchy fetch serves the whole rowset, whereas the single-row overload
                // below fetches only that dimension's hierarchies.
                var hiers = GetHierarchies(Conn);

                FixMetadataList(Conn, Rowset, (c, row) =>
                {
                    FixDimensionMetadata(c, row, hiers);
                });
            }
        }

        protected override void FixMetadata(Connection Conn, Guid Schema, Dictionary<string, string> Row)
        {
            base.FixMetadata(Conn, Schema, Row);

            if (Schema == Schemas.Dimensions && (ASSettings?.UseParentChildHierarchyAsDefaultHiererchy ?? false))
            {
                var hiers = GetDimHiers(Conn, Row["DIMENSION_UNIQUE_NAME"]);
                FixDimensionMetadata(Conn, Row, hiers);
            }
        }

        void FixDimensionMetadata(Connection Conn, Dictionary<string, string> Row, List<Dictionary<string, string>> Hierarchies)
        {
            var dimUN = Row["DIMENSION_UNIQUE_NAME"];

            // Takes the first parent-child hierarchy of this dimension in list order; when there
            // is none, the row is left unchanged.
            string defaultHier = Hierarchies.Where(h => h["DIMENSION_UNIQUE_NAME"] == dimUN).FirstOrDefault(h =>
            {
                AccessorBase.GetHierOriginProps(h["HIERARCHY_ORIGIN"], out var isParentChild, out var isUserDefined);
                return isParentChild;
            })?["HIERARCHY_UNIQUE_NAME"];

            if (defaultHier != null)
                Row["DEFAULT_HIERARCHY"] = Row["XL3_DEFAULT_HIERARCHY"] = defaultHier;
        }

        protected override IEnumerable<string> GetKnownObjectUniqueNames(Guid Schema, List<string> KnownObjects)
        {
            if (Schema == Schemas.Hierarchies || Schema == Schemas.Dimensions)
            {
                // Measures is an invalid DIMENSION / HIERARCHY unique Name on AS
                return KnownObjects.Where(un => un != "Measures");
            }

            return base.GetKnownObjectUniqueNames(Schema, KnownObjects);
        }

        // AS - allocate equally fallback when we can't weighted
        public override string ExecuteWriteback(Connection Conn, IEnumerable<ValueTuple> Instructions, WritebackOptions options)
        {
            // Indexes of instructions that we can't do weighted against - that we've tried equal on
            HashSet<int> writeToAllocateEqually = new HashSet<int>();

            // Each pass either returns, rethrows, or adds one new instruction index to the equal
            // set, and only weighted instructions are added, so there is at most one retry per
            // instruction.
            var shouldRetry = true;
            while (shouldRetry)
            {
                try
                {
                    // Cleared at the start of each pass so that only a recognised failure in the
                    // catch causes another pass.
                    shouldRetry = false;

                    // Make instructions to perform...
                    var writeUpdates = Instructions.Select((instr, idx) =>
                    {
                        if (!writeToAllocateEqually.Contains(idx))
                            return instr;

                        // Replace with equal allocation
                        return new ValueTuple(
                            instr.InitialValue,
                            instr.NewValue,
                            instr.Tuple,
                            "USE_EQUAL_ALLOCATION",
                            null,
                            null,
                            null,
                            null,
                            null);
                    });

                    return base.ExecuteWriteback(Conn, writeUpdates, options);
                }
                catch (Exception e) // AS Parent-Child weighted allocation is impossible for some values
                {
                    // A retry needs both a writeback error tied to a specific instruction (index
                    // not -1) and the XMLA error code checked below.
                    var wEx = e.FindException<WritebackException>(w => w.WriteIndex != -1);
                    var xEx = e.FindException<XmlaErrorResponseException>(x => x.ErrorCode == -1054212081);

                    if (wEx != null
                        && xEx != null
                        && !writeToAllocateEqually.Contains(wEx.WriteIndex))
                    {
                        // An index beyond the instruction list yields null here, so the exception
                        // is rethrown.
                        var instr = Instructions.ElementAtOrDefault(wEx.WriteIndex);

                        if (instr != null)
                        {
                            if (instr.AllocationMethod == "USE_WEIGHTED_ALLOCATION"
                                || instr.AllocationMethod == "USE_WEIGHTED_INCREMENT")
                            {
                                writeToAllocateEqually.Add(wEx.WriteIndex);
                                shouldRetry = true;
                            }
                        }
                    }

                    if (!shouldRetry)
                    {
                        // Unrecognised errors, non-weighted instructions and indexes that were
                        // already retried all rethrow with the original stack.
                        throw;
                    }
                }
            }

            return null;
        }

        protected override bool TryGetExceptionErrorCodeImpl(Connection conn, Exception ex, out int errorCode)
        {
            // The tabular SSAS mapping takes precedence over the ADOMD and base lookups.
            if (TryGetErrorCodeForSsas(conn, ex, out errorCode))
                return true;

            return base.TryGetExceptionErrorCodeImpl(conn, ex, out errorCode);
        }
    }
}
