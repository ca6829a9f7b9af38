/*
 * Keeps one FreestyleReportController per workbook and report in a static dictionary, keyed by the
 * workbook name, session ID and report Guid. Get returns the cached controller for a key, or
 * creates one through ServiceProvider.Current and stores it. PruneInvalidEntries drops every entry
 * whose key starts with no prefix built from a workbook in the given set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalmeVio.Data;
using TalmeVio.Model;
using TalmeVio.Model.Freestyle;

namespace TalmeVio.Controller
{
    public class FreestyleReportControllerCollection
    {
        private static Dictionary<string, FreestyleReportController> _controllers;

        static FreestyleReportControllerCollection()
        {
            _controllers = new Dictionary<string, FreestyleReportController>();
        }

        public static FreestyleReportController Get(DataEngine de, Workbook book, FreestyleReport report)
        {
            string key = GetReportKey(book, report);

            FreestyleReportController controller;

            if (!_controllers.TryGetValue(key, out controller))
            {
                controller = ServiceProvider.Current
                    .GetInstance<FreestyleReportController>(de, book, report);
                
                _controllers.Add(key, controller);
            }

            return controller;
        }

        private static string GetReportKey(Workbook book, FreestyleReport report)
        {
            return GetReportKey(book, report.Guid);
        }

        private static string GetReportKey(Workbook book, Guid guid)
        {
            // For a workbook named Sales with session ID 7, the key is "Sales - 7 - " followed by
            // the Guid text.
            return $"{book.Name} - {book.SessionID} - {guid}";
        }

        public static void PruneInvalidEntries(WorkbookSet wbs)
        {
            // The key is built with Guid.Empty and that Guid's text is removed, which leaves the
            // "Name - SessionID - " prefix shared by every key of that workbook.
            string[] validPrefixes = wbs.Workbooks.Select(b => GetReportKey(b, Guid.Empty))
                .Select(k => k.Replace(Guid.Empty.ToString(), ""))
                .ToArray();

            HashSet<string> validKeys = _controllers.Keys.Where(k => validPrefixes.Any(pfx => k.StartsWith(pfx))).ToHashSet();

            // The keys are copied with ToArray, so removing entries does not change the collection
            // being enumerated.
            foreach (string key in _controllers.Keys.Where(k => !validKeys.Contains(k)).ToArray())
            {
                _controllers.Remove(key);
            }
        }
    }
}
