/*
 * Turns a Map's data range into the JSON the front end plots: one map spec for each distinct value
 * in the first column, each holding places with location, tooltip and label text, size, colour,
 * optional icon and pie values, followed by legend entries. GetJsonFromRange picks a column layout
 * from the first enabled layer (markers, then polygons, then lines) and reads the range into a
 * Rowset. It then computes min/max ranges for colour, size and pie totals, and walks the rows,
 * keeping only those that pass the place, location, colour and size checks. Categorise colours are
 * assigned during that loop in a dictionary that the categories legend reads afterwards, so the
 * legends are built last. GetStylesJson and GetMapSize are separate entry points, and GetMapSize
 * sizes each map from the MapCount of a Result.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Model;
using TalmeVio.View.DataView;

namespace TalmeVio.View
{
	/// <summary>
	/// Class that takes in a Map object, and generates all the necessary serialisation of it, formatted for the front end.
	/// </summary>
	public class MapSerialiser
	{
		/// <summary>
		/// Settings and data source read by every method; the serialiser never assigns it after
		/// construction.
		/// </summary>
		private Map _map;
		private CultureInfo _currentCulture;
		/// <summary>
		/// Used by ResolveText for the %size%, %color% and column placeholders.
		/// </summary>
		private TextResolver _resolver;

		/// <summary>
		/// The serialised result.
		/// </summary>
		public class Result
		{
			/// <summary>
			/// JSON of the place-specified map name, plus places with values and colours and sizes.
			/// </summary>
			public string Json { get; private set; }
			/// <summary>
			/// Total number of map specifications.
			/// </summary>
			public int MapCount { get; private set; }

			/// <summary>
			/// Create serialised result data.
			/// </summary>
			/// <param name="json"></param>
			/// <param name="mapCount"></param>
			public Result(string json, int mapCount)
			{
				Json = json;
				MapCount = mapCount;
			}
		}

		/// <summary>
		/// Create a new serialiser.
		/// </summary>
		/// <param name="map">Data to serialize.</param>
		/// <param name="CurrentCulture">CurrentCulture to parse the Map with.</param>
		public MapSerialiser(Map map, CultureInfo CurrentCulture)
		{
			_map = map;
			_currentCulture = CurrentCulture;
			_resolver = new TextResolver(_currentCulture, DataSourceTypes.Range);
			// The format strings later passed to the resolver come from
			// NumberFormatConvertor.ConvertExcelFormatStringToDotNet.
			_resolver.FormatStringsConvertedToDotNet = true;
		}

		/// <summary>
		/// Legend steps are half the range apart, so three steps land on min, midpoint and max; for
		/// a range of 10..30 the entries are 10, 20 and 30.
		/// </summary>
		const int SizeStepCount = 3;
		const int ColourStepCount = 3;

		/// <summary>
		/// Get the current serialised map object as a JSON object for placement on the chart canvas.
		/// </summary>
		/// <returns></returns>
		public Result GetJsonFromRange()
		{
			// Only range-sourced maps are handled here; any other source type throws rather than
			// returning an empty result.
			if (_map.DataSourceType != DataSourceTypes.Range)
				throw new ArgumentException();
			// A missing or invalid range gives the empty JSON with MapCount 0.
			if (_map.DataRange == null || !_map.DataRange.IsValid)
				return GetEmptyResult();

			// Column indices are relative to StartCol, and -1 marks a column the chosen layout
			// does not have.
			int NOT_SET = -1;
			int ColPlaceNames, ColCaption, ColLat, ColLon, ColPlaceCode, ColGeography;
			ColPlaceNames = ColCaption = ColLat = ColLon = ColPlaceCode = ColGeography = NOT_SET;
			int ColColour, ColSize;
			ColColour = ColSize = -1;
			// Each layout branch below sets exactly one of these three record kinds.
			bool EachRecordIsPoint = false; //there will be a caption plus lat+long for each place.
			bool EachRecordIsPlacefree = false; //there will be a place code for each place.
			bool EachRecordIsSqlGeography = false; //there will be a geography column for each place.
			bool LatLngIsSql = false; //the shape comes from the geography column rather than a lat/lng.
			bool IsMarkerLayer = false, IsLineLayer = false;
			Map.IMapOverlay layer;
			bool isPieValueGlobal = false;
			List<Tuple<double, double[]>> pievalues = null;

			//decide on the schema of the place name and lat/lng/colour/size sources, based on the user settings
			IsMarkerLayer = IsLineLayer = false;
			LatLngIsSql = false;

			// Layers are checked in a fixed order, and only the first enabled one is serialised.
			if (_map.Markers.Enabled)
			{
				IsMarkerLayer = true;
				layer = _map.Markers;
				// Every layout puts the map name in column 0. For LatLng markers the layout is
				// name, caption, lat, lon, colour, size.
				ColPlaceNames = 0;
				if (layer.LocationDataFormat == Map.LocationDataFormats.LatLng)
				{
					//one col of map names, a caption, then 2 columns of lat then lon
					ColCaption = 1;
					ColLat = 2;
					ColLon = 3;
					ColColour = 4;
					ColSize = 5;
					EachRecordIsPoint = true;
				}
				else if (layer.LocationDataFormat == Map.LocationDataFormats.SqlGeography)
				{
					//one col of map names, a caption, then 1 column of geography data
					ColCaption = 1;
					ColGeography = 2;
					ColColour = 3;
					ColSize = 4;
					EachRecordIsSqlGeography = true;
				}
				else
				{
					//one col of map names, then a column of place codes
					ColPlaceCode = 1;
					ColColour = 2;
					ColSize = 3;
					EachRecordIsPlacefree = true;
				}
			}
			else if (_map.Polygons.Enabled)
			{
				// Polygon layouts have no size column, and polygons set neither IsMarkerLayer nor
				// IsLineLayer, so their places carry no "size" field.
				layer = _map.Polygons;
				if (layer.LocationDataFormat == Map.LocationDataFormats.SqlGeography)
				{
					//1 col of map names, a caption, 1 col of geography data, then a colour.
					ColPlaceNames = 0;
					ColCaption = 1;
					ColGeography = 2;
					ColColour = 3;
					EachRecordIsSqlGeography = true;
					LatLngIsSql = true;
				}
				else
				{
					//1 col of map names, 1 col of place codes, then a colour.
					ColPlaceNames = 0;
					ColPlaceCode = 1;
					ColColour = 2;
					EachRecordIsPlacefree = true;
				}
			}
			else if (_map.Lines.Enabled)
			{
				IsLineLayer = true;
				layer = _map.Lines;
				if (layer.LocationDataFormat == Map.LocationDataFormats.SqlGeography)
				{
					//1 col of map names, a caption, 1 col of geography data, then a colour and a size.
					ColPlaceNames = 0;
					ColCaption = 1;
					ColGeography = 2;
					ColColour = 3;
					ColSize = 4;
					EachRecordIsSqlGeography = true;
					LatLngIsSql = true;
				}
				else
				{
					//1 col of map names, 1 col of place codes, then a colour and a size.
					ColPlaceNames = 0;
					ColPlaceCode = 1;
					ColColour = 2;
					ColSize = 3;
					EachRecordIsPlacefree = true;
				}
			}
			else
			{
				//fall back, return an empty set
				return GetEmptyResult();
			}

			//read the data range into a rowset
			List<Tuple<string, StringBuilder>> placenames = new List<Tuple<string, StringBuilder>>();
			RowsetReader reader = new RowsetReader();
			// ExcelDataReader pushes the map's range into the RowsetReader; the cast below exposes
			// the Rowset it built.
			ExcelDataReader erd = new ExcelDataReader(_map, _currentCulture, reader);
			erd.ReadAll();
			Rowset vals = ((RowsetSchemaReader)reader).Rowset;
			// A range with no columns or no rows gives the empty result.
			if (vals.Columns.Count == 0 || vals.Data.Count == 0)
				return GetEmptyResult();

			// StartRow and StartCol are 0, so StartCol + column index is simply the column index.
			int StartRow = 0; //all data in Range (start row)
			int EndRow = vals.Data.Count - 1; //all data in Range (end row)
			int StartCol = 0;  //all data in Range (start col)
			int EndCol = vals.Columns.Count - 1; //all data in Range (end col)

			//pie values run from the colour column to the last data column
			int PieStartCol = ColColour;
			// OffsetEndDataCol starts at the last column and shrinks as trailing columns are
			// claimed, first by the icon and then by the pie size.
			int OffsetEndDataCol = EndCol - StartCol;

			int colIcon = -1;  //column x or set to -1 if not enabled or not on
			// The icon column is always the last one. For 8 columns (0..7) the icon takes 7 and
			// OffsetEndDataCol becomes 6; a pie size column then takes 6, leaving 5.
			if (layer.Icon.Enabled)
			{
				colIcon = OffsetEndDataCol;
				OffsetEndDataCol--;
			}

			// Pie slices begin at PieStartCol, the index the colour column would have had.
			// Clearing ColColour makes HasColour false, so no single colour is computed for pie
			// places.
			if (layer.ColorType == Map.ColorTypes.Pie)
			{
				//dont wanna draw a colour underneath pies!
				ColColour = -1;
				if (layer.PieSizeInColumn)
				{
					ColSize = OffsetEndDataCol;
					OffsetEndDataCol--;
				}
				else
				{
					// With no pie size column, the row totals of the pie values act as the sizes
					// (see isPieValueGlobal).
					ColSize = -1;
				}
			}

			//compensate data range if it's wrong
			if (_map.Markers.Enabled)
			{
				if (StartCol + ColLon > EndCol)
					return GetEmptyResult();
			}
			else if (_map.Polygons.Enabled || _map.Lines.Enabled)
			{
				if (StartCol + ColPlaceCode > EndCol)
					return GetEmptyResult();
			}

			// The colour column must lie inside the range and must not fall in the trailing
			// columns already claimed for the icon or pie size.
			bool HasColour = ColColour > -1  //column x or set to -1 if not enabled or not on
				&& StartCol + ColColour <= EndCol
				&& (ColColour <= OffsetEndDataCol); //must not be in the region on the columns that we have progressively shaved off
			// Min/max ranges are needed only for Value colouring. Categorise builds its palette
			// map during the row loop, and Text parses each cell as a colour.
			bool HasGlobalMinMaxColourCol = HasColour && (layer.ColorType == Map.ColorTypes.Value);
			// Non-null only for Categorise; GetMarkerColour fills it and AppendCategoriesJson
			// lists it.
			Dictionary<string, Color> colours = (layer.ColorType == Map.ColorTypes.Categorise) ? new Dictionary<string, Color>() : null;

			// Unlike HasColour, this checks the size column only against the range end.
			bool HasSize = ColSize > -1       //column x or set to -1 if not enabled or not on
				&& !(StartCol + ColSize > EndCol);
			bool HasIconCol = colIcon > -1       //column x or set to -1 if not enabled or not on
				&& !(StartCol + colIcon > EndCol);

			MinMax minmc = null, minms = null;
			Dictionary<string, MinMax> minmcs = null, minmss = null;
			bool readIconPrefixSuffix = false;
			string strColourPrefixSuffixCol = null, strSizePrefixSuffixCol = null;

			if (HasGlobalMinMaxColourCol)
			{
				// With MinMaxPerMap, ranges are kept per map name (keyed by column 0); otherwise
				// one range covers all rows.
				if (layer.MinMaxPerMap)
					minmcs = FindMinMaxs(vals, StartRow, EndRow, StartCol + ColPlaceNames, StartCol + ColColour);
				else
					minmc = FindMinMax(vals, StartRow, EndRow, StartCol + ColColour);
			}

			if (HasSize)
			{
				if (layer.MinMaxPerMap)
					minmss = FindMinMaxs(vals, StartRow, EndRow, StartCol + ColPlaceNames, StartCol + ColSize);
				else
					minms = FindMinMax(vals, StartRow, EndRow, StartCol + ColSize);
			}

			// For pies, row totals over PieStartCol..OffsetEndDataCol are always computed, filling
			// pievalues with one (total, slice values) entry per row index. The totals' range
			// becomes the size range only when there is no pie size column.
			if (layer.ColorType == Map.ColorTypes.Pie)
			{
				//we DO work out the total of each row, so we /know/ what the max pie size is.
				isPieValueGlobal = !HasSize; //true if the pie totals are used as the sizes (i.e. no pie size column)
				if (layer.MinMaxPerMap)
				{
					Dictionary<string, MinMax> minmpps = FindMinMaxs(vals, StartRow, EndRow, StartCol + ColPlaceNames, StartCol + PieStartCol, StartCol + OffsetEndDataCol, out pievalues);
					if (isPieValueGlobal)
						minmss = minmpps;
				}
				else
				{
					MinMax minmps = FindMinMax(vals, StartRow, EndRow, StartCol + PieStartCol, StartCol + OffsetEndDataCol, out pievalues);
					if (isPieValueGlobal)
						minms = minmps;
				}
			}

			// One writer serves the data label format of every place.
			CssWriter iconOptionsWriter = new CssWriter();

			for (int row = StartRow; row <= EndRow; row++)
			{
				object oUN = vals[row, StartCol + ColPlaceNames];
				object objCaption = (EachRecordIsPlacefree) ? null : vals[row, StartCol + ColCaption];
				object objLat = (EachRecordIsPoint) ? vals[row, StartCol + ColLat] : null;
				object objLon = (EachRecordIsPoint) ? vals[row, StartCol + ColLon] : null;
				object objPlaceCode = (EachRecordIsPlacefree) ? vals[row, StartCol + ColPlaceCode] : null;
				object objColour = (HasColour) ? vals[row, StartCol + ColColour] : null;
				// Size source in priority order: the size column, then the row's pie total (boxed
				// double), then none. pievalues[row] lines up with row because the pie min/max
				// helpers pad their list up to each row index.
				object objSize = (HasSize) ? vals[row, StartCol + ColSize] : (isPieValueGlobal) ? (object)pievalues[row].Item1 : null;
				double dblLat = 0;
				double dblLon = 0;
				double dblColour = 0;
				double dblSize = 0;
				double[] dblPieVals = null;

				// A row becomes a place only if its map name is non-null and its location, colour
				// and size checks all pass.
				bool GeoLocOk = false, GeoCatOk, GeoSizeOk;
				bool PlaceCodeOK = oUN != null;
				//geo data present?
				if (EachRecordIsPoint)
					GeoLocOk = (objCaption != null && TryGetDouble(objLat, out dblLat) && TryGetDouble(objLon, out dblLon));
				else if (EachRecordIsPlacefree)
					GeoLocOk = (objPlaceCode != null);

				if (HasColour)
				{
					// With PlotNullColor, a blank colour cell is still plotted; GetMarkerColour
					// then returns the layer default.
					if (objColour == null && _map.PlotNullColor)
					{
						GeoCatOk = true; //no colour value, but the user wants such places plotted anyway.
					}
					else
					{
						// Only Value colouring needs a numeric cell. For Text and Categorise any
						// cell passes, null included.
						GeoCatOk = (!HasGlobalMinMaxColourCol || TryGetDouble(objColour, out dblColour));
					}
				}
				else
				{
					GeoCatOk = true; //if no column then no colour population will be a factor
				}

				if (HasSize)
				{
					// As with colour, PlotNullSize lets a blank size through, and the place then
					// gets the default size further down.
					if (objSize == null && _map.PlotNullSize)
						GeoSizeOk = true; //no size value, but the user wants such places plotted anyway.
					else
						GeoSizeOk = TryGetDouble(objSize, out dblSize);
				}
				else
				{
					GeoSizeOk = true; //if no column then no size population will be a factor
				}

				if (PlaceCodeOK)
				{
					if (GeoLocOk)
					{
						if ((GeoCatOk))
						{
							if (GeoSizeOk)
							{
								StringBuilder map_names;

								// Number formats come once from the cells of the first place
								// emitted and are reused for every later row and for the legends.
								if (!readIconPrefixSuffix)
								{
									//first time we should store off the number format strings for the columns
									int ADJ = ((_map.DataRangeHasHeaders != false) ? 1 : 0);

									if (HasColour)
										strColourPrefixSuffixCol = NumberFormatConvertor.ConvertExcelFormatStringToDotNet(_map.DataRange[0, 0].Offset(row - StartRow + ADJ, ColColour).NumberFormat, _currentCulture);
									if (HasSize)
										strSizePrefixSuffixCol = NumberFormatConvertor.ConvertExcelFormatStringToDotNet(_map.DataRange[0, 0].Offset(row - StartRow + ADJ, ColSize).NumberFormat, _currentCulture);
									else if (isPieValueGlobal)
										strSizePrefixSuffixCol = NumberFormatConvertor.ConvertExcelFormatStringToDotNet(_map.DataRange[0, 0].Offset(row - StartRow + ADJ, StartCol + PieStartCol).NumberFormat, _currentCulture);
									readIconPrefixSuffix = true;
								}

								//objUN, maps are unique by name column.
								string mapName = oUN.ToString();
								// A linear search by name, so map specs appear in the order their
								// names first occur. A new spec is opened with its name and a
								// places array, and is closed later with "]}".
								int mapIndex = placenames.FindIndex((Tuple<string, StringBuilder> tup) => { return tup.Item1 == mapName; });
								if (mapIndex == -1)
								{
									//need a new mapspec with this name
									map_names = new StringBuilder();
									Tuple<string, StringBuilder> tup = new Tuple<string, StringBuilder>(mapName, map_names);
									placenames.Add(tup);
									map_names.Append("{\"name\":\"" + mapName + "\",\"places\":[");
								}
								else
								{
									//append to the existing mapspec at the specified index
									map_names = placenames[mapIndex].Item2;
									// Places after the first in a spec are comma-separated.
									map_names.Append(",");
								}

								//place names are always appended to the mapspecs.
								string strCap = ((EachRecordIsPoint || EachRecordIsSqlGeography) ? objCaption.ToString() : "_xl3pn_");
								// The unique id is the place code or, for other rows,
								// "[caption_lat,lng]" in invariant culture; caption "Oslo" at
								// 59.91, 10.75 gives "[Oslo_59.91,10.75]".
								string strUn = ((EachRecordIsPlacefree) ? objPlaceCode.ToString() : "[" + strCap + "_" + dblLat.ToString(CultureInfo.InvariantCulture) + "," + dblLon.ToString(CultureInfo.InvariantCulture) + "]");
								string strIcon = null;

								Color markerColour;
								if (HasColour)
								{
									double MaxDS = 0, MinDS = 0;
									if (HasGlobalMinMaxColourCol)
									{
										//we are using a gradient, so use the min/max of the colour data.
										MinMax CurrMinMax = (layer.MinMaxPerMap) ? (minmcs[mapName]) : (minmc);
										MinDS = CurrMinMax.Min;
										MaxDS = CurrMinMax.Max;
									}

									markerColour = GetMarkerColour(layer, objColour, MinDS, MaxDS, dblColour, colours);
								}
								else
								{
									markerColour = layer.DefaultColor;
								}

								// Pie places take their slice values from the precomputed row
								// entry, and take the row total as their size when there is no
								// size column.
								if (layer.ColorType == Map.ColorTypes.Pie)
								{
									dblPieVals = pievalues[row].Item2;
									if (isPieValueGlobal)
										dblSize = (double)objSize;
								}

								double currSize;
								// Lines always interpolate by area with no minimum at zero and use
								// the line gradient. Markers and pies use the marker sizing mode,
								// MinAtZero and gradient.
								if ((HasSize | isPieValueGlobal) && objSize != null)
								{
									MinMax CurrMinMax = (layer.MinMaxPerMap) ? (minmss[mapName]) : (minms);
									if ((layer as Map.LineInfo) != null)
										currSize = SizeGenerator.Interpolate(CircleSizingModes.Area, false, CurrMinMax, dblSize, _map.Lines.SizeGradient);
									else
										currSize = SizeGenerator.Interpolate(_map.Markers.SizingMode, _map.Markers.MinAtZero, CurrMinMax, dblSize, _map.Markers.SizeGradient);
								}
								else
								{
									//use default size from user.  markers AND lines
									currSize = (layer as Map.LineInfo) != null ? layer.BorderWidth : _map.Markers.DefaultSize;
								}

								if (HasIconCol)
								{
									object iconObj = vals[row, StartCol + colIcon];
									if (iconObj != null)
										strIcon = iconObj.ToString();
								}

								// The "cap"/"lat"/"lng" group binds as EachRecordIsPoint ||
								// (geography && !LatLngIsSql), since && binds tighter than ||.
								// Geography polygons and lines instead get "cap" and "shape"
								// further on. "color" is an OLE integer, or -1 for transparent.
								// "pievals" is written only for pies.
								map_names.Append(
								   "{\"un\":" + strUn.EscapeString(true) +
								   ((EachRecordIsPoint || EachRecordIsSqlGeography && !LatLngIsSql) ? ",\"cap\":" + strCap.EscapeString(true) +
									 ",\"lat\":" + dblLat.ToString(CultureInfo.InvariantCulture) +
									 ",\"lng\":" + dblLon.ToString(CultureInfo.InvariantCulture)
									: "") +
									(_map.TooltipVisible ? ",\"tt\":" + ResolveTooltip(layer, strUn, strCap, objColour, dblColour, strColourPrefixSuffixCol, dblSize, strSizePrefixSuffixCol, dblPieVals, vals, row).EscapeString(true) : "") +
									   (_map.DatalabelVisible ? ",\"dl\":" + ResolveDatalabel(layer, strUn, strCap, objColour, dblColour, strColourPrefixSuffixCol, dblSize, strSizePrefixSuffixCol, dblPieVals, vals, row).EscapeString(true) + ",\"dlfmt\":" + iconOptionsWriter.ToJson(_map.DatalabelFormat) : "") +
									   ((EachRecordIsPlacefree) ? ",\"pc\":" + strUn.EscapeString(true) : "") +
									   ((EachRecordIsSqlGeography && LatLngIsSql) ?
									   ",\"cap\":" + strCap.EscapeString(true) +
									   ",\"shape\":" + GetGeographyJson(null, strCap) : "") +
									   ((IsMarkerLayer || IsLineLayer) ? ",\"size\":" + currSize.ToString(CultureInfo.InvariantCulture) : "") +
									   ",\"color\":" + GetOleColor(markerColour, -1).ToString(CultureInfo.InvariantCulture) +
									   (HasIconCol && strIcon != null ? ",\"icon\":" + strIcon.EscapeString(true) : "") +
									   (dblPieVals == null ? "" : ",\"pievals\":[" + Enumerable.Select(dblPieVals, (double v) => { return v.ToString(CultureInfo.InvariantCulture); }).Join(",") + "]") +
								   "}"
								);
							}
						}
					}
				}
			} // row loop end

			//unpack placenames into a JSON list object.
			StringBuilder containerJson = new StringBuilder();
			string sep = null;
			// Marker layers report "pie" or "markers"; other layers report "polys" for polygons
			// and "lines" otherwise.
			string plottedas = (IsMarkerLayer) ? ((layer.ColorType == Map.ColorTypes.Pie) ? "pie" : "markers") : (layer as Map.PolygonInfo != null) ? "polys" : "lines";
			containerJson.Append("{\"plottype\":\"" + plottedas + "\"");
			if (layer.ColorType == Map.ColorTypes.Pie)
			{
				containerJson.Append(",\"pieinfo\":{");
				// Pie slice colours are sent once at the top level, in palette order, as OLE
				// integers.
				containerJson.Append("\"colors\":[" + layer.CategoryColors.Select((Color c) => { return ColorTranslator.ToOle(c).ToString(CultureInfo.InvariantCulture); }).Join(",") + "]");
				containerJson.Append("}");
			}
			if (HasIconCol)
			{
				containerJson.Append(",\"iconinfo\":{");
				containerJson.Append("\"enabled\":" + layer.Icon.Enabled.ToString().ToLower());
				containerJson.Append(",\"prefix\":" + layer.Icon.Prefix.EscapeString(true));
				containerJson.Append(",\"suffix\":" + layer.Icon.Suffix.EscapeString(true));
				containerJson.Append(",\"width\":" + layer.Icon.Size.Width.ToString(CultureInfo.InvariantCulture));
				containerJson.Append(",\"height\":" + layer.Icon.Size.Height.ToString(CultureInfo.InvariantCulture));
				containerJson.Append("}");
			}
			containerJson.Append(",\"maps\":[");
			// Each spec's places array and object are closed here, just before it is copied into
			// the container.
			foreach (Tuple<string, StringBuilder> map_spec in placenames)
			{
				//1 tuple = 1 (map_name, [list of places])
				map_spec.Item2.Append("]}");
				containerJson.Append(sep);
				containerJson.Append(map_spec.Item2.ToString());
				sep = ",";
			}

			//legends:
			containerJson.Append("],\"legends\":[");
			// Pie legends list the slice columns and then sizes. Other layers get categories,
			// colour steps and size steps as they apply. The colour and size legends need the
			// global ranges, so with MinMaxPerMap (minmc and minms null) they are left out.
			if (_map.Legend.Visible)
			{
				string lsep = null;
				if (layer.ColorType == Map.ColorTypes.Pie)
				{
					// A pie size column holds no numbers at this point, because minms is set only
					// by the global size range or the pie totals.
					AppendColoursJson(containerJson, layer, vals, StartCol + PieStartCol, StartCol + OffsetEndDataCol, ref lsep);
					if (minms != null)
						AppendSizesJson(containerJson, HasSize | isPieValueGlobal, minms.Min, minms.Max, strSizePrefixSuffixCol, ref lsep);
				}
				else
				{
					AppendCategoriesJson(containerJson, layer, HasColour, colours, ref lsep);
					if (minmc != null)
						AppendColoursJson(containerJson, layer, HasColour, minmc.Min, minmc.Max, strColourPrefixSuffixCol, ref lsep);
					if (minms != null)
						AppendSizesJson(containerJson, HasSize, minms.Min, minms.Max, strSizePrefixSuffixCol, ref lsep);

				}
			}
			containerJson.Append("]}");

			//build is complete, return it.
			return new Result(containerJson.ToString(), placenames.Count);
		}
		private string GetGeographyJson(object sqlGeog, string caption)
		{
			return "";
		}
		private string LatLngToString(SqlDouble d)
		{
			return LatLngToString((double)d);
		}
		/// <summary>
		/// Always shows at least one decimal and at most five; 3 gives "3.0" and 1.234567 gives
		/// "1.23457".
		/// </summary>
		private string LatLngToString(double d)
		{
			return d.ToString("0.0####", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Succeeds only for a boxed double. Boxed integers, decimals, strings and null all fail
		/// and yield 0.
		/// </summary>
		private bool TryGetDouble(object val, out double d)
		{
			bool isdblok = (val as double?).HasValue;
			if (isdblok)
			{
				d = (double)val;
				return true;
			}
			else
			{
				d = 0;
				return false;
			}
		}
		/// <summary>
		/// Also requires the Rowset column to be typed Numeric, so a double in a non-numeric column
		/// is still rejected.
		/// </summary>
		private bool TryGetDouble(Rowset vals, int row, int col, out double d)
		{
			if (vals.Columns[col].DataType == DataTypes.Numeric)
				return TryGetDouble(vals[row, col], out d);
			else
			{
				d = 0;
				return false;
			}
		}

		private string ResolveTooltip(Map.IMapOverlay layer, string un, string caption, object colorObj, double color, string colorfmt, double size, string sizefmt, double[] pieValues, Rowset rowset, int row)
		{
			return ResolveText(_map.TooltipText, layer, un, caption, colorObj, color, colorfmt, size, sizefmt, pieValues, rowset, row);
		}

		private string ResolveDatalabel(Map.IMapOverlay layer, string un, string caption, object colorObj, double color, string colorfmt, double size, string sizefmt, double[] pieValues, Rowset rowset, int row)
		{
			return ResolveText(_map.DatalabelText, layer, un, caption, colorObj, color, colorfmt, size, sizefmt, pieValues, rowset, row);
		}

		/// <summary>
		/// Placeholders are replaced in a fixed order: %placecode%, %placename%, %size%, %color%,
		/// %pieN%, then column names. Text a column cell introduces after an earlier step is not
		/// rescanned by that step.
		/// </summary>
		private string ResolveText(string text, Map.IMapOverlay layer, string un, string caption, object colorObj, double color, string colorfmt, double size, string sizefmt, double[] pieValues, Rowset rowset, int row)
		{
			// standard place holders
			string txt = text.Replace("%placecode%", un);
			txt = txt.Replace("%placename%", caption);
			txt = _resolver.ReplacePlaceholder(txt, "%size%", size, sizefmt);

			// Value colouring formats the number with the colour column's format. Other types
			// insert the raw cell text, or "[none]" for a blank cell.
			if (layer.ColorType == Map.ColorTypes.Value)
			{
				txt = _resolver.ReplacePlaceholder(txt, "%color%", color, colorfmt);
			}
			else
			{
				txt = txt.Replace("%color%", (colorObj == null ? "[none]" : colorObj.ToString()));
			}

			// custom place holders

			if ((pieValues != null) && txt.Contains("%pie"))
				txt = Regex.Replace(txt, "%pie[0-9]+?%", (Match match) =>
				{
					int index;
					if (int.TryParse(match.Value.Substring(4, match.Value.Length - 5), out index))
					{
						--index;
						if ((index > -1) && (index < pieValues.Length))
							return pieValues[index].ToString(sizefmt, _currentCulture);
					}
					return match.Value;
				});

			// Any remaining token is matched case-insensitively against a column caption or field
			// name. Doubles go through the resolver with no format, other values through ToString,
			// and a null cell becomes empty text.
			txt = _resolver.ResolvePlaceholders(txt, (string txt2, string match) =>
				{
					string replace = match.Substring(1, match.Length - 2);

					RowsetColumn column = rowset.Columns.Find((RowsetColumn c) => { return string.Equals(c.Caption, replace, StringComparison.CurrentCultureIgnoreCase) || string.Equals(c.FieldName, replace, StringComparison.CurrentCultureIgnoreCase); });
					if (column != null)
					{
						object value = rowset[row, column.Index];
						if (value is double)
						{
							return _resolver.ReplacePlaceholder(txt2, match, (double)value, null);

						}
						else
						{
							string valText = value == null ? "" : value.ToString();
							return txt2.Replace(match, valText);
						}
					}
					return null;
				});

			return txt;
		}

		/// <summary>
		/// Nothing is written without size data or when the range was never updated, which MinMax
		/// shows as MaxValue/MinValue. Entries are rectangles at min, midpoint and max, with the
		/// marker border colour (0 if empty) as their fill; for 0..100 they read 0, 50 and 100.
		/// </summary>
		private void AppendSizesJson(StringBuilder sb, bool hasSize, double minSize, double maxSize, string fmt, ref string legendSep)
		{
			if (!hasSize)
				return;
			if (minSize == double.MaxValue && maxSize == double.MinValue)
				return;

			string sep = null;

			int border = GetOleColor(_map.Markers.BorderColor, 0);
			string strB = border.ToString(CultureInfo.InvariantCulture);
			sb.Append(legendSep + "{\"border\":-1,\"shape\":\"" + GetShapeQueryParam(Map.MarkerInfo.MarkerShapes.Rectangle) + "\",\"items\":[");
			double step = (maxSize - minSize) / 2d;
			double value = minSize;
			for (int i = 0; i < SizeStepCount; i++)
			{
				// Legend sizes always follow the marker sizing settings, even for line layers.
				int size = SizeGenerator.Interpolate(_map.Markers.SizingMode, _map.Markers.MinAtZero, minSize, maxSize, value, _map.Markers.SizeGradient);
				sb.Append(sep + "{\"name\":" + value.ToString(fmt, _currentCulture).EscapeString(true) + ",\"color\":" + strB + ",\"size\":" + size.ToString(CultureInfo.InvariantCulture) + "}");
				sep = ",";
				value += step;
			}
			sb.Append("]}");
			legendSep = ",";
		}

		/// <summary>
		/// Written only for Categorise. Entries follow the dictionary's enumeration order with a
		/// fixed size of 16.
		/// </summary>
		private void AppendCategoriesJson(StringBuilder sb, Map.IMapOverlay layer, bool hasColour, Dictionary<string, Color> categoryColours, ref string legendSep)
		{
			if (!hasColour || categoryColours == null || layer.ColorType != Map.ColorTypes.Categorise)
				return;

			string sep = null;
			sb.Append(legendSep + "{\"border\":" + GetOleColor(_map.Markers.BorderColor, -1).ToString(CultureInfo.InvariantCulture) + ",\"shape\":\"" + GetShapeQueryParam() + "\",\"items\":[");

			foreach (var kv in categoryColours)
			{
				sb.Append(sep + "{\"name\":" + kv.Key.EscapeString(true) + ",\"color\":" + ColorTranslator.ToOle(kv.Value).ToString(CultureInfo.InvariantCulture) + ",\"size\":16}");
				sep = ",";
			}
			sb.Append("]}");
			legendSep = ",";
		}

		/// <summary>
		/// Written only for Value colouring with a range that has been updated.
		/// </summary>
		private void AppendColoursJson(StringBuilder sb, Map.IMapOverlay layer, bool hasColour, double minColour, double maxColour, string fmt, ref string legendSep)
		{
			if (!hasColour || layer.ColorType != Map.ColorTypes.Value)
				return;

			if (minColour == double.MaxValue && maxColour == double.MinValue)
				return;

			string sep = null;
			sb.Append(legendSep + "{\"border\":" + GetOleColor(_map.Markers.BorderColor, -1).ToString(CultureInfo.InvariantCulture) + ",\"shape\":\"" + GetShapeQueryParam() + "\",\"items\":[");

			// Banded legends describe the band boundaries, not the data. For bands 10, 20 and 30
			// the entries read "< 10" (segment 0), "10 - 20" (segment 1), "20 - 30" (segment 2)
			// and "> 30" (last segment). A pair of equal boundaries is shown as one value.
			if (layer.ColorGradient.GradientType == ColorGradient.GradientTypes.Banded)
			{
				if (layer.ColorGradient.BandValues.Count > 0)
				{
					double[] Values = layer.ColorGradient.BandValues.Select((IVariable<double> bv) => { return bv.Value; }).ToArray();
					sb.Append(sep + "{\"name\":" + ("< " + Values[0].ToString(fmt, _currentCulture)).EscapeString(true) + ",\"color\":" + ColorTranslator.ToOle(layer.ColorGradient.SegmentColors[0]).ToString(CultureInfo.InvariantCulture) + ",\"size\":16}");
					sep = ",";
					double minVal = Values[0];
					for (int i = 1; i < Values.Length; i++)
					{
						double maxVal = Values[i];
						string thisValueLegend = (minVal == maxVal) ? minVal.ToString(fmt, _currentCulture) : minVal.ToString(fmt, _currentCulture) + " - " + maxVal.ToString(fmt, _currentCulture);
						sb.Append(sep + "{\"name\":" + thisValueLegend.EscapeString(true) + ",\"color\":" + ColorTranslator.ToOle(layer.ColorGradient.SegmentColors[i]).ToString(CultureInfo.InvariantCulture) + ",\"size\":16}");
						sep = ",";
						minVal = maxVal;
					}
					sb.Append(sep + "{\"name\":" + ("> " + Values.Last().ToString(fmt, _currentCulture)).EscapeString(true) + ",\"color\":" + ColorTranslator.ToOle(layer.ColorGradient.SegmentColors[layer.ColorGradient.SegmentColors.Count - 1]).ToString(CultureInfo.InvariantCulture) + ",\"size\":16}");
					sep = ",";
				}
			}
			else
			{
				// Gradient legends sample three evenly spaced values and colour each one by
				// interpolation.
				double step = (maxColour - minColour) / 2d;
				double value = minColour;
				for (int i = 0; i < ColourStepCount; i++)
				{
					Color c = ColorGenerator.InterpolateColor(minColour, maxColour, value, layer.ColorGradient);
					sb.Append(sep + "{\"name\":" + value.ToString(fmt, _currentCulture).EscapeString(true) + ",\"color\":" + ColorTranslator.ToOle(c).ToString(CultureInfo.InvariantCulture) + ",\"size\":16}");
					sep = ",";
					value += step;
				}
			}

			sb.Append("]}");
			legendSep = ",";
		}

		/// <summary>
		/// The pie legend has one circle for each slice column, named by the column caption. The
		/// palette is reused cyclically, so with 5 colours the sixth column takes colour 0. The
		/// loop also stops at the last real column.
		/// </summary>
		private void AppendColoursJson(StringBuilder sb, Map.IMapOverlay layer, Rowset vals, int colfrom, int colto, ref string legendSep)
		{
			if (vals == null || vals.Columns.Count == 0 || vals.Data.Count == 0)
				return;

			string sep = null;
			sb.Append(legendSep + "{\"border\":" + GetOleColor(_map.Markers.BorderColor, -1).ToString(CultureInfo.InvariantCulture) + ",\"shape\":\"" + GetShapeQueryParam(Map.MarkerInfo.MarkerShapes.Circle) + "\",\"items\":[");
			for (int c = colfrom; (c <= colto) && (c < vals.Columns.Count); c++)
			{
				Color col = layer.CategoryColors[(c - colfrom) % layer.CategoryColors.Count];
				sb.Append(sep + "{\"name\":" + vals.Columns[c].Caption.EscapeString(true) + ",\"color\":" + ColorTranslator.ToOle(col).ToString(CultureInfo.InvariantCulture) + ",\"size\":16}");
				sep = ",";
			}
			sb.Append("]}");
			legendSep = ",";
		}

		public string GetShapeQueryParam()
		{
			return GetShapeQueryParam(_map.Markers.MarkerShape);
		}

		/// <summary>
		/// Any shape other than Rectangle is sent as a circle.
		/// </summary>
		public static string GetShapeQueryParam(Map.MarkerInfo.MarkerShapes shape)
		{
			switch (shape)
			{
				case Map.MarkerInfo.MarkerShapes.Circle: return "c";
				case Map.MarkerInfo.MarkerShapes.Rectangle: return "r";
				default: return "c";
			}
		}
		/// <summary>
		/// An empty colour gives the caller's default and a transparent one gives -1; any other
		/// colour gives its OLE integer.
		/// </summary>
		private static int GetOleColor(Color c, int Default)
		{
			if (c == Color.Empty) return Default;
			if (c == Color.Transparent) return -1;
			return ColorTranslator.ToOle(c);
		}
		/// <summary>
		/// A blank cell always gives the layer default, whatever the colour type.
		/// </summary>
		private Color GetMarkerColour(Map.IMapOverlay layer, object oColour, double minColour, double maxColour, double colourValue, Dictionary<string, Color> categoryColours)
		{
			if (oColour == null)
				return layer.DefaultColor;
			else
			{
				switch (layer.ColorType)
				{
					case Map.ColorTypes.Value: return ColorGenerator.InterpolateColor(minColour, maxColour, colourValue, layer.ColorGradient);
					// Text cells are parsed as user colour strings, and empty or unparsable text
					// falls back to the default.
					case Map.ColorTypes.Text:
						try
						{
							string s = oColour.ToString();
							return (string.IsNullOrEmpty(s)) ? layer.DefaultColor : ColorConvertor.FromUserString(s);
						}
						catch
						{
							return layer.DefaultColor;
						}
					case Map.ColorTypes.Categorise:
						{
							Color c;
							string str = oColour.ToString();
							if (!categoryColours.TryGetValue(str, out c))
							{
								// New categories take palette colours in order of first
								// appearance, wrapping round; with 3 palette colours the fourth
								// category gets colour 0. Because assignment happens in the row
								// loop, the colours depend on row order.
								c = layer.CategoryColors[categoryColours.Count % layer.CategoryColors.Count];
								categoryColours.Add(str, c);
							}
							return c;
						}
					default: throw new ArgumentException("Map.MarkerInfo.ColorTypes");
				}
			}
		}

		private Result GetEmptyResult()
		{
			return new Result(GetEmptyJsonResult(), 0);
		}
		private string GetEmptyJsonResult()
		{
			// Returned for every early exit, so the front end always receives maps and legends
			// lists.
			return "{maps:[],legends:[]}";
		}

		private MinMax FindMinMax(Rowset vals, int rowFrom, int rowTo, int col)
		{
			return FindMinMax(vals, rowFrom, rowTo, (int row) =>
			   {
				   double colvald;
				   bool isdblok = TryGetDouble(vals, row, col, out colvald);
				   return new Tuple<bool, double>(isdblok, colvald);
			   });
		}

		/// <summary>
		/// For each row, sums the numeric cells across colfrom..colto and keeps the individual
		/// slice values; cells that are not numeric count as 0. A row with no numeric cell still
		/// records its entry, but does not affect the min/max.
		/// </summary>
		private MinMax FindMinMax(Rowset vals, int rowFrom, int rowTo, int colfrom, int colto, out List<Tuple<double, double[]>> rowdata)
		{
			List<Tuple<double, double[]>> temprowdata = new List<Tuple<double, double[]>>();
			MinMax res = FindMinMax(vals, rowFrom, rowTo, (int row) =>
			{
				bool hasval = false;
				double tot = 0;
				double[] individualvals = new double[(colto - colfrom) + 1];
				for (int col = colfrom; col <= colto; col++)
				{
					double colval;
					if (TryGetDouble(vals, row, col, out colval))
					{
						tot += colval;
						individualvals[col - colfrom] = colval;
						hasval = true;
					}
				}
				// Pads with (0, null) so that each row's entry sits at the list index equal to its
				// row number.
				while (temprowdata.Count < row)
					temprowdata.Add(new Tuple<double, double[]>(0, null));
				temprowdata.Add(new Tuple<double, double[]>(tot, individualvals));
				return new Tuple<bool, double>(hasval, tot);
			});
			rowdata = temprowdata;
			return res;
		}

		/// <summary>
		/// Only rows whose callback reports success update the range, so a column with no numbers
		/// returns a MinMax that was never updated.
		/// </summary>
		private MinMax FindMinMax(Rowset vals, int rowFrom, int rowTo, Func<int, Tuple<bool, double>> TryGetValueForRow)
		{
			MinMax res = new MinMax();
			for (int row = rowFrom; row <= rowTo; row++)
			{
				Tuple<bool, double> rowResult = TryGetValueForRow(row);
				if (rowResult.Item1)
					res.Update(rowResult.Item2);
			}
			return res;
		}

		private Dictionary<string, MinMax> FindMinMaxs(Rowset vals, int rowFrom, int rowTo, int keycol, int col)
		{
			return FindMinMaxs(vals, rowFrom, rowTo, keycol,
			   (int row) =>
			   {
				   double colvald;
				   bool isdblok = TryGetDouble(vals, row, col, out colvald);
				   return new Tuple<bool, double>(isdblok, colvald);
			   }
			);
		}



		/// <summary>
		/// Same totals as the ungrouped pie version, but ranges are grouped by map name; rows with
		/// a null name never run the callback.
		/// </summary>
		private Dictionary<string, MinMax> FindMinMaxs(Rowset vals, int rowFrom, int rowTo, int keycol, int colfrom, int colto, out List<Tuple<double, double[]>> rowdata)
		{
			List<Tuple<double, double[]>> temprowdata = new List<Tuple<double, double[]>>();
			Dictionary<string, MinMax> res = FindMinMaxs(vals, rowFrom, rowTo, keycol, (int row) =>
			{
				bool hasval = false;
				double tot = 0;
				double[] individualvals = new double[(colto - colfrom) + 1];
				for (int col = colfrom; col <= colto; col++)
				{
					double colval;
					if (TryGetDouble(vals, row, col, out colval))
					{
						tot += colval;
						individualvals[col - colfrom] = colval;
						hasval = true;
					}
				}
				while (temprowdata.Count < row)
					temprowdata.Add(new Tuple<double, double[]>(0, null));
				temprowdata.Add(new Tuple<double, double[]>(tot, individualvals));
				return new Tuple<bool, double>(hasval, tot);
			});
			rowdata = temprowdata;
			return res;
		}


		/// <summary>
		/// A key is added the first time a non-null name appears, even if that row's value is not
		/// numeric. Rows with a null name are skipped entirely.
		/// </summary>
		private Dictionary<string, MinMax> FindMinMaxs(Rowset vals, int rowFrom, int rowTo, int keycol, Func<int, Tuple<bool, double>> TryGetValueForRow)
		{
			//used to calculate minimum and maximum items per each map this chart is scoped to.
			Dictionary<string, MinMax> starter = new Dictionary<string, MinMax>();
			for (int row = rowFrom; row <= rowTo; row++)
			{
				object keyobj = vals[row, keycol];
				if (keyobj != null)
				{
					string key = keyobj.ToString();

					MinMax minmax;
					if (!starter.TryGetValue(key, out minmax))
					{
						minmax = new MinMax();
						starter.Add(key, minmax);
					}

					Tuple<bool, double> rowResult = TryGetValueForRow(row);
					if (rowResult.Item1)
						minmax.Update(rowResult.Item2);
				}
			}
			return starter;
		}

		/// <summary>
		/// Styles for the map
		/// </summary>
		/// <returns></returns>
		public string GetStylesJson()
		{
			// Returns null when there are no styles, but "[]" when every style is skipped for
			// having no stylers.
			if (_map.Styles.Count == 0)
				return null;

			StringBuilder sb = new StringBuilder();

			sb.Append("[");
			string comma = "";
			foreach (var style in _map.Styles)
			{
				if (style.Stylers.Count == 0)
					continue;
				string comma2 = "";
				sb.Append(comma + "{");

				if (!string.IsNullOrEmpty(style.ElementType))
				{
					sb.Append(comma2 + "\"elementType\":\"" + style.ElementType + "\"");
					comma2 = ",";
				}
				
				if (!string.IsNullOrEmpty(style.FeatureType))
				{
					sb.Append(comma2 + "\"featureType\":\"" + style.FeatureType + "\"");
					comma2 = ",";
				}
				
				sb.Append(comma2 + "\"stylers\":[");
				comma2 = "";
				foreach (var styler in style.Stylers)
				{
					// Each styler becomes a one-pair object, so styles serialise like
					// [{"elementType":"x","featureType":"y","stylers":[{"k":"v"}]}].
					sb.Append(comma2 + "{\"" + styler.Key + "\":\"" + styler.Value + "\"}");
					comma2 = ",";
				}
				sb.Append("]");
				
				sb.Append("}");
				comma = ",";
			}

			sb.Append("]");

			return sb.ToString();
		}

		public SizeF GetMapSize(Result res, int dpi)
		{
			// The title height converts the font's point size to pixels at this dpi, plus 10%; for
			// a 12pt font at 96 dpi that is 12 × 1.333 × 1.1 ≈ 17.6.
			float TitleSize = (_map.ShowTitle) ? (_map.TitleFormat.FontSize * (dpi / 72f) * 1.1f) : 0;
			float MapTitleMargin = 10 + TitleSize;
			float MapHeight = 22 + TitleSize;
			// WC is the grid of maps, Width columns by Height rows, for MapCount maps under the
			// wrap settings.
			Size WC = LayoutGenerator.GenerateWrappedSize(res.MapCount, _map.AutoWrap, _map.WrapColumnCount);

			// Fixed paddings grow with each extra grid column or row, and 100 is added for a
			// visible legend.
			float MapWidthPb = 34 + ((WC.Width - 1) * 14);
			float MapHeightPb = MapTitleMargin + 5 + ((WC.Height - 1) * MapHeight) + ((_map.Legend.Visible) ? 100 : 0);
			//compensate for px vs pt
			MapWidthPb = MapWidthPb * (72f / dpi);
			MapHeightPb = MapHeightPb * (72f / dpi);

			//calc size of each
			return new SizeF((_map.Width - MapWidthPb) / WC.Width, (_map.Height - MapHeightPb) / WC.Height);
		}
	}
}
