/*
 * Describes apps with their pages, and the bold, italic, spacing and indent settings of a line
 * item style.
 */
namespace TalmeVio.Data.Dorrilia
{
   internal class App
   {
      public string guid;
      public string name;
      public string description;

      public Page[] pages;
      public string customerId;
   }

   internal class Page
   {
      /// <summary>
      /// Tells dashboard pages apart from app pages.
      /// </summary>
      public string pageType; // 'DASHBOARD', 'APP'
      public string name;
      public string guid;
      public string identifier;
   }

   internal class LineItemStyle
   {
      public bool bold;
      public bool italic;
      public int lineSpacing;
      public int indent;
   }
}
