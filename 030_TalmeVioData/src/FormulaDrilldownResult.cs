/*
 * Holds the title and the dashboard elements of a drill-down, each placed at a grid row and column
 * parsed from text like "r2c3". Grid elements pair a report definition with the reader holding its
 * results, and text elements carry plain text. Every element gets a new random Guid when it is
 * constructed.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TalmeVio.Data.ReportDefinition;
using TalmeVio.Data.Readers;

namespace TalmeVio.Data
{
    public class FormulaDrilldownResult
    {
        public List<DashboardElement> DashboardElements;
        public string[] Title;

        public FormulaDrilldownResult(string[] title)
        {
            DashboardElements = new List<DashboardElement>();
            Title = title;
        }

        public class DashboardElement
        {
            public int Row;
            public int Column;
            public Guid Id;

            public DashboardElement(string layoutPosition)
            {
                (Row, Column) = ParseLayoutPosition(layoutPosition);
                Id = Guid.NewGuid();
            }

            /// <summary>
            /// The pattern is anchored and case-sensitive: "r2c3" gives (2, 3), while "R2C3" or
            /// "r2c3 " throws ArgumentException. Null input throws from Regex.Match, and digits
            /// beyond int range make int.Parse throw OverflowException.
            /// </summary>
            public static (int row, int column) ParseLayoutPosition(string layoutPosition)
            {
                var match = Regex.Match(layoutPosition, @"^r(\d+)c(\d+)$");
                if (!match.Success)
                    throw new ArgumentException("Invalid layout position: " + layoutPosition);
                int row = int.Parse(match.Groups[1].Value);
                int column = int.Parse(match.Groups[2].Value);
                return (row, column);
            }
        }

        public class GridDashboardElement : DashboardElement 
        {
            public Report Report;
            public MemberInfoAndDataReader QueryReader;

            public GridDashboardElement(Report query, MemberInfoAndDataReader results, string layoutPosition) : base(layoutPosition)
            {
                Report = query;
                QueryReader = results;
            }
        }

        public class TextDashboardElement : DashboardElement 
        {
            public string Text;

            public TextDashboardElement(string text, string layoutPosition) : base(layoutPosition)
            {
                Text = text;
            }
        }
    }
}
