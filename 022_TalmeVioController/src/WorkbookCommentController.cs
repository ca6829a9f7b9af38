/*
 * Lists address and value pairs for every cell in a sheet's comment parameter ranges, using either
 * the active sheet or a given sheet. An empty array comes back when the book's Comments permission
 * check fails or the sheet or its parameter ranges are null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Model;
using TalmeVio.Collections;
using TalmeVio.Extensions;

namespace TalmeVio.Controller
{
    public class WorkbookCommentController
    {
        Workbook _book;

        public WorkbookCommentController(Workbook book)
        {
            _book = book;
        }

        public Tuple<string, object>[] GetParameters()
        {
            return GetParameters(_book.ActiveWorksheet);
        }

        public Tuple<string, object>[] GetParameters(Worksheet sheet)
        {
            var result = new List<Tuple<string, object>>();
            // Parameters are gathered only when the Comments permission check passes; otherwise
            // the result stays empty.
            if (_book.Permissions.IsPermissionAllowed(BookPermissions.Comments, true))
            {
                if (sheet?.CommentParameters != null) //Prevents crash in Jarvis Mode, where active worksheet is null
                {
                    sheet.CommentParameters.ForEach(cpr =>
                    {
                        cpr.ForEach(c =>
                        {
                            // Pairs follow range order and then cell order within each range, and
                            // each address comes from GetAddress with all three flags set.
                            result.Add(Tuple.Create(c.GetAddress(true, true, true), c.Value));
                        });
                    });
                }
            }
            return result.ToArray();
        }
    }
}
