using System.Collections.Generic;
using TalmeVio.Data;
using TalmeVio.Model;

namespace TalmeVio.Controller
{
   /// <summary>
   /// Provides the ability to get an instance from a dictionary of Grid instances accessible by a key.
   /// </summary>
   public class UndoableGridControllerCollection
   {
      #region Singleton

      /// <summary>
      /// Gets the singleton instance for this collection object.
      /// </summary>
      public static UndoableGridControllerCollection Instance { get; private set; }

      /// <summary>
      /// Initializes the static members of the <see cref="UndoableGridControllerCollection">UndoableGridControllerCollection</see> class.
      /// </summary>
      static UndoableGridControllerCollection()
      {
         // One shared collection means the same grid in the same book and session always gets the
         // same undo history.
         Instance = new UndoableGridControllerCollection();
      }

      /// <summary>
      /// Initializes a new instance of the <see cref="UndoableGridControllerCollection">UndoableGridControllerCollection</see> class.
      /// </summary>
      public UndoableGridControllerCollection()
      {
         _ctrls = new Dictionary<string, UndoableGridController>();
      }

      #endregion

      #region Fields

      private Dictionary<string, UndoableGridController> _ctrls;

      #endregion

      #region Indexer

      /// <summary>
      /// Retrieves the instance of the <see cref="UndoableGridController">UndoableGridController</see> class for the given server and grid specified.
      /// </summary>
      /// <param name="de">The data engine instance to be used for future query operations.</param>
      /// <param name="book">The workbook object that the grid displays data for.</param>
      /// <param name="grid">The grid object to be controlled.</param>
      /// <returns>The instance of the <see cref="UndoableGridController">UndoableGridController</see> class for the object given.</returns>
      /// <remarks>The instance is created if there is no existing object in the list storing previously-used instances.</remarks>
      public UndoableGridController this[DataEngine de, Workbook book, Grid grid]
      {
         get
         {
            UndoableGridController ctrl;
            string key = GetGridKey(book, grid);

            // The de and book passed on later lookups are ignored once a controller exists for the
            // key.
            if (!_ctrls.TryGetValue(key, out ctrl))
            {
                  ctrl = new UndoableGridController(de, book, grid);
                  // Entries are never removed, so controllers stay for the life of the process.
                  _ctrls.Add(key, ctrl);
            }

            return ctrl;
         }
      }

      #endregion

      #region Utility

      /// <summary>
      /// Returns the identifier key for the specified book and grid objects.
      /// </summary>
      /// <param name="book">The workbook object.</param>
      /// <param name="grid">The grid object.</param>
      /// <returns>The identifier for the specified object.</returns>
      private static string GetGridKey(Workbook book, Grid grid)
      {
         // The book name, session and grid Guid together keep grids with the same name in
         // different sessions apart.
         return book.Name + " - " + book.SessionID + " - " + grid.Guid.ToString();
      }

      #endregion
   }
}
