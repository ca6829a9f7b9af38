/*
 * Passes a Reporting API v4 Report to a RowsetReaderHandler as a series of callbacks. The order is
 * OnBegin, then headers if the handler wants them, then data if it wants it, then OnEnd. Columns
 * are numbered with dimensions first and metrics after, and captions come from the column metadata
 * given to the constructor, falling back to the raw name. Numeric metric values are scaled by
 * their metric type before being passed on.
 */
using Google.Apis.AnalyticsReporting.v4.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalmeVio.Data.Access;

namespace TalmeVio.Data.Google.Analytics
{
    // Read the reponse returned from the server into the Columns and Relational tables.
    public class RowsetReader
    {
        Report _report;
        RowsetReaderHandler _handler;
        /// <summary>
        /// Column name to caption; ToDictionary throws when two entries share a column name.
        /// </summary>
        Dictionary<string, string> _fieldCaptions;
        /// <summary>
        /// Per metric position: 0 plain, or percent or time for scaling; null when the report has
        /// no metric header entries.
        /// </summary>
        int[] _colTypes;

        // CSDL-like MetricHeader types
        const int ColumnTypePercent = 1;
        const int ColumnTypeTime = 2;
        /// <summary>
        /// Time metrics arrive in seconds and are divided by this to give days.
        /// </summary>
        const int SecondsInADay = 86400;

        public RowsetReader(Report report, RowsetReaderHandler handler, List<Dictionary<string, string>> columns)
        {
            _report = report;
            _handler = handler;
            _fieldCaptions = columns.ToDictionary(c => c["XL3_COLUMN_NAME"], c => c["XL3_COLUMN_CAPTION"]);
        }

        public void ReadAll()
        {
            _handler.OnBegin();

            // Metric types are taken whether or not headers are read, so data is scaled the same.
            _colTypes = _report.ColumnHeader?.MetricHeader?.MetricHeaderEntries?
                .Select(m => m.Type == "PERCENT" ? ColumnTypePercent : m.Type == "TIME" ? ColumnTypeTime : 0).ToArray();

            if (_handler.ReadHeaders)
            {
                _handler.OnBeforeHeaders();
                int nCol = 0;
                if (_report.ColumnHeader?.Dimensions != null)
                {
                    foreach (var dim in _report.ColumnHeader.Dimensions)
                    {
                        string caption;
                        if (!_fieldCaptions.TryGetValue(dim, out caption))
                        {
                            caption = dim;
                        }
                        // Dimensions are always reported as strings.
                        _handler.OnHeader(new RowsetColumn(nCol, dim, caption, DataTypes.String, 0));
                        nCol++;
                    }
                }

                if (_report.ColumnHeader?.MetricHeader?.MetricHeaderEntries != null)
                {
                    foreach (var m in _report.ColumnHeader.MetricHeader.MetricHeaderEntries)
                    {
                        string caption;
                        if (!_fieldCaptions.TryGetValue(m.Name, out caption))
                        {
                            caption = m.Name;
                        }
                        // The metric type maps through its CSDL type to a DataTypes value.
                        _handler.OnHeader(new RowsetColumn(nCol, m.Name, caption, Properties.Column.GetDataType(DataAccessor.GetCsdlDataType(m.Type)), 0));
                        nCol++;
                    }
                }
                _handler.OnAfterHeaders();
            }

            if (_handler.ReadData)
            {
                _handler.OnBeforeData();
                if (_report.Data?.Rows != null)
                {
                    for (int nRow = 0; nRow < _report.Data.Rows.Count; nRow++)
                    {
                        ReportRow row = _report.Data.Rows[nRow];
                        int nCol = 0;
                        if (row.Dimensions != null)
                        {
                            // nCol ends at the row's dimension count, which is then the offset for
                            // the metric columns.
                            for (; nCol < row.Dimensions.Count; nCol++)
                            {
                                _handler.OnData(nCol, nRow, row.Dimensions[nCol]);
                            }
                        }
                        if (row.Metrics != null)
                        {
                            // The v4 API puts all metrics into Metrics[0].Values
                            var rowMetrics = row.Metrics[0].Values;
                            for (int nColMetric = 0; nColMetric < rowMetrics.Count; nColMetric++)
                            {
                                string v = rowMetrics[nColMetric];
                                double d;
                                // Parsed values are scaled: a PERCENT "12.5" becomes 0.125 and a
                                // TIME "43200" becomes 0.5 of a day. When there is no type
                                // information, every metric is treated as plain.
                                if (double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                                {
                                    switch (_colTypes?[nColMetric] ?? 0)
                                    {
                                        case ColumnTypePercent:
                                            d /= 100.0;
                                            break;
                                        case ColumnTypeTime:
                                            d /= SecondsInADay;
                                            break;
                                    }
                                    _handler.OnData(nCol + nColMetric, nRow, d);
                                }
                                else
                                {
                                    // Values that don't parse as numbers pass through as the raw
                                    // string.
                                    _handler.OnData(nCol + nColMetric, nRow, v);
                                }
                            }
                        }
                    }
                }
                _handler.OnAfterData();
            }

            _handler.OnEnd();
        }
    }
}
