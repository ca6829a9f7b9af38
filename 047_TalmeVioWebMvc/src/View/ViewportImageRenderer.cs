/*
 * Rasterises viewports, such as floating charts, shape groups, small multiple charts, treemaps and
 * cell ranges, into bitmaps and places them on their sheets as SpreadsheetGear pictures.
 * AddViewPortImage removes the viewport from the caller's remaining list, renders it with
 * GetBitmap and appends the picture to the shared shape list. For range-based viewports, GetBitmap
 * first finds the viewports floating inside the range and passes each back to AddViewPortImage.
 * Nested pictures are therefore added before the one that contains them, and the remaining list
 * keeps any viewport from being rendered twice.
 */
using System.Collections.Generic;
using System.Drawing;
using TalmeVio.Web.Mvc.Model;
using System.Drawing.Imaging;
using TalmeVio.Model;
using SpreadsheetGear;
using SpreadsheetGear.Shapes;
using TalmeVio.Web.Mvc.View.ExcelCompatibility;
using TalmeVio.Web.Mvc.View.SmallMultipleCharts;
using TalmeVio.View.Treemaps;
using System;
using TalmeVio.Data.Access;
using TalmeVio.Data;
using System.Linq;
using Color = System.Drawing.Color;

namespace TalmeVio.Web.Mvc.View
{
	public class ViewportImageRenderer : ImageRendererBase
	{
		DataEngine _de;
		TalmeVio.Web.Mvc.Model.WebBook Book;
		public bool OriginalSize { get; set; }

		/// <summary>
		/// The default of 4 renders tables at 400% zoom into a bitmap four times the viewport's
		/// pixel size.
		/// </summary>
		public int ZoomFactor { get; set; } = 4;   //Used for tables to increase the quality of the images

		public ViewportImageRenderer(DataEngine de, TalmeVio.Web.Mvc.Model.WebBook book)
		{
			_de = de;
			Book = book;
		}

		public void AddViewPortImage(bool XL3ObjectsActive,
			WebViewport renderViewport,
			List<WebViewport> remaingViewPorts,
			List<IShape> Shapes,
			bool forPrinting)
		{
			// Skipping viewports no longer in the list, and removing this one before rendering,
			// stops the recursion from GetBitmap from rendering the same viewport again.
			if (renderViewport == null || !remaingViewPorts.Contains(renderViewport))
				return;

			remaingViewPorts.Remove(renderViewport);

			if (forPrinting && !renderViewport.PrintObject)
				return;

			// When XL3ObjectsActive is set, only table viewports are rasterised here.
			if ((renderViewport.Type != Viewport.Types.Table) && XL3ObjectsActive)
				return;

			using (Image img = GetBitmap(XL3ObjectsActive, renderViewport, remaingViewPorts, Shapes))
			{
				if (img == null)
					return;

				var bytes = img.GetBytes(System.Drawing.Imaging.ImageFormat.Png);

				WebSheet ws = GetSheetForViewport(renderViewport);
				if (ws != null)
				{
					RectangleF rect = AdjustFloatingObjectForSSG(ws, renderViewport);
					var image = ws.Worksheet.Shapes.AddPicture(bytes, rect.Left, rect.Top, rect.Width, rect.Height);
					image.Line.Visible = false;
					image.PrintObject = renderViewport.PrintObject;
					//NOTE: Required to Tag the Viewport that was Rendered Correctly... 
					//		Required for Replacement Viewports.
					//		Stores the Viewport.Guid in the SSG Shape Name Property
					image.Name = renderViewport.Guid.ToString();
					Shapes.Add(image);
				}
			}

		}

		/// <summary>
		/// Gets the sheet for viewport.
		/// </summary>
		/// <param name="vp">The viewport.</param>
		/// <returns></returns>
		private WebSheet GetSheetForViewport(WebViewport vp)
		{
			WebSheet ws = null;
			// All sheets are scanned, so if several contain the viewport, the last one is used.
			foreach (WebSheet sheet in Book.WebSheets)
			{
				if (sheet.Viewports.Contains(vp))
				{
					ws = sheet;
				}
			}
			return ws;
		}

		public Image GetBitmap(bool XL3ObjectsActive,
			WebViewport renderViewport,
			List<WebViewport> remaingViewPorts,
			List<IShape> Shapes)
		{
			// A zero-sized viewport produces no image, so AddViewPortImage adds nothing for it.
			if (renderViewport.Width == 0 || renderViewport.Height == 0)
				return null;

			switch (renderViewport.Type)
			{
				case Viewport.Types.Chart:
					switch (renderViewport.FloatingObjectType)
					{
						case FloatingObjectTypes.SpreadsheetChart:
							IShape shape = Book.FindSsgChartShape(renderViewport.FloatingObjectSheetName, renderViewport.FloatingObjectID, StringComparison.Ordinal);
							if (shape == null)
								return null;

							// The shape is resized to the viewport only for the capture so the
							// image matches it; the finally block restores the original size even
							// if rendering throws.
							double w = shape.Width;
							double h = shape.Height;
							try
							{
								shape.Width = renderViewport.Width;
								shape.Height = renderViewport.Height;
								SpreadsheetGear.Drawing.Image image = new SpreadsheetGear.Drawing.Image(shape);
								image.BackgroundBrush = Brushes.Transparent;
								return image.GetBitmap();
							}
							finally
							{
								shape.Width = w;
								shape.Height = h;
							}

						case FloatingObjectTypes.ShapeGroup:
							WebSheet sheet;
							TalmeVio.Model.Shapes.GroupedShape groupShape = this.Book.FindGroupedShape(renderViewport.FloatingObjectSheetName, renderViewport.FloatingObjectID, out sheet);
							if (groupShape == null)
								return null;

							Bitmap mergedBitmap = null;

							// Each member found by name is rendered at the viewport size and drawn
							// at the origin onto the first member's bitmap, so later members paint
							// over earlier ones; if no member is found the result is null.
							foreach (TalmeVio.Model.Shapes.GroupedShape.GroupShapeItem item in groupShape.GroupedItems)
							{
								IShape groupItem = this.Book.FindSsgChartShape(sheet.Name, item.Name, StringComparison.Ordinal);
								if (groupItem != null)
								{
									double wGroupItem = groupItem.Width;
									double hGroupItem = groupItem.Height;
									try
									{
										groupItem.Width = renderViewport.Width;
										groupItem.Height = renderViewport.Height;
										SpreadsheetGear.Drawing.Image image = new SpreadsheetGear.Drawing.Image(groupItem);
										image.BackgroundBrush = Brushes.Transparent;

										if (mergedBitmap == null)
										{ mergedBitmap = image.GetBitmap(); }
										else
										{
											using (Graphics g = Graphics.FromImage(mergedBitmap))
											{
												using (Bitmap bmp = image.GetBitmap())
												{
													g.DrawImage(bmp, 0, 0);
												}
											}
										}
									}
									finally
									{
										groupItem.Width = wGroupItem;
										groupItem.Height = hGroupItem;
									}
								}
							}
							return mergedBitmap;
						case FloatingObjectTypes.SmallMultipleChart:
							// The chart takes the viewport's size and is rebuilt from the data
							// engine before the web renderer draws it; unlike the cases above, its
							// size is not restored afterwards.
							TalmeVio.Model.SmallMultipleChart smClient = Book.FindSmallMultipleChart(new Guid(renderViewport.FloatingObjectID));
							smClient.Width = renderViewport.Width;
							smClient.Height = renderViewport.Height;
							var builder = new TalmeVio.View.SmallMultipleCharts.SmallMultipleChartBuilder(Book, smClient);
							builder.Redraw(_de);
							var webRenderer = new TalmeVio.Web.Mvc.View.SmallMultipleCharts.ImageRenderer(_de, Book, (TalmeVio.Web.Mvc.Model.SmallMultipleChart)smClient);
							return webRenderer.Render();
						case FloatingObjectTypes.Treemap:
							TalmeVio.Model.Treemap treemap = Book.FindTreemap(new Guid(renderViewport.FloatingObjectID));
							treemap.Width = renderViewport.Width;
							treemap.Height = renderViewport.Height;
							TreemapBuilder builderTreemap = new TreemapBuilder(Book, treemap);
							Model.Treemap wtreemap = (Model.Treemap)treemap;
							// The layout is computed at the window ratio, but the renderer is
							// built with forPrinting and recalcSize both true, so the output is
							// sized at the print DPI.
							builderTreemap.CalculateLayout(wtreemap.NumericColumns, wtreemap.Rectangles, Book.WindowInfo.PointToPixelRatio);
							var webRendererTreemap = new TreemapImageWebRenderer(Book, treemap, true, true);
							return webRendererTreemap.Render();
						default:
							return null;
					}
				case Viewport.Types.Table:
				case Viewport.Types.Headers:
				case Viewport.Types.ConditionalFilterSelector:
				case Viewport.Types.CurrentFilterSelector:
					if (renderViewport.Range == null || !renderViewport.Range.IsValid)
						return null;
					// The captured range is capped at 500 rows and 500 columns from its top-left
					// cell, so an 800-by-3 range starting at row 10 becomes rows 10 to 509 with
					// all 3 columns.
					var refRangeCellEnd = renderViewport.Range.Worksheet.Cells[renderViewport.Range.Row, renderViewport.Range.Column, renderViewport.Range.Row + Math.Min(500, renderViewport.Range.RowCount) - 1, renderViewport.Range.Column + Math.Min(500, renderViewport.Range.ColumnCount) - 1];
					string emuAddress = refRangeCellEnd.GetAddress(true, true, true);
					IRange range = Book.Workbook.ActiveSheet.EvaluateRange(emuAddress);
					Book.ActiveWebSheet.EvaluateRange(emuAddress);

					//Get all of the floating objects
					var foundObjects = new TalmeVio.Web.Mvc.View.FloatingObjectFinder(Book, range, FloatingObjectFinder.ObjectsToFind.InRangeOnly) { GetViewports = true }.FindObjects();
					if (foundObjects.Count != 0)
					{
						//Artificially render: FloatingObjectFinder already returned their positions
						foreach (FloatingObjectFinder.FoundObject obj in foundObjects)
						{
							AddViewPortImage(XL3ObjectsActive, obj.Object as WebViewport, remaingViewPorts, Shapes, false);
						}
					}

					var Image = new SpreadsheetGear.Drawing.Image(range);
					bool gl = range.Worksheet.WindowInfo.DisplayGridlines;
					// Gridlines and zoom are changed on the sheet itself for the capture and
					// restored in the finally block.
					range.Worksheet.WindowInfo.DisplayGridlines = false;
					//Draw using bigger text to increase the quality. In the case of tables this yield better results than GetBitmap(quality)
					int zoom = range.Worksheet.WindowInfo.Zoom;
					try
					{
						range.Worksheet.WindowInfo.Zoom = this.ZoomFactor * 100;
						using (Bitmap bmp = Image.GetBitmap())
						{
							// The target size is viewport points × PointToPixelRatio × ZoomFactor,
							// e.g. 100 × 1.333 × 4 ≈ 533 px.
							Bitmap resultBmp = new Bitmap((int)(renderViewport.Width * Book.WindowInfo.PointToPixelRatio * this.ZoomFactor), (int)(renderViewport.Height * Book.WindowInfo.PointToPixelRatio * this.ZoomFactor));

							int gibWidth, gibHeight;
							// OriginalSize draws the capture at its natural size, clipped by the
							// target. Headers never draw beyond either bitmap, so a smaller
							// capture leaves white, and other types stretch the capture to fill
							// the target.
							if (OriginalSize)
							{
								gibWidth = bmp.Width;
								gibHeight = bmp.Height;
							}
							else
							{
								if (renderViewport.Type == Viewport.Types.Headers)
								{
									gibWidth = Math.Min(bmp.Width, resultBmp.Width);
									gibHeight = Math.Min(bmp.Height, resultBmp.Height);
								}
								else
								{
									gibWidth = resultBmp.Width;
									gibHeight = resultBmp.Height;
								}
							}

							var gibRect = new Rectangle(0, 0, gibWidth, gibHeight);
							var bmpRect = new Rectangle(0, 0, bmp.Width, bmp.Height);

							using (var g = Graphics.FromImage(resultBmp))
							{
								// The white fill covers any part of the target that the capture
								// does not reach.
								g.Clear(Color.White);
								g.DrawImage(bmp, gibRect, bmpRect, GraphicsUnit.Pixel);
							}
							return resultBmp;
						}
					}
					finally
					{
						range.Worksheet.WindowInfo.DisplayGridlines = gl;
						range.Worksheet.WindowInfo.Zoom = zoom;
					}
				default:
					// Viewport types not listed above throw instead of returning null.
					throw new NotSupportedException();
			}
		}
	}
}
