using System;
using System.Xml;

namespace TalmeVio.Xml.Serialization
{
   /// <summary>
   /// Delegate the creation of new objects back to the Scheme
   ///
   /// As the Workbook logic calls the scheme for e.g. a new Axis, these calls are redirected
   /// to the version of ReadUnknownElement that understands the Scheme factory methods.  This doesn't
   /// create any references as because it's a virtual method
   ///
   /// However there is no access to a Scheme when reading e.g. a Conditional Format Rule from the Project,
   /// in this case other methods in Scheme are used, which rely on the content of the objects.  So, the
   /// Scheme knows all about these objects and their serialisation, but the objects don't have any
   /// references to the Scheme or any concept of such naughty behaviour.
   ///
   /// Uses the IDisposable pattern to ensure the static is cleared
   /// on component level multithreaded tests.
   ///
   /// function(object, reader)
   /// </summary>
   public class UnknownElementReader : IDisposable
   {
      /// <summary>
      /// Each thread has its own hook. A hook set on one thread is null on any other thread,
      /// including thread-pool continuations.
      /// </summary>
      [ThreadStatic]
      internal static Func<ISerialisableObject, XmlReader, object> ReadUnknownElementFunc;

      /// <summary>
      /// Throws an exception if the ReadUnknownElementFunc is not hooked up.
      /// </summary>
      public static void CheckFuncAndThrow()
      {
         if (ReadUnknownElementFunc == null)
         {
            // Call this before a load that depends on the hook, so a missing hook fails early.
            throw new Exception("SerialisableObject.ReadUnknownElement is null");
         }
      }

      /// <summary>
      /// Clear the function
      /// </summary>
      /// <param name="oFunc">Internal check of the function</param>
      public static void ClearFunction(Func<ISerialisableObject, XmlReader, object> oFunc)
      {
         // Delegate equality compares target and method, so only the delegate that was installed
         // can clear the hook. Any other, including null while one is set, throws.
         if (ReadUnknownElementFunc == oFunc)
         {
            ReadUnknownElementFunc = null;
         }
         else
         {
            throw new Exception("SerialisableObject.ReadUnknownElement does not match incoming function, you can't clear this");
         }
      }

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="oFunc">Function to set as ReadUnknownElement</param>
      public UnknownElementReader(Func<ISerialisableObject, XmlReader, object> oFunc)
      {
         // Nesting on one thread is rejected. A second reader cannot be created until the first is
         // disposed.
         if (ReadUnknownElementFunc != null)
         {
            throw new Exception("SerialisableObject.ReadUnknownElement is not null - possible parallel serialisation");
         }
         ReadUnknownElementFunc = oFunc;
      }

      /// <summary>
      /// Clear the function
      /// </summary>
      public void Dispose()
      {
         // Clears the hook whichever delegate is current on this thread. Disposal must therefore
         // run on the thread that created the instance.
         ReadUnknownElementFunc = null;
      }
   }
}
