/*
 * A table variant for OLAP data that adds a display mode and an indent width, stored in its own
 * "tableolap" child element through the base table's custom-XML hooks. Writing emits that element
 * with both values as integer attributes. Reading sends the element to ReadTableOlap and passes
 * any other custom element to the base class. DisplaySubtotals combines the display mode with the
 * report's column axis to decide whether subtotals apply.
 */
using System;
using System.Xml;


namespace TalmeVio.Model
{
   public class TableOlap : Table
   {
       /// <summary>
       /// Saved as their integer position (Compact 0, MembersInOneColumnWithSubtotalsAbove 1,
       /// Unconverted 2), so reordering the members changes how saved files load.
       /// </summary>
       public enum DisplayModes
       {
           Compact,
           MembersInOneColumnWithSubtotalsAbove,
           Unconverted
       }

       public TableOlap()
       {
           // These defaults stay in effect when a loaded tableolap element lacks either attribute.
           DisplayMode = DisplayModes.Compact;
           IndentSpaces = 3;
       }

       protected override String TableType
       {
           get
           {
               return "olap";
           }
       }	

        protected override void WriteCustomXml(XmlWriter writer)
       {
		 
		writer.WriteStartElement("tableolap");
        writer.WriteAttributeString("indentspaces", IndentSpaces.ToString());
        writer.WriteAttributeString("displaymode", ((int)DisplayMode).ToString());
		writer.WriteEndElement();
            
		
       }

       protected override void ReadCustomXml(XmlReader reader)
       {
           if (reader.Name == "tableolap") ReadTableOlap(reader);
           else base.ReadCustomXml(reader);
       }
	   
	    /// <summary>
	    /// Reads attributes first, then skips any children up to the closing tableolap tag and
	    /// steps past it, leaving the reader on the next sibling.
	    /// </summary>
	    private void ReadTableOlap(XmlReader reader)
     {

        if (reader.LocalName != "tableolap" ) throw new Exception("Unexpected Node");
        // Taken before moving onto attributes, where IsEmptyElement would no longer reflect the
        // element.
        bool wasEmpty = reader.IsEmptyElement;

        while (reader.MoveToNextAttribute())
        {
            switch ( reader.Name)
            {
                case "indentspaces":
                    this.IndentSpaces = Convert.ToInt32(reader.Value);
                    break;
                case "displaymode" :
                    this.DisplayMode = ((DisplayModes)Convert.ToInt32(reader.Value));
                    break;
            }
        }

        if (wasEmpty) { reader.Read(); return; }


        reader.Read();

		
    // Read any nested xml:
        while (true)
        {
            if (reader.LocalName == "tableolap" ) { reader.Read(); return; }

            reader.Skip();
        }

     }

       public DisplayModes DisplayMode { get; set; }
       public int IndentSpaces { get; set; }


       /// <summary>
       /// True only in MembersInOneColumnWithSubtotalsAbove mode with more than one dimension on
       /// the column axis. For example, two column dimensions give true and one gives false, while
       /// Compact mode always gives false.
       /// </summary>
       public bool DisplaySubtotals
       {
           get
           {
               return DisplayMode == DisplayModes.MembersInOneColumnWithSubtotalsAbove && Report.Axes[Data.ReportDefinition.Axes.Columns].Dimensions.Count > 1;
           }
       }

       /// <summary>
       /// Returns the subclass so that tables created through CreateNew are TableOlap instances.
       /// </summary>
       protected override Table CreateNew()
       {
           return new TableOlap();
       }
   }
}
