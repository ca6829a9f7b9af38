using System;
using System.Threading;
using System.Globalization;

namespace TalmeVio.Xml.Serialization
{
   /// <summary>
   /// Internal: Handles ensuring serialisation is performed in the correct culture
   /// </summary>
   public static class SerialisationCulture
   {
      /// <summary>
      /// Culture to force when serialising to/from xml
      /// </summary>
      public static CultureInfo CultureForSerialisation
      {
         get; set;
      }

      /// <summary>
      /// Static constructor
      /// </summary>
      static SerialisationCulture()
      {
         // Changing this value affects every thread that serialises afterwards.
         CultureForSerialisation = CultureInfo.InvariantCulture;
      }

      /// <summary>
      /// Makes the serialisation culture the current culture.
      ///
      /// Is no-op if the culture is already the current one.
      /// </summary>
      /// <returns>Restores the previous culture when IDisposed. May be null.</returns>
      public static IDisposable BeginSerialisation()
      {
         CultureInfo currentcult = Thread.CurrentThread.CurrentCulture;
         // Cultures are compared by name only. The null return is valid in a using statement,
         // which skips disposal of null.
         if (currentcult.Name == CultureForSerialisation.Name)
         {
            return null;            // Was no-op for better efficiency
         }
         else
         {
            return new SerialisationCultureState(currentcult);
         }
      }

      private class SerialisationCultureState
         : IDisposable
      {
         private CultureInfo _SaveCulture;

         public SerialisationCultureState( CultureInfo currentcult)
         {
            // Only CurrentCulture is switched. CurrentUICulture and the culture of other threads
            // are not touched.
            _SaveCulture = currentcult;
            // Use the serialisation culture to ensure serialisation works in the same way on servers with different regionalisations
            Thread.CurrentThread.CurrentCulture = CultureForSerialisation;
         }

         public void Dispose()
         {
            // Restores the culture captured at the start of the scope. Nested scopes must
            // therefore be disposed on the same thread in reverse order.
            Thread.CurrentThread.CurrentCulture = _SaveCulture;
         }
      }
   }
}
