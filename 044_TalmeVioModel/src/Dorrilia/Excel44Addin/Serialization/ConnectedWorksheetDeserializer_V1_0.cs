/*
 * Reads and removes the version 1.0 data that a worksheet keeps in named properties, leaving
 * subclasses to decide how a property is read or deleted. TryDeserialize fetches the connection
 * data and metadata JSON strings and turns them into objects. Clear deletes all three named
 * properties, logging and swallowing any failure one property at a time.
 */
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;

namespace TalmeVio.Model.Dorrilia.Excel44Addin.Serialization
{
    public abstract class ConnectedWorksheetDeserializer_V1_0 : IConnectedWorksheetDeserializer_V1_0
    {
        public static string DorriliaConnectionDataPropertyName_V1_0 = "Dorrilia";
        public static string SheetMetadataPropertyName_V1_0 = "SheetMetaData";
        public static string LardPropertyName_V1_0 = "LastRetrievedData";

        protected ITalmeVioLogger _logger;

        /// <summary>
        /// When no logger is passed, one is resolved from the current service provider as the
        /// object is built.
        /// </summary>
        public ConnectedWorksheetDeserializer_V1_0(ITalmeVioLogger logger = null)
        {
            _logger = logger ?? ServiceProvider.Current.GetInstance<ITalmeVioLogger>();
        }

        public bool TryDeserialize(Worksheet sheet, out ConnectedWorksheet_V1_0 dorriliaSheet)
        {
            // The bool results are ignored, so implementations must leave the out value null when
            // a property is missing; a null string is what marks absence below.
            TryGetWorksheetPropertyValue(sheet, DorriliaConnectionDataPropertyName_V1_0, out string dorriliaConnectionData);
            TryGetWorksheetPropertyValue(sheet, SheetMetadataPropertyName_V1_0, out string sheetMetadataString);
            string lard = null;

            // Succeeds if any property string is present, and a missing one stays null on the
            // result. The connection data is read with JsonSettings_V1_0, while the metadata uses
            // default settings.
            if (dorriliaConnectionData != null || sheetMetadataString != null || lard != null)
            {
                dorriliaSheet = new ConnectedWorksheet_V1_0()
                {
                    DorriliaConnectionData = dorriliaConnectionData == null ? null : JsonConvert.DeserializeObject<List<DorriliaConnectionData_V1_0>>(dorriliaConnectionData, new JsonSettings_V1_0()),
                    Metadata = sheetMetadataString == null ? null : JsonConvert.DeserializeObject<SheetMetadata_V1_0>(sheetMetadataString),
                };
                return true;
            }
            dorriliaSheet = null;
            return false;
        }


        public void Clear(Worksheet sheet)
        {
            DeleteProperty(sheet, DorriliaConnectionDataPropertyName_V1_0);
            DeleteProperty(sheet, SheetMetadataPropertyName_V1_0);
            DeleteProperty(sheet, LardPropertyName_V1_0);
        }

        private void DeleteProperty(Worksheet sheet, string propertyName)
        {
            // Catching failures per property lets Clear go on to the remaining properties after
            // one deletion throws.
            try
            {
                DeleteWorksheetProperty(sheet, propertyName);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "WorkbookPropertyRepository DeleteProperty: failed to get workbook property with name {propertyName}", propertyName);
            }
        }

        protected abstract bool TryGetWorksheetPropertyValue(Worksheet sheet, string propertyName, out string propertyValue);

        protected abstract void DeleteWorksheetProperty(Worksheet sheet, string propertyName);
    }
}
