/*
 * Shared helpers that serialisers use to write results onto a worksheet: unmerging, clearing and
 * reformatting rectangular areas, growing or shrinking the sheet when a data area changes size,
 * applying grid and conditional formats taken from template format ranges, creating workbook- or
 * sheet-scoped names, and precomputing per-dimension hidden-level and drill information.
 * Rectangles become ranges through the sheet, and an empty rectangle or a null range is skipped
 * rather than raising an error. The instance cancellation token is checked through
 * CheckForCancellation, while the static unmerge and clear helpers take an optional callback that
 * is invoked only in cell-by-cell mode. ShiftCells reports what it inserted or deleted, and
 * ClearFormatsForShifting uses that result afterwards to decide whether to strip formats from the
 * object's areas.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using TalmeVio.Collections;
using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Model;
using TalmeVio.Extensions;
using System.Runtime.CompilerServices;

namespace TalmeVio.View
{
     /// <summary>
     /// Subclasses supply GuidObject; in this class it is read only to build the caption in the
     /// error thrown for an invalid named range.
     /// </summary>
     public abstract class SerialiserBase
     {
          protected abstract IGuidObject GuidObject { get; }

          protected static void UnmergeArea(Worksheet sheet, List<Rectangle> areas, Action checkCancellation = null)
          {
               // Defaults to one UnMerge call over the whole range rather than handling merge
               // areas one at a time.
               UnmergeArea(sheet, areas, false, checkCancellation);
          }

          protected static void UnmergeArea(Worksheet sheet, Rectangle area, Action checkCancellation = null)
          {
               UnmergeArea(sheet, area, false, checkCancellation);
          }

          protected static void UnmergeArea(Worksheet sheet, List<Rectangle> areas, bool CellByCell, Action checkCancellation = null)
          {
               // A null list is a no-op; otherwise each rectangle is handled independently in list
               // order.
               if (areas == null)
                    return;

               foreach (Rectangle oRect in areas)
                    UnmergeArea(sheet, oRect, CellByCell, checkCancellation);
          }

          protected static void UnmergeArea(Worksheet sheet, Rectangle area, bool CellByCell, Action checkCancellation = null)
          {
               // Rectangle.Empty means there is nothing to touch, so it is skipped before any
               // range lookup.
               if (area == Rectangle.Empty)
                    return;

               Range oRange = sheet.RangeFromRectangle(area);
               if (oRange != null)
               {
                    if (CellByCell)
                    {
                         // Cell by cell, every member cell that belongs to a merge has its whole
                         // merge area unmerged, which may reach outside the rectangle; the
                         // callback runs only for merged cells, so an area with no merges never
                         // checks for cancellation.
                         foreach (Range oMember in oRange)
                         {
                              if (oMember.IsInMerge)
                              {
                                   checkCancellation?.Invoke();

                                   oMember.MergeArea.UnMerge();
                              }
                         }
                    }
                    else
                    {
                         oRange.UnMerge();
                    }
               }
          }

          protected static void ClearArea(Worksheet sheet, List<Rectangle> areas, bool LeaveUserFormatting, Action checkCancellation = null)
          {
               // Defaults to a single clear over the whole range; the cell-by-cell path is not
               // taken.
               ClearArea(sheet, areas, LeaveUserFormatting, false, false, false, checkCancellation);
          }

          protected static void ClearArea(Worksheet sheet, Rectangle area, bool LeaveUserFormatting, Action checkCancellation = null)
          {
               ClearArea(sheet, area, LeaveUserFormatting, false, false, false, checkCancellation);
          }

          protected static void ClearArea(Worksheet sheet, List<Rectangle> areas, bool LeaveUserFormatting, bool CellByCell, bool ClearCellFormatOverrides, bool ClearCellType, Action checkCancellation = null)
          {
               // A null list is a no-op; each rectangle is cleared separately.
               if (areas == null)
                    return;

               foreach (Rectangle oRect in areas)
                    ClearArea(sheet, oRect, LeaveUserFormatting, CellByCell, ClearCellFormatOverrides, ClearCellType, checkCancellation);
          }

          protected static void ClearArea(Worksheet sheet, Rectangle area, bool LeaveUserFormatting, bool CellByCell, bool ClearCellFormatOverrides, bool ClearCellType, Action checkCancellation = null)
          {
               if (area == Rectangle.Empty)
                    return;

               Range oRange = sheet.RangeFromRectangle(area);
               if (oRange != null)
               {
                    if (CellByCell)
                    {
                         // Per cell, the cell's whole merge area is cleared, so a merge that
                         // straddles the rectangle edge is cleared in full; the callback runs once
                         // per member cell, before it is cleared.
                         foreach (Range member in oRange)
                         {
                              checkCancellation?.Invoke();

                              // LeaveUserFormatting keeps formats by clearing contents only;
                              // otherwise Clear removes contents and formats together.
                              if (LeaveUserFormatting)
                                   member.MergeArea.ClearContents();
                              else
                                   member.MergeArea.Clear();
                         }
                    }
                    else
                    {
                         if (LeaveUserFormatting)
                              oRange.ClearContents();
                         else
                              oRange.Clear();
                    }
               }
          }

          protected static void ClearFormats(Worksheet sheet, List<Rectangle> areas)
          {
               if (areas == null)
                    return;

               foreach (Rectangle rc in areas)
                    ClearFormats(sheet, rc);
          }

          /// <summary>
          /// Removes formats only; cell contents stay in place.
          /// </summary>
          protected static void ClearFormats(Worksheet sheet, Rectangle area)
          {
               if (area == Rectangle.Empty)
                    return;

               Range oRange = sheet.RangeFromRectangle(area);
               if (oRange != null)
                    oRange.ClearFormats();
          }

          public enum ShiftCellsType
          {
               None,
               Inserted,
               Deleted
          }

          /// <summary>
          /// Records, per axis, whether ShiftCells inserted, deleted or left cells alone.
          /// </summary>
          public struct ShiftCellsResult
          {
               public ShiftCellsResult(ShiftCellsType c, ShiftCellsType r)
               {
                    Columns = c;
                    Rows = r;
               }

               public ShiftCellsType Columns { get; private set; }
               public ShiftCellsType Rows { get; private set; }

               /// <summary>
               /// True when either axis inserted cells; ClearFormatsForShifting reads this to
               /// decide whether newly inserted cells need their formats removed.
               /// </summary>
               public bool Inserted
               {
                    get { return Columns == ShiftCellsType.Inserted || Rows == ShiftCellsType.Inserted; }
               }
          }

          /// <summary>
          /// Only the size change between the previous and new data areas matters. Depending on the
          /// object's shift settings, it unmerges the newly covered strip, or inserts or removes
          /// columns/rows or cells at the previous right or bottom edge so that whatever sits
          /// beyond the area moves with it. formulaeNextToColumns and formulaeNextToRows widen the
          /// shifted cell block to take in the formula cells that sit beside the data.
          /// </summary>
          internal static ShiftCellsResult ShiftCells(Worksheet sheet, IEmbeddedObject obj, Rectangle prevDataArea, Rectangle dataArea, int formulaeNextToColumns, int formulaeNextToRows)
          {
               var shiftedCols = ShiftCellsType.None;
               var shiftedRows = ShiftCellsType.None;

               // Positive deltas mean the area grew, negative that it shrank; e.g. a width going
               // from 3 to 5 gives deltaX = 2.
               int deltaX = dataArea.Width - prevDataArea.Width;
               int deltaY = dataArea.Height - prevDataArea.Height;

               // No size change means no sheet edits, and both axes are reported as None.
               if (deltaX == 0 && deltaY == 0)
                    return new ShiftCellsResult(shiftedCols, shiftedRows);

               if (obj.ShiftColumns == TalmeVio.Model.ShiftCells.Down)
               {
                    if (deltaX > 0)
                    {
                         // The strip just to the right of the old area, deltaX wide and as tall as
                         // the new area; e.g. old X=2, width 3 (Right=5), new width 5 gives
                         // columns 5 and 6.
                         Rectangle prevOutsideArea = new Rectangle(prevDataArea.Right, dataArea.Y, deltaX, dataArea.Height);

                         UnmergeArea(sheet, prevOutsideArea, sheet.Workbook.MustUnmergePartialMergesCellByCell);
                    }
               }
               else if (obj.ShiftColumns == TalmeVio.Model.ShiftCells.Right)
               {
                    if (deltaX > 0)
                    {
                         // Inserts deltaX whole columns starting at the old right edge; with old
                         // Right=5 and deltaX=2 that is columns 5 to 6, so existing columns from 5
                         // onwards move right.
                         sheet.InsertColumns(prevDataArea.Right, prevDataArea.Right + deltaX - 1, obj.InsertedValueHandling);

                         shiftedCols = ShiftCellsType.Inserted;
                    }
                    else if (deltaX < 0)
                    {
                         // Removes the last |deltaX| columns of the old area; with old Right=5 and
                         // deltaX=-2 that is columns 3 to 4.
                         sheet.DeleteColumns(prevDataArea.Right + deltaX, prevDataArea.Right - 1);

                         shiftedCols = ShiftCellsType.Deleted;
                    }
               }
               else if (obj.ShiftColumns == TalmeVio.Model.ShiftCells.Right)
               {
                    if (deltaX > 0)
                    {
                         sheet.InsertCells(dataArea.Y, prevDataArea.Right, dataArea.Bottom + formulaeNextToRows - 1, prevDataArea.Right + deltaX - 1, InsertShiftDirection.Right, obj.InsertedValueHandling);

                         shiftedCols = ShiftCellsType.Inserted;
                    }
                    else if (deltaX < 0)
                    {
                         sheet.DeleteCells(dataArea.Y, prevDataArea.Right + deltaX, dataArea.Bottom + formulaeNextToRows - 1, prevDataArea.Right - 1, DeleteShiftDirection.Left);

                         shiftedCols = ShiftCellsType.Deleted;
                    }
               }


               if (obj.ShiftRows == TalmeVio.Model.ShiftCells.Down)
               {
                    if (deltaY > 0)
                    {
                         // The strip just below the old area, deltaY high and as wide as the new
                         // area; it is unmerged so data can be written into it.
                         Rectangle prevOutsideArea = new Rectangle(dataArea.X, prevDataArea.Bottom, dataArea.Width, deltaY);

                         UnmergeArea(sheet, prevOutsideArea, sheet.Workbook.MustUnmergePartialMergesCellByCell);
                    }
               }
               else if (obj.ShiftRows == TalmeVio.Model.ShiftCells.Down)
               {
                    if (deltaY > 0)
                    {
                         sheet.InsertRows(prevDataArea.Bottom, prevDataArea.Bottom + deltaY - 1, obj.InsertedValueHandling);

                         shiftedRows = ShiftCellsType.Inserted;
                    }
                    else if (deltaY < 0)
                    {
                         sheet.DeleteRows(prevDataArea.Bottom + deltaY, prevDataArea.Bottom - 1);

                         shiftedRows = ShiftCellsType.Deleted;
                    }
               }
               else if (obj.ShiftRows == TalmeVio.Model.ShiftCells.Right)
               {
                    if (deltaY > 0)
                    {
                         // Inserts deltaY rows of cells under the old bottom edge, spanning the
                         // data columns plus the formula columns beside them, so only that block
                         // moves down and cells further right stay put.
                         sheet.InsertCells(prevDataArea.Bottom, dataArea.X, prevDataArea.Bottom + deltaY - 1, dataArea.Right + formulaeNextToColumns - 1, InsertShiftDirection.Down, obj.InsertedValueHandling);

                         shiftedRows = ShiftCellsType.Inserted;
                    }
                    else if (deltaY < 0)
                    {
                         // Deletes the last |deltaY| rows of the old area across the data and
                         // adjacent formula columns; cells below move up to close the gap.
                         sheet.DeleteCells(prevDataArea.Bottom + deltaY, dataArea.X, prevDataArea.Bottom - 1, dataArea.Right + formulaeNextToColumns - 1, DeleteShiftDirection.Up);

                         shiftedRows = ShiftCellsType.Deleted;
                    }
               }

               return new ShiftCellsResult(shiftedCols, shiftedRows);
          }

          internal static bool ClearFormatsForShifting(Worksheet sheet, IEmbeddedObject obj, ShiftCellsResult shifting)
          {
               // Formats are cleared only when something was inserted and inserted cells take
               // their format from the previous cells, so that copied formatting does not linger
               // before the real formats are applied; the return value tells the caller whether
               // this happened.
               if (shifting.Inserted && obj.InsertedValueHandling == InsertedValueHandling.FormatFromPrevious)
               {
                    foreach (Rectangle member in obj.Areas)
                    {
                         // Any area that does not resolve to a range is skipped.
                         var range = sheet.Cells[member];
                         range?.ClearFormats();
                    }

                    return true;
               }

               return false;
          }

          internal void FormatRowHeights(Range dest, Range source)
          {
               // Copies a single RowHeight value from the source range onto the whole destination
               // range.
               dest.RowHeight = source.RowHeight;
          }

          public CancellationToken CancellationToken { get; set; }
          /// <summary>
          /// CallerMemberName fills in the calling method's name, so the cancellation message names
          /// where serialisation stopped.
          /// </summary>
          protected void CheckForCancellation([CallerMemberName] string caller = null) => ThrowIfCancelled(CancellationToken, caller);

          internal static void ThrowIfCancelled(CancellationToken token, string caller)
          {
               // Reports cancellation as QueryCancelledException instead of
               // OperationCanceledException.
               if (token.IsCancellationRequested)
               {
                    throw new QueryCancelledException("Serialisation cancelled by user in " + caller + ".");
               }
          }

          /// <summary>
          /// Looks up the template cell format for formattype, applies it to the area, optionally
          /// copies the template's row height, then copies the template's conditional formats;
          /// cancellation is checked first.
          /// </summary>
          internal void FormatRangeAndConditionalFormats(Workbook book, Worksheet sheet, Rectangle area, GridFormatType formattype, bool ignoreBorders, bool applyRowHeights)
          {
               CheckForCancellation();
               CellFormat oFormat = book.GridFormats.GetCellFormat(formattype);
               // A format type with no template format leaves the area untouched, conditional
               // formats included.
               if (oFormat != null)
               {
                    Range oDest = sheet.RangeFromRectangle(area);
                    if (oDest != null)
                    {
                         CellFormat.Apply(oFormat, oDest, ignoreBorders);
                         if (applyRowHeights)
                         {
                              // The row height comes from the template range for the same format
                              // type, not from the applied CellFormat.
                              FormatRowHeights(oDest, book.GridFormats.GetCellFormatRange(formattype));
                         }
                    }

                    // Runs even when the area did not resolve to a range; the rectangle overload
                    // repeats that null check itself. Passing true replaces any conditional
                    // formats already on the area.
                    if (oFormat.HasConditionalFormatting)
                    {
                         FormatRangeConditionalFormat(sheet, area, book.GridFormats.GetCellFormatRange(formattype), true);
                    }
               }
          }

          protected static void FormatRangeConditionalFormat(Worksheet sheet, List<Rectangle> oRects, Range CondFmtSource, bool blnReplaceExisting)
          {
               // Each rectangle gets the same source formats independently.
               foreach (Rectangle rc in oRects)
               {
                    FormatRangeConditionalFormat(sheet, rc, CondFmtSource, blnReplaceExisting);
               }
          }

          public static void FormatRangeConditionalFormat(Worksheet sheet, Rectangle oRect, Range CondFmtSource, bool blnReplaceExisting)
          {

               Range oDest = sheet.RangeFromRectangle(oRect);
               if (oDest != null)
               {
                    FormatRangeConditionalFormat(oDest, CondFmtSource, blnReplaceExisting);
               }
          }

          public static void FormatRangeConditionalFormat(Range oDest, Range CondFmtSource, bool blnReplaceExisting)
          {
               // Unlike the overload below, null arguments here are silently ignored.
               if (oDest == null || CondFmtSource == null)
               {
                    return;
               }

               FormatRangeConditionalFormat(oDest, CondFmtSource.GetConditionalFormats(), blnReplaceExisting);
          }

          public static void FormatRangeConditionalFormat(Range oDest, IEnumerable<ConditionalFormat> formats, bool blnReplaceExisting)
          {
               // This overload treats nulls as errors, whereas the callers above filter them out
               // first.
               if (oDest == null)
                    throw new ArgumentNullException("oDest");
               if (formats == null)
                    throw new ArgumentNullException("formats");

               // Without replacement, the source formats are added on top of any existing ones.
               if (blnReplaceExisting)
                    oDest.ClearConditionalFormats();

               foreach (var format in formats)
               {
                    oDest.AddConditionalFormat(format);
               }
          }

          /// <summary>
          /// For each linked named range, validates its range variables, picks the workbook or
          /// sheet name collection from the name's scope, resolves the range through the caller's
          /// delegate and creates or updates the name; the first invalid name stops the loop with
          /// an exception.
          /// </summary>
          protected void SetupNamedRanges<TLinkType>(LinkedNamedRangeCollection<TLinkType> namedRanges, Worksheet sheet, Func<LinkedNamedRange<TLinkType>, Range> getRange) where TLinkType : struct, IFormattable, IConvertible, IComparable
          {
               // create linked named ranges
               foreach (var lnr in namedRanges)
               {
                    // Only options that are range variables are checked; one is invalid when it is
                    // both not OK and has no range.
                    var firstInvalidRange = lnr.Options.OfType<IRangeVariable>().FirstOrDefault(o => !o.RangeIsOK && o.Range == null);

                    if (firstInvalidRange != null)
                    {
                         var captionProvider = ServiceProvider.Current.GetInstance<ICaptionProvider>();
                         throw new InvalidOperationException("An invalid range was found in named range " + lnr.Name + " for " + captionProvider.GetCaption(GuidObject) + " (on " + firstInvalidRange.Name + ").");
                    }

                    // Get the name object at the right scope.
                    // We can always access a workbook object from a sheet-level object,
                    // but not vice-versa.
                    var names = lnr.Scope == Name.Scopes.Workbook ? sheet.Workbook.Names : sheet.Names;

                    // The delegate may return null, in which case the name is written with the
                    // text-constant formula from GetNameFormula.
                    var range = getRange(lnr);

                    CreateOrUpdateNamedRange(names, lnr.Name, range);
               }

          }

          static string GetNameFormula(Range rng, ReferenceStyles refstyle)
          {
               // A null range still yields a name, pointing at a quoted text constant instead of a
               // cell reference.
               if (rng != null)
                    return "=" + rng.GetAddress(true, true, true, refstyle);
               else
                    return "=\"#REF!\"";
          }

          internal static void CreateOrUpdateNamedRange(INameCollection names, string n, Range rng, bool visible = true)
          {
               string nameFormula;
               // Find or create the name object.  Note that we always create A1-style formulas
               // for this because otherwise we get A1-style formulas in the name box.
               var name = names[n];
               if (name == null)
               {
                    nameFormula = GetNameFormula(rng, ReferenceStyles.A1);
                    name = names.Add(n, nameFormula, ReferenceStyles.A1);
               }
               else
               {
                    // Existing names are updated through RefersToR1C1; if that assignment throws
                    // for any reason, the A1 formula is assigned through RefersTo instead.
                    nameFormula = GetNameFormula(rng, ReferenceStyles.R1C1);
                    try
                    {
                         name.RefersToR1C1 = nameFormula;
                    }
                    catch (Exception)
                    {
                         name.RefersTo = GetNameFormula(rng, ReferenceStyles.A1);
                    }
               }
               // Add may return null, so visibility is only set on a name that actually exists.
               if (name != null)
               {
                    name.Visible = visible;
               }
          }

          /// <summary>
          /// Formats a data block by position: with merged rows only left, middle and right column
          /// bands are used; otherwise the nine regions of corners, edges and centre each get their
          /// own format type. For a 4x3 block, the top row gets 1+2+1 cells, the middle row's bands
          /// each have height 1, and the bottom row mirrors the top. Middle bands only exist when
          /// width or height exceeds 2; with width 1 the left and right calls target the same
          /// column, right last. The alternate striping step sits outside the size check and runs
          /// whenever the template defines an alternate first-column format.
          /// </summary>
          protected void FormatV9Data(GridFormats formats, Rectangle Data, bool dataRowsMerged, Action<Rectangle, GridFormatType> format, Action<Rectangle, GridFormatType> formatAlt)
          {
               if (Data.Height > 0 && Data.Width > 0)// Might not if we have removed data if zeroremoved
               {
                    // Merged data rows are treated as one tall band per column group, so no first-
                    // or last-row formats are applied.
                    if (dataRowsMerged)
                    {
                         // Left column
                         format(new Rectangle(Data.Left, Data.Top, 1, Data.Height), GridFormatType.FirstColumnData);

                         // Middle column(s)
                         if (Data.Width > 2)
                              format(new Rectangle(Data.Left + 1, Data.Top, Data.Width - 2, Data.Height), GridFormatType.MiddleColumnData);

                         // Right column
                         format(new Rectangle(Data.Right - 1, Data.Top, 1, Data.Height), GridFormatType.LastColumnData);
                    }
                    else
                    {
                         // Top left cell
                         format(new Rectangle(Data.Left, Data.Top, 1, 1), GridFormatType.FirstRowFirstColData);

                         // top middle cells
                         if (Data.Width > 2)
                              format(new Rectangle(Data.Left + 1, Data.Top, Data.Width - 2, 1), GridFormatType.FirstRowMiddleColData);

                         // top right cell
                         format(new Rectangle(Data.Right - 1, Data.Top, 1, 1), GridFormatType.FirstRowLastColData);

                         // The middle row band exists only when there are at least three rows;
                         // with two rows the top and bottom rows meet directly.
                         if (Data.Height > 2)
                         {
                              // middle left cells
                              format(new Rectangle(Data.Left, Data.Top + 1, 1, Data.Height - 2), GridFormatType.FirstColumnData);

                              // middle middle cells
                              if (Data.Width > 2)
                                   format(new Rectangle(Data.Left + 1, Data.Top + 1, Data.Width - 2, Data.Height - 2), GridFormatType.MiddleColumnData);

                              // middle right cells
                              format(new Rectangle(Data.Right - 1, Data.Top + 1, 1, Data.Height - 2), GridFormatType.LastColumnData);
                         }

                         // bottom left cell
                         format(new Rectangle(Data.Left, Data.Bottom - 1, 1, 1), GridFormatType.LastRowFirstColData);

                         // bottom middle cells
                         if (Data.Width > 2)
                              format(new Rectangle(Data.Left + 1, Data.Bottom - 1, Data.Width - 2, 1), GridFormatType.LastRowMiddleColData);

                         // bottom right cell
                         format(new Rectangle(Data.Right - 1, Data.Bottom - 1, 1, 1), GridFormatType.LastRowLastColData);
                    }
               }

               // zebra stripe - applied over the top of other Data row formats
               if (formats.GetCellFormatRange(GridFormatType.FirstColumnDataAlternate) != null)
               {
                    // left alt
                    formatAlt(new Rectangle(Data.Left, Data.Top, 1, Data.Height), GridFormatType.FirstColumnDataAlternate);

                    // mid alt
                    if (Data.Width > 2)
                         formatAlt(new Rectangle(Data.Left + 1, Data.Top, Data.Width - 2, Data.Height), GridFormatType.MiddleColumnDataAlternate);

                    // right alt
                    formatAlt(new Rectangle(Data.Right - 1, Data.Top, 1, Data.Height), GridFormatType.LastColumnDataAlternate);
               }
          }

          /// <summary>
          /// Returns null when the axis does not use dimension selections or no dimension is
          /// reversed or has hidden levels. Otherwise returns one entry per dimension, null when
          /// that dimension has neither hidden levels nor drilled members, else a pair of the level
          /// renumbering array and the set of drilled member unique names.
          /// </summary>
          internal static Tuple<int[], HashSet<string>>[] CalculateAxisFormattingInfo(DataEngine de, Connection conn, Axis ax, DrillModes drillMode)
          {
               // Find the hidden positions for each dimension or null if none
               bool bDimHide = false;
               // Stops at the first dimension that needs hiding; one is enough to require the
               // per-dimension pass.
               foreach (Dimension d in ax.Dimensions)
               {
                    if (d.DrillHierarchyReversed || d.HiddenLevels.Count > 0)
                         bDimHide = true;
                    if (bDimHide == true)	// we know already 
                         break;
               }

               if (!ax.UsingDimensionSelections || (!bDimHide))
                    return null;

               Tuple<int[], HashSet<string>>[] adrillInfo = new Tuple<int[], HashSet<string>>[ax.Dimensions.Count];

               for (int dimPos = 0; dimPos < ax.Dimensions.Count; dimPos++)
               {
                    Dimension d = ax.Dimensions[dimPos];

                    int[] levelhide = null;

                    if (d.HiddenLevels.Count > 0)
                    {
                         var hierLevels = de.GetHierLevelsOrdered(conn, d.UniqueName);
                         // This gives me a numbering for each hierarcy level so we will know if any are hidden.
                         levelhide = new int[hierLevels.Count];
                         int levelCount = 0;
                         // Each level gets the number of visible levels before it; e.g. levels
                         // A,B,C,D with B hidden give 0,1,1,2, so a hidden level shares the number
                         // of the next visible one.
                         for (int hierPos = 0; hierPos < hierLevels.Count; hierPos++)
                         {
                              levelhide[hierPos] = levelCount;
                              if (!d.HiddenLevels.Contains(hierLevels[hierPos]["LEVEL_UNIQUE_NAME"]))
                                   ++levelCount;
                         }
                    }

                    // Drilled members are collected for every dimension, including ones without
                    // hidden levels.
                    DrilledMemberCollection distinctDrilledMembers = d.GetDistinctDrilledMembers(drillMode);

                    HashSet<string> drillInfo = null;
                    if (distinctDrilledMembers.Count > 0)
                    {
                         drillInfo = new HashSet<string>(distinctDrilledMembers.Select(dm => dm.UniqueName));
                    }

                    // A dimension that is only drill-reversed but has no hidden levels or drilled
                    // members keeps a null entry.
                    if (levelhide != null || drillInfo != null)
                         adrillInfo[dimPos] = new Tuple<int[], HashSet<string>>(levelhide, drillInfo);
               }

               return adrillInfo;
          }

     }
}
